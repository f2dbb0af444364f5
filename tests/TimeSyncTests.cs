/*
 * Checks the NTP client and the phone-clock setter against a local NTP server, against an address
 * where nothing listens, and against a hand-driven UDP server. That server sends replies built by
 * Reply. GetInternetTime is run with a timeout, so a blocked request fails the test instead of
 * hanging it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using TimeSyncClassLibrary;
using Xunit;

public class TimeSyncTests
{
    // GetInternetTime blocks: a request that never ends must fail the test, not hang it
    static Task<DateTime> GetInternetTime(string server)
    {
        return Task.Run(() => TimeSyncHelper.GetInternetTime(server)).WaitAsync(TimeSpan.FromSeconds(10));
    }

    // an NTP reply in the given mode, echoing originate, with transmit as its Transmit Timestamp
    static byte[] Reply(int mode, byte[] originate, DateTime transmit)
    {
        var packet = new byte[48];
        packet[0] = (byte)(0x18 | mode);
        Array.Copy(originate, 0, packet, 24, 8);
        // Transmit Timestamp is seconds since 1900 in the high 32 bits and the fraction of a
        // second in the low 32 bits, written big-endian at offset 40; for example 789 ms gives a
        // fraction of (789 << 32) / 1000, about 0.789 of 2^32.
        ulong ms = (ulong)(transmit - new DateTime(1900, 1, 1)).TotalMilliseconds;
        ulong stamp = (ms / 1000 << 32) | ((ms % 1000 << 32) / 1000);
        for (int i = 0; i < 8; i++)
            packet[40 + i] = (byte)(stamp >> (56 - 8 * i));
        return packet;
    }

    [Fact]
    public async Task GetInternetTimeFromChrony()
    {
        // Needs an NTP server on localhost; the result is compared with UtcNow, so it must be UTC
        // and within one second.
        Assert.InRange(await GetInternetTime("localhost") - DateTime.UtcNow, TimeSpan.FromSeconds(-1), TimeSpan.FromSeconds(1));
    }

    [Fact]
    public async Task ServerThatDoesNotListenGivesTheSocketError()
    {
        var client = new NtpClient("127.0.0.2");
        var error = new TaskCompletionSource<SocketError>();
        client.Error += (o, e) => error.TrySetResult(e.Value);
        client.GetNetworkTimeAsync();
        Assert.Equal(SocketError.ConnectionRefused, await error.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        Assert.Equal(default(DateTime), await GetInternetTime("127.0.0.2"));
    }

    [Fact]
    public async Task OnlyAValidResponseIsRead()
    {
        var known = new DateTime(2001, 2, 3, 4, 5, 6, 789);
        using (var server = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.3"), 123)))
        {
            var answer = Task.Run(() =>
            {
                IPEndPoint client = null;
                byte[] request = server.Receive(ref client);
                byte[] originate = new byte[8];
                // The request's own Transmit Timestamp, which a valid reply must echo as its
                // originate timestamp.
                Array.Copy(request, 40, originate, 0, 8);
                byte[] notEchoed = (byte[])originate.Clone();
                notEchoed[7] ^= 0xFF;
                // A client-mode reply and a reply with a wrong originate come first, with times
                // days off, so a result within a second of known proves both were skipped.
                foreach (byte[] reply in new[] {
                    Reply(3, originate, known.AddDays(1)),
                    Reply(4, notEchoed, known.AddDays(2)),
                    Reply(4, originate, known) })
                    server.Send(reply, reply.Length, client);
            });

            Assert.InRange(await GetInternetTime("127.0.0.3"), known.AddSeconds(-1), known.AddSeconds(1));
            await answer;

            // only an invalid reply arrives: the request gives up and fails
            answer = Task.Run(() =>
            {
                IPEndPoint client = null;
                byte[] request = server.Receive(ref client);
                server.Send(request, request.Length, client);
            });
            Assert.Equal(default(DateTime), await GetInternetTime("127.0.0.3"));
            await answer;
        }
    }

    [Fact]
    public void SetTimeSetsThePhoneClockOrReturnsFalse()
    {
        var time = new DateTime(2020, 5, 6, 7, 8, 9, 123);
        Assert.True(TimeSyncHelper.SetTime(time));
        Assert.Equal(time, CTimeSync.SystemTime);

        // Year 1 is before 1601, so CTimeSync throws, SetTime must return false, and the clock
        // keeps the earlier time.
        Assert.False(TimeSyncHelper.SetTime(default(DateTime)));
        Assert.Equal(time, CTimeSync.SystemTime);
    }
}

/*
 * Gets network time with an NTP-style UDP exchange and wraps it for blocking callers. NtpClient
 * drives one SocketAsyncEventArgs through connect, send and receive, with Operation_Completed
 * picking each next step from the last operation, then raises Completed with the adjusted time or
 * Error with the socket error. TimeSyncHelper waits up to five seconds for that result and
 * forwards a DateTime's parts to the native clock setter.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace TimeSyncClassLibrary
{

    public class NtpClient : INtpClient
    {
        /// <summary>
        /// Local send time, two times read from the reply, and local receive time.
        /// </summary>
        DateTime t0, t1, t2, t3;
        /// <summary>
        /// Saved because the receive reuses, and overwrites, the request buffer.
        /// </summary>
        byte[] transmitTimestamp;
        private Socket Socket { get; set; }
        private SocketAsyncEventArgs Args { get; set; }

        public event EventHandler<EventArgs<DateTime>> Completed;
        public event EventHandler<EventArgs<SocketError>> Error;

        public NtpClient(string server)
        {
            // One args object serves connect, send and receive, so one handler sees every step.
            Args = new SocketAsyncEventArgs() { RemoteEndPoint = new DnsEndPoint(server, 123) };
            Args.Completed += Operation_Completed;
        }

        void SendRequest()
        {
            byte[] packet = new byte[48];
            // LI = 0, VN = 3, Mode = 3 (client) - refer to RFC 2030
            packet[0] = 0x1B;
            t0 = DateTime.UtcNow;
            WriteTimestampAtOffset(packet, 40, t0);
            transmitTimestamp = new byte[8];
            Array.Copy(packet, 40, transmitTimestamp, 0, 8);
            Args.SetBuffer(packet, 0, packet.Length);
            // False means the send finished synchronously and Completed won't fire, so the handler
            // is called directly.
            if (!Socket.SendAsync(Args))
                Operation_Completed(Socket, Args);
        }
        private static void WriteTimestampAtOffset(byte[] packet, int offset, DateTime time)
        {
            ulong ticks = (ulong)(time - new DateTime(1900, 1, 1)).Ticks;
            ulong intPart = ticks / TimeSpan.TicksPerSecond;
            // Scales the sub-second part to a 32-bit fraction: 0.5 s is 5,000,000 ticks, giving
            // 0x80000000.
            ulong fractPart = ((ticks % TimeSpan.TicksPerSecond) << 32) / TimeSpan.TicksPerSecond;
            // Big-endian: the low byte goes last, seconds fill bytes 0-3, the fraction bytes 4-7.
            for (int i = 3; i >= 0; i--)
            {
                packet[offset + i] = (byte)(intPart & 0xFF);
                intPart >>= 8;
                packet[offset + 4 + i] = (byte)(fractPart & 0xFF);
                fractPart >>= 8;
            }
        }
        private bool IsValidResponse(SocketAsyncEventArgs e)
        {
            byte[] response = e.Buffer;
            // Anything shorter than 48 bytes or at a non-zero offset can't hold the fields checked
            // below.
            if (response == null || transmitTimestamp == null || e.BytesTransferred < 48 || e.Offset != 0)
                return false;
            // Mode = 4 (server) - refer to RFC 2030
            if ((response[0] & 0x07) != 4)
                return false;
            // Originate Timestamp must echo the Transmit Timestamp of the request
            for (int i = 0; i < 8; i++)
            {
                // Bytes 24-31 must echo the saved request timestamp; otherwise the caller starts
                // another receive.
                if (response[24 + i] != transmitTimestamp[i])
                    return false;
            }
            return true;
        }
        void ReceiveResponse()
        {
            if (!Socket.ReceiveAsync(Args))
                Operation_Completed(Socket, Args);
        }
        DateTime ReadTimestampAtOffset(byte[] response, byte offset)
        {
            ulong intPart = 0;
            ulong fractPart = 0;
            for (int i = 0; i <= 3; i++)
                intPart = 256 * intPart + response[offset + i];
   
            for (int i = 4; i <= 7; i++)
                fractPart = 256 * fractPart + response[offset + i];

            // Truncates to whole milliseconds; a fraction of 0x80000000 gives 500 ms.
            ulong milliseconds = (intPart * 1000 + (fractPart * 1000) / 0x100000000L);

            return new DateTime(1900, 1, 1).AddTicks((long)milliseconds * TimeSpan.TicksPerMillisecond);
        }
        void ReadAndClose()
        {
            t3 = DateTime.UtcNow;
            byte[] response = Args.Buffer;
            t1 = ReadTimestampAtOffset(response, 40);
            t2 = ReadTimestampAtOffset(response, 40); //T3
            // Both reads use offset 40, so t2 - t1 is zero and the shift is half the local round
            // trip: t0 = 0 ms, t3 = 200 ms adds 100 ms to the reply time.
            TimeSpan offset = TimeSpan.FromTicks((t3 - t0 + (t2 - t1)).Ticks /2);

            OnCompleted(t2.Add(offset));

            // Closed only after a valid reply; each GetNetworkTimeAsync call builds a new socket.
            Socket.Shutdown(SocketShutdown.Both); 
            Socket.Close();
            Socket = null;
        }
        void Operation_Completed(object sender, SocketAsyncEventArgs e)
        {
            if (e.SocketError == SocketError.Success)
            {
                switch (e.LastOperation)
                {
                    case SocketAsyncOperation.Connect:
                        SendRequest();
                        break;
                    case SocketAsyncOperation.Send:
                        ReceiveResponse();
                        break;
                    case SocketAsyncOperation.Receive:
                        // A mismatched datagram is not an error; receiving repeats until a valid
                        // reply or a socket failure.
                        if (IsValidResponse(e))
                            ReadAndClose();
                        else
                            ReceiveResponse();
                        break;
                }
            }
            else
            {
                OnError(e.SocketError);
            }
        }
        public void GetNetworkTimeAsync()
        {
            Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            if (!Socket.ConnectAsync(Args))
                Operation_Completed(Socket, Args);
        }
        void OnCompleted(DateTime value)
        {
            if (Completed != null)
                Completed(this, new EventArgs<DateTime>(value));
        }
        void OnError(SocketError value)
        {
            if (Error != null)
                Error(this, new EventArgs<SocketError>(value));
        }
    }

    public class TimeSyncHelper
    {
        static ITimeSync TimeSync;

        static TimeSyncHelper()
        {
            // The static constructor runs once, so the native DLL is registered before the
            // instance is created and before any SetTime call.
            Microsoft.Phone.InteropServices.ComBridge.RegisterComDll("TimeSyncNative.dll", new Guid("A925DED3-2E52-48DC-ABEA-7743C845B48D"));
            TimeSync = new CTimeSync();
        }
        public static bool SetTime(DateTime time)
        {
            try
            {
                
                TimeSync.SetSystemDateTime( (ushort)time.Year,
                    (ushort)time.Month,
                    (ushort)time.Day,
                    (ushort)time.Hour,
                    (ushort)time.Minute,
                    (ushort)time.Second,
                    (ushort)time.Millisecond);
                
               
                return true;
            }
            catch (Exception)
            {
                // Any failure of the native call is reported only as false.
                return false;
            }
        }
        public static DateTime GetInternetTime(string server)
        {
            // Stays default(DateTime) on error or timeout.
            DateTime result = new DateTime();

            // make an internet time request  
            var completed = new System.Threading.AutoResetEvent(false);
            var client = new NtpClient(server);
            client.Completed += (o, e) =>
            {
                result = e.Value;
                completed.Set();
            };
            client.Error += (o, e) =>
            {
                completed.Set();
            };

            client.GetNetworkTimeAsync();
            // The wait's result is ignored, so a timeout and an error both return the default
            // value.
            completed.WaitOne(TimeSpan.FromSeconds(5));
            return result;
        }
    }
    public class EventArgs<T> : EventArgs
    {
        /// <summary>
        /// Set only in the constructor.
        /// </summary>
        public T Value { get; private set; }

        public EventArgs(T value)
        {
            Value = value;
        }
    }

    public interface INtpClient
    {
        event EventHandler<EventArgs<DateTime>> Completed;
        event EventHandler<EventArgs<SocketError>> Error;
        void GetNetworkTimeAsync();
    }
}

// Stand-in for CTimeSync, the COM class of the phone's native TimeSyncNative.dll, which
// sets the device's system clock. Not the phone: its clock is SystemTime (UTC), and it
// never touches this machine's clock.
using System;
using System.Runtime.InteropServices;
using Microsoft.Phone.InteropServices;

namespace TimeSyncClassLibrary
{
    [Guid("A925DED3-2E52-48DC-ABEA-7743C845B48D")]
    public class CTimeSync : ITimeSync
    {
        const int ClassNotRegistered = unchecked((int)0x80040154);
        const int InvalidArgument = unchecked((int)0x80070057);

        public static DateTime SystemTime { get; private set; }

        public CTimeSync()
        {
            if (!ComBridge.Registered.Contains(GetType().GUID))
                throw new COMException("Class not registered", ClassNotRegistered);
        }

        public void SetSystemDateTime(ushort year, ushort month, ushort day,
                    ushort hour, ushort minute, ushort second, ushort millisecond)
        {
            // the phone's clock, like a Windows SYSTEMTIME, starts in the year 1601
            if (year < 1601)
                throw new COMException("The parameter is incorrect", InvalidArgument);
            SystemTime = new DateTime(year, month, day, hour, minute, second, millisecond, DateTimeKind.Utc);
        }
    }
}

/*
 * Declares a COM interface, bound by its GUID, through which managed code asks native code to set
 * the system clock.
 */
using System.Runtime.InteropServices;

namespace TimeSyncClassLibrary
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("A8D0E3C4-9BD3-4484-BA7B-A323CBBCB806")]
    public interface ITimeSync
    {
        /// <summary>
        /// Each component is marshalled as an unsigned 16-bit value, so callers cast the int parts
        /// of a DateTime down.
        /// </summary>
        void SetSystemDateTime([MarshalAs(UnmanagedType.U2)]ushort year,
                    [MarshalAs(UnmanagedType.U2)]ushort month,
                    [MarshalAs(UnmanagedType.U2)]ushort day,
                    [MarshalAs(UnmanagedType.U2)]ushort hour,
                    [MarshalAs(UnmanagedType.U2)]ushort minute,
                    [MarshalAs(UnmanagedType.U2)]ushort second,
                    [MarshalAs(UnmanagedType.U2)]ushort millisecond);
    }
}

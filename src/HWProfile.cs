/*
 * Sequential-layout class mirroring a native hardware-profile record: a dock-info integer, then
 * fixed inline character buffers of 39 and 80.
 */
using System;
using System.Runtime.InteropServices;

namespace elmeLor
{
    [StructLayout(LayoutKind.Sequential)]
    public class HWProfile
    {
        public Int32 dwDockInfo = 0;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 39)]
        public string szHwProfileGuid;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szHwProfileName;
    }
}

/*
 * Builds a macOS ioctl request code that carries a 4-byte value into the kernel, and imports ioctl
 * to send it with a pointer to an unsigned speed; _IOW passes the inbound direction to _IOC, which
 * packs the fields.
 */
using System;
using System.Runtime.InteropServices;

namespace BriteNix.Device.XL2.MacOS
{
    internal static class NativeMethods
    {
        private const string libc = "libc";

        public const UInt32 IOC_VOID = 0x20000000;
        public const uint IOC_OUT = 0x40000000;
        public const uint IOC_IN = 0x80000000;
        public const uint IOC_INOUT = IOC_IN | IOC_OUT;

        /// <summary>
        /// 0x80000000 | 4 &lt;&lt; 16 | 0x54 &lt;&lt; 8 | 2 = 0x80045402.
        /// </summary>
        public static readonly nuint IOSSIOSPEED = _IOW(0x54, 2, 4);

        /// <summary>
        /// SetLastError lets callers read errno through Marshal.GetLastWin32Error after a failed
        /// call.
        /// </summary>
        [DllImport(libc, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        public static extern unsafe int ioctl(SafeHandle filedes, nuint request, uint* speed);

        static nuint _IOW(byte group, byte num, int len)
        {
            return _IOC(IOC_IN, group, num, len);
        }

        static nuint _IOC(uint inout, byte group, byte num, int len)
        {
            // len fills bits 16 and up without a mask, group bits 8-15, num bits 0-7.
            return inout | (uint)(len << 16) | ((uint)group << 8) | num;
        }
    }
}

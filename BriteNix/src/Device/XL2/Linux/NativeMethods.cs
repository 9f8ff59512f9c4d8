/*
 * Linux bindings used to set a nonstandard serial speed on a raw handle. tcgetattr and tcsetattr
 * are built on ioctl, using request codes that IOR and IOW compute from the termios layout.
 * cfsetspeed only edits the struct in memory, and retry repeats a call that failed with EINTR.
 * DmxController calls them in the order tcgetattr, cfsetspeed, tcsetattr, tcflush.
 */
using System;
using System.Runtime.InteropServices;

namespace BriteNix.Device.XL2.Linux
{
    internal static class NativeMethods
    {
        const string libc = "libc";
        /// <summary>
        /// cfsetspeed clears the CBAUD bits and sets BOTHER in c_cflag, so the speed is taken from
        /// c_ispeed and c_ospeed instead of from a fixed rate code.
        /// </summary>
        public const UInt32 CBAUD = 0x100f;
        public const UInt32 BOTHER = 0x1000;

        public const int TCSANOW = 0;
        public const int TCIFLUSH = 0;

        public const int IOC_NONE = 0;
        public const int IOC_WRITE = 1;
        public const int IOC_READ = 2;

        public const int IOC_NRBITS = 8;
        public const int IOC_TYPEBITS = 8;
        public const int IOC_SIZEBITS = 14;
        public const int IOC_DIRBITS = 2;

        /// <summary>
        /// Request-code layout: number in bits 0 to 7, type in bits 8 to 15, size in bits 16 to 29,
        /// direction in bits 30 and 31.
        /// </summary>
        public const int IOC_NRSHIFT = 0;
        public const int IOC_TYPESHIFT = (IOC_NRSHIFT + IOC_NRBITS);
        public const int IOC_SIZESHIFT = (IOC_TYPESHIFT + IOC_TYPEBITS);
        public const int IOC_DIRSHIFT = (IOC_SIZESHIFT + IOC_SIZEBITS);

        /// <summary>
        /// With the 44-byte struct, TCGETS2 = (2 &lt;&lt; 30) | (44 &lt;&lt; 16) | ('T' &lt;&lt; 8)
        /// | 0x2A = 0x802C542A, and TCSETS2 uses direction 1 and number 0x2B, giving 0x402C542B;
        /// changing termios changes both codes.
        /// </summary>
        public static readonly nuint TCGETS2 = IOR('T', 0x2A, Marshal.SizeOf(typeof(termios)));
        public static readonly nuint TCSETS2 = IOW('T', 0x2B, Marshal.SizeOf(typeof(termios)));

        /// <summary>
        /// Only EINTR is checked, by retry.
        /// </summary>
        public enum error
        {
            OK = 0,
            EPERM = 1,
            EINTR = 4,
            EIO = 5,
            ENXIO = 6,
            EBADF = 9,
            EAGAIN = 11,
            EACCES = 13,
            EBUSY = 16,
            ENODEV = 19,
            EINVAL = 22,
        }

        /// <summary>
        /// Field order and sizes fix both the bytes that the ioctl reads and writes and, through
        /// Marshal.SizeOf, the request codes: four uints, one byte, 19 control bytes and two uints
        /// come to 44 bytes with no padding.
        /// </summary>
        public struct termios
        {
            public uint c_iflag;
            public uint c_oflag;
            public uint c_cflag;
            public uint c_lflag;
            public byte c_line;
            public unsafe fixed byte c_cc[19];
            public uint c_ispeed;
            public uint c_ospeed;
        }

        [DllImport(libc, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        public static extern int ioctl(SafeHandle filedes, nuint command, ref termios value);

        [DllImport(libc, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        public static extern int tcflush(SafeHandle filedes, int action);

        public static int tcgetattr(SafeHandle filedes, out termios termios)
        {
            // The struct is zeroed first, so any field the call leaves unfilled reads as 0; a
            // negative return means failure.
            termios = new termios();
            return ioctl(filedes, TCGETS2, ref termios);
        }

        public static nuint IOC(int dir, int type, int nr, int size)
        {
            // With direction 2 the int has bit 31 set and is negative; casting to uint before
            // nuint keeps 0x802C542A instead of sign-extending it to a 64-bit value.
            return (nuint)(uint)((dir << IOC_DIRSHIFT) | (type << IOC_TYPESHIFT) | nr | (size << IOC_SIZESHIFT));
        }

        public static nuint IOW(int type, int nr, int size)
        {
            return IOC(IOC_WRITE, type, (nr), size);
        }

        public static nuint IOR(int type, int nr, int size)
        {
            return IOC(IOC_READ, type, (nr), size);
        }

        public static nuint IOWR(int type, int nr, int size)
        {
            return IOC(IOC_READ | IOC_WRITE, type, (nr), size);
        }

        /// <summary>
        /// Calls sysfunc again while it returns a negative value and errno, read through
        /// GetLastWin32Error, is EINTR; any other result is returned at once. For cfsetspeed, which
        /// always returns 0, it runs once.
        /// </summary>
        public static int retry(Func<int> sysfunc)
        {
            int res;
            error err;
            do
            {
                res = sysfunc();
                err = (error)Marshal.GetLastWin32Error();
            } while (res < 0 && err == error.EINTR);

            return res;
        }

        public static int cfsetspeed(ref termios termios, uint speed)
        {
            termios.c_cflag &= ~CBAUD;
            termios.c_cflag |= BOTHER;
            termios.c_ispeed = speed;
            termios.c_ospeed = speed;
            return 0;
        }

        public static int tcsetattr(SafeHandle filedes, int actions, ref termios termios)
        {
            return ioctl(filedes, TCSETS2, ref termios);
        }
    }
}

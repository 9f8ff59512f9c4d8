// Stand-in for a Flip-Flat / Flat-Man unit on its USB serial port. It plays one unit on a
// pseudo-terminal linked as ./COM<n> in the working folder, and makes the unit known to the
// FTDI D2XX stand-in through the file FTDI-units.txt in the same folder.
// Serial mode speaks the protocol of the driver's MinotroDriver: a command ">X000" and a carriage
// return, answered by "*X" + the two-digit product code + a three-digit value + a line feed.
// DMX mode (an XL2) reads 513-byte frames and keeps the channel 1 brightness that it last saw.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace UnitStandIn
{
    public sealed class Unit : IDisposable
    {
        public const string UnitsFile = "FTDI-units.txt";
        private static readonly TimeSpan MoveTime = TimeSpan.FromSeconds(1);
        private const int O_RDWR = 2, O_NOCTTY = 0x100;

        private readonly string comPort;
        private readonly string serialNumber;
        private readonly int productCode;
        private readonly int firmware;
        private readonly bool dmx;
        private readonly bool hasCover;
        private readonly TextWriter log;
        private readonly FileStream master;
        private readonly int slave;
        private readonly Thread reader;
        private volatile bool stopping;

        private int cover;            // 0 unknown, 1 closed, 2 open
        private int coverTarget;
        private DateTime moveEnds = DateTime.MaxValue;
        private bool currentSense = true;
        private bool reverseMotor;

        public Unit(string comPort, int productCode, int firmware = 203, bool dmx = false, TextWriter log = null)
        {
            this.comPort = comPort;
            this.productCode = productCode;
            this.firmware = firmware;
            this.dmx = dmx;
            this.log = log ?? TextWriter.Null;
            serialNumber = "SI" + comPort;
            hasCover = productCode == 99 || productCode == 98;
            cover = hasCover ? 1 : 0;

            int fd = posix_openpt(O_RDWR | O_NOCTTY);
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0) { throw new IOException("No pseudo-terminal could be opened."); }
            string slaveName = Marshal.PtrToStringAnsi(ptsname(fd));
            master = new FileStream(new SafeFileHandle((IntPtr)fd, true), FileAccess.ReadWrite, 0);
            // Held open so that the terminal outlives each client that opens and closes it.
            slave = open(slaveName, O_RDWR | O_NOCTTY);

            File.Delete(comPort);
            File.CreateSymbolicLink(comPort, slaveName);
            ForgetUnit();
            File.AppendAllLines(UnitsFile, new[] { serialNumber + ";" + (dmx ? "Flat Fielder 2" : "Flat Fielder") + ";" + comPort.Substring(3) });

            reader = new Thread(dmx ? ReadFrames : ReadCommands) { IsBackground = true };
            reader.Start();
        }

        /// <summary>Serial mode: the brightness last set. DMX mode: channel 1 of the last frame.</summary>
        public int Brightness { get; private set; }

        public bool LampOn { get; private set; }

        private void ReadCommands()
        {
            var command = new StringBuilder();
            var buffer = new byte[256];
            int count;
            while (!stopping && (count = master.Read(buffer, 0, buffer.Length)) > 0)
            {
                foreach (char c in Encoding.ASCII.GetString(buffer, 0, count))
                {
                    if (c == '>') { command.Clear(); }
                    if (c != '\r') { command.Append(c); continue; }
                    string reply = Answer(command.ToString());
                    log.WriteLine(comPort + ": " + command + (reply == null ? " (no answer)" : " -> " + reply.TrimEnd()));
                    if (reply != null) { master.Write(Encoding.ASCII.GetBytes(reply)); }
                    command.Clear();
                }
            }
        }

        private string Answer(string command)
        {
            if (command.Length != 5 || command[0] != '>') { return null; }
            char letter = command[1];
            string argument = command.Substring(2);
            int value = 0;
            switch (letter)
            {
                case 'P':
                case 'R':
                    break;
                case 'S':
                    if (DateTime.Now >= moveEnds) { cover = coverTarget; moveEnds = DateTime.MaxValue; }
                    value = (moveEnds != DateTime.MaxValue ? 100 : 0) + (LampOn ? 10 : 0) + cover;
                    break;
                case 'O':
                case 'C':
                    if (hasCover)
                    {
                        coverTarget = letter == 'O' ? 2 : 1;
                        moveEnds = DateTime.Now + MoveTime;
                        if (letter == 'O') { LampOn = false; }
                    }
                    break;
                case 'H':
                    if (moveEnds != DateTime.MaxValue) { cover = 0; moveEnds = DateTime.MaxValue; }
                    break;
                case 'L':
                    LampOn = true;
                    break;
                case 'D':
                    LampOn = false;
                    break;
                case 'B':
                    if (!int.TryParse(argument, out int level)) { return null; }
                    Brightness = Math.Min(level, 255);
                    value = Brightness;
                    break;
                case 'J':
                    value = Brightness;
                    break;
                case 'V':
                    value = firmware;
                    break;
                case 'T':
                    // T000 turns current sense on, T170 off; any other value only asks.
                    if (argument == "000" || argument == "170") { currentSense = argument == "000"; }
                    value = currentSense ? 1 : 0;
                    break;
                case 'U':
                    // U170 reverses the motor, U000 sets it back; any other value only asks.
                    if (argument == "000" || argument == "170") { reverseMotor = argument == "170"; }
                    value = reverseMotor ? 1 : 0;
                    break;
                default:
                    return null;
            }
            return "*" + letter + productCode.ToString("00") + value.ToString("000") + "\n";
        }

        private void ReadFrames()
        {
            var frame = new byte[513];
            int filled = 0, count;
            while (!stopping && (count = master.Read(frame, filled, frame.Length - filled)) > 0)
            {
                filled += count;
                if (filled < frame.Length) { continue; }
                filled = 0;
                if (frame[1] != Brightness) { log.WriteLine(comPort + ": channel 1 at " + frame[1]); }
                Brightness = frame[1];
                LampOn = Brightness > 0;
            }
        }

        public void Dispose()
        {
            stopping = true;
            // A byte through the terminal wakes the reader's blocking read so that it can end.
            write(slave, new byte[] { 0 }, 1);
            reader.Join(1000);
            master.Dispose();
            close(slave);
            File.Delete(comPort);
            ForgetUnit();
        }

        private void ForgetUnit()
        {
            if (File.Exists(UnitsFile))
            {
                File.WriteAllLines(UnitsFile, File.ReadAllLines(UnitsFile).Where(line => !line.StartsWith(serialNumber + ";")));
            }
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
    }
}

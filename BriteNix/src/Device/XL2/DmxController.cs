/*
 * Sets panel brightness over a serial port by sending frames that each consist of a break followed
 * by the whole 513-byte buffer. Connect opens the port, raises its speed to 250000 baud by
 * whatever route the current OS needs, and sends the buffer once. SetPanelBrightness changes one
 * byte and resends the full frame, and Disconnect can send a zero frame before closing. The buffer
 * persists across calls, so every frame carries all earlier channel values. Connect must run
 * first: a write to a closed port fails, and WriteDataOut then throws.
 */
using BriteNix.Device.XL2.Linux;
using BriteNix.Device.XL2.MacOS;
using ASCOM;
using System;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace BriteNix.Device.XL2
{
    internal class DmxController
    {
        /// <summary>
        /// The constructor opens the port at a lower rate, and Connect then applies this speed: on
        /// Windows through BaudRate, elsewhere through native calls on the port's handle.
        /// </summary>
        private const int DMX_Baud = 250000;
        private readonly SerialPort myPort;
        
        private bool connected;

        /// <summary>
        /// True only after Connect has finished and while the port is still open, so a port closed
        /// outside Disconnect reads as not connected.
        /// </summary>
        internal bool Connected
        {
            get
            {
                return connected && myPort?.IsOpen == true;
            }
            private set
            {
                connected = value;
            }
        }

        /// <summary>
        /// One byte per slot. Nothing in this class writes index 0, so it stays 0, and channel
        /// numbers map directly onto indexes 1 to 512; any higher index throws when written.
        /// </summary>
        private readonly byte[] buffer = new byte[513];
        internal bool TurnOffOnDisconnect { get; set; } = true;

        internal DmxController(string portname)
        {
            // The port is opened with 8 data bits, no parity and two stop bits; Connect later
            // changes only the speed and keeps this framing.
            myPort = new SerialPort(portname, 38400, Parity.None, 8, StopBits.Two)
            {
                Handshake = Handshake.None,
                RtsEnable = false
            };
        }

        internal void SetPanelBrightness(Byte value)
        {
            SetChannelBrightness(1, value);
        }

        /// <summary>
        /// Stores the value and then sends the whole buffer, so a channel is never sent alone; if
        /// the send fails, the new value still stays in the buffer for the next frame.
        /// </summary>
        private void SetChannelBrightness(int channel, byte value)
        {
            if (buffer != null)
            {
                buffer[channel] = value;
            }
                
            WriteDataOut();
        }

        private void WriteDataOut()
        {
            int counter = 0;

            // Drops bytes still pending from an earlier frame so they cannot follow the break.
            InitDMXConnection();

            // Holding the line in break and then releasing it marks the start of a frame. Each
            // wait loop gives up after 100000 reads of BreakState rather than block if the
            // property never reports the new state.
            myPort.BreakState = true;
            while (myPort.BreakState != true)
            {
                if (counter++ > 100000)
                    break; //hack to stop infinite looping
            }

            counter = 0;
            myPort.BreakState = false;
            while (myPort.BreakState != false)
            {
                if (counter++ > 100000)
                    break; //hack to stop infinite looping
            }
            // A write failure is printed to the console; the method waits 26 ms and throws, so the
            // caller does not take the frame as sent.
            if (Write(buffer, buffer.Length) != buffer.Length)
            {
                //wait 26ms
                Thread.Sleep(26);
                throw new Exception($"DMX frame write failed.");
            }

            // At 250000 baud each byte takes 11 bits (start, 8 data, two stop), so 513 bytes need
            // about 22.6 ms on the wire.
            Thread.Sleep(25); //wait minumum of 25ms for transmit
        }

        /// <summary>
        /// Returns the full length on success and 0 on any exception, which WriteDataOut treats as
        /// a failed frame.
        /// </summary>
        private int Write(byte[] data, int length)
        {
            try
            {
                myPort.Write(data, 0, length);
                return length;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return 0;
            }
        }

        /// <summary>
        /// Sends brightness 0 before closing when TurnOffOnDisconnect is set. Errors are logged,
        /// and the port is closed and Connected cleared either way.
        /// </summary>
        internal void Disconnect()
        {
            try
            {
                if (TurnOffOnDisconnect)
                    SetPanelBrightness(0);

                Logging.Information($"Disconnected from XL2");
            }
            catch (Exception ex)
            {
                Logging.Error(ex.Message);
            }
            finally
            {
                myPort.Close();
                Connected = false;
            }
        }

        /// <summary>
        /// unsafe is needed for the pointer to the speed that is passed to the macOS ioctl.
        /// </summary>
        internal unsafe void Connect()
        {
            if (!myPort.IsOpen)
                myPort.Open();

            // Off Windows, the rate is set on the native handle, which is read by reflection from
            // the private fields _internalSerialStream and _handle of SerialPort; those names must
            // exist in the runtime in use, or GetField returns null and this code throws.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                myPort.BaudRate = DMX_Baud;
            }
            else
            {
                var _stream = myPort.GetType()
                    .GetField("_internalSerialStream", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(myPort);
                var _handle = (SafeHandle)_stream.GetType()
                    .GetField("_handle", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_stream);

                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    uint speed = DMX_Baud;
                    // A negative result aborts Connect with the port left open and Connected still
                    // false.
                    if (BriteNix.Device.XL2.MacOS.NativeMethods.ioctl(_handle, BriteNix.Device.XL2.MacOS.NativeMethods.IOSSIOSPEED, &speed) < 0)
                    {
                        throw new Exception($"Set ioctl IOSSIOSPEED failed.");
                    }
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    // Reads the current settings, switches them to a custom rate, writes them back
                    // and then flushes received input; calls that may be interrupted go through
                    // retry, and any negative result throws.
                    BriteNix.Device.XL2.Linux.NativeMethods.termios tio;
                    if (BriteNix.Device.XL2.Linux.NativeMethods.tcgetattr(_handle, out tio) < 0)
                        throw new Exception($"tcgetattr failed.");

                    if (BriteNix.Device.XL2.Linux.NativeMethods.retry(() => BriteNix.Device.XL2.Linux.NativeMethods.cfsetspeed(ref tio, DMX_Baud)) < 0)
                        throw new Exception($"cfsetspeed failed.");

                    if (BriteNix.Device.XL2.Linux.NativeMethods.retry(() => BriteNix.Device.XL2.Linux.NativeMethods.tcsetattr(_handle, BriteNix.Device.XL2.Linux.NativeMethods.TCSANOW, ref tio)) < 0)
                        throw new Exception($"tcsetattr failed.");

                    if (BriteNix.Device.XL2.Linux.NativeMethods.retry(() => BriteNix.Device.XL2.Linux.NativeMethods.tcflush(_handle, BriteNix.Device.XL2.Linux.NativeMethods.TCIFLUSH)) < 0)
                        throw new Exception($"tcflush failed.");
                }
            }

            // Connected is set before the first frame is sent. The discards drop anything pending,
            // and WriteDataOut then sends the current buffer contents.
            Connected = true;
            myPort.DiscardOutBuffer();
            myPort.DiscardInBuffer();
            WriteDataOut();
            Logging.Information($"Connected to XL2");
        }

        private void InitDMXConnection()
        {
            myPort.DiscardInBuffer();
            myPort.DiscardOutBuffer();
        }
    }
}

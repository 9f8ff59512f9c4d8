/*
 * Finds the registered ASCOM CoverCalibrator drivers whose IDs contain the supported root and asks
 * each one for its COM port. It then connects to the driver on the port given as the first
 * argument and carries out one-letter commands taken from every argument. GetASCOMInstances builds
 * the driver-ID-to-port map. Main checks the first argument, which is a port number, "A" to list
 * devices or "SETUP", and tries to connect up to five times. Cover and light commands only record
 * a pending state, and after the argument loop Main polls the device until that state is reached
 * or the polls run out. Finally it disconnects and, unless silent mode is set, appends the run's
 * transcript to FFLog.txt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Reflection;
using ASCOM.DeviceInterface;
using ASCOM.DriverAccess;
using ASCOM.Utilities;

namespace RalvaLix
{
    class ffCommand
    {

        private const string DriverRoot = "ASCOM.OptecMinotro";             // Part of the driver IDs that identifies it as a supported driver
        /// <summary>
        /// Device type passed to the ASCOM profile when listing registered drivers; only the
        /// registrations of this type are searched for DriverRoot.
        /// </summary>
        private const string DriverType = "CoverCalibrator";
        /// <summary>
        /// Returns 0 on success and -1 when arguments, connection or a command fail; messageToLog
        /// is printed to the console while persistMessage also collects outcome lines and goes to
        /// the log file.
        /// </summary>
        static int Main(string[] args)
        {
            // Drivers are enumerated before any argument is checked, and each one is instantiated
            // to read its port; this call has no try block, so a driver that throws here ends Main
            // with an unhandled exception.
            Dictionary<string, string> dASCOMDrivers = GetASCOMInstances();
            int i = 30;   // Wait to finish
            string strAAVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Each early exit in Main spins i down from 30 with 100 ms sleeps, a pause of about 3
            // s before returning.
            if (args.Length == 0)
            {
                Console.WriteLine("WARNING No COM port\r\n specified or incorrect format.\r\n");
                while (i != 0)
                {
                    Thread.Sleep(100);
                    i--;
                }
                return -1;
            }

            ICoverCalibratorV1 ff = null;
            string tempMsg = string.Empty;
            StringBuilder messageToLog = new StringBuilder();
            StringBuilder silentMessage = new StringBuilder();
            StringBuilder persistMessage = new StringBuilder();
            string ErrMsg = "WARNING Could not \r\nconnect to Minotro Product.\r\n";
            int sleepTime = 500;
            tempMsg = "\r\nMinotro Astro Flip-Flat/Flat-Man Controller\r\n";
            messageToLog.Append(tempMsg);
            persistMessage.Append(tempMsg);
            tempMsg = string.Empty;

            DateTime date = DateTime.Now;
            tempMsg = date.ToString() + "\r\n";
            messageToLog.Append(tempMsg);
            persistMessage.Append(tempMsg);
            tempMsg = string.Empty;

            string NewState = string.Empty;
            string PortString = string.Empty;
            int portint = 0;
            int trycount = 0;


            // A numeric first argument is kept as raw text in PortString; the port name is rebuilt
            // from the parsed integer later, so "05" and "5" both become COM5.
            if (int.TryParse(args[0], out portint))
            {
                PortString = args[0];
            }
            else if ((args[0].ToUpper()) == "A")
            {
                // Listing mode builds one line per driver from its "DeviceNameRaw" action with
                // spaces stripped, e.g. "1 Minotro Device(s) Found:\nNAME on COM3,\n", then
                // returns 0 without connecting to anything.
                StringBuilder s = new StringBuilder();
                if (dASCOMDrivers.Count > 0)
                {
                    s.Append(dASCOMDrivers.Count + " Minotro Device(s) Found:\n");
                    foreach (KeyValuePair<string, string> pair in dASCOMDrivers)
                       {
                        CoverCalibrator dev = new CoverCalibrator(pair.Key);
                        s.Append(dev.Action("DeviceNameRaw", string.Empty).Replace(" ", ""));
                        s.Append(" on ");
                        s.Append(pair.Value);
                        s.Append(",\n");
                        dev.Dispose();
                    }
                }
                else
                {
                    s.Append("No Devices Found");
                }
                tempMsg = s.ToString(); Console.WriteLine(tempMsg);
                i = 30;   // Wait to finish
                while (i != 0)
                {
                    Thread.Sleep(100);
                    i--;
                }
                return 0;

            }
            else if ( (args[0].ToUpper()) == "SETUP")
            {
                // Opens the setup dialog of the fixed driver ID and returns at once, without the
                // usual pause.
                new CoverCalibrator("ASCOM.OptecMinotro.CoverCalibrator").SetupDialog();
                return 0;
            }
            else
            {
                tempMsg = args[0] + " WARNING No COM port specified \r\nor incorrect format.\r\n"; Console.WriteLine(tempMsg);
                i = 30;   // Wait to finish
                while (i != 0)
                {
                    Thread.Sleep(100);
                    i--;
                }
                return -1;
            }
            // Every non-numeric branch above has returned, so tempMsg is empty here and only the
            // COMPORT line adds text to the buffers.
            messageToLog.Append(tempMsg);
            persistMessage.Append(tempMsg);
            tempMsg = string.Empty;
            tempMsg = "COMPORT:" + PortString + "\r\n";
            messageToLog.Append(tempMsg);
            persistMessage.Append(tempMsg);
            tempMsg = string.Empty;
            bool IsConnected = false;
            if (!int.TryParse(PortString, out portint)) { portint = 65535; }

            // For example, an argument of "3" gives "COM3", which must match a port string
            // reported by one of the drivers.
            string ComPort = "COM" + (portint).ToString();
            if (dASCOMDrivers.Count > 0)
            {
                // At this point IsConnected only means that some driver reports this port; it is
                // reassigned from the live Connected property during the retry loop.
                IsConnected = dASCOMDrivers.Values.Contains(ComPort);
            }
            else
            {
                tempMsg = "No AA devices connected"; Console.WriteLine(tempMsg);
                i = 30;   // Wait to finish
                while (i != 0)
                {
                    Thread.Sleep(100);
                    i--;
                }

                return -1;
            }

            if (!IsConnected)
            {
                tempMsg = "No AA device on " + ComPort; Console.WriteLine(tempMsg);
                i = 30;   // Wait to finish
                while (i != 0)
                {
                    Thread.Sleep(100);
                    i--;
                }
                return -1;
 
            }

            // With a single registered instance its key is used.
            if (dASCOMDrivers.Count == 1)
            {
                // A single driver is used by its key; the check above has already confirmed that
                // it reports the requested port.
                ff = new CoverCalibrator(dASCOMDrivers.Keys.First());
            }
            else
            {
                // When several drivers report the same port, First picks the lowest ID, because
                // GetASCOMInstances inserts them in key order.
                ff = new CoverCalibrator(dASCOMDrivers.First(o => o.Value == ComPort).Key);
            }

            try
            {
                // Up to five connection attempts 100 ms apart; the assignment inside the if both
                // stores and tests the result, so IsConnected stays false if all five fail.
                for (int j = 0; j < 5; j++)
                {
                    ff.Connected = (true);
                    if (IsConnected = ff.Connected) { break; }
                    Thread.Sleep(100);
                    trycount++;
                }
            }
            catch (Exception ex)
            {
                // An exception from setting Connected ends the run with -1 and does not print the
                // collected header text.
                Console.WriteLine(ex.Message + "\r\n\r\n" + ErrMsg);
                i = 30;   // Wait to finish
                while (i != 0)
                {
                    Thread.Sleep(100);
                    i--;
                }
                return -1;
            }
            // After five failed attempts, the header, the COMPORT line and the error are printed
            // together.
            if (!IsConnected)
            {
                messageToLog.Append(ErrMsg);
                persistMessage.Append(ErrMsg);
                Console.Write(messageToLog);
                i = 30;   // Wait to finish
                while (i != 0)
                {
                    Thread.Sleep(100);
                    i--;
                }
                return -1;
            }
            messageToLog.Append(tempMsg);
            persistMessage.Append(tempMsg);
            tempMsg = string.Empty;
            bool silentMode = false;
            // True when the device reports a cover; O and C refuse to move without one, and the
            // lighton step skips closing the cover.
            bool coverOpenedClosed = (ff.CoverState != CoverStatus.NotPresent);
            string processArg = string.Empty;
            string brightness = string.Empty;
            int lampbrightness = 0;
            // Every argument is scanned, including the port, and only its first character decides
            // the command. Arguments that start with a digit are skipped, so "3 O" opens the cover
            // on COM3. NewState keeps only the last O, C, L or D, but O, C and D act on the device
            // at once. For example, "3 O L" starts opening the cover and then later closes it
            // again before lighting the lamp.
            foreach (string msg in args)
            {
                try
                {
                    // An empty argument makes Substring throw, which takes the catch path:
                    // disconnect and return -1.
                    processArg = msg.Substring(0, 1).ToUpper();
                    if (!int.TryParse(processArg, out portint))
                    {
                        {
                            switch (processArg)
                            {
                                // OpenCover only starts the movement; the wait for
                                // CoverStatus.Open happens after all arguments are handled.
                                case "O":
                                    if (coverOpenedClosed)
                                    {
                                        ff.OpenCover();
                                        NewState = "open";
                                    }
                                    else { tempMsg = "This product is not motorized\r\n"; }; 
                                    break;
                                case "C":
                                    if (coverOpenedClosed)
                                    {

                                        ff.CloseCover();
                                        NewState = "close";
                                    }
                                    else { tempMsg = "This product is not motorized\r\n"; };
                                    break;
                                // L only records the request; the lamp is switched on after the
                                // loop, once the cover has been closed if needed.
                                case "L":
                                    NewState = "lighton";
                                    break;
                                case "D":
                                    // The lamp is switched off here, and after the loop the code
                                    // polls for CalibratorStatus.Off.
                                    ff.CalibratorOff();
                                    NewState = "lightoff";
                                    break;
                                case "B":
                                    // The text after B is the brightness and is clamped to 0-255:
                                    // "B300" sends 255 and "B-5" sends 0. A bare "B", a non-number
                                    // or a value outside the Int16 range, such as "B40000", throws
                                    // in Convert.ToInt16 and ends the run with -1.
                                    int le = msg.Length - 1;
                                    lampbrightness = Convert.ToInt16(msg.Substring(1, le));
                                    if (lampbrightness > 255) { lampbrightness = 255; }
                                    if (lampbrightness < 0) { lampbrightness = 0; }
                                    ff.Action("BrightnessSet", lampbrightness.ToString());
                                    tempMsg = "Set brightness to (0-255): " + lampbrightness.ToString() + "\r\n";
                                    break;
                                case "G":
                                    tempMsg = "Brightness is "+ff.Brightness.ToString() + "\r\n";
                                    break;
                                case "V":
                                    tempMsg = "AACmd Version: "+ strAAVersion + "\r\n";
                                    break;
                                case "F":
                                    tempMsg = "Firmware Version: "+ ff.Action("FirmwareVersion",string.Empty)+ "\r\n";
                                    break;
                                case "S":
                                    // Silent mode stops the collected messages, the progress lines
                                    // and the log file, but the final outcome lines below are
                                    // still printed.
                                    silentMode = true;
                                    break;
                                case "P":
                                    tempMsg = "ProductID: " + ff.Action("ProductNumber", string.Empty);
                                    break;
                                case "A":
                                    // Same device listing as the "A" first argument, but here it
                                    // is added to the output text instead of ending the run.
                                    StringBuilder t = new StringBuilder();
                                    if (dASCOMDrivers.Count > 0)
                                    {
                                        t.Append(dASCOMDrivers.Count + " Minotro Device(s) Found:\n");
                                       foreach (KeyValuePair<string, string> pair in dASCOMDrivers)
                                       {
                                            CoverCalibrator dev = new CoverCalibrator(pair.Key);
                                            t.Append(dev.Action("DeviceNameRaw", string.Empty).Replace(" ", ""));
                                            t.Append(" on ");
                                            t.Append(pair.Value);
                                            t.Append(",\n");
                                            dev.Dispose();
                                        }
                                    }
                                    else
                                    {
                                        t.Append("No Devices Found");
                                    }
                                    tempMsg = t.ToString();
                                    break;
                                default:
                                    // Only the first character is echoed, so "Xyz" reports "X
                                    // Command not recognized".
                                    tempMsg = processArg + " Command not recognized\r\n";
                                    break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any command failure disconnects, prints the exception, pauses and returns
                    // -1; text gathered from earlier arguments is not printed. The inner catch
                    // ignores errors raised while disconnecting.
                    try
                    {
                        ff.Connected = (false);
                        Console.WriteLine("WARNING\r\n" + ex.Message + "\r\n");
                        i = 30;   // Wait to finish
                        while (i != 0)
                        {
                            Thread.Sleep(100);
                            i--;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    return -1;
                }
                // Each argument's message goes into both buffers and tempMsg is cleared, so
                // nothing carries over to the next argument.
                messageToLog.Append(tempMsg);
                persistMessage.Append(tempMsg);
                tempMsg = string.Empty;
            }
            if (silentMode)
            {
                // silentMessage is never appended to, so with S only the outcome lines below reach
                // the console.
                Console.Write(silentMessage);
            }
            else
            {
                Console.Write(messageToLog);
            }

            // i counts remaining polls; the state is read once more after the wait to pick the
            // timeout message.
            i = 0;
            try
            {
                // When no O, C, L or D was given, NewState is empty, no case matches and no
                // waiting is done.
                switch (NewState)
                {
                    case "close":
                        tempMsg = "Closing Flip-Flat.\r\n";
                        if (!silentMode) { Console.Write(tempMsg); }
                        persistMessage.Append(tempMsg);
                        tempMsg = string.Empty;
                        // Polls CoverState up to 30 times at 500 ms, about 15 s in all; the state
                        // is read once more to choose between the closed and the timed-out
                        // message.
                        i = 30;
                        while ((ff.CoverState != CoverStatus.Closed) && (i != 0))
                        {
                            Thread.Sleep(sleepTime);
                            i--;
                        }
                        if (ff.CoverState == CoverStatus.Closed) { tempMsg = "Flip-Flat closed.\r\n"; } else { tempMsg = "Timedout while closing.\r\n"; }
                        // The outcome line is printed even in silent mode, unlike the progress
                        // line above.
                        Console.Write(tempMsg);
                        persistMessage.Append(tempMsg);
                        tempMsg = string.Empty;
                        break;

                    case "open":

                        tempMsg = "Opening Flip-Flat.\r\n";
                        if (!silentMode) { Console.Write(tempMsg); }
                        persistMessage.Append(tempMsg);
                        tempMsg = string.Empty;
                        // Same 30 × 500 ms wait as for closing, this time for CoverStatus.Open.
                        i = 30;
                        while ((ff.CoverState != CoverStatus.Open) && (i != 0))
                        {
                            Thread.Sleep(sleepTime);
                            i--;
                        }
                        if (ff.CoverState == CoverStatus.Open) { tempMsg = "Flip-Flat open.\r\n"; } else { tempMsg = "Timedout while opening.\r\n"; }
                        Console.Write(tempMsg);
                        persistMessage.Append(tempMsg);
                        tempMsg = string.Empty;
                        break;

                    case "lighton":
                        tempMsg = "Turning on Light.\r\n";
                        if (!silentMode) { Console.Write(tempMsg); }
                        persistMessage.Append(tempMsg);
                        tempMsg = string.Empty;
                        // A device with a cover has it closed before the lamp is lit; the lamp is
                        // still turned on if the close times out.
                        if (coverOpenedClosed)
                        {
                            // An already closed cover just sets the message shown below; without a
                            // cover tempMsg stays empty and nothing is written.
                            if (ff.CoverState == CoverStatus.Closed) { tempMsg = "Flip-Flat closed.\r\n"; }
                            else
                            {
                                tempMsg = "Flip-Flat not closed.\r\n";
                                if (!silentMode) { Console.Write(tempMsg); }
                                persistMessage.Append(tempMsg);
                                tempMsg = string.Empty;
                                ff.CloseCover();
                                tempMsg = "Closing Flip-Flat.\r\n";
                                if (!silentMode) { Console.Write(tempMsg); }
                                persistMessage.Append(tempMsg);
                                tempMsg = string.Empty;
                                i = 30;
                                while ((ff.CoverState != CoverStatus.Closed) && (i != 0))
                                {
                                    Thread.Sleep(sleepTime);
                                    i--;
                                }
                                if (ff.CoverState == CoverStatus.Closed) { tempMsg = "Flip-Flat closed.\r\n"; } else { tempMsg = "Timedout while Closing.\r\n"; }
                            }
                        }
                        // Shows whichever cover message the branch above left in tempMsg.
                        if (!silentMode) { Console.Write(tempMsg); }
                        persistMessage.Append(tempMsg);
                        // Two custom driver actions are sent in this order with empty parameters
                        // before the lamp state is polled.
                        ff.Action("AACmd", string.Empty);
                        ff.Action("LampOn", string.Empty);
                        // Waits up to 6 × 500 ms = 3 s for CalibratorStatus.Ready; brightness is
                        // read after the wait so that the reported value reflects the lamp's
                        // current setting.
                        i = 6;
                        while ((ff.CalibratorState != CalibratorStatus.Ready) && (i != 0))
                        {
                            Thread.Sleep(sleepTime);
                            i--;
                        }
                        lampbrightness = ff.Brightness;
                        if (ff.CalibratorState == CalibratorStatus.Ready) { tempMsg = "Light is on at brightness: " + lampbrightness.ToString() +"\r\n"; } else { tempMsg = "Timedout while waiting for light.\r\n"; }
                        Console.Write(tempMsg);
                        persistMessage.Append(tempMsg);
                        tempMsg = string.Empty;
                        break;

                    case "lightoff":
                        tempMsg = "Turning off light.\r\n";
                        if (!silentMode) { Console.Write(tempMsg); }
                        persistMessage.Append(tempMsg);
                        tempMsg = string.Empty;
                        // CalibratorOff was already called in the argument loop; this only waits
                        // up to 3 s for the Off state.
                        i = 6;
                        while ((ff.CalibratorState != CalibratorStatus.Off) && (i != 0))
                        {
                            Thread.Sleep(sleepTime);
                            i--;
                        }
                        if (ff.CalibratorState == CalibratorStatus.Off) { tempMsg = "Light is off.\r\n"; } else { tempMsg = "Timedout while waiting for light.\r\n"; }
                        Console.Write(tempMsg);
                        persistMessage.Append(tempMsg);
                        tempMsg = string.Empty;
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failure while waiting disconnects and exits with -1, as in the argument loop.
                try
                {
                    ff.Connected = (false);
                    Console.WriteLine("WARNING\r\n" + ex.Message + "\r\n");
                    i = 30;   // Wait to finish
                    while (i != 0)
                    {
                        Thread.Sleep(100);
                        i--;
                    }
                }
                catch (Exception)
                {
                }
                return -1;
            }
            // Disconnects before the log is written, so a file error cannot leave the device
            // connected.
            ff.Connected = (false);
            if (!silentMode)
            {
                StreamWriter stream = StreamWriter.Null;
                try
                {
                    // FileMode.Append creates FFLog.txt in the working directory when it is
                    // missing; any error while opening or writing is ignored and the run still
                    // returns 0.
                    stream = new StreamWriter(new FileStream("FFLog.txt", System.IO.FileMode.Append));
                    stream.Write(persistMessage);
                    stream.Close();
                }
                catch (Exception)
                {
                }
            }
            if (!silentMode)
            {
                // The closing pause happens only in normal mode; silent runs return at once.
                i = 30;   // Wait to finish 30 * 100 = 3.00s
                while (i != 0)
                {
                    Thread.Sleep(100);
                    i--;
                }
            }
            return 0;
        }
        /// <summary>
        /// Asks the ASCOM profile for the CoverCalibrator registrations, keeps the IDs that contain
        /// DriverRoot and sorts them by ID. Each driver is then created and queried with the
        /// "COMPort" action, and the result maps driver ID to port text. Several IDs may report the
        /// same port.
        /// </summary>
        private static Dictionary<string, string> GetASCOMInstances()
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            using (ASCOM.Utilities.Profile p = new Profile())
            {
                foreach (ASCOM.Utilities.KeyValuePair i in p.RegisteredDevices(DriverType).Cast<ASCOM.Utilities.KeyValuePair>().Where(pair => pair.Key.Contains(DriverRoot)).OrderBy(o => o.Key).ToList())
                {
                    // The driver object is disposed as soon as its port has been read; Main
                    // creates its own instance later for the chosen ID.
                    using (AscomDriver driver = new AscomDriver(i.Key))
                    {
                        d.Add(i.Key, driver.Action("COMPort",string.Empty));
                    }
                }
            }
            return d;
        }
    }
}

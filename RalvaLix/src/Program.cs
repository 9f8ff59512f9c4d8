/*
 * Finds registered ASCOM CoverCalibrator drivers of one family, picks the one on the COM port
 * given as the first argument, connects to it and runs single-letter commands from the arguments.
 * Main first builds a driver-to-port map through GetASCOMInstances and handles the A and SETUP
 * first-argument cases. It then connects with retries, runs each argument in order, and afterwards
 * waits for the last requested cover or light change to finish. Text in messageToLog goes to the
 * console, and text in persistMessage is appended to FFLog.txt unless silent mode was asked for.
 * Error exits return -1, most after a pause of about 3 seconds, and a full run returns 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using ASCOM.DriverAccess;
using ASCOM.DeviceInterface;
using System.IO;
using System.Reflection;

namespace RalvaLix
{
    /// <summary>
    /// Holds the entry point and the driver lookup; all state is local to Main, so each run starts
    /// fresh and talks to one device.
    /// </summary>
    public class FFCommand
    {
        //
        // Console app that takes command line arguments and sends them to a Flip-Flat for processing
        // 
        // unless silent mode is used the output is appended to 
        // the end of the FFLog.txt file
        //
        // The first argument is the COM port number, or A to list devices, or SETUP to show the setup dialog
        // O - Open Cover
        // C - Close Cover
        // L - Light on
        // D - Light Off
        // B - Set Brightness 0 - 255
        // G - Get Brightness
        // S - Silent Mode. Output not sent to screen
        // V - AACmd Version
        // F - Firmware Version
        // P - Product ID
        // A - List devices
        // 
        public static int Main(string[] args)
        {

            bool coverOpenedClosed = false;
            // The driver map is built before the arguments are checked, so even a run with no
            // arguments creates each matching driver once to ask for its COM port.
            Dictionary<string, string> deviceList = GetASCOMInstances();
            // Countdown shared by all pauses and polls; in the 100 ms pause loops, 30 ticks give
            // about 3 seconds so the console window stays readable before exit.
            int csecs = 30;
            string acmdVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            if (args.Length == 0)
            {
                Console.WriteLine("WARNING No COM port\r\n specified or incorrect format.\r\n");

                while (csecs != 0)
                {
                    Thread.Sleep(100);
                    csecs--;
                }
                return -1;
            }
            // process first argument, make sure it's the com port unless it's an admin command to list devices or setup
            CoverCalibrator FFDevice = null;

            string response = string.Empty;
            // Most steps append the same response to both messageToLog and persistMessage and then
            // clear response, so the same text is not appended twice.
            StringBuilder messageToLog = new StringBuilder();
            StringBuilder silentMessage = new StringBuilder();
            StringBuilder persistMessage = new StringBuilder();
            string connectMessage = "WARNING Could not \r\nconnect to Northwind Product.\r\n";
            int sleepTime = 500;

            response = "\r\nNorthwind Flip-Flat/Flat-Man Controller\r\n";
            messageToLog.Append(response);
            persistMessage.Append(response);
            response = string.Empty;

            response = DateTime.Now.ToString() + "\r\n";
            messageToLog.Append(response);
            persistMessage.Append(response);
            response = string.Empty;

            // Holds the last cover or light command seen in the argument loop; only that one is
            // waited on after the loop.
            string lastClosedOpened = string.Empty;
            string comport = string.Empty;
            int retry = 0;

            // A numeric first argument is the COM port number, so "3" becomes COM3 below; anything
            // else must be A or SETUP, compared without regard to case.
            if (Int32.TryParse(args[0], out _))
                comport = args[0];
            else // something weird, check for installed cover calibrators and version info
                if (args[0].ToUpper() == "A")
            {
                // get ASCOM devices
                StringBuilder Resp = new StringBuilder();
                // Each listed driver is opened just long enough to read its raw name, with spaces
                // removed, and is disposed before the next one is opened.
                if (deviceList.Count > 0)
                {
                    Resp.Append(deviceList.Count +" Northwind Device(s) Found:\n");
                    foreach (KeyValuePair<string, string> keyValue in deviceList)
                    {
                        CoverCalibrator deviceMotor = new CoverCalibrator(keyValue.Key);
                        Resp.Append(deviceMotor.Action("DeviceNameRaw", string.Empty).Replace(" ", ""));
                        Resp.Append(" on " + keyValue.Value + ",\n");
                        deviceMotor.Dispose();
                    }
                }
                else
                {
                    Resp.Append("No Devices Found");
                }
                response = Resp.ToString();
                Console.WriteLine(response);
                csecs = 30;
                while (csecs != 0)
                {
                    Thread.Sleep(100);
                    csecs--;
                }
                return 0;
            }
            else // do setup dialog
            if (args[0].ToUpper() == "SETUP")
            {
                {
                    // The setup dialog uses a fixed driver ID, not one from the device map, and
                    // the program ends straight after it with 0.
                    FFDevice = new CoverCalibrator(@"ASCOM.OptecMinotro.CoverCalibrator");
                    FFDevice.SetupDialog();
                    return 0;
                }
            }
            else // nope, no comport and it's not something else, error
            {
                response = args[0] + " WARNING No COM port specified \r\nor incorrect format.\r\n";
                Console.WriteLine(response);
                csecs = 30;
                while (csecs != 0)
                {
                    Thread.Sleep(100);
                    csecs--;
                }
                return -1;
            }

            messageToLog.Append(response);
            persistMessage.Append(response);
            response = string.Empty;

            // get comport and connect to device
            response = "COMPORT:" + comport + "\r\n";
            messageToLog.Append(response);
            persistMessage.Append(response);
            response = string.Empty;


            // clean up input and check if this is a supported device before sending output
            bool retVal = false;
            // Parsing normalizes the number before it is compared with the driver ports, so "007"
            // gives 7 and then COM7.
            if (!Int32.TryParse(comport, out int comPortIn))
                comPortIn = 65535;

            string comPortstring = "COM" + comPortIn.ToString();
            if (deviceList.Count > 0)
            {
                // Matching is exact string equality against the value each driver returned for its
                // COMPort action, so that value must have the form COMn.
                retVal = deviceList.Values.Contains(comPortstring);
            }
            else // no devices
            {
                response = "No Northwind devices connected";
                Console.WriteLine(response);
                csecs = 30;
                while (csecs != 0)
                {
                    Thread.Sleep(100);
                    csecs--;
                }
                return -1;
            }
            if (!retVal) // no device on that comport
            {
                response = "No Northwind device on " + comPortstring;
                Console.WriteLine(response);
                csecs = 30;
                while (csecs != 0)
                {
                    Thread.Sleep(100);
                    csecs--;
                }
                return -1;
            }

            // With exactly one registered device its list key is opened; with several, the key
            // whose COM port matches is used, and First() cannot fail because retVal already
            // proved a match exists.
            if (deviceList.Count == 1)
            {
                // open one and only device
                FFDevice = new CoverCalibrator(deviceList.Keys.First());
            }
            else
            {
                // find device with correct comport and open it
                FFDevice = new CoverCalibrator(deviceList.Where(o => o.Value == comPortstring).First().Key);
            }

            try
            {
                // Up to five attempts are made, 100 ms apart; an exception from setting Connected
                // aborts at once through the catch below instead of retrying.
                for (int i = 0; i < 5; i++)
                {
                    FFDevice.Connected = true;
                    // retVal is reused here: it ends true only if Connected read back true on some
                    // attempt, and otherwise the check below reports the failure.
                    if (retVal = FFDevice.Connected)
                        break;

                    Thread.Sleep(100);
                    retry++;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message + "\r\n\r\n" + connectMessage);
                csecs = 30;
                while (csecs != 0)
                {
                    Thread.Sleep(100);
                    csecs--;
                }
                return -1;
            }


            if (!retVal)
            {
                persistMessage.Append(connectMessage);
                messageToLog.Append(connectMessage);
                Console.Write(messageToLog);
                csecs = 30;
                while (csecs != 0)
                {
                    Thread.Sleep(100);
                    csecs--;
                }
                return -1;
            }

            // connected, process arguments
            persistMessage.Append(response);
            messageToLog.Append(response);
            response = string.Empty;

            bool silentMode = false;
            // A cover state other than NotPresent means the device has a motorized cover; without
            // one, O and C only record a message.
            coverOpenedClosed = (FFDevice.CoverState != CoverStatus.NotPresent);
            string processArg = string.Empty;
            int brightness = 0;
            // Every argument is handled in order, args[0] included, and each command's response is
            // appended to both buffers after it runs. A later O, C, L or D replaces
            // lastClosedOpened, so for "3 O C" both moves are sent but only closing is waited on.
            foreach (string a in args)
            {
                try
                {
                    // Only the first character selects the command, so "Open" acts like "O"; an
                    // empty argument makes Substring throw, which lands in the catch and ends the
                    // run with -1.
                    processArg = a.Substring(0, 1).ToUpper();

                    // ignore com port here
                    if (Int32.TryParse(processArg, out _))
                        continue;

                    switch (processArg)
                    {
                        case "O": // Open cover
                            if (coverOpenedClosed)
                            {
                                FFDevice.OpenCover();
                                lastClosedOpened = "open";
                            }
                            else
                                response = "This product is not motorized\r\n";
                            break;
                        case "C": // close cover
                            if (coverOpenedClosed)
                            {
                                FFDevice.CloseCover();
                                lastClosedOpened = "close";
                            }
                            else
                                response = "This product is not motorized\r\n";
                            break;
                        case "L": // light on
                            // The light is not switched on here; that happens after the loop, once
                            // the cover has been dealt with.
                            lastClosedOpened = "lighton";
                            break;
                        case "D": // light off
                            // Light off is sent at once; the code after the loop only waits for
                            // the calibrator to report Off.
                            FFDevice.CalibratorOff();
                            lastClosedOpened = "lightoff";
                            break;
                        case "B": //"SetBrightness"  
                            // The digits follow the letter: for "B300", size is 3, Substring gives
                            // "300", and the value is clamped to 255, while "B-5" becomes 0. A
                            // bare "B" or a value outside the Int16 range makes the conversion
                            // throw, which ends the run through the catch below.
                            int size = a.Length - 1;
                            brightness = Convert.ToInt16(a.Substring(1, size));
                            if (brightness > 255) brightness = 255;
                            if (brightness < 0) brightness = 0;
                            // Brightness is set through the driver's custom action, with the
                            // clamped value passed as text.
                            FFDevice.Action("BrightnessSet", brightness.ToString());
                            response = "Set brightness to (0-255): " + brightness.ToString() + "\r\n";
                            break;
                        case "G": // Brightness query
                            response = "Brightness is " + FFDevice.Brightness.ToString() + "\r\n";
                            break;
                        case "V": // AACmd version
                            response = "AACmd Version: " + acmdVersion + "\r\n";
                            break;
                        case "F": // firmware version
                            response = "Firmware Version: " + FFDevice.Action("FirmwareVersion", string.Empty) + "\r\n";
                            break;
                        case "S": // silent mode
                            silentMode = true;
                            break;
                        case "P": // Product ID
                            response = "ProductID: " + FFDevice.Action("ProductNumber", string.Empty);
                            break;
                        // Listing devices while connected opens a second driver object for each
                        // entry, including the one already held by FFDevice.
                        case "A":
                            // Get ASCOM devices
                            StringBuilder Resp = new StringBuilder();
                            if (deviceList.Count > 0)
                            {
                                Resp.Append(deviceList.Count + " Northwind Device(s) Found:\n");
                                foreach (KeyValuePair<string, string> keyValue in deviceList)
                                {
                                    CoverCalibrator deviceMotor = new CoverCalibrator(keyValue.Key);
                                    Resp.Append(deviceMotor.Action("DeviceNameRaw", string.Empty).Replace(" ", ""));
                                    Resp.Append(" on " + keyValue.Value + ",\n");
                                    deviceMotor.Dispose();
                                }
                            }
                            else
                            {
                                Resp.Append("No Devices Found");
                            }

                            response = Resp.ToString();
                            break;
                        default:
                            response = processArg + " Command not recognized\r\n";
                            break;
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        // If the disconnect throws, the warning and the 3-second pause are
                        // skipped, but -1 is still returned.
                        FFDevice.Connected = false;
                        Console.WriteLine("WARNING\r\n" + e.Message + "\r\n");
                        csecs = 30;
                        while (csecs != 0)
                        {
                            Thread.Sleep(100);
                            csecs--;
                        }
                    }
                    catch (Exception )
                    {
                        // ignore, if doing this for a "bad" command or unexpected error then 
                        // the connected error will be swallowed by the above exception
                    }
                    return -1;
                }

                messageToLog.Append(response);
                persistMessage.Append(response);
                response = string.Empty;
            }

            // in silent mode only the silent messages are written to the screen
            if(silentMode)
                Console.Write(silentMessage);
            else
                Console.Write(messageToLog);

            // Reset so that no wait runs when no cover or light command was given; each case below
            // sets its own limit.
            csecs = 0;
            try
            {
                // Only the last recorded command is waited on; when none was given, no case
                // matches and the run goes straight to disconnecting.
                switch (lastClosedOpened)
                {
                    case "close":
                        response = "Closing Flip-Flat.\r\n";
                        if (!silentMode)
                            Console.Write(response);

                        persistMessage.Append(response);
                        response = string.Empty;

                        csecs = 30;
                        // Polls every sleepTime (500 ms) for at most 30 tries, about 15 seconds; the
                        // state is read once more after the last try.
                        while (FFDevice.CoverState != CoverStatus.Closed & csecs != 0)
                        {
                            Thread.Sleep(sleepTime);
                            csecs--;
                        }
                        // The state is read again instead of trusting the loop exit, since the
                        // loop also ends when the countdown reaches zero.
                        if (FFDevice.CoverState == CoverStatus.Closed)
                            response = "Flip-Flat closed.\r\n";
                        else
                            response = "Timedout while closing.\r\n";

                        // The outcome line is written to the console in silent mode too, unlike
                        // the starting line above.
                        Console.Write(response);
                        persistMessage.Append(response);
                        response = string.Empty;
                        break;
                    case "open":
                        response = "Opening Flip-Flat.\r\n";
                        if (!silentMode)
                            Console.Write(response);
                        persistMessage.Append(response);
                        response = string.Empty;

                        csecs = 30;
                        // Uses the same 30 polls of 500 ms as closing, about 15 seconds, this time
                        // waiting for Open.
                        while (FFDevice.CoverState != CoverStatus.Open & csecs != 0)
                        {
                            Thread.Sleep(sleepTime);
                            csecs--;
                        }
                        if (FFDevice.CoverState == CoverStatus.Open)
                            response = "Flip-Flat open.\r\n";
                        else
                            response = "Timedout while opening.\r\n";

                        Console.Write(response);
                        persistMessage.Append(response);
                        response = string.Empty;
                        break;
                    case "lighton":
                        response = "Turning on Light.\r\n";
                        if (!silentMode)
                            Console.Write(response);
                        persistMessage.Append(response);
                        response = string.Empty;

                        // On a device with a cover, the light comes on only after the cover is
                        // closed, and a cover that is not closed yet is closed here with the same
                        // 15-second limit. Without a cover, response is still empty when it is
                        // appended below.
                        if (coverOpenedClosed)
                        {
                            if (FFDevice.CoverState == CoverStatus.Closed)
                            {
                                response = "Flip-Flat closed.\r\n";
                            }
                            else
                            {
                                response = "Flip-Flat not closed.\r\n";
                                if (!silentMode)
                                    Console.Write(response);
                                persistMessage.Append(response);
                                response = string.Empty;

                                FFDevice.CloseCover();
                                response = "Closing Flip-Flat.\r\n";
                                if (!silentMode)
                                    Console.Write(response);
                                persistMessage.Append(response);
                                response = string.Empty;

                                csecs = 30;
                                while (FFDevice.CoverState != CoverStatus.Closed & csecs != 0)
                                {
                                    Thread.Sleep(sleepTime);
                                    csecs--;
                                }
                                if (FFDevice.CoverState == CoverStatus.Closed)
                                    response = "Flip-Flat closed.\r\n";
                                else
                                    response = "Timedout while Closing.\r\n";
                            }
                        }
                        if (!silentMode)
                            Console.Write(response);

                        persistMessage.Append(response);
                        // The two actions are sent in this order after the cover step, so the lamp
                        // comes on with the cover already closed or timed out.
                        FFDevice.Action("AACmd", string.Empty);
                        FFDevice.Action("LampOn", string.Empty);
                        csecs = 6;
                        // The light gets at most 6 polls of 500 ms, about 3 seconds, to report Ready;
                        // if it is still not Ready after that, the timeout message is shown instead.
                        while (FFDevice.CalibratorState != CalibratorStatus.Ready & csecs != 0)
                        {
                            Thread.Sleep(sleepTime);
                            csecs--;
                        }

                        // Brightness is read after the wait, so the reported value is what the
                        // device holds once it reports ready or the wait runs out.
                        brightness = FFDevice.Brightness;

                        if (FFDevice.CalibratorState == CalibratorStatus.Ready)
                            response = "Light is on at brightness: " + brightness.ToString() + "\r\n";
                        else
                            response = "Timedout while waiting for light.\r\n";

                        Console.Write(response);
                        persistMessage.Append(response);
                        response = string.Empty;
                        break;

                    case "lightoff":
                        response = "Turning off light.\r\n";
                        if (!silentMode)
                            Console.Write(response);
                        persistMessage.Append(response);
                        response = string.Empty;

                        csecs = 6;
                        // CalibratorOff was already sent in the argument loop; this only polls up
                        // to 6 times, about 3 seconds, for the Off state.
                        while (FFDevice.CalibratorState != CalibratorStatus.Off & csecs != 0)
                        {
                            Thread.Sleep(sleepTime);
                            csecs--;
                        }
                        if (FFDevice.CalibratorState == CalibratorStatus.Off)
                            response = "Light is off.\r\n";
                        else
                            response = "Timedout while waiting for light.\r\n";


                        Console.Write(response);
                        persistMessage.Append(response);
                        response = string.Empty;

                        break;
                }
            }
            catch (Exception e)
            {
                // A failure while waiting disconnects and exits with -1, as in the argument loop.
                try
                {
                    FFDevice.Connected = false;
                    Console.WriteLine("WARNING\r\n" + e.Message + "\r\n");
                    csecs = 30;
                    while (csecs != 0)
                    {
                        Thread.Sleep(100);
                        csecs--;
                    }
                }
                catch (Exception )
                {
                }
                return -1;
            }

            // The device is released before the log is written and before the final pause.
            FFDevice.Connected = false;

            if (!silentMode)
            {
                StreamWriter sw = StreamWriter.Null;
                try
                {
                    // FileMode.Append creates FFLog.txt if it is missing and adds to its end, with
                    // the path relative to the current working directory. Any write error is
                    // swallowed and the run still returns 0.
                    sw = new StreamWriter(new FileStream("FFLog.txt", FileMode.Append));
                    sw.Write(persistMessage);
                    sw.Close();
                }
                catch (Exception ) // couldn't write log
                {
                    // ignore
                }
            }

            // Give user plenty of time to read the output
            // Keep the console open for 3 sec
            if (!silentMode)
            {
                // Same 3-second pause as the error paths, skipped in silent mode so that silent
                // runs exit at once.
                csecs = 30;
                while (csecs != 0)
                {
                    Thread.Sleep(100);
                    csecs--;
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns a driver ID to COM port map for registered CoverCalibrator drivers whose ID
        /// contains ASCOM.OptecMinotro, ordered by ID; each driver is created and disposed just to
        /// ask its COM port, so a driver that fails there throws out of Main before any argument is
        /// handled.
        /// </summary>
        private static Dictionary<string, string> GetASCOMInstances()
        {
            // Keys are driver IDs and values are the port strings each driver reports, which Main
            // later compares with COMn.
            Dictionary<string, string> profileList = new Dictionary<string, string>();
            using (var profile = new ASCOM.Utilities.Profile())
            {
                // Ordering by ID means the drivers are queried and added in ID order.
                foreach (var driver in profile.RegisteredDevices("CoverCalibrator").Cast<ASCOM.Utilities.KeyValuePair>().Where(pair => pair.Key.Contains("ASCOM.OptecMinotro")).OrderBy(o => o.Key).ToList())
                {
                    using (var deviceMotor = new ASCOM.DriverAccess.AscomDriver(driver.Key))
                    {
                        // Dictionary.Add throws on a repeated key; each driver is disposed by the
                        // using block right after its port is read.
                        profileList.Add(driver.Key, deviceMotor.Action("COMPort", string.Empty));
                    }
                }
            }

            return profileList;
        }
    }
}

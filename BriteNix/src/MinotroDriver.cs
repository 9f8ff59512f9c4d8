/*
 * Drives a serial cover-calibrator through a command queue served by one background worker thread.
 * Public methods such as OpenCover, LightOn and SetBrightness only enqueue text commands and
 * briefly wait for the worker to take them. A timer sets a flag at most once per
 * MIN_MS_BETWEEN_CMDS. On each flagged pass the worker sends one queued command, or a polling
 * command when the queue is empty, and parses the fixed-width reply. Parsing updates the caches
 * (cover state, lamp state, brightness, device type, firmware) that all state properties read.
 * Connect must run first: it opens the port, probes the device directly, then starts the worker
 * and timer. Disconnect reverses this.
 */
using BriteNix.Device;
using ASCOM.Common.DeviceInterfaces;
using Serilog.Events;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Timers;

namespace BriteNix
{
    internal class MinotroDriver
    {
        /// <summary>
        /// Terminates every command written by SendCmd.
        /// </summary>
        const char carRet = (char)13;       // Carriage return character

        private readonly SerialPort port;
        internal bool TurnOffOnDisconnect { get; set; } = true;

        /// <summary>
        /// The brightness last requested, or the first one reported after connecting.
        /// CalibratorState reports Ready only once the reported brightness equals it.
        /// </summary>
        private volatile int targetbrightness;

        /// <summary>
        /// Holds commands for the worker. SendAndGetResponse never adds a command that is already
        /// waiting, so repeated requests collapse into one.
        /// </summary>
        private readonly ConcurrentQueue<string> pendingCommands = new ConcurrentQueue<string>();
        private readonly System.Timers.Timer refreshTimer = new System.Timers.Timer();

        /// <summary>
        /// Interval of the timer that raises timeToSendNextCommand; the worker sends one command
        /// per tick, so commands go out at most once per interval.
        /// </summary>
        internal int MIN_MS_BETWEEN_CMDS { get; set; } = 25; // send a new command every x milliseconds
        #region Monitor variables
        Thread receiveThread = null;
        volatile bool exitReceiveThread = false;
        volatile bool receiveThreadRunning = false;
        volatile bool timeToSendNextCommand = false;
        const int RECEIVE_THREAD_SLEEP_TIME = 20; // main monitor thread sleeps for 20 ms.

        /// <summary>
        /// Counts idle worker passes and picks which polling command to send, as shown in
        /// DeviceCommunicationThreadWorker.
        /// </summary>
        uint counter = 0;       // monitoring variable


        #endregion

        #region Receive Timeout

        /// <summary>
        /// Restarted when an open or close is queued, and stopped by the first status reply that
        /// shows the cover not moving, so that reply can log how long the move took.
        /// </summary>
        private readonly Stopwatch OpenCloseTimer = new Stopwatch();

        #endregion
        /// <summary>
        /// Counts consecutive failed exchanges in the worker. Each successful exchange resets it to
        /// 0.
        /// </summary>
        int FailedParse = 0;

        private ProductArray DeviceTypeCache { get; set; }
        private CoverStatus CoverStateCache { get; set; } = CoverStatus.Unknown;

        private bool LampOn { get; set; }

        internal bool UseCurrentSense { get; set; } = true;

        internal MinotroDriver(string comPort)
        {
            // Only configures the port; nothing is opened until Connect or ReadProductType.
            port = new SerialPort(comPort, 9600, Parity.None, 8, StopBits.One);

        }

        /// <summary>
        /// Stale bytes and queued commands are dropped so the probe reply is not mixed with old
        /// data. The "P" probe is sent directly, before the worker exists, and a failure waits 1 s
        /// and retries. A failure with i equal to 3 disconnects, logs and rethrows, so at most
        /// three attempts are made. After a successful probe the worker starts, and "P", "V" and
        /// "J" are queued.
        /// </summary>
        internal void Connect()
        {
            if (!port.IsOpen)
            {
                port.Open();
                Thread.Sleep(100);
            }
            port.DiscardInBuffer();
            port.DiscardOutBuffer();

            while (pendingCommands.TryDequeue(out string str)) { }      // Clear any pending commands

            int i = 0;
            while (i++ < 4)
            {
                try
                {
                    SendCmd("P");
                    WaitForRxData("P");
                }
                catch (Exception ex)
                {
                    Thread.Sleep(1000);
                    if (i == 3)
                    {
                        Disconnect();
                        Logging.Error(ex.Message);
                        throw;
                    }
                    else { continue; }
                }
                break;
            }

            LampOn = false;
            InitMonitorThread();

            FailedParse = 0;

            Ping();

            // Makes the next "J" reply also set targetbrightness, so a lamp already lit at connect
            // can report Ready.
            first_connect_brightness = true;
            Thread.Sleep(10);
            SendAndGetResponse("V");
            Thread.Sleep(10);
            SendAndGetResponse("J");
            // Set after queueing and before the waits below: the worker's own finally block clears
            // this flag, and Connected also requires the port to be open.
            Connected = true;
            i = 0;
            // Waits up to about 100 ms for the "V" reply to fill FirmwareVersion.
            while (FirmwareVersion == null && i < 100) { i++; Thread.Sleep(1); }
            i = 0;
            while (pendingCommands.Contains("J") && i < 100) { i++; Thread.Sleep(1); }
            Thread.Sleep(10);
            try
            {
                // FirmwareVersion holds the three reply digits, e.g. "203", which parses to 203
                // and queues both "T100" and "U100". A missing version falls back to "100", which
                // queues neither.
                if (int.TryParse(FirmwareVersion ?? "100", out int firmware))
                {
                    if (firmware >= 202)
                    {
                        SendAndGetResponse("T100");
                        Thread.Sleep(10);
                        i = 0;
                        while (pendingCommands.Contains("T100") && i < 100) { i++; Thread.Sleep(1); }
                        Thread.Sleep(200);

                    }
                    if (firmware >= 203)
                    {
                        SendAndGetResponse("U100");
                        Thread.Sleep(10);
                        i = 0;
                        while (pendingCommands.Contains("U100") && i < 100) { i++; Thread.Sleep(1); }
                        Thread.Sleep(200);
                    }
                }
            }
            catch
            {
                Logging.Warning("Failed to load current sense setting.");
            }


        }

        /// <summary>
        /// Called on every Connect. If the worker is still alive only the timer is re-armed.
        /// Removing the Elapsed handler before adding it keeps the handler attached exactly once,
        /// however often this runs.
        /// </summary>
        private void InitMonitorThread()
        {
            if (receiveThread != null && receiveThread.IsAlive)
            {
                if (!refreshTimer.Enabled)
                {
                    refreshTimer.Interval = MIN_MS_BETWEEN_CMDS;
                    refreshTimer.Elapsed -= RefreshTimer_Elapsed;
                    refreshTimer.Elapsed += RefreshTimer_Elapsed;
                    refreshTimer.Enabled = true;
                }
                return; // its already running. all is good
            }

            receiveThread = new Thread(DeviceCommunicationThreadWorker)
            {
                IsBackground = true
            };
            receiveThread.Start();

            refreshTimer.Interval = MIN_MS_BETWEEN_CMDS;
            refreshTimer.Elapsed -= RefreshTimer_Elapsed;
            refreshTimer.Elapsed += RefreshTimer_Elapsed;
            refreshTimer.Enabled = true;
        }

        /// <summary>
        /// Only raises the flag; the actual sending happens on the worker thread, so a tick never
        /// blocks on the serial port.
        /// </summary>
        private void RefreshTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                timeToSendNextCommand = true;
            }
            catch
            {
                refreshTimer.Elapsed -= RefreshTimer_Elapsed;
                refreshTimer.Enabled = false;
            }
        }

        /// <summary>
        /// Does nothing when the worker was never created or has already finished, since
        /// receiveThreadRunning is cleared in the worker's finally block.
        /// </summary>
        protected void StopReceiveThread()
        {
            try
            {
                // Notify the thread that its time to quit
                if (receiveThread == null) { return; }   // it never got started
                if (receiveThreadRunning)
                {
                    exitReceiveThread = true;
                    receiveThread.Abort();
                    receiveThread.Join();	// wait for thread to complete
                }
            }
            catch(Exception ex)
            {
                Logging.Debug(ex.Message);
            }

        }

        /// <summary>
        /// Sends nothing while disconnected, and the stored UseCurrentSense is then left unchanged.
        /// The value is only updated when the device's "T" reply is parsed.
        /// </summary>
        internal void SetCurrentSense(bool value)
        {
            if (Connected)
            {
                string str = value ? "000" : "170";
                SendAndGetResponse("T" + str);
                int i = 0;
                while (pendingCommands.Contains("T" + str) && i < 100) { i++; Thread.Sleep(1); }
            }
        }

        /// <summary>
        /// Same pattern as SetCurrentSense. ReverseMotor changes only when the device's "U" reply
        /// is parsed.
        /// </summary>
        internal void SetMotorReverse(bool value)
        {
            if (Connected)
            {
                string str = value ? "170" : "000";
                SendAndGetResponse("U" + str);
                int i = 0;
                while (pendingCommands.Contains("U" + str) && i < 100) { i++; Thread.Sleep(1); }
            }
        }


        /// <summary>
        /// Each pass checks the timer flag and then sleeps 20 ms, so commands are at most one per
        /// timer tick and one per 20 ms sleep. Queued commands always go before polling. The
        /// exchange runs under LockObj so one reply is read for each command.
        /// </summary>
        private void DeviceCommunicationThreadWorker()
        {
            // This thread will just keep running until
            // the ExitReceiveThreadFlag is set, or indicating that its time to quit

            receiveThreadRunning = true;
            exitReceiveThread = false;
            try
            {
                while (exitReceiveThread == false)
                {
                    if (timeToSendNextCommand)
                    {
                        timeToSendNextCommand = false;
                        string str = string.Empty;
                        lock (LockObj)
                        {
                            try
                            {
                                if (pendingCommands.Count > 0)
                                {
                                    if (pendingCommands.TryDequeue(out str))
                                    {
                                        SendCmd(str);
                                        WaitForRxData(str);
                                    }
                                }
                                else
                                {
                                    // With an empty queue: multiples of 29 send "V", other
                                    // multiples of 23 send "P", other even counts send "J", and
                                    // odd counts send "S". For example, 58 gives "V", 46 gives
                                    // "P", 4 gives "J" and 5 gives "S".
                                    counter++;
                                    if (counter % 29 == 0)
                                    {
                                        SendCmd("V");
                                        WaitForRxData("V");
                                    }
                                    else if (counter % 23 == 0)
                                    {
                                        Ping();
                                    }
                                    else if (counter % 2 == 0)
                                    {
                                        SendCmd("J");   // Get current brightness
                                        WaitForRxData("J");
                                    }
                                    else
                                    {
                                        SendCmd("S");   // Get current status
                                        WaitForRxData("S");
                                    }
                                }
                                FailedParse = 0;
                            }
                            catch (Exception ex)
                            {
                                // A closed port ends the worker at once. Otherwise the worker
                                // pauses 250 ms, and once FailedParse exceeds 5 it disconnects.
                                FailedParse++;
                                if (!port.IsOpen)
                                {
                                    Disconnect();
                                    break;
                                }
                                else
                                {
                                    Thread.Sleep(250);
                                    if (FailedParse > 5)
                                    {
                                        Logging.Error(ex.Message);
                                        Disconnect();
                                    }
                                    Logging.Debug(ex.Message);
                                }

                            }
                        }
                    }
                    Thread.Sleep(RECEIVE_THREAD_SLEEP_TIME);
                }

            }
            catch (Exception ex)
            {
                Disconnect();
                Logging.Warning(ex.Message);
            }
            finally
            {
                // Runs however the loop ends, so Connected reads false once the worker has
                // stopped.
                Connected = false;
                receiveThreadRunning = false;
            }
        }


        /// <summary>
        /// Opens the port only to send "P" and parse the reply, then closes it again.
        /// </summary>
        internal ProductArray ReadProductType()
        {
            // SerialPort.Open throws if the port is already open, so this is for use while
            // disconnected. The port is closed again even when the exchange throws.
            port.Open();
            try
            {
                SendCmd("P");
                WaitForRxData("P");
                return DeviceType;
            }
            finally
            {
                port.Close();
            }
        }

        /// <summary>
        /// LightOff only queues "D" and waits up to about 100 ms for the worker to take it. Because
        /// the thread is stopped afterwards, the command may or may not be sent. Errors from this
        /// step are swallowed so the port still gets closed.
        /// </summary>
        internal void Disconnect()
        {
            if (TurnOffOnDisconnect)
            {
                try
                {
                    if (HasLamp)
                    {
                        if (LampOn) { LightOff(); }
                    }
                }
                catch { }
            }
            Connected = false;

            try
            {
                port.Close();
            }
            catch (Exception ex)
            {
                Logging.Error(ex.Message);
            }
            StopReceiveThread();
            refreshTimer.Enabled = false;
        }

        #region Helpers
        #region Send/Receive


        /// <summary>
        /// Enqueues and returns without waiting. Callers that need the command sent poll
        /// pendingCommands themselves; the command leaves the queue when the worker dequeues it,
        /// which is before its reply is parsed.
        /// </summary>
        private void SendAndGetResponse(string cmd)
        {
            if (!pendingCommands.Any(c => c == cmd))
            {
                pendingCommands.Enqueue(cmd);
            }
        }

        /// <summary>
        /// Polls BytesToRead every millisecond until a full 8-byte reply is buffered or 150 ms
        /// pass. A short reply on an open port throws TimeoutException. Otherwise everything
        /// buffered is parsed as one reply.
        /// </summary>
        private void WaitForRxData(string command)
        {
            int bytesToRead;
            int responseBytesToRead = 8;
            Stopwatch localTimer = new Stopwatch();
            localTimer.Start();
            do
            {
                bytesToRead = port.BytesToRead;
                Thread.Sleep(1);
            }
            while (bytesToRead < responseBytesToRead && localTimer.ElapsedMilliseconds < 150);

            // Did not receive data
            if (port.BytesToRead < responseBytesToRead && port.IsOpen && localTimer.ElapsedMilliseconds > 150)
            {
                throw new TimeoutException("Timed out waiting for data from " + command);
            }
            ParseReceivedString(port.ReadExisting());
        }

        private void SendCmd(string cmd)
        {
            // One-letter commands are padded to four characters; "J" goes out as ">J000" plus a
            // carriage return. Longer commands such as "B128" are sent unchanged.
            if (cmd.Length == 1) { cmd += "000"; }
            string commandstr = ">" + cmd + carRet;
            try
            {
                // Clearing the input buffer just before writing leaves only this command's reply
                // for WaitForRxData to read.
                port.DiscardInBuffer();
                port.DiscardOutBuffer();
                port.Write(commandstr);
            }
            catch (Exception ex)
            {
                Logging.Error(ex.Message);
                throw;
            }
        }
        #endregion Send/Receive
        #endregion Helpers

        internal void Dispose()
        {
            try
            {
                Disconnect();
            }
            catch { }
        }

        internal ProductArray DeviceType => DeviceTypeCache;
        /// <summary>
        /// True only for the two cover-bearing device types. CoverState reports NotPresent for all
        /// others.
        /// </summary>
        internal bool CanFlip
        {
            get
            {
                switch (DeviceType)
                {
                    case ProductArray.Flip_Mask:
                    case ProductArray.Flip_Flat:
                        return true;
                    default:
                        return false;
                }
            }
        }
        /// <summary>
        /// True only for the four device types listed. The wrapper treats calibrator calls as not
        /// implemented for all others.
        /// </summary>
        internal bool HasLamp
        {
            get
            {
                switch (DeviceType)
                {
                    case ProductArray.Flat_Man:
                    case ProductArray.Flat_Man_L:
                    case ProductArray.Flat_Man_XL:
                    case ProductArray.Flip_Flat:
                        return true;
                    default:
                        return false;
                }
            }
        }
        /// <summary>
        /// Unknown while disconnected, NotPresent for devices without a cover, otherwise the state
        /// from the last "S" reply.
        /// </summary>
        internal CoverStatus CoverState => Connected ? CanFlip ? CoverStateCache : CoverStatus.NotPresent :  CoverStatus.Unknown;

        /// <summary>
        /// Reads 0 whenever the last status reply said the lamp was off, whatever the cached level.
        /// </summary>
        internal int Brightness => LampOn ? brightnessCache : 0;

        private bool first_connect_brightness = true;
        private short brightnessCache;

        internal short BrightnessCache => brightnessCache;

        private readonly object LockObj = new object();

        internal string FirmwareVersion { get; private set; } = null;

        private bool ConnectedCache { get; set; } = false;
        internal bool Connected
        {
            get
            {
                // True only when Connect has completed its setup and the port is still open, so a
                // port closed by another path reads as disconnected.
                return ConnectedCache ? port?.IsOpen ?? false : false;
            }
            private set
            {
                ConnectedCache = value;
            }
        }

        internal bool ReverseMotor { get; set; }

        /// <summary>
        /// Unknown while disconnected and NotPresent without a lamp. With a cover that is not
        /// closed the lamp counts as unusable: Moving and Unknown give NotReady, Open and Error
        /// give Off. With the cover closed or absent, a lit lamp is Ready only when the reported
        /// brightness equals targetbrightness.
        /// </summary>
        internal CalibratorStatus CalibratorState
        {
            get
            {
                if (Connected)
                {
                    if (HasLamp)
                    {
                        if (CanFlip)
                        {
                            if (CoverState == CoverStatus.Closed || CoverState == CoverStatus.NotPresent)
                            {
                                if (LampOn)
                                {
                                    if (targetbrightness == Brightness) { return CalibratorStatus.Ready; }
                                    return CalibratorStatus.NotReady;
                                }
                                else { return CalibratorStatus.Off; }
                            }
                            else if (CoverState == CoverStatus.Moving)
                            {
                                return CalibratorStatus.NotReady;
                            }
                            else if (CoverState == CoverStatus.Unknown)
                            {
                                return CalibratorStatus.NotReady;
                            }
                            else { return CalibratorStatus.Off; }
                        }
                        else
                        {
                            if (LampOn)
                            {
                                if (targetbrightness == Brightness) { return CalibratorStatus.Ready; }
                                return CalibratorStatus.NotReady;
                            }
                            else { return CalibratorStatus.Off; }
                        }
                    }
                    else { return CalibratorStatus.NotPresent; }
                }
                else { return CalibratorStatus.Unknown; }
            }
        }

        /// <summary>
        /// Queues halt followed by a status request. Marking the state Unknown lets the next "S"
        /// reply report where the cover actually stopped.
        /// </summary>
        internal void Halt()
        {
            SendAndGetResponse("H");
            SendAndGetResponse("S");
            int i = 0;
            while (pendingCommands.Contains("S") && i < 100) { i++; Thread.Sleep(1); }
            CoverStateCache = CoverStatus.Unknown;
        }

        internal void Ping()
        {
            SendAndGetResponse("P");

        }

        internal void Resume()
        {
            SendAndGetResponse("R");
        }

        /// <summary>
        /// Moving is set before the wait and set again after it. An "S" reply parsed in between may
        /// still show the cover at rest because the move has not begun, and the second assignment
        /// undoes that. LampOn is cleared because the driver treats the lamp as off while the cover
        /// opens.
        /// </summary>
        internal void OpenCover()
        {

            SendAndGetResponse("O");
            CoverStateCache = CoverStatus.Moving;

            OpenCloseTimer.Restart();

            SendAndGetResponse("S");
            int i = 0;
            while (pendingCommands.Contains("S") && i < 100) { i++; Thread.Sleep(1); }

            LampOn = false;
            CoverStateCache = CoverStatus.Moving;
        }

        /// <summary>
        /// Same sequence as OpenCover, without clearing LampOn.
        /// </summary>
        internal void CloseCover()
        {
            SendAndGetResponse("C");
            CoverStateCache = CoverStatus.Moving;

            OpenCloseTimer.Restart();

            SendAndGetResponse("S");
            int i = 0;
            while (pendingCommands.Contains("S") && i < 100) { i++; Thread.Sleep(1); }

            CoverStateCache = CoverStatus.Moving;
        }

        internal void LightOff()
        {
            SendAndGetResponse("D");
            SendAndGetResponse("S");
            int i = 0;
            while (pendingCommands.Contains("S") && i < 100) { i++; Thread.Sleep(1); }

            LampOn = false;
        }

        /// <summary>
        /// LampOn is set without waiting for a status reply, so Brightness and CalibratorState
        /// reflect the request straight away.
        /// </summary>
        internal void LightOn()
        {
            SendAndGetResponse("L");
            int i = 0;
            while (pendingCommands.Contains("L") && i < 100) { i++; Thread.Sleep(1); }
            LampOn = true;
        }

        /// <summary>
        /// Pads to three digits and caps at 255: 7 becomes "B007", 42 becomes "B042", and 300
        /// becomes "B255". The caches are updated right after the command is taken from the queue,
        /// without waiting for a reply.
        /// </summary>
        internal void SetBrightness(int level)
        {
            string brightness = level.ToString();
            if (brightness.Length == 1) { brightness = "00" + brightness; }
            if (brightness.Length == 2) { brightness = "0" + brightness; }
            if (Convert.ToInt16(brightness) > 255) { brightness = "255"; level = 255; }
            SendAndGetResponse("B" + brightness);
            int i = 0;
            while (pendingCommands.Contains("B" + brightness) && i < 100) { i++; Thread.Sleep(1); }

            brightnessCache = (short)level;
            targetbrightness = level;

        }

        /// <summary>
        /// Replies are fixed-width. Character 1 is the reply letter, characters 2 and 3 are a
        /// two-digit parameter, and characters 4 to 6 are a three-digit value. An empty reply or an
        /// unknown letter throws, and the worker counts that as a failed exchange.
        /// </summary>
        private void ParseReceivedString(string rxdStr)
        {
            if (rxdStr != string.Empty)
            {
                string ack = rxdStr.Substring(1, 1);
                string parameterValue = rxdStr.Substring(4, 3);
                string parameter = rxdStr.Substring(2, 2);

                switch (ack)
                {
                    case "S":
                        // In a status value, the first digit is '1' while moving, the second gives
                        // the lamp state and the third gives the cover position. For example,
                        // "012" means not moving, lamp on and cover Open.
                        switch (parameterValue[0])
                        {
                            case '0':
                                if (OpenCloseTimer.IsRunning)
                                {
                                    OpenCloseTimer.Stop();
                                    double seconds = OpenCloseTimer.ElapsedMilliseconds / 1000.0;
                                    Logging.Information(string.Format("Cover took {0:0.00} seconds to complete move.", seconds));
                                }
                                switch (parameterValue[2])
                                {
                                    case '3':
                                        CoverStateCache = CoverStatus.Error;
                                        break;
                                    case '2':
                                        CoverStateCache = CoverStatus.Open;
                                        break;
                                    case '1':
                                        CoverStateCache = CoverStatus.Closed;
                                        break;
                                    case '0':
                                        CoverStateCache = CoverStatus.Unknown;
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            case '1':
                                CoverStateCache = CoverStatus.Moving;
                                break;
                            default:
                                break;
                        }
                        switch (parameterValue[1])
                        {
                            case '0':
                                LampOn = false;
                                break;
                            case '1':
                                LampOn = true;
                                break;
                            default:
                                break;
                        }
                        break;
                    case "P":
                        // The two-digit parameter, not the three-digit value, gives the device
                        // type that CanFlip and HasLamp switch on.
                        DeviceTypeCache = (ProductArray)Convert.ToInt32(parameter);
                        break;
                    case "J":
                        // If the value is not a number, TryParse leaves brightnessCache at 0.
                        short.TryParse(parameterValue, out brightnessCache);
                        if (first_connect_brightness)
                        {
                            targetbrightness = BrightnessCache;
                            first_connect_brightness = false;
                        }
                        break;
                    case "V":
                        FirmwareVersion = parameterValue;
                        break;
                    case "B":
                    case "L":
                    case "O":
                    case "C":
                    case "D":
                    case "H":
                        break;
                    case "T":
                        // The third digit of the reply decides the flag: '0' sets it false and any
                        // other character sets it true.
                        if (parameterValue[2] == '0') { UseCurrentSense = false; }
                        else { UseCurrentSense = true; }
                        break;
                    case "U":
                        if (parameterValue[2] == '0') { ReverseMotor = false; }
                        else { ReverseMotor = true; }
                        break;
                    default:
                        Logging.Warning("Unknown response received " + rxdStr);
                        throw new Exception("Unknown response received " + rxdStr);
                }
            }
            else
            {
                Logging.Warning("Empty response received.");
                throw new Exception("Empty response received.");
            }
        }
    }
}

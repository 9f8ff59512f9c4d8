/*
 * Exposes a serial cover-calibrator as an ASCOM ICoverCalibratorV1 device by wrapping one
 * MinotroDriver. Most cover and calibrator calls first check that the driver is connected and that
 * the reported device type has the needed part, and throw the ASCOM not-connected or
 * not-implemented exception otherwise. Commands are then handed to the driver, which queues them
 * for its background worker. State properties read the driver's caches, which that worker
 * refreshes by polling. CalibratorOn on an open cover first closes it and then turns the lamp on
 * from a background task once the cover reports Closed.
 */
using ASCOM;
using ASCOM.Common;
using ASCOM.Common.DeviceInterfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BriteNix
{
    /// <summary>
    /// Public cover-calibrator device that checks connection and device capability, then hands each
    /// call to a MinotroDriver that owns the serial port and its polling thread.
    /// </summary>
    public class Minotro : ICoverCalibratorV1
    {
        /// <summary>
        /// Created in the constructor and never replaced, so every call in this class goes to the
        /// same serial port and worker.
        /// </summary>
        private readonly MinotroDriver minotro;

        /// <summary>
        /// Disconnect on the driver reads this flag to decide whether a lit lamp is switched off
        /// first; the "AACmd" action clears it.
        /// </summary>
        public bool TurnOffOnDisconnect { get => minotro.TurnOffOnDisconnect; set => minotro.TurnOffOnDisconnect = value; }

        public Minotro(string ComPort)
        {
            minotro = new MinotroDriver(ComPort);
        }


        public CoverStatus CoverState => minotro.CoverState;

        public CalibratorStatus CalibratorState => minotro.CalibratorState;

        internal string FirmwareVersion => minotro.FirmwareVersion;

        /// <summary>
        /// The getter returns 0 whenever the driver's last status reply said the lamp was off. The
        /// setter does no connection or range check of its own; the driver clamps values above 255.
        /// </summary>
        public int Brightness
        {
            get
            {
                AssertConnected();
                if (!minotro.HasLamp)
                {
                    throw new PropertyNotImplementedException();
                }
                return minotro.Brightness;
            }
            set { minotro.SetBrightness(value); }
        }

        private void AssertConnected()
        {
            if (!Connected)
            {
                throw new NotConnectedException();
            }
        }

        /// <summary>
        /// Fixed at 255 because the driver sends brightness as a three-digit value capped at 255.
        /// </summary>
        public int MaxBrightness
        {
            get
            {
                AssertConnected();
                if (!minotro.HasLamp)
                {
                    throw new PropertyNotImplementedException();
                }
                return 255;
            }
        }

        /// <summary>
        /// Setting true connects only when not already connected, so repeated true is a no-op.
        /// Setting false always runs the driver's Disconnect, even when already disconnected.
        /// </summary>
        public bool Connected { get => minotro.Connected; set
            {
                if (value)
                {
                    if (!minotro.Connected)
                    {
                        minotro.Connect();
                        Logging.Information("Connected to Minotro");
                    }
                }
                else
                {
                    minotro.Disconnect();
                    Logging.Information("Disconnected from Minotro");
                }
            }
        }

        public string Description => Device.Shared.Description;

        public string DriverInfo => Device.Shared.DriverInfo;

        public string DriverVersion => Device.Shared.Version;

        public short InterfaceVersion => Device.Shared.InterfaceVersion;

        public string Name => Device.Shared.Name;

        /// <summary>
        /// Returns an empty list, although Action below still accepts the names it handles.
        /// </summary>
        public IList<string> SupportedActions => new List<string>();

        public ProductArray ProductNumber => minotro.DeviceType;

        /// <summary>
        /// Each handled action returns an empty string except "FirmwareVersion" and
        /// "ProductNumber". Any other name throws MethodNotImplementedException.
        /// </summary>
        public string Action(string ActionName, string ActionParameters)
        {
            switch (ActionName)
            {
                case "BrightnessSet":
                    // Goes through the Brightness setter, so a parameter such as "300" is sent as
                    // 255 by the driver.
                    Brightness = Convert.ToInt32(ActionParameters);
                    return string.Empty;
                case "LampOn":
                    LampOn();
                    return string.Empty;
                case "AACmd":
                    // Leaves the lamp on when the client disconnects.
                    TurnOffOnDisconnect = false;
                    return string.Empty;
                case "FirmwareVersion":
                    return FirmwareVersion;
                case "ProductNumber":
                    // Returns the numeric value of the cached device type as decimal text.
                    return ((int)ProductNumber).ToString();
                default:
                    throw new MethodNotImplementedException();
            }
        }

        public void CalibratorOff()
        {
            AssertConnected();
            if (minotro.CalibratorState == CalibratorStatus.NotPresent) { throw new MethodNotImplementedException(); }
            minotro.LightOff();
        }

        public void CalibratorOn(int Brightness)
        {
            AssertConnected();
            if (minotro.CalibratorState == CalibratorStatus.NotPresent) { throw new MethodNotImplementedException(); }
            // MaxBrightness here can only return 255, because a lampless device already reports
            // NotPresent and failed the check above. So the accepted range is 0 to 255 inclusive.
            if (Brightness < 0 || Brightness > MaxBrightness) { throw new InvalidValueException(); }
            // With no cover, or a closed one, the lamp is switched on and the brightness sent
            // straight away. Any other state, including Unknown or Moving, takes the close-first
            // path.
            if (minotro.CoverState == CoverStatus.NotPresent || minotro.CoverState == CoverStatus.Closed)
            {
                minotro.LightOn();
                minotro.SetBrightness(Brightness);
            }
            else
            {
                minotro.CloseCover();
                // The task lets CalibratorOn return while the cover is still moving;
                // TurnOnWhenClosed does the waiting.
                new Task(() => TurnOnWhenClosed(Brightness)).Start();
            }
        }

        /// <summary>
        /// Polls the driver's cached cover state, which only changes when the worker parses an "S"
        /// reply. The loop allows 20000 sleeps of at least 1 ms each before giving up. After a
        /// timeout the lamp is still turned on unless the state is Error.
        /// </summary>
        private void TurnOnWhenClosed(int brightness)
        {
            if (minotro.CoverState != CoverStatus.NotPresent && minotro.CoverState != CoverStatus.Closed)
            {
                Logging.Warning("Waiting to turn light on once panel closed.");
                int i = 0;
                while (minotro.CoverState != CoverStatus.Closed && minotro.CoverState != CoverStatus.Error)
                {
                    System.Threading.Thread.Sleep(1);
                    i++;
                    if (i > 20000)
                    {
                        Logging.Warning("Time out waiting for async open to finish.");
                        break;
                    }
                }
            }
            if (minotro.CoverState != CoverStatus.Error)
            {
                minotro.LightOn();
                minotro.SetBrightness(brightness);
                Logging.Warning("Turned lamp on once panel was closed.");
            }
        }

        public void CloseCover()
        {
            AssertConnected();
            if (minotro.CoverState == CoverStatus.NotPresent) { throw new MethodNotImplementedException(); }
            if (minotro.CoverState != CoverStatus.Closed)
            {
                minotro.CloseCover();
            }
        }

        /// <summary>
        /// Reuses the last brightness the device reported or was set to, so a lamp turned off and
        /// then on returns to its previous level.
        /// </summary>
        public void LampOn()
        {
            CalibratorOn(minotro.BrightnessCache);
        }

        public void CommandBlind(string Command, bool Raw = false)
        {
            throw new MethodNotImplementedException();
        }

        public bool CommandBool(string Command, bool Raw = false)
        {
            throw new MethodNotImplementedException();
        }

        public string CommandString(string Command, bool Raw = false)
        {
            throw new MethodNotImplementedException();
        }

        public bool UseCurrentSense { 
            get { return minotro.UseCurrentSense; }
            set { minotro.SetCurrentSense(value); }
        }

        public bool ReverseMotor
        {
            get { return minotro.ReverseMotor; }
            set { minotro.SetMotorReverse(value); }
        }

        public void Dispose()
        {
            minotro.Dispose();
        }

        public void HaltCover()
        {
            AssertConnected();
            if (minotro.CoverState == CoverStatus.NotPresent) { throw new MethodNotImplementedException(); }
            // Halt is only sent while the cached state is Moving. In any other state the call does
            // nothing.
            if (minotro.CoverState == CoverStatus.Moving) { minotro.Halt(); }
        }

        public void OpenCover()
        {
            AssertConnected();
            if (minotro.CoverState == CoverStatus.NotPresent) { throw new MethodNotImplementedException(); }
            // An Open cover is left alone. Every other state, including Moving toward closed,
            // sends the open command.
            if (minotro.CoverState != CoverStatus.Open)
            {
                minotro.OpenCover();
            }
        }
    }
}

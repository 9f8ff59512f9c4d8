/*
 * Exposes a lamp-only panel driven through a DmxController as an ASCOM ICoverCalibratorV1 device.
 * It reports no cover: CoverState is NotPresent and all cover methods throw. The driver keeps
 * brightness and calibrator state itself rather than reading them from the device: Connect sets
 * Off, CalibratorOn sets Ready and CalibratorOff sets Off. Every brightness change is a single
 * SetPanelBrightness call on the controller.
 */
using BriteNix.Device.XL2;
using ASCOM;
using ASCOM.Common.DeviceInterfaces;
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace BriteNix
{
    internal class XL2 : ICoverCalibratorV1
    {
        private readonly DmxController controller;
        public IList<string> SupportedActions => new List<string>();

        /// <summary>
        /// Starts as Unknown and becomes Off at the first successful connect. Disconnecting does
        /// not change it.
        /// </summary>
        public CalibratorStatus CalibratorState { get; private set; } = CalibratorStatus.Unknown;

        internal XL2(string comPort)
        {
            controller = new DmxController(comPort);
        }

        public CoverStatus CoverState => CoverStatus.NotPresent;

        /// <summary>
        /// Holds the last level this class sent, since no reading comes back from the controller.
        /// </summary>
        public int Brightness { get; private set; }

        public int MaxBrightness => 255;

        /// <summary>
        /// Unlike the Minotro wrapper, setting true calls Connect on the controller even if it is
        /// already connected.
        /// </summary>
        public bool Connected { get { return controller.Connected; }
            set
            {
                if (value)
                {
                    controller.Connect();
                    CalibratorState = CalibratorStatus.Off;
                }
                else
                {
                    controller.Disconnect();
                }
            }
        }

        /// <summary>
        /// Return the device's short description. 
        /// </summary>
        public string Description
        {
            get
            {
                return Device.Shared.Description;
            }
        }

        /// <summary>
        /// Return the driver information. 
        /// </summary>
        public string DriverInfo
        {
            get
            {
                return Device.Shared.DriverInfo;
            }
        }

        /// <summary>
        /// Return the driver version - should follow the convention major.minor - not SemVer.
        /// </summary>
        public string DriverVersion => Device.Shared.Version;

        /// <summary>
        /// The ASCOM standard which this driver adheres to.
        /// </summary>
        public short InterfaceVersion => Device.Shared.InterfaceVersion;

        /// <summary>
        /// Return the device's description.
        /// </summary>
        public string Name
        {
            get { return Device.Shared.Name; }
        }


        public string Action(string ActionName, string ActionParameters)
        {
            switch (ActionName)
            {
                case "BrightnessSet":
                    CalibratorOn(Convert.ToInt32(ActionParameters));
                    return string.Empty;
                case "LampOn":
                    // A level of 0, which is what CalibratorOff leaves, turns the panel on at full
                    // brightness. Any other stored level is reused.
                    CalibratorOn(Brightness == 0 ? MaxBrightness : Brightness);
                    return string.Empty;
                case "AACmd":
                    KeepLightOn();
                    return string.Empty;
                default:
                    throw new MethodNotImplementedException();
            }
        }

        public void CalibratorOff()
        {
            AssertConnection();
            // Sends level 0 to switch the panel off.
            controller.SetPanelBrightness(0);
            Brightness = 0;
            CalibratorState = CalibratorStatus.Off;
        }

        private void AssertConnection()
        {
            if (!Connected) { throw new NotConnectedException(); }
        }

        public void CalibratorOn(int Brightness)
        {
            AssertConnection();
            // The range check limits the value to 0 to 255, so the byte cast below keeps the exact
            // value.
            if (Brightness < 0 || Brightness > MaxBrightness) { throw new InvalidValueException(); }
            controller.SetPanelBrightness((byte)Brightness);
            this.Brightness = Brightness;
            CalibratorState = CalibratorStatus.Ready;
        }

        public void CloseCover()
        {
            throw new MethodNotImplementedException();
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

        public void Dispose()
        {
            controller.Disconnect();
        }

        public void HaltCover()
        {
            throw new MethodNotImplementedException();
        }

        public void OpenCover()
        {
            throw new MethodNotImplementedException();
        }

        /// <summary>
        /// Clears the controller's TurnOffOnDisconnect flag, so the panel is left lit when the
        /// controller disconnects.
        /// </summary>
        internal void KeepLightOn()
        {
            // Overriding normal behavior - don't want to do this again after the calibrator turns off.
            controller.TurnOffOnDisconnect = false;
        }
    }
}

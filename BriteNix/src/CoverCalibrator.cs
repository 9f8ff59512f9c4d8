using ASCOM;
using ASCOM.Utilities;
using BriteNix.Management;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Platform = ASCOM.DeviceInterface;

namespace BriteNix
{
    /// <summary>
    /// The driver that ASCOM clients create by its ProgId. The unit chosen in setup (COM port,
    /// device name, driver kind) is kept in the ASCOM Profile; connecting creates a Minotro or an
    /// XL2 for that port, and the cover and calibrator members hand on to it.
    /// </summary>
    [ProgId(DriverId)]
    public class CoverCalibrator : Platform.ICoverCalibratorV1
    {
        private const string DriverId = "ASCOM.OptecMinotro.CoverCalibrator";
        private const string DeviceType = "CoverCalibrator";

        private string comPort;
        private string deviceName;
        private Drivers driverKind;
        private ASCOM.Common.DeviceInterfaces.ICoverCalibratorV1 unit;

        public CoverCalibrator()
        {
            using (var profile = new Profile { DeviceType = DeviceType })
            {
                comPort = profile.GetValue(DriverId, "COM Port");
                deviceName = profile.GetValue(DriverId, "Device Name");
                Enum.TryParse(profile.GetValue(DriverId, "Driver"), out driverKind);
            }
        }

        private ASCOM.Common.DeviceInterfaces.ICoverCalibratorV1 Unit => unit ?? throw new NotConnectedException();

        public bool Connected
        {
            get => unit?.Connected ?? false;
            set
            {
                if (value && unit == null)
                {
                    unit = driverKind == Drivers.XL2DMX ? new XL2(comPort) : new Minotro(comPort);
                }
                if (unit != null) { unit.Connected = value; }
            }
        }

        public Platform.CoverStatus CoverState => (Platform.CoverStatus)Unit.CoverState;

        public Platform.CalibratorStatus CalibratorState => (Platform.CalibratorStatus)Unit.CalibratorState;

        public int Brightness => Unit.Brightness;

        public void OpenCover() => Unit.OpenCover();

        public void CloseCover() => Unit.CloseCover();

        public void CalibratorOff() => Unit.CalibratorOff();

        /// <summary>
        /// COMPort and DeviceNameRaw are answered from the setup; every other action goes to the unit.
        /// </summary>
        public string Action(string ActionName, string ActionParameters)
        {
            switch (ActionName)
            {
                case "COMPort":
                    return comPort;
                case "DeviceNameRaw":
                    return deviceName;
                default:
                    return Unit.Action(ActionName, ActionParameters);
            }
        }

        /// <summary>
        /// Lists the units that the lookup finds, numbered, and saves the one chosen in the Profile.
        /// </summary>
        public void SetupDialog()
        {
            var devices = FindDevices().OrderBy(d => d.ComPort).ToList();
            Console.WriteLine(devices.Count + " unit(s) found:");
            for (int i = 0; i < devices.Count; i++)
            {
                Console.WriteLine((i + 1) + ": " + devices[i].DisplayName);
            }
            Console.Write("Number of the unit to use: ");
            if (!int.TryParse(Console.ReadLine(), out int choice) || choice < 1 || choice > devices.Count)
            {
                Console.WriteLine("No unit chosen, the setup is unchanged.");
                return;
            }

            var device = devices[choice - 1];
            comPort = device.ComPort;
            deviceName = device.DeviceName;
            driverKind = device.Driver;
            using (var profile = new Profile { DeviceType = DeviceType })
            {
                profile.WriteValue(DriverId, "COM Port", comPort);
                profile.WriteValue(DriverId, "Device Name", deviceName);
                profile.WriteValue(DriverId, "Driver", driverKind.ToString());
            }
            Console.WriteLine(device.DisplayName + " saved.");
        }

        /// <summary>
        /// Through the FTDI D2XX library where it is installed, else from the serial ports that
        /// Windows lists.
        /// </summary>
        private static List<DeviceInfo> FindDevices()
        {
            try
            {
                WindowsDeviceLookup.GetLibVersion();
            }
            catch (ContextMarshalException)
            {
                return WindowsDeviceLookup.GetDevicesVCP(false);
            }
            return WindowsDeviceLookup.GetDevices();
        }

        public void Dispose()
        {
            unit?.Dispose();
        }
    }
}

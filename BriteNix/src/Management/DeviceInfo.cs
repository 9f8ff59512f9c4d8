namespace BriteNix.Management
{
    /// <summary>
    /// One unit that a device lookup found: the name shown in lists, the device name, its COM
    /// port, the FTDI serial number and the driver that talks to it.
    /// </summary>
    public class DeviceInfo
    {
        public DeviceInfo(string displayName, string deviceName, string comPort, string serialNumber, Drivers driver)
        {
            DisplayName = displayName;
            DeviceName = deviceName;
            ComPort = comPort;
            SerialNumber = serialNumber;
            Driver = driver;
        }

        public string DisplayName { get; }

        public string DeviceName { get; }

        public string ComPort { get; }

        public string SerialNumber { get; }

        public Drivers Driver { get; }
    }
}

/*
 * Finds attached serial devices on Windows in two ways. GetDevices enumerates devices through the
 * native ftd2XX library in parallel, opens each one briefly to learn its COM port, and picks a
 * driver from its description string, querying the unit for a product code when needed.
 * GetDevicesVCP instead reads Windows PnP entries through WMI, keeps those whose device ID
 * contains a fixed pattern, and assigns one driver to all of them according to a flag.
 * GetLibVersion reports the native library's version or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace BriteNix.Management
{
    internal static class WindowsDeviceLookup
    {
        private const string FTDIErrorCodeException = "FTDI Error Code Detected:";
        private const string FailedToLoadDriverException = "Failed to find FTDI driver.";
        private const string libname = "ftd2XX.dll";

        [DllImport(libname, SetLastError = true)]
        private static extern int FT_CreateDeviceInfoList(ref uint numdevs);

        [DllImport(libname, SetLastError = true)]
        private static extern int FT_GetDeviceInfoDetail(uint index, ref uint flags, ref int chiptype, ref uint id, ref uint locid, byte[] serialnumber, byte[] description, ref IntPtr ftHandle);

        [DllImport(libname, SetLastError = true)]
        private static extern int GetCOMPort(out string ComPortName);

        [DllImport(libname, SetLastError = true)]
        private static extern int FT_GetComPortNumber(IntPtr ftHandle, ref int dwComPortNumber);

        [DllImport(libname, SetLastError = true)]
        private static extern int FT_OpenEx(String serialnumber, uint dwFlags, ref IntPtr ftHandle);

        [DllImport(libname, SetLastError = true)]
        private static extern int FT_Close(IntPtr ftHandle);

        [DllImport(libname, SetLastError = true)]
        private static extern FTDI_Status FT_GetLibraryVersion(ref uint lpdwDriverVersion);


        internal static List<DeviceInfo> GetDevices()
        {
            return GetDeviceList();
        }

        internal static List<DeviceInfo> GetDevicesVCP(bool DefaultToXL2)
        {
            var d = new List<DeviceInfo>();
            // An entry whose caption matched no port name still passes if its device ID matches,
            // and then gets an empty port name.
            foreach (var p in GetPortPathWindows().Where(p => p.Item2.Contains("VID_0403+PID_6001+A8")))
            {
                // For a device ID ending in '+A8XYZ\0000', splitting on '+' keeps 'A8XYZ\0000',
                // and splitting that on the backslash keeps 'A8XYZ'.
                var deviceId = (p.Item2.Split('+').Last()).Split('\\').First();
                // DefaultToXL2 decides the driver for every matched device; no unit is queried
                // here.
                if (DefaultToXL2)
                {
                    d.Add(new DeviceInfo("Minotro " + p.Item1, "Minotro", p.Item1, deviceId, Drivers.XL2DMX));
                }
                else
                {
                    d.Add(new DeviceInfo("Minotro " + p.Item1, "Minotro", p.Item1, deviceId, Drivers.MinotroSerial));
                }
            }

            return d;
        }

        internal static string GetLibVersion()
        {
            UInt32 ftdiDriverVersion = 0;
            // Every failure, whether a non-OK status or a library that cannot be loaded, leaves
            // through the catch as ContextMarshalException carrying the inner message.
            try
            {
                var ftStatus = FT_GetLibraryVersion(ref ftdiDriverVersion);
                if (FTDI_Status.FT_OK.Equals(ftStatus))
                {
                    return FTDIVersionToString(ftdiDriverVersion);
                }

                throw new FormatException(FTDIErrorCodeException + " " + ftStatus.ToString());
            }
            catch (Exception ex)
            {
                throw new ContextMarshalException(FailedToLoadDriverException + Environment.NewLine + ex.Message);
            }
        }

        private static string FTDIVersionToString(UInt32 version)
        {
            var versionBytes = BitConverter.GetBytes(version);
            return String.Format("{0}.{1}.{2}.{3}", versionBytes[2].ToString("X"), versionBytes[1].ToString("X"), versionBytes[0].ToString("X"), "0");
        }

        /// <summary>
        /// Receives the out-values of FT_GetDeviceInfoDetail. The fields are passed by ref straight
        /// to native code, and the two strings are filled in afterwards from the byte buffers.
        /// </summary>
        private class FT_DEVICE_INFO_NODE
        {
            public UInt32 Flags;
            public Int32 Type;
            public UInt32 ID;
            public UInt32 LocId;
            public String SerialNumber;
            public String Description;
            public IntPtr ftHandle;
        };

        /// <summary>
        /// Only FT_OK is compared against in this class.
        /// </summary>
        private enum FTDI_Status
        {
            FT_OK = 0,
            FT_INVALID_HANDLE = 1,
            FT_DEVICE_NOT_FOUND = 2,
            FT_DEVICE_NOT_OPENED = 3,
            FT_IO_ERROR = 4,
            FT_INSUFFICIENT_RESOURCES = 5,
            FT_INVALID_PARAMETER = 6,
            FT_INVALID_BAUD_RATE = 7,
            FT_DEVICE_NOT_OPENED_FOR_ERASE = 8,
            FT_DEVICE_NOT_OPENED_FOR_WRITE = 9,
            FT_FAILED_TO_WRITE_DEVICE = 10,
            FT_EEPROM_READ_FAILED = 11,
            FT_EEPROM_WRITE_FAILED = 12,
            FT_EEPROM_ERASE_FAILED = 13,
            FT_EEPROM_NOT_PRESENT = 14,
            FT_EEPROM_NOT_PROGRAMMED = 15,
            FT_INVALID_ARGS = 16,
            FT_OTHER_ERROR = 17
        };

        /// <summary>
        /// If the list call leaves numdevs at 0, an empty list is returned without any per-device
        /// work.
        /// </summary>
        private static List<DeviceInfo> GetDeviceList()
        {
            UInt32 numdevs = 0;
            FT_CreateDeviceInfoList(ref numdevs);
            List<DeviceInfo> devices = new List<DeviceInfo>();
            if (numdevs > 0)
            {
                // Each index runs as its own parallel iteration, so devices are added in no fixed
                // order and the shared list needs a lock. An exception at one index is logged and
                // does not stop the others.
                Parallel.For(0L, numdevs, (i) =>
                {
                    try
                    {
                        var index = 0;

                        // Fixed-size buffers that receive NUL-terminated text; the strings are cut
                        // at the first NUL further down.
                        byte[] sn = new byte[16];
                        byte[] descr = new byte[64];


                        FT_DEVICE_INFO_NODE ftDeviceInfoNode = new FT_DEVICE_INFO_NODE();

                        FT_GetDeviceInfoDetail((uint)i, ref ftDeviceInfoNode.Flags, ref ftDeviceInfoNode.Type, ref ftDeviceInfoNode.ID, ref ftDeviceInfoNode.LocId, sn, descr, ref ftDeviceInfoNode.ftHandle);
                        // Serial number and description both empty counts as a blank read, so the
                        // query is repeated once after 25 ms. If it is still blank, the device is
                        // logged as already open but is still processed.
                        if ((sn[0] == 0) && (descr[0] == 0))
                        {
                            Thread.Sleep(25);
                            FT_GetDeviceInfoDetail((uint)i, ref ftDeviceInfoNode.Flags, ref ftDeviceInfoNode.Type, ref ftDeviceInfoNode.ID, ref ftDeviceInfoNode.LocId, sn, descr, ref ftDeviceInfoNode.ftHandle);
                        }


                        if ((sn[0] == 0) && (descr[0] == 0))
                        {
                            Logging.Information("An FTDI Device was found but is already open");
                        }

                        ftDeviceInfoNode.SerialNumber = Encoding.ASCII.GetString(sn);
                        ftDeviceInfoNode.Description = Encoding.ASCII.GetString(descr);

                        index = ftDeviceInfoNode.SerialNumber.IndexOf('\0');
                        if (index != -1) ftDeviceInfoNode.SerialNumber = ftDeviceInfoNode.SerialNumber.Substring(0, index);

                        index = ftDeviceInfoNode.Description.IndexOf('\0');
                        if (index != -1) ftDeviceInfoNode.Description = ftDeviceInfoNode.Description.Substring(0, index);

                        IntPtr _ftHandle = IntPtr.Zero;
                        // Opens the device by serial number with flag value 1 so its COM port can
                        // be read, and retries once after 10 ms if the first open fails.
                        if (FT_OpenEx(Encoding.ASCII.GetString(sn), 1, ref _ftHandle) != 0)
                        {
                            Thread.Sleep(10);
                            FT_OpenEx(Encoding.ASCII.GetString(sn), 1, ref _ftHandle);
                        }

                        int portnumber = 0;
                        // This initial value is always replaced two lines below. If no port number
                        // is returned, portnumber stays 0 and the device is skipped.
                        string port = "COM1";
                        string deviceName = "Minotro";
                        FT_GetComPortNumber(_ftHandle, ref portnumber);
                        port = "COM" + portnumber.ToString();
                        FT_Close(_ftHandle);

                        // Stays Unknown, and the device is skipped, unless the description exactly
                        // equals one of the two literals checked below.
                        Drivers driving = Drivers.Unknown;
                        if (portnumber > 0)
                        {
                            string deviceStringName = port;
                            // The longer description selects XL2DMX with no query; the shorter one
                            // selects MinotroSerial and asks the unit for its product type to
                            // choose a name.
                            if ("Flat Fielder 2" == ftDeviceInfoNode.Description)
                            {
                                deviceStringName = "FlatMan XL2 (" + port + ")";
                                deviceName = "FlatMan XL2";
                                driving = Drivers.XL2DMX;
                            }
                            else if ("Flat Fielder" == ftDeviceInfoNode.Description)
                            {
                                driving = Drivers.MinotroSerial;
                                try
                                {
                                    // Queries the unit over the port. A failure or an unlisted
                                    // code, including Flat_Man_XL2, falls back to the generic
                                    // name, and the driver stays MinotroSerial.
                                    switch (DeviceLookup.GetProductType(port))
                                    {
                                        case ProductArray.Flip_Flat:
                                            {
                                                deviceStringName = "FlipFlat (" + port + ")";
                                                deviceName = "FlipFlat";
                                                break;
                                            }
                                        case ProductArray.Flat_Man:
                                            {
                                                deviceStringName = "FlatMan (" + port + ")";
                                                deviceName = "FlatMan";
                                                break;
                                            }
                                        case ProductArray.Flat_Man_XL:
                                            {
                                                deviceStringName = "FlatMan XL (" + port + ")";
                                                deviceName = "FlatMan XL";
                                                break;
                                            }
                                        case ProductArray.Flat_Man_L:
                                            {
                                                deviceStringName = "FlatMan L (" + port + ")";
                                                deviceName = "FlatMan L";
                                                break;
                                            }
                                        case ProductArray.Flip_Mask:
                                            {
                                                deviceStringName = "FlipMask (" + port + ")";
                                                deviceName = "FlipMask";
                                                break;
                                            }
                                        default:
                                            {
                                                deviceStringName = "Minotro (" + port + ")";
                                                deviceName = "Minotro";
                                                break;
                                            }
                                    }
                                }
                                catch
                                {
                                    deviceStringName = "Minotro (" + port + ")";
                                    deviceName = "Minotro";
                                }
                            }

                            if (driving != Drivers.Unknown)
                            {
                                // devices is shared by all parallel iterations, so Add is guarded
                                // by a lock on the list itself.
                                lock (devices)
                                {
                                    devices.Add(new DeviceInfo(deviceStringName, deviceName, port, ftDeviceInfoNode.SerialNumber, driving));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Error(ex.Message);
                    }
                });
            }

            return devices;
        }

        /// <summary>
        /// Returns one pair per WMI PnP entity whose caption contains '(COM': a port name from
        /// SerialPort.GetPortNames, or empty, and the entity's DeviceID.
        /// </summary>
        private static List<Tuple<string, string>> GetPortPathWindows()
        {
            List<Tuple<string, string>> r = new List<Tuple<string, string>>();

            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
            {
                var deviceNames = SerialPort.GetPortNames();
                using var results = searcher.Get();
                var mngmtObjs = results.Cast<ManagementBaseObject>().ToList();
                foreach (var managementBaseObject in mngmtObjs)
                {
                    string realName = string.Empty;
                    var properties = managementBaseObject.Properties.Cast<PropertyData>().ToList();

                    var caption = properties.FirstOrDefault(p => p.Name == "Caption");

                    // Every port name found in the caption overwrites realName, so the last match
                    // wins. A caption with '(COM10)' contains both COM1 and COM10, and the result
                    // depends on which of them comes later in GetPortNames.
                    foreach (string s in deviceNames)
                    {
                        if (caption.Value.ToString().Contains(s))
                        {
                            realName = s;
                        }
                    }

                    r.Add(new Tuple<string, string>(realName, properties
                        .FirstOrDefault(p => p.Name == "DeviceID").Value.ToString()));
                    // Each object is disposed once its properties are read; the result collection
                    // is disposed by its using declaration.
                    managementBaseObject.Dispose();
                }
            }

            return r;
        }
    }
}

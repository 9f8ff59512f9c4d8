// Stand-in for the ASCOM Platform's Profile: each driver's values are kept in a plain file,
// <folder>/<device type>/<driver ID>.txt, one "name=value" a line. The folder is the one that the
// ASCOM_PROFILE environment variable names, else ASCOM/Profile under the user's application data.
// A driver is registered once it has values there.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ASCOM.Utilities
{
    public class KeyValuePair
    {
        public KeyValuePair(string key) { Key = key; }

        public string Key { get; }
    }

    public class Profile : IDisposable
    {
        private static string Folder => Environment.GetEnvironmentVariable("ASCOM_PROFILE")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ASCOM", "Profile");

        public string DeviceType { get; set; } = "Telescope";

        public ArrayList RegisteredDevices(string DeviceType)
        {
            var folder = Path.Combine(Folder, DeviceType);
            var ids = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.txt").Select(Path.GetFileNameWithoutExtension) : Enumerable.Empty<string>();
            return new ArrayList(ids.Select(id => new KeyValuePair(id)).ToList());
        }

        public string GetValue(string DriverID, string Name)
        {
            return Read(DriverID).TryGetValue(Name, out var value) ? value : string.Empty;
        }

        public void WriteValue(string DriverID, string Name, string Value)
        {
            var values = Read(DriverID);
            values[Name] = Value;
            var path = FileOf(DriverID);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, values.Select(v => v.Key + "=" + v.Value));
        }

        public void Dispose() { }

        private string FileOf(string driverId) => Path.Combine(Folder, DeviceType, driverId + ".txt");

        private Dictionary<string, string> Read(string driverId)
        {
            var path = FileOf(driverId);
            return File.Exists(path)
                ? File.ReadAllLines(path).Select(line => line.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1])
                : new Dictionary<string, string>();
        }
    }
}

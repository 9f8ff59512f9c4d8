// Stand-in for the ASCOM Platform's DriverAccess. There is no COM here: the driver is the class,
// among the program's assemblies, whose [ProgId] is the driver ID; it is created and driven
// through ASCOM.DeviceInterface, and SetupDialog is called late-bound, as COM would.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using ASCOM.DeviceInterface;

namespace ASCOM.DriverAccess
{
    /// <summary>
    /// Unlike the Platform's AscomDriver, this one has only Connected, Action, SetupDialog and
    /// Dispose; members such as Description, DriverInfo, Name, SupportedActions and the Command
    /// methods are absent.
    /// </summary>
    public class AscomDriver : IDisposable
    {
        private readonly object instance;

        public AscomDriver(string deviceProgId)
        {
            instance = Activator.CreateInstance(FindDriver(deviceProgId));
        }

        private IAscomDriver Driver => (IAscomDriver)instance;

        private protected ICoverCalibratorV1 CoverCalibratorDriver => (ICoverCalibratorV1)instance;

        public bool Connected
        {
            get => Driver.Connected;
            set => Driver.Connected = value;
        }

        public string Action(string ActionName, string ActionParameters) => Driver.Action(ActionName, ActionParameters);

        public void SetupDialog()
        {
            try
            {
                instance.GetType().GetMethod("SetupDialog").Invoke(instance, null);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        public void Dispose() => Driver.Dispose();

        private static Type FindDriver(string progId)
        {
            // The assemblies already loaded first, then those in the program's folder.
            var inFolder = Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
                .Select(path => { try { return Assembly.LoadFrom(path); } catch { return null; } })
                .Where(a => a != null);
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Concat(inFolder))
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                var driver = types.FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId);
                if (driver != null) { return driver; }
            }
            throw new InvalidOperationException("No driver is installed as " + progId);
        }
    }

    public class CoverCalibrator : AscomDriver, ICoverCalibratorV1
    {
        public CoverCalibrator(string coverCalibratorId) : base(coverCalibratorId) { }

        public CoverStatus CoverState => CoverCalibratorDriver.CoverState;

        public CalibratorStatus CalibratorState => CoverCalibratorDriver.CalibratorState;

        public int Brightness => CoverCalibratorDriver.Brightness;

        public void OpenCover() => CoverCalibratorDriver.OpenCover();

        public void CloseCover() => CoverCalibratorDriver.CloseCover();

        public void CalibratorOff() => CoverCalibratorDriver.CalibratorOff();
    }
}

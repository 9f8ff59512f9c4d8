// Stand-in for the ASCOM Platform's device interfaces (ASCOM.DeviceInterface), which a COM
// driver implements and DriverAccess drives: only the members that the tool calls.
using System;

namespace ASCOM.DeviceInterface
{
    public enum CoverStatus { NotPresent, Closed, Moving, Open, Unknown, Error }

    public enum CalibratorStatus { NotPresent, Off, NotReady, Ready, Unknown, Error }

    public interface IAscomDriver : IDisposable
    {
        bool Connected { get; set; }
        string Action(string ActionName, string ActionParameters);
    }

    public interface ICoverCalibratorV1 : IAscomDriver
    {
        CoverStatus CoverState { get; }
        CalibratorStatus CalibratorState { get; }
        int Brightness { get; }
        void OpenCover();
        void CloseCover();
        void CalibratorOff();
    }
}

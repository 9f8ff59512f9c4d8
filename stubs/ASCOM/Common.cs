// Stand-in for the ASCOM Library's device interfaces (ASCOM.Common.DeviceInterfaces) and
// Alpaca types: only the members that the driver's code calls.
using System;

namespace ASCOM.Common.DeviceInterfaces
{
    public enum CoverStatus { NotPresent, Closed, Moving, Open, Unknown, Error }

    public enum CalibratorStatus { NotPresent, Off, NotReady, Ready, Unknown, Error }

    public interface ICoverCalibratorV1 : IDisposable
    {
        bool Connected { get; set; }
        CoverStatus CoverState { get; }
        CalibratorStatus CalibratorState { get; }
        int Brightness { get; }
        void OpenCover();
        void CloseCover();
        void CalibratorOff();
        string Action(string ActionName, string ActionParameters);
    }
}

namespace ASCOM.Alpaca.Responses
{
    public class AlpacaConfiguredDevice
    {
    }
}

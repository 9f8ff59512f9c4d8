using ASCOM.Alpaca.Responses;

namespace BriteNix
{
    /// <summary>
    /// Interface exposing configuration information about an Alpaca device.
    /// </summary>
    public interface IAlpacaDevice
    {
        /// <summary>
        /// Configuration the device is published under for Alpaca discovery and management.
        /// </summary>
        AlpacaConfiguredDevice Configuration { get; }
    }
}

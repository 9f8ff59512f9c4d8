namespace BriteNix.Management
{
    internal static class DeviceLookup
    {
        /// <summary>
        /// Asks the unit on the port for its product code (the P command), as the serial driver
        /// asks it when connecting.
        /// </summary>
        internal static ProductArray GetProductType(string port)
        {
            return new MinotroDriver(port).ReadProductType();
        }
    }
}

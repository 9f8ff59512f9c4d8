/*
 * Holds fixed driver identity values: description, name and version text, an interface version
 * number, and one combined info string kept as a static read-only field.
 */
using System;
using System.IO.Ports;

namespace BriteNix.Device
{
    internal class Shared
    {
        #region Driver ID and Descriptive string

        internal const string Description = "Universal Driver for Jalrobex Minotro Devices.";

        internal const string Version = "1.0";
        internal const Int32 InterfaceVersion = 1;

        internal const string Name = "Minotro Driver";

        internal static readonly string DriverInfo = "Universal Driver for Jalrobex Minotro Devices version 1.0";

        #endregion
    }
}

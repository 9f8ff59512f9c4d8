// Stand-in for the ASCOM Library's driver exceptions (NuGet serves no ASCOM package):
// only the exceptions that the driver throws, with their parameterless constructors.
using System;

namespace ASCOM
{
    public class NotConnectedException : Exception
    {
        public NotConnectedException() : base("The device is not connected.") { }
    }

    public class PropertyNotImplementedException : Exception
    {
        public PropertyNotImplementedException() : base("This property is not implemented by the device.") { }
    }

    public class MethodNotImplementedException : Exception
    {
        public MethodNotImplementedException() : base("This method is not implemented by the device.") { }
    }

    public class InvalidValueException : Exception
    {
        public InvalidValueException() : base("The value is out of range.") { }
    }
}

// Stand-in for the ASCOM Platform's driver exceptions, written for this project so that it builds
// and runs where the ASCOM Platform is not installed.
using System;

namespace ASCOM
{
    /// <summary>
    /// Base of every error a driver reports to its client.
    /// </summary>
    public class DriverException : Exception
    {
        public DriverException(string message)
            : base(message)
        {
        }

        public DriverException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The call needs a connected device.
    /// </summary>
    public class NotConnectedException : DriverException
    {
        public NotConnectedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The driver does not implement the named method.
    /// </summary>
    public class MethodNotImplementedException : DriverException
    {
        public MethodNotImplementedException(string method)
            : base(method + " is not implemented in this driver.")
        {
        }
    }

    /// <summary>
    /// The driver does not implement the named property's getter or setter.
    /// </summary>
    public class PropertyNotImplementedException : DriverException
    {
        public PropertyNotImplementedException(string property, bool accessorSet)
            : base("Property " + property + (accessorSet ? " write" : " read") + " is not implemented in this driver.")
        {
        }
    }

    /// <summary>
    /// A value given to a property or method lies outside what it accepts.
    /// </summary>
    public class InvalidValueException : DriverException
    {
        public InvalidValueException(string propertyOrMethod, string value, string range)
            : base(propertyOrMethod + " - '" + value + "' is an invalid value. The valid range is: " + range + ".")
        {
        }
    }
}

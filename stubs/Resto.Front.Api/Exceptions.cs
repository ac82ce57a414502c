// Stands in for the host SDK Resto.Front.Api: exceptions the host shows or throws.
using System;

namespace Resto.Front.Api.Exceptions
{
    public class DeviceException : Exception
    {
        public DeviceException(string message) : base(message) { }
        public DeviceException(string message, Exception innerException) : base(message, innerException) { }
        public DeviceException(string format, params object[] args)
            : base(args == null || args.Length == 0 ? format : string.Format(format, args)) { }
    }

    public class DeviceNotStartedException : DeviceException
    {
        public DeviceNotStartedException(string message) : base(message) { }
    }

    public class InsufficientLicenseException : Exception
    {
        public InsufficientLicenseException(string message) : base(message) { }
    }
}

/*
 * PBLException is the root; the system, business and not-authorized exceptions each derive from
 * it, so one catch of PBLException takes all three while handlers can still tell them apart by
 * type.
 */
using System;

namespace Common.Exceptions
{
    public class PBLException : Exception
    {
        public PBLException() { }
        public PBLException(string message) : base(message) { }
        public PBLException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class PBLSystemException : PBLException
    {
        public PBLSystemException() { }
        public PBLSystemException(string message) : base(message) { }
        public PBLSystemException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class PBLBusinessException : PBLException
    {
        public PBLBusinessException() { }
        public PBLBusinessException(string message) : base(message) { }
        public PBLBusinessException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Unlike its siblings, has no constructor taking an inner exception.
    /// </summary>
    public class PBLNotAuthorizedException : PBLException
    {
        public PBLNotAuthorizedException() { }
        public PBLNotAuthorizedException(string message) : base(message) { }
    }
}

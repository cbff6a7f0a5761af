// Stand-in for the programming host's ViperExceptions assembly, which can't be had here: the
// exception an algorithm throws to fail a socket, with its error code.
using System;

namespace ViperExceptions
{
    public enum ErrorCodes
    {
        DriverInternalError,
        WriteFail,
        VerifyCompleteFail
    }

    public class ViperException : Exception
    {
        public ViperException(ErrorCodes errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ErrorCodes ErrorCode { get; }
    }
}

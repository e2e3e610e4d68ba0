using System;


namespace CosineKitty
{
    /// <summary>
    /// An exception that is thrown if the caller specifies the Earth as the body to calculate astronomical information.
    /// </summary>
    public class EarthNotAllowedException : ArgumentException
    {
        /// <summary>
        /// Only library code can raise this, and the message is fixed. Because it derives from
        /// ArgumentException, callers that catch argument errors also catch it.
        /// </summary>
        internal EarthNotAllowedException()
            : base("The Earth is not allowed as the body parameter.")
        {
        }
    }

    /// <summary>
    /// An exception that is thrown when the caller specifies an undefined value for the `body` parameter
    /// and the operation requires a valid celestial body.
    /// </summary>
    public class InvalidBodyException : ArgumentException
    {
        /// <summary>
        /// For a value that is not defined in Body, the enum's ToString yields the bare number, so
        /// that number is what appears in the message.
        /// </summary>
        internal InvalidBodyException(Body body)
            : base("Invalid body: " + body.ToString())
        {
        }
    }

    /// <summary>
    /// Unexpected internal error. This should never occur and is a bug if it does.
    /// </summary>
    public class InternalError : Exception
    {
        /// <summary>
        /// The caller's diagnostic text comes after a fixed prefix that asks for the issue to be
        /// reported.
        /// </summary>
        internal InternalError(string message)
            : base("Internal error. Please report an issue at: https://github.com/cosinekitty/astronomy/issues. Diagnostic: " + message)
        {
        }
    }
}

/*
 * Thrown by ServiceClient when the server answers 401, so callers can tell rejected credentials
 * from other failures. The format overloads run string.Format, which throws FormatException when
 * placeholders and arguments disagree. The protected constructor rebuilds the [Serializable] type
 * from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace Seldadex.Outlook.Common.ServiceModel.Exceptions
{
    [Serializable]
    public class AuthorizationFailedException : System.Exception
    {
        public AuthorizationFailedException()
            : base()
        { }

        public AuthorizationFailedException(string message)
            : base(message)
        { }

        public AuthorizationFailedException(string format, params object[] args)
            : base(string.Format(format, args))
        { }

        public AuthorizationFailedException(string message, System.Exception innerException)
            : base(message, innerException)
        { }

        public AuthorizationFailedException(string format, System.Exception innerException, params object[] args)
            : base(string.Format(format, args), innerException)
        { }

        protected AuthorizationFailedException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }
}

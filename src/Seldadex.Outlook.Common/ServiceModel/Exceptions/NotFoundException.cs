/*
 * Thrown by ServiceClient when the server answers 404. Like AuthorizationFailedException, its
 * format overloads pass through string.Format, and its protected constructor supports
 * deserializing the [Serializable] type.
 */
using System;
using System.Runtime.Serialization;

namespace Seldadex.Outlook.Common.ServiceModel.Exceptions
{
    [Serializable]
    public class NotFoundException : System.Exception
    {
        public NotFoundException()
            : base()
        { }

        public NotFoundException(string message)
            : base(message)
        { }

        public NotFoundException(string format, params object[] args)
            : base(string.Format(format, args))
        { }

        public NotFoundException(string message, System.Exception innerException)
            : base(message, innerException)
        { }

        public NotFoundException(string format, System.Exception innerException, params object[] args)
            : base(string.Format(format, args), innerException)
        { }

        protected NotFoundException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }
}

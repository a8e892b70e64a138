using System;
using System.Runtime.Serialization;

namespace TELDEVIA.PDM.NXCoreConnector
{
    /// <summary>
    /// Provides the usual message and inner-exception constructors so callers can throw it with or
    /// without a cause.
    /// </summary>
    [Serializable()]
    public class EventHandlerNotSetException : Exception
    {
        public EventHandlerNotSetException() : base() { }
        public EventHandlerNotSetException(string message) : base(message) { }
        public EventHandlerNotSetException(string message, Exception inner) : base(message, inner) { }

        // A constructor is needed for serialization when an
        // exception propagates from a remoting server to the client. 
        protected EventHandlerNotSetException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}

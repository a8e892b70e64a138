/*
 * Exception type for this data store, with the standard constructor set, including the one used
 * for serialization.
 */
using System;
using System.Runtime.Serialization;

namespace TELDEVIA.PDM.DataStore
{
    /// <summary>
    /// Pwb-specific exception, only used internally.
    /// </summary>
    [Serializable]
    public class PwbException : ApplicationException
    {
        public PwbException()
        {
        }

        public PwbException(string message)
            : base(message)
        {
        }

        public PwbException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Needed so the [Serializable] attribute works when the exception is deserialized.
        /// </summary>
        protected PwbException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}

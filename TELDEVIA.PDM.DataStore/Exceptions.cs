/*
 * Exception types for item, file, server and client failures, each building a readable message
 * from its arguments. MyException is the common base. Message.Log(Exception) labels any
 * MyException as "ERROR" and every other exception as "UNEXPECTED ERROR", so a new domain
 * exception must derive from MyException to be logged as an expected error.
 */
using System;

namespace TELDEVIA.PDM.DataStore
{
    public class MyException : Exception
    {
        public MyException(string message) : base (message) { }
    }
    public class ExceptionItemNotExpandable : MyException
    {
        /// <summary>
        /// The item-based constructors read item properties while building the base message, so
        /// passing a null item raises NullReferenceException before the exception object exists.
        /// </summary>
        public ExceptionItemNotExpandable(Item item) : base("Item '" + item.ItemNumber + "' is not expandable") { }
    }
    public class ExceptionItemNotFound : MyException
    {
        public ExceptionItemNotFound(Item item) : base("Item '" + item.ItemNumber + "' not found on server") { }
    }
    public class ExceptionItemNotFoundInNX : MyException
    {
        public ExceptionItemNotFoundInNX(Item item) : base("Item '" + item.ItemNumber + "' not found in NX-session.") { }
        public ExceptionItemNotFoundInNX(string partNumber) : base("Item '" + partNumber + "' not found in NX-session.") { }
    }
    public class ExceptionItemNameNotUnique : MyException
    {
        /// <summary>
        /// The text asks the user to change the server-side CAD document class to item.Class, which
        /// is the class the item holds when the exception is created.
        /// </summary>
        public ExceptionItemNameNotUnique(Item item) : base("You should first change the class of the CAD Document '" + item.ItemNumber + "' " +
            "on server to " + item.Class) { }
    }

    public class ExceptionItemLockedBySomeoneElse : MyException
    {
        /// <summary>
        /// The item argument is not used in the text, so the message never names the locked item.
        /// </summary>
        public ExceptionItemLockedBySomeoneElse(Item item) : base("Item is locked by someone else") { }
    }

    public class ExceptionServerError : MyException
    {
        /// <summary>
        /// The "Server response: " prefix tells these apart from ExceptionClientError, which uses
        /// "Client response: " around the same kind of message text.
        /// </summary>
        public ExceptionServerError(string message) : base("Server response: " + message) { }
    }

    public class ExceptionClientError : MyException
    {
        public ExceptionClientError(string message) : base("Client response: " + message) { }
    }

    public class ExceptionFileNotFound : MyException
    {
        public ExceptionFileNotFound(Item item, string dir) : base("File " + item.Filename+ " not found in " +dir) { }
    }

    public class ExceptionFileAlreadyExists : MyException
    {

        public ExceptionFileAlreadyExists() : 
            base("File already exists in 'xmap' dir or default NX dir.") { }
    }
}

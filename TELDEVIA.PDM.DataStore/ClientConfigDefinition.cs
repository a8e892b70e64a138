/*
 * Exception types for client configuration errors, all based on MyException. ClientConfigError is
 * the shared base for XML tags that are missing or occur more than once. ClientServerConfigError
 * is a separate sibling, so handlers that catch ClientConfigError do not catch it.
 */
using System.Xml.XPath;

namespace TELDEVIA.PDM.DataStore
{
    public class ClientConfigError : MyException
    {
        public ClientConfigError(string message) : base(message) { }
    }

    public class ClientConfigDefinitionMissing : ClientConfigError
    {
        public ClientConfigDefinitionMissing(string xmlTagName) : base("Configuration error: XML tag '" + xmlTagName + "' not found. Please contact your administrator.") { }
    }

    public class ClientConfigDefinitionNotUnique : ClientConfigError
    {
        /// <summary>
        /// The count goes straight into the text: a tag found 3 times gives "... occurs 3 times. It
        /// should be unique. Please contact your administrator."
        /// </summary>
        public ClientConfigDefinitionNotUnique(string xmlTagName, int numberOfOccurrences) : base("Configuration error: The XML tag '" + xmlTagName + "' occurs " + numberOfOccurrences +
                                                      " times. It should be unique. Please contact your administrator.") { }
    }

    public class ClientServerConfigError : MyException
    {
        public ClientServerConfigError(string message) : base(message) { }
    }
}

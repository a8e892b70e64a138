/*
 * Static helpers for reading XML. The three obsolete ones load a file into an XElement: they read
 * the whole text, re-encode it as UTF-8 and parse it from memory, reloading the file on each call.
 * The other helpers work on an already loaded XmlDocument or XmlNode.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.IO;

namespace TELDEVIA.PDM.DataStore
{
    public class XmlHelper
    {
        [Obsolete("Don't use anymore")]
        public static XElement LoadUTF8(string fileName)
        {
            // StreamReader picks the encoding from a byte order mark and otherwise reads UTF-8.
            var r = new StreamReader(fileName);
            string xml = r.ReadToEnd();
            r.Close();
            XElement doc = XElement.Load(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
            return doc;
        }
        [Obsolete("Don't use anymore")]
        public static string GetRootName(string fileName)
        {
            XElement doc = LoadUTF8(fileName);
            return doc.Name.ToString();
        }
        /// <summary>
        /// Skips a leading XML declaration, so "&lt;?xml version='1.0'?&gt;&lt;Root/&gt;" gives
        /// "Root".
        /// </summary>
        public static string GetRootName(XmlDocument document)
        {
            if (document.FirstChild.Name.ToLower() != "xml")
            {
                return document.FirstChild.Name;
            }
            else
            {
                return document.FirstChild.NextSibling.Name;
            }
        }
        [Obsolete("Don't use anymore")]
        public static string GetValue(string fileName, string elementName)
        {
            XElement doc = LoadUTF8(fileName);
            var result = from el in doc.Descendants(elementName)
                         select el;
            // First throws if no element with that name exists.
            return result.First().Value;
        }

        /// <summary>
        /// Compares attributes by qualified name. Returns empty both when nothing matches and when
        /// the value is empty, so callers cannot tell the two apart.
        /// </summary>
        public static string GetAttributeValue(XmlNode node, string attributeName)
        {
            if (node == null)
            {
                throw new ArgumentNullException("Node can not be null"); ;
            }
            if (node.Attributes == null)
            {
                return string.Empty;
            }
            foreach (XmlAttribute xa in node.Attributes)
            {
                if (xa.Name == attributeName)
                {
                    return xa.Value;
                }
            }
            return string.Empty;
        }
    }
}

using System;
using System.Xml;

namespace SmartSystemXmlTool
{
    /// <summary>
    /// XPath lookups over one SmartSystems XML message or file.
    /// </summary>
    public class Parser
    {
        private XmlDocument document = new XmlDocument();

        /// <summary>
        /// An empty parser; LoadFile fills it.
        /// </summary>
        public Parser()
        {
            // External DTDs and entities are not resolved.
            document.XmlResolver = null;
        }

        /// <summary>
        /// Parses the given message. Text that is not well-formed XML throws an XmlException.
        /// </summary>
        public Parser(string xml) : this()
        {
            document.LoadXml(xml);
        }

        public void LoadFile(string file)
        {
            document.Load(file);
        }

        public string GetXmlString()
        {
            return document.OuterXml;
        }

        /// <summary>
        /// The first node that matches the XPath, or null.
        /// </summary>
        public XmlNode findNode(string xpath)
        {
            return document.SelectSingleNode(xpath);
        }

        /// <summary>
        /// The text of the first node that matches the XPath, or null when none matches.
        /// </summary>
        public string findString(string xpath)
        {
            XmlNode node = findNode(xpath);
            if (node == null)
                return null;
            return node.InnerText;
        }

        /// <summary>
        /// The number in the first node that matches the XPath; 0 when none matches or its text is
        /// not a number.
        /// </summary>
        public int findInt(string xpath)
        {
            int value;
            if (Int32.TryParse(findString(xpath), out value))
                return value;
            return 0;
        }
    }
}

using System;
using System.Xml.XPath;

namespace ComponentLibrary
{
    /// <summary>
    /// General purpose utility helper methods
    /// </summary>
    static class Utility
    {
        /// <summary>
        /// Convert node attribute representation to string
        /// </summary>
        /// <param name="node"></param>
        /// <param name="attribute"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static string AttributeToString(XPathNavigator node, string attribute, string defaultValue)
        {
            string stringValue = node.GetAttribute(attribute, string.Empty);
            // A missing attribute and an empty one both come back as an empty string, so either
            // yields defaultValue.
            if (stringValue.Length > 0)
            {
                return stringValue;
            }
            return defaultValue;
        }

        /// <summary>
        /// Convert node attribute representation to int
        /// </summary>
        /// <param name="node"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        public static int? AttributeToInt(XPathNavigator node, string attribute)
        {
            int value;
            // Missing, non-numeric or out-of-range text gives null instead of throwing; for
            // example "2147483648" exceeds Int32.MaxValue.
            if (!Int32.TryParse(node.GetAttribute(attribute, string.Empty), out value))
            {
                return null;
            }
            return value;
        }

        /// <summary>
        /// Convert node attribute representation to DateTime
        /// </summary>
        /// <param name="node"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        public static DateTime? AttributeToDate(XPathNavigator node, string attribute)
        {
            DateTime value;
            // Parsing uses the current culture, so the same text can parse differently or fail on
            // another machine; failure gives null.
            if (!DateTime.TryParse(node.GetAttribute(attribute, string.Empty), out value))
            {
                return null;
            }
            return value;
        }

        /// <summary>
        /// Check of an object is a valid date
        /// </summary>
        /// <param name="dateTimeToParse"></param>
        /// <returns></returns>
        public static bool IsDate(object dateTimeToParse)
        {
            DateTime value;
            // dateTimeToParse must not be null, since ToString is called on it.
            return DateTime.TryParse(dateTimeToParse.ToString(), out value);
        }
    }
}

/*
 * Turns XML attribute strings into typed values with a fallback instead of an exception: null for
 * empty strings and unparsable dates, and false or 0 otherwise.
 */
using System;
using System.Globalization;

namespace PriteTro.Services
{
    // Reading of XML attribute values.
    public static class ConvertOr
    {
        public static string XmlNString(string value) => string.IsNullOrEmpty(value) ? null : value;

        public static DateTime? XmlDate(string value) =>
            DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null;

        /// <summary>
        /// Accepts " 1 " or "TRUE" after trimming; any other text, including "yes", is false.
        /// </summary>
        public static bool XmlBool(string value) => value != null && (value.Trim() == "1" || value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase));

        public static int XmlInt(string value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;
    }

    internal enum ConnectorTarget { Connect, Auth, Data, Service }
}

// Stands in for the HI Service client library and the HI Service (neither can be had here);
// written from its callers in src/.
using System;

namespace Nehta.VendorLibrary.Common
{
    /// <summary>
    /// The last SOAP request and response of a client, with their message ids.
    /// </summary>
    public class SoapMessages
    {
        public string SoapRequest = "";
        public string SoapResponse = "";
        public string SoapRequestMessageId = "";
        public string SoapResponseMessageId = "";
    }

    /// <summary>
    /// The WS-Security timestamp of the last request.
    /// </summary>
    public class TimestampType
    {
        public DateTime created;
    }

    public static class StringExtensions
    {
        /// <summary>
        /// True for null, empty or white space only.
        /// </summary>
        public static bool IsNullOrEmptyWhitespace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}

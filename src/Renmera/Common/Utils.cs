using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Renmera.Common
{
    /// <summary>
    /// Small helpers for request XML, enums, dates and the Office installation folders.
    /// </summary>
    public static class Utils
    {
        private const string OfficeInstancesKey = "HKEY_LOCAL_MACHINE\\Software\\Renmera Office Instances";

        /// <summary>
        /// The element's text, or null when the element is absent.
        /// </summary>
        public static string GetElementValueOrNull(XElement element)
        {
            return element == null ? null : element.Value;
        }

        public static T NumToEnum<T>(int number)
        {
            return (T)Enum.ToObject(typeof(T), number);
        }

        /// <summary>
        /// The attribute of type TAttr on the enum value's field, or null when it has none.
        /// </summary>
        public static TAttr GetAttributeValue<TAttr>(Enum value) where TAttr : Attribute
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            return field == null ? null : field.GetCustomAttributes(typeof(TAttr), false).OfType<TAttr>().FirstOrDefault();
        }

        /// <summary>
        /// True when the text is a date and time in exactly the given format.
        /// </summary>
        public static bool IsDateTime(string text, string format)
        {
            DateTime parsed;
            return DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed);
        }

        /// <summary>
        /// The Office server folder (registry value OfficeServerLocation); "" when not set.
        /// </summary>
        public static string GetOfficeServerLocation()
        {
            return RegistryUtils.GetStringValue(OfficeInstancesKey, "OfficeServerLocation", "");
        }

        /// <summary>
        /// The Office client folders: registry value OfficeClientLocation, ';'-separated; empty
        /// when not set.
        /// </summary>
        public static List<string> GetOfficeClientLocation()
        {
            return RegistryUtils.GetStringValue(OfficeInstancesKey, "OfficeClientLocation", "")
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        /// <summary>
        /// The CRS_App_Server.ini path in the Office server folder.
        /// </summary>
        public static string GetOfficeAppServerIni()
        {
            string location = GetOfficeServerLocation();
            if (!location.EndsWith("\\"))
                location += "\\";
            return location + "CRS_App_Server.ini";
        }
    }
}

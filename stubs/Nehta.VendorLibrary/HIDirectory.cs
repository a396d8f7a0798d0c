// Stands in for the HI Service client library and the HI Service (neither can be had here);
// written from its callers in src/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Nehta.VendorLibrary
{
    /// <summary>
    /// The HI Service's records, read from the directory file (see HIDirectory.xml): consumer
    /// elements with attributes, provider and organisation elements in the XML form of the
    /// directory entry types, and referenceValues lists. Identifiers are kept bare in the file and
    /// answered in their namespace URI form.
    /// </summary>
    internal static class HIDirectory
    {
        internal const string Ihi = "http://ns.electronichealth.net.au/id/hi/ihi/1.0/";
        internal const string Hpii = "http://ns.electronichealth.net.au/id/hi/hpii/1.0/";
        internal const string Hpio = "http://ns.electronichealth.net.au/id/hi/hpio/1.0/";

        static readonly Dictionary<string, XmlSerializer> serializers = new Dictionary<string, XmlSerializer>();

        internal static XElement Load(Uri address)
        {
            if (!address.IsFile)
                throw new IOException("only a file: address can be read");
            return XElement.Load(address.LocalPath);
        }

        static XmlSerializer Serializer(Type type, string root)
        {
            lock (serializers)
            {
                XmlSerializer serializer;
                string key = type.FullName + "|" + root;
                if (!serializers.TryGetValue(key, out serializer))
                {
                    serializer = root == null ? new XmlSerializer(type) : new XmlSerializer(type, new XmlRootAttribute(root));
                    serializers.Add(key, serializer);
                }
                return serializer;
            }
        }

        /// <summary>
        /// The value serialized with XmlSerializer (root named by its type when root is null).
        /// </summary>
        internal static XElement ToXml(object value, string root)
        {
            if (value == null)
                return null;
            XDocument document = new XDocument();
            using (var writer = document.CreateWriter())
                Serializer(value.GetType(), root).Serialize(writer, value);
            return document.Root;
        }

        internal static T FromXml<T>(XElement element)
        {
            return (T)Serializer(typeof(T), element.Name.LocalName).Deserialize(element.CreateReader());
        }

        /// <summary>
        /// Copies a value into the same-shaped type of another service namespace.
        /// </summary>
        internal static T Convert<T>(object value)
        {
            return value == null ? default(T) : FromXml<T>(ToXml(value, "value"));
        }

        /// <summary>
        /// Each element with the given name, with its value read as T.
        /// </summary>
        internal static List<Tuple<XElement, T>> Entries<T>(XElement directory, string name)
        {
            return directory.Elements(name).Select(e => Tuple.Create(e, FromXml<T>(e))).ToList();
        }

        /// <summary>
        /// A service messages value of any service namespace holding one message.
        /// </summary>
        internal static T Messages<T>(string severity, string code, string reason)
        {
            return FromXml<T>(new XElement("serviceMessages", new XElement("highestSeverity", severity),
                                           new XElement("serviceMessage", new XElement("code", code), new XElement("severity", severity), new XElement("reason", reason))));
        }

        /// <summary>
        /// The number after the last "/" of an identifier URI.
        /// </summary>
        internal static string Bare(string id)
        {
            return id == null ? null : id.Substring(id.LastIndexOf('/') + 1);
        }

        internal static bool Same(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An optional criterion: met when not given or equal.
        /// </summary>
        internal static bool Criterion(string wanted, string actual)
        {
            return string.IsNullOrEmpty(wanted) || Same(wanted, actual);
        }

        internal static E Parse<E>(XElement element, string attribute)
        {
            return (E)Enum.Parse(typeof(E), (string)element.Attribute(attribute), true);
        }

        /// <summary>
        /// The one consumer the search identifies: its key (IHI for BasicSearch, Medicare card
        /// number for BasicMedicareSearch, else DVA file number) with family name, sex and date of
        /// birth, plus the given name and the Medicare IRN when sent. Null when none or several.
        /// </summary>
        internal static XElement FindConsumer(XElement directory, string operation, string ihiNumber, string medicareCardNumber, string medicareIRN,
                                              string dvaFileNumber, string familyName, string givenName, string sex, DateTime dateOfBirth)
        {
            bool medicare = operation == "BasicMedicareSearch";
            string key = operation == "BasicSearch" ? "ihi" : medicare ? "medicareCardNumber" : "dvaFileNumber";
            string value = operation == "BasicSearch" ? Bare(ihiNumber) : medicare ? medicareCardNumber : dvaFileNumber;
            List<XElement> found = directory.Elements("consumer").Where(c => !string.IsNullOrEmpty(value) && Same((string)c.Attribute(key), value)
                                                                             && (!medicare || Criterion(medicareIRN, (string)c.Attribute("medicareIRN")))
                                                                             && Same((string)c.Attribute("familyName"), familyName)
                                                                             && Criterion(givenName, (string)c.Attribute("givenName"))
                                                                             && Same((string)c.Attribute("sex"), sex)
                                                                             && (DateTime)c.Attribute("dateOfBirth") == dateOfBirth.Date).ToList();
            return found.Count == 1 ? found[0] : null;
        }

        /// <summary>
        /// The service message code for a consumer search (01439 none found, 01614 retired,
        /// 01613 expired), or null when the IHI is answered.
        /// </summary>
        internal static string ConsumerCode(XElement consumer, out string reason)
        {
            string status = consumer == null ? null : (string)consumer.Attribute("numberStatus");
            reason = consumer == null ? "(INFORMATION) No Healthcare Individual records have been found."
                   : Same(status, "Retired") ? "(INFORMATION) The IHI number has been retired."
                   : Same(status, "Expired") ? "(INFORMATION) The IHI number has expired." : null;
            return consumer == null ? "01439" : Same(status, "Retired") ? "01614" : Same(status, "Expired") ? "01613" : null;
        }
    }
}

// Stands in for the HI Service client library and the HI Service (neither can be had here);
// written from its callers in src/.
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.Xml.Serialization;
using Nehta.VendorLibrary;
using nehta.mcaR32.ProviderReadReferenceData;

namespace nehta.mcaR32.ProviderReadReferenceData
{
    public class ProductType
    {
        public string platform;
        public string productName;
        public string productVersion;
        public QualifiedId vendor;
    }

    public class QualifiedId
    {
        public string id;
        public string qualifier;
    }

    public enum SeverityType { Informational, Warning, Error, Fatal }

    public class ServiceMessageType
    {
        public string code;
        public SeverityType severity;
        public string reason;
    }

    public class ServiceMessagesType
    {
        public SeverityType highestSeverity;
        [XmlElement("serviceMessage")]
        public ServiceMessageType[] serviceMessage;
    }

    /// <summary>
    /// The names of the reference data elements asked for.
    /// </summary>
    public class readReferenceDataRequest
    {
        [XmlElement("readReferenceData")]
        public string[] readReferenceData;
    }

    public class ReferenceSetType
    {
        public string referenceCode;
        public string referenceDescription;
    }

    public class ElementReferenceValuesType
    {
        [XmlElement("referenceSet")]
        public ReferenceSetType[] referenceSet;
    }

    public class readReferenceDataResult
    {
        [XmlElement("elementReferenceValues")]
        public ElementReferenceValuesType[] elementReferenceValues;
    }

    public class readReferenceDataResponse
    {
        public readReferenceDataResult readReferenceDataResult;
    }
}

namespace Nehta.VendorLibrary.HI
{
    /// <summary>
    /// ProviderReadReferenceData: the values of each element asked for, in the order asked; an
    /// element the directory has no list for answers an empty list.
    /// </summary>
    public class ProviderReadReferenceDataClient : HIClientBase
    {
        /// <summary>
        /// The tlsCertificate argument is ignored in this stub, which opens no connection; the
        /// library's client uses that certificate to authenticate the TLS channel to the HI
        /// Service.
        /// </summary>
        public ProviderReadReferenceDataClient(Uri endpoint, ProductType product, QualifiedId user, QualifiedId hpio, X509Certificate2 signingCertificate, X509Certificate2 tlsCertificate)
            : base(endpoint, product, user, hpio, signingCertificate)
        {
        }

        public readReferenceDataResponse ReadReferenceData(string[] elementNames)
        {
            return Call(new readReferenceDataRequest { readReferenceData = elementNames }, null, directory => new readReferenceDataResponse
            {
                readReferenceDataResult = new readReferenceDataResult { elementReferenceValues = elementNames.Select(n => Values(directory, n)).ToArray() }
            });
        }

        protected override object FaultDetail(string code, string reason)
        {
            return HIDirectory.Messages<ServiceMessagesType>("Fatal", code, reason);
        }

        static ElementReferenceValuesType Values(XElement directory, string elementName)
        {
            XElement list = directory.Elements("referenceValues").FirstOrDefault(e => (string)e.Attribute("name") == elementName);
            ElementReferenceValuesType values = list == null ? new ElementReferenceValuesType() : HIDirectory.FromXml<ElementReferenceValuesType>(list);
            values.referenceSet = values.referenceSet ?? new ReferenceSetType[0];
            return values;
        }
    }
}

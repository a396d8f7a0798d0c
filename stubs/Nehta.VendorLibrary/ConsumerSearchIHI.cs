// Stands in for the HI Service client library and the HI Service (neither can be had here);
// written from its callers in src/.
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.Xml.Serialization;
using Nehta.VendorLibrary;
using Nehta.VendorLibrary.Common;
using nehta.mcaR3.ConsumerSearchIHI;

namespace nehta.mcaR3.ConsumerSearchIHI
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

    public enum SexType { M, F, I, N }

    public enum IHIRecordStatusType { Verified, Unverified, Provisional }

    public enum IHIStatusType { Active, Deceased, Retired, Expired, Resolved }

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
    /// An IHI search: the key (IHI, Medicare card number with IRN, or DVA file number) and the
    /// demographics it must match.
    /// </summary>
    public class searchIHI
    {
        public string ihiNumber;
        public string medicareCardNumber;
        public string medicareIRN;
        public string dvaFileNumber;
        public DateTime dateOfBirth;
        public SexType sex;
        public string familyName;
        public string givenName;
    }

    public class searchIHIResult
    {
        public string ihiNumber;
        public string medicareCardNumber;
        public string medicareIRN;
        public string dvaFileNumber;
        public DateTime dateOfBirth;
        [XmlIgnore]
        public bool dateOfBirthSpecified;
        public SexType sex;
        [XmlIgnore]
        public bool sexSpecified;
        public string familyName;
        public string givenName;
        public IHIRecordStatusType ihiRecordStatus;
        [XmlIgnore]
        public bool ihiRecordStatusSpecified;
        public IHIStatusType ihiStatus;
        [XmlIgnore]
        public bool ihiStatusSpecified;
        public ServiceMessagesType serviceMessages;
    }

    public class searchIHIResponse
    {
        public searchIHIResult searchIHIResult;
    }
}

namespace Nehta.VendorLibrary.HI
{
    /// <summary>
    /// ConsumerSearchIHI: finds one consumer's IHI.
    /// </summary>
    public class ConsumerSearchIHIClient : HIClientBase
    {
        /// <summary>
        /// tlsCertificate is not passed on and goes unused in this stub, unlike the vendor
        /// library's client, which uses it for the TLS connection to the HI Service.
        /// </summary>
        public ConsumerSearchIHIClient(Uri endpoint, ProductType product, QualifiedId user, QualifiedId hpio, X509Certificate2 signingCertificate, X509Certificate2 tlsCertificate)
            : base(endpoint, product, user, hpio, signingCertificate)
        {
        }

        public searchIHIResponse BasicSearch(searchIHI request)
        {
            return Search("BasicSearch", request, request.ihiNumber, "ihiNumber");
        }

        public searchIHIResponse BasicMedicareSearch(searchIHI request)
        {
            return Search("BasicMedicareSearch", request, request.medicareCardNumber, "medicareCardNumber");
        }

        public searchIHIResponse BasicDvaSearch(searchIHI request)
        {
            return Search("BasicDvaSearch", request, request.dvaFileNumber, "dvaFileNumber");
        }

        protected override object FaultDetail(string code, string reason)
        {
            return HIDirectory.Messages<ServiceMessagesType>("Fatal", code, reason);
        }

        /// <summary>
        /// A found consumer answers its IHI and statuses with the searched details; otherwise the
        /// result carries only the service message.
        /// </summary>
        searchIHIResponse Search(string operation, searchIHI request, string key, string keyName)
        {
            if (key.IsNullOrEmptyWhitespace() || request.familyName.IsNullOrEmptyWhitespace())
                throw new ArgumentException(operation + " requires " + keyName + " and familyName.");

            // The answer comes from a consumer looked up in the XML directory passed to this
            // lambda, whereas the vendor library sends the search to the HI Service.
            return Call(request, null, directory =>
            {
                XElement consumer = HIDirectory.FindConsumer(directory, operation, request.ihiNumber, request.medicareCardNumber, request.medicareIRN,
                                                             request.dvaFileNumber, request.familyName, request.givenName, request.sex.ToString(), request.dateOfBirth);
                string reason;
                string code = HIDirectory.ConsumerCode(consumer, out reason);
                searchIHIResult result = new searchIHIResult();
                if (code != null)
                {
                    result.serviceMessages = HIDirectory.Messages<ServiceMessagesType>("Informational", code, reason);
                }
                else
                {
                    result.ihiNumber = HIDirectory.Ihi + (string)consumer.Attribute("ihi");
                    result.ihiRecordStatus = HIDirectory.Parse<IHIRecordStatusType>(consumer, "recordStatus");
                    result.ihiRecordStatusSpecified = true;
                    result.ihiStatus = HIDirectory.Parse<IHIStatusType>(consumer, "numberStatus");
                    result.ihiStatusSpecified = true;
                    result.medicareCardNumber = request.medicareCardNumber;
                    result.medicareIRN = request.medicareIRN;
                    result.dvaFileNumber = request.dvaFileNumber;
                    result.dateOfBirth = request.dateOfBirth;
                    result.dateOfBirthSpecified = true;
                    result.sex = request.sex;
                    result.sexSpecified = true;
                    result.familyName = request.familyName;
                    result.givenName = request.givenName;
                }
                return new searchIHIResponse { searchIHIResult = result };
            });
        }
    }
}

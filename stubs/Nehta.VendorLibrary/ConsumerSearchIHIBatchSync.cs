// Stands in for the HI Service client library and the HI Service (neither can be had here);
// written from its callers in src/.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.Xml.Serialization;
using Nehta.VendorLibrary;
using Nehta.VendorLibrary.HI.Common;
using nehta.mcaR3.ConsumerSearchIHIBatchSync;

namespace nehta.mcaR3.ConsumerSearchIHIBatchSync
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

    public class searchIHIResult
    {
        public string ihiNumber;
        public IHIRecordStatusType ihiRecordStatus;
        [XmlIgnore]
        public bool ihiRecordStatusSpecified;
        public IHIStatusType ihiStatus;
        [XmlIgnore]
        public bool ihiStatusSpecified;
        public ServiceMessagesType serviceMessages;
    }

    /// <summary>
    /// The answer to one search of the batch, under the identifier it was sent with.
    /// </summary>
    public class SearchIHIResultType
    {
        public string requestIdentifier;
        public searchIHIResult searchIHIResult;
    }

    public class searchIHIBatchResponse
    {
        [XmlElement("searchIHIBatchResult")]
        public SearchIHIResultType[] searchIHIBatchResult;
    }
}

namespace Nehta.VendorLibrary.HI.Common
{
    public enum CommonSexType { M, F, I, N }

    /// <summary>
    /// The details of one IHI search of a batch.
    /// </summary>
    public class CommonSearchIHI
    {
        public string ihiNumber;
        public string medicareCardNumber;
        public string medicareIRN;
        public string dvaFileNumber;
        public DateTime dateOfBirth;
        public CommonSexType sex;
        public string familyName;
        public string givenName;
    }

    /// <summary>
    /// One search of a batch: its identifier, the kind of search (BasicSearch,
    /// BasicMedicareSearch or BasicDvaSearch) and its details.
    /// </summary>
    public class CommonSearchIHIRequestType
    {
        public string requestIdentifier;
        public string operation;
        public CommonSearchIHI searchIHI;
    }

    public static class CommonSearchIHIRequestTypeExtensions
    {
        public static void AddBasicSearch(this List<CommonSearchIHIRequestType> searches, string requestIdentifier, CommonSearchIHI search)
        {
            searches.Add(new CommonSearchIHIRequestType { requestIdentifier = requestIdentifier, operation = "BasicSearch", searchIHI = search });
        }

        public static void AddBasicMedicareSearch(this List<CommonSearchIHIRequestType> searches, string requestIdentifier, CommonSearchIHI search)
        {
            searches.Add(new CommonSearchIHIRequestType { requestIdentifier = requestIdentifier, operation = "BasicMedicareSearch", searchIHI = search });
        }

        public static void AddBasicDvaSearch(this List<CommonSearchIHIRequestType> searches, string requestIdentifier, CommonSearchIHI search)
        {
            searches.Add(new CommonSearchIHIRequestType { requestIdentifier = requestIdentifier, operation = "BasicDvaSearch", searchIHI = search });
        }
    }
}

namespace Nehta.VendorLibrary.HI
{
    /// <summary>
    /// ConsumerSearchIHIBatchSync: many IHI searches in one call, answered one entry per request
    /// identifier with the same rules as ConsumerSearchIHIClient.
    /// </summary>
    public class ConsumerSearchIHIBatchSyncClient : HIClientBase
    {
        /// <summary>
        /// tlsCertificate is not passed on and goes unused in this stub, unlike the vendor
        /// library's client, which uses it for the TLS connection to the HI Service.
        /// </summary>
        public ConsumerSearchIHIBatchSyncClient(Uri endpoint, ProductType product, QualifiedId user, QualifiedId hpio, X509Certificate2 signingCertificate, X509Certificate2 tlsCertificate)
            : base(endpoint, product, user, hpio, signingCertificate)
        {
        }

        public searchIHIBatchResponse SearchIHIBatchSync(List<CommonSearchIHIRequestType> searches)
        {
            // Each search is answered here from the XML directory passed to the lambda, whereas
            // the vendor library sends the whole batch to the HI Service in one request.
            return Call(searches, "searchIHIBatchSync", directory =>
                new searchIHIBatchResponse { searchIHIBatchResult = searches.Select(s => Answer(directory, s)).ToArray() });
        }

        protected override object FaultDetail(string code, string reason)
        {
            return HIDirectory.Messages<ServiceMessagesType>("Fatal", code, reason);
        }

        static SearchIHIResultType Answer(XElement directory, CommonSearchIHIRequestType search)
        {
            CommonSearchIHI s = search.searchIHI;
            XElement consumer = HIDirectory.FindConsumer(directory, search.operation, s.ihiNumber, s.medicareCardNumber, s.medicareIRN,
                                                         s.dvaFileNumber, s.familyName, s.givenName, s.sex.ToString(), s.dateOfBirth);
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
            }
            return new SearchIHIResultType { requestIdentifier = search.requestIdentifier, searchIHIResult = result };
        }
    }
}

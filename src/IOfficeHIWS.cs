/*
 * Declares the WCF service contract for health identifier work: searches for IHI, HPII and HPIO
 * records that take and return strings, reference data updates, X.509 certificate handling, and
 * HPII and IHI status lookups.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using Renmera.Office.DataTransferObjects;

namespace PelraLin
{
    [ServiceContract(Namespace = "http://www.vendor.example/RenmeraOfficeHI")]
    public interface IOfficeHIWS
    {
        [OperationContract]
        string AreYouThere();

        [OperationContract]
        string SearchIHI(string requestXML);

        [OperationContract]
        string SearchHPII(string requestXML);

        [OperationContract]
        string SearchHpiiOutOfDirectory(string requestXML);

        [OperationContract]
        string SearchHPIO(string requestXML);

        [OperationContract]
        int GetClinicalServicePort();

        [OperationContract]
        string UpdateReferenceData(string requestXML);

        /// <summary>
        /// Unlike most operations here, this one returns a typed response object rather than a
        /// string.
        /// </summary>
        [OperationContract]
        AddX509CertificateResponse AddX509Certificate(string base64Certificate, string password, string storeName, bool machineStore);

        /// <summary>
        /// validOnly is optional and defaults to false.
        /// </summary>
        [OperationContract]
        string GetX509CertificateSubject(string certSerialNumber, bool validOnly = false);

        [OperationContract]
        string LoadTrustedCertificates();

        [OperationContract]
        DoesHPIIExistsResponse DoesHPIIExists(string HPII, string DoctorCode, int ReferralDoctorId);

        [OperationContract]
        string GetLastIHIRequestStatus(string IHI, string database);
    }
}

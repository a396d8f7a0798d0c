/*
 * Exposes the WCF service operations a client calls: a liveness check, a port lookup from the app
 * server ini file, health identifier searches, doctor lookups by HPII, a status check of the last
 * IHI request, and management of X.509 certificates in local stores. The search operations each
 * hand a request XML string to a new handler object and return its reply XML unchanged. The class
 * keeps no fields. State shared between calls sits in the static database connection string on
 * OfficeDBConnection, which GetLastIHIRequestStatus and the IHI search handler set before they
 * query.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Web;

using Renmera.Common;
using Renmera.Office.Data;
using Renmera.Office.DataTransferObjects;
using Renmera.Exceptions;

using nehta.mcaR3.ConsumerSearchIHI;

namespace PelraLin
{
    [ServiceBehavior(Namespace = "http://www.renmera.com.au/RenmeraOfficeHI")]   
    public class OfficeHIWS : IOfficeHIWS
    {
        /// <summary>
        /// Liveness probe: logs at Detail level and answers with the fixed string "Y", without
        /// touching the database or any certificate store.
        /// </summary>
        public string AreYouThere()
        {
            ZedLog.Log(LogCategory.Detail, "AreYouThere");

            // Return Yes
            return "Y";
        }

        /// <summary>
        /// Reads the Port key of the clinical service section in the app server ini file, passing
        /// 9802 as the default. int.Parse throws FormatException if the stored value is not a whole
        /// number, so a bad setting fails this operation instead of falling back to the default.
        /// </summary>
        public int GetClinicalServicePort()
        {
            string iniFile = Utils.GetOfficeAppServerIni();
            return int.Parse(IniFileUtils.GetIniSetting(iniFile, "RenmeraClinicalService", "Port", "9802"));
        }

        /// <summary>
        /// The HPII, HPIO, reference data and IHI operations each build a new handler per call, so
        /// no handler state carries over between requests.
        /// </summary>
        public string SearchHPII(string requestXML)
        {
            SearchHPII searchHPII = new SearchHPII();
            // Returns an xml document 
            return searchHPII.SearchHpiiClientRequestDirectory(requestXML);
        }

        public string SearchHpiiOutOfDirectory(string requestXML)
        {
            SearchHPIIOutOfDirectory searchHPII = new SearchHPIIOutOfDirectory();
            // Returns an xml document 
            return searchHPII.SearchHpiiClientRequestOutOfDirectory(requestXML);
        }

        public string SearchHPIO(string requestXML)
        {
            SearchHPIO searchHPIO = new SearchHPIO();
            // Returns an xml document 
            return searchHPIO.SearchHPIOClientRequest(requestXML);
        }

        public string UpdateReferenceData(string requestXML)
        {
            ReferenceData referenceData = new ReferenceData();
            // Returns an xml document 
            return referenceData.UpdateReferenceDataRequest(requestXML);
        }

        /// <summary>
        /// Looks the HPII up as a treating doctor first, matched with DoctorCode. Only when that
        /// finds no name does it try the referral doctor lookup by ReferralDoctorId. isDoctor is
        /// true only for a treating-doctor match, so a referral hit returns the referral name in
        /// entries with isDoctor false.
        /// </summary>
        public DoesHPIIExistsResponse DoesHPIIExists(string HPII, string DoctorCode, int ReferralDoctorId)
        {
            DoesHPIIExistsResponse response = new DoesHPIIExistsResponse();
            Doctor doctor = new Doctor();
            response.entries = "";

            string treatingDoctorName = doctor.GetTreatingDoctorsName(HPII, DoctorCode);

            response.isDoctor = !String.IsNullOrEmpty(treatingDoctorName);

            if (response.isDoctor)
            {
                response.entries = treatingDoctorName;
            }
            else
            {
                response.entries = doctor.GetReferalDoctorsName(HPII, ReferralDoctorId);
            }            
        
            return response;
        }
                 
        /// <summary>
        /// Reports OK when the latest request for this IHI is later than its latest error, or when
        /// both dates are DateTime.MinValue, and ERROR otherwise. For example, a request at 10:00
        /// after an error at 09:00 gives OK. Equal times give ERROR, and so does an error with a
        /// MinValue request date.
        /// </summary>
        public string GetLastIHIRequestStatus(string IHI, string database)
        {
            // Add in database to switch to the different data
            Renmera.Office.Data.OfficeDBConnection.OfficeDBConnectionString = database;

            // The connection string is assigned through the type, so it must be set before these
            // lookups, and it stays in effect for later calls in the process.
            DateTime reqDate = HI.getLastRequestDate(IHI);
            
            DateTime errDate = HI.getLastErrorDate(IHI);

            if (reqDate > errDate || (errDate.Equals(DateTime.MinValue) && reqDate.Equals(DateTime.MinValue)))
            {
                return "OK";
            }

            return "ERROR";
        }

        /// <summary>
        /// Looks for the trimmed serial number first in the machine's My store and then in
        /// TrustedPeople, stopping at the first hit; validOnly is passed through to both lookups.
        /// Returns the subject distinguished name, or an empty string when neither store has it. A
        /// null serial number throws from Trim.
        /// </summary>
        public string GetX509CertificateSubject(string certSerialNumber, bool validOnly = false)
        {
            string message;
            X509Certificate2 foundCertificate = null;

            // We may have an LRA Certificate Eg: AMA, ADHA
            foundCertificate = X509CertificateUtils.GetCertificateFromLocalStore(StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, certSerialNumber.Trim(), true, false, false, validOnly, out message);

            // We may have a seeded Medicare/PBS Certificate Eg: HPOS IDP, HPOS IPF, HPOS SP
            if (foundCertificate == null)
                foundCertificate = X509CertificateUtils.GetCertificateFromLocalStore(StoreName.TrustedPeople, System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, certSerialNumber.Trim(), true, false, false, validOnly, out message);   

            // Callers see only an empty subject; the message from the lookups is not returned.
            if (foundCertificate != null)
            {
                return foundCertificate.SubjectName.Name;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Returns an empty string on success. Otherwise it returns a fixed text when no trusted CA
        /// files are available, or the exception message when building or adding a certificate
        /// fails. Each CA file's bytes become an X509Certificate2 added to the Root store. The loop
        /// stops at the first failure, and certificates added before it stay in the store.
        /// </summary>
        public string LoadTrustedCertificates()
        {
            string returnString = string.Empty;

            try
            {
                // Load all trusted certificates
                List<CompressionFileDetail> trustedCAFiles = X509CertificateUtils.GetTrustedCAList();
                if (trustedCAFiles != null && trustedCAFiles.Count > 0)
                {
                    foreach (var CA in trustedCAFiles)
                        X509CertificateUtils.AddX509Certificate(new X509Certificate2(CA.FileData), StoreName.Root, true);
                }
                else
                {
                    returnString =  "Trusted certificate(s) not found.";
                    // Logging is optional, but the message is returned to the caller either way.
                    if (ZedLog.IsLogging())
                    {
                        ZedLog.Log(LogCategory.Exceptions, returnString);
                    }
                }
            }
            catch(Exception ex)
            {
                if (ZedLog.IsLogging())
                {
                    ZedLog.Log(LogCategory.Exceptions, "An error occured while loading CAs certificates. Message " + ex.Message);
                }
                returnString = ex.Message;
            }

            return returnString;
        }

        /// <summary>
        /// Parses storeName case-insensitively, so "trustedpeople" maps to StoreName.TrustedPeople,
        /// then adds the base64 certificate with its password. Only a failed parse reaches the
        /// outer catch, because the inner handlers absorb every failure of the add itself;
        /// CryptographicException messages get a Certificate Issue prefix. CertificateSubject is
        /// set only on success, and ErrorMessage only on failure.
        /// </summary>
        public AddX509CertificateResponse AddX509Certificate(string base64Certificate, string password, string storeName, bool machineStore)
        {
            // Response Class
            AddX509CertificateResponse response = new AddX509CertificateResponse();

            // Add it to the store
            try
            {
                StoreName storeNameEnum = (StoreName)Enum.Parse(typeof(StoreName), storeName, true);

                try
                {
                    response.CertificateSubject = X509CertificateUtils.AddX509Certificate(base64Certificate, password, storeNameEnum, machineStore);
                }
                catch (CryptographicException cryptEx)
                {
                    response.ErrorMessage = "Certificate Issue - " + cryptEx.Message;
                }
                catch (Exception ex)
                {
                    response.ErrorMessage = ex.Message;
                }
            }
            catch
            {
                response.ErrorMessage = "Error parsing " + storeName + " into Certificate StoreName - eg: TrustedPeople, My";
            }

            return response;
        }

        public string SearchIHI(string requestXML)
        {
            SearchIHI searchIHI = new SearchIHI();            
            // Returns an xml document 
            return searchIHI.SearchIHIClientRequest(requestXML);
        }
    }
}

/*
 * Refreshes locally stored reference lists from the HI provider reference-data web service.
 * UpdateReferenceDataRequest parses the client's XML for database, user and branch, points the
 * office database connection at that database, then calls internalUpdateReference once per list
 * type in a fixed order. Each of those calls GetReferenceList, which makes one ReadReferenceData
 * SOAP call for a single element name and returns code-to-description pairs, and passes a
 * non-empty result to HI.UpdateReferenceData. Every exception is folded into a small XML reply
 * string, and each SOAP call that is made also writes an audit trail entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renmera.Common;
using System.Security.Cryptography.X509Certificates;
using Renmera.Office.DataTransferObjects;
using Renmera.Office.Data;
using System.Xml.Linq;
using Renmera.Exceptions;


namespace PelraLin
{
    /// <summary>
    /// Holds no fields; each call works only from its arguments and the OfficeDBConnection setting,
    /// so instances carry no state between requests.
    /// </summary>
    public class ReferenceData
    {
        /// <summary>
        /// Fetches one list by its service element name and stores it under the given
        /// ReferenceDataListType, so the two arguments must name the same list.
        /// </summary>
        private void internalUpdateReference(string userId, string branchCode,
                                             string listType,
                                             ReferenceDataListType refListType)
        {

            // The platform sent to the service is always "Windows" for these updates.
            Dictionary<string, ReferenceElement> elements = GetReferenceList(userId, branchCode, listType, "Windows");

            // An empty result skips HI.UpdateReferenceData for this type only; the caller moves on
            // to the next list and can still report OK.
            if (elements == null || elements.Count == 0)
            {
                ZedLog.Log(String.Format("Cannot update Reference Data from an empty list. ListType: {0}", listType));
                return;
            }

            HI.UpdateReferenceData(refListType, elements);
        }




        /// <summary>
        /// Returns "&lt;XML&gt;OK&lt;/XML&gt;" when all eight lists were processed, or
        /// "&lt;XML&gt;EXCEPTION:" plus the message when any step throws. Lists are refreshed one
        /// after another with no rollback: if providerSpecialisation fails, providerTypeCode and
        /// providerSpecialty have already been written and the remaining five are not attempted.
        /// </summary>
        public string UpdateReferenceDataRequest(string requestXML)
        {
            ZedLog.Log(LogCategory.Entry, "Begin UpdateReferenceDataRequest");
            ZedLog.Log(LogCategory.DebugDeep, "XML received from client (requestXML): " + requestXML);

            try
            {
                String database;
                String userId;
                String branchCode;

                // A missing DATABASE, USER_ID or BRANCH throws OfficeHIException, which the catch
                // below turns into an EXCEPTION reply before any list is fetched.
                PrepareRequestFromXML(requestXML, out database, out userId, out branchCode);
                OfficeDBConnection.OfficeDBConnectionString = database;

                // Each call pairs a service element name with the local list type it is stored as.
                internalUpdateReference(userId, branchCode, "providerTypeCode", ReferenceDataListType.ProviderTypeCode);
                internalUpdateReference(userId, branchCode, "providerSpecialty", ReferenceDataListType.ProviderSpecialty);
                internalUpdateReference(userId, branchCode, "providerSpecialisation", ReferenceDataListType.ProviderSpecialisation);
                internalUpdateReference(userId, branchCode, "organisationTypeCode", ReferenceDataListType.OrganisationTypeCode);
                internalUpdateReference(userId, branchCode, "organisationService", ReferenceDataListType.OrganisationService);
                internalUpdateReference(userId, branchCode, "organisationServiceUnit", ReferenceDataListType.OrganisationServiceUnit);
                internalUpdateReference(userId, branchCode, "token", ReferenceDataListType.Token);
                internalUpdateReference(userId, branchCode, "operatingSystem", ReferenceDataListType.OperatingSystem);
            }
            catch (Exception x)
            {
                ZedLog.LogError(x, "UpdateReferenceDataRequest");
                // The finally block still logs the end entry before this value is returned.
                return "<XML>EXCEPTION:" + x.Message + "</XML>";
            }
            finally
            {
                ZedLog.Log(LogCategory.Entry, "End UpdateReferenceDataRequest");
            }
            return "<XML>OK</XML>";
        }



        /// <summary>
        /// Reads the direct children DATABASE, USER_ID and BRANCH of the root element in that
        /// order, so the first missing one decides the error: no DATABASE gives HPI0001, no USER_ID
        /// HPI0002, no BRANCH HPI0003. For example, a root holding
        /// &lt;DATABASE&gt;d&lt;/DATABASE&gt;&lt;USER_ID&gt;u&lt;/USER_ID&gt;&lt;BRANCH&gt;b&lt;/BRANCH&gt;
        /// yields database "d", userId "u" and branchCode "b". Other child elements are ignored.
        /// </summary>
        private void PrepareRequestFromXML(string xml, out string database, out string userId, out string branchCode)
        {
            database = "";
            userId = "Renmera";  // Default Account

            // XElement.Parse throws on malformed XML, which reaches the caller's catch just like
            // the missing-field errors.
            XElement rootElement = XElement.Parse(xml);

            // Read all the <DATABASE> information first, so that further calls to the DB can possibly succeed
            // for the most recent version of the DB.
            // This is only important if the server is working with older databases, and the old data connection
            // would not work for getting configuration information out of newer databases.
            database = Utils.GetElementValueOrNull(rootElement.Element("DATABASE"));

            // The connection string is assigned as soon as DATABASE is known, before the other
            // fields are checked, so it stays changed even if USER_ID or BRANCH then turns out to
            // be missing.
            if (database != null)
                OfficeDBConnection.OfficeDBConnectionString = database;
            else
                throw new OfficeHIException("HPI0001", "Error: The Database is required to perform an UpdateReferenceData");

            userId = Utils.GetElementValueOrNull(rootElement.Element("USER_ID"));
            if (userId != null)
            {
                OfficeDBConnection.OfficeDBConnectionString = database;
            }
            else
            {
                throw new OfficeHIException("HPI0002", "Error: The userId is required to perform an UpdateReferenceData");
            }
            branchCode = Utils.GetElementValueOrNull(rootElement.Element("BRANCH"));
            if (branchCode == null) throw new OfficeHIException("HPI0003", "Error: The Branch is required to perform an HPII Search");

        }


        /// <summary>
        /// Builds a client for the provider reference-data service, requests one element name, and
        /// returns its reference codes mapped to ReferenceElement objects. The result is not null:
        /// it is filled, or empty when the service gave no result or no element values, or the
        /// method throws. OSName is sent as the product platform.
        /// </summary>
        protected Dictionary<string, ReferenceElement> GetReferenceList(string userId,
                                                                        string branchCode,
                                                                        string elementName,
                                                                        string OSName)
        {

            ZedLog.Log(LogCategory.DebugDeep, "\n----------------------------------\n");

            ZedLog.Log(LogCategory.DebugDeep, "GetReferenceList started: " +
                                              "userId=" + userId + ", " +
                                              "branchCode=" + branchCode + ", " +
                                              "elementName=" + elementName);

            Dictionary<string, ReferenceElement> elements = new Dictionary<string, ReferenceElement>();

            ///////////////////////////////////////////
            //  CLIENT IN STANDARD HPI-O LAYER   //
            ///////////////////////////////////////////
            //  CreateReadReferenceDataClient
            //
            nehta.mcaR32.ProviderReadReferenceData.ProductType vendorProductType = new nehta.mcaR32.ProviderReadReferenceData.ProductType();
            vendorProductType.platform = OSName;
            vendorProductType.productName = "RenmeraHIService";
            vendorProductType.productVersion = "V25";
            vendorProductType.vendor = new nehta.mcaR32.ProviderReadReferenceData.QualifiedId();
            vendorProductType.vendor.id = "VENDOR_ID_PLACEHOLDER";
            vendorProductType.vendor.qualifier = "http://ns.electronichealth.net.au/id/hi/vendorid/1.0";
            nehta.mcaR32.ProviderReadReferenceData.QualifiedId qualifiedUserId = new nehta.mcaR32.ProviderReadReferenceData.QualifiedId();
            qualifiedUserId.qualifier = "http://www.renmera.example/id/hiclientname/userid/1.0";
            qualifiedUserId.id = userId;

            // Both strings are filled by GetHIServiceDetails through ref arguments; the empty
            // initial values are needed because C# requires ref arguments to be assigned before
            // the call.
            string hiClientThumbPrint = "";
            string hiServiceURL = "";
            Configuration.GetHIServiceDetails(ref hiClientThumbPrint, ref hiServiceURL);
            string errorMsg;

            // The certificate is looked up in the local machine's TrustedPeople store by the
            // configured thumbprint, with surrounding whitespace trimmed.
            X509Certificate2 hiClientCert = X509CertificateUtils.GetCertificateFromLocalStore(StoreName.TrustedPeople,
                                                                        StoreLocation.LocalMachine,
                                                                        hiClientThumbPrint.Trim(),
                                                                        true, out errorMsg);
            X509Certificate2 serverCert = hiClientCert;
            // The client is built outside the try, so a failure here, such as the Uri constructor
            // rejecting a malformed service URL, skips the finally block and writes no audit
            // entry.
            Nehta.VendorLibrary.HI.ProviderReadReferenceDataClient client =
                    new Nehta.VendorLibrary.HI.ProviderReadReferenceDataClient(
                        new Uri(hiServiceURL),
                        vendorProductType,
                        qualifiedUserId,
                        null, hiClientCert, serverCert);

            try
            {
                // Only one element name is requested, so only the first entry of
                // elementReferenceValues is read.
                nehta.mcaR32.ProviderReadReferenceData.readReferenceDataResponse res = client.ReadReferenceData(new string[] { elementName });
                if (res.readReferenceDataResult != null && res.readReferenceDataResult.elementReferenceValues.Length > 0)
                {
                    // Keys are reference codes; a code that appears twice makes Dictionary.Add
                    // throw, which the general catch logs and rethrows, ending the whole update.
                    foreach (nehta.mcaR32.ProviderReadReferenceData.ReferenceSetType set in res.readReferenceDataResult.elementReferenceValues[0].referenceSet)
                        elements.Add(set.referenceCode, new ReferenceElement(set.referenceCode, set.referenceDescription));
                }
            }
            catch (System.ServiceModel.FaultException fex)
            {
                ZedLog.Log(LogCategory.Error, "FaultException response in GetReferenceList");

                // The fault's detail, when present, is deserialised into the service message
                // structure only for logging; the fault itself is rethrown unchanged.
                System.ServiceModel.Channels.MessageFault mf = fex.CreateMessageFault();
                if (mf.HasDetail)
                {
                    System.Xml.XmlElement faultDetail = mf.GetDetail<System.Xml.XmlElement>();
                    nehta.mcaR32.ProviderReadReferenceData.ServiceMessagesType srvcMessage =
                        HIUtils.Deserialize<nehta.mcaR32.ProviderReadReferenceData.ServiceMessagesType>(faultDetail);
                    // An empty serviceMessage array leaves severity, code and reason as empty
                    // strings, giving a line such as "highestSeverity=..., severity=, code=,
                    // reason=".
                    string msgFault = String.Format("highestSeverity={0}, severity={1}, code={2}, reason={3}",
                                            srvcMessage.highestSeverity.ToString(),
                                            srvcMessage.serviceMessage.Length > 0 ? srvcMessage.serviceMessage[0].severity.ToString() : "",
                                            srvcMessage.serviceMessage.Length > 0 ? srvcMessage.serviceMessage[0].code : "",
                                            srvcMessage.serviceMessage.Length > 0 ? srvcMessage.serviceMessage[0].reason : ""
                    );
                    ZedLog.Log(LogCategory.DebugDeep, "Detailed fault: " + msgFault);
                }
                // A throw inside one catch clause is not caught by the sibling catch below, so a
                // fault is logged here but not again by the general handler.
                throw;
            }
            catch (Exception ex)
            {
                ZedLog.LogError(ex, "GetReferenceList");
                throw;
            }
            finally
            {
                ZedLog.Log(LogCategory.DebugDeep, "Last Soap Request: " + client.SoapMessages.SoapRequest);
                ZedLog.Log(LogCategory.DebugDeep, "Last Soap Response: " + client.SoapMessages.SoapResponse);
                ZedLog.Log(LogCategory.DebugDeep, "Last request data: " + client.SoapMessages.SoapRequestMessageId + "\tProviderReadReferenceData\t3.2.0");

                // Runs on success and failure alike, so every call made on a constructed client
                // leaves an audit trail row keyed by the request timestamp and a transaction id
                // derived from the response message id, with no HPI-I number.
                HI.AddAuditTrail(client.LastSoapRequestTimestamp.created,DataHelper.GetHITransactionID(client.SoapMessages.SoapResponseMessageId), "",
                                    null, userId, branchCode, "ProviderReadReferenceData", "3.2.0");

                ZedLog.Log(LogCategory.DebugDeep, "GetReferenceList finished: " +
                                                    "userId=" + userId + ", " +
                                                    "branchCode=" + branchCode + ", " +
                                                    "elementName=" + elementName);

                ZedLog.Log(LogCategory.DebugDeep, "\n----------------------------------\n");
            }
            
            return elements;
        }


    }
}

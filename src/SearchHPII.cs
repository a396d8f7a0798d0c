/*
 * Serves HPI-I searches of the HI provider directory for individual practitioners on behalf of a
 * client that sends XML. SearchHpiiClientRequestDirectory parses the request through HICommon,
 * points the office database connection at the requested database, and runs
 * SearchHPIIRequestDirectory. That method calls either the identifier or the demographic search
 * operation and copies results and service messages into a response object passed by ref. Each HI
 * call made is audited, and faults with detail or returned service messages are also written as
 * audit errors and raised as HIServiceException. The public method catches exceptions from parsing
 * and searching, maps them onto the response's error fields and replies with XML built by
 * HICommon.PrepareResponseXML.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;

using Renmera.Common;

using Renmera.Exceptions;

using Renmera.Office.Data;
using Renmera.Office.DataTransferObjects;


namespace PelraLin
{
    /// <summary>
    /// Keeps no fields; per-request state travels in the request and response objects.
    /// </summary>
    public class SearchHPII
    {
        /// <summary>
        /// Exceptions from parsing or searching are all caught here, and the reply is XML built
        /// from the response object. HIServiceException needs no handling because the inner method
        /// fills the HI and error fields on the same response object before throwing it.
        /// OfficeHIException copies its code and message, and any other exception, including a SOAP
        /// fault without detail, becomes code HPII0001.
        /// </summary>
        public string SearchHpiiClientRequestDirectory(string requestXML)
        {
            // Created before the try so every catch branch writes into the same object that is
            // serialised at the end.
            SearchHPIIResponseDetail searchHPIIResponseDetail = new SearchHPIIResponseDetail();

            ZedLog.Log(LogCategory.Entry, "Begin SearchHPII");
            ZedLog.Log(LogCategory.DebugDeep, "XML received from client (requestXML): " + requestXML);
            SearchHPIIRequestDetail searchHPIIRequestDetail;
            try
            {
                // Parse client request XML, also performs data cleansing and validation...
                searchHPIIRequestDetail = HICommon.PrepareRequestFromXML(requestXML);
                // Set from the parsed request before the search and its auditing touch the
                // database.
                OfficeDBConnection.OfficeDBConnectionString = searchHPIIRequestDetail.database;
                ZedLog.Log(LogCategory.DebugDeep, "XML Parsed Successfully");

                // Invoke standard layer service which 
                // a)Invokes HI Service Agent layer RPC-web services(s), 
                // b)Performs validations
                // c)Contains business logic
                // d)returns a consistent response to the Windows client in one pass
                SearchHPIIRequestDirectory(searchHPIIRequestDetail, ref searchHPIIResponseDetail);
            }
            catch (HIServiceException)
            {
                // do not do anything as this exception has been already handled.
            }
            catch (OfficeHIException officeHIEx)
            {
                // populate error detail in the response DTO object
                searchHPIIResponseDetail.ErrorCode = officeHIEx.Code;
                searchHPIIResponseDetail.ErrorMessage = officeHIEx.Message;
            }
            catch (Exception ex)
            {
                ZedLog.LogError(ex, "SearchHPIIClientRequestDirectory");
                // For example, an exception with message "m" produces ErrorCode HPII0001 and
                // ErrorMessage "Error Unexpected : [m] in searchHPII".
                searchHPIIResponseDetail.ErrorCode = "HPII0001";
                searchHPIIResponseDetail.ErrorMessage = "Error Unexpected : [" + ex.Message  + "] in searchHPII";
            }
            finally
            {
                ZedLog.Log(LogCategory.Entry, "End SearchHPII");
            }

            // Build response XML
            return HICommon.PrepareResponseXML(searchHPIIResponseDetail);
        }

        //**************************************************** Request Directory Section

        private void SearchHPIIRequestDirectory(SearchHPIIRequestDetail requestDetail, ref SearchHPIIResponseDetail responseDetail)
        {

            // Initialise output parameters
            responseDetail.RequestDate = DateTime.Now;

            ///////////////////////////////////////////
            //  CLIENT IN STANDARD HPI-O LAYER       //
            ///////////////////////////////////////////
            //  CreateSearchHIProviderDirectoryIndividualClient
            //
            nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.ProductType vendorProductType = new nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.ProductType();
            // The product platform is fixed to "Windows" for this operation.
            vendorProductType.platform = "Windows";
            vendorProductType.productName = "RenmeraHIService";
            vendorProductType.productVersion = "V25";
            vendorProductType.vendor = new nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.QualifiedId();
            vendorProductType.vendor.id = "VENDOR_ID_PLACEHOLDER";
            vendorProductType.vendor.qualifier = "http://ns.electronichealth.net.au/id/hi/vendorid/1.0";
            nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.QualifiedId qualifiedUserId = new nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.QualifiedId();
            qualifiedUserId.qualifier = "http://www.renmera.example/id/hiclientname/userid/1.0";
            // The HI user identity is the USER_ID from the request, qualified by the client-name
            // namespace.
            qualifiedUserId.id = requestDetail.userId;

            // Get Thumbprint and Service URL from Database

            string hiClientThumbPrint = "";
            string hiServiceURL = "";
            // Filled via ref from Configuration on every search; the empty initial values satisfy
            // C#'s rule that ref arguments be assigned.
            Configuration.GetHIServiceDetails(ref hiClientThumbPrint, ref hiServiceURL);
            string errorMsg;
            // Looked up by trimmed thumbprint in the local machine's TrustedPeople store.
            X509Certificate2 hiClientCert = X509CertificateUtils.GetCertificateFromLocalStore(System.Security.Cryptography.X509Certificates.StoreName.TrustedPeople,
                                                                        System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine,
                                                                        hiClientThumbPrint.Trim(),
                                                                        true, out errorMsg);
            X509Certificate2 serverCert = hiClientCert;

            // The using block disposes the client whenever control leaves it, normally or by
            // exception; every read of client.SoapMessages, including those in the finally and
            // catch blocks, happens before that.
            using (Nehta.VendorLibrary.HI.ProviderSearchHIProviderDirectoryForIndividualClient client =
                new Nehta.VendorLibrary.HI.ProviderSearchHIProviderDirectoryForIndividualClient(
                    new Uri(hiServiceURL),
                        vendorProductType,
                        qualifiedUserId,
                        null, hiClientCert, serverCert))
            {
                // Errors pass through three levels: the innermost try around the SOAP call, a
                // middle catch for SOAP faults from the whole search-and-populate block, and this
                // outer layer that rethrows known exception types untouched and logs the rest.
                try
                {
                    // ---- Performing HPIISearch Request

                    ZedLog.Log(LogCategory.DebugDeep, "Pre client.HPIISearch");
                    try
                    {
                        // Declared before the try so the finally block can still audit it; it
                        // stays null when the call faults.
                        nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.searchHIProviderDirectoryForIndividualResponse resp = null;
                        try
                        {
                            // Only IdentifierSearch and DemographicSearch issue a call; any other
                            // searchType leaves resp null, so no entries or service messages are
                            // copied.
                            if (requestDetail.searchType == SearchType.IdentifierSearch)
                                resp = client.IdentifierSearch(requestDetail.searchHPIIRequest);
                            else if (requestDetail.searchType == SearchType.DemographicSearch)
                                resp = client.DemographicSearch(requestDetail.searchHPIIRequest);

                            // These fields are set only after the call returns. On a fault they
                            // are skipped, so later audit records use the DateTime.Now set at the
                            // start and whatever TransactionId the response held before the call.
                            responseDetail.TransactionId = client.SoapMessages.SoapRequestMessageId;
                            responseDetail.HIServiceOperation = "ProviderSearchHIProviderDirectoryForIndividual";
                            responseDetail.HIServiceVersion = "3.2.0";
                            // RequestDate is replaced by the timestamp the client put on the SOAP
                            // request, so audit rows match the message actually sent.
                            responseDetail.RequestDate = client.LastSoapRequestTimestamp.created;
                        }
                        catch (System.ServiceModel.FaultException fex)
                        {
                            ZedLog.Log(LogCategory.Error, "FaultException response in SearchHPII");
                            ZedLog.Log(LogCategory.DebugDeep, "Last Soap Request: " + client.SoapMessages.SoapRequest);
                            ZedLog.Log(LogCategory.DebugDeep, "Last Soap Response: " + client.SoapMessages.SoapResponse);

                            // A fault whose detail deserialises as ServiceMessagesType has its
                            // first message copied into the response, is written as an audit error
                            // and is turned into an HIServiceException.
                            System.ServiceModel.Channels.MessageFault mf = fex.CreateMessageFault();
                            if (mf.HasDetail)
                            {
                                System.Xml.XmlElement faultDetail = mf.GetDetail<System.Xml.XmlElement>();
                                nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.ServiceMessagesType srvcMessage = 
                                    HIUtils.Deserialize<nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.ServiceMessagesType>(faultDetail);
                                // The ternaries guard an empty serviceMessage array: with no
                                // messages, severity, code and reason become empty strings while
                                // highestSeverity is still copied.
                                responseDetail.HIHighestSeverity = srvcMessage.highestSeverity.ToString();
                                responseDetail.HISeverity = srvcMessage.serviceMessage.Length > 0 ? srvcMessage.serviceMessage[0].severity.ToString() : "";
                                responseDetail.HICode = srvcMessage.serviceMessage.Length > 0 ? srvcMessage.serviceMessage[0].code : "";
                                responseDetail.HIReason = srvcMessage.serviceMessage.Length > 0 ? srvcMessage.serviceMessage[0].reason : "";
                                // RenmeraOfficeHI Service Response and error properties
                                responseDetail.ErrorCode = responseDetail.HICode;
                                responseDetail.ErrorMessage = responseDetail.HIReason;

                                // The audit error records the HPI-I number, family name and given
                                // name from the search request, not from any result.
                                HI.AddAuditError(DataHelper.GetHITransactionID(responseDetail.TransactionId), responseDetail.RequestDate, responseDetail.ErrorCode, responseDetail.ErrorMessage,
                                        DataHelper.GetHPIINumber(requestDetail.searchHPIIRequest.hpiiNumber), null, requestDetail.searchHPIIRequest.familyName, requestDetail.searchHPIIRequest.givenName, null);
                                // The finally below still runs and writes the audit trail before
                                // this exception propagates.
                                throw new HIServiceException(responseDetail.HIHighestSeverity, responseDetail.HICode, responseDetail.HISeverity, responseDetail.HIReason);
                            }
                            // A fault without detail is reported as an unexpected error.
                            throw;
                        }
                        finally
                        {
                            // Runs after success, after a converted fault and after a rethrown
                            // fault, so each call made through the client gets an audit trail
                            // entry.
                            ZedLog.Log(LogCategory.DebugDeep, "Post client.HPIISearch");
                            ZedLog.Log(LogCategory.DebugDeep, "Last Soap Request: " + client.SoapMessages.SoapRequest);
                            ZedLog.Log(LogCategory.DebugDeep, "Last Soap Response: " + client.SoapMessages.SoapResponse);

                            // Audit each processed HI Request/Response , it's conditionaly implemented
                            String hpiiNumber = "";
                            // Only the first directory entry's HPI-I number is audited: with two
                            // entries the second is not recorded here, and with none or a null
                            // result an empty string is passed.
                            if (resp != null &&
                                resp.searchHIProviderDirectoryForIndividualResult != null &&
                                resp.searchHIProviderDirectoryForIndividualResult.individualProviderDirectoryEntries != null &&
                                resp.searchHIProviderDirectoryForIndividualResult.individualProviderDirectoryEntries.Length > 0)
                            {
                                hpiiNumber = resp.searchHIProviderDirectoryForIndividualResult.individualProviderDirectoryEntries[0].hpiiNumber;
                            }

                            int auditId = HI.AddAuditTrail(responseDetail.RequestDate,
                                                    DataHelper.GetHITransactionID(responseDetail.TransactionId),
                                                    DataHelper.GetHPIINumber(hpiiNumber),
                                                    null,
                                                    requestDetail.userId,
                                                    requestDetail.branchCode,
                                                    "ProviderSearchHIProviderDirectoryForIndividual",
                                                    "3.2.0");
                            // The audit id returned above links the response details to this trail
                            // entry; resp is null here when the call faulted.
                            HICommon.CreateAuditForResponse(auditId, resp);
                        }

                        // populate constrained output data
                        if (resp != null && resp.searchHIProviderDirectoryForIndividualResult != null)
                        {
                            // A null entry array leaves IndividualList as it was.
                            if (resp.searchHIProviderDirectoryForIndividualResult.individualProviderDirectoryEntries != null)
                            {
                                responseDetail.IndividualList = resp.searchHIProviderDirectoryForIndividualResult.individualProviderDirectoryEntries;
                            }

                            // Only the first service message of a normal response is copied, and
                            // the error fields mirror HICode and HIReason so the check further
                            // down treats it as a failure.
                            if (resp.searchHIProviderDirectoryForIndividualResult.serviceMessages != null &&
                                 resp.searchHIProviderDirectoryForIndividualResult.serviceMessages.serviceMessage.Length > 0)
                            {
                                responseDetail.HIHighestSeverity = resp.searchHIProviderDirectoryForIndividualResult.serviceMessages.highestSeverity.ToString();
                                responseDetail.HISeverity = resp.searchHIProviderDirectoryForIndividualResult.serviceMessages.serviceMessage[0].severity.ToString();
                                responseDetail.HICode = resp.searchHIProviderDirectoryForIndividualResult.serviceMessages.serviceMessage[0].code;
                                responseDetail.HIReason = resp.searchHIProviderDirectoryForIndividualResult.serviceMessages.serviceMessage[0].reason;
                                // populate the error code and message of RenmeraOfficeHI Service response object
                                responseDetail.ErrorCode = responseDetail.HICode;
                                responseDetail.ErrorMessage = responseDetail.HIReason;
                            }
                        }
                                                
                    }
                    catch (System.ServiceModel.FaultException fe)
                    {
                        // A fault without detail rethrown by the inner catch lands here after the
                        // finally has audited it, is logged a second time, and is rethrown again
                        // to the general handlers.
                        ZedLog.Log(LogCategory.Error, "FaultException response in SearchHPII");
                        ZedLog.Log(LogCategory.DebugDeep, "Last Soap Request: " + client.SoapMessages.SoapRequest);
                        ZedLog.Log(LogCategory.DebugDeep, "Last Soap Response: " + client.SoapMessages.SoapResponse);

                        System.ServiceModel.Channels.MessageFault mf = fe.CreateMessageFault();
                        // A fault with detail is handled as in the inner catch: the first message
                        // is copied, an audit error is written and HIServiceException is raised.
                        if (mf.HasDetail)
                        {
                            System.Xml.XmlElement faultDetail = mf.GetDetail<System.Xml.XmlElement>();
                            nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.ServiceMessagesType srvcMessage =
                                HIUtils.Deserialize<nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.ServiceMessagesType>(faultDetail);
                            responseDetail.HIHighestSeverity = srvcMessage.highestSeverity.ToString();
                            responseDetail.HISeverity = srvcMessage.serviceMessage.Length > 0 ? srvcMessage.serviceMessage[0].severity.ToString() : "";
                            responseDetail.HICode = srvcMessage.serviceMessage.Length > 0 ? srvcMessage.serviceMessage[0].code : "";
                            responseDetail.HIReason = srvcMessage.serviceMessage.Length > 0 ? srvcMessage.serviceMessage[0].reason : "";
                            // RenmeraOfficeHI Service Response and error properties
                            responseDetail.ErrorCode = responseDetail.HICode;
                            responseDetail.ErrorMessage = responseDetail.HIReason;

                            HI.AddAuditError(DataHelper.GetHITransactionID(responseDetail.TransactionId), responseDetail.RequestDate, responseDetail.ErrorCode, responseDetail.ErrorMessage,
                                    DataHelper.GetHPIINumber(requestDetail.searchHPIIRequest.hpiiNumber), null, requestDetail.searchHPIIRequest.familyName, requestDetail.searchHPIIRequest.givenName, null);
                            throw new HIServiceException(responseDetail.HIHighestSeverity, responseDetail.HICode, responseDetail.HISeverity, responseDetail.HIReason);
                        }
                        // A fault without detail is reported as an unexpected error.
                        throw;
                    }

                    // A response that carried a service message is not a success: it is audited as
                    // an error and raised as HIServiceException, so the client sees the HI code
                    // and reason in ErrorCode and ErrorMessage.
                    if (responseDetail.HICode != String.Empty)
                    {
                        HI.AddAuditError(DataHelper.GetHITransactionID(responseDetail.TransactionId), responseDetail.RequestDate, responseDetail.ErrorCode, responseDetail.ErrorMessage,
                                DataHelper.GetHPIINumber(requestDetail.searchHPIIRequest.hpiiNumber), null, requestDetail.searchHPIIRequest.familyName, requestDetail.searchHPIIRequest.givenName, null);
                        throw new HIServiceException(responseDetail.HIHighestSeverity, responseDetail.HICode, responseDetail.HISeverity, responseDetail.HIReason);
                    }
                }
                catch (OfficeHIException)
                {
                    // Known exception types are rethrown without logging, keeping them out of the
                    // general catch below; these clauses must come before the one for Exception.
                    throw;
                }
                catch (HIServiceException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Unexpected errors are logged here and again by the public method before
                    // being reported as HPII0001.
                    ZedLog.LogError(ex, "SearchHPII");
                    throw;
                    
                }
            }
        }
    }
}

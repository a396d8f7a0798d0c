/*
 * Turns a client's XML IHI search request into a call to the HI Service consumer search and
 * returns a flat XML reply. SearchIHIClientRequest drives the flow. PrepareRequestFromXML
 * validates the input, picks an IHI, Medicare or DVA search and sets the static database
 * connection string. SearchIHIRequest makes the SOAP call and fills a shared
 * SearchIHIResponseDetail with the result, transaction id and any service messages, throwing
 * HIServiceException for service-side problems. PrepareResponseXML flattens that detail into
 * elements, after which an audit trail row is written, even for requests that failed validation,
 * plus an audit error row whenever an error code is set.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.Text;
using System.Configuration;
using System.Globalization;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Renmera.Common;
using Renmera.Office.Data;
using Renmera.Exceptions;

using nehta.mcaR3.ConsumerSearchIHI;
using Nehta.VendorLibrary;
using Nehta.VendorLibrary.HI;
using Nehta.VendorLibrary.Common; 

namespace PelraLin
{
    /// <summary>
    /// Holds no fields, so each instance serves one request; OfficeHIWS creates a new one per call.
    /// </summary>
    public class SearchIHI
    {
        /// <summary>
        /// Error handling is layered. Validation problems arrive as OfficeHIException with their
        /// own IHI codes. HI Service messages and faults arrive as HIServiceException with
        /// responseDetail already filled. Anything else becomes IHI0001. The method returns XML in
        /// all of these cases; it throws only if building the reply or writing the audit fails.
        /// </summary>
        public string SearchIHIClientRequest(string requestXML)
        {
            searchIHI request = new searchIHI();
            string userId = "";
            string branchCode = "";
            int? patientID = null;
            string database = "";

            string returnXML = "";
            SearchIHIResponseDetail responseDetail = new SearchIHIResponseDetail();
            // Provisional timestamp, which SearchIHIRequest overwrites with the SOAP request's
            // created time once a call returns. Audit rows for requests that never reach the
            // service carry this local time.
            responseDetail.RequestDate = DateTime.Now;

            ZedLog.Log(LogCategory.Debug, "Begin SearchIHIClientRequest");

            ZedLog.Log(LogCategory.Detail, "XML received from client (requestXML): " + requestXML);

            try
            {
                try
                {
                    // Convert the XML into the request object
                    SearchType requestType;
                    // Out arguments are passed by reference, so whatever PrepareRequestFromXML
                    // assigned before throwing is still here for the audit rows below. For
                    // example, when only FAMILY_NAME is missing, userId, branchCode, patientID and
                    // a fresh request object are already set.
                    requestType = PrepareRequestFromXML(requestXML, out request, out userId, out branchCode, out patientID, out database);
                    OfficeDBConnection.OfficeDBConnectionString = database;

                    ZedLog.Log(LogCategory.Detail, "XML parsed successfully");
                    // This is to soak Request Soap Exceptions
                    try
                    {

                        SearchIHIRequest(userId, request, ref responseDetail);
                    }
                    catch (HIServiceException)
                    {
                        // Retry rule: it applies when the search came back with the no-match code
                        // and exactly this informational reason (compared case-insensitively), and
                        // was a Medicare search that sent an IRN. The failed attempt is audited on
                        // its own, the IRN is dropped and the search runs again. If that retry
                        // throws HIServiceException, the outer handler absorbs it. When the
                        // no-match test holds but the search was not of that kind, nothing is
                        // rethrown and execution falls through with the no-match details kept.
                        if (string.Compare(responseDetail.HICode, HIServiceConstants.IHISearchNoMatchErrorCode, true) == 0 &&
                            string.Compare(responseDetail.HIReason, "(INFORMATION) No Healthcare Individual records have been found.", true) == 0)
                        {
                            // If we are searching by Medicare No
                            if (requestType == SearchType.Medicare &&
                                request.medicareIRN != null)
                            {
                                // This first audit pass uses the IHI from the no-match response if
                                // one came back, while its error row uses the IHI the request
                                // sent.
                                string ihiNumber = responseDetail.SearchIHIResponse != null ? DataHelper.GetIHINumber(responseDetail.SearchIHIResponse.searchIHIResult.ihiNumber) : "";

                                int auditTrailID = HI.AddAuditTrail(responseDetail.RequestDate, DataHelper.GetHITransactionID(responseDetail.TransactionId), ihiNumber, patientID, userId, branchCode, responseDetail.HIServiceOperation, responseDetail.HIServiceVersion);
                                HI.AddAuditTrailResponseId(auditTrailID, ihiNumber);
                                HI.AddAuditError(DataHelper.GetHITransactionID(responseDetail.TransactionId), responseDetail.RequestDate, responseDetail.HICode, responseDetail.HIReason, DataHelper.GetIHINumber(request.ihiNumber ?? ""), patientID, request.familyName, request.givenName, request.dateOfBirth);

                                // Clearing medicareIRN leaves medicareCardNumber set, so
                                // SearchIHIRequest still dispatches to the Medicare search. The
                                // new responseDetail keeps the first attempt's code and reason out
                                // of the retry's reply.
                                request.medicareIRN = null;
                                responseDetail = new SearchIHIResponseDetail();
                                SearchIHIRequest(userId, request, ref responseDetail);    
                            }
                        }
                        else
                        {
                            // If its not the case then rethrow the exception
                            throw;
                        }
                    }

                    // Reached after a search that did not throw, including a successful retry or
                    // an absorbed no-match. An Unverified or Provisional IHI is turned into
                    // IHI0023 or IHI0022, which puts that error in the reply and causes an audit
                    // error row. Other statuses leave the detail unchanged.
                    if (responseDetail.SearchIHIResponse.searchIHIResult.ihiRecordStatusSpecified == true)
                    {
                        switch (responseDetail.SearchIHIResponse.searchIHIResult.ihiRecordStatus)
                        {
                            case IHIRecordStatusType.Unverified:
                                // Invalid as the Unverified IHI number is to be ignored in our Transactions reporting the Unverified IHI number
                                responseDetail.ErrorCode = "IHI0023";
                                responseDetail.ErrorMessage = "The IHI returned from the HI Service is Unverified and hence will not be recorded for the patient. The patient may choose to verify their IHI number with Medicare.";
                                break;
                            case IHIRecordStatusType.Provisional:
                                responseDetail.ErrorCode = "IHI0022";
                                responseDetail.ErrorMessage = "The IHI returned from the HI Service is Provisional and hence will not be recorded for the patient. The patient may choose to verify their IHI number with Medicare.";
                                break;
                        }
                    }
                }
                catch (HIServiceException)
                {
                    // Don't do anything because we should have logged the error to responseDetail
                }
                catch (OfficeHIException hiEx)
                {
                    // Validation and response-check failures carry their own codes, such as
                    // IHI0003 for a missing family name or IHI0025 for an invalid IHI returned by
                    // the service.
                    responseDetail.ErrorCode = hiEx.Code;
                    responseDetail.ErrorMessage = hiEx.Message;
                }
                catch (Exception ex)
                {
                    // Anything else, including malformed XML rejected by XElement.Parse or a
                    // gender string that is not a SexType name, is logged and reported as IHI0001
                    // with the exception text.
                    ZedLog.LogError(ex, "SearchIHIClientRequest");
                    responseDetail.ErrorCode = "IHI0001";
                    responseDetail.ErrorMessage = "Error Unexpected : [" + ex.Message + "] in searchIHI";
                }

                // The reply is built before the audit writes, from whatever responseDetail holds
                // at this point.
                returnXML = PrepareResponseXML(responseDetail);

                // Set the IHI number to the one returned in the response, or before if not found
                string ihiNumberResponse = responseDetail.SearchIHIResponse != null ? DataHelper.GetIHINumber(responseDetail.SearchIHIResponse.searchIHIResult.ihiNumber) : "";
                // The audit IHI prefers the one the service returned. When that is empty it falls
                // back to the IHI sent in the request, which still carries the namespace prefix
                // added during parsing. It goes through DataHelper.GetIHINumber like the response
                // value.
                if (string.IsNullOrEmpty(ihiNumberResponse) && request != null && !string.IsNullOrEmpty(request.ihiNumber))
                    ihiNumberResponse = DataHelper.GetIHINumber(request.ihiNumber);

                // There is no transaction id when the request failed before any SOAP call, so the
                // audit row gets an empty one.
                string transId = responseDetail.TransactionId != null ? DataHelper.GetHITransactionID(responseDetail.TransactionId) : "";

                // One audit trail row per search attempt is written, with the userId, branchCode
                // and patientID that parsing managed to assign. The IRN retry path writes an extra
                // row above.
                int id = HI.AddAuditTrail(responseDetail.RequestDate, transId, ihiNumberResponse, patientID, userId, branchCode, responseDetail.HIServiceOperation, responseDetail.HIServiceVersion);
                // this is populated with the blank IHI of the original request so needs to be updated with the proper IHI after request.
                HI.AddAuditTrailResponseId(id, ihiNumberResponse);

                //If we have an error lets log it to the error table
                if (!string.IsNullOrEmpty(responseDetail.ErrorCode))
                    HI.AddAuditError(transId, responseDetail.RequestDate, responseDetail.ErrorCode, responseDetail.ErrorMessage, ihiNumberResponse, patientID, request.familyName, request.givenName, request.dateOfBirth);
            }
            finally
            {
                // The finally block logs the reply even when an audit write throws; in that case
                // the exception leaves the method and returnXML is not returned.
                ZedLog.Log(LogCategory.Detail, "Response to client: " + returnXML);

                ZedLog.Log(LogCategory.Debug, "End SearchIHIClientRequest");
            }

            return returnXML;
        }

        /// <summary>
        /// Validates elements in a fixed order and throws OfficeHIException at the first problem:
        /// DATABASE (IHI0009), USER_ID (IHI0008), BRANCH (IHI0013), PATIENT_ID (IHI0014 absent,
        /// IHI0015 not an int), FAMILY_NAME (IHI0003), GENDER (IHI0004), DATE_OF_BIRTH (IHI0006
        /// absent or empty, IHI0005 wrong format). The identifier is then chosen by priority. A
        /// valid IHI number comes first, and an invalid one gives IHI0024. Next comes a Medicare
        /// card number, then a DVA file number; with none of these the result is IHI0007.
        /// </summary>
        private SearchType PrepareRequestFromXML(string xml, out searchIHI searchIHI, out string userId, out string branchCode, out int? patientID, out string database)
        {
            // Return a default value
            SearchType searchType = SearchType.Address;

            // Initialise variables to nulls      
            searchIHI = new searchIHI();
            userId = "";
            branchCode = "";
            patientID = null;
            database = "";
           
            XElement root = XElement.Parse(xml);

            database = Utils.GetElementValueOrNull(root.Element("DATABASE"));
            if (database != null)
            {
                // The connection string is set before the remaining checks, so it is already in
                // effect for the audit writes even when a later element is missing.
                OfficeDBConnection.OfficeDBConnectionString = database;
            }
            else
            {
                throw new OfficeHIException("IHI0009", "Error: The Database is required to perform an IHI Search");
            }

            userId = Utils.GetElementValueOrNull(root.Element("USER_ID"));
            if (userId == null)
            {
                throw new OfficeHIException("IHI0008", "Error: The UserId is required to perform an IHI Search");
            }

            branchCode = Utils.GetElementValueOrNull(root.Element("BRANCH"));
            if (branchCode == null)
            {
                throw new OfficeHIException("IHI0013", "Error: The Branch is required to perform an IHI Search");
            }
            
            string strPatientID = Utils.GetElementValueOrNull(root.Element("PATIENT_ID"));
            if (strPatientID == null)
            {
                throw new OfficeHIException("IHI0014", "Error: The PatientID is required to perform an IHI Search");
            }

            int intPatientID;
            if (int.TryParse(strPatientID, out intPatientID))
            {
                patientID = intPatientID;
            }
            else
            {
                throw new OfficeHIException("IHI0015", "Error: The PatientID is invalid");
            }

            // The given name is optional; a null value goes to the service as it is.
            searchIHI.givenName = Utils.GetElementValueOrNull(root.Element("GIVEN_NAME"));
            
            searchIHI.familyName = Utils.GetElementValueOrNull(root.Element("FAMILY_NAME"));
            if (searchIHI.familyName == null)
            {
                throw new OfficeHIException("IHI0003", "Error: The Family Name is a required to perform an IHI Search");
            }

            // The client's gender value is mapped to an HI sex name before Enum.Parse; a result of
            // N is rejected as a missing gender.
            searchIHI.sex = (SexType)Enum.Parse(typeof(SexType), DataHelper.RenmeraSexTypeToHISexType(Utils.GetElementValueOrNull(root.Element("GENDER"))));
            if (searchIHI.sex == SexType.N)
            {
                throw new OfficeHIException("IHI0004", "Error: The Gender is a required to perform an IHI Search");
            }

            if ((root.Element("DATE_OF_BIRTH") != null) && (root.Element("DATE_OF_BIRTH").Value != string.Empty))
            {
                DateTime dob;
                // The date must be eight digits, year then month then day. It is parsed with the
                // current culture and marked as local time; any other layout gives IHI0005.
                if (DateTime.TryParseExact(root.Element("DATE_OF_BIRTH").Value, "yyyyMMdd", null, DateTimeStyles.AssumeLocal, out dob))
                {
                    searchIHI.dateOfBirth = dob;
                }
                else
                {
                    throw new OfficeHIException("IHI0005", "Error: The Date Of Birth is invalid and is required to perform an IHI Search");
                }
            }
            else
            {
                throw new OfficeHIException("IHI0006", "Error: The Date Of Birth is a required to perform an IHI Search");
            }

            searchIHI.ihiNumber = Utils.GetElementValueOrNull(root.Element("IHI_NUMBER"));
            // A present IHI number wins over any Medicare or DVA element. If it is not valid, the
            // request fails rather than falling back to a Medicare search.
            if (searchIHI.ihiNumber != null)
            {
                if (DataHelper.ValidIHI(searchIHI.ihiNumber))
                {
                    // If it is a valid IHI
                    searchType = SearchType.IHI;

                    // Prepend with the namespace as required by the service
                    searchIHI.ihiNumber = "http://ns.electronichealth.net.au/id/hi/ihi/1.0/" + searchIHI.ihiNumber;
                }
                else
                {                    
                    throw new OfficeHIException("IHI0024", "Error: The IHI Number is invalid");
                }
            }
            else
            {
                // Two client layouts are handled: a combined MEDICARE_NO holding the card number
                // with the IRN as its last character, or separate MEDICARE_CARD_NUMBER and
                // MEDICARE_CARD_IRN elements. A MEDICARE_NO of one character or less is not used
                // as a card number, and the separate element is read instead.
                string medicareNo = Utils.GetElementValueOrNull(root.Element("MEDICARE_NO"));

                // Scenario where Patient Entity Set has no MedicareIRN
                // Facilitates older Renmera Clients (SearchIHI XPP v1.0) that are not updated until Otava Release 2
                if (medicareNo != null && medicareNo.Length > 1)
                {
                    // Strip any whitespace from the passed in Medicare Number
                    medicareNo = medicareNo.Replace(" ", "");

                    // After spaces are removed, a 10-character value is taken as the card number
                    // alone. Any other length loses its last character, so an 11-character
                    // 21234567011 gives card 2123456701 and, further down, IRN 1.
                    if (medicareNo.Length == 10)
                    {
                        searchIHI.medicareCardNumber = medicareNo;
                    }
                    else
                    {
                        searchIHI.medicareCardNumber = medicareNo.Substring(0, medicareNo.Length - 1);
                    }
                }
                else
                {
                    // Scenario where Modified Renmera Client (SearchIHI XPP v2.0) releases with Otava Release 2
                    // The Renmera Client will keep (Medicare No & IRN) separate
                    searchIHI.medicareCardNumber = Utils.GetElementValueOrNull(root.Element("MEDICARE_CARD_NUMBER"));
                }

                // Spaces are removed again because a value from the separate MEDICARE_CARD_NUMBER
                // element has not been stripped yet.
                if (searchIHI.medicareCardNumber != null)
                {
                    //Make sure the medicareCardNumber is still of length 10 by removing any trailing spaces
                    searchIHI.medicareCardNumber = searchIHI.medicareCardNumber.Replace(" ", "");
                    searchType = SearchType.Medicare;

                    // Scenario where Patient Entity Set has no MedicareIRN
                    // Facilitates older Renmera Clients (SearchIHI XPP v1.0) that are not updated until Otava Release 2
                    if (medicareNo != null)
                    {
                        // The IRN is split off the combined value only when it had exactly 11
                        // characters after stripping; a 10-character value leaves medicareIRN null
                        // here. MEDICARE_CARD_IRN is read only when MEDICARE_NO was absent
                        // altogether.
                        if (medicareNo.Length == 11)
                        {
                            searchIHI.medicareIRN = medicareNo.Substring(medicareNo.Length - 1);
                        }
                    }
                    else
                    {
                        // Scenario where Modified Renmera Client (SearchIHI XPP v2.0) releases with Otava Release 2
                        // The Renmera Client will keep (Medicare No & IRN) separate
                        searchIHI.medicareIRN = Utils.GetElementValueOrNull(root.Element("MEDICARE_CARD_IRN"));
                    }

                    // MEDICARE_IRN is the last fallback for the IRN, whichever layout supplied the
                    // card number; no check requires an IRN in the end.
                    if (searchIHI.medicareIRN == null)
                        searchIHI.medicareIRN = Utils.GetElementValueOrNull(root.Element("MEDICARE_IRN"));                    
                    
                    // Validate medicare number and irn
                    if (!DataHelper.ValidMedicareNumber(searchIHI.medicareCardNumber))
                    {                  
                        // Only the card number goes through ValidMedicareNumber here; the IRN is
                        // sent as found.
                        throw new OfficeHIException("IHI0016", "Error: The MedicareNo provided is invalid");
                    }
                }
                else
                {
                    // Check if DVA
                    searchIHI.dvaFileNumber = Utils.GetElementValueOrNull(root.Element("DVA_FILE_NUMBER"));

                    // The DVA file number is passed on without a format check here.
                    if (searchIHI.dvaFileNumber != null)
                    {
                        searchType = SearchType.DVA;
                    }
                    else
                    {
                        throw new OfficeHIException("IHI0007", "Error: Not enough information provided to perform an IHI Search");
                    }
                }
            }

            return searchType;
        }

        /// <summary>
        /// Builds the reply by string concatenation inside one root element, always in the same
        /// element order. Names, the error message and the HI reason go through
        /// SecurityElement.Escape; other values are inserted as they are. Result elements appear
        /// only when the service returned a response, and a value whose Specified flag is false
        /// becomes an empty element. ERROR_CODE and the HI message fields are in every reply.
        /// </summary>
        private string PrepareResponseXML(SearchIHIResponseDetail responseDetail)
        {
            StringBuilder returnXML = new StringBuilder();

            string transId = responseDetail.TransactionId != null ? DataHelper.GetHITransactionID(responseDetail.TransactionId) : "";

            returnXML.Append("<XML>");
            returnXML.Append("<HI_TRANSACTION_ID>" + transId + "</HI_TRANSACTION_ID>");
            // The pattern uses 24-hour time, so 2:05:09 pm ends in 140509.
            returnXML.Append("<REQUEST_DATETIME>" + responseDetail.RequestDate.ToString("yyyyMMddHHmmss") + "</REQUEST_DATETIME>");
            returnXML.Append("<HI_SERVICE_OPERATION>" + (responseDetail.HIServiceOperation ?? "") + "</HI_SERVICE_OPERATION>");
            returnXML.Append("<HI_SERVICE_VERSION>" + (responseDetail.HIServiceVersion ?? "") + "</HI_SERVICE_VERSION>");

            if (responseDetail.SearchIHIResponse != null)
            {                
                returnXML.Append("<IHI_NUMBER>" + DataHelper.GetIHINumber(responseDetail.SearchIHIResponse.searchIHIResult.ihiNumber ?? "") + "</IHI_NUMBER>");
                returnXML.Append("<IHI_RECORD_STATUS>" + (responseDetail.SearchIHIResponse.searchIHIResult.ihiRecordStatusSpecified == false ? "" : responseDetail.SearchIHIResponse.searchIHIResult.ihiRecordStatus.ToString()) + "</IHI_RECORD_STATUS>");
                returnXML.Append("<IHI_NUMBER_STATUS>" + (responseDetail.SearchIHIResponse.searchIHIResult.ihiStatusSpecified == false ? "" : responseDetail.SearchIHIResponse.searchIHIResult.ihiStatus.ToString()) + "</IHI_NUMBER_STATUS>");
                returnXML.Append("<FAMILY_NAME>" + SecurityElement.Escape(responseDetail.SearchIHIResponse.searchIHIResult.familyName ?? "") + "</FAMILY_NAME>");
                returnXML.Append("<GIVEN_NAME>" + SecurityElement.Escape(responseDetail.SearchIHIResponse.searchIHIResult.givenName ?? "") + "</GIVEN_NAME>");
                returnXML.Append("<DATE_OF_BIRTH>" + (responseDetail.SearchIHIResponse.searchIHIResult.dateOfBirthSpecified == false ? "" : responseDetail.SearchIHIResponse.searchIHIResult.dateOfBirth.ToString("yyyyMMdd")) + "</DATE_OF_BIRTH>");
                // Gender is mapped back from the HI sex name to the client's own code, the reverse
                // of the mapping used during parsing.
                returnXML.Append("<GENDER>" + (responseDetail.SearchIHIResponse.searchIHIResult.sexSpecified == false ? "" : DataHelper.HISexTypeToRenmeraSexType(responseDetail.SearchIHIResponse.searchIHIResult.sex.ToString())) + "</GENDER>");
                
                returnXML.Append("<MEDICARE_CARD_NUMBER>" + (responseDetail.SearchIHIResponse.searchIHIResult.medicareCardNumber ?? "") + "</MEDICARE_CARD_NUMBER>");
                returnXML.Append("<MEDICARE_IRN>" + (responseDetail.SearchIHIResponse.searchIHIResult.medicareIRN ?? "") + "</MEDICARE_IRN>");

                returnXML.Append("<DVA_FILE_NUMBER>" + (responseDetail.SearchIHIResponse.searchIHIResult.dvaFileNumber ?? "") + "</DVA_FILE_NUMBER>");
            }

            returnXML.Append("<ERROR_CODE>" + (responseDetail.ErrorCode ?? "") + "</ERROR_CODE>");
            returnXML.Append("<ERROR_MESSAGE>" + SecurityElement.Escape(responseDetail.ErrorMessage ?? "") + "</ERROR_MESSAGE>");
            returnXML.Append("<CODE>" + (responseDetail.HICode ?? "") + "</CODE>");
            returnXML.Append("<HIGHEST_SEVERITY>" + (responseDetail.HIHighestSeverity ?? "") + "</HIGHEST_SEVERITY>");
            returnXML.Append("<REASON>" + SecurityElement.Escape(responseDetail.HIReason ?? "") + "</REASON>");
            returnXML.Append("<SEVERITY>" + (responseDetail.HISeverity ?? "") + "</SEVERITY>");
            returnXML.Append("</XML>");

            return returnXML.ToString();
        }

        /// <summary>
        /// Sends one consumer search and writes results into the caller's detail object, so
        /// anything set before a throw stays visible to the caller. A clean result returns
        /// normally. A service message, an argument error or a fault with detail ends in
        /// HIServiceException with the error fields set. An invalid returned IHI throws
        /// OfficeHIException IHI0025. Anything else is logged and rethrown unchanged.
        /// </summary>
        private void SearchIHIRequest(string userID, searchIHI request, ref SearchIHIResponseDetail searchIHIResponseDetail)
        {
            // Setup the Product details
            // Set the product details for this app  
            nehta.mcaR3.ConsumerSearchIHI.ProductType productDetails = new nehta.mcaR3.ConsumerSearchIHI.ProductType();
            // These product details go to the client constructor and identify the software making
            // the request.
            productDetails.platform = "Windows";
            productDetails.productName = "RenmeraHIService";
            productDetails.productVersion = "V25";
            productDetails.vendor = new nehta.mcaR3.ConsumerSearchIHI.QualifiedId();
            productDetails.vendor.id = "VENDOR_ID_PLACEHOLDER";
            productDetails.vendor.qualifier = "http://ns.electronichealth.net.au/id/hi/vendorid/1.0";

            // The client user id is the caller's userID, qualified by a fixed URI.
            QualifiedId clientName = new QualifiedId();
            clientName.qualifier = "http://www.renmera.com.au/id/hiclientname/userid/1.0";
            clientName.id = userID;

            // Retrieve the certificate that was impored
            string certSerialNumber = "";
            string serviceAddress = "";            
            // The certificate serial number and service endpoint come from stored configuration
            // through the two ref arguments. If the address is left empty, new Uri throws
            // UriFormatException outside the try below, and the caller reports it as IHI0001.
            Renmera.Office.Data.Configuration.GetHIServiceDetails(ref certSerialNumber, ref serviceAddress);

            string errorMessage;
            // The certificate is looked up by trimmed serial in the local machine TrustedPeople
            // store, and the same certificate is passed for both certificate arguments of the
            // client.
            X509Certificate2 certFromStore = X509CertificateUtils.GetCertificateFromLocalStore(StoreName.TrustedPeople, System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, certSerialNumber.Trim(), true, out errorMessage);

            // Wire in the certs and servicePoint (HTTPS) details
            X509Certificate2 clientCert = certFromStore;          

            // The client is disposed however the block exits; null is passed for the argument
            // between the user id and the certificates.
            using (ConsumerSearchIHIClient searchClient = new ConsumerSearchIHIClient(new Uri(serviceAddress), productDetails, clientName, null, certFromStore, clientCert))
            {
                try
                {
                    // Call the HI service
                    ZedLog.Log(LogCategory.Detail, "Pre client.IHISearch");

                    #region Requests

                    try
                    {
                        // Dispatch follows the same priority as parsing: IHI number, then Medicare
                        // card number, then DVA file number. If none is set, no search is sent and
                        // SearchIHIResponse stays null.
                        if (!request.ihiNumber.IsNullOrEmptyWhitespace())
                            searchIHIResponseDetail.SearchIHIResponse = searchClient.BasicSearch(request);
                        else if (!request.medicareCardNumber.IsNullOrEmptyWhitespace())
                            searchIHIResponseDetail.SearchIHIResponse = searchClient.BasicMedicareSearch(request);
                        else if (!request.dvaFileNumber.IsNullOrEmptyWhitespace())
                            searchIHIResponseDetail.SearchIHIResponse = searchClient.BasicDvaSearch(request);

                        // The SOAP message id becomes the HI transaction id used in the reply and
                        // the audit rows.
                        searchIHIResponseDetail.TransactionId = searchClient.SoapMessages.SoapRequestMessageId;
                        searchIHIResponseDetail.HIServiceOperation = "ConsumerSearchIHI";
                        searchIHIResponseDetail.HIServiceVersion = "3.0";  
                      
                        ZedLog.Log(LogCategory.Detail, "Post client.IHISearch");                  
                        ZedLog.Log(LogCategory.Detail, "Last Soap Request: " + searchClient.SoapMessages.SoapRequest);
                        ZedLog.Log(LogCategory.Detail, "Last Soap Response: " + searchClient.SoapMessages.SoapResponse);

                        // The request date switches to the created timestamp of the SOAP request,
                        // so reply and audit times follow the message actually sent.
                        searchIHIResponseDetail.RequestDate = searchClient.LastSoapRequestTimestamp.created;

                        // A returned IHI must pass the same check as an input IHI. A failing one
                        // throws IHI0025 after the transaction id and request date are already
                        // recorded, so its audit row has both.
                        if ((searchIHIResponseDetail.SearchIHIResponse != null) && (searchIHIResponseDetail.SearchIHIResponse.searchIHIResult != null))
                        {
                            //Check that our response is valid.
                            if ((!String.IsNullOrEmpty(searchIHIResponseDetail.SearchIHIResponse.searchIHIResult.ihiNumber)) && (!DataHelper.ValidIHI(DataHelper.GetIHINumber(searchIHIResponseDetail.SearchIHIResponse.searchIHIResult.ihiNumber))))
                                throw new OfficeHIException("IHI0025", "Error: The IHI Number returned from the HI Service is invalid");

                            // Only the first service message is copied into the HI fields, with
                            // the highest severity taken from the whole list. The reason doubles
                            // as the client error message, with a fixed hint appended. Because
                            // HICode is then non-empty, the check after the region turns any
                            // service message into HIServiceException.
                            if ((searchIHIResponseDetail.SearchIHIResponse.searchIHIResult.serviceMessages != null) &&
                                (searchIHIResponseDetail.SearchIHIResponse.searchIHIResult.serviceMessages.serviceMessage.Length > 0))
                            {
                                searchIHIResponseDetail.HIHighestSeverity = searchIHIResponseDetail.SearchIHIResponse.searchIHIResult.serviceMessages.highestSeverity.ToString();
                                searchIHIResponseDetail.HISeverity = searchIHIResponseDetail.SearchIHIResponse.searchIHIResult.serviceMessages.serviceMessage[0].severity.ToString();
                                searchIHIResponseDetail.HICode = searchIHIResponseDetail.SearchIHIResponse.searchIHIResult.serviceMessages.serviceMessage[0].code;
                                searchIHIResponseDetail.HIReason = searchIHIResponseDetail.SearchIHIResponse.searchIHIResult.serviceMessages.serviceMessage[0].reason;
                                searchIHIResponseDetail.ErrorCode = searchIHIResponseDetail.HICode;
                                searchIHIResponseDetail.ErrorMessage = searchIHIResponseDetail.HIReason;
                                searchIHIResponseDetail.ErrorMessage += "\r\nPlease correct the spelling of the patients Given and Family name, \r\nthe current Medicare or Department of Verterans' Affairs (DVA) Number,\r\nthe Gender, the Date of Birth and the patients Address.";
                            }
                        }
                    }
                    catch (ArgumentException argExcep)
                    {
                        // This is a request error
                        // This will arise when the format of the data sent is not to the specifications required (ie file number not 7chars on dva)

                        ZedLog.Log(LogCategory.Exceptions, "FaultException response in SearchIHI");
                        ZedLog.Log(LogCategory.Detail, "Last Soap Request: " + searchClient.SoapMessages.SoapRequest);
                        ZedLog.Log(LogCategory.Detail, "Last Soap Response: " + searchClient.SoapMessages.SoapResponse);

                        // ErrorCode and ErrorMessage carry this outcome to the client: the
                        // library's validation code and the exception text. The HIServiceException
                        // thrown next is absorbed by the caller.
                        searchIHIResponseDetail.ErrorCode = HIServiceConstants.IHISearchIHIValidationErrorCode;
                        searchIHIResponseDetail.ErrorMessage = argExcep.Message;

                        throw new HIServiceException(searchIHIResponseDetail.HIHighestSeverity,
                                                     searchIHIResponseDetail.HICode,
                                                     searchIHIResponseDetail.HISeverity,
                                                     searchIHIResponseDetail.HIReason);
                    }
                    catch (System.ServiceModel.FaultException fex)
                    {
                        // This is a service error Soap exception error

                        ZedLog.Log(LogCategory.Exceptions, "FaultException response in SearchIHI");
                        ZedLog.Log(LogCategory.Detail, "Last Soap Request: " + searchClient.SoapMessages.SoapRequest);
                        ZedLog.Log(LogCategory.Detail, "Last Soap Response: " + searchClient.SoapMessages.SoapResponse);

                        // The fault detail is deserialized as a service message list, and its
                        // first message fills the HI fields as in a normal result, but without the
                        // appended hint. An empty list leaves code, severity and reason empty.
                        var messageFault = fex.CreateMessageFault();
                        if (messageFault.HasDetail)
                        {
                            var status = messageFault.GetDetail<XmlElement>();
                            nehta.mcaR3.ConsumerSearchIHI.ServiceMessagesType faultDetails = HIUtils.Deserialize<nehta.mcaR3.ConsumerSearchIHI.ServiceMessagesType>(status);
                            searchIHIResponseDetail.HIHighestSeverity = faultDetails.highestSeverity.ToString();
                            searchIHIResponseDetail.HISeverity = faultDetails.serviceMessage.Length > 0 ? faultDetails.serviceMessage[0].severity.ToString() : "";
                            searchIHIResponseDetail.HICode = faultDetails.serviceMessage.Length > 0 ? faultDetails.serviceMessage[0].code : "";
                            searchIHIResponseDetail.HIReason = faultDetails.serviceMessage.Length > 0 ? faultDetails.serviceMessage[0].reason : "";
                            searchIHIResponseDetail.ErrorCode = searchIHIResponseDetail.HICode;
                            searchIHIResponseDetail.ErrorMessage = searchIHIResponseDetail.HIReason;

                            throw new HIServiceException(searchIHIResponseDetail.HIHighestSeverity,
                                                         searchIHIResponseDetail.HICode,
                                                         searchIHIResponseDetail.HISeverity,
                                                         searchIHIResponseDetail.HIReason);
                        }
                        // A fault without detail is reported as an unexpected error.
                        throw;
                    }
                    
                    #endregion

                    // HICode starts as an empty string in each new detail, so this fires only when
                    // a service message set it. It sits outside the region's handlers, so the
                    // exception goes straight to the rethrow below.
                    if (searchIHIResponseDetail.HICode != string.Empty)
                    {
                        throw new HIServiceException(searchIHIResponseDetail.HIHighestSeverity, searchIHIResponseDetail.HICode, searchIHIResponseDetail.HISeverity, searchIHIResponseDetail.HIReason);
                    }
                }
                catch (OfficeHIException)
                {                
                    // OfficeHIException and HIServiceException pass up untouched, so the caller
                    // can handle them separately; only other exceptions are logged here first.
                    throw;
                }
                catch (HIServiceException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // This includes a fault without detail rethrown from the region; the caller
                    // turns these into IHI0001.
                    ZedLog.LogError(ex, "SearchIHI");                
                    throw;
                }
            }
        }

        /// <summary>
        /// Search kind picked during parsing; the caller tests it only for Medicare, to decide on
        /// the IRN retry.
        /// </summary>
        private enum SearchType
        {
            IHI,
            Medicare,
            DVA,
            Address
        }

        /// <summary>
        /// Collects everything one search attempt produces, for both the reply and the audit rows.
        /// HI and error fields start as empty strings, which the HICode check in SearchIHIRequest
        /// relies on. TransactionId and SearchIHIResponse stay null until a search call returns.
        /// </summary>
        private class SearchIHIResponseDetail
        {
            public string TransactionId;
            public DateTime RequestDate = DateTime.Now;
            public string HIServiceOperation = "";
            public string HIServiceVersion = "";

            public searchIHIResponse SearchIHIResponse = null;

            public string ErrorCode = "";
            public string ErrorMessage = "";

            public string HICode = "";
            public string HIHighestSeverity = "";
            public string HIReason = "";
            public string HISeverity = "";
        }
    }
}

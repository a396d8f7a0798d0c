/*
 * Turns an XML search request into an HPIO identifier or demographic search, sends it through a
 * certificate-authenticated SOAP client, records audit entries and returns the outcome as an XML
 * string. SearchHPIOClientRequest is the entry point. It calls PrepareRequestFromXML to build the
 * request, SearchHPIORequest to run the call and fill a shared SearchHPIOResponseDetail, and
 * PrepareResponseXML to serialise that detail. Failures travel as exceptions and are turned into
 * error fields at the entry point, so a response document is returned in every case.
 * PopulateResponseDetail, createAuditForResponse and GetAddressLine1 are helpers for fault
 * details, auditing and address formatting.
 */
using System;
using System.Linq;
using System.Web;
using Renmera.Common;
using System.Xml;
using System.Xml.Linq;
using Renmera.Office.Data;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;
using Renmera.Exceptions;
using nehta.mcaR32.ProviderSearchHIProviderDirectoryForOrganisation;
using Nehta.VendorLibrary.HI;

namespace PelraLin
{
    public class SearchHPIO
    {

        /// <summary>
        /// Carries the parsed request between PrepareRequestFromXML and SearchHPIORequest. The
        /// three string fields must be non-null once parsing succeeds, because parsing throws when
        /// any of them is missing.
        /// </summary>
        private class SearchHPIORequestDetail
        {
            /// <summary>
            /// Chooses the client call: IdentifierSearch or DemographicSearch. Any other value
            /// sends no request.
            /// </summary>
            public SearchType searchType;
            /// <summary>
            /// Created up front so the parser can set the HPIO, name, address and organisation
            /// fields on it directly.
            /// </summary>
            public searchHIProviderDirectoryForOrganisation searchHPIORequest = new searchHIProviderDirectoryForOrganisation();
            public string database = "";
            public string userId = "";
            public string branchCode = "";
        }

        /// <summary>
        /// Collects everything the reply XML reports. It is filled step by step by the search and
        /// the error handlers, so it holds partial results when an exception stops the flow.
        /// </summary>
        private class SearchHPIOResponseDetail
        {
            /// <summary>
            /// Stays null until a SOAP call has been made. PrepareResponseXML turns null into an
            /// empty string before formatting it.
            /// </summary>
            public string TransactionId;
            /// <summary>
            /// Stays null when nothing was found or the call failed. The reply then holds an empty
            /// ORGANISATION_LIST.
            /// </summary>
            public OrganisationProviderDirectoryEntryType[] OrganisationList;

            /// <summary>
            /// Set when the object is created, so REQUEST_DATETIME has a value even when parsing
            /// fails before any call. After a successful call it is replaced with the client's
            /// request timestamp.
            /// </summary>
            public DateTime RequestDate = DateTime.Now;
            public string HIServiceOperation = "";
            public string HIServiceVersion = "";

            /// <summary>
            /// Holds either a local code (HPIO0001 to HPIO0007) or a copy of HICode taken from a
            /// service message or fault.
            /// </summary>
            public string ErrorCode = "";
            public string ErrorMessage = "";

            /// <summary>
            /// Filled from service messages or fault details. A non-empty HICode after a call makes
            /// SearchHPIORequest throw HIServiceException.
            /// </summary>
            public string HICode = "";
            public string HIHighestSeverity = "";
            public string HIReason = "";
            public string HISeverity = "";

        }


        /// <summary>
        /// Always returns a reply XML string. Validation errors, service errors and unexpected
        /// exceptions all end up in the ERROR_CODE and ERROR_MESSAGE elements rather than reaching
        /// the caller.
        /// </summary>
        public string SearchHPIOClientRequest(string requestXML)
        {
            SearchHPIOResponseDetail responseDetail = new SearchHPIOResponseDetail();

            ZedLog.Log(LogCategory.INFO, "Begin SearchHPIO");
            ZedLog.Log(LogCategory.DEBUG, "XML received from client (requestXML): " + requestXML);
            try
            {
                // Parsing throws OfficeHIException for missing or invalid fields; those codes are
                // copied into the response below. A missing or non-numeric SEARCHTYPE fails inside
                // int.Parse instead and is reported as HPIO0001.
                SearchHPIORequestDetail requestDetail = PrepareRequestFromXML(requestXML);
                OfficeDBConnection.OfficeDBConnectionString = requestDetail.database;
                ZedLog.Log(LogCategory.DEBUG, "XML Parsed Successfully");
                // The response object is filled in place. When this call throws, whatever it set
                // before throwing, such as HI codes and the transaction id, is still serialised.
                SearchHPIORequest(requestDetail, ref responseDetail);
            }
            catch (HIServiceException)
            {
                // Ignore Error
            }
            catch (OfficeHIException officeHIException)
            {
                // Validation failures keep their own code, for example HPIO0003 when USER_ID is
                // absent.
                responseDetail.ErrorCode = officeHIException.Code;
                responseDetail.ErrorMessage = officeHIException.Message;
            }
            catch (Exception ex)
            {
                ZedLog.LogError(ex, "SearchHPIOClientRequest");
                // Reached for anything not handled above, including detail-less SOAP faults, which
                // SearchHPIORequest rethrows unchanged.
                responseDetail.ErrorCode = "HPIO0001"; // Unexpected Error during HPIO Search
                responseDetail.ErrorMessage = "Error Unexpected : [" + ex.Message + "] in searchHPIO";
            }
            finally
            {
                ZedLog.Log(LogCategory.INFO, "End SearchHPIO");
            }

            // Runs after every catch path. Swallowed HIServiceException cases still return their
            // HI code, severity and reason, because those fields were set before the throw.
            return PrepareResponseXML(responseDetail);

        }


        /// <summary>
        /// Reads the child elements of the root and validates them in order: database, user id,
        /// branch, then search criteria. The first missing required field raises its own
        /// OfficeHIException code, so later fields are not checked.
        /// </summary>
        private SearchHPIORequestDetail PrepareRequestFromXML(string xml)
        {
            SearchHPIORequestDetail requestDetail = new SearchHPIORequestDetail();
            requestDetail.database = "";

            // get message from xml
            XElement xmlRoot = XElement.Parse(xml);
            // SEARCHTYPE must be an integer that is converted to SearchType. A missing element
            // makes int.Parse fail, and that failure is not mapped to a specific HPIO code.
            requestDetail.searchType = Utils.NumToEnum<SearchType>(int.Parse(Utils.GetElementValueOrNull(xmlRoot.Element("SEARCHTYPE"))));
            requestDetail.database = Utils.GetElementValueOrNull(xmlRoot.Element("DATABASE"));
            // Only null counts as missing. An empty DATABASE element passes this check.
            if (requestDetail.database != null)
            {
                OfficeDBConnection.OfficeDBConnectionString = requestDetail.database;
            }
            else
            {
                throw new OfficeHIException("HPIO0002", "Error: The Database is required to perform an HPIO Search");
            }
            // USER_ID later becomes the requesting-user id on the SOAP header, and BRANCH is
            // stored in the audit trail.
            requestDetail.userId = Utils.GetElementValueOrNull(xmlRoot.Element("USER_ID"));
            if (requestDetail.userId == null)
            {
                throw new OfficeHIException("HPIO0003", "Error: The UserId is required to perform an HPIO Search");
            }
            requestDetail.branchCode = Utils.GetElementValueOrNull(xmlRoot.Element("BRANCH"));
            if (requestDetail.branchCode == null)
            {
                throw new OfficeHIException("HPIO0004", "Error: The Branch is required to perform an HPIO Search");
            }
            // A non-empty HPIO is sent as a qualified identifier: the fixed namespace prefix is
            // put in front of the raw number.
            if (!string.IsNullOrEmpty(Utils.GetElementValueOrNull(xmlRoot.Element("HPIO"))))
            {
                requestDetail.searchHPIORequest.hpioNumber = @"http://ns.electronichealth.net.au/id/hi/hpio/1.0/" + Utils.GetElementValueOrNull(xmlRoot.Element("HPIO"));
            }
            // When an HPIO is present, only the link search type is read. Organisation, ABN/ACN,
            // service and address criteria are ignored for that request.
            if (!string.IsNullOrEmpty(requestDetail.searchHPIORequest.hpioNumber))
            {
                // Optional. Null leaves the link search type unset on the request.
                requestDetail.searchHPIORequest.linkSearchType = Utils.GetElementValueOrNull(xmlRoot.Element("HPIO_LINK_SEARCH_TYPE"));
                if (requestDetail.searchHPIORequest.linkSearchType != null)
                {
                    // The comparison is exact and case-sensitive, so "direct" is rejected with
                    // HPIO0007.
                    if (requestDetail.searchHPIORequest.linkSearchType != "Direct" &&
                        requestDetail.searchHPIORequest.linkSearchType != "Children" &&
                        requestDetail.searchHPIORequest.linkSearchType != "Parents" &&
                        requestDetail.searchHPIORequest.linkSearchType != "All")
                    {
                        throw new OfficeHIException("HPIO0007", "The HPIO Link search type contains an invalid search type, must be Direct, Children, Parents or All");
                    }
                }
            }
            else
            {
                // Demographic criteria. Each value may be null, and the SOAP request simply leaves
                // null fields unset.
                requestDetail.searchHPIORequest.name = Utils.GetElementValueOrNull(xmlRoot.Element("ORGANISATION"));
                // organisationDetails is created only when ABN or ACN is supplied. A lone ABN
                // still sends the ACN field as null.
                if (Utils.GetElementValueOrNull(xmlRoot.Element("ABN")) != null ||
                    Utils.GetElementValueOrNull(xmlRoot.Element("ACN")) != null)
                {
                    requestDetail.searchHPIORequest.organisationDetails = new OrganisationDetails();
                    requestDetail.searchHPIORequest.organisationDetails.australianBusinessNumber = Utils.GetElementValueOrNull(xmlRoot.Element("ABN"));
                    requestDetail.searchHPIORequest.organisationDetails.australianCompanyNumber = Utils.GetElementValueOrNull(xmlRoot.Element("ACN"));
                }
                requestDetail.searchHPIORequest.organisationType = Utils.GetElementValueOrNull(xmlRoot.Element("ORGANISATION_TYPE_CODE"));
                requestDetail.searchHPIORequest.serviceType = Utils.GetElementValueOrNull(xmlRoot.Element("ORGANISATION_SERVICE"));
                requestDetail.searchHPIORequest.unitType = Utils.GetElementValueOrNull(xmlRoot.Element("ORGANISATION_SERVICE_UNIT"));
                // The address criteria object is created only when at least one of STATE, POSTCODE
                // or SUBURB is present. The state is set only when STATE itself is present.
                if (Utils.GetElementValueOrNull(xmlRoot.Element("STATE")) != null ||
                    Utils.GetElementValueOrNull(xmlRoot.Element("POSTCODE")) != null ||
                    Utils.GetElementValueOrNull(xmlRoot.Element("SUBURB")) != null)
                {
                    requestDetail.searchHPIORequest.australianAddressCriteria = new AustralianAddressCriteriaType();
                    requestDetail.searchHPIORequest.australianAddressCriteria.suburb = Utils.GetElementValueOrNull(xmlRoot.Element("SUBURB"));
                    // Enum.Parse is case-sensitive here. A value that names no StateType member
                    // throws and is reported as HPIO0005 instead of the generic HPIO0001.
                    try
                    {
                        if (Utils.GetElementValueOrNull(xmlRoot.Element("STATE")) != null)
                        {
                            requestDetail.searchHPIORequest.australianAddressCriteria.state = (StateType)Enum.Parse(typeof(StateType), Utils.GetElementValueOrNull(xmlRoot.Element("STATE")));
                        }
                    }
                    catch
                    {
                        throw new OfficeHIException("HPIO0005", "Invalid State specified for the address");
                    }
                    requestDetail.searchHPIORequest.australianAddressCriteria.postcode = Utils.GetElementValueOrNull(xmlRoot.Element("POSTCODE"));
                }
            }
            return requestDetail;
        }


        /// <summary>
        /// Builds one address line for the reply. An unstructured address line wins whenever it is
        /// non-empty. Otherwise number, name, street type and suffix are joined with single spaces,
        /// skipping empty or unspecified parts. For example, number "12" and name "High" with no
        /// type or suffix give "12 High".
        /// </summary>
        private string GetAddressLine1(AustralianAddressType address)
        {
            string addressLine1 = "";
            // Each part except the suffix adds a trailing space, which the Trim below removes.
            // With only a suffix set, the line is just the suffix's enum name.
            if (string.IsNullOrEmpty(address.unstructuredAddressLine))
            {
                if (!String.IsNullOrEmpty(address.streetNumber))
                {
                    addressLine1 = addressLine1 + address.streetNumber + " ";
                }
                if (!String.IsNullOrEmpty(address.streetName))
                {
                    addressLine1 = addressLine1 + address.streetName + " ";
                }
                if (address.streetTypeSpecified)
                {
                    addressLine1 = addressLine1 + address.streetType.ToString() + " ";
                }
                if (address.streetSuffixSpecified)
                {
                    addressLine1 = addressLine1 + address.streetSuffix.ToString();
                }
                addressLine1 = addressLine1.Trim();
            }
            else
            {
                // Returned unchanged, without the trim applied to the built form.
                addressLine1 = address.unstructuredAddressLine;
            }
            return addressLine1;
        }

        /// <summary>
        /// Serialises the response detail into an XML root element. The status elements always come
        /// first, even when empty, followed by ORGANISATION_LIST, which is present but empty when
        /// no organisations came back.
        /// </summary>
        private string PrepareResponseXML(SearchHPIOResponseDetail responseDetail)
        {
            XElement xmlRoot = new XElement("XML");
            // GetHITransactionID is always given a string, never null.
            string hiTransactionId = responseDetail.TransactionId ?? "";
            // The timestamp uses a 24-hour, fourteen-digit format with no separators.
            xmlRoot.Add(new XElement("REQUEST_DATETIME", responseDetail.RequestDate.ToString("yyyyMMddHHmmss")),
                        new XElement("HI_TRANSACTION_ID", DataHelper.GetHITransactionID(hiTransactionId)),
                        new XElement("HI_SERVICE_OPERATION", responseDetail.HIServiceOperation),
                        new XElement("HI_SERVICE_VERSION", responseDetail.HIServiceVersion),
                        new XElement("ERROR_CODE", responseDetail.ErrorCode),
                        new XElement("ERROR_MESSAGE", responseDetail.ErrorMessage),
                        new XElement("CODE", responseDetail.HICode),
                        new XElement("HIGHEST_SEVERITY", responseDetail.HIHighestSeverity),
                        new XElement("REASON", responseDetail.HIReason),
                        new XElement("SEVERITY", responseDetail.HISeverity)
                        );

            XElement organisationList = new XElement("ORGANISATION_LIST");
            xmlRoot.Add(organisationList);

            // Null when the call failed or returned no entries, which leaves ORGANISATION_LIST
            // empty.
            if (responseDetail.OrganisationList != null)
            {
                foreach (OrganisationProviderDirectoryEntryType organisation in responseDetail.OrganisationList)
                {
                    // HPIO, NAME and COMMENTS always appear. Missing HPIO and comments become
                    // empty text, and the HPIO goes through DataHelper.GetHPIONumber.
                    XElement organisationXML = new XElement("ORGANISATION",
                                        new XElement("HPIO", DataHelper.GetHPIONumber(organisation.hpioNumber ?? "")),
                                        new XElement("NAME", organisation.organisationName.name ?? ""),
                                        new XElement("COMMENTS", organisation.additionalComments ?? ""));
                                        
                    // PRIORITY is written only when the service flagged the priority as specified,
                    // so a default 0 is never reported.
                    if(organisation.priorityNumberSpecified)
                    {
                        organisationXML.Add(new XElement("PRIORITY", organisation.priorityNumber.ToString()));
                    }

                    // The endpoint list element exists only when there is at least one endpoint.
                    // Each endpoint gets an ENDPOINT_LOCATION_SERVICE element, which may be empty
                    // when its address is "".
                    if (organisation.endpointLocatorService != null && organisation.endpointLocatorService.Length > 0)
                    {
                        XElement endpointLocationServiceList = new XElement("ENDPOINT_LOCATION_SERVICE_LIST");
                        organisationXML.Add(endpointLocationServiceList);

                        foreach (EndpointLocatorService endpointlocatorService in organisation.endpointLocatorService)
                        {
                            XElement endpointLocationService = new XElement("ENDPOINT_LOCATION_SERVICE");
                            endpointLocationServiceList.Add(endpointLocationService);
                            if (!endpointlocatorService.serviceAddress.Equals(""))
                                endpointLocationService.Add(new XElement("ENDPOINT_LOCATION_URI", endpointlocatorService.serviceAddress));
                        }
                    }
                    // ABN and ACN appear together, or not at all when the entry has no
                    // organisation details.
                    if (organisation.organisationDetails != null)
                    {
                        organisationXML.Add(new XElement("ABN", organisation.organisationDetails.australianBusinessNumber ?? ""),
                                            new XElement("ACN", organisation.organisationDetails.australianCompanyNumber ?? ""));
                    }

                    // Address elements are written only for Australian addresses. The state is
                    // written as its enum name.
                    if (organisation.address != null && organisation.address.australianAddress != null)
                    {
                        organisationXML.Add(new XElement("ADDRESS_LINE_1", GetAddressLine1(organisation.address.australianAddress)),
                                            new XElement("SUBURB", organisation.address.australianAddress.suburb ?? ""),
                                            new XElement("STATE", organisation.address.australianAddress.state.ToString()),
                                            new XElement("POSTCODE", organisation.address.australianAddress.postcode ?? "")
                                            );
                    }

                    // SERVICE_LIST is added to the organisation before the contact loop, so it
                    // always appears, and it comes before any EMAIL, FAX, PHONE, MOBILE or URL
                    // elements in document order.
                    XElement serviceList = new XElement("SERVICE_LIST");
                    organisationXML.Add(serviceList);

                    // Contact details become direct children of ORGANISATION, not of SERVICE_LIST.
                    // Repeated media give repeated elements, and media other than the five listed
                    // are dropped.
                    if (organisation.electronicCommunication != null && organisation.electronicCommunication.Length > 0)
                    {
                        foreach (ElectronicCommunication ec in organisation.electronicCommunication)
                        {
                            if (ec.medium == MediumType.email)
                            {
                                organisationXML.Add(new XElement("EMAIL", ec.details ?? ""));
                            }
                            else if (ec.medium == MediumType.fax)
                            {
                                organisationXML.Add(new XElement("FAX", ec.details ?? ""));

                            }
                            else if (ec.medium == MediumType.phone)
                            {
                                organisationXML.Add(new XElement("PHONE", ec.details ?? ""));

                            }
                            else if (ec.medium == MediumType.mobile)
                            {
                                organisationXML.Add(new XElement("MOBILE", ec.details ?? ""));

                            }
                            else if (ec.medium == MediumType.URL)
                            {
                                organisationXML.Add(new XElement("URL", ec.details ?? ""));

                            }

                        }
                    }

                    // Each service becomes a SERVICE element inside the SERVICE_LIST added
                    // earlier, with null fields written as empty text.
                    if (organisation.organisationService != null && organisation.organisationService.Length > 0)
                    {
                        foreach (OrganisationService os in organisation.organisationService)
                        {
                            XElement service = new XElement("SERVICE",
                                                            new XElement("ORGANISATION_TYPE_CODE", os.organisationType ?? ""),
                                                            new XElement("ORGANISATION_SERVICE", os.organisationServiceType ?? ""),
                                                            new XElement("ORGANISATION_SERVICE_UNIT", os.organisationServiceUnit ?? ""),
                                                            new XElement("COMMENTS", os.organisationServiceComments ?? ""));
                            serviceList.Add(service);
                        }
                    }
                    // The linked-provider and linked-organisation list elements are always
                    // written, even when empty, so readers can rely on them being there.
                    XElement linkProviderList = new XElement("LINKED_PROVIDER_LIST");
                    organisationXML.Add(linkProviderList);

                    if (organisation.linkedProviders != null && organisation.linkedProviders.Length > 0)
                    {
                        foreach (LinkedProviderType linkedProvider in organisation.linkedProviders)
                        {
                            XElement provider = new XElement("PROVIDER");
                            // HPII numbers pass through DataHelper.GetHPIINumber, matching how
                            // HPIO numbers are handled above.
                            provider.Add(new XElement("HPII", DataHelper.GetHPIINumber(linkedProvider.hpiiNumber)),
                                         new XElement("GIVEN_NAME", linkedProvider.givenName),
                                         new XElement("FAMILY_NAME", linkedProvider.familyName)
                                         );
                            linkProviderList.Add(provider);
                        }
                    }

                    XElement linkedOrgList = new XElement("LINKED_ORGANISATION_LIST");
                    organisationXML.Add(linkedOrgList);

                    if (organisation.linkedOrganisations != null && organisation.linkedOrganisations.Length > 0)
                    {
                        foreach (LinkedOrganisationType linkedOrg in organisation.linkedOrganisations)
                        {
                            XElement org = new XElement("ORGANISATION");
                            org.Add(new XElement("HPIO", DataHelper.GetHPIONumber(linkedOrg.hpioNumber)),
                                    new XElement("NAME", linkedOrg.name));

                            // Linked organisations reuse the same address layout as top-level
                            // entries, including GetAddressLine1.
                            if (linkedOrg.address != null && linkedOrg.address.australianAddress != null)
                            {
                                org.Add(new XElement("ADDRESS_LINE_1", GetAddressLine1(linkedOrg.address.australianAddress)),
                                        new XElement("SUBURB", linkedOrg.address.australianAddress.suburb ?? ""),
                                        new XElement("STATE", linkedOrg.address.australianAddress.state.ToString()),
                                        new XElement("POSTCODE", linkedOrg.address.australianAddress.postcode ?? ""));
                            }
                            linkedOrgList.Add(org);
                        }
                    }

                    // Appended only once fully built. ORGANISATION_LIST was already attached to
                    // the root, so it fills in place.
                    organisationList.Add(organisationXML);
                }
            }

            return xmlRoot.ToString();
        }

        /// <summary>
        /// Runs one search and fills responseDetail. It throws HIServiceException for service
        /// faults or error messages, rethrows other failures after logging them, and writes audit
        /// records through HI whether or not the call succeeds.
        /// </summary>
        private void SearchHPIORequest(SearchHPIORequestDetail requestDetail, ref SearchHPIOResponseDetail responseDetail)
        {
            // Set before any work so audit calls made after an early failure still have a request
            // time.
            responseDetail.RequestDate = DateTime.Now;
            // Identifies the calling product and vendor to the service, using fixed values.
            ProductType productType = new ProductType();
            productType.platform = "Windows";
            productType.productName = "RenmeraHIService";
            productType.productVersion = "V25";
            productType.vendor = new QualifiedId();
            productType.vendor.id = "VENDOR_ID";
            productType.vendor.qualifier = "http://ns.electronichealth.net.au/id/hi/vendorid/1.0";

            // The id comes from USER_ID, which PrepareRequestFromXML has already guaranteed is
            // non-null.
            QualifiedId requestingUser = new QualifiedId();
            requestingUser.qualifier = "http://www.renmera.example/id/hiclientname/userid/1.0";
            requestingUser.id = requestDetail.userId;

            string certThumbprint = "";
            string hiServiceURL = "";
            // Both values are filled through the ref parameters. The thumbprint is trimmed below
            // because stray spaces would stop a thumbprint lookup from matching.
            Renmera.Office.Data.Configuration.GetHIServiceDetails(ref certThumbprint, ref hiServiceURL);

            // Load certificate from the Local Machine -> Trusted People Store using Thumbprint
            string errorMessage;
            X509Certificate2 clientCertificate = X509CertificateUtils.GetCertificateFromLocalStore(
                                                                        System.Security.Cryptography.X509Certificates.StoreName.TrustedPeople, 
                                                                        System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, 
                                                                        certThumbprint.Trim(), true, out errorMessage);
            // The client certificate is also passed as the certificate for chain validation.
            X509Certificate2 certificateToCheckForChainValidation = clientCertificate;
            // The client is disposed when the using block ends, after all audit writes and
            // exception handling inside it.
            using (ProviderSearchHIProviderDirectoryForOrganisationClient client = new ProviderSearchHIProviderDirectoryForOrganisationClient(new Uri(hiServiceURL), productType, requestingUser, null, clientCertificate, certificateToCheckForChainValidation))
            {
                try
                {
                    ZedLog.Log(LogCategory.DEBUG, "Pre client.HPIOSearch");
                    try
                    {
                        // Declared outside the inner try so the finally block can audit whatever
                        // arrived, including null after a fault.
                        searchHIProviderDirectoryForOrganisationResponse response = null;
                        try
                        {
                            // A searchType outside these two values leaves response null. The call
                            // then finishes with an audit entry, an empty list and no error.
                            if (requestDetail.searchType == SearchType.IdentifierSearch)
                            {
                                response = client.IdentifierSearch(requestDetail.searchHPIORequest);
                            }
                            else if (requestDetail.searchType == SearchType.DemographicSearch)
                            {
                                response = client.DemographicSearch(requestDetail.searchHPIORequest);
                            }

                            // These run only after a call that did not fault, so a faulted request
                            // keeps the initial RequestDate and a null transaction id.
                            responseDetail.TransactionId = client.SoapMessages.SoapRequestMessageId;
                            responseDetail.HIServiceOperation = "ProviderSearchHIProviderDirectoryForOrganisation";
                            responseDetail.HIServiceVersion = "3.2.0";
                            responseDetail.RequestDate = client.LastSoapRequestTimestamp.created;
                        }
                        catch (System.ServiceModel.FaultException ex)
                        {
                            // Faults with a detail element are turned into HI fields and an
                            // HIServiceException. The error is audited first, so the record exists
                            // before the stack unwinds.
                            ZedLog.Log(LogCategory.ERROR, "FaultException response in SearchHPIO");
                            ZedLog.Log(LogCategory.DEBUG, "Last Soap Request: " + client.SoapMessages.SoapRequest);
                            ZedLog.Log(LogCategory.DEBUG, "Last Soap Response: " + client.SoapMessages.SoapResponse);
                            System.ServiceModel.Channels.MessageFault messageFault = ex.CreateMessageFault();
                            if (messageFault.HasDetail == true)
                            {
                                XmlElement element = messageFault.GetDetail<System.Xml.XmlElement>();
                                PopulateResponseDetail(element, responseDetail);

                                // The transaction id is normalised here, and the finally block
                                // applies GetHITransactionID to it again.
                                responseDetail.TransactionId = DataHelper.GetHITransactionID(responseDetail.TransactionId);
                                HI.AddAuditError(DataHelper.GetHITransactionID(responseDetail.TransactionId), responseDetail.RequestDate, responseDetail.ErrorCode, responseDetail.ErrorMessage, DataHelper.GetHPIONumber(requestDetail.searchHPIORequest.hpioNumber));
                                throw new HIServiceException(responseDetail.HIHighestSeverity, responseDetail.HICode, responseDetail.HISeverity, responseDetail.HIReason);
                            }
                            // A fault without detail is reported as an unexpected error.
                            throw;
                        }
                        finally
                        {
                            // Runs on success and on every fault path. The audit trail is written
                            // even when the call failed, with the first returned entry's HPIO or
                            // an empty one.
                            ZedLog.Log(LogCategory.DEBUG, "Post client.HPIOSearch");
                            ZedLog.Log(LogCategory.DEBUG, "Last Soap Request: " + client.SoapMessages.SoapRequest);
                            ZedLog.Log(LogCategory.DEBUG, "Last Soap Response: " + client.SoapMessages.SoapResponse);

                            string resultHPIONumber = "";
                            if (response != null && response.searchHIProviderDirectoryForOrganisationResult != null && response.searchHIProviderDirectoryForOrganisationResult.organisationProviderDirectoryEntries!=null && response.searchHIProviderDirectoryForOrganisationResult.organisationProviderDirectoryEntries.Length > 0)
                            {
                                resultHPIONumber = response.searchHIProviderDirectoryForOrganisationResult.organisationProviderDirectoryEntries[0].hpioNumber;
                            }
                            // The stored id is normalised before it is passed to HI.AddAuditTrail
                            // and later written into the reply.
                            responseDetail.TransactionId = DataHelper.GetHITransactionID(responseDetail.TransactionId);
                            int auditId = HI.AddAuditTrail(responseDetail.RequestDate, responseDetail.TransactionId, DataHelper.GetHPIONumber(resultHPIONumber), null, requestDetail.userId, requestDetail.branchCode, "ProviderSearchHIProviderDirectoryForOrganisation", "3.2.0");
                            // The audit id returned by HI.AddAuditTrail ties each returned HPIO
                            // and HPII to this request.
                            createAuditForResponse(auditId, response);
                        }

                        // Results are copied only after the finally block has audited them. A null
                        // entry array leaves OrganisationList null.
                        if (response != null && response.searchHIProviderDirectoryForOrganisationResult != null)
                        {
                            if (response.searchHIProviderDirectoryForOrganisationResult.organisationProviderDirectoryEntries != null)
                            {
                                responseDetail.OrganisationList = response.searchHIProviderDirectoryForOrganisationResult.organisationProviderDirectoryEntries;
                            }
                            
                            // Only the first service message is kept, together with the overall
                            // highest severity. Its code and reason also become the reported
                            // error.
                            if (response.searchHIProviderDirectoryForOrganisationResult.serviceMessages != null && response.searchHIProviderDirectoryForOrganisationResult.serviceMessages.serviceMessage.Length > 0)
                            {
                                responseDetail.HIHighestSeverity = response.searchHIProviderDirectoryForOrganisationResult.serviceMessages.highestSeverity.ToString();
                                responseDetail.HISeverity = response.searchHIProviderDirectoryForOrganisationResult.serviceMessages.serviceMessage[0].severity.ToString();
                                responseDetail.HICode = response.searchHIProviderDirectoryForOrganisationResult.serviceMessages.serviceMessage[0].code;
                                responseDetail.HIReason = response.searchHIProviderDirectoryForOrganisationResult.serviceMessages.serviceMessage[0].reason;
                                responseDetail.ErrorCode = responseDetail.HICode;
                                responseDetail.ErrorMessage = responseDetail.HIReason;
                            }
                        }
                    }
                    catch (System.ServiceModel.FaultException ex)
                    {
                        // Reached by faults the inner handler rethrows, such as a fault without
                        // detail. HasDetail is false for those, so they fall through to the throw
                        // and end up as HPIO0001 at the entry point.
                        ZedLog.Log(LogCategory.ERROR, "FaultException response in SearchHPIO");
                        ZedLog.Log(LogCategory.DEBUG, "Last Soap Request: " + client.SoapMessages.SoapRequest);
                        ZedLog.Log(LogCategory.DEBUG, "Last Soap Response: " + client.SoapMessages.SoapResponse);
                        System.ServiceModel.Channels.MessageFault messageFault = ex.CreateMessageFault();
                        if (messageFault.HasDetail == true)
                        {
                            XmlElement element = messageFault.GetDetail<System.Xml.XmlElement>();
                            PopulateResponseDetail(element, responseDetail);

                            // Unlike the inner handler, this path does not normalise TransactionId
                            // first. It only wraps it for the audit call.
                            HI.AddAuditError(DataHelper.GetHITransactionID(responseDetail.TransactionId), responseDetail.RequestDate, responseDetail.ErrorCode, responseDetail.ErrorMessage, DataHelper.GetHPIONumber(requestDetail.searchHPIORequest.hpioNumber));
                            throw new HIServiceException(responseDetail.HIHighestSeverity, responseDetail.HICode, responseDetail.HISeverity, responseDetail.HIReason);
                        }
                        // A fault without detail is reported as an unexpected error.
                        throw;
                    }

                    // Service messages count as a failure even when entries came back. The
                    // organisations are already in responseDetail, so the reply contains both the
                    // list and the error.
                    if (!string.Equals(responseDetail.HICode, String.Empty))
                    {
                        HI.AddAuditError(DataHelper.GetHITransactionID(responseDetail.TransactionId), responseDetail.RequestDate, responseDetail.ErrorCode, responseDetail.ErrorMessage, DataHelper.GetHPIONumber(requestDetail.searchHPIORequest.hpioNumber));
                        throw new HIServiceException(responseDetail.HIHighestSeverity, responseDetail.HICode, responseDetail.HISeverity, responseDetail.HIReason);
                    }
                }
                catch (OfficeHIException)
                {
                    // Both typed exceptions are rethrown unchanged so that only unexpected
                    // exceptions are logged here.
                    throw;
                }
                catch (HIServiceException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    ZedLog.LogError(ex, "SearchHPIO");
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads a fault detail element. For each child named serviceMessageField, it looks inside
        /// that child's first child for codeField, reasonField and severityField and copies their
        /// text. With several service messages, the last one wins. HIHighestSeverity is not set
        /// here.
        /// </summary>
        static void PopulateResponseDetail(XmlElement errorElement, SearchHPIOResponseDetail responseDetail)
        {
            foreach (XmlElement xmlElement in errorElement.ChildNodes)
            {
                if (xmlElement.Name == "serviceMessageField")
                {
                    // Assumes the service message wraps its fields in one inner element. Its
                    // children are matched by exact name.
                    XmlNodeList childSubNodes = xmlElement.FirstChild.ChildNodes;
                    foreach (XmlElement childSubNode in childSubNodes)
                    {
                        if (childSubNode.Name == "codeField")
                        {
                            responseDetail.HICode = childSubNode.InnerText;
                        }
                        if (childSubNode.Name == "reasonField")
                        {
                            responseDetail.HIReason = childSubNode.InnerText;
                        }
                        if (childSubNode.Name == "severityField")
                        {
                            responseDetail.HISeverity = childSubNode.InnerText;
                        }
                    }
                }
                // Runs for every child element, not only service messages. ErrorCode and
                // ErrorMessage therefore mirror whatever HI values have been read so far.
                responseDetail.ErrorCode = responseDetail.HICode;
                responseDetail.ErrorMessage = responseDetail.HIReason;
            }
        }

        /// <summary>
        /// Records each identifier in the response against one audit id: every entry's HPIO, then
        /// its linked organisations' HPIOs and its linked providers' HPIIs. For example, two
        /// entries, where the first has three linked organisations and one linked provider, lead to
        /// 2 + 3 + 1 = 6 calls.
        /// </summary>
        void createAuditForResponse(int auditId, searchHIProviderDirectoryForOrganisationResponse searchHPIOResponse)
        {
            // A null response, a null result or no entries means no calls are made, which happens
            // after faults and unknown search types.
            if (searchHPIOResponse != null && searchHPIOResponse.searchHIProviderDirectoryForOrganisationResult != null &&
                searchHPIOResponse.searchHIProviderDirectoryForOrganisationResult.organisationProviderDirectoryEntries != null &&
                searchHPIOResponse.searchHIProviderDirectoryForOrganisationResult.organisationProviderDirectoryEntries.Length > 0)
            {
                foreach (OrganisationProviderDirectoryEntryType entry in searchHPIOResponse.searchHIProviderDirectoryForOrganisationResult.organisationProviderDirectoryEntries)
                {

                    // The entry's own HPIO is recorded before its linked identifiers, so records
                    // follow response order.
                    HI.AddAuditTrailResponseId(auditId, DataHelper.GetHPIONumber(entry.hpioNumber));
                    if (entry.linkedOrganisations != null && entry.linkedOrganisations.Length>0)
                    {
                        foreach (LinkedOrganisationType org in entry.linkedOrganisations)
                        {
                            HI.AddAuditTrailResponseId(auditId, DataHelper.GetHPIONumber(org.hpioNumber));
                        }
                    }

                    // Providers are recorded by HPII through DataHelper.GetHPIINumber, not
                    // GetHPIONumber.
                    if (entry.linkedProviders != null && entry.linkedProviders.Length > 0)
                    {
                        foreach (LinkedProviderType provider in entry.linkedProviders)
                        {
                            HI.AddAuditTrailResponseId(auditId, DataHelper.GetHPIINumber(provider.hpiiNumber));
                        }
                    }

                }
            }
        }
    }
}

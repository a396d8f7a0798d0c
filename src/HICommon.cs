/*
 * Turns an HPII search request in XML into a provider search request object, either the directory
 * search type (mcaR32) or the out-of-directory type (mcaR50). It records the HPII and HPIO numbers
 * a search returns in an audit trail, and flattens a directory search response back into XML. Both
 * request builders check DATABASE, USER_ID and BRANCH in that order and throw OfficeHIException
 * with a code when one is missing. They also write DATABASE into the static
 * OfficeDBConnection.OfficeDBConnectionString as a side effect. Identifiers pass through bare on
 * the XML side: the request side adds the HI namespace prefix and the response and audit side
 * removes it with DataHelper.
 */
using System;
using System.Xml.Linq;
using Renmera.Common;
using Renmera.Exceptions;
using Renmera.Office.Data;

namespace PelraLin
{
    public static class HICommon
    {
        /// <summary>
        /// Builds a directory (mcaR32) search from the request XML. If HPII is given, only the
        /// identifier is searched; otherwise the name, sex, provider type and address criteria are
        /// copied. Fields not set here keep their defaults on the new request object.
        /// </summary>
        public static SearchHPIIRequestDetail PrepareRequestFromXML(string xml)
        {
            SearchHPIIRequestDetail requestDetail = new SearchHPIIRequestDetail();
            requestDetail.searchHPIIRequest = new nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.searchHIProviderDirectoryForIndividual();
            requestDetail.database = "";

            // XElement.Parse throws on malformed XML before any of the required-field checks below
            // run, so the caller sees a parse error rather than an OfficeHIException.
            XElement x = XElement.Parse(xml);

            // SEARCHTYPE must hold an integer: int.Parse fails on a missing or non-numeric value
            // before the DATABASE check, and the number is then mapped onto SearchType by
            // NumToEnum.
            requestDetail.searchType = Utils.NumToEnum<SearchType>(int.Parse(Utils.GetElementValueOrNull(x.Element("SEARCHTYPE"))));

            requestDetail.database = Utils.GetElementValueOrNull(x.Element("DATABASE"));

            if (requestDetail.database != null)
            {
                // This assignment changes process-wide static state, and it happens before USER_ID
                // and BRANCH are checked, so a request that then fails with HPII0003 or HPII0004
                // has still switched the connection string.
                OfficeDBConnection.OfficeDBConnectionString = requestDetail.database;
            }
            else
            {
                throw new OfficeHIException("HPII0002", "Error: The Database is required to perform an HPII Search");
            }
            requestDetail.userId = Utils.GetElementValueOrNull(x.Element("USER_ID"));
            if (requestDetail.userId == null)
            {
                throw new OfficeHIException("HPII0003", "Error: The UserId is required to perform an HPII Search");
            }
            requestDetail.branchCode = Utils.GetElementValueOrNull(x.Element("BRANCH"));
            if (requestDetail.branchCode == null)
            {
                throw new OfficeHIException("HPII0004", "Error: The Branch is required to perform an HPII Search");
            }

            // A bare HPII from the XML gets the HPII namespace prefix put in front, so an input of
            // "123" is sent as the prefix followed by "123"; an empty element is treated as absent
            // and leaves hpiiNumber unset.
            if (!string.IsNullOrEmpty(Utils.GetElementValueOrNull(x.Element("HPII"))))
            {
                requestDetail.searchHPIIRequest.hpiiNumber = "http://ns.electronichealth.net.au/id/hi/hpii/1.0/" + Utils.GetElementValueOrNull(x.Element("HPII"));
            }

            // Because this tests the value set just above, an HPII search ignores every
            // demographic element in the XML, even when the caller supplied them.
            if (string.IsNullOrEmpty(requestDetail.searchHPIIRequest.hpiiNumber))
            {
                requestDetail.searchHPIIRequest.givenName = Utils.GetElementValueOrNull(x.Element("GIVEN_NAME"));
                requestDetail.searchHPIIRequest.familyName = Utils.GetElementValueOrNull(x.Element("FAMILY_NAME"));

                // A whitespace-only GENDER passes this test but is trimmed to length zero below
                // and then skipped, leaving sexSpecified false rather than raising an error.
                if (!string.IsNullOrEmpty(Utils.GetElementValueOrNull(x.Element("GENDER"))))
                {
                    string gender = Utils.GetElementValueOrNull(x.Element("GENDER")).Trim();
                    if (gender.Length > 0)
                    {
                        try
                        {
                            // The trimmed input goes through RenmeraSexTypeToHISexType first (M
                            // and F kept, N becomes I, anything else becomes N), and only that
                            // mapped text is parsed as a SexType name; any failure in the parse or
                            // cast becomes HPII0007.
                            requestDetail.searchHPIIRequest.sex = (nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.SexType)
                            Enum.Parse(typeof(nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.SexType), DataHelper.RenmeraSexTypeToHISexType(gender));
                            // With XmlSerializer, a value-type field that has a companion
                            // *Specified flag is written only when the flag is true, so without
                            // this the sex would not be sent.
                            requestDetail.searchHPIIRequest.sexSpecified = true;
                        }
                        catch
                        {
                            requestDetail.searchHPIIRequest.sexSpecified = false;
                            throw new OfficeHIException("HPII0007", "Error: An invalid GENDER of " + gender + " was passed. Expected MFN");
                        }
                    }
                }

                requestDetail.searchHPIIRequest.providerSpecialisation = Utils.GetElementValueOrNull(x.Element("PROVIDER_SPECIALISATION"));
                requestDetail.searchHPIIRequest.providerSpecialty = Utils.GetElementValueOrNull(x.Element("PROVIDER_SPECIALITY"));
                requestDetail.searchHPIIRequest.providerTypeCode = Utils.GetElementValueOrNull(x.Element("PROVIDER_TYPE_CODE"));

                // If any address value has been specified, build the aust address
                if ((Utils.GetElementValueOrNull(x.Element("STATE")) != null)
                    || (Utils.GetElementValueOrNull(x.Element("POSTCODE")) != null)
                    || (Utils.GetElementValueOrNull(x.Element("SUBURB")) != null))
                {
                    // The address criteria object is created when any one of STATE, POSTCODE or
                    // SUBURB is present; the ones that are absent stay null on it.
                    requestDetail.searchHPIIRequest.australianAddressCriteria = new nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.AustralianAddressCriteriaType();
                    requestDetail.searchHPIIRequest.australianAddressCriteria.suburb = Utils.GetElementValueOrNull(x.Element("SUBURB"));
                    try
                    {
                        // Enum.Parse here is case-sensitive and also accepts a numeric string, so
                        // the STATE text must match a StateType member name exactly or be a
                        // number; anything it rejects is reported as HPIO0005.
                        if (Utils.GetElementValueOrNull(x.Element("STATE")) != null)
                        {
                            requestDetail.searchHPIIRequest.australianAddressCriteria.state = (nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.StateType)Enum.Parse(
                            typeof(nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.StateType), Utils.GetElementValueOrNull(x.Element("STATE")));
                        }
                    }
                    catch
                    {
                        throw new OfficeHIException("HPIO0005", "Invalid State specified for the address");
                    }
                    requestDetail.searchHPIIRequest.australianAddressCriteria.postcode = Utils.GetElementValueOrNull(x.Element("POSTCODE"));
                }
            }
            return requestDetail;
        }

        /// <summary>
        /// Function to take the first address line that is comprised of a street number, street name, street type, and street suffix and turn it into the Renmera version which is address line 1.
        /// If the unstructured address type has been used then it will just be passed directly to address line 1.
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        static string GetAddressLine1(nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.AustralianAddressType address)
        {
            // Without an unstructured line, the parts are joined in the order number, name, type,
            // suffix, each followed by one space and each included only when present, then
            // trimmed. For example, number "12" and name "High" with no type or suffix give "12
            // High " and then "12 High".
            string retVal = "";
            // A non-empty unstructured line takes precedence, and all structured street fields are
            // then ignored.
            if (string.IsNullOrEmpty(address.unstructuredAddressLine))
            {
                if (!string.IsNullOrEmpty(address.streetNumber))
                {
                    retVal += address.streetNumber + " ";
                }
                if (!string.IsNullOrEmpty(address.streetName))
                {
                    retVal += address.streetName + " ";
                }
                if (address.streetTypeSpecified)
                {
                    // streetType and streetSuffix are enum values, so their member names are what
                    // end up in the text, and only when the matching *Specified flag is set.
                    retVal += address.streetType + " ";
                }
                if (address.streetSuffixSpecified)
                {
                    retVal += address.streetSuffix;
                }

                retVal = retVal.Trim();
            }
            else
            {
                retVal = address.unstructuredAddressLine;
            }

            return retVal;
        }

        /// <summary>
        /// Create a record in the audit log
        /// </summary>
        public static void CreateAuditForResponse(int auditId, nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.searchHIProviderDirectoryForIndividualResponse searchHPIIResponse)
        {
            // Nothing is audited when the response, its result or its entry array is null, or when
            // the array is empty.
            if ((searchHPIIResponse == null)
                || (searchHPIIResponse.searchHIProviderDirectoryForIndividualResult == null)
                || (searchHPIIResponse.searchHIProviderDirectoryForIndividualResult.individualProviderDirectoryEntries == null)
                || (searchHPIIResponse.searchHIProviderDirectoryForIndividualResult.individualProviderDirectoryEntries.Length == 0))
            {
                return;
            }

            // Link responses
            foreach (nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.IndividualProviderDirectoryEntryType individualEntries in searchHPIIResponse.searchHIProviderDirectoryForIndividualResult.individualProviderDirectoryEntries)
            {
                // GetHPIINumber removes the namespace prefix; a number without the prefix is
                // logged by it and comes back as "", and that empty id is still passed to
                // AddAuditTrailResponseId.
                HI.AddAuditTrailResponseId(auditId, DataHelper.GetHPIINumber(individualEntries.hpiiNumber));
                if (individualEntries.linkedOrganisations != null && individualEntries.linkedOrganisations.Length > 0)
                {
                    foreach (nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.LinkedOrganisationType linkedOrg in individualEntries.linkedOrganisations)
                    {
                        // Each entry's linked organisations are recorded under the same auditId,
                        // after that entry's own HPII, with their HPIO numbers stripped in the
                        // same way.
                        HI.AddAuditTrailResponseId(auditId, DataHelper.GetHPIONumber(linkedOrg.hpioNumber));
                    }
                }
            }
        }

        /// <summary>
        /// Create a record in the audit log
        /// </summary>
        public static void CreateAuditForOutOfDirectoryResponse(int auditId, nehta.mcaR50.ProviderSearchForProviderIndividual.searchForProviderIndividualResponse searchHPIIResponse)
        {
            // The out-of-directory search returns one result rather than a list, so at most one id
            // is recorded, and only when the result has a status and a non-empty hpiiNumber.
            if ((searchHPIIResponse == null)
            || (searchHPIIResponse.searchForProviderIndividualResult == null)
            || (searchHPIIResponse.searchForProviderIndividualResult.status == null)
            || string.IsNullOrEmpty(searchHPIIResponse.searchForProviderIndividualResult.hpiiNumber))
            {
                return;
            }
            HI.AddAuditTrailResponseId(auditId, DataHelper.GetHPIINumber(searchHPIIResponse.searchForProviderIndividualResult.hpiiNumber));
        }

        public static string PrepareResponseXML(SearchHPIIResponseDetail responseDetail)
        {
            XElement responseXml = new XElement("XML");

            string ResolvedHPII = "";

            if (!string.IsNullOrEmpty(responseDetail.ResolvedHPII))
            {
                // Keeps the text after the last '/', so a prefixed "…/hpii/1.0/123" becomes "123";
                // with no slash, LastIndexOf gives -1, the start index is 0 and the whole value is
                // kept.
                ResolvedHPII = responseDetail.ResolvedHPII.Substring(responseDetail.ResolvedHPII.LastIndexOf("/") + 1);
            }

            // The date is written as fourteen digits, year to second. A null TransactionId gives
            // an empty element. Any other value goes through GetHITransactionID, which returns the
            // first GUID-shaped run in upper case, or a freshly generated GUID when the text is
            // blank or holds no such run.
            responseXml.Add(new XElement("REQUEST_DATETIME", responseDetail.RequestDate.ToString("yyyyMMddHHmmss")),
                            new XElement("HI_TRANSACTION_ID", responseDetail.TransactionId == null? "" : DataHelper.GetHITransactionID(responseDetail.TransactionId)),
                            new XElement("HI_SERVICE_OPERATION", responseDetail.HIServiceOperation),
                            new XElement("HI_SERVICE_VERSION", responseDetail.HIServiceVersion),
                            new XElement("ERROR_CODE", responseDetail.ErrorCode),
                            new XElement("ERROR_MESSAGE", responseDetail.ErrorMessage),
                            new XElement("CODE", responseDetail.HICode),
                            new XElement("HIGHEST_SEVERITY", responseDetail.HIHighestSeverity),
                            new XElement("REASON", responseDetail.HIReason),
                            new XElement("SEVERITY", responseDetail.HISeverity),
                            new XElement("RESOLVEDHPII", ResolvedHPII),
                            new XElement("HISTATUS", responseDetail.HIStatus)
                        );

            // PROVIDER_LIST is always written, even when IndividualList is null, so readers get an
            // empty list rather than a missing element.
            XElement providerList = new XElement("PROVIDER_LIST");
            responseXml.Add(providerList);
            if (responseDetail.IndividualList != null)
            {
                foreach (nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.IndividualProviderDirectoryEntryType individual in responseDetail.IndividualList)
                {
                    XElement provider = new XElement("PROVIDER",
                                            new XElement("HPII", DataHelper.GetHPIINumber(individual.hpiiNumber ?? "")),
                                            new XElement("GENDER", individual.personalDetails != null ? DataHelper.HISexTypeToRenmeraSexType(individual.personalDetails.sex.ToString()) : ""),
                                            new XElement("GIVEN_NAME", individual.individualName.givenName != null && individual.individualName.givenName.Length > 0 ? individual.individualName.givenName[0] : ""),
                                            new XElement("FAMILY_NAME", individual.individualName.familyName ?? ""),
                                            new XElement("TITLE", individual.individualName.nameTitle != null && individual.individualName.nameTitle.Length > 0 ? individual.individualName.nameTitle[0].ToString() : ""),
                                            new XElement("COMMENTS", individual.additionalComments ?? "")
                                            );

                    // PRIORITY is written for every provider, before the optional address
                    // elements.
                    provider.Add(new XElement("PRIORITY", individual.priorityNumber.ToString()));

                    if (individual.address != null &&
                        individual.address.australianAddress != null)
                    {
                        // Address elements are added only when an Australian address is present,
                        // and STATE is the enum member name.
                        provider.Add(new XElement("ADDRESS_LINE_1", GetAddressLine1(individual.address.australianAddress)),
                                new XElement("SUBURB", individual.address.australianAddress.suburb ?? ""),
                                new XElement("STATE", individual.address.australianAddress.state.ToString()),
                                new XElement("POSTCODE", individual.address.australianAddress.postcode ?? "")
                                );
                    }

                    // Provider types
                    XElement providerTypeList = new XElement("PROVIDER_TYPE_LIST");
                    // The type list element is always present; it gets one PROVIDER_TYPE per
                    // entry, and a null field inside an entry becomes an empty element.
                    provider.Add(providerTypeList);
                    if (individual.providerType != null && individual.providerType.Length > 0)
                    {
                        foreach (nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.ProviderType providerType in individual.providerType)
                        {
                            XElement providerTypeElement = new XElement("PROVIDER_TYPE");
                            providerTypeElement.Add(new XElement("PROVIDER_SPECIALISATION", providerType.providerSpecialisation ?? ""),
                                    new XElement("PROVIDER_SPECIALITY", providerType.providerSpecialty ?? ""),
                                    new XElement("PROVIDER_TYPE_CODE", providerType.providerTypeCode ?? "")
                                );

                            providerTypeList.Add(providerTypeElement);
                        }
                    }

                    // Community elements
                    if (individual.electronicCommunication != null && individual.electronicCommunication.Length > 0)
                    {
                        foreach (nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.ElectronicCommunication electronicCommunication in individual.electronicCommunication)
                        {
                            // Contact details go directly under PROVIDER with no wrapper, so two
                            // phone entries produce two PHONE elements; media not matched here are
                            // dropped.
                            switch (electronicCommunication.medium)
                            {
                                case nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.MediumType.emailAddress:
                                    provider.Add(new XElement("EMAIL", electronicCommunication.details ?? ""));
                                    break;

                                case nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.MediumType.fax:
                                    provider.Add(new XElement("FAX", electronicCommunication.details ?? ""));
                                    break;

                                case nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.MediumType.phone:
                                    provider.Add(new XElement("PHONE", electronicCommunication.details ?? ""));
                                    break;

                                case nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.MediumType.mobile:
                                    provider.Add(new XElement("MOBILE", electronicCommunication.details ?? ""));
                                    break;

                                case nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.MediumType.webAddress:
                                    provider.Add(new XElement("URL", electronicCommunication.details ?? ""));
                                    break;
                            }
                        }
                    }

                    // Linked Organisations
                    XElement linkedOrgList = new XElement("LINKED_ORGANISATION_LIST");
                    // The linked-organisation list is always present, and each HPIO is stripped of
                    // its namespace prefix by GetHPIONumber.
                    provider.Add(linkedOrgList);
                    if (individual.linkedOrganisations != null && individual.linkedOrganisations.Length > 0)
                    {
                        foreach (nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.LinkedOrganisationType linkedOrg in individual.linkedOrganisations)
                        {
                            XElement org = new XElement("ORGANISATION");
                            // XElement ignores null content, so a null organisation name gives an
                            // empty NAME element rather than an exception.
                            org.Add(new XElement("HPIO", DataHelper.GetHPIONumber(linkedOrg.hpioNumber)),
                                    new XElement("NAME", linkedOrg.name));
                            if (linkedOrg.address != null &&
                                linkedOrg.address.australianAddress != null)
                            {
                                org.Add(new XElement("ADDRESS_LINE_1", GetAddressLine1(linkedOrg.address.australianAddress)),
                                        new XElement("SUBURB", linkedOrg.address.australianAddress.suburb ?? ""),
                                        new XElement("STATE", linkedOrg.address.australianAddress.state.ToString()),
                                        new XElement("POSTCODE", linkedOrg.address.australianAddress.postcode ?? "")
                                );
                            }

                            linkedOrgList.Add(org);
                        }
                    }

                    providerList.Add(provider);
                }
            }

            // XElement.ToString writes indented XML and no XML declaration.
            return responseXml.ToString();
        }

        /// <summary>
        /// Out-of-directory (mcaR50) version of PrepareRequestFromXML with the same required fields
        /// and error codes. Unlike it, the name, sex and address criteria are applied even when an
        /// HPII is given.
        /// </summary>
        public static SearchHPIIRequestDetail PrepareRequestFromXMLOutOfDirectory(string xml)
        {
            SearchHPIIRequestDetail requestDetail = new SearchHPIIRequestDetail();
            requestDetail.searchHPIIOutOfDirectoryRequest = new nehta.mcaR50.ProviderSearchForProviderIndividual.searchForProviderIndividual();
            requestDetail.database = "";

            XElement x = XElement.Parse(xml);

            requestDetail.searchType = Utils.NumToEnum<SearchType>(int.Parse(Utils.GetElementValueOrNull(x.Element("SEARCHTYPE"))));

            requestDetail.database = Utils.GetElementValueOrNull(x.Element("DATABASE"));

            if (requestDetail.database != null)
            {
                OfficeDBConnection.OfficeDBConnectionString = requestDetail.database;
            }
            else
            {
                throw new OfficeHIException("HPII0002", "Error: The Database is required to perform an HPII Search");
            }
            requestDetail.userId = Utils.GetElementValueOrNull(x.Element("USER_ID"));
            if (requestDetail.userId == null)
            {
                throw new OfficeHIException("HPII0003", "Error: The UserId is required to perform an HPII Search");
            }
            requestDetail.branchCode = Utils.GetElementValueOrNull(x.Element("BRANCH"));
            if (requestDetail.branchCode == null)
            {
                throw new OfficeHIException("HPII0004", "Error: The Branch is required to perform an HPII Search");
            }

            if (!string.IsNullOrEmpty(Utils.GetElementValueOrNull(x.Element("HPII"))))
            {
                requestDetail.searchHPIIOutOfDirectoryRequest.hpiiNumber = "http://ns.electronichealth.net.au/id/hi/hpii/1.0/" + Utils.GetElementValueOrNull(x.Element("HPII"));
            }

            // The mcaR50 request takes the given name as an array, so a single GIVEN_NAME becomes
            // a one-element array, and an absent one stays null.
            requestDetail.searchHPIIOutOfDirectoryRequest.givenName = Utils.GetElementValueOrNull(x.Element("GIVEN_NAME")) == null ? null : new[] { Utils.GetElementValueOrNull(x.Element("GIVEN_NAME")) };
            requestDetail.searchHPIIOutOfDirectoryRequest.familyName = Utils.GetElementValueOrNull(x.Element("FAMILY_NAME"));

            if (!string.IsNullOrEmpty(Utils.GetElementValueOrNull(x.Element("GENDER"))))
            {
                string gender = Utils.GetElementValueOrNull(x.Element("GENDER")).Trim();
                if (gender.Length > 0)
                {
                    try
                    {
                        // The mapped sex text is parsed against the mcaR32 SexType and then cast
                        // to the mcaR50 SexType, so the accepted names are those of the mcaR32
                        // type; a failure in either step is reported as HPII0007.
                        requestDetail.searchHPIIOutOfDirectoryRequest.sex = (nehta.mcaR50.ProviderSearchForProviderIndividual.SexType)
                            Enum.Parse(typeof(nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.SexType), DataHelper.RenmeraSexTypeToHISexType(gender));
                        requestDetail.searchHPIIOutOfDirectoryRequest.sexSpecified = true;
                    }
                    catch
                    {
                        requestDetail.searchHPIIOutOfDirectoryRequest.sexSpecified = false;
                        throw new OfficeHIException("HPII0007", "Error: An invalid GENDER of " + gender + " was passed. Expected MFN");
                    }
                }
            }

            // If any address value has been specified, build the aust address
            if ((Utils.GetElementValueOrNull(x.Element("STATE")) != null)
                || (Utils.GetElementValueOrNull(x.Element("POSTCODE")) != null)
                || (Utils.GetElementValueOrNull(x.Element("SUBURB")) != null))
            {
                requestDetail.searchHPIIOutOfDirectoryRequest.searchAustralianAddress = new nehta.mcaR50.ProviderSearchForProviderIndividual.SearchAustralianAddressType();
                requestDetail.searchHPIIOutOfDirectoryRequest.searchAustralianAddress.suburb = Utils.GetElementValueOrNull(x.Element("SUBURB"));
                try
                {
                    if (Utils.GetElementValueOrNull(x.Element("STATE")) != null)
                    {
                        // As with sex, STATE is parsed against the mcaR32 StateType and cast to
                        // the mcaR50 type inside the try, so an unknown name or a failed cast
                        // becomes HPIO0005.
                        requestDetail.searchHPIIOutOfDirectoryRequest.searchAustralianAddress.state = (nehta.mcaR50.ProviderSearchForProviderIndividual.StateType)Enum.Parse(
                        typeof(nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual.StateType), Utils.GetElementValueOrNull(x.Element("STATE")));
                        // In this request type the state flag sits on the request itself rather
                        // than on the address object, and it is set only after STATE parses.
                        requestDetail.searchHPIIOutOfDirectoryRequest.stateSpecified = true;
                    }
                }
                catch
                {
                    requestDetail.searchHPIIOutOfDirectoryRequest.stateSpecified = false;
                    throw new OfficeHIException("HPIO0005", "Invalid State specified for the address");
                }
                requestDetail.searchHPIIOutOfDirectoryRequest.searchAustralianAddress.postcode = Utils.GetElementValueOrNull(x.Element("POSTCODE"));
            }

            return requestDetail;
        }
    }
}

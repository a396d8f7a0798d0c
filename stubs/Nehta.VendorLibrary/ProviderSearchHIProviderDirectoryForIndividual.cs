// Stands in for the HI Service client library and the HI Service (neither can be had here);
// written from its callers in src/.
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.Xml.Serialization;
using Nehta.VendorLibrary;
using nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual;
using Organisation = nehta.mcaR32.ProviderSearchHIProviderDirectoryForOrganisation;

namespace nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual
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

    public enum StateType { ACT, NSW, NT, QLD, SA, TAS, VIC, WA }

    public enum StreetType { AVE, CRES, CT, DR, HWY, LANE, PDE, PL, RD, ST }

    public enum StreetSuffixType { N, S, E, W }

    public enum MediumType { emailAddress, fax, phone, mobile, webAddress }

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

    public class AustralianAddressCriteriaType
    {
        public string suburb;
        public StateType state;
        public string postcode;
    }

    /// <summary>
    /// A directory search by HPII (IdentifierSearch) or by name, sex, provider type and
    /// address (DemographicSearch; state is always part of the address criteria).
    /// </summary>
    public class searchHIProviderDirectoryForIndividual
    {
        public string hpiiNumber;
        public string familyName;
        public string givenName;
        public SexType sex;
        [XmlIgnore]
        public bool sexSpecified;
        public string providerTypeCode;
        public string providerSpecialty;
        public string providerSpecialisation;
        public AustralianAddressCriteriaType australianAddressCriteria;
    }

    public class AustralianAddressType
    {
        public string unstructuredAddressLine;
        public string streetNumber;
        public string streetName;
        public StreetType streetType;
        [XmlIgnore]
        public bool streetTypeSpecified;
        public StreetSuffixType streetSuffix;
        [XmlIgnore]
        public bool streetSuffixSpecified;
        public string suburb;
        public StateType state;
        public string postcode;
    }

    public class AddressType
    {
        public AustralianAddressType australianAddress;
    }

    public class IndividualNameType
    {
        [XmlElement("nameTitle")]
        public string[] nameTitle;
        [XmlElement("givenName")]
        public string[] givenName;
        public string familyName;
    }

    public class PersonalDetailsType
    {
        public SexType sex;
    }

    public class ProviderType
    {
        public string providerTypeCode;
        public string providerSpecialty;
        public string providerSpecialisation;
    }

    public class ElectronicCommunication
    {
        public MediumType medium;
        public string details;
    }

    public class LinkedOrganisationType
    {
        public string hpioNumber;
        public string name;
        public AddressType address;
    }

    public class IndividualProviderDirectoryEntryType
    {
        public string hpiiNumber;
        public IndividualNameType individualName;
        public PersonalDetailsType personalDetails;
        [XmlElement("providerType")]
        public ProviderType[] providerType;
        public AddressType address;
        [XmlElement("electronicCommunication")]
        public ElectronicCommunication[] electronicCommunication;
        [XmlElement("linkedOrganisations")]
        public LinkedOrganisationType[] linkedOrganisations;
        public int priorityNumber;
        public string additionalComments;
    }

    public class searchHIProviderDirectoryForIndividualResult
    {
        [XmlElement("individualProviderDirectoryEntries")]
        public IndividualProviderDirectoryEntryType[] individualProviderDirectoryEntries;
        public ServiceMessagesType serviceMessages;
    }

    public class searchHIProviderDirectoryForIndividualResponse
    {
        public searchHIProviderDirectoryForIndividualResult searchHIProviderDirectoryForIndividualResult;
    }
}

namespace Nehta.VendorLibrary.HI
{
    /// <summary>
    /// ProviderSearchHIProviderDirectoryForIndividual: the providers of the directory that match,
    /// with their linked organisations' names and addresses.
    /// </summary>
    public class ProviderSearchHIProviderDirectoryForIndividualClient : HIClientBase
    {
        /// <summary>
        /// The tlsCertificate argument is ignored in this stub, which opens no connection; the
        /// library's client uses that certificate to authenticate the TLS channel to the HI
        /// Service.
        /// </summary>
        public ProviderSearchHIProviderDirectoryForIndividualClient(Uri endpoint, ProductType product, QualifiedId user, QualifiedId hpio, X509Certificate2 signingCertificate, X509Certificate2 tlsCertificate)
            : base(endpoint, product, user, hpio, signingCertificate)
        {
        }

        public searchHIProviderDirectoryForIndividualResponse IdentifierSearch(searchHIProviderDirectoryForIndividual request)
        {
            return Call(request, null, directory => Answer(directory, p => !string.IsNullOrEmpty(request.hpiiNumber) && HIDirectory.Same(p.hpiiNumber, HIDirectory.Bare(request.hpiiNumber))));
        }

        public searchHIProviderDirectoryForIndividualResponse DemographicSearch(searchHIProviderDirectoryForIndividual request)
        {
            return Call(request, null, directory => Answer(directory, p => Matches(p, request)));
        }

        protected override object FaultDetail(string code, string reason)
        {
            return HIDirectory.Messages<ServiceMessagesType>("Fatal", code, reason);
        }

        static bool Matches(IndividualProviderDirectoryEntryType p, searchHIProviderDirectoryForIndividual r)
        {
            IndividualNameType name = p.individualName ?? new IndividualNameType();
            AustralianAddressType address = p.address == null ? null : p.address.australianAddress;
            AustralianAddressCriteriaType c = r.australianAddressCriteria;
            return HIDirectory.Criterion(r.familyName, name.familyName)
                && (string.IsNullOrEmpty(r.givenName) || (name.givenName ?? new string[0]).Any(g => HIDirectory.Same(g, r.givenName)))
                && (!r.sexSpecified || (p.personalDetails != null && p.personalDetails.sex == r.sex))
                && ((r.providerTypeCode == null && r.providerSpecialty == null && r.providerSpecialisation == null)
                    || (p.providerType ?? new ProviderType[0]).Any(t => HIDirectory.Criterion(r.providerTypeCode, t.providerTypeCode)
                                                                     && HIDirectory.Criterion(r.providerSpecialty, t.providerSpecialty)
                                                                     && HIDirectory.Criterion(r.providerSpecialisation, t.providerSpecialisation)))
                && (c == null || (address != null && address.state == c.state && HIDirectory.Criterion(c.suburb, address.suburb) && HIDirectory.Criterion(c.postcode, address.postcode)));
        }

        static searchHIProviderDirectoryForIndividualResponse Answer(XElement directory, Func<IndividualProviderDirectoryEntryType, bool> match)
        {
            var organisations = HIDirectory.Entries<Organisation.OrganisationProviderDirectoryEntryType>(directory, "organisation").Select(t => t.Item2).ToList();
            IndividualProviderDirectoryEntryType[] found = HIDirectory.Entries<IndividualProviderDirectoryEntryType>(directory, "provider").Select(t => t.Item2).Where(match).ToArray();
            foreach (IndividualProviderDirectoryEntryType p in found)
            {
                p.hpiiNumber = HIDirectory.Hpii + p.hpiiNumber;
                foreach (LinkedOrganisationType link in p.linkedOrganisations ?? new LinkedOrganisationType[0])
                {
                    var o = organisations.FirstOrDefault(x => HIDirectory.Same(x.hpioNumber, link.hpioNumber));
                    if (o != null)
                    {
                        link.name = o.organisationName == null ? null : o.organisationName.name;
                        link.address = HIDirectory.Convert<AddressType>(o.address);
                    }
                    link.hpioNumber = HIDirectory.Hpio + link.hpioNumber;
                }
            }
            return new searchHIProviderDirectoryForIndividualResponse
            {
                searchHIProviderDirectoryForIndividualResult = new searchHIProviderDirectoryForIndividualResult { individualProviderDirectoryEntries = found }
            };
        }
    }
}

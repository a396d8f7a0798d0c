// Stands in for the HI Service client library and the HI Service (neither can be had here);
// written from its callers in src/.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Xml.Linq;
using System.Xml.Serialization;
using Nehta.VendorLibrary;
using nehta.mcaR32.ProviderSearchHIProviderDirectoryForOrganisation;
using Individual = nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual;

namespace nehta.mcaR32.ProviderSearchHIProviderDirectoryForOrganisation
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

    public enum StateType { ACT, NSW, NT, QLD, SA, TAS, VIC, WA }

    public enum StreetType { AVE, CRES, CT, DR, HWY, LANE, PDE, PL, RD, ST }

    public enum StreetSuffixType { N, S, E, W }

    public enum MediumType { email, fax, phone, mobile, URL }

    public enum SeverityType { Informational, Warning, Error, Fatal }

    /// <summary>
    /// Serializable with backing fields: this client's faults carry the data contract form
    /// (serviceMessageField, codeField, ...) that SearchHPIO reads.
    /// </summary>
    [Serializable]
    public class ServiceMessageType
    {
        private string codeField;
        private SeverityType severityField;
        private string reasonField;

        public string code { get { return codeField; } set { codeField = value; } }

        public SeverityType severity { get { return severityField; } set { severityField = value; } }

        public string reason { get { return reasonField; } set { reasonField = value; } }
    }

    [Serializable]
    public class ServiceMessagesType
    {
        private SeverityType highestSeverityField;
        private ServiceMessageType[] serviceMessageField;

        public SeverityType highestSeverity { get { return highestSeverityField; } set { highestSeverityField = value; } }

        [XmlElement("serviceMessage")]
        public ServiceMessageType[] serviceMessage { get { return serviceMessageField; } set { serviceMessageField = value; } }
    }

    public class OrganisationDetails
    {
        public string australianBusinessNumber;
        public string australianCompanyNumber;
    }

    public class AustralianAddressCriteriaType
    {
        public string suburb;
        public StateType state;
        public string postcode;
    }

    /// <summary>
    /// A directory search by HPIO with a link search type (Direct, Children, Parents, All), or by
    /// name, ABN/ACN, service and address (state is always part of the address criteria).
    /// </summary>
    public class searchHIProviderDirectoryForOrganisation
    {
        public string hpioNumber;
        public string linkSearchType;
        public string name;
        public OrganisationDetails organisationDetails;
        public string organisationType;
        public string serviceType;
        public string unitType;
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

    public class OrganisationNameType
    {
        public string name;
    }

    public class EndpointLocatorService
    {
        public string serviceAddress;
    }

    public class ElectronicCommunication
    {
        public MediumType medium;
        public string details;
    }

    public class OrganisationService
    {
        public string organisationType;
        public string organisationServiceType;
        public string organisationServiceUnit;
        public string organisationServiceComments;
    }

    public class LinkedProviderType
    {
        public string hpiiNumber;
        public string givenName;
        public string familyName;
    }

    public class LinkedOrganisationType
    {
        public string hpioNumber;
        public string name;
        public AddressType address;
    }

    public class OrganisationProviderDirectoryEntryType
    {
        public string hpioNumber;
        public OrganisationNameType organisationName;
        public OrganisationDetails organisationDetails;
        public string additionalComments;
        public int priorityNumber;
        [XmlIgnore]
        public bool priorityNumberSpecified;
        [XmlElement("endpointLocatorService")]
        public EndpointLocatorService[] endpointLocatorService;
        public AddressType address;
        [XmlElement("electronicCommunication")]
        public ElectronicCommunication[] electronicCommunication;
        [XmlElement("organisationService")]
        public OrganisationService[] organisationService;
        [XmlElement("linkedProviders")]
        public LinkedProviderType[] linkedProviders;
        [XmlElement("linkedOrganisations")]
        public LinkedOrganisationType[] linkedOrganisations;
    }

    public class searchHIProviderDirectoryForOrganisationResult
    {
        [XmlElement("organisationProviderDirectoryEntries")]
        public OrganisationProviderDirectoryEntryType[] organisationProviderDirectoryEntries;
        public ServiceMessagesType serviceMessages;
    }

    public class searchHIProviderDirectoryForOrganisationResponse
    {
        public searchHIProviderDirectoryForOrganisationResult searchHIProviderDirectoryForOrganisationResult;
    }
}

namespace Nehta.VendorLibrary.HI
{
    /// <summary>
    /// ProviderSearchHIProviderDirectoryForOrganisation: the organisations of the directory that
    /// match, with their linked organisations (from the parent attributes of the directory) and
    /// the providers linked to them.
    /// </summary>
    public class ProviderSearchHIProviderDirectoryForOrganisationClient : HIClientBase
    {
        /// <summary>
        /// The tlsCertificate argument is ignored in this stub, which opens no connection; the
        /// library's client uses that certificate to authenticate the TLS channel to the HI
        /// Service.
        /// </summary>
        public ProviderSearchHIProviderDirectoryForOrganisationClient(Uri endpoint, ProductType product, QualifiedId user, QualifiedId hpio, X509Certificate2 signingCertificate, X509Certificate2 tlsCertificate)
            : base(endpoint, product, user, hpio, signingCertificate)
        {
        }

        public searchHIProviderDirectoryForOrganisationResponse IdentifierSearch(searchHIProviderDirectoryForOrganisation request)
        {
            return Call(request, null, directory => Answer(directory, o => !string.IsNullOrEmpty(request.hpioNumber) && HIDirectory.Same(o.hpioNumber, HIDirectory.Bare(request.hpioNumber)), request.linkSearchType));
        }

        public searchHIProviderDirectoryForOrganisationResponse DemographicSearch(searchHIProviderDirectoryForOrganisation request)
        {
            return Call(request, null, directory => Answer(directory, o => Matches(o, request), null));
        }

        protected override object FaultDetail(string code, string reason)
        {
            return HIDirectory.Messages<ServiceMessagesType>("Fatal", code, reason);
        }

        protected override FaultException Fault(object detail, string reason)
        {
            return new FaultException<ServiceMessagesType>((ServiceMessagesType)detail, new FaultReason(reason));
        }

        static bool Matches(OrganisationProviderDirectoryEntryType o, searchHIProviderDirectoryForOrganisation r)
        {
            OrganisationDetails details = o.organisationDetails ?? new OrganisationDetails();
            AustralianAddressType address = o.address == null ? null : o.address.australianAddress;
            AustralianAddressCriteriaType c = r.australianAddressCriteria;
            return (string.IsNullOrEmpty(r.name) || (o.organisationName != null && (o.organisationName.name ?? "").IndexOf(r.name.Trim(), StringComparison.OrdinalIgnoreCase) >= 0))
                && (r.organisationDetails == null || (HIDirectory.Criterion(r.organisationDetails.australianBusinessNumber, details.australianBusinessNumber)
                                                      && HIDirectory.Criterion(r.organisationDetails.australianCompanyNumber, details.australianCompanyNumber)))
                && ((r.organisationType == null && r.serviceType == null && r.unitType == null)
                    || (o.organisationService ?? new OrganisationService[0]).Any(s => HIDirectory.Criterion(r.organisationType, s.organisationType)
                                                                                   && HIDirectory.Criterion(r.serviceType, s.organisationServiceType)
                                                                                   && HIDirectory.Criterion(r.unitType, s.organisationServiceUnit)))
                && (c == null || (address != null && address.state == c.state && HIDirectory.Criterion(c.suburb, address.suburb) && HIDirectory.Criterion(c.postcode, address.postcode)));
        }

        static string Parent(Dictionary<string, string> parents, string hpio)
        {
            string parent;
            return parents.TryGetValue(hpio, out parent) && !string.IsNullOrEmpty(parent) ? parent : null;
        }

        static bool IsAncestor(Dictionary<string, string> parents, string candidate, string of)
        {
            for (string p = Parent(parents, of); p != null; p = Parent(parents, p))
                if (p == candidate)
                    return true;
            return false;
        }

        /// <summary>
        /// Whether other is linked to hpio for the link search type: Children all below, Parents
        /// all above, All both, otherwise (Direct or none) the parent and the children.
        /// </summary>
        static bool Linked(Dictionary<string, string> parents, string hpio, string other, string linkSearchType)
        {
            switch (linkSearchType)
            {
                case "Children":
                    return IsAncestor(parents, hpio, other);
                case "Parents":
                    return IsAncestor(parents, other, hpio);
                case "All":
                    return IsAncestor(parents, hpio, other) || IsAncestor(parents, other, hpio);
                default:
                    return Parent(parents, hpio) == other || Parent(parents, other) == hpio;
            }
        }

        static searchHIProviderDirectoryForOrganisationResponse Answer(XElement directory, Func<OrganisationProviderDirectoryEntryType, bool> match, string linkSearchType)
        {
            var entries = HIDirectory.Entries<OrganisationProviderDirectoryEntryType>(directory, "organisation");
            var providers = HIDirectory.Entries<Individual.IndividualProviderDirectoryEntryType>(directory, "provider").Select(t => t.Item2).ToList();
            Dictionary<string, string> parents = entries.ToDictionary(t => t.Item2.hpioNumber, t => (string)t.Item1.Attribute("parent"));
            List<OrganisationProviderDirectoryEntryType> organisations = entries.Select(t => t.Item2).ToList();
            OrganisationProviderDirectoryEntryType[] found = organisations.Where(match).ToArray();
            foreach (OrganisationProviderDirectoryEntryType o in found)
            {
                o.linkedOrganisations = organisations.Where(x => Linked(parents, o.hpioNumber, x.hpioNumber, linkSearchType))
                    .Select(x => new LinkedOrganisationType { hpioNumber = HIDirectory.Hpio + x.hpioNumber, name = x.organisationName == null ? null : x.organisationName.name, address = x.address })
                    .ToArray();
                o.linkedProviders = providers.Where(p => (p.linkedOrganisations ?? new Individual.LinkedOrganisationType[0]).Any(l => HIDirectory.Same(l.hpioNumber, o.hpioNumber)))
                    .Select(p => new LinkedProviderType
                    {
                        hpiiNumber = HIDirectory.Hpii + p.hpiiNumber,
                        givenName = p.individualName == null || p.individualName.givenName == null ? null : p.individualName.givenName.FirstOrDefault(),
                        familyName = p.individualName == null ? null : p.individualName.familyName
                    })
                    .ToArray();
            }
            foreach (OrganisationProviderDirectoryEntryType o in found)
                o.hpioNumber = HIDirectory.Hpio + o.hpioNumber;
            return new searchHIProviderDirectoryForOrganisationResponse
            {
                searchHIProviderDirectoryForOrganisationResult = new searchHIProviderDirectoryForOrganisationResult { organisationProviderDirectoryEntries = found }
            };
        }
    }
}

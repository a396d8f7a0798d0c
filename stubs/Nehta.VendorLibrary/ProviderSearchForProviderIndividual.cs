// Stands in for the HI Service client library and the HI Service (neither can be had here);
// written from its callers in src/.
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using Nehta.VendorLibrary;
using nehta.mcaR50.ProviderSearchForProviderIndividual;
using Individual = nehta.mcaR32.ProviderSearchHIProviderDirectoryForIndividual;

namespace nehta.mcaR50.ProviderSearchForProviderIndividual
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

    public class SearchAustralianAddressType
    {
        public string suburb;
        public StateType state;
        public string postcode;
    }

    /// <summary>
    /// A search for one provider, in or out of the directory: HPII, names, sex and address, each
    /// used when given (the state when stateSpecified).
    /// </summary>
    public class searchForProviderIndividual
    {
        public string hpiiNumber;
        [XmlElement("givenName")]
        public string[] givenName;
        public string familyName;
        public SexType sex;
        [XmlIgnore]
        public bool sexSpecified;
        public SearchAustralianAddressType searchAustralianAddress;
        public bool stateSpecified;
    }

    public class searchForProviderIndividualResult
    {
        public string hpiiNumber;
        public string status;
        public ServiceMessagesType serviceMessages;
    }

    public class searchForProviderIndividualResponse
    {
        public searchForProviderIndividualResult searchForProviderIndividualResult;
    }
}

namespace Nehta.VendorLibrary.HI
{
    /// <summary>
    /// ProviderSearchForProviderIndividual: the HPII and status of the one provider the search
    /// identifies, else service message 01439.
    /// </summary>
    public class ProviderSearchForProviderIndividualClient : HIClientBase
    {
        /// <summary>
        /// The tlsCertificate argument is ignored in this stub, which opens no connection; the
        /// library's client uses that certificate to authenticate the TLS channel to the HI
        /// Service.
        /// </summary>
        public ProviderSearchForProviderIndividualClient(Uri endpoint, ProductType product, QualifiedId user, QualifiedId hpio, X509Certificate2 signingCertificate, X509Certificate2 tlsCertificate)
            : base(endpoint, product, user, hpio, signingCertificate)
        {
        }

        public searchForProviderIndividualResponse ProviderIndividualSearch(searchForProviderIndividual request)
        {
            return Call(request, null, directory =>
            {
                var found = HIDirectory.Entries<Individual.IndividualProviderDirectoryEntryType>(directory, "provider").Where(t => Matches(t.Item2, request)).ToList();
                searchForProviderIndividualResult result = new searchForProviderIndividualResult();
                if (found.Count == 1)
                {
                    result.hpiiNumber = HIDirectory.Hpii + found[0].Item2.hpiiNumber;
                    result.status = (string)found[0].Item1.Attribute("status");
                }
                else
                {
                    result.serviceMessages = HIDirectory.Messages<ServiceMessagesType>("Informational", "01439", "(INFORMATION) No single Healthcare Provider record has been found.");
                }
                return new searchForProviderIndividualResponse { searchForProviderIndividualResult = result };
            });
        }

        protected override object FaultDetail(string code, string reason)
        {
            return HIDirectory.Messages<ServiceMessagesType>("Fatal", code, reason);
        }

        static bool Matches(Individual.IndividualProviderDirectoryEntryType p, searchForProviderIndividual r)
        {
            Individual.IndividualNameType name = p.individualName ?? new Individual.IndividualNameType();
            Individual.AustralianAddressType address = p.address == null ? null : p.address.australianAddress;
            SearchAustralianAddressType c = r.searchAustralianAddress;
            return HIDirectory.Criterion(HIDirectory.Bare(r.hpiiNumber), p.hpiiNumber)
                && HIDirectory.Criterion(r.familyName, name.familyName)
                && (r.givenName ?? new string[0]).All(g => (name.givenName ?? new string[0]).Any(x => HIDirectory.Same(x, g)))
                && (!r.sexSpecified || (p.personalDetails != null && p.personalDetails.sex.ToString() == r.sex.ToString()))
                && (c == null || (address != null && (!r.stateSpecified || address.state.ToString() == c.state.ToString())
                                  && HIDirectory.Criterion(c.suburb, address.suburb) && HIDirectory.Criterion(c.postcode, address.postcode)));
        }
    }
}

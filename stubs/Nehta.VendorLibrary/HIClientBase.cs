// Stands in for the HI Service client library and the HI Service (neither can be had here);
// written from its callers in src/.
using System;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Xml;
using System.Xml.Linq;
using Nehta.VendorLibrary.Common;

namespace Nehta.VendorLibrary
{
    /// <summary>
    /// Base of the HI Service clients. Instead of sending a SOAP message, a call answers from the
    /// directory file its endpoint names (a file: URI), keeping the request and the response as
    /// SOAP envelopes in SoapMessages. An endpoint that cannot be read gives a SOAP fault.
    /// </summary>
    public abstract class HIClientBase : IDisposable
    {
        /// <summary>
        /// Service message code of the fault for an endpoint that cannot be read.
        /// </summary>
        const string UnreachableCode = "WSE0000";

        static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        static readonly XNamespace Wsa = "http://www.w3.org/2005/08/addressing";

        readonly Uri endpoint;
        readonly XElement[] header;
        bool disposed;

        public SoapMessages SoapMessages { get; private set; }

        public TimestampType LastSoapRequestTimestamp { get; private set; }

        protected HIClientBase(Uri endpoint, object product, object user, object hpio, X509Certificate2 signingCertificate)
        {
            this.endpoint = endpoint;
            header = new[] { HIDirectory.ToXml(product, "product"), HIDirectory.ToXml(user, "user"), HIDirectory.ToXml(hpio, "hpio"),
                             signingCertificate == null ? null : new XElement("signingCertificate", signingCertificate.Subject) };
            SoapMessages = new SoapMessages();
            LastSoapRequestTimestamp = new TimestampType { created = DateTime.Now };
        }

        public void Dispose()
        {
            disposed = true;
        }

        /// <summary>
        /// The service messages of this client's namespace for a fault.
        /// </summary>
        protected abstract object FaultDetail(string code, string reason);

        /// <summary>
        /// The fault as the callers read it: detail is the service messages element.
        /// </summary>
        protected virtual FaultException Fault(object detail, string reason)
        {
            XmlDocument document = new XmlDocument();
            document.Load(HIDirectory.ToXml(detail, "serviceMessages").CreateReader());
            return new FaultException<XmlElement>(document.DocumentElement, new FaultReason(reason));
        }

        /// <summary>
        /// Runs one call: new message ids and timestamp, the request envelope, then the answer
        /// computed from the directory file, or a fault when the file cannot be read.
        /// </summary>
        protected T Call<T>(object request, string requestRoot, Func<XElement, T> answer)
        {
            if (disposed)
                throw new ObjectDisposedException(GetType().Name);

            LastSoapRequestTimestamp = new TimestampType { created = DateTime.Now };
            SoapMessages.SoapRequestMessageId = "urn:uuid:" + Guid.NewGuid();
            SoapMessages.SoapResponseMessageId = "urn:uuid:" + Guid.NewGuid();
            SoapMessages.SoapRequest = Envelope(new object[] { new XElement(Wsa + "MessageID", SoapMessages.SoapRequestMessageId),
                                                               new XElement(Wsa + "To", endpoint.ToString()),
                                                               new XElement("timestamp", new XElement("created", LastSoapRequestTimestamp.created)),
                                                               header },
                                                HIDirectory.ToXml(request, requestRoot));
            object[] responseHeader = { new XElement(Wsa + "MessageID", SoapMessages.SoapResponseMessageId),
                                        new XElement(Wsa + "RelatesTo", SoapMessages.SoapRequestMessageId) };
            T response;
            try
            {
                response = answer(HIDirectory.Load(endpoint));
            }
            catch (Exception ex)
            {
                string reason = "(FATAL) The HI Service directory " + endpoint + " cannot be read: " + ex.Message;
                object detail = FaultDetail(UnreachableCode, reason);
                SoapMessages.SoapResponse = Envelope(responseHeader, new XElement(Soap + "Fault", new XElement(Soap + "Reason", reason),
                                                                                  new XElement(Soap + "Detail", HIDirectory.ToXml(detail, "serviceMessages"))));
                throw Fault(detail, reason);
            }
            SoapMessages.SoapResponse = Envelope(responseHeader, HIDirectory.ToXml(response, null));
            return response;
        }

        static string Envelope(object header, object body)
        {
            return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName),
                                new XElement(Soap + "Header", header), new XElement(Soap + "Body", body)).ToString();
        }
    }
}

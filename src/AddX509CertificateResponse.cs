/*
 * Serializable result carrying a certificate subject and an error message, both exchanged as data
 * members.
 */
using System.Runtime.Serialization;

namespace PelraLin
{
    [DataContract]
    public class AddX509CertificateResponse
    {
        [DataMember]
        public string CertificateSubject { get; set; }
        [DataMember]
        public string ErrorMessage { get; set; }
        
    }
}

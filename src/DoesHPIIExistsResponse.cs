/*
 * Serializable result holding an entries string and an isDoctor flag, both exchanged as data
 * members.
 */
using System.Runtime.Serialization;

namespace PelraLin
{
    [DataContract]
    public class DoesHPIIExistsResponse
    {
        [DataMember]
        public string entries { get; set; }
        [DataMember]
        public bool isDoctor { get; set; }
    }
}

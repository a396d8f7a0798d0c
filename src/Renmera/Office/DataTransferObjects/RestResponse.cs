using System.Runtime.Serialization;

namespace Renmera.Office.DataTransferObjects
{
    /// <summary>
    /// Envelope of every REST reply: Result (0 success, negative error code), its message and
    /// the operation's details, created with the response so callers can fill them in.
    /// </summary>
    [DataContract]
    public class RestResponse<T> where T : new()
    {
        public RestResponse()
        {
            Details = new T();
        }

        [DataMember]
        public int Result { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public T Details { get; set; }
    }

    /// <summary>
    /// Details of a reply that carries nothing but its result.
    /// </summary>
    [DataContract]
    public class DummyResponseDetails
    {
    }

    /// <summary>
    /// Reply of areyouthere: whether the port's database was found and its version.
    /// </summary>
    [DataContract]
    public class AppVersion
    {
        [DataMember]
        public bool Connected { get; set; }

        [DataMember]
        public string Version { get; set; }
    }

    /// <summary>
    /// A practice served by this server: its port (ServerPort of [SessionN]) and name.
    /// </summary>
    [DataContract]
    public class Ports
    {
        [DataMember]
        public int PortId { get; set; }

        [DataMember]
        public string PracticeName { get; set; }
    }

    [DataContract]
    public class GetPorts
    {
        [DataMember]
        public System.Collections.Generic.List<Ports> Ports { get; set; }
    }
}

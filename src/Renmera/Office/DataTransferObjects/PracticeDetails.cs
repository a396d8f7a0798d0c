/*
 * Data contracts for a practice's treating doctors and clinics, and the list wrappers that a
 * RestResponse carries as its Details.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Renmera.Office.DataTransferObjects
{
    /// <summary>
    /// A treating doctor of the practice.
    /// </summary>
    [DataContract]
    public class TreatingDoctorDetails
    {
        [DataMember]
        public string DoctorCode { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string GivenName { get; set; }
        [DataMember]
        public string FamilyName { get; set; }
        [DataMember]
        public string ProviderNumber { get; set; }
        [DataMember]
        public string ClinicCode { get; set; }
    }

    [DataContract]
    public class GetTreatingDoctorListDetails
    {
        /// <summary>
        /// Has no initializer, so it is null when RestResponse creates the wrapper through new T(),
        /// and a reply carries null until a list is assigned.
        /// </summary>
        [DataMember]
        public List<TreatingDoctorDetails> Doctors { get; set; }
    }

    /// <summary>
    /// A clinic (branch) of the practice.
    /// </summary>
    [DataContract]
    public class ClinicDetails
    {
        [DataMember]
        public string ClinicCode { get; set; }
        [DataMember]
        public string ClinicName { get; set; }
        [DataMember]
        public string Address { get; set; }
        [DataMember]
        public string Suburb { get; set; }
        [DataMember]
        public string State { get; set; }
        [DataMember]
        public string Postcode { get; set; }
        [DataMember]
        public string PhoneNumber { get; set; }
    }

    [DataContract]
    public class GetClinicDetails
    {
        /// <summary>
        /// Like Doctors, this is null until assigned; each clinic is serialized with its members
        /// under their property names.
        /// </summary>
        [DataMember]
        public List<ClinicDetails> Clinics { get; set; }
    }
}

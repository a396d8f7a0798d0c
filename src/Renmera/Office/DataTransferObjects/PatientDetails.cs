using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Renmera.Office.DataTransferObjects
{
    /// <summary>
    /// A patient as the REST service takes and gives it. PatientId is 0 in a new patient and
    /// holds the new id in AddPatient's reply; DateOfBirth is yyyy-MM-dd.
    /// </summary>
    [DataContract]
    public class PatientDetails
    {
        [DataMember]
        public int PatientId { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string GivenName { get; set; }
        [DataMember]
        public string FamilyName { get; set; }
        [DataMember]
        public char? Gender { get; set; }
        [DataMember]
        public string DateOfBirth { get; set; }
        [DataMember]
        public string ClinicCode { get; set; }
        [DataMember]
        public string Address { get; set; }
        [DataMember]
        public string Suburb { get; set; }
        [DataMember]
        public string State { get; set; }
        [DataMember]
        public string Postcode { get; set; }
        [DataMember]
        public string HomePhone { get; set; }
        [DataMember]
        public string WorkPhone { get; set; }
        [DataMember]
        public string MobilePhone { get; set; }
        [DataMember]
        public string Email { get; set; }
    }

    /// <summary>
    /// A stored patient (PatientId set) with the SMS consent flag (Y/N): listed by patients/ and
    /// updated by PUT patient/, where members left null keep their stored values.
    /// </summary>
    [DataContract]
    public class PatientDetailsExt : PatientDetails
    {
        [DataMember]
        public string DoNotSendSMS { get; set; }
    }

    [DataContract]
    public class GetPatientListDetails
    {
        [DataMember]
        public List<PatientDetailsExt> Patients { get; set; }
    }
}

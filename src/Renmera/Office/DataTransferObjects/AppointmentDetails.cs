using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Renmera.Office.DataTransferObjects
{
    /// <summary>
    /// An appointment's status; 1 to 3 are the status filter of appointments/.
    /// </summary>
    public enum AppointmentStatus
    {
        NotFound = 0,
        Available = 1,
        Booked = 2,
        Reserved = 3,
        Attended = 4,
        Cancelled = 5
    }

    /// <summary>
    /// An appointment slot; times are in OfficeDBConnection.RequestFriendlyDateTimeFormat and
    /// Status is an AppointmentStatus value.
    /// </summary>
    [DataContract]
    public class AppointmentDetails
    {
        [DataMember]
        public int AppointmentId { get; set; }
        [DataMember]
        public string StartDateTime { get; set; }
        [DataMember]
        public string EndDateTime { get; set; }
        [DataMember]
        public int Status { get; set; }
        [DataMember]
        public string DoctorCode { get; set; }
        [DataMember]
        public string ClinicCode { get; set; }
        [DataMember]
        public int? PatientId { get; set; }
        [DataMember]
        public string PatientName { get; set; }
        [DataMember]
        public int? AppointmentTypeId { get; set; }
        [DataMember]
        public string AppointmentType { get; set; }
        [DataMember]
        public string Notes { get; set; }
    }

    [DataContract]
    public class GetAppointmentListDetails
    {
        [DataMember]
        public List<AppointmentDetails> Appointments { get; set; }
    }

    /// <summary>
    /// Reservation of a free slot for a patient, optionally with its type and a note.
    /// </summary>
    [DataContract]
    public class BookingAppointmentDetails
    {
        [DataMember]
        public int AppointmentId { get; set; }
        [DataMember]
        public int PatientId { get; set; }
        [DataMember]
        public int? AppointmentTypeId { get; set; }
        [DataMember]
        public string Notes { get; set; }
    }

    [DataContract]
    public class AppointmentTypeDetails
    {
        [DataMember]
        public int AppointmentTypeId { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public int DurationMinutes { get; set; }
    }

    [DataContract]
    public class GetAppointmentTypeListDetails
    {
        [DataMember]
        public List<AppointmentTypeDetails> Types { get; set; }
    }

    /// <summary>
    /// A doctor's session at a clinic, cut into slots of SlotMinutes.
    /// </summary>
    [DataContract]
    public class ScheduleDetails
    {
        [DataMember]
        public int ScheduleId { get; set; }
        [DataMember]
        public string DoctorCode { get; set; }
        [DataMember]
        public string ClinicCode { get; set; }
        [DataMember]
        public string StartDateTime { get; set; }
        [DataMember]
        public string EndDateTime { get; set; }
        [DataMember]
        public int SlotMinutes { get; set; }
    }

    [DataContract]
    public class GetSchedules
    {
        [DataMember]
        public List<ScheduleDetails> Schedules { get; set; }
    }

    /// <summary>
    /// A recall whose correspondence is not sent yet, with the patient's name and mobile number.
    /// </summary>
    [DataContract]
    public class RecallDetails
    {
        [DataMember]
        public int RecallId { get; set; }
        [DataMember]
        public int PatientId { get; set; }
        [DataMember]
        public string PatientName { get; set; }
        [DataMember]
        public string MobilePhone { get; set; }
        [DataMember]
        public string DoctorCode { get; set; }
        [DataMember]
        public string ClinicCode { get; set; }
        [DataMember]
        public int? AppointmentTypeId { get; set; }
        [DataMember]
        public string RecallDate { get; set; }
        [DataMember]
        public string Reason { get; set; }
    }

    [DataContract]
    public class GetRecalls
    {
        [DataMember]
        public List<RecallDetails> Recalls { get; set; }
    }

    /// <summary>
    /// A patient's arrival for an appointment (ArrivalDateTime in RequestFriendlyDateTimeFormat)
    /// with an optional payment; the reply adds the clinic activity id and the progress notes'
    /// date (yyyy-MM-dd) and time (HH:mm:ss).
    /// </summary>
    [DataContract]
    public class AttendanceDetails
    {
        [DataMember]
        public int AppointmentId { get; set; }
        [DataMember]
        public int PatientId { get; set; }
        [DataMember]
        public string ArrivalDateTime { get; set; }
        [DataMember]
        public string DoctorId { get; set; }
        [DataMember]
        public string ClinicCode { get; set; }
        [DataMember]
        public decimal? PaymentAmount { get; set; }
        [DataMember]
        public string PaymentMethod { get; set; }
        [DataMember]
        public int ActivityId { get; set; }
        [DataMember]
        public string ProgressNotesDate { get; set; }
        [DataMember]
        public string ProgressNotesTime { get; set; }
    }
}

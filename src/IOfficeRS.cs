/*
 * Declares a RESTful WCF contract in which each operation is bound to a URI template and HTTP verb
 * and returns a RestResponse wrapper around a typed payload, serialized as JSON. Query-string
 * placeholders bind by name to the same-named method parameters; in the appointments template the
 * query key bulkMode differs in case from its placeholder. Nearly every operation takes a portid
 * parameter. The exceptions are auth/, which takes a JSON body, and sess/ and ports/, which take
 * none.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using Renmera.Office.DataTransferObjects;

namespace PelraLin
{
    /// <summary>
    /// Renmera RESTful web service for OfficeRS
    /// </summary>
    [ServiceContract]
    public interface IOfficeRS
    {
        /// <summary>
        /// Credentials arrive as a JSON request body deserialized into AuthDetails.
        /// </summary>
        [WebInvoke(UriTemplate = "auth/", Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        [OperationContract]
        RestResponse<AuthResponseDetails> AuthenticateUser(AuthDetails details);

        /// <summary>
        /// Like auth/, this returns AuthResponseDetails, but the login and password travel as
        /// query-string parameters of a GET.
        /// </summary>
        [WebInvoke(UriTemplate = "authplain/?login={login}&pswd={pswd}&portid={portid}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        RestResponse<AuthResponseDetails> AuthenticateUserPlain(string login, string pswd, string portid);

        /// <summary>
        /// The session id is a path segment rather than a query parameter. The result type carries
        /// no data beyond the wrapper.
        /// </summary>
        [WebInvoke(UriTemplate = "sess/{sessionid}/", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        RestResponse<DummyResponseDetails> UpdateSession(string sessionid);

        [WebInvoke(UriTemplate = "areyouthere/?portid={portid}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        RestResponse<AppVersion> ServerAreYouThere(string portid);

        [WebInvoke(UriTemplate = "treatingdoctors/?id={id}&portid={portid}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        RestResponse<GetTreatingDoctorListDetails> GetTreatingDoctorList(string id, string portid);

        [WebInvoke(UriTemplate = "clinics/?portid={portid}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        RestResponse<GetClinicDetails> GetClinics(string portid);

        /// <summary>
        /// The start and rows paging values and the dob filter are bound as strings, so any parsing
        /// or format checking happens in the implementation.
        /// </summary>
        [WebInvoke(UriTemplate = "patients/?start={start}&rows={rows}&id={patientid}&givenname={givenname}&familyname={familyname}&dob={dob}&portid={portid}",
                    Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        RestResponse<GetPatientListDetails> GetPatientList(string start, string rows, string patientid, string givenname, string familyname, string dob, string portid);

        /// <summary>
        /// The same patient/ template serves two operations, told apart only by verb: POST here
        /// adds a patient and PUT below updates one.
        /// </summary>
        [WebInvoke(UriTemplate = "patient/?portid={portid}", Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        [OperationContract]
        RestResponse<PatientDetails> AddPatient(PatientDetails details, string portid);

        [WebInvoke(UriTemplate = "recalls/?portid={portid}", Method = "GET", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        [OperationContract]
        RestResponse<GetRecalls> GetRecalls(string portid);

        /// <summary>
        /// Although the verb is PUT, the id and message are passed in the query string, not in a
        /// body.
        /// </summary>
        [WebInvoke(UriTemplate = "setrecalls/?id={id}&message={message}&portid={portid}", Method = "PUT", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        [OperationContract]
        RestResponse<DummyResponseDetails> UpdateRecalls(int id, string message, string portid);

        /// <summary>
        /// Every filter, including dates and bulk mode, arrives as a string. The response code set
        /// includes AppointmentsRefineCriteria for results over 1000 appointments.
        /// </summary>
        [WebInvoke(UriTemplate = "appointments/?id={id}&startdate={startdate}&enddate={enddate}&patientid={patientid}&status={status}&typeid={typeid}&doctorid={doctorid}&bulkMode={bulkmode}&portid={portid}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        RestResponse<GetAppointmentListDetails> GetAppointmentList(string id, string startdate, string enddate, string patientid, string status, string typeid, string doctorid, string  bulkmode, string portid);

        /// <summary>
        /// The id binds to an unsigned integer, so a negative value in the query string cannot
        /// bind.
        /// </summary>
        [WebInvoke(UriTemplate = "appointment/?id={id}&portid={portid}", Method = "DELETE", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        [OperationContract]
        RestResponse<DummyResponseDetails> DeleteCancelAppointment(uint id, string portid);



        /// <summary>
        /// Booking details arrive in a JSON body while portid comes from the query string.
        /// </summary>
        [WebInvoke(UriTemplate = "appointmentreservation/?portid={portid}", Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        [OperationContract]
        RestResponse<DummyResponseDetails> AppointmentReservation(BookingAppointmentDetails bookingAppointmentDetails, string portid);

        [WebInvoke(UriTemplate = "schedules/?doctorcode={doctorcode}&startdate={startdate}&enddate={enddate}&portid={portid}", Method = "GET", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        [OperationContract]
        RestResponse<GetSchedules> GetSchedules(string doctorcode, string startdate, string enddate, string portid);

        /// <summary>
        /// Takes no parameters and so is the one lookup not scoped by portid.
        /// </summary>
        [WebInvoke(UriTemplate = "ports/", Method = "GET", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        [OperationContract]
        RestResponse<GetPorts> GetPorts();

        [WebInvoke(UriTemplate = "appointmenttypes/?portid={portid}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        RestResponse<GetAppointmentTypeListDetails> GetAppointmentTypeList(string portid);

        /// <summary>
        /// The Attendance path segment is capitalized, unlike the other templates.
        /// </summary>
        [WebInvoke(UriTemplate = "Attendance/?portid={portid}", Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        [OperationContract]
        RestResponse<AttendanceDetails> AddPatientAttendance(AttendanceDetails details, string portid);

        /// <summary>
        /// Takes the extended PatientDetailsExt type, while the POST on the same path takes
        /// PatientDetails.
        /// </summary>
        [WebInvoke(UriTemplate = "patient/?portid={portid}", Method = "PUT", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        [OperationContract]
        RestResponse<DummyResponseDetails> UpdatePatientDetails(PatientDetailsExt patientDetails, string portid);

    }
}

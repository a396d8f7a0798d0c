/*
 * Exposes an office practice database as web service endpoints, each returning a RestResponse that
 * carries a result code, optional details and, on failure, an exception message. A typical
 * endpoint takes a port that selects the practice, configures OfficeDBConnection for that port,
 * calls a data-layer class such as Patient, Appointment, Doctor, Clinic or Attendance, and copies
 * the result into the response. GetPorts lists practices with their ports, and ServerAreYouThere
 * reads the database version for one port. AuthenticateUser and AuthenticateUserPlain create a
 * session and register it with the WSSessionManager instance, and UpdateSession later looks it up
 * there. GetSchedules and GetAppointmentList call GetTreatingDoctorList to validate doctor codes,
 * and most endpoints turn exceptions into a GeneralError response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel.Web;
using System.Data.SqlClient;
using System.Web;
using System.Globalization;
using Renmera.Common;
using Renmera.Office;
using Renmera.Office.Data;
using Renmera.Office.DataTransferObjects;
using System.Data;

namespace PelraLin
{
    /// <summary>
    /// RESTful web services
    /// </summary>
    public class OfficeRS : IOfficeRS
    {
        /// <summary>
        /// Upper bound on the appointment count GetAppointmentList accepts when bulk mode is off; a
        /// count of exactly 1000 still passes because the check is strictly greater-than.
        /// </summary>
        public const int MAX_APPOINTMENTS_PER_REQUEST = 1000;
        public const int DEFAULT_PORT = -1;

        /// <summary>
        /// ServerAreYouThere
        /// Checks if server is up and running, called before login 
        /// </summary>
        /// <param name="port">Port from practice list</param>
        /// <returns>Version number</returns>
        public RestResponse<AppVersion> ServerAreYouThere(string port)
        {
            RestResponse<AppVersion> response;
            AppVersion appVersion = new AppVersion();
            // Connected holds the outcome of configuring the connection for this port and is set
            // before any query runs; the catch path below returns without attaching these details,
            // so a failed query loses this flag.
            appVersion.Connected = OfficeDBConnection.setDefaultConnectionString(port);
            try
            {
                using (var conn = OfficeDBConnection.OfficeDBConnectionFactory())
                {
                    string queryString = "SELECT VERSION_NUMBER FROM VERSION";
                    conn.Open();
                    using (var command = OfficeDBConnection.getPatientsCommand(queryString, conn))
                    {
                        using (var dr = command.ExecuteReader())
                        {
                            // If VERSION has several rows the last one read wins; if it has none,
                            // Version keeps whatever the AppVersion constructor gave it.
                            while (dr.Read())
                            {
                                appVersion.Version = dr.GetString(dr.GetOrdinal("VERSION_NUMBER"));
                            }
                            dr.Close();
                        }
                    }
                    conn.Close();
                }
                // Success is reported whenever the query ran without an exception, whether or not
                // a version row was found.
                response = ResponseFactory.GetResult<AppVersion>(RenmeraRestResponseCodes.Success);
                response.Details = appVersion;

            }
            catch (System.Exception e)
            {
                response = ResponseFactory.GetResult<AppVersion>(RenmeraRestResponseCodes.GeneralError);
                response.ErrorMessage = e.Message;
            }
            return response;
        }

        /// <summary>
        /// AutheticateUser, authenticate the user with supplied credentials, parameters passed base64 encoded
        /// Gets user by supplied login credentials, starts WSSession
        /// </summary>
        /// <param name="details">Login account, password basef64 encoded, port (practice id), client source</param>
        /// <returns>SessionId, DoctorCode</returns>
        public RestResponse<AuthResponseDetails> AuthenticateUser(AuthDetails details)
        {
            // All three fields must be non-empty; whitespace-only values pass this check and reach
            // the database lookup.
            if (string.IsNullOrEmpty(details.Login) || string.IsNullOrEmpty(details.Password) || string.IsNullOrEmpty(details.Port))
            {
                    return ResponseFactory.GetResult<AuthResponseDetails>(RenmeraRestResponseCodes.MandatoryParameterMissing);
            }
            try
            { 
                // This uses setConnectionString, while most other endpoints use
                // setDefaultConnectionString, so the credential lookup runs against the database
                // chosen by the given port.
                Renmera.Office.Data.OfficeDBConnection.setConnectionString(details.Port);
                // A null user means no match for the login and password and is reported as
                // AuthenticationFailure, not as an error.
                Renmera.Office.DataTransferObjects.User user = Renmera.Office.Data.User.GetUserByCredentials(details.Login, details.Password);
                if (user != null)
                {   //we have authenticated user
                    RestResponse<AuthResponseDetails> response = ResponseFactory.GetResult<AuthResponseDetails>(RenmeraRestResponseCodes.Success);
                    // The session is keyed on the user's ID and the practice port and is added to
                    // the shared WSSessionManager instance before its ID is returned, so that a
                    // later UpdateSession call can find it.
                    WSSession session = WSSessionRepository.startSessionForUser(user.UserID, details.Port);
                    WSSessionManager.Instance.addSession(session);
                    response.Details.SessionId = session.SessionId;
                    // DoctorId comes from the user's DoctorCode, not from the UserID the session
                    // was started with.
                    response.Details.DoctorId = user.DoctorCode;

                    return response;

                }
                else
                {
                    return ResponseFactory.GetResult<AuthResponseDetails>(RenmeraRestResponseCodes.AuthenticationFailure);
                }
            }
            catch (Exception e)
            {
                RestResponse<AuthResponseDetails> response = ResponseFactory.GetResult<AuthResponseDetails>(RenmeraRestResponseCodes.GeneralError);
                response.ErrorMessage = e.Message;

                return response;
            }
        }

        /// <summary>
        /// AddPatient, add patient (and update address if exists which is not in indicated as primary address)
        /// </summary>
        /// <param name="details">PatientDetails</param>
        /// <returns>PatientId</returns>
        public RestResponse<PatientDetails> AddPatient(PatientDetails details, string port)
        {
            // Given name, family name and clinic code are required. Gender is optional, but a
            // supplied value must be a letter, so a digit such as '1' is rejected with
            // MandatoryParameterMissing even though a value was given.
            if (string.IsNullOrEmpty(details.GivenName) || string.IsNullOrEmpty(details.FamilyName) ||
                (details.Gender != null && !Char.IsLetter((Char)details.Gender)) || string.IsNullOrEmpty(details.ClinicCode))
            {
                return ResponseFactory.GetResult<PatientDetails>(RenmeraRestResponseCodes.MandatoryParameterMissing);
            }
            try
            {
                // The port is not validated here. It only selects the database that
                // Patient.AddPatient writes to, and the PatientDetails returned by the data layer
                // replace the input as the response body.
                Renmera.Office.Data.OfficeDBConnection.setDefaultConnectionString(port);
                RestResponse<PatientDetails> response = ResponseFactory.GetResult<PatientDetails>(RenmeraRestResponseCodes.Success);
                response.Details = Renmera.Office.Data.Patient.AddPatient(details);

                return response;
            }
            catch (Exception e)
            {
                RestResponse<PatientDetails> response = ResponseFactory.GetResult<PatientDetails>(RenmeraRestResponseCodes.GeneralError);
                response.ErrorMessage = e.Message;

                return response;
            }
        }

        /// <summary>
        /// Returns the recalls of the practice selected by port without any input checks. The
        /// connection is configured outside the try block, so an exception there propagates to the
        /// caller instead of becoming a GeneralError response.
        /// </summary>
        public RestResponse<GetRecalls> GetRecalls(string port)
        {
            Renmera.Office.Data.OfficeDBConnection.setDefaultConnectionString(port);
            RestResponse<GetRecalls> response = ResponseFactory.GetResult<GetRecalls>(RenmeraRestResponseCodes.Success);
            try
            {   
                response.Details.Recalls = Renmera.Office.Data.Appointment.GetRecalls();

                return response;
            }
            catch (Exception e)
            {
                response = ResponseFactory.GetResult<GetRecalls>(RenmeraRestResponseCodes.GeneralError);
                response.ErrorMessage = e.Message;

                return response;
            }
        }

        public RestResponse<GetSchedules> GetSchedules(string doctorcode, string startdate, string enddate, string port)
        {
            // Only doctorcode and startdate are checked for presence; enddate is validated solely
            // by the format check further down.
            if (string.IsNullOrEmpty(doctorcode) || string.IsNullOrEmpty(startdate))//mandatory parameters
            {
                return ResponseFactory.GetResult<GetSchedules>(RenmeraRestResponseCodes.MandatoryParameterMissing);
            }

            try
            {
                // Trimming and upper-casing make ' abc' and 'ABC' select the same doctor, and the
                // normalised code is the one passed to Appointment.GetSchedules.
                doctorcode = doctorcode.Trim().ToUpper();
                // GetTreatingDoctorList also configures the connection for this port and rejects
                // codes longer than three characters. Any negative Result it returns is reported
                // here as DoctorNotFound, whatever code produced it.
                var doctorResponse = GetTreatingDoctorList(doctorcode, port);
                if (doctorResponse.Result < 0)//doctor code is not found
                {
                    return ResponseFactory.GetResult<GetSchedules>(RenmeraRestResponseCodes.DoctorNotFound);
                }
                // Both dates must parse with RequestFriendlyDateTimeFormat. StartDate is checked
                // before EndDate, so when both are bad only StartDate is named in the error.
                if (!Utils.IsDateTime(startdate, OfficeDBConnection.RequestFriendlyDateTimeFormat))
                {
                    return ResponseFactory.GetResult<GetSchedules>(RenmeraRestResponseCodes.ParameterWrongFormat, new String[] { "StartDate" });
                }
                if (!Utils.IsDateTime(enddate, OfficeDBConnection.RequestFriendlyDateTimeFormat))
                {
                    return ResponseFactory.GetResult<GetSchedules>(RenmeraRestResponseCodes.ParameterWrongFormat, new String[] { "EndDate" });
                }
                // The connection is set again after the doctor lookup, and the validated date
                // strings are passed to the data layer as they are.
                Renmera.Office.Data.OfficeDBConnection.setDefaultConnectionString(port);
                RestResponse<GetSchedules> response = ResponseFactory.GetResult<GetSchedules>(RenmeraRestResponseCodes.Success);
                response.Details.Schedules = Renmera.Office.Data.Appointment.GetSchedules(doctorcode, startdate, enddate);

                return response;
            }
            catch (Exception e)
            {
                RestResponse<GetSchedules> response = ResponseFactory.GetResult<GetSchedules>(RenmeraRestResponseCodes.GeneralError);
                response.ErrorMessage = e.Message;

                return response;
            }

        }

        /// <summary>
        /// GetPorts
        /// </summary>
        /// <returns>Return Renmera practice (medical centre) names and ports in format: PortId (integer), PracticeName (string)</returns>
        public RestResponse<GetPorts> GetPorts()
        {
            // ports collects practice rows from every session, and the same list is assigned to
            // each response built in the loop, so the response returned after the loop lists the
            // practices of all sessions.
            List<Ports> ports = new List<Ports>();
            RestResponse<GetPorts> response = ResponseFactory.GetResult<GetPorts>(RenmeraRestResponseCodes.Success);
            var sessions = DatabaseSessionHandler.GetSessions();//multiple networks in multiple clients communication servers posible
            // With no sessions the loop body never runs, so this GeneralError is returned without
            // an error message.
            if(sessions.Count == 0)//no network and no server installed
            {
                response = ResponseFactory.GetResult<GetPorts>(RenmeraRestResponseCodes.GeneralError);
            }
            try
            {
                foreach (var session in sessions)
                {
                    // Each session's ServerPort is formatted with the invariant culture and then
                    // selects that session's database, so each session's database is queried in
                    // turn.
                    OfficeDBConnection.setDefaultConnectionString(session.ServerPort.ToString(CultureInfo.InvariantCulture));
                    // The response is rebuilt for each session and only the last one is returned;
                    // earlier results survive only through the shared ports list.
                    response = ResponseFactory.GetResult<GetPorts>(RenmeraRestResponseCodes.Success);
                    using (var conn = OfficeDBConnection.OfficeDBConnectionFactory())
                    {
                        conn.Open();
                        using (var command = OfficeDBConnection.getPatientsCommand("select PRACTICE_NAME from PRACTICE", conn))
                        {
                            using (var dr = command.ExecuteReader())
                            {
                                // The ordinal is looked up once before rows are read. Every
                                // PRACTICE row becomes one Ports entry tagged with this session's
                                // port, so a database with several practice rows yields several
                                // entries with the same PortId.
                                int name = dr.GetOrdinal("PRACTICE_NAME");
                                while (dr.Read())
                                {
                                    var port = new Ports
                                    {
                                        PortId = session.ServerPort,
                                        PracticeName = dr.GetString(name)
                                    };
                                    ports.Add(port);
                                }
                                dr.Close();
                            }
                        }

                        conn.Close();
                    }
                    response.Details.Ports = ports;
                }
            }
            catch (System.Exception e)
            {
                // An exception in any session discards the practices already collected and returns
                // GeneralError with the exception message.
                response = ResponseFactory.GetResult<GetPorts>(RenmeraRestResponseCodes.GeneralError);
                response.ErrorMessage = e.Message;
            }
            return response;
        }

        /// <summary>
        /// (Temporary) method used to authenticate HealthConnect user using login and password in plain text
        /// </summary>
        public RestResponse<AuthResponseDetails> AuthenticateUserPlain(string login, string pswd, string port)
        {
            // Same flow as AuthenticateUser, but login, password and port arrive as separate
            // plain-text parameters instead of an AuthDetails object.
            if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(pswd) || string.IsNullOrEmpty(port))
            {   
                return ResponseFactory.GetResult<AuthResponseDetails>(RenmeraRestResponseCodes.MandatoryParameterMissing);
            }
            try
            {
                Renmera.Office.Data.OfficeDBConnection.setConnectionString(port);
                Renmera.Office.DataTransferObjects.User user = Renmera.Office.Data.User.GetUserByCredentials(login, pswd);
                if (user != null)
                {   //we have authenticated user
                    RestResponse<AuthResponseDetails> response = ResponseFactory.GetResult<AuthResponseDetails>(RenmeraRestResponseCodes.Success);
                    // As in AuthenticateUser, the session is registered with WSSessionManager
                    // before its ID is handed back.
                    WSSession session = WSSessionRepository.startSessionForUser(user.UserID, port);
                    WSSessionManager.Instance.addSession(session);
                    response.Details.SessionId = session.SessionId;
                    response.Details.DoctorId = user.DoctorCode;

                    return response;

                }
                else
                {
                    return ResponseFactory.GetResult<AuthResponseDetails>(RenmeraRestResponseCodes.AuthenticationFailure);
                }
            }
            catch (Exception e)
            {
                RestResponse<AuthResponseDetails> response = ResponseFactory.GetResult<AuthResponseDetails>(RenmeraRestResponseCodes.GeneralError);
                response.ErrorMessage = e.Message;

                return response;
            }
        }

        /// <summary>
        /// Updates (extend expires time)Session
        /// </summary>
        /// <param name="sessionid"></param>
        /// <returns>Message ID</returns>
        public RestResponse<DummyResponseDetails> UpdateSession(string sessionid)
        {
            if (string.IsNullOrEmpty(sessionid))
            {
                return ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.MandatoryParameterMissing);
            }
            try
            { 
                // checkSessionValidityWithUpdate looks the session up and extends its expiry in
                // one call, and a null result covers both unknown and expired IDs. No port is
                // needed because the lookup goes through the WSSessionManager instance that the
                // authenticate methods add sessions to.
                WSSession session = WSSessionManager.Instance.checkSessionValidityWithUpdate(sessionid);
                if (session == null)
                {   //invalid or expired session Id
                    return ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.InvalidSessionId);
                }
                return ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.Success);
            }
            catch (Exception e)
            {
                RestResponse<DummyResponseDetails> response = ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.GeneralError);
                response.ErrorMessage = e.Message;

                return response;
            }
        }

        /// <summary>
        /// Updates Recalls (Appointment type and date) and fills in parameter that indicates correspondance is sent
        /// </summary>
        /// <param name="recallid">Recall ID, must be larger than 0</param>
        /// <param name="message">Recall message, optional</param>
        /// <param name="port">int64, Practice Id</param>
        public RestResponse<DummyResponseDetails> UpdateRecalls(int recallid, string message, string port)
        {
            // Zero and negative IDs are rejected as missing. The message may be null or empty and
            // is passed on unchanged.
            if (recallid <= 0)
            {
                return ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.MandatoryParameterMissing);
            }
            Renmera.Office.Data.OfficeDBConnection.setDefaultConnectionString(port);
            RestResponse<DummyResponseDetails> response = ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.Success);
            try
            {
                // A false result means the data layer updated nothing; it is reported as
                // RecallNotUpdated, not as an error.
                bool result = Renmera.Office.Data.Appointment.UpdateRecalls(recallid, message);
                if (result == false)
                {   //appointment / recall was not updated
                    return ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.RecallNotUpdated);
                }
                return ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.Success);
            }
            catch (Exception e)
            {
                response = ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.GeneralError);
                response.ErrorMessage = e.Message;

                return response;
            }
        }

        /// <summary>
        /// Gets list of appointments based on supplied criteria - of course all parameters are optional but 
        /// multiple criteria minimises response, at least one criteria is required
        /// </summary>
        /// <param name="id">apointment id</param>
        /// <param name="startdate">start date</param>
        /// <param name="enddate">end date</param>
        /// <param name="patientid">patient id</param>
        /// <param name="status">1=available, 2=booked, 3=reserved</param>
        /// <param name="typeid">appointment type</param>
        /// <param name="doctorid">doctor</param>
        /// <param name="bulkmode">optional Y/N - Whem Y is supplied more than MAX_APPOINTMENTS_PER_REQUEST are retrieved () </param>
        /// <returns>List of Appointments</returns>
        public RestResponse<GetAppointmentListDetails> GetAppointmentList(string id, string startdate, string enddate, string patientid, string status, string typeid, string doctorid, 
                                                                          string bulkmode, string port)
        {
            // The result of TryParse is ignored, so an empty or unparseable id, patientid or
            // typeid leaves its uint at 0. For example, id "abc" is passed on as appointment ID 0.
            uint appointmentId;
            uint.TryParse(id, out appointmentId);
            uint pid;
            uint.TryParse(patientid, out pid);
            uint typeId;
            uint.TryParse(typeid, out typeId);
            // The doctor filter is optional. When present it is trimmed, upper-cased and checked
            // through GetTreatingDoctorList, and a negative Result ends the call with
            // DoctorNotFound before any appointment query.
            if (!string.IsNullOrEmpty(doctorid))
            {
                doctorid = doctorid.Trim().ToUpper();
                var doctorResponse = GetTreatingDoctorList(doctorid, port);
                if (doctorResponse.Result < 0)
                {
                    return ResponseFactory.GetResult<GetAppointmentListDetails>(RenmeraRestResponseCodes.DoctorNotFound);
                }
            }

            Renmera.Office.Data.OfficeDBConnection.setDefaultConnectionString(port);
            RestResponse<GetAppointmentListDetails> response = ResponseFactory.GetResult<GetAppointmentListDetails>(RenmeraRestResponseCodes.Success);
            try
            {
                // The count uses the same criteria as the fetch below. The method itself requires
                // no criterion, so all-empty filters reach the data layer as they are.
                int counter = Renmera.Office.Data.Appointment.GetAppointmentCount(appointmentId, startdate, enddate, pid, status, typeId, doctorid);
                // Bulk mode is on only when bulkmode trims and upper-cases to "Y". For example, a
                // count of 1500 with bulkmode null or "N" returns AppointmentsRefineCriteria,
                // while bulkmode " y " skips both checks and fetches all 1500.
                if (string.IsNullOrEmpty(bulkmode) || (!string.IsNullOrEmpty(bulkmode) && !bulkmode.Trim().ToUpper().Equals("Y")))
                {   //if no bulk mode then check
                    if (counter > MAX_APPOINTMENTS_PER_REQUEST)
                    {   //too many appointments - abort
                        return ResponseFactory.GetResult<GetAppointmentListDetails>(RenmeraRestResponseCodes.AppointmentsRefineCriteria);
                    }
                    // This negative-count check runs only outside bulk mode; in bulk mode the
                    // fetch below runs whatever the count.
                    if (counter < 0)
                    {   //any other db error -abort
                        return ResponseFactory.GetResult<GetAppointmentListDetails>(RenmeraRestResponseCodes.GeneralError);
                    }
                }
                // This fills the response created before the try block, so a successful fetch
                // returns Success with the appointment list.
                response.Details.Appointments = Renmera.Office.Data.Appointment.GetAppointments(appointmentId, startdate, enddate, pid, status, typeId, doctorid);
            }
            catch (Exception e)
            {
                response = ResponseFactory.GetResult<GetAppointmentListDetails>(RenmeraRestResponseCodes.GeneralError);
                response.ErrorMessage = e.Message;
            }
            return response;
        }

        public RestResponse<GetAppointmentTypeListDetails> GetAppointmentTypeList(string port)
        {
            try
            {
                RestResponse<GetAppointmentTypeListDetails> response = ResponseFactory.GetResult<GetAppointmentTypeListDetails>(RenmeraRestResponseCodes.Success);
                // Unlike most endpoints, this one configures the connection inside the try block,
                // so a failure there also becomes a GeneralError response.
                Renmera.Office.Data.OfficeDBConnection.setDefaultConnectionString(port);
                response.Details.Types = Renmera.Office.Data.Appointment.GetAppointmentTypes();

                return response;
            }
            catch (Exception e)
            {
                RestResponse<GetAppointmentTypeListDetails> response = ResponseFactory.GetResult<GetAppointmentTypeListDetails>(RenmeraRestResponseCodes.GeneralError);
                response.ErrorMessage = e.Message;

                return response;
            }
        }

        public RestResponse<GetTreatingDoctorListDetails> GetTreatingDoctorList(string id, string port)
        {
            Renmera.Office.Data.OfficeDBConnection.setDefaultConnectionString(port);
            RestResponse<GetTreatingDoctorListDetails> response = ResponseFactory.GetResult<GetTreatingDoctorListDetails>(RenmeraRestResponseCodes.Success);
            // Codes longer than three characters are rejected before any query. A null or empty id
            // is passed to GetTreatingDoctors unchanged.
            if (!string.IsNullOrEmpty(id) && id.Length > 3)
            {
                return ResponseFactory.GetResult<GetTreatingDoctorListDetails>(RenmeraRestResponseCodes.WrongDoctorCode);
            }
            try
            {
                var doctors = Renmera.Office.Data.Doctor.GetTreatingDoctors(id);
                // An empty doctor list is reported as DoctorNotFound, not as Success with an empty
                // list.
                if(doctors.Count == 0)
                {
                    return ResponseFactory.GetResult<GetTreatingDoctorListDetails>(RenmeraRestResponseCodes.DoctorNotFound);
                }
                response.Details.Doctors = doctors;
            }
            catch (Exception e)
            {
                response = ResponseFactory.GetResult<GetTreatingDoctorListDetails>(RenmeraRestResponseCodes.GeneralError);
                response.ErrorMessage = e.Message;
            }
            return response;
        }

        /// <summary>
        /// Returns the clinics of the practice selected by port without any input checks; only an
        /// exception from the data layer changes the result to GeneralError.
        /// </summary>
        public RestResponse<GetClinicDetails> GetClinics(string port)
        {
            Renmera.Office.Data.OfficeDBConnection.setDefaultConnectionString(port);
            RestResponse<GetClinicDetails> response = ResponseFactory.GetResult<GetClinicDetails>(RenmeraRestResponseCodes.Success);
            try
            {
                response.Details.Clinics = Renmera.Office.Data.Clinic.GetClinics();
            }
            catch (Exception e)
            {
                response = ResponseFactory.GetResult<GetClinicDetails>(RenmeraRestResponseCodes.GeneralError);
                response.ErrorMessage = e.Message;
            }
            return response;
        }

        /// <summary>
        /// The booking details are passed to the data layer without checks here; the only
        /// validation is the sign of the returned booking ID.
        /// </summary>
        public RestResponse<DummyResponseDetails> AppointmentReservation(BookingAppointmentDetails bookingAppointmentDetails, string port)
        {
            Renmera.Office.Data.OfficeDBConnection.setDefaultConnectionString(port);
            RestResponse<DummyResponseDetails> response = ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.Success);
            try
            {
                // A negative ID from ReserveAppointment means the booking was not reserved. Zero
                // or above counts as success, and the booking ID overwrites the Result value that
                // GetResult set.
                int bookId = Renmera.Office.Data.Appointment.ReserveAppointment(bookingAppointmentDetails);
                if (bookId < 0)
                {
                    response = ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.BookingNotReserved);
                }
                else
                {
                    response = ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.Success);
                    response.Result = bookId;
                }

            }
            catch (Exception e)
            {
                response = ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.GeneralError);
                response.ErrorMessage = e.Message;
            }
            return response;
        }

        /// <summary>
        /// Deletes or cancels the appointment with the given id in the practice selected by port;
        /// any id, including 0, is passed on unchanged.
        /// </summary>
        public RestResponse<DummyResponseDetails> DeleteCancelAppointment(uint id, string port)
        {
            Renmera.Office.Data.OfficeDBConnection.setDefaultConnectionString(port);
            RestResponse<DummyResponseDetails> response = ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.Success);
            try
            {
                bool result = Renmera.Office.Data.Appointment.DeleteAppointment(id);
                // A false result from the data layer is reported as AppointmentNotFound.
                if (!result)
                {
                    response = ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.AppointmentNotFound);
                }
            }
            catch (Exception e)
            {
                response = ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.GeneralError);
                response.ErrorMessage = e.Message;
            }
            return response;

        }


        public RestResponse<GetPatientListDetails> GetPatientList(string start, string rows, string patientid, string givenname, string familyname, string dob, string port)
        {
            uint startRow;
            // Parse failures leave start and rows at 0, which the range check then rejects; an
            // unparseable patientid becomes 0 and is passed on as is.
            uint.TryParse(start, out startRow);
            uint rowCount;
            uint.TryParse(rows, out rowCount);
            uint pid;
            uint.TryParse(patientid, out pid);

            try
            {
                // start must be at least 1 and rows between 1 and 100. For example, start "1" with
                // rows "150" returns MandatoryParameterMissing even though both values were
                // supplied.
                if (startRow < 1 || rowCount < 1 || rowCount > 100)
                {   //must have at least something
                    return ResponseFactory.GetResult<GetPatientListDetails>(RenmeraRestResponseCodes.MandatoryParameterMissing);
                }
                Renmera.Office.Data.OfficeDBConnection.setDefaultConnectionString(port);
                RestResponse<GetPatientListDetails> response = ResponseFactory.GetResult<GetPatientListDetails>(RenmeraRestResponseCodes.Success);
                // The name and date-of-birth filters go to the data layer as raw strings without
                // trimming or format checks.
                response.Details.Patients = Renmera.Office.Data.Patient.GetPatientList(startRow, rowCount, pid, givenname, familyname, dob);

                return response;
            }
            catch (Exception e)
            {
                RestResponse<GetPatientListDetails> response = ResponseFactory.GetResult<GetPatientListDetails>(RenmeraRestResponseCodes.GeneralError);
                response.ErrorMessage = e.Message;

                return response;
            }
        }
        
        /// <summary>
        /// Add patient attendance - update patient status in appointment, add clinic activity and create new progress notes entry with patient 
        /// initiated payment (if any).
        /// </summary>
        /// <param name="details">AppoitmentID in appointment needs to be greater than 0</param>
        /// <returns>Activity ID, Progress Notes Time and Date</returns>
        public RestResponse<AttendanceDetails> AddPatientAttendance(AttendanceDetails details, string port)
        {
            // AppointmentId and PatientId must be at least 1, and arrival time, doctor and clinic
            // code must be non-empty; any failed check returns MandatoryParameterMissing.
            if (details.AppointmentId < 1 ||  details.PatientId < 1 || string.IsNullOrEmpty(details.ArrivalDateTime) || 
                string.IsNullOrEmpty(details.DoctorId) || string.IsNullOrEmpty(details.ClinicCode))
            {
                return ResponseFactory.GetResult<AttendanceDetails>(RenmeraRestResponseCodes.MandatoryParameterMissing);
            }

            try
            {
                Renmera.Office.Data.OfficeDBConnection.setDefaultConnectionString(port);
                RestResponse<AttendanceDetails> response = ResponseFactory.GetResult<AttendanceDetails>(RenmeraRestResponseCodes.Success);
                // The appointment status is read first, so a second attendance for an appointment
                // already marked Attended returns PatientAlreadyAttended instead of adding another
                // activity and progress notes entry.
                AppointmentStatus status = Renmera.Office.Data.Attendance.GetAppointmentStatus(details.AppointmentId);
                if (status == AppointmentStatus.Attended)
                {
                    return ResponseFactory.GetResult<AttendanceDetails>(RenmeraRestResponseCodes.PatientAlreadyAttended);
                }
                // On success the AttendanceDetails returned by the data layer replace the request
                // details as the response body.
                response.Details = Renmera.Office.Data.Attendance.AddPatientAttendance(details);

                return response;
            }
            catch (Exception e)
            {
                RestResponse<AttendanceDetails> response = ResponseFactory.GetResult<AttendanceDetails>(RenmeraRestResponseCodes.GeneralError);
                response.ErrorMessage = e.Message;

                return response;
            }
        }

        public RestResponse<DummyResponseDetails> UpdatePatientDetails(PatientDetailsExt patientDetails, string port)
        {
            // Only PatientId is required here; which other fields get written is up to
            // Patient.UpdatePatientDetails, and a false result from it becomes
            // PatientDetailsNotUpdated.
            if (patientDetails.PatientId <= 0)
            {
                return ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.MandatoryParameterMissing);
            }

            // As in several other endpoints, the connection is configured outside the try block,
            // so an exception here reaches the caller directly.
            Renmera.Office.Data.OfficeDBConnection.setDefaultConnectionString(port);
            RestResponse<DummyResponseDetails> response = ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.Success);
            try
            {
                bool result = Renmera.Office.Data.Patient.UpdatePatientDetails(patientDetails);
                if (result == false)
                {   //patient details were not updated
                    return ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.PatientDetailsNotUpdated);
                }
                return ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.Success);
            }
            catch (Exception e)
            {
                response = ResponseFactory.GetResult<DummyResponseDetails>(RenmeraRestResponseCodes.GeneralError);
                response.ErrorMessage = e.Message;

                return response;
            }
        }
    }
}

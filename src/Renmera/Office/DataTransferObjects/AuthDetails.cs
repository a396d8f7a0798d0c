using System;
using System.Runtime.Serialization;
using System.Text;

namespace Renmera.Office.DataTransferObjects
{
    /// <summary>
    /// Login request. Login and Password travel base64-encoded (UTF-8); the properties give and
    /// take the plain text, null when the wire value is missing or not base64.
    /// </summary>
    [DataContract]
    public class AuthDetails
    {
        [DataMember(Name = "Login")]
        private string encodedLogin;

        [DataMember(Name = "Password")]
        private string encodedPassword;

        public string Login
        {
            get { return Decode(encodedLogin); }
            set { encodedLogin = Encode(value); }
        }

        public string Password
        {
            get { return Decode(encodedPassword); }
            set { encodedPassword = Encode(value); }
        }

        /// <summary>
        /// The practice's port (ServerPort of its [SessionN]), plain text.
        /// </summary>
        [DataMember]
        public string Port { get; set; }

        private static string Decode(string text)
        {
            try
            {
                return string.IsNullOrEmpty(text) ? null : Encoding.UTF8.GetString(Convert.FromBase64String(text));
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static string Encode(string text)
        {
            return text == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
    }

    /// <summary>
    /// Reply of a successful login: the new web session and the user's doctor code.
    /// </summary>
    [DataContract]
    public class AuthResponseDetails
    {
        [DataMember]
        public string SessionId { get; set; }

        [DataMember]
        public string DoctorId { get; set; }
    }

    /// <summary>
    /// A staff member who logged in.
    /// </summary>
    public class User
    {
        public string UserID { get; set; }
        public string DoctorCode { get; set; }
    }

    /// <summary>
    /// A web service session: its id, the practice port it belongs to and its last use.
    /// </summary>
    public class WSSession
    {
        public string SessionId { get; set; }
        public string UserId { get; set; }
        public int Port { get; set; }
        public DateTime LastActivity { get; set; }
    }

    /// <summary>
    /// A [SessionN] of CRS_App_Server.ini: a practice's port and its database path.
    /// </summary>
    public class DatabaseSession
    {
        public int ServerPort { get; set; }
        public string PatientsDatabasePath { get; set; }
    }
}

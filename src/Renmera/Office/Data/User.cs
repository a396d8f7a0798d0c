/*
 * Checks staff credentials against the Staff table of the database the thread has switched to. The
 * login is matched with case ignored on both sides and the password exactly, and only rows whose
 * Active is 'Y' count.
 */
using System.Data.Common;
using Renmera.Common;

namespace Renmera.Office.Data
{
    /// <summary>
    /// Staff logins of the current database.
    /// </summary>
    public class User
    {
        /// <summary>
        /// The active staff member with this login (any case) and password, or null.
        /// </summary>
        public static DataTransferObjects.User GetUserByCredentials(string login, string password)
        {
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(
                    "select Staff_ID, Doctor_Code from Staff where upper(Login) = upper(@Login) and Password = @Password and Active = 'Y'", conn))
                {
                    DbUtils.AddParameter(cmd, "Login", login);
                    DbUtils.AddParameter(cmd, "Password", password);
                    using (DbDataReader dr = cmd.ExecuteReader())
                    {
                        if (!dr.Read())
                        {
                            return null;
                        }
                        // Only the first matching row is read, and the query has no order, so if
                        // several staff share a login and password, which one comes back is not
                        // fixed. Staff_ID and Doctor_Code are returned trimmed.
                        return new DataTransferObjects.User { UserID = RestValues.Text(dr, 0), DoctorCode = RestValues.Text(dr, 1) };
                    }
                }
            }
        }
    }
}

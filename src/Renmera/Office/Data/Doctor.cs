/*
 * Reads treating and referral doctors from the Office database, each query on its own connection.
 * The list query builds its SQL and its parameter from the same optional code test. The two name
 * lookups share one generic helper and one SQL expression that joins title, given and family
 * names.
 */
using System.Collections.Generic;
using System.Data.Common;
using Renmera.Common;
using Renmera.Office.DataTransferObjects;

namespace Renmera.Office.Data
{
    /// <summary>
    /// Treating doctors (the practice's own) and referral doctors.
    /// </summary>
    public class Doctor
    {
        /// <summary>
        /// Null parts count as empty, and the inner trim removes the gap a missing title leaves:
        /// Title null, Given_Name 'G' and Family_Name 'F' give ' G', then 'G', then 'G F'; all
        /// three null give ''.
        /// </summary>
        private const string FullName = "trim(trim(coalesce(Title, '') || ' ' || coalesce(Given_Name, '')) || ' ' || coalesce(Family_Name, ''))";

        /// <summary>
        /// The active treating doctor with this code, or all of them when code is empty.
        /// </summary>
        public static List<TreatingDoctorDetails> GetTreatingDoctors(string code)
        {
            var doctors = new List<TreatingDoctorDetails>();
            string sql = "select Doctor_Code, Title, Given_Name, Family_Name, Provider_Number, Clinic_Code from Treating_Doctors where Active = 'Y'";
            // Checked again below when the parameter is added, so the @Doctor_Code placeholder and
            // its value are always present together.
            if (!string.IsNullOrEmpty(code))
            {
                sql += " and Doctor_Code = @Doctor_Code";
            }
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql + " order by Doctor_Code", conn))
                {
                    if (!string.IsNullOrEmpty(code))
                    {
                        // Trimmed and upper-cased before matching, so ' d1 ' finds the doctor
                        // stored as 'D1'.
                        DbUtils.AddParameter(cmd, "Doctor_Code", code.Trim().ToUpper());
                    }
                    using (DbDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            doctors.Add(new TreatingDoctorDetails
                            {
                                DoctorCode = RestValues.Text(dr, 0),
                                Title = RestValues.Text(dr, 1),
                                GivenName = RestValues.Text(dr, 2),
                                FamilyName = RestValues.Text(dr, 3),
                                ProviderNumber = RestValues.Text(dr, 4),
                                ClinicCode = RestValues.Text(dr, 5)
                            });
                        }
                    }
                }
            }
            return doctors;
        }

        /// <summary>
        /// Full name of the treating doctor with this HPI-I and code; "" when there is none.
        /// </summary>
        public string GetTreatingDoctorsName(string hpii, string doctorCode)
        {
            // Both HPII and the doctor code must match; a row matching only one of them is not
            // returned.
            return GetName("select " + FullName + " from Treating_Doctors where HPII = @HPII and Doctor_Code = @ID", hpii, doctorCode);
        }

        /// <summary>
        /// Full name of the referral doctor with this HPI-I and id; "" when there is none.
        /// </summary>
        public string GetReferalDoctorsName(string hpii, int referralDoctorId)
        {
            return GetName("select " + FullName + " from Referral_Doctors where HPII = @HPII and Referral_Doctor_ID = @ID", hpii, referralDoctorId);
        }

        /// <summary>
        /// Generic so a string doctor code and an int referral id share one path; ExecuteScalar
        /// returns null when no doctor matches, and that becomes ''.
        /// </summary>
        private static string GetName<T>(string sql, string hpii, T id)
        {
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql, conn))
                {
                    DbUtils.AddParameter(cmd, "HPII", hpii);
                    DbUtils.AddParameter(cmd, "ID", id);
                    object name = cmd.ExecuteScalar();
                    return name == null || name is System.DBNull ? "" : ((string)name).Trim();
                }
            }
        }
    }
}

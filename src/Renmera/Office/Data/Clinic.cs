/*
 * Lists the active clinics of the Office database, one details object per row in Clinic_Code
 * order, on a connection opened and closed within the call.
 */
using System.Collections.Generic;
using System.Data.Common;
using Renmera.Office.DataTransferObjects;

namespace Renmera.Office.Data
{
    /// <summary>
    /// The practice's clinics (branches).
    /// </summary>
    public class Clinic
    {
        /// <summary>
        /// The active clinics, with their first phone number given.
        /// </summary>
        public static List<ClinicDetails> GetClinics()
        {
            var clinics = new List<ClinicDetails>();
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                // coalesce returns the first non-null of the three phone columns: with
                // Phone_Number_1 null and Phone_Number_2 set, the second is used. The reader
                // ordinals below follow this select list, so changing the columns means changing
                // both.
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(
                    "select Clinic_Code, Clinic_Name, Address, Suburb, State, Postcode, coalesce(Phone_Number_1, Phone_Number_2, Phone_Number_3) " +
                    "from Clinics where Active = 'Y' order by Clinic_Code", conn))
                using (DbDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        clinics.Add(new ClinicDetails
                        {
                            ClinicCode = RestValues.Text(dr, 0),
                            ClinicName = RestValues.Text(dr, 1),
                            Address = RestValues.Text(dr, 2),
                            Suburb = RestValues.Text(dr, 3),
                            State = RestValues.Text(dr, 4),
                            Postcode = RestValues.Text(dr, 5),
                            PhoneNumber = RestValues.Text(dr, 6)
                        });
                    }
                }
            }
            // Empty when no clinic is active.
            return clinics;
        }
    }
}

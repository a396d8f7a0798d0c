/*
 * Reads and writes patient rows in the Office database that OfficeDBConnectionString currently
 * names, so the calling thread must switch to the practice's database first. GetPatientList adds a
 * where clause and a parameter for each filter that is set, then pages the result with Firebird's
 * ROWS clause. AddPatient and UpdatePatientDetails share AddDetailParameters for the columns both
 * statements bind, and each keeps Name, the joined given and family name, in step. Each call opens
 * and disposes its own connection.
 */
using System.Collections.Generic;
using System.Data.Common;
using Renmera.Common;
using Renmera.Office.DataTransferObjects;

namespace Renmera.Office.Data
{
    /// <summary>
    /// Patients of the current database: the REST service's list, add and update.
    /// </summary>
    public partial class Patient
    {
        /// <summary>
        /// This order must match the reader indexes in GetPatientList (0 Patient_ID through 15
        /// Do_Not_Send_SMS) and the value list of AddPatient's insert, so a column moved or added
        /// here must be moved or added there too.
        /// </summary>
        private const string PatientColumns = "Patient_ID, Title, Given_Name, Family_Name, Gender, Date_Of_Birth, Clinic_Code, Address, Suburb, State, " +
                                              "Postcode, Home_Phone, Work_Phone, Mobile_Phone, Email, Do_Not_Send_SMS";

        /// <summary>
        /// One page of patients in id order: rows patients from the start-th (1 = first) of those
        /// matching the filters given (id; given and family name by their start, any case; date of
        /// birth yyyy-MM-dd).
        /// </summary>
        public static List<PatientDetailsExt> GetPatientList(uint start, uint rows, uint patientId, string givenName, string familyName, string dob)
        {
            var patients = new List<PatientDetailsExt>();
            // Starts with a condition that is always true, so each filter can be added as another
            // "and" clause whether or not one came before it.
            string where = " where 1 = 1";
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    if (patientId > 0)
                    {
                        where += " and Patient_ID = @Patient_ID";
                        DbUtils.AddParameter(cmd, "Patient_ID", (int)patientId);
                    }
                    if (!string.IsNullOrEmpty(givenName))
                    {
                        where += " and upper(Given_Name) starting with @Given_Name";
                        // Names are trimmed and upper-cased to match upper(...) starting with, so
                        // "jo " finds Jo, John and JOANNE. A name of only spaces trims to empty,
                        // and starting with an empty string lets every non-null name through.
                        DbUtils.AddParameter(cmd, "Given_Name", givenName.Trim().ToUpper());
                    }
                    if (!string.IsNullOrEmpty(familyName))
                    {
                        where += " and upper(Family_Name) starting with @Family_Name";
                        DbUtils.AddParameter(cmd, "Family_Name", familyName.Trim().ToUpper());
                    }
                    if (!string.IsNullOrEmpty(dob))
                    {
                        where += " and Date_Of_Birth = @Date_Of_Birth";
                        // dob is not empty here, so ParseDateTime either returns a value or throws
                        // FormatException. .Date drops any time, so "1980-05-01T10:30" filters on
                        // 1 May 1980.
                        DbUtils.AddParameter(cmd, "Date_Of_Birth", RestValues.ParseDateTime(dob).Value.Date);
                    }
                    cmd.CommandText = "select " + PatientColumns + " from Patients" + where + " order by Patient_ID rows @First to @Last";
                    // ROWS m TO n counts from 1 and includes both ends, so start 21 with rows 10
                    // gives rows 21 to 30. The end is summed in long, so it cannot wrap as uint
                    // arithmetic would.
                    DbUtils.AddParameter(cmd, "First", (long)start);
                    DbUtils.AddParameter(cmd, "Last", (long)start + rows - 1);
                    using (DbDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // Gender keeps only its first character. It is null when the column is
                            // null or blank once trimmed.
                            string gender = RestValues.Text(dr, 4);
                            patients.Add(new PatientDetailsExt
                            {
                                PatientId = dr.GetInt32(0),
                                Title = RestValues.Text(dr, 1),
                                GivenName = RestValues.Text(dr, 2),
                                FamilyName = RestValues.Text(dr, 3),
                                Gender = string.IsNullOrEmpty(gender) ? (char?)null : gender[0],
                                DateOfBirth = RestValues.FormatDate(dr, 5),
                                ClinicCode = RestValues.Text(dr, 6),
                                Address = RestValues.Text(dr, 7),
                                Suburb = RestValues.Text(dr, 8),
                                State = RestValues.Text(dr, 9),
                                Postcode = RestValues.Text(dr, 10),
                                HomePhone = RestValues.Text(dr, 11),
                                WorkPhone = RestValues.Text(dr, 12),
                                MobilePhone = RestValues.Text(dr, 13),
                                Email = RestValues.Text(dr, 14),
                                DoNotSendSMS = RestValues.Text(dr, 15)
                            });
                        }
                    }
                }
            }
            return patients;
        }

        /// <summary>
        /// Stores a new patient and returns it with its new PatientId.
        /// </summary>
        public static PatientDetails AddPatient(PatientDetails details)
        {
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                // The id is drawn from the generator before the insert, so the returned details
                // get it without reading the row back. Generator values are not rolled back, so a
                // failed insert still uses up the number.
                int id = RestValues.NextId(conn, null, "GEN_PATIENT_ID");
                // Do_Not_Send_SMS is cut from the shared list, so the insert leaves it out. Name
                // is appended last to pair with @Name at the end of the values.
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(
                    "insert into Patients (" + PatientColumns.Replace(", Do_Not_Send_SMS", "") + ", Name) values (@Patient_ID, @Title, @Given_Name, " +
                    "@Family_Name, @Gender, @Date_Of_Birth, @Clinic_Code, @Address, @Suburb, @State, @Postcode, @Home_Phone, @Work_Phone, " +
                    "@Mobile_Phone, @Email, @Name)", conn))
                {
                    DbUtils.AddParameter(cmd, "Patient_ID", id);
                    AddDetailParameters(cmd, details);
                    // GivenName and FamilyName must not be null, as both are trimmed here. The
                    // result is "given family", for example "Ann Lee".
                    DbUtils.AddParameter(cmd, "Name", details.GivenName.Trim() + " " + details.FamilyName.Trim());
                    cmd.ExecuteNonQuery();
                }
                details.PatientId = id;
                return details;
            }
        }

        /// <summary>
        /// Updates the members given (not null) of a stored patient; false when no patient has
        /// the id.
        /// </summary>
        public static bool UpdatePatientDetails(PatientDetailsExt details)
        {
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                // Each coalesce keeps the stored value when its parameter is null, so a member
                // left null in details leaves that column unchanged.
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(
                    "update Patients set Title = coalesce(@Title, Title), Given_Name = coalesce(@Given_Name, Given_Name), " +
                    "Family_Name = coalesce(@Family_Name, Family_Name), Gender = coalesce(@Gender, Gender), " +
                    "Date_Of_Birth = coalesce(@Date_Of_Birth, Date_Of_Birth), Clinic_Code = coalesce(@Clinic_Code, Clinic_Code), " +
                    "Address = coalesce(@Address, Address), Suburb = coalesce(@Suburb, Suburb), State = coalesce(@State, State), " +
                    "Postcode = coalesce(@Postcode, Postcode), Home_Phone = coalesce(@Home_Phone, Home_Phone), " +
                    "Work_Phone = coalesce(@Work_Phone, Work_Phone), Mobile_Phone = coalesce(@Mobile_Phone, Mobile_Phone), " +
                    "Email = coalesce(@Email, Email), Do_Not_Send_SMS = coalesce(@Do_Not_Send_SMS, Do_Not_Send_SMS) " +
                    "where Patient_ID = @Patient_ID", conn))
                {
                    AddDetailParameters(cmd, details);
                    // Only the first character is stored, upper-cased, so " yes" becomes "Y". A
                    // null or empty value keeps the stored flag.
                    DbUtils.AddParameter(cmd, "Do_Not_Send_SMS", string.IsNullOrEmpty(details.DoNotSendSMS) ? null : details.DoNotSendSMS.Trim().ToUpper().Substring(0, 1));
                    DbUtils.AddParameter(cmd, "Patient_ID", details.PatientId);
                    // No row changed means no patient has this id, and the Name rebuild below is
                    // skipped.
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        return false;
                    }
                }
                // Name follows the given and family names.
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(
                    "update Patients set Name = trim(coalesce(Given_Name, '') || ' ' || coalesce(Family_Name, '')) where Patient_ID = @Patient_ID", conn))
                {
                    // The rebuild reads the columns as the first update left them, so changing
                    // only the given name still yields the full name: "Ann" with a stored "Lee"
                    // gives "Ann Lee". trim drops the joining space when one part is null or
                    // empty.
                    DbUtils.AddParameter(cmd, "Patient_ID", details.PatientId);
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
        }

        /// <summary>
        /// Binds the parameters that both the insert and the update name. The callers add
        /// Patient_ID, Name and Do_Not_Send_SMS. A date of birth in neither request format throws
        /// FormatException before the insert or update runs, and an empty one binds null.
        /// </summary>
        private static void AddDetailParameters(DbCommand cmd, PatientDetails details)
        {
            DbUtils.AddParameter(cmd, "Title", details.Title);
            DbUtils.AddParameter(cmd, "Given_Name", details.GivenName);
            DbUtils.AddParameter(cmd, "Family_Name", details.FamilyName);
            // Gender is upper-cased, so 'f' is stored as "F".
            DbUtils.AddParameter(cmd, "Gender", details.Gender == null ? null : char.ToUpper(details.Gender.Value).ToString());
            DbUtils.AddParameter(cmd, "Date_Of_Birth", RestValues.ParseDateTime(details.DateOfBirth));
            DbUtils.AddParameter(cmd, "Clinic_Code", details.ClinicCode);
            DbUtils.AddParameter(cmd, "Address", details.Address);
            DbUtils.AddParameter(cmd, "Suburb", details.Suburb);
            DbUtils.AddParameter(cmd, "State", details.State);
            DbUtils.AddParameter(cmd, "Postcode", details.Postcode);
            DbUtils.AddParameter(cmd, "Home_Phone", details.HomePhone);
            DbUtils.AddParameter(cmd, "Work_Phone", details.WorkPhone);
            DbUtils.AddParameter(cmd, "Mobile_Phone", details.MobilePhone);
            DbUtils.AddParameter(cmd, "Email", details.Email);
        }
    }
}

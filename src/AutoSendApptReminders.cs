/*
 * Sends appointment reminders for each reminder schedule, at most once a day, in every office
 * database the config lists. ProcessMessages walks those databases and calls SendMessages.
 * SendMessages opens one connection and one transaction per database and selects active schedules
 * whose time of day has passed and that have no history row for today. For each schedule it calls
 * SendScheduledApptReminders and then InsertProcessedSchedule. SendScheduledApptReminders reads
 * the matching appointments, fills each template's merge fields, records the message and its
 * patient row through MessageRecorder, and stamps the appointment's SMS sent time. All writes
 * share the one transaction, so a failure anywhere undoes that database's whole run.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using Renmera.Common;
using Renmera.Office.Data;
using QuasaTia;

namespace PelraLin
{
    /// <summary>
    /// The interval is fixed at 60 seconds, and ReadTimerConfigValues reads nothing, so the class
    /// has no settings to load.
    /// </summary>
    public class AutoSendApptReminders : IMessageProcessor
    {
        /// <summary>
        /// Each placeholder is swapped by plain text replacement, so every occurrence of a tag is
        /// filled and a template that lacks a tag is left as it is. The 12-hour tag is not a prefix
        /// of the 24-hour one because of its closing '&gt;', so the order of the two replacements
        /// does not matter. For a start at 2:05 PM the first tag becomes 'dd/MM/yyyy at 02:05 PM'
        /// and the second becomes '... at 14:05'. The '/' and the AM/PM text follow the current
        /// culture.
        /// </summary>
        private void PopulateMergeFields(DateTime aDatetime, string aDoctor, string aClinicName, string aClinicPhone, ref string aMessage)
        {
            aMessage = aMessage.Replace("<Appt Date/Time>", aDatetime.ToString("dd/MM/yyyy") + " at " + aDatetime.ToString("hh:mm tt"));
            aMessage = aMessage.Replace("<Appt Date/Time (24hr)>", aDatetime.ToString("dd/MM/yyyy") + " at " + aDatetime.ToString("HH:mm"));
            aMessage = aMessage.Replace("<Dr Name>", aDoctor);
            aMessage = aMessage.Replace("<Clinic Name>", aClinicName);
            aMessage = aMessage.Replace("<Clinic Phone>", aClinicPhone);
        }

        /// <summary>
        /// Writes a history row stamped with the database's current time. The schedule query in
        /// SendMessages skips any schedule with a history row dated today, so this row keeps the
        /// schedule from running again on later ticks that day. The key comes from the
        /// Rem_Schedule_Hist_ID_Gen generator.
        /// </summary>
        private void InsertProcessedSchedule(DbConnection conn, DbTransaction trans, int ReminderScheduleID)
        {
            const string sqlUpdate = "insert into Reminder_Schedule_History(Reminder_Schedule_History_ID, Reminder_Schedule_ID, Date_Processed) " +
                                                                       "values(Gen_ID(Rem_Schedule_Hist_ID_Gen, 1), @Reminder_Schedule_ID, current_timestamp) " +
                                                                       "";

            using (DbCommand cmdUpdate = OfficeDBConnection.getPatientsCommand(sqlUpdate, conn))
            {
                // Binding the command to the run's transaction means the history row is committed
                // or rolled back together with the reminders it marks.
                cmdUpdate.Transaction = trans;

                DbUtils.AddParameter<int>(cmdUpdate, "Reminder_Schedule_ID", ReminderScheduleID);

                cmdUpdate.ExecuteNonQuery();

            }
        }

        /// <summary>
        /// The reminder query only takes appointments whose SMS_Sent_DateTime is null, so this
        /// stamp keeps the appointment from being reminded again. That holds even for another
        /// schedule covering the same appointment type later in the same transaction.
        /// </summary>
        private void UpdateAppointmentSMS_Sent_Datetime(DbConnection conn, DbTransaction trans, int AppointmentID)
        {
            const string sqlUpdate = "Update Unified_Appointments set SMS_Sent_Datetime = Current_Timestamp " +
                                                                       "where Appointment_ID = @Appointment_ID " +
                                                                       "";

            using (DbCommand cmdUpdate = OfficeDBConnection.getPatientsCommand(sqlUpdate, conn))
            {
                cmdUpdate.Transaction = trans;

                DbUtils.AddParameter<int>(cmdUpdate, "Appointment_ID", AppointmentID);

                cmdUpdate.ExecuteNonQuery();

            }
        }

        /// <summary>
        /// Writes one reminder for each appointment the schedule covers. An appointment is taken
        /// only when its type is linked to the schedule, its status code is not 'CA', it allows SMS
        /// and is not yet stamped, its patient allows SMS and is not 'DEC', and a number is found.
        /// Its start date must also equal today plus the schedule's Days_Before. With Days_Before =
        /// 2, a run picks appointments starting two calendar days later, at any time of day.
        /// </summary>
        private void SendScheduledApptReminders(DbConnection conn, DbTransaction trans, int ReminderScheduleID)
        {
            // The subquery keeps one template per appointment with rows 1 to 1, choosing by
            // descending type ID among the clinic's template for the appointment's type and its
            // templates with a null type. It yields null when there is none. The number is the
            // mobile phone if non-empty, else the home phone, then the work phone, each only when
            // it starts with '04' or '614'. The where clause repeats that test, so no row comes
            // back with an empty number. The doctor name is trimmed from coalesced parts, so a
            // missing doctor gives '' rather than null.
            const string sqlScheduledAppts = "select S.Reminder_Schedule_ID, Appt.Appointment_ID, Appt.Clinic_Code, P.Patient_ID, " +
                                             "    (select S.SMS_Message" +
                                             "    from Appointment_SMS S" +
                                             "    where S.Clinic_Code = Appt.Clinic_Code" +
                                             "    and (S.Appointment_Type_ID = Appt.Appointment_Type_ID or S.Appointment_Type_ID is null) " +
                                             "    order by S.Appointment_Type_ID desc" +
                                             "    rows 1 to 1) as SMS_Message, " +
                                             "    Appt.Staff_ID, " +
                                             "    case " +
                                             "        when coalesce(P.Mobile_Phone, '') <> '' then P.Mobile_Phone " +
                                             "        when P.Home_Phone like '04%' or P.Home_Phone like '614%' then P.Home_Phone " +
                                             "        when P.Work_Phone like '04%' or P.Work_Phone like '614%' then P.Work_Phone " +
                                             "        else '' " +
                                             "    end as Mobile_Phone, " +
                                             "    Appt.Start_Point, Appt.End_Point, " +
                                             "   trim(trim(coalesce(Doc.Title, '')) || ' ' || coalesce(Doc.Given_Name, '') || ' ' || coalesce(Doc.Family_Name, '')) as Doc_Full_Name, " +
                                             "    C.Clinic_Name, coalesce(C.Phone_Number_1, C.Phone_Number_2, C.Phone_Number_3, '') as Clinic_Phone " +
                                             "from Reminder_Schedule S " +
                                             "inner join Lookup_Values Reminder_Type on Reminder_Type.Category_ID = 15  " +
                                             "                                      and Reminder_Type.Value_ID = S.Reminder_Type " +
                                             "                                      and Reminder_Type.Category_Value_ID = 0 " +
                                             "inner join Reminder_Schedule_Types T on T.Reminder_Schedule_ID = S.Reminder_Schedule_ID " +
                                             "inner join Unified_Appointments Appt on Appt.Appointment_Type_ID = T.Appointment_Type_ID " +
                                             "                                    and Appt.SMS_Sent_DateTime is null " +
                                             "                                    and Appt.Status_Code <> 'CA' " +
                                             "                                    and Appt.Allow_SMS = 'Y' " +
                                             "inner join Patients P on P.Patient_ID = Appt.Patient_ID and P.Do_Not_Send_SMS = 'N' and P.Status_Code <> 'DEC' " +
                                             "inner join Clinics C on C.Clinic_Code = Appt.Clinic_Code " +
                                             "left join Treating_Doctors Doc on Doc.Doctor_Code = Appt.Doctor_Code " +
                                             "where S.Reminder_Schedule_ID = @Reminder_Schedule_ID " +
                                             "and ( " +
                                             "       (P.Mobile_Phone is not null and P.Mobile_Phone <> '') " +
                                             "       or P.Home_Phone like '04%' or P.Home_Phone like '614%' " +
                                             "       or P.Work_Phone like '04%' or P.Work_Phone like '614%' " +
                                             "   ) " +
                                             "and cast(Appt.Start_Point as Date) = cast(dateadd(day, S.Days_Before, current_timestamp) as date) " +
                                             "and S.Active = 'Y' and S.Is_Deleted = 'N' " +
                                             "order by S.reminder_Schedule_ID, Appt.Appointment_ID, Appt.Clinic_Code, P.Patient_ID " +
                                             "";

            //go through appts, get message for each type of appt for branch, 
            //   if all good record sms in messages and message_patients, 
            //   update sms sent flag and move on to next appt
            using (DbCommand cmdScheduledAppts = OfficeDBConnection.getPatientsCommand(sqlScheduledAppts, conn))
            {
                // Sharing the caller's transaction keeps the reads and writes of one database run
                // together. An appointment stamped for an earlier schedule in this run is
                // therefore already excluded for later ones.
                cmdScheduledAppts.Transaction = trans;

                DbUtils.AddParameter<int>(cmdScheduledAppts, "Reminder_Schedule_ID", ReminderScheduleID);

                using (DbDataReader readerScheduledAppts = cmdScheduledAppts.ExecuteReader())
                {
                    while (readerScheduledAppts.Read())
                    {
                        int AppointmentID = readerScheduledAppts.GetInt32(readerScheduledAppts.GetOrdinal("appointment_id"));
                        int PatientID = readerScheduledAppts.GetInt32(readerScheduledAppts.GetOrdinal("patient_id"));
                        string clinicCode = readerScheduledAppts.GetString(readerScheduledAppts.GetOrdinal("clinic_code"));
                        string staffID = readerScheduledAppts.GetString(readerScheduledAppts.GetOrdinal("staff_id"));
                        // An appointment whose clinic has no template for its type and no default
                        // one gets no reminder; the other appointments still do.
                        if (readerScheduledAppts.IsDBNull(readerScheduledAppts.GetOrdinal("SMS_Message")))
                            continue;
                        string smsMessage = readerScheduledAppts.GetString(readerScheduledAppts.GetOrdinal("SMS_Message"));
                        string MobilePhone = readerScheduledAppts.GetString(readerScheduledAppts.GetOrdinal("Mobile_Phone"));
                        // Stays 0 unless InsertMessages hands back a new ID through its out
                        // parameter; the patient row is only written for a positive ID.
                        int messageID = 0;
                        DateTime start_point = readerScheduledAppts.GetDateTime(readerScheduledAppts.GetOrdinal("Start_Point"));
                        string doc_full_name = readerScheduledAppts.GetString(readerScheduledAppts.GetOrdinal("Doc_Full_Name"));
                        string clinic_name = readerScheduledAppts.GetString(readerScheduledAppts.GetOrdinal("Clinic_Name"));
                        string clinic_phone = readerScheduledAppts.GetString(readerScheduledAppts.GetOrdinal("Clinic_Phone"));

                        PopulateMergeFields(start_point, doc_full_name, clinic_name, clinic_phone, ref smsMessage);

                        // The message is stored under the clinic and staff ID with the reminder
                        // category and this schedule's ID.
                        MessageRecorder.InsertMessages(conn, trans, SMS_Type.Send, clinicCode, staffID, smsMessage, 
                                                       (int)MessageCategory.Reminder, ReminderScheduleID, out messageID);
                        // When no message ID comes back, no patient row is written, but the
                        // appointment is still stamped below.
                        if (messageID > 0)
                        {
                            QuasaTia.Recipient recipient = new Recipient();
                            recipient.Appointment_ID = AppointmentID;
                            recipient.Message_Patient_ID = PatientID;
                            recipient.Patient_ID = PatientID;
                            // The number goes in as the query returned it; no international
                            // conversion is done here.
                            recipient.Mobile_Number = MobilePhone;

                            MessageRecorder.InsertMessagePatients(conn, trans, SMS_Type.Send, messageID, false, recipient, AppointmentID, -1);
                        }

                        // This point is reached for every row that had a template, so only
                        // appointments skipped for lacking a template stay unstamped for later
                        // schedules.
                        UpdateAppointmentSMS_Sent_Datetime(conn, trans, AppointmentID);
                    }
                }
            }
        }

        /// <summary>
        /// Nothing to read, because the interval below is a constant.
        /// </summary>
        public void ReadTimerConfigValues()
        {
        }

        /// <summary>
        /// The timer multiplies this by 1000, so schedules are checked every 60 000 ms and a
        /// schedule is picked up on the first check at or after its time.
        /// </summary>
        public int TimerIntervalInSeconds()
        {
            return 60;
        }

        /// <summary>
        /// The path is stored in the static connection string just before the factory builds the
        /// connection from it.
        /// </summary>
        private void SendMessages(string superPlusDatabasePath)
        {
            // Times are compared as minutes since midnight. A schedule at 08:30 is 60 * 8 + 30 =
            // 510 and becomes due once the clock reaches 510, so any tick from then until midnight
            // picks it up, unless a history row dated today exists. The 'Now' literal cast to a
            // date gives the server's current date.
            const string sqlScheduledApptReminders = "select S.Reminder_Schedule_ID, Extract(Hour from S.Scheduled_Time) || ':' || Extract(Minute from S.Scheduled_Time) as Scheduled_Time, " +
                                                    "    Reminder_Type.Description as Reminder_Type " +
                                                    "from Reminder_Schedule S " +
                                                    "inner join Lookup_Values Reminder_Type on Reminder_Type.Category_ID = 15 and Reminder_Type.Category_Value_ID = 0 and Reminder_Type.Value_ID = S.Reminder_Type " +
                                                    "where " +
                                                    "    (60 * Extract(Hour from S.Scheduled_Time) + Extract(Minute from S.Scheduled_Time) <= " +
                                                    "    60 * Extract(Hour from Current_Timestamp) + Extract(Minute from Current_Timestamp)) " +
                                                    "and S.Active = 'Y' and S.Is_Deleted = 'N' " +
                                                    "and not exists( " +
                                                    "   select 1 " +
                                                    "   from Reminder_Schedule_History H " +
                                                    "   where H.Reminder_Schedule_ID = S.Reminder_Schedule_ID " +
                                                    "   and cast(Date_Processed as Date) = cast('Now' as Date) " +
                                                    ") " +
                                                    "";

            OfficeDBConnection.OfficeDBConnectionString = superPlusDatabasePath;
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                ZedLog.Log(LogCategory.Diagnostic, "Begin AutoSendApptReminders.SendMessages");

                conn.Open();
                // One transaction spans every schedule of this database. Any failure rolls back
                // all reminders, stamps and history rows from this run, so those schedules stay
                // unprocessed and are tried again on the next tick.
                DbTransaction trans = conn.BeginTransaction();

                try
                {
                    using (DbCommand cmdAutoSendAppts = OfficeDBConnection.getPatientsCommand(sqlScheduledApptReminders, conn))
                    {
                        cmdAutoSendAppts.Transaction = trans;

                        using (DbDataReader readerAutoSendAppts = cmdAutoSendAppts.ExecuteReader())
                        {
                            while (readerAutoSendAppts.Read())
                            {
                                int Reminder_Schedule_ID = readerAutoSendAppts.GetInt32(readerAutoSendAppts.GetOrdinal("reminder_schedule_id"));

                                SendScheduledApptReminders(conn, trans, Reminder_Schedule_ID);
                                // once a reminder_schedule has been processed we need to make sure we don't process it again.
                                InsertProcessedSchedule(conn, trans, Reminder_Schedule_ID);
                            }


                        }

                    }

                    trans.Commit();

                    ZedLog.Log(LogCategory.Diagnostic, "End AutoSendApptReminders.SendMessages");
                }
                catch (Exception e)
                {
                    // The error is logged and not rethrown, so ProcessMessages goes on to the next
                    // database.
                    trans.Rollback();

                    ZedLog.LogError(e, "AutoSendApptReminders.SendMessages");
                }
            }
        }

        /// <summary>
        /// Databases are handled one after another. An exception outside the try in SendMessages,
        /// such as from conn.Open, ends this loop and is logged, so the remaining databases wait
        /// for the next tick.
        /// </summary>
        public void ProcessMessages()
        {
            try
            {
                ZedLog.Log(LogCategory.Diagnostic, "Begin AutoSendApptReminders.ProcessMessages");
                List<string> superPlusDatabases = Config.GetOfficeDatabases();

                foreach (var superPlusDatabasePath in superPlusDatabases)
                {
                    SendMessages(superPlusDatabasePath);
                }

                ZedLog.Log(LogCategory.Diagnostic, "End AutoSendApptReminders.ProcessMessages");
            }
            catch (Exception e)
            {
                ZedLog.LogError(e, "AutoSendApptReminders.ProcessMessages");
            }
        }
    }
}

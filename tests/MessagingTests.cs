/*
 * Drives the messaging code against the test database and fake network endpoints. Helpers insert
 * clinics, SMS settings, patients and appointments through Db. Text is pushed through MultiUseWS,
 * Sender, Receiver and AutoSendApptReminders, and the newest Message_Patients row for a message
 * text is read back. Unique gives each test random codes and texts, so its rows stay apart in the
 * shared database, since Row and Due select by message text alone. Gateway threads record every
 * request for later assertions. Tests that touch the database begin with TestEnv.Init.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using QuasaTia;
using Renmera.Common;
using Renmera.Office.Data;
using Xunit;

namespace PelraLin.Tests
{
    /// <summary>
    /// SMS and e-mail: MultiUseWS, Sender, AutoSendApptReminders, Receiver with AutoCancelAppointment,
    /// and the gateway clients, each gateway being a local HttpListener named in the clinic's settings.
    /// </summary>
    public class MessagingTests
    {
        /// <summary>
        /// A gateway on 127.0.0.1: answers each request through the responder and keeps the
        /// requests (method, path, body).
        /// </summary>
        class Gateway : IDisposable
        {
            /// <summary>
            /// Bound to a single prefix built on a free port, so several gateways can listen at
            /// once.
            /// </summary>
            readonly HttpListener listener = new HttpListener();
            public readonly string Url;
            /// <summary>
            /// Holds every request in arrival order. It is appended on the listener thread under a
            /// lock on the list itself, which Sent also takes.
            /// </summary>
            public readonly List<Tuple<string, string, string>> Requests = new List<Tuple<string, string, string>>();
            /// <summary>
            /// Read afresh for each request, so a test can replace it between calls to change later
            /// answers, as the culture check does.
            /// </summary>
            public Func<string, string, string, Tuple<int, string>> Responder;

            public Gateway(Func<string, string, string, Tuple<int, string>> responder)
            {
                Responder = responder;
                // An HttpListener prefix must end in a slash; clinic settings append "sms" to this
                // URL and the gateway clients append "v1/...".
                Url = "http://127.0.0.1:" + TestEnv.FreePort() + "/";
                listener.Prefixes.Add(Url);
                listener.Start();
                // A single background thread serves requests one at a time, so each request is
                // recorded before its answer is written. Being a background thread, it does not
                // keep the test process alive.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // GetContext blocks until a request arrives. Once Dispose closes the
                            // listener it throws, and the empty catch lets the thread end.
                            HttpListenerContext ctx = listener.GetContext();
                            // The whole body is read as UTF-8 before anything is recorded or
                            // answered.
                            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                            string path = ctx.Request.Url.AbsolutePath;
                            lock (Requests)
                                Requests.Add(Tuple.Create(ctx.Request.HttpMethod, path, body));
                            // The responder sees the same method, path and body that were
                            // recorded; Item1 of its answer is the HTTP status and Item2 the body
                            // text.
                            Tuple<int, string> answer = Responder(ctx.Request.HttpMethod, path, body);
                            byte[] data = Encoding.UTF8.GetBytes(answer.Item2);
                            ctx.Response.StatusCode = answer.Item1;
                            // The length is set before writing, so exactly these bytes are sent;
                            // closing the response completes it for the client.
                            ctx.Response.ContentLength64 = data.Length;
                            ctx.Response.OutputStream.Write(data, 0, data.Length);
                            ctx.Response.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            /// <summary>The form posts of ACTION=send.</summary>
            public List<Dictionary<string, string>> Sent
            {
                // Parses each recorded body as a form post: it splits on & and then =, turns +
                // into a space and unescapes the value. For example,
                // "ACTION=send&MESSAGE_TEXT=Now+12" gives MESSAGE_TEXT "Now 12". A body that is
                // not a form, such as JSON, has no ACTION key and drops out.
                get
                {
                    lock (Requests)
                        return Requests.Select(r => r.Item3.Split('&').Select(f => f.Split('=')).ToDictionary(
                            f => f[0], f => Uri.UnescapeDataString(f.Length > 1 ? f[1].Replace('+', ' ') : "")))
                            .Where(f => f.ContainsKey("ACTION") && f["ACTION"] == "send").ToList();
                }
            }

            public void Dispose()
            {
                listener.Close();
            }
        }

        static Tuple<int, string> Ok(string body)
        {
            return Tuple.Create(200, body);
        }

        /// <summary>
        /// Shared by all tests and locked in Unique, because Random is not thread-safe and xunit
        /// runs test classes in parallel by default.
        /// </summary>
        static readonly Random random = new Random();

        /// <summary>
        /// Appends the given number of random decimal digits, so Unique("04", 8) gives a
        /// ten-character mobile made of 04 and eight digits. A repeat is unlikely but not ruled
        /// out.
        /// </summary>
        static string Unique(string prefix, int digits)
        {
            lock (random)
                return prefix + string.Concat(Enumerable.Range(0, digits).Select(i => random.Next(10)));
        }

        static object Db(string sql, params object[] args)
        {
            using (DbConnection conn = OfficeDBConnection.OfficeDBConnectionFactory())
            {
                conn.Open();
                using (DbCommand cmd = OfficeDBConnection.getPatientsCommand(sql, conn))
                {
                    for (int i = 0; i < args.Length; i++)
                        DbUtils.AddParameter(cmd, "p" + i, args[i]);
                    return cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// A clinic with SMS settings for the gateway (default WebSMS protocol unless provider is
        /// given); returns its code.
        /// </summary>
        static string Clinic(Gateway gateway, bool twoWay = false, bool autoCancel = false, string provider = "1", string password = "pw")
        {
            // The clinic code is M followed by eight digits, and the auto-cancel flag is stored as
            // Y or N.
            string code = Unique("M", 8);
            Db("insert into Clinics (Clinic_Code, Clinic_Name, Phone_Number_1, Auto_Cancel_Appointments) values (@p0, @p1, '0298765432', @p2)",
                code, "Clinic " + code, autoCancel ? "Y" : "N");
            // Without a gateway no SMS_Config row is written; that is how tests obtain a clinic
            // whose sends and balance checks fail with error 103. With a gateway, the send,
            // replies and balance URLs all point at the same /sms path, and the ACTION field in
            // the body tells the requests apart.
            if (gateway != null)
                Db("insert into SMS_Config (Clinic_Code, SMS_Provider_ID, SMS_URL, SMS_Replies_URL, SMS_Credit_Check_URL, SMS_UserName, SMS_Password, SMS_Sender, SMS_ReplyPath, SMS_ReplyType, SMS_Two_Way_Enabled) " +
                   "values (@p0, @p1, @p2, @p2, @p2, 'user', @p3, '61400000000', 'path', 'type', @p4)", code, provider, gateway.Url + "sms", password, twoWay ? "Y" : "N");
            return code;
        }

        /// <summary>A patient with a new mobile number; returns (id, mobile).</summary>
        static Tuple<int, string> Patient()
        {
            string mobile = Unique("04", 8);
            // The generator supplies the ID inside the insert, and the returning clause hands it
            // back through Db.
            int id = Convert.ToInt32(Db("insert into Patients (Patient_ID, Given_Name, Family_Name, Name, Mobile_Phone) " +
                "values (gen_id(GEN_PATIENT_ID, 1), 'Pat', 'Test', 'Pat Test', @p0) returning Patient_ID", mobile));
            return Tuple.Create(id, mobile);
        }

        /// <summary>A booked appointment with doctor JS, the given days ahead at 10:00.</summary>
        static int Appointment(string clinic, int patientId, int typeId, int daysAhead = 1)
        {
            // Starts at 10:00 on the day daysAhead from today, lasts 15 minutes, and is stored
            // with status BK.
            DateTime start = DateTime.Today.AddDays(daysAhead).AddHours(10);
            return Convert.ToInt32(Db("insert into Unified_Appointments (Appointment_ID, Clinic_Code, Doctor_Code, Staff_ID, Patient_ID, Appointment_Type_ID, Start_Point, End_Point, Status_Code, Notes) " +
                "values (gen_id(GEN_APPOINTMENT_ID, 1), @p0, 'JS', '1', @p1, @p2, @p3, @p4, 'BK', '') returning Appointment_ID",
                clinic, patientId, typeId, start, start.AddMinutes(15)));
        }

        static string SmsXml(string clinic, int patientId, string message)
        {
            // The message goes in as raw XML content, so the texts used here are plain letters,
            // digits and spaces. The queued-send test expects CATEGORY 3 to be stored as
            // Category_ID 1203.
            return "<SMS><DATABASE>" + TestEnv.Database + "</DATABASE><BRANCH>" + clinic + "</BRANCH><USER_ID>1</USER_ID><CATEGORY>3</CATEGORY>" +
                   "<MESSAGE>" + message + "</MESSAGE><RECIPIENT><PATIENT_ID>" + patientId + "</PATIENT_ID></RECIPIENT></SMS>";
        }

        static string Row(string column, string message)
        {
            // Takes the newest recipient row (highest Message_Patient_ID) of any message with
            // exactly this text. The column name is pasted into the SQL, and both a missing row
            // and a NULL column come back as an empty string through Convert.ToString.
            return Convert.ToString(Db("select first 1 R." + column + " from Message_Patients R join Messages M on M.Message_ID = R.Message_ID where M.Message = @p0 order by R.Message_Patient_ID desc", message));
        }

        /// <summary>Makes the message's queued rows due now.</summary>
        static void Due(string message)
        {
            // Moves the send time one minute into the past, so the next Sender pass treats the
            // rows as due whatever delay or retry interval was set earlier.
            Db("update Message_Patients set Send_After_Datetime = dateadd(minute, -1, current_timestamp) " +
               "where Message_ID in (select Message_ID from Messages where Message = @p0)", message);
        }

        static void RunSender()
        {
            // Runs one synchronous sender pass with freshly read settings; no timer is involved,
            // so the results can be asserted right after it returns.
            var sender = new Sender();
            sender.ReadTimerConfigValues();
            sender.ProcessMessages();
        }

        /// <summary>
        /// Polls replies now, for this clinic only: Receiver stops at the first gateway that fails,
        /// so the other clinics' two-way settings (whose gateways are gone) are turned off.
        /// </summary>
        static void RunReceiver(string clinic)
        {
            Db("update SMS_Config set SMS_Two_Way_Enabled = 'N' where Clinic_Code <> @p0", clinic);
            // LastRepliesPolled is private and static, so it is shared by every Receiver instance.
            // Setting it to DateTime.MinValue before the pass is what lets this call poll now.
            typeof(Receiver).GetField("LastRepliesPolled", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
            var receiver = new Receiver();
            receiver.ReadTimerConfigValues();
            receiver.ProcessMessages();
        }

        static string Reply(string number, string text)
        {
            // Builds the reply list a gateway returns for ACTION=read. The recipient is the sender
            // number configured in Clinic, and the fixed timestamp is the one the parse test
            // expects back.
            return "<messages><message><originator>" + number + "</originator><recipient>61400000000</recipient>" +
                   "<messagetext>" + text + "</messagetext><datestamp>2026-03-05T14:07:09</datestamp></message></messages>";
        }

        [Fact]
        public void SendEmail_ThroughSmtpServer_AndEmptyHostIsReported()
        {
            TestEnv.Init();
            // Port 0 asks the OS for a free port, which is then read back from LocalEndpoint.
            var smtp = new TcpListener(IPAddress.Loopback, 0);
            smtp.Start();
            int port = ((IPEndPoint)smtp.LocalEndpoint).Port;
            var received = new StringBuilder();
            // A minimal SMTP server for one connection. It greets with 220, answers 354 to DATA
            // and then collects lines until a lone dot, which it confirms with 250. QUIT gets 221
            // and ends the loop, and every other command gets 250. Every line, message content
            // included, is appended to received.
            var server = new Thread(() =>
            {
                using (TcpClient client = smtp.AcceptTcpClient())
                using (var reader = new StreamReader(client.GetStream()))
                using (var writer = new StreamWriter(client.GetStream()) { NewLine = "\r\n", AutoFlush = true })
                {
                    writer.WriteLine("220 localhost test SMTP");
                    string line;
                    bool data = false;
                    while ((line = reader.ReadLine()) != null)
                    {
                        received.AppendLine(line);
                        if (data)
                        {
                            if (line == ".") { data = false; writer.WriteLine("250 queued"); }
                        }
                        else if (line.StartsWith("DATA")) { data = true; writer.WriteLine("354 go ahead"); }
                        else if (line.StartsWith("QUIT")) { writer.WriteLine("221 bye"); break; }
                        else writer.WriteLine("250 OK");
                    }
                }
            }) { IsBackground = true };
            server.Start();

            string xml = "<EMAIL><HOST>{0}</HOST><USER></USER><PASSWORD></PASSWORD><SSL>N</SSL><PORT>" + port + "</PORT>" +
                         "<FROM>clinic@example.com</FROM><NAME>Clinic</NAME><TO>patient@example.com</TO><SUBJECT>Your results</SUBJECT>" +
                         "<BODY>Please call us.</BODY><FILENAME></FILENAME><DATA></DATA></EMAIL>";
            var ws = new MultiUseWS();
            Assert.Equal("Success", ws.SendEmail(string.Format(xml, "127.0.0.1")));
            // received is filled on the server thread, so Join waits up to five seconds for the
            // session to end before the transcript is read.
            server.Join(5000);
            smtp.Stop();
            Assert.Contains("MAIL FROM:<clinic@example.com>", received.ToString());
            Assert.Contains("RCPT TO:<patient@example.com>", received.ToString());
            Assert.Contains("Subject:", received.ToString());

            // The listener has already stopped, so the test expects the empty-host case to report
            // its own message rather than a connection error.
            Assert.Contains("SMTP Host is not set", ws.SendEmail(string.Format(xml, "")));
        }

        [Fact]
        public void SendSMS_QueuedWaits_ImmediateIsSentAndRecorded()
        {
            TestEnv.Init();
            // The gateway answers "0" to every request; for the default provider this is the
            // success reply that SendSMS returns.
            using (var gateway = new Gateway((m, p, b) => Ok("0")))
            {
                string clinic = Clinic(gateway);
                var patient = Patient();
                var ws = new MultiUseWS();

                string queued = Unique("Queued ", 6);
                // With the immediate flag false the message is only queued: nothing reaches the
                // gateway, no attempt is counted and a send-after time is set.
                Assert.Equal("0", ws.SendSMS(SmsXml(clinic, patient.Item1, queued), false));
                Assert.Empty(gateway.Sent);
                Assert.Equal("1100", Row("Status", queued));
                Assert.Equal("0", Row("No_Of_Attempts", queued));
                Assert.NotEqual("", Row("Send_After_Datetime", queued));
                Assert.Equal("1203", Convert.ToString(Db("select Category_ID from Messages where Message = @p0", queued)));

                string now = Unique("Now ", 6);
                // With the flag true the send happens inside the call. Exactly one form post
                // reaches the gateway, and the row records one attempt, with the gateway's "0" as
                // Response.
                Assert.Equal("0", ws.SendSMS(SmsXml(clinic, patient.Item1, now), true));
                Dictionary<string, string> sent = gateway.Sent.Single();
                // The posted recipient is the patient's mobile as converted by
                // InternationalPhoneNumber, and the clinic's reply path and type from SMS_Config
                // are sent along with it.
                Assert.Equal(WebSMS.InternationalPhoneNumber(patient.Item2), sent["RECIPIENT"]);
                Assert.Equal(now, sent["MESSAGE_TEXT"]);
                Assert.Equal("user", sent["USER_NAME"]);
                Assert.Equal("path|type", sent["REPLYPATH"] + "|" + sent["REPLYTYPE"]);
                Assert.Equal("1102", Row("Status", now));
                Assert.Equal("1", Row("No_Of_Attempts", now));
                Assert.Equal("0", Row("Response", now));
            }
        }

        [Fact]
        public void CheckSMSBalance_AnswersGatewayBalanceOrError()
        {
            TestEnv.Init();
            // The responder tells the two clinics apart by the password field in the form body;
            // only the default password gets a balance element, and any other gets an error
            // element.
            using (var gateway = new Gateway((m, p, b) => Ok(b.Contains("PASSWORD=pw&") ? "<balance>42.5</balance>"
                : "<error><errorcode>1002</errorcode><errormessage>Bad login</errormessage></error>")))
            {
                var ws = new MultiUseWS();
                string request = "<X><DATABASE>" + TestEnv.Database + "</DATABASE><BRANCH>{0}</BRANCH></X>";
                // A gateway balance maps to error code 0 with an empty message. A gateway error
                // element is copied into ERROR_CODE and ERROR_MESSAGE with balance 0, and a clinic
                // without settings reports 103.
                Assert.Equal("<XML><BALANCE>42.5</BALANCE><ERROR_CODE>0</ERROR_CODE><ERROR_MESSAGE></ERROR_MESSAGE></XML>",
                    ws.CheckSMSBalance(string.Format(request, Clinic(gateway))));
                Assert.Equal("<XML><BALANCE>0</BALANCE><ERROR_CODE>1002</ERROR_CODE><ERROR_MESSAGE>Bad login</ERROR_MESSAGE></XML>",
                    ws.CheckSMSBalance(string.Format(request, Clinic(gateway, password: "wrong"))));
                Assert.Contains("<ERROR_CODE>103</ERROR_CODE>", ws.CheckSMSBalance(string.Format(request, Clinic(null))));
            }
        }

        [Fact]
        public void Sender_SendsDueQueuedMessages()
        {
            TestEnv.Init();
            using (var gateway = new Gateway((m, p, b) => Ok("0")))
            {
                string clinic = Clinic(gateway);
                var patient = Patient();
                string text = Unique("Queued ", 6);
                Assert.Equal("0", new MultiUseWS().SendSMS(SmsXml(clinic, patient.Item1, text), false));
                // Makes the queued message due at once instead of waiting for its send-after time.
                Due(text);

                RunSender();

                Assert.Equal(text, gateway.Sent.Single()["MESSAGE_TEXT"]);
                Assert.Equal("path|type", gateway.Sent.Single()["REPLYPATH"] + "|" + gateway.Sent.Single()["REPLYTYPE"]);
                Assert.Equal("1102", Row("Status", text));
                Assert.Equal("1", Row("No_Of_Attempts", text));
                // After sending, Message_Address holds the number in the international form that
                // was posted.
                Assert.Equal(WebSMS.InternationalPhoneNumber(patient.Item2), Row("Message_Address", text));
                // A second pass sends nothing more, so a row that has been sent is not picked up
                // again.
                RunSender();
                Assert.Single(gateway.Sent);
            }
        }

        [Fact]
        public void Sender_RetriesFailuresUpToAttemptLimit_ThenNeedsAction()
        {
            TestEnv.Init();
            // Every send gets the reply "5 Gateway busy", which is stored as "5: Gateway busy",
            // with the leading number as the code and the rest as the text.
            using (var gateway = new Gateway((m, p, b) => Ok("5 Gateway busy")))
            {
                string clinic = Clinic(gateway);
                string text = Unique("Retry ", 6);
                new MultiUseWS().SendSMS(SmsXml(clinic, Patient().Item1, text), false);

                // The test INI sets SMSAttemptLimit=3.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    // Each pass is forced due and adds one attempt. Passes 1 and 2 leave Status
                    // 1104 with Action_Status 1400, and pass 3, reaching the limit, leaves 1101
                    // with 1401.
                    Due(text);
                    RunSender();
                    Assert.Equal(attempt.ToString(), Row("No_Of_Attempts", text));
                    Assert.Equal(attempt < 3 ? "1104" : "1101", Row("Status", text));
                    Assert.Equal(attempt < 3 ? "1400" : "1401", Row("Action_Status", text));
                    Assert.Equal("5: Gateway busy", Row("Response", text));
                }
                // A retry is held back by the retry interval.
                Assert.Equal(1, Convert.ToInt32(Db("select count(*) from Message_Patients R join Messages M on M.Message_ID = R.Message_ID " +
                    "where M.Message = @p0 and R.Send_After_Datetime > current_timestamp", text)));
                // Even when forced due again, a message at its limit is not sent: the gateway
                // still has three posts and the attempt count stays at 3.
                Due(text);
                RunSender();
                Assert.Equal(3, gateway.Sent.Count);
                Assert.Equal("3", Row("No_Of_Attempts", text));
            }
        }

        /// <summary>
        /// Counts finished runs and the most runs active at once. Each run sleeps 300 ms, so an
        /// overlap or a late extra run would show in the counters.
        /// </summary>
        class SlowProcessor : IMessageProcessor
        {
            public int Runs, Running, MostAtOnce;
            public void ReadTimerConfigValues() { }
            /// <summary>
            /// A one-hour interval, so only the ticks the test invokes are expected to cause runs.
            /// </summary>
            public int TimerIntervalInSeconds() { return 3600; }
            public void ProcessMessages()
            {
                // Runs may execute on other threads, so the counters change under a lock on the
                // instance.
                lock (this) MostAtOnce = Math.Max(MostAtOnce, ++Running);
                Thread.Sleep(300);
                lock (this) { Running--; Runs++; }
            }
        }

        [Fact]
        public void ProcessMessages_ATickWhileTheRunIsQueuedStartsNoOther_AndStopWaitsForTheRun()
        {
            var processor = new SlowProcessor();
            var messages = new ProcessMessages(processor);
            messages.StartProcessMessages();
            // timerEvent is the private timer handler, invoked directly here with a null sender
            // and null event arguments.
            MethodInfo tick = typeof(ProcessMessages).GetMethod("timerEvent", BindingFlags.Instance | BindingFlags.NonPublic);
            // A second tick while the first run is still queued.
            tick.Invoke(messages, new object[] { null, null });
            tick.Invoke(messages, new object[] { null, null });
            // Runs is already 1 right after stop returns, so the test expects stop to block until
            // the queued run finishes.
            messages.StopProcessMessages();
            Assert.Equal(1, processor.Runs);
            // Waiting more than two run lengths shows no second run started after stop, and
            // MostAtOnce of 1 shows the runs never overlapped.
            Thread.Sleep(700);
            Assert.Equal(1, processor.Runs);
            Assert.Equal(1, processor.MostAtOnce);
        }

        [Fact]
        public void InvalidClinicConfig_IsRetriedBySender_AndFailsImmediateSend()
        {
            TestEnv.Init();
            string noConfig = Clinic(null);
            var patient = Patient();
            var ws = new MultiUseWS();

            string queued = Unique("NoConfig ", 6);
            // A queued message for a clinic without settings is tried by the sender, left at 1104
            // for retry, and given the config error as its response.
            ws.SendSMS(SmsXml(noConfig, patient.Item1, queued), false);
            Due(queued);
            RunSender();
            Assert.Equal("1104", Row("Status", queued));
            Assert.Equal("103: Invalid config values", Row("Response", queued));

            string now = Unique("NoConfigNow ", 6);
            // An immediate send returns the same error text and marks its row 1101 rather than the
            // sender's 1104.
            Assert.Equal("103: Invalid config values", ws.SendSMS(SmsXml(noConfig, patient.Item1, now), true));
            Assert.Equal("1101", Row("Status", now));

            // Settings without a password are incomplete; the callback runs.
            using (var gateway = new Gateway((m, p, b) => Ok("0")))
            {
                string clinic = Clinic(gateway, password: "");
                bool called = false;
                SMS_ConfigDetails details;
                // Settings with an empty password make InitialiseConfigDetails return false and
                // call the supplied callback. A complete clinic gives true with a null callback,
                // and SMS_URL is filled from its row.
                Assert.False(WebSMS.InitialiseConfigDetails(clinic, out details, () => called = true));
                Assert.True(called);
                Assert.True(WebSMS.InitialiseConfigDetails(Clinic(gateway), out details, null));
                Assert.Equal(gateway.Url + "sms", details.SMS_URL);
            }
        }

        [Fact]
        public void AutoSendApptReminders_QueuesEachDueReminderOnce_WithMergeFields()
        {
            TestEnv.Init();
            string clinic = Clinic(null);
            var patient = Patient();
            // Sets up one appointment type tied to one active schedule, one day before at
            // midnight, and a clinic template whose merge fields name the doctor, clinic, date and
            // time, and phone.
            int type = Convert.ToInt32(Db("insert into Appointment_Types (Appointment_Type_ID, Description) values (gen_id(GEN_APPOINTMENT_TYPE_ID, 1), 'Reminder test') returning Appointment_Type_ID"));
            int schedule = Convert.ToInt32(Db("insert into Reminder_Schedule (Reminder_Schedule_ID, Reminder_Type, Scheduled_Time, Days_Before, Active, Is_Deleted) " +
                "values (gen_id(GEN_REMINDER_SCHEDULE_ID, 1), 1500, '00:00:00', 1, 'Y', 'N') returning Reminder_Schedule_ID"));
            Db("insert into Reminder_Schedule_Types (Reminder_Schedule_ID, Appointment_Type_ID) values (@p0, @p1)", schedule, type);
            Db("insert into Appointment_SMS (Appointment_SMS_ID, Clinic_Code, Appointment_Type_ID, SMS_Message) values (gen_id(GEN_APPOINTMENT_SMS_ID, 1), @p0, @p1, " +
               "'See <Dr Name> at <Clinic Name> on <Appt Date/Time (24hr)>, call <Clinic Phone>')", clinic, type);
            // Only the appointment one day ahead matches Days_Before = 1; the one two days ahead
            // must stay unsent.
            int due = Appointment(clinic, patient.Item1, type, 1);
            int later = Appointment(clinic, patient.Item1, type, 2);
            // A doctor without a title is named, and a clinic without a template leaves the others their reminders.
            Db("update or insert into Treating_Doctors (Doctor_Code, Given_Name, Family_Name, Clinic_Code) values ('ZZ', 'Ann', 'Lee', 'MAIN') matching (Doctor_Code)");
            int noTitle = Appointment(clinic, patient.Item1, type, 1);
            Db("update Unified_Appointments set Doctor_Code = 'ZZ' where Appointment_ID = @p0", noTitle);
            // The second clinic has no Appointment_SMS template, so its appointment gets no
            // reminder and its SMS_Sent_Datetime stays empty.
            int noTemplate = Appointment(Clinic(null), patient.Item1, type, 1);
            // Other tests' appointments under the sample schedule are not this test's concern.
            Db("update Reminder_Schedule set Active = 'N' where Reminder_Schedule_ID <> @p0", schedule);

            // Running twice checks that an appointment already marked sent is not queued again.
            // The result is two messages, one for each eligible appointment, and a single history
            // row for the schedule.
            new AutoSendApptReminders().ProcessMessages();
            new AutoSendApptReminders().ProcessMessages();

            // The merge fields resolve to the doctor's title and name, the clinic name, the date
            // as dd/MM/yyyy followed by " at " and the 24-hour time, and the clinic phone.
            string expected = "See Dr John Smith at Clinic " + clinic + " on " + DateTime.Today.AddDays(1).ToString("dd/MM/yyyy") + " at 10:00, call 0298765432";
            Assert.Equal(2, Convert.ToInt32(Db("select count(*) from Messages where Reminder_Schedule_ID = @p0", schedule)));
            Assert.Equal(expected, Convert.ToString(Db("select first 1 Message from Messages where Reminder_Schedule_ID = @p0 order by Message_ID", schedule)));
            Assert.Equal(due.ToString(), Row("Appointment_ID", expected));
            // A doctor without a title appears as given name plus family name only.
            Assert.Equal(noTitle.ToString(), Row("Appointment_ID", expected.Replace("Dr John Smith", "Ann Lee")));
            Assert.Equal("", Convert.ToString(Db("select SMS_Sent_Datetime from Unified_Appointments where Appointment_ID = @p0", noTemplate)));
            Assert.Equal("1100", Row("Status", expected));
            Assert.Equal("1204", Convert.ToString(Db("select Category_ID from Messages where Reminder_Schedule_ID = @p0", schedule)));
            Assert.NotEqual("", Convert.ToString(Db("select SMS_Sent_Datetime from Unified_Appointments where Appointment_ID = @p0", due)));
            Assert.Equal("", Convert.ToString(Db("select SMS_Sent_Datetime from Unified_Appointments where Appointment_ID = @p0", later)));
            Assert.Equal(1, Convert.ToInt32(Db("select count(*) from Reminder_Schedule_History where Reminder_Schedule_ID = @p0", schedule)));
        }

        /// <summary>
        /// Reminders of new appointments sent at once to a new patient at a new two-way clinic;
        /// returns (clinic, patient mobile, appointments in the order sent).
        /// </summary>
        static Tuple<string, string, List<int>> SentReminders(Gateway gateway, bool autoCancel, int count)
        {
            string clinic = Clinic(gateway, twoWay: true, autoCancel: autoCancel);
            var patient = Patient();
            var appointments = new List<int>();
            for (int i = 0; i < count; i++)
            {
                // Each appointment is one day after the previous one, starting three days ahead,
                // so the last one in the list is the latest.
                int appointment = Appointment(clinic, patient.Item1, 1, 3 + i);
                // CATEGORY 4 together with APPOINTMENT_ID ties the sent message to its
                // appointment, which is what lets a later reply be matched to that appointment.
                string xml = "<SMS><DATABASE>" + TestEnv.Database + "</DATABASE><BRANCH>" + clinic + "</BRANCH><USER_ID>1</USER_ID><CATEGORY>4</CATEGORY>" +
                             "<MESSAGE>Reminder " + appointment + "</MESSAGE><RECIPIENT><PATIENT_ID>" + patient.Item1 + "</PATIENT_ID>" +
                             "<APPOINTMENT_ID>" + appointment + "</APPOINTMENT_ID></RECIPIENT></SMS>";
                Assert.Equal("0", new MultiUseWS().SendSMS(xml, true));
                appointments.Add(appointment);
            }
            return Tuple.Create(clinic, patient.Item2, appointments);
        }

        [Fact]
        public void Receiver_LinksCancelToAppointment_AndAutoCancels()
        {
            TestEnv.Init();
            string replies = "<messages></messages>";
            // The lambda captures the replies variable, so assigning it after the reminders are
            // sent means only the receiver's read request sees the reply.
            using (var gateway = new Gateway((m, p, b) => Ok(b.Contains("ACTION=read") ? replies : "0")))
            {
                var reminders = SentReminders(gateway, true, 1);
                var sent = Tuple.Create(reminders.Item1, reminders.Item2, reminders.Item3[0]);
                replies = Reply(WebSMS.InternationalPhoneNumber(sent.Item2), "No thanks");
                // A slot linked to the appointment is cancelled and logged with it; the slot the
                // appointment links to is neither.
                int other = Patient().Item1;
                // linked points at the reminded appointment through Linked_To and is expected to
                // be cancelled and logged along with it. slot is what the reminded appointment
                // points at, and it must stay untouched, so the link is followed one way only.
                int linked = Appointment(sent.Item1, other, 1, 3), slot = Appointment(sent.Item1, other, 1, 3);
                Db("update Unified_Appointments set Linked_To = @p0 where Appointment_ID = @p1", sent.Item3, linked);
                Db("update Unified_Appointments set Linked_To = @p0 where Appointment_ID = @p1", slot, sent.Item3);

                RunReceiver(sent.Item1);

                // A cancel reply sets the appointment to CA with reason 1004 and one action-log
                // entry of type 5. The reminder's response becomes 1302, and the reply itself is
                // stored as category 1202 against the appointment.
                Assert.Equal("CA", Convert.ToString(Db("select Status_Code from Unified_Appointments where Appointment_ID = @p0", sent.Item3)));
                Assert.Equal("1004", Convert.ToString(Db("select Cancellation_Reason from Unified_Appointments where Appointment_ID = @p0", sent.Item3)));
                Assert.Equal(1, Convert.ToInt32(Db("select count(*) from Appointment_Action_Log where Appointment_ID = @p0 and Action_Type_ID = 5", sent.Item3)));
                Assert.Equal("CA", Convert.ToString(Db("select Status_Code from Unified_Appointments where Appointment_ID = @p0", linked)));
                Assert.Equal(1, Convert.ToInt32(Db("select count(*) from Appointment_Action_Log where Appointment_ID = @p0", linked)));
                Assert.Equal(0, Convert.ToInt32(Db("select count(*) from Appointment_Action_Log where Appointment_ID = @p0", slot)));
                Assert.Equal("1302", Row("Response_Status_ID", "Reminder " + sent.Item3));
                Assert.Equal("1202", Convert.ToString(Db("select M.Category_ID from Messages M join Message_Patients R on R.Message_ID = M.Message_ID " +
                    "where M.Message = 'No thanks' and R.Appointment_ID = @p0", sent.Item3)));
                Assert.Equal("1400", Row("Action_Status", "No thanks"));
            }
        }

        [Fact]
        public void Replies_MatchByNumber_LinkToLatestAppointment_CancelNeedsActionWithoutAutoCancel()
        {
            TestEnv.Init();
            string replies = "<messages></messages>";
            using (var gateway = new Gateway((m, p, b) => Ok(b.Contains("ACTION=read") ? replies : "0")))
            {
                // Auto-cancel is off for this clinic: a cancel is recorded but needs action.
                var sent = SentReminders(gateway, false, 2);
                // The two reminders go out in date order, so latest is the appointment three days
                // later than earlier's plus one.
                int earlier = sent.Item3[0], latest = sent.Item3[1];
                string stranger = Unique("04", 8);
                // The patient's number comes back with a + in front, and a stranger's number is
                // added. The two message elements are merged into one list by stripping their
                // wrappers.
                replies = "<messages>" + Reply("+" + WebSMS.InternationalPhoneNumber(sent.Item2), "Cancel").Replace("<messages>", "").Replace("</messages>", "") +
                          Reply(stranger, "Who is this?").Replace("<messages>", "").Replace("</messages>", "") + "</messages>";

                RunReceiver(sent.Item1);

                // With auto-cancel off the appointment stays BK, yet the latest reminder's
                // response becomes 1302 while the earlier one stays 1300, and the reply is linked
                // to the latest appointment.
                Assert.Equal("BK", Convert.ToString(Db("select Status_Code from Unified_Appointments where Appointment_ID = @p0", latest)));
                Assert.Equal("1302", Row("Response_Status_ID", "Reminder " + latest));
                Assert.Equal("1300", Row("Response_Status_ID", "Reminder " + earlier));
                Assert.Equal(latest.ToString(), Row("Appointment_ID", "Cancel"));
                Assert.Equal("1401", Row("Action_Status", "Cancel"));
                // A reply from an unknown number gets no patient, status 1103 and action status
                // 1401.
                Assert.Equal("", Row("Patient_ID", "Who is this?"));
                Assert.Equal("1401", Row("Action_Status", "Who is this?"));
                Assert.Equal("1103", Row("Status", "Who is this?"));
            }

            // These checks need neither a gateway nor a database. "Not sure yet" begins with the
            // letters of "No" yet is expected to give None, while "NO" in capitals gives
            // Cancelled.
            var processor = new IncomingSMSProcessor();
            Assert.Equal(ResponseStatus.Confirmed, processor.GetResponseStatus(" Yes, see you then"));
            Assert.Equal(ResponseStatus.Cancelled, processor.GetResponseStatus("NO"));
            Assert.Equal(ResponseStatus.None, processor.GetResponseStatus("Not sure yet"));
            // A +-prefixed number with brackets, spaces and a dash, and a 0-prefixed local number,
            // are both expected to reduce to the same digits, with the country code in place of
            // the leading 0.
            Assert.Equal("61412345678", WebSMS.InternationalPhoneNumber("+61 (412) 345-678"));
            Assert.Equal("61412345678", WebSMS.InternationalPhoneNumber("0412 345 678"));
        }

        /// <summary>
        /// Sends one message and then reads replies through the callbacks. It returns "code|text"
        /// for each call and the reply list, copied with ToList, or null when the client passed
        /// none. The send result is captured before Receive overwrites code and text, which relies
        /// on the callbacks running before each call returns.
        /// </summary>
        static Tuple<string, string, List<Message_Reply>> Run(IWebSMS client, string phone)
        {
            string code = null, text = null;
            List<Message_Reply> list = null;
            client.Send(new Recipient { Mobile_Number = phone, Reference = "r1" }, "Hi", "", "", (c, t) => { code = c; text = t; });
            var send = Tuple.Create(code, text, (List<Message_Reply>)null);
            client.Receive((c, t, l) => { code = c; text = t; list = l == null ? null : l.ToList(); });
            return Tuple.Create(send.Item1 + "|" + send.Item2, code + "|" + text, list);
        }

        static IWebSMS Client(string provider, Gateway gateway)
        {
            // Fixed credentials and sender for the given provider ID; CreateWebSMS picks the
            // client class from SMS_Provider_ID.
            var details = new SMS_ConfigDetails { SMS_Provider_ID = provider, SMS_UserName = "key", SMS_Password = "secret", SMS_Sender = "61400000000" };
            IWebSMS client = WebSMSFactory.CreateWebSMS(details);
            // The clients set their own URLs on the settings; the test points them back here.
            details.SMS_URL = details.SMS_Replies_URL = details.SMS_Credit_Check_URL = gateway.Url + "v1/messages";
            // Replies get their own /v1/replies path, which the path-matching responders below
            // rely on.
            details.SMS_Replies_URL = gateway.Url + "v1/replies";
            return client;
        }

        [Fact]
        public void GatewayClients_ParseTheirReplies()
        {
            // Default WebSMS and SMS Central: "0", "code text", error element, messages, balance.
            foreach (string provider in new[] { "1", "0" })
            {
                // The responder reads sendReply and readReply as each request arrives, so
                // reassigning them later changes the answers without a new listener.
                string sendReply = "0", readReply = Reply("0412 345 678", "Yes");
                using (var gateway = new Gateway((m, p, b) => Ok(b.Contains("ACTION=read") ? readReply
                    : b.Contains("ACTION=balance") ? "<balance>7</balance>" : sendReply)))
                {
                    IWebSMS client = Client(provider, gateway);
                    var result = Run(client, "+61412345678");
                    Assert.Equal("0|0", result.Item1);
                    // These two providers post the recipient as given, with its + kept.
                    Assert.Equal("+61412345678", gateway.Sent.Single()["RECIPIENT"]);
                    Assert.Equal("0|", result.Item2);
                    // Reply numbers come back normalized to digits with the country code.
                    Assert.Equal("61412345678", result.Item3.Single().Mobile_Number);
                    Assert.Equal("Yes", result.Item3.Single().Message_Text);
                    Assert.Equal(new DateTime(2026, 3, 5, 14, 7, 9), result.Item3.Single().Received_Datetime);
                    double balance;
                    string code, message;
                    client.CheckSMSBalance(out balance, out code, out message);
                    Assert.Equal(7, balance);
                    Assert.Equal("0", code);

                    // Error replies of the form "code text" split at the first space into code and
                    // text, and a failed read yields a null list.
                    sendReply = "2 Invalid number";
                    readReply = "1002 Bad login";
                    result = Run(client, "61412345678");
                    Assert.Equal("2|Invalid number", result.Item1);
                    Assert.Equal("1002|Bad login", result.Item2);
                    Assert.Null(result.Item3);
                }
            }

            // SMSEveryone: comma-separated replies, "-code message" balance errors.
            using (var gateway = new Gateway((m, p, b) => Ok(p.EndsWith("replies") ? "0,1,0412345678,Yes,2026-03-05T14:07" : b.Contains("ORIGINATOR") ? "0" : "-1002 Bad login")))
            {
                // Provider 2: reads are answered by path and sends by the ORIGINATOR field, and
                // anything else, such as the balance check, gets a minus-prefixed error. The
                // client is expected to drop the minus, giving code 1002.
                IWebSMS client = Client("2", gateway);
                var result = Run(client, "+61412345678");
                Assert.Equal("0|0", result.Item1);
                // This provider percent-encodes the + in the form body; the comparison ignores
                // case because %2b and %2B are equivalent.
                Assert.Contains("RECIPIENT=%2b61412345678&", gateway.Requests[0].Item3, StringComparison.OrdinalIgnoreCase);
                Assert.Equal("61412345678", result.Item3.Single().Mobile_Number);
                double balance;
                string code, message;
                client.CheckSMSBalance(out balance, out code, out message);
                Assert.Equal("1002|Bad login", code + "|" + message);

                // The balance is read the same under a culture whose decimal separator is a comma.
                gateway.Responder = (m, p, b) => Ok("12.5");
                var culture = Thread.CurrentThread.CurrentCulture;
                // de-DE uses a comma as its decimal separator, so reading 12.5 with
                // culture-dependent parsing would not give 12.5; the original culture is restored
                // in finally.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                try
                {
                    client.CheckSMSBalance(out balance, out code, out message);
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = culture;
                }
                Assert.Equal(12.5, balance);
            }

            // MessageMedia: 202 accepted, JSON replies confirmed afterwards, HTTP errors, no balance.
            int sendStatus = 202;
            // Provider 3 speaks JSON and is answered by path. /messages gives 202 with an empty
            // list, or, once sendStatus changes, that status with an error message. /replies
            // returns one reply, and anything else, including the confirmation post, gets {}.
            using (var gateway = new Gateway((m, p, b) => p.EndsWith("/messages") ? Tuple.Create(sendStatus, sendStatus == 202 ? "{\"messages\":[]}" : "{\"message\":\"Invalid credentials\"}")
                : p.EndsWith("/replies") ? Ok("{\"replies\":[{\"reply_id\":\"a1\",\"content\":\"No\",\"date_received\":\"2026-03-05T14:07:09Z\",\"source_number\":\"+61412345678\",\"destination_number\":\"+61400000000\"}]}")
                : Ok("{}")))
            {
                IWebSMS client = Client("3", gateway);
                var result = Run(client, "0412345678");
                Assert.Equal("0|0", result.Item1);
                // The 0-prefixed local number is posted inside the JSON in +-prefixed
                // international form.
                Assert.Contains("\"destination_number\":\"+61412345678\"", gateway.Requests[0].Item3);
                Assert.Contains("\"content\":\"Hi\"", gateway.Requests[0].Item3);
                Assert.Equal("61412345678", result.Item3.Single().Mobile_Number);
                Assert.Equal("No", result.Item3.Single().Message_Text);
                // After reading, the client confirms what it received by posting the reply IDs to
                // /v1/replies/confirmed, which is the last request recorded.
                Assert.Equal("/v1/replies/confirmed", gateway.Requests.Last().Item2);
                Assert.Contains("a1", gateway.Requests.Last().Item3);

                sendStatus = 401;
                // A non-success status becomes the code, with the JSON message as the text.
                Assert.Equal("401|Invalid credentials", Run(client, "0412345678").Item1);
                double balance;
                string code, message;
                client.CheckSMSBalance(out balance, out code, out message);
                // The balance check answers code 111 instead of a balance.
                Assert.Equal("111", code);
            }
        }
    }
}

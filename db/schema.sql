/* The practice's Firebird database, as PelraLin reads and writes it.
   Made by scripts/setup.sh: isql-fb -bail -i db/schema.sql against a new database. */

/* == Section: core (practice, clinics, doctors, staff, patients, appointments, lookups, web sessions) == */

create table Version (
    Version_Number varchar(20) not null
);

create table Practice (
    Practice_ID integer not null primary key,
    Practice_Name varchar(100) not null,
    SMS_Delay_Minutes integer default 0
);

create table Clinics (
    Clinic_Code varchar(10) not null primary key,
    Clinic_Name varchar(100) not null,
    Address varchar(100),
    Suburb varchar(50),
    State varchar(10),
    Postcode varchar(10),
    Phone_Number_1 varchar(20),
    Phone_Number_2 varchar(20),
    Phone_Number_3 varchar(20),
    Auto_Cancel_Appointments char(1) default 'N',
    Active char(1) default 'Y' not null
);

/* Doctor_Code: up to 3 characters (the REST service refuses longer codes) */
create table Treating_Doctors (
    Doctor_Code varchar(3) not null primary key,
    Title varchar(20),
    Given_Name varchar(50),
    Family_Name varchar(50),
    Provider_Number varchar(10),
    HPII varchar(16),
    Clinic_Code varchar(10),
    Active char(1) default 'Y' not null
);

create generator GEN_REFERRAL_DOCTOR_ID;
create table Referral_Doctors (
    Referral_Doctor_ID integer not null primary key,
    Title varchar(20),
    Given_Name varchar(50),
    Family_Name varchar(50),
    Provider_Number varchar(10),
    HPII varchar(16)
);

/* Staff logins; Password holds the plain text the REST client sends (base64 on the wire) */
create table Staff (
    Staff_ID varchar(10) not null primary key,
    Login varchar(30) not null,
    Password varchar(64) not null,
    Given_Name varchar(50),
    Family_Name varchar(50),
    Doctor_Code varchar(3),
    Active char(1) default 'Y' not null
);

create generator GEN_PATIENT_ID;
/* Status_Code: ACT active, DEC deceased; Name is Given_Name || ' ' || Family_Name */
create table Patients (
    Patient_ID integer not null primary key,
    Title varchar(20),
    Given_Name varchar(50),
    Family_Name varchar(50),
    Name varchar(101),
    Gender char(1),
    Date_Of_Birth date,
    Clinic_Code varchar(10),
    Address varchar(100),
    Suburb varchar(50),
    State varchar(10),
    Postcode varchar(10),
    Home_Phone varchar(20),
    Work_Phone varchar(20),
    Mobile_Phone varchar(20),
    Email varchar(100),
    Do_Not_Send_SMS char(1) default 'N' not null,
    Status_Code varchar(3) default 'ACT' not null,
    Medicare_Number varchar(10),
    Medicare_IRN varchar(1),
    DVA_Number varchar(20),
    IHI varchar(16),
    IHI_Record_Status smallint,
    IHI_Number_Status smallint,
    IHI_Last_Searched timestamp,
    Date_Created timestamp default current_timestamp
);

create generator GEN_APPOINTMENT_TYPE_ID;
create table Appointment_Types (
    Appointment_Type_ID integer not null primary key,
    Description varchar(60) not null,
    Duration_Minutes integer default 15 not null,
    Active char(1) default 'Y' not null
);

create generator GEN_DOCTOR_SESSION_ID;
/* A doctor's sessions (schedule) at a clinic */
create table Doctor_Sessions (
    Session_ID integer not null primary key,
    Doctor_Code varchar(3) not null,
    Clinic_Code varchar(10) not null,
    Start_Point timestamp not null,
    End_Point timestamp not null,
    Slot_Minutes integer default 15 not null
);

create generator GEN_APPOINTMENT_ID;
/* Status_Code: AV available slot, BK booked, RS reserved (web), AT attended, CA cancelled */
create table Unified_Appointments (
    Appointment_ID integer not null primary key,
    Clinic_Code varchar(10),
    Doctor_Code varchar(3),
    Staff_ID varchar(10),
    Resource_ID integer,
    Patient_ID integer,
    Appointment_Type_ID integer,
    Start_Point timestamp not null,
    End_Point timestamp not null,
    Status_Code varchar(3) default 'AV' not null,
    Notes varchar(2000),
    Cancellation_Reason integer,
    Linked_To integer,
    Allow_SMS char(1) default 'Y' not null,
    SMS_Sent_Datetime timestamp,
    Arrival_Datetime timestamp
);
create index IX_Unified_Appointments_Start on Unified_Appointments (Start_Point);

create generator GEN_RECALL_ID;
create table Recalls (
    Recall_ID integer not null primary key,
    Patient_ID integer not null,
    Doctor_Code varchar(3),
    Clinic_Code varchar(10),
    Appointment_Type_ID integer,
    Recall_Date date,
    Reason varchar(200),
    Message varchar(1000),
    Correspondence_Sent char(1) default 'N' not null,
    Correspondence_Datetime timestamp
);

create generator GEN_ACTIVITY_ID;
create table Clinic_Activity (
    Activity_ID integer not null primary key,
    Patient_ID integer not null,
    Appointment_ID integer,
    Clinic_Code varchar(10),
    Doctor_Code varchar(3),
    Activity_Datetime timestamp not null
);

create generator GEN_PROGRESS_NOTES_ID;
create table Progress_Notes (
    Progress_Notes_ID integer not null primary key,
    Patient_ID integer not null,
    Activity_ID integer,
    Doctor_Code varchar(3),
    Notes_Date date not null,
    Notes_Time time not null,
    Notes varchar(2000),
    Payment_Amount numeric(15,2),
    Payment_Method varchar(20)
);

create table Web_Sessions (
    Session_ID varchar(40) not null primary key,
    User_ID varchar(10),
    Server_Port integer not null,
    Started timestamp not null,
    Last_Activity timestamp not null
);

create table Lookup_Values (
    Value_ID integer not null primary key,
    Category_ID integer not null,
    Category_Value_ID integer not null,
    Description varchar(100)
);

/* == Section: HI (HI Service settings, audit, reference data, IHI batches, IntraMail) == */

/* HI Service settings, one row: the client certificate (serial number or thumbprint), the HI
   Service address, whether HI is on, the responsible officer's HI user id, and the SMTP server
   of the batch notification e-mails */
create table HI_Configuration (
    HI_Certificate varchar(100),
    HI_Service_URL varchar(500),
    HI_Enabled char(1) default 'N' not null,
    Responsible_Officer varchar(50),
    SMTP_Host varchar(100),
    SMTP_Port integer
);

/* One row per HI Service request; Identifier: the IHI, HPII or HPIO searched or found */
create generator GEN_HI_AUDIT_TRAIL_ID;
create table HI_Audit_Trail (
    Audit_Trail_ID integer not null primary key,
    Request_Date timestamp not null,
    Transaction_ID varchar(60),
    Identifier varchar(20),
    Patient_ID integer,
    User_ID varchar(50),
    Branch varchar(50),
    HI_Service_Operation varchar(100),
    HI_Service_Version varchar(20)
);
create index IX_HI_Audit_Trail_Identifier on HI_Audit_Trail (Identifier);

/* The identifiers a request's response returned */
create table HI_Audit_Trail_Response (
    Audit_Trail_ID integer not null,
    Identifier varchar(20)
);

create generator GEN_HI_AUDIT_ERROR_ID;
create table HI_Audit_Error (
    Audit_Error_ID integer not null primary key,
    Transaction_ID varchar(60),
    Request_Date timestamp not null,
    Error_Code varchar(20),
    Error_Message varchar(2000),
    Identifier varchar(20),
    Patient_ID integer,
    Family_Name varchar(50),
    Given_Name varchar(50),
    Date_Of_Birth date
);
create index IX_HI_Audit_Error_Identifier on HI_Audit_Error (Identifier);

/* List_Type: ReferenceDataListType (0 provider type, 1 specialty, 2 specialisation,
   3 organisation type, 4 organisation service, 5 organisation service unit, 6 token,
   7 operating system) */
create table HI_Reference_Data (
    List_Type integer not null,
    Code varchar(60) not null,
    Description varchar(255)
);

/* Batch_Type: 1 populate (IHI batch search), 2 verify. Frequency: 0 daily, 1 weekly, 2 monthly;
   Trigger_Frequency (verify: re-search IHIs last searched longer ago than Trigger_Number of
   these): 3 days, 4 weeks, 5 months, 6 years. Report recipients separated by ';' */
create table HI_Batch_Settings (
    Batch_Type integer not null primary key,
    Enabled char(1) default 'N' not null,
    Batch_Size integer default 100 not null,
    Start_Date date not null,
    Start_Time time not null,
    Last_Run_Date timestamp,
    Frequency integer default 0 not null,
    Trigger_Frequency integer default 5 not null,
    Trigger_Number integer default 1 not null,
    IntraMail_Report_To varchar(500),
    Email_Report_To varchar(500)
);

/* Populate exceptions; Exception_Type: BatchSearchExceptionReportExceptionType; Other_Patient_ID:
   the patient already holding the IHI (duplicate, replica) */
create generator GEN_HI_BATCH_REPORT_ID;
create table HI_Batch_Search_Report (
    Report_ID integer not null primary key,
    Request_Date timestamp not null,
    Transaction_ID varchar(60),
    Exception_Type integer not null,
    Patient_ID integer,
    Family_Name varchar(50),
    Given_Name varchar(50),
    Date_Of_Birth date,
    IHI varchar(16),
    IHI_Number_Status smallint,
    IHI_Record_Status smallint,
    Other_Patient_ID integer,
    Error_Code varchar(20),
    Error_Message varchar(2000)
);

/* Verify exceptions; Exception_Type: BatchVerifyExceptionReportExceptionType */
create table HI_Batch_Verify_Report (
    Report_ID integer not null primary key,
    Request_Date timestamp not null,
    Transaction_ID varchar(60),
    Exception_Type integer not null,
    Patient_ID integer,
    Family_Name varchar(50),
    Given_Name varchar(50),
    Date_Of_Birth date,
    Old_IHI varchar(16),
    IHI varchar(16),
    IHI_Record_Status smallint,
    IHI_Number_Status smallint,
    Other_Patient_ID integer,
    Error_Code varchar(20),
    Error_Message varchar(2000)
);

/* Changes of patients' IHIs by the batches; Batch_Type: HIUpdateBatchType (0 populate, 1 verify) */
create table HI_Batch_Update_Report (
    Report_ID integer not null primary key,
    Batch_Type integer not null,
    Transaction_ID varchar(60),
    Request_Date timestamp not null,
    Patient_ID integer,
    Family_Name varchar(50),
    Given_Name varchar(50),
    IHI varchar(16),
    IHI_Record_Status smallint,
    IHI_Number_Status smallint,
    Old_IHI varchar(16),
    Old_IHI_Record_Status smallint,
    Old_IHI_Number_Status smallint
);

/* The practice's internal mail, one row per recipient (staff login) */
create generator GEN_INTRAMAIL_ID;
create table IntraMail (
    IntraMail_ID integer not null primary key,
    From_User varchar(30) not null,
    To_User varchar(30) not null,
    Subject varchar(200),
    Body varchar(4000),
    Sent_Datetime timestamp not null,
    Read_Flag char(1) default 'N' not null
);

/* == Section: messaging (SMS settings, messages, reminders, replies, auto-cancel) == */

/* A clinic's SMS gateway settings. SMS_Provider_ID: 0 SMS Central, 1 (and unknown) the default
   WebSMS gateway, 2 SMSEveryone, 3 MessageMedia (API key and secret in user name and password).
   The URLs matter for the default gateway; the others use their own. */
create table SMS_Config (
    Clinic_Code varchar(10) not null primary key,
    SMS_Provider_ID varchar(10) default '1' not null,
    SMS_URL varchar(255),
    SMS_Replies_URL varchar(255),
    SMS_Credit_Check_URL varchar(255),
    SMS_Purchase_Credit_URL varchar(255),
    SMS_UserName varchar(100),
    SMS_Password varchar(100),
    SMS_Sender varchar(20),
    SMS_ReplyPath varchar(255),
    SMS_ReplyType varchar(20),
    SMS_Two_Way_Enabled char(1) default 'N' not null
);

/* A message, sent (Clinic_Code, Sent_By: staff id) or received; Category_ID: a Lookup_Values
   Value_ID of category 12 */
create table Messages (
    Message_ID integer generated by default as identity primary key,
    Clinic_Code varchar(10),
    Sent_By varchar(10),
    Message varchar(2000),
    Category_ID integer,
    Reminder_Schedule_ID integer,
    Date_Created timestamp default current_timestamp
);

/* One patient's copy of a message. Status, Response_Status_ID, Action_Status: Lookup_Values
   Value_IDs of categories 11, 13 and 14; Message_Address: the number in gateway form */
create table Message_Patients (
    Message_Patient_ID integer generated by default as identity primary key,
    Message_ID integer not null,
    GUID_Reference varchar(40),
    Message_Address varchar(30),
    Patient_ID integer,
    Status integer,
    Response varchar(255),
    Appointment_ID integer,
    Recall_ID integer,
    Response_Status_ID integer,
    Action_Status integer,
    Send_After_Datetime timestamp,
    Sent_Datetime timestamp,
    Received_Datetime timestamp,
    No_Of_Attempts integer default 0 not null
);
create index IX_Message_Patients_Address on Message_Patients (Message_Address);
create index IX_Message_Patients_Send_After on Message_Patients (Send_After_Datetime);

/* Appointment reminders: sent each day after Scheduled_Time for appointments Days_Before days
   ahead whose type is listed in Reminder_Schedule_Types; Reminder_Type: a Lookup_Values Value_ID
   of category 15 */
create generator GEN_REMINDER_SCHEDULE_ID;
create table Reminder_Schedule (
    Reminder_Schedule_ID integer not null primary key,
    Description varchar(100),
    Reminder_Type integer not null,
    Scheduled_Time time not null,
    Days_Before integer default 1 not null,
    Active char(1) default 'Y' not null,
    Is_Deleted char(1) default 'N' not null
);

create table Reminder_Schedule_Types (
    Reminder_Schedule_ID integer not null,
    Appointment_Type_ID integer not null,
    primary key (Reminder_Schedule_ID, Appointment_Type_ID)
);

create generator Rem_Schedule_Hist_ID_Gen;
create table Reminder_Schedule_History (
    Reminder_Schedule_History_ID integer not null primary key,
    Reminder_Schedule_ID integer not null,
    Date_Processed timestamp not null
);

/* A clinic's reminder text, for one appointment type or (type null) all others; merge fields
   <Appt Date/Time>, <Appt Date/Time (24hr)>, <Dr Name>, <Clinic Name>, <Clinic Phone> */
create generator GEN_APPOINTMENT_SMS_ID;
create table Appointment_SMS (
    Appointment_SMS_ID integer not null primary key,
    Clinic_Code varchar(10) not null,
    Appointment_Type_ID integer,
    SMS_Message varchar(1000) not null
);

/* Appointment changes; Action_Type_ID 5: cancelled */
create table Appointment_Action_Log (
    Action_Log_ID integer generated by default as identity primary key,
    Staff_ID varchar(10),
    Date_Stamp timestamp not null,
    Action_Type_ID integer not null,
    Clinic_Code varchar(10),
    Doctor_Code varchar(3),
    Resource_ID integer,
    Patient_ID integer,
    Appointment_Type_ID integer,
    Start_Point timestamp,
    End_Point timestamp,
    Notes varchar(2000),
    Appointment_ID integer,
    Cancellation_Reason integer
);

/* Lookup values of messaging and cancellation; Value_ID = 100 * category + value */
/* 10: appointment cancellation reasons */
insert into Lookup_Values (Value_ID, Category_ID, Category_Value_ID, Description) values (1004, 10, 4, 'Cancelled by SMS');
/* 11: message status (QuasaTia.Messaging_Status) */
insert into Lookup_Values (Value_ID, Category_ID, Category_Value_ID, Description) values (1100, 11, 0, 'Ready');
insert into Lookup_Values (Value_ID, Category_ID, Category_Value_ID, Description) values (1101, 11, 1, 'Error');
insert into Lookup_Values (Value_ID, Category_ID, Category_Value_ID, Description) values (1102, 11, 2, 'Success');
insert into Lookup_Values (Value_ID, Category_ID, Category_Value_ID, Description) values (1103, 11, 3, 'Received');
insert into Lookup_Values (Value_ID, Category_ID, Category_Value_ID, Description) values (1104, 11, 4, 'Retrying');
/* 12: message category (QuasaTia.MessageCategory) */
insert into Lookup_Values (Value_ID, Category_ID, Category_Value_ID, Description) values (1201, 12, 1, 'Received');
insert into Lookup_Values (Value_ID, Category_ID, Category_Value_ID, Description) values (1202, 12, 2, 'Reply');
insert into Lookup_Values (Value_ID, Category_ID, Category_Value_ID, Description) values (1203, 12, 3, 'Direct');
insert into Lookup_Values (Value_ID, Category_ID, Category_Value_ID, Description) values (1204, 12, 4, 'Reminder');
insert into Lookup_Values (Value_ID, Category_ID, Category_Value_ID, Description) values (1205, 12, 5, 'Result');
insert into Lookup_Values (Value_ID, Category_ID, Category_Value_ID, Description) values (1206, 12, 6, 'Recall');
insert into Lookup_Values (Value_ID, Category_ID, Category_Value_ID, Description) values (1207, 12, 7, 'Bulk');
/* 13: patient response status (QuasaTia.ResponseStatus) */
insert into Lookup_Values (Value_ID, Category_ID, Category_Value_ID, Description) values (1300, 13, 0, 'None');
insert into Lookup_Values (Value_ID, Category_ID, Category_Value_ID, Description) values (1301, 13, 1, 'Confirmed');
insert into Lookup_Values (Value_ID, Category_ID, Category_Value_ID, Description) values (1302, 13, 2, 'Cancelled');
/* 14: action status (QuasaTia.ActionStatus) */
insert into Lookup_Values (Value_ID, Category_ID, Category_Value_ID, Description) values (1400, 14, 0, 'No Action Required');
insert into Lookup_Values (Value_ID, Category_ID, Category_Value_ID, Description) values (1401, 14, 1, 'Action Required');
/* 15: reminder type; 0 is the appointment reminder AutoSendApptReminders sends */
insert into Lookup_Values (Value_ID, Category_ID, Category_Value_ID, Description) values (1500, 15, 0, 'Appointment Reminder');

/* == Section: sample rows == */

/* core: practice, clinic, doctor, staff login admin/admin, patient, referral doctor, appointment
   types, a doctor session for each of the next 7 days with free 15-minute slots, a recall */
insert into Version (Version_Number) values ('5.2.0');
insert into Practice (Practice_ID, Practice_Name) values (1, 'Harbourside Medical Practice');
insert into Clinics (Clinic_Code, Clinic_Name, Address, Suburb, State, Postcode, Phone_Number_1)
    values ('MAIN', 'Harbourside Main Clinic', '1 Harbour St', 'Sydney', 'NSW', '2000', '0292000000');
insert into Treating_Doctors (Doctor_Code, Title, Given_Name, Family_Name, Provider_Number, HPII, Clinic_Code)
    values ('JS', 'Dr', 'John', 'Smith', '2426621B', '8003611566712356', 'MAIN');
insert into Staff (Staff_ID, Login, Password, Given_Name, Family_Name, Doctor_Code)
    values ('1', 'admin', 'admin', 'John', 'Smith', 'JS');
insert into Referral_Doctors (Referral_Doctor_ID, Title, Given_Name, Family_Name, Provider_Number, HPII)
    values (gen_id(GEN_REFERRAL_DOCTOR_ID, 1), 'Dr', 'Mary', 'Jones', '2032531X', '8003619900015717');
insert into Patients (Patient_ID, Title, Given_Name, Family_Name, Name, Gender, Date_Of_Birth, Clinic_Code, Address, Suburb, State, Postcode, Mobile_Phone)
    values (gen_id(GEN_PATIENT_ID, 1), 'Mrs', 'Jane', 'Citizen', 'Jane Citizen', 'F', '1970-05-01', 'MAIN', '5 George St', 'Sydney', 'NSW', '2000', '0412345678');
insert into Appointment_Types (Appointment_Type_ID, Description, Duration_Minutes) values (gen_id(GEN_APPOINTMENT_TYPE_ID, 1), 'Standard consultation', 15);
insert into Appointment_Types (Appointment_Type_ID, Description, Duration_Minutes) values (gen_id(GEN_APPOINTMENT_TYPE_ID, 1), 'Long consultation', 30);
insert into Appointment_Types (Appointment_Type_ID, Description, Duration_Minutes) values (gen_id(GEN_APPOINTMENT_TYPE_ID, 1), 'Immunisation', 15);
set term ^ ;
execute block as
declare d integer = 1;
declare m integer;
declare t timestamp;
begin
    while (d <= 7) do
    begin
        t = dateadd(hour, 9, cast(current_date + d as timestamp));
        insert into Doctor_Sessions (Session_ID, Doctor_Code, Clinic_Code, Start_Point, End_Point, Slot_Minutes)
            values (gen_id(GEN_DOCTOR_SESSION_ID, 1), 'JS', 'MAIN', :t, dateadd(hour, 3, :t), 15);
        m = 0;
        while (m < 180) do
        begin
            insert into Unified_Appointments (Appointment_ID, Clinic_Code, Doctor_Code, Staff_ID, Start_Point, End_Point, Status_Code)
                values (gen_id(GEN_APPOINTMENT_ID, 1), 'MAIN', 'JS', '1', dateadd(minute, :m, :t), dateadd(minute, :m + 15, :t), 'AV');
            m = m + 15;
        end
        d = d + 1;
    end
end^
set term ; ^
insert into Recalls (Recall_ID, Patient_ID, Doctor_Code, Clinic_Code, Appointment_Type_ID, Recall_Date, Reason)
    values (gen_id(GEN_RECALL_ID, 1), 1, 'JS', 'MAIN', 1, current_date + 30, 'Annual check-up');

/* messaging: the clinic's SMS settings point at the gateway stand-in (stubs/smsgateway.py, user
   harbourside / sms-secret), two-way SMS and auto-cancel on, a day-before reminder schedule for
   standard consultations sent from 08:00, and the clinic's reminder text */
insert into SMS_Config (Clinic_Code, SMS_Provider_ID, SMS_URL, SMS_Replies_URL, SMS_Credit_Check_URL, SMS_Purchase_Credit_URL,
    SMS_UserName, SMS_Password, SMS_Sender, SMS_ReplyPath, SMS_ReplyType, SMS_Two_Way_Enabled)
    values ('MAIN', '1', 'http://127.0.0.1:8085/sms', 'http://127.0.0.1:8085/sms', 'http://127.0.0.1:8085/sms', 'http://127.0.0.1:8085/credit',
    'harbourside', 'sms-secret', '61400000000', '', '', 'Y');
update Clinics set Auto_Cancel_Appointments = 'Y' where Clinic_Code = 'MAIN';
insert into Reminder_Schedule (Reminder_Schedule_ID, Description, Reminder_Type, Scheduled_Time, Days_Before, Active, Is_Deleted)
    values (gen_id(GEN_REMINDER_SCHEDULE_ID, 1), 'Day-before reminder', 1500, '08:00:00', 1, 'Y', 'N');
insert into Reminder_Schedule_Types (Reminder_Schedule_ID, Appointment_Type_ID) values (1, 1);
insert into Appointment_SMS (Appointment_SMS_ID, Clinic_Code, Appointment_Type_ID, SMS_Message)
    values (gen_id(GEN_APPOINTMENT_SMS_ID, 1), 'MAIN', null,
    'Reminder: your appointment with <Dr Name> at <Clinic Name> is on <Appt Date/Time>. Reply YES to confirm or NO to cancel. Enquiries <Clinic Phone>');

/* HI: the HI settings name the HI stand-in's directory file (setup.sh puts the checkout path for
   @REPO@), HI on, responsible officer admin, the e-mail stand-in at 127.0.0.1:2525; both IHI
   batches enabled and due at once (never run): populate daily, verify daily re-searching IHIs
   last searched over a month ago; reports to IntraMail user admin and practice@harbourside.example */
insert into HI_Configuration (HI_Certificate, HI_Service_URL, HI_Enabled, Responsible_Officer, SMTP_Host, SMTP_Port)
    values ('', 'file://@REPO@/stubs/Nehta.VendorLibrary/HIDirectory.xml', 'Y', 'admin', '127.0.0.1', 2525);
insert into HI_Batch_Settings (Batch_Type, Enabled, Batch_Size, Start_Date, Start_Time, Frequency, Trigger_Frequency, Trigger_Number,
    IntraMail_Report_To, Email_Report_To)
    values (1, 'Y', 100, current_date - 1, '00:00:00', 0, 5, 1, 'admin', 'practice@harbourside.example');
insert into HI_Batch_Settings (Batch_Type, Enabled, Batch_Size, Start_Date, Start_Time, Frequency, Trigger_Frequency, Trigger_Number,
    IntraMail_Report_To, Email_Report_To)
    values (2, 'Y', 100, current_date - 1, '00:00:00', 0, 5, 1, 'admin', 'practice@harbourside.example');
/* HI: patients matching consumers of the sample directory: John Citizen (Medicare, no IHI) for the
   populate batch; Peter Oldfield, whose IHI (now retired in the directory) was last searched long ago,
   for the verify batch */
insert into Patients (Patient_ID, Title, Given_Name, Family_Name, Name, Gender, Date_Of_Birth, Clinic_Code, Medicare_Number, Medicare_IRN)
    values (gen_id(GEN_PATIENT_ID, 1), 'Mr', 'John', 'Citizen', 'John Citizen', 'M', '1970-01-01', 'MAIN', '2950974202', '1');
insert into Patients (Patient_ID, Title, Given_Name, Family_Name, Name, Gender, Date_Of_Birth, Clinic_Code, Medicare_Number, Medicare_IRN,
    IHI, IHI_Record_Status, IHI_Number_Status, IHI_Last_Searched)
    values (gen_id(GEN_PATIENT_ID, 1), 'Mr', 'Peter', 'Oldfield', 'Peter Oldfield', 'M', '1960-06-15', 'MAIN', '3123456801', '1',
    '8003608166690545', 1, 1, '2024-01-01 09:00:00');

commit;

/* The practice's Firebird database, as PelraLin reads and writes it.
   Made by scripts/setup.sh: isql-fb -bail -i db/schema.sql against a new database. */

/* == Section: core (practice, clinics, doctors, staff, patients, appointments, lookups, web sessions) == */

/* == Section: HI (HI Service settings, audit, reference data, IHI batches, IntraMail) == */

/* == Section: messaging (SMS settings, messages, reminders, replies, auto-cancel) == */

/* == Section: sample rows == */

commit;

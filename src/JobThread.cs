/*
 * A worker thread built on the event work base class, set up with the name "Job" and two 60000
 * settings. On each pass it reads the office client locations. If there are none, it throws, and
 * its own catch logs the error. Otherwise it builds a Patients.exe path for each location and
 * writes a timestamped activity log entry. Every exception is logged and none leaves the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Renmera.Common;
using Renmera.Exceptions;


namespace PelraLin
{
    public class JobThread:  EventWorkThreadBase
    {
		public JobThread(): base ("Job", 60000, 60000) {}

        protected override void EventWork()
        {
            try
            {

                List<string> OfficeClientLocations = Utils.GetOfficeClientLocation();
                if (OfficeClientLocations.Count == 0)
                {
                    throw new OfficeHIException("ExecuteTyro", "Error: HKEY_LOCAL_MACHINE\\Software\\Renmera Office Instances\\OfficeServerLocation registry entry not set");
                }

                foreach (string dirOfficePath in OfficeClientLocations)
                {
                    string patientsExePath = Path.Combine(dirOfficePath, "Patients.exe");

                    ZedLog.Log(LogCategory.Activity, "Kill the process " + DateTime.Now);
                }

            }
            catch (Exception ex)
			{
				ZedLog.Log(LogCategory.Error, ex.ToString());
			}
		}

	}
}

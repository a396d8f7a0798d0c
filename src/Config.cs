/*
 * Resolves where the Office server keeps its ini file and certificates, reads a batch delay from
 * the application settings, and lists the patient databases named in the server ini file. The two
 * path properties look up the location on first use and keep it in a static field, so later reads
 * skip the registry and disk checks. A failed lookup throws and nothing is stored, so the next
 * read tries again. GetOfficeDatabases goes through CRSAppServerIniFilename, so it throws the same
 * errors when the file cannot be found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Renmera.Common;
using Renmera.Office.DataTransferObjects;
using Renmera.Exceptions;
using Nehta.VendorLibrary.Common;
using System.Configuration;

namespace PelraLin
{
    /// <summary>
    /// A handler for all the CRS Config functions
    /// </summary>
    public class Config
    {
        /// <summary>
        /// The full path and filename of the CRS_App_Server.ini file that is located in the Office Server Directory
        /// </summary>
        public static string CRSAppServerIniFilename
        {
            get
            {
                string ret = "";
                if (crsAppServerIniFilename.Length == 0)
                {
                    ret = RegistryUtils.GetStringValue("HKEY_LOCAL_MACHINE\\Software\\Renmera Office Instances", "OfficeServerLocation", "");
                    if (ret == string.Empty)
                        throw new OfficeHIException("IHI0010", "Error: HKEY_LOCAL_MACHINE\\Software\\Renmera Office Instances\\OfficeServerLocation registry entry not set");

                    // A registry value of D:\Srv becomes D:\Srv\CRS_App_Server.ini. The backslash
                    // is added only when it is missing.
                    if (!ret.EndsWith("\\"))
                        ret = ret + "\\";
                    ret += "CRS_App_Server.ini";

                    if (!File.Exists(ret))
                    {
                        throw new OfficeHIException("IHI0011", "Error: File " + ret + " does not exist");
                    }
                    crsAppServerIniFilename = ret;
                }
                else
                    ret = crsAppServerIniFilename;

                return ret;
            }
        }

        /// <summary>
        /// The directory where the Service will look for the SSL Certificates
        /// </summary>
        public static string CRSCertificateDirectory
        {
            get
            {
                string ret = "";
                // Caches the same way as CRSAppServerIniFilename, but the base comes from
                // Utils.GetOfficeServerLocation, and the result must be an existing trustedca
                // directory.
                if (crsCertificateDirectory.Length == 0)
                {
                    ret = Utils.GetOfficeServerLocation();
                    if (ret == string.Empty)
                        throw new OfficeHIException("IHI0010", "Error: HKEY_LOCAL_MACHINE\\Software\\Renmera Office Instances\\OfficeServerLocation registry entry not set");

                    if (!ret.EndsWith("\\"))
                        ret = ret + "\\";
                    ret += "trustedca";
                    if (!Directory.Exists(ret))
                    {
                        throw new OfficeHIException("IHI0017", "Error: Directory " + ret + " does not exist");
                    }
                    crsCertificateDirectory = ret;
                }
                else
                    ret = crsCertificateDirectory;

                return ret;
            }
        }


        public static int BatchSearchDelaySeconds
        {
            get
            {
                int ret = 300;

                string batchSearchDelaySeconds = (ConfigurationManager.AppSettings["BatchSearchDelaySeconds"] ?? "");
                // The setting is read on every access and is not cached. A missing or non-numeric
                // value gives 300; TryParse writes 0 to ret on failure, hence the reset. Any
                // parsed integer, including zero or a negative one, is returned unchanged.
                if (!int.TryParse(batchSearchDelaySeconds,out ret ))
                {
                    ret = 300;
                }

                return ret;
            }
        }

        /// <summary>
        /// Returns an array of Office databases to poll
        /// </summary>
        /// <returns></returns>
        public static List<string> GetOfficeDatabases()
        {
            List<string> retList = new List<string>();
            
            // Sections are read as Session1, Session2 and so on until the first one whose
            // PatientsDatabasePath is empty, so a gap ends the list. Repeats are dropped by an
            // exact, case-sensitive match, and first-seen order is kept: Session1=A, Session2=A,
            // Session3=B gives A, B.
            int i = 1;
            string dbPath = IniFileUtils.GetIniSetting(Config.CRSAppServerIniFilename, "Session" + i.ToString(), "PatientsDatabasePath");
            while (dbPath.Length > 0)
            {
                if (retList.IndexOf(dbPath) < 0)
                    retList.Add(dbPath);

                i++;
                dbPath = IniFileUtils.GetIniSetting(Config.CRSAppServerIniFilename, "Session" + i.ToString(), "PatientsDatabasePath");
            }
            return retList;
        }


        /// <summary>
        /// Private Variables
        /// </summary>
        private static string crsAppServerIniFilename="";
        private static string crsCertificateDirectory = "";
    }
}

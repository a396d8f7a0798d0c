/*
 * Checks the hosted service end to end. The first test starts an OfficeHIService through its
 * non-public start method, using Run. It then reaches both SOAP hosts through Post, plus the WSDL
 * and a REST route over HTTP on the machine's host name, stops the service in finally and reads
 * the service log. The other tests call OfficeHIWS certificate methods directly, stop a service
 * that never started, and invoke JobThread's private work method. All five tests begin with
 * TestEnv.Init.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace PelraLin.Tests
{
    public class HostingTests
    {
        /// <summary>
        /// Wraps one operation element, placed in the contract namespace, in a SOAP 1.1 envelope
        /// and posts it to the service port on the local host name. The SOAPAction header names the
        /// call as a quoted namespace/contract/operation string, for example
        /// "ns/IOfficeHIWS/AreYouThere".
        /// </summary>
        private static string Post(string path, string contractNamespace, string contract, string operation, string body)
        {
            using (var client = new WebClient())
            {
                client.Headers["Content-Type"] = "text/xml; charset=utf-8";
                client.Headers["SOAPAction"] = "\"" + contractNamespace + "/" + contract + "/" + operation + "\"";
                // UploadString returns the response body; an error status such as a SOAP fault
                // throws WebException instead, which fails the test.
                return client.UploadString("http://" + Dns.GetHostName() + ":" + TestEnv.ServicePort + "/" + path,
                    "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><" + operation + " xmlns=\"" + contractNamespace + "\">" +
                    body + "</" + operation + "></s:Body></s:Envelope>");
            }
        }

        private static void Run(OfficeHIService service, string method, params object[] args)
        {
            // GetMethod returns null for an unknown name, and an exception thrown inside the
            // invoked method arrives wrapped in TargetInvocationException.
            typeof(OfficeHIService).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }

        [Fact]
        public void StartedServiceAnswersOverBothSoapHostsAndRestThenStops()
        {
            TestEnv.Init();
            var service = new OfficeHIService();
            // The start method takes a string array, so the empty array goes in as the single
            // element of args.
            Run(service, "OnStart", new object[] { new string[0] });
            try
            {
                Assert.Contains("<AreYouThereResult>Y</AreYouThereResult>", Post("OfficeHIWS", "http://www.vendor.example/RenmeraOfficeHI", "IOfficeHIWS", "AreYouThere", ""));
                Assert.Contains("<AreYouThereResult>Y</AreYouThereResult>", Post("MultiUseWS", "http://www.vendor.example/MultiUseWS", "IMultiUseWS", "AreYouThere", ""));
                Assert.Contains("<GetClinicalServicePortResult>9812</GetClinicalServicePortResult>", Post("OfficeHIWS", "http://www.vendor.example/RenmeraOfficeHI", "IOfficeHIWS", "GetClinicalServicePort", ""));
                using (var client = new WebClient())
                {
                    Assert.Contains("AreYouThere", client.DownloadString("http://" + Dns.GetHostName() + ":" + TestEnv.ServicePort + "/OfficeHIWS?wsdl"));
                    // The REST route takes the server port as portid and is expected to answer
                    // JSON with a Result property.
                    Assert.Contains("\"Result\"", client.DownloadString("http://" + Dns.GetHostName() + ":" + TestEnv.ServicePort + "/api/areyouthere/?portid=" + TestEnv.ServerPort));
                }
            }
            finally
            {
                // Stop runs in finally so the hosts are shut down even when an assertion above
                // fails.
                Run(service, "OnStop");
            }
            // The log is read after stop, so the stop line has already been written.
            string log = File.ReadAllText(Path.Combine(TestEnv.OfficeDir, "log", "PelraLin.Log"));
            Assert.Contains("Starting PelraLin", log);
            Assert.Contains("Stopped PelraLin", log);
        }

        [Fact]
        public void StopOfAServiceWhoseStartCreatedNothingStopsTheLog()
        {
            TestEnv.Init();
            // A service whose start never ran is stopped, and logging must still have ended
            // afterwards.
            Run(new OfficeHIService(), "OnStop");
            Assert.False(Renmera.Common.ZedLog.IsLogging());
        }

        [Fact]
        public void CertificateIsAddedToTheNamedStoreAndFoundBySerialNumber()
        {
            TestEnv.Init();
            string pfx = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(TestEnv.RepoDir, "tests", "data", "client.pfx")));
            var ws = new OfficeHIWS();

            // The arguments are the base64 PFX bytes, its password, the target store name and a
            // flag.
            AddX509CertificateResponse added = ws.AddX509Certificate(pfx, "test", "TrustedPeople", true);

            Assert.Null(added.ErrorMessage);
            Assert.Equal("CN=PelraLin Test Client", added.CertificateSubject);
            // The serial number is given as space-separated hex bytes; a serial that matches
            // nothing gives an empty string rather than an error.
            Assert.Equal("CN=PelraLin Test Client", ws.GetX509CertificateSubject("07 bd 87 cc a7 5a 7b 59 7d 3e 2c 7f bf d8 64 f8 a7 79 7b e6"));
            Assert.Equal("", ws.GetX509CertificateSubject("0123456789"));
            // An unknown store name and a wrong password each produce their own error prefix.
            Assert.StartsWith("Error parsing Nowhere", ws.AddX509Certificate(pfx, "test", "Nowhere", true).ErrorMessage);
            Assert.StartsWith("Certificate Issue - ", ws.AddX509Certificate(pfx, "wrong", "My", true).ErrorMessage);
        }

        [Fact]
        public void TrustedCertificatesAreLoadedFromTheOfficeFolderIntoRoot()
        {
            TestEnv.Init();
            var ws = new OfficeHIWS();
            string folder = Path.Combine(TestEnv.OfficeDir, "trustedca");
            // The folder is emptied so that the not-found message can be checked first.
            foreach (string file in Directory.GetFiles(folder))
                File.Delete(file);

            Assert.Equal("Trusted certificate(s) not found.", ws.LoadTrustedCertificates());

            string sample = Path.Combine(TestEnv.RepoDir, "office", "trustedca", "SampleRootCA.cer");
            File.Copy(sample, Path.Combine(folder, "SampleRootCA.cer"));
            // With one file present the load returns an empty string, and the same certificate
            // must then be in the local machine Root store, found by its thumbprint.
            Assert.Equal("", ws.LoadTrustedCertificates());
            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                Assert.NotEmpty(store.Certificates.Find(X509FindType.FindByThumbprint, new X509Certificate2(sample).Thumbprint, false));
            }
            finally
            {
                store.Close();
            }
        }

        [Fact]
        public void JobThreadLogsItsWalkOfTheOfficeClientLocations()
        {
            TestEnv.Init();
            string log = Path.Combine(TestEnv.OfficeDir, "log", "job.log");
            // Two locations are joined by a semicolon; the assertion at the end expects two "Kill
            // the process" lines, one for each location.
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\Renmera Office Instances", "OfficeClientLocation", TestEnv.OfficeDir + ";" + TestEnv.RepoDir);
            // Logging goes to its own file, because no started service has opened a log here.
            Renmera.Common.ZedLog.StartLogging(log, "2", false);
            try
            {
                // JobThread's first pass comes a minute after Start, so its work is run directly here.
                typeof(JobThread).GetMethod("EventWork", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new JobThread(), null);
            }
            finally
            {
                Renmera.Common.ZedLog.StopLogging();
            }
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(log), "Kill the process").Count);
        }
    }
}

/*
 * Runs as a Windows service that hosts the SOAP web services, and optionally a REST one, on one
 * configured port, and starts the background workers. OnStart reads logging, port and REST
 * settings from the ini file and builds every host before opening any. It then starts the batch
 * search and session cleaner threads, the job thread and the three message processors. OnStop
 * signals the workers, closes the hosts, waits up to a minute for threads and hosts to finish,
 * then stops the message processors and logging. RunConsole drives the same two methods from a
 * console window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.ServiceProcess;
using System.Threading;
using Renmera.Common;
using Renmera.Exceptions;
using Renmera.Office.Data;
using Renmera.Office.DataTransferObjects;

namespace PelraLin
{
    public partial class OfficeHIService : ServiceBase
    {
        /// <summary>
        /// Both SOAP hosts are created in OnStart and stay null until then, which lets OnStop skip
        /// any host that was never built.
        /// </summary>
        private ServiceHost _soapServiceHost;
        private ServiceHost _multiUseSoapServiceHost;
        // Rest service host to support office rest calls
        private ServiceHost _restServiceHost;
        // Thread for the batch search process
        private Thread _batchSearchThread;
        /// <summary>
        /// A single instance lives as long as the service: its Start runs on _batchSearchThread and
        /// its Stop is called from OnStop.
        /// </summary>
        private readonly BatchSearchIHIBackgroundProcessor _batchSearchIHIBackgroundProcessor = new BatchSearchIHIBackgroundProcessor();

        // Thread for the session cleaner process
        private Thread _sessCleanerThread;
        /// <summary>
        /// Its Start loops until Stop is called, so OnStart gives it a dedicated thread instead of
        /// calling it directly.
        /// </summary>
        private readonly WSSessionCleaner _sessCleaner = new WSSessionCleaner();

        // Walks the office client locations every minute
        private readonly JobThread _jobThread = new JobThread();

        // Process outgoing messages and automatic appointment reminders
        private ProcessMessages messagesSender = new ProcessMessages(new Sender());
        /// <summary>
        /// Each ProcessMessages wraps one worker; all three are started at the end of OnStart and
        /// stopped only after the wait in OnStop.
        /// </summary>
        private ProcessMessages messagesAutoSendApptReminders = new ProcessMessages(new AutoSendApptReminders());
        // Process incoming messages
        private ProcessMessages messagesReceiver = new ProcessMessages(new Receiver());
        /// <summary>
        /// Created by InitializeComponent and disposed in Dispose when it is not null.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region OfficeHIService constructor and attributes

        public OfficeHIService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// These three names are set only by beforeInstall; the running service's ServiceName is
        /// fixed separately in InitializeComponent.
        /// </summary>
        public static string serviceName { get; set; }
        public static string displayName { get; set; }
        public static string serviceDescription { get; set; }

        /// <summary>
        /// Compares the end of the running assembly's path case-insensitively; any executable name
        /// other than the one checked here gets the default names.
        /// </summary>
        public static void beforeInstall()
        {
            // The service may be installed as RenmeraV2HIService
            string file = Assembly.GetExecutingAssembly().Location;
            if (file.EndsWith("RenmeraV2HIService.exe", StringComparison.CurrentCultureIgnoreCase))
            {
                displayName = "Renmera V2 HI Service";
                serviceDescription = "Renmera HI Service";
                serviceName = "RenmeraV2HIService";
            }
            else
            {
                displayName = "Renmera Office HI";
                serviceDescription = "Renmera Office HI Integration Service";
                serviceName = "OfficeHIService";
            }
        }
        #endregion

        #region Initialises the Renmera Office Soap Web Service

        /// <summary>
        /// The SOAP endpoint lives under the /OfficeHIWS path on this host name, with its WSDL
        /// published at ?wsdl.
        /// </summary>
        private void initSoapServiceHost(string port)
        {
            // The address embeds this machine's host name and the port string exactly as read from
            // the ini file; a non-numeric port makes the Uri constructor throw, which OnStart's
            // catch handles.
            var baseAddress = new Uri("http://" + Dns.GetHostName() + ":" + port + "/OfficeHIWS");

            _soapServiceHost = new ServiceHost(typeof(OfficeHIWS), baseAddress);

            // An empty relative address places the endpoint at the base address itself.
            _soapServiceHost.AddServiceEndpoint(typeof(IOfficeHIWS), new BasicHttpBinding(), "");

            _soapServiceHost.Description.Behaviors.Add(new ServiceMetadataBehavior { HttpGetEnabled = true });
        }

        /// <summary>
        /// The multi-use SOAP endpoint shares the port under the /MultiUseWS path.
        /// </summary>
        private void initMultiUseSoapService(string port)
        {
            var baseAddress = new Uri("http://" + Dns.GetHostName() + ":" + port + "/MultiUseWS");

            _multiUseSoapServiceHost = new ServiceHost(typeof(MultiUseWS), baseAddress);

            _multiUseSoapServiceHost.AddServiceEndpoint(typeof(IMultiUseWS), new BasicHttpBinding(), "");

            _multiUseSoapServiceHost.Description.Behaviors.Add(new ServiceMetadataBehavior { HttpGetEnabled = true });
        }

        /// <summary>
        /// The REST host serves OfficeRS under /api/ on the same port as the SOAP hosts; once it is
        /// built, stored sessions for every database port are loaded into memory.
        /// </summary>
        private void initRestServiceHost(string port)
        {
            var baseAddress = new Uri("http://" + Dns.GetHostName() + ":" + port + "/api/");

            // WebServiceHost adds the web HTTP behaviour to its endpoints itself, so no
            // WebHttpBehavior is attached here.
            _restServiceHost = new WebServiceHost(typeof(OfficeRS), baseAddress);

            WebHttpBinding webBinding = new WebHttpBinding();

            _restServiceHost.AddServiceEndpoint(typeof(IOfficeRS), webBinding, baseAddress);

            initRestSessions();

        }

        /// <summary>
        /// Loads saved sessions for each port listed by DatabaseSessionHandler, so sessions stored
        /// before this start can be validated again; initSessionsFromDatabase skips ports already
        /// loaded.
        /// </summary>
        private void initRestSessions()
        {
            List<DatabaseSession> dbSessions = DatabaseSessionHandler.GetSessions();

            foreach(DatabaseSession dbSession in dbSessions)
            {
                WSSessionManager.Instance.initSessionsFromDatabase(dbSession.ServerPort);
            }

        }
        #endregion

        #region overridden Start and Stop methods

        protected override void OnStart(string[] args)
        {
            try
            {

                // Each read falls back to its last argument when the key is missing, e.g. port
                // 9801 and the REST host off.
                string logLevel = IniFileUtils.GetIniSetting(Config.CRSAppServerIniFilename, "TRACELOG", "RenmeraOfficeHILogLevel", "1");

                string zipLog = IniFileUtils.GetIniSetting(Config.CRSAppServerIniFilename, "TRACELOG", "RenmeraOfficeHIZipLog", "yes");

                string logPath = IniFileUtils.GetIniSetting(Config.CRSAppServerIniFilename, "TRACELOG", "LogPath", "");

                string port = IniFileUtils.GetIniSetting(Config.CRSAppServerIniFilename, "Configuration", "OfficeHIServicePort", "9801");

                // Rest service host to support office rest calls
                string runRestService = IniFileUtils.GetIniSetting(Config.CRSAppServerIniFilename, "OfficeHIService", "RunRestService", "No");

                // A LogPath of C:\Logs becomes C:\Logs\ so the file name joins correctly; an empty
                // path stays empty and only the file name is used.
                if (logPath.Length > 0 && !logPath.EndsWith("\\"))
                {
                    logPath += "\\";
                }
                ZedLog.StartLogging(logPath + "PelraLin.Log", logLevel, true);

                ZedLog.ForceLog("Starting PelraLin");

                // All hosts are constructed before any is opened, so a failure while building one
                // aborts start-up before anything listens.
                initSoapServiceHost(port);

                // Start the Rest Web host
                if (runRestService.Equals("Yes", StringComparison.OrdinalIgnoreCase))
                {
                    initRestServiceHost(port);
                }

                // Second service host for multi-use soap service
                initMultiUseSoapService(port);

                // Opening binds the HTTP listeners; the hosts share one port and are told apart
                // only by their paths.
                _soapServiceHost.Open();

                _multiUseSoapServiceHost.Open();

                // _restServiceHost stays null unless RunRestService was Yes.
                if (_restServiceHost != null)
                {
                    _restServiceHost.Open();
                }

                // Start the batch search thread
                _batchSearchThread = new Thread(_batchSearchIHIBackgroundProcessor.Start);
                // The batch search and session cleaner each get their own thread because their
                // Start methods block until stopped.
                _batchSearchThread.Start();

                // Start thread for the session cleaner process
                _sessCleanerThread = new Thread(_sessCleaner.Start);
                _sessCleanerThread.Start();

                _jobThread.Start();

                // Start the threads for processing SMS messages
                {
                    //Sender
                    messagesSender.StartProcessMessages();
                    messagesAutoSendApptReminders.StartProcessMessages();

                    //Receiver
                    messagesReceiver.StartProcessMessages();
                }
            }
            catch (OfficeHIException oe)
            {
                // An OfficeHIException adds its Code to the log line. Either kind of failure is
                // logged only if logging has already started, and it then stops the service, which
                // runs OnStop.
                if (ZedLog.IsLogging())
                {
                    ZedLog.Log(LogCategory.Error, "Error: Starting PelraLin - Code " + oe.Code + " Message " + oe.Message);
                }
                this.Stop();

            }
            catch (Exception ex)
            {
                if (ZedLog.IsLogging())
                {
                    ZedLog.Log(LogCategory.Error, "Error: Starting PelraLin - Message " + ex.Message);
                }
                this.Stop();

            }
        }

        /// <summary>
        /// Hosts and threads that OnStart did not get to create are skipped.
        /// </summary>
        protected override void OnStop()
        {
            // Stop the batch search thread
            _batchSearchIHIBackgroundProcessor.Stop();
            
            // Stop the session cleaner thread
            _sessCleaner.Stop();

            // Workers are signalled before the hosts close, so the wait below can begin while they
            // wind down.
            _jobThread.Stop();

            if (_soapServiceHost != null)
            {
                _soapServiceHost.Close();
            }

            if (_multiUseSoapServiceHost != null)
            {
                _multiUseSoapServiceHost.Close();
            }

            if (_restServiceHost != null)
            {
                _restServiceHost.Close();
            }

            // Polls at most 60 times, one second apart, while the cleaner or batch thread is alive
            // or the main SOAP or REST host has not reached Closed. For example, a cleaner
            // sleeping between passes notices its flag within a second, and the loop then ends
            // early.
            for (int i = 0; i < 60 &&
                ((_sessCleanerThread != null && _sessCleanerThread.IsAlive) ||
                 (_batchSearchThread != null && _batchSearchThread.IsAlive) ||
                 (_soapServiceHost != null && _soapServiceHost.State != CommunicationState.Closed) ||
                    (_restServiceHost != null && _restServiceHost.State != CommunicationState.Closed)); i++)
            {
                Thread.Sleep(1000);
            }

            // Stop the message processing threads
            {
                //Sender
                messagesSender.StopProcessMessages();
                messagesAutoSendApptReminders.StopProcessMessages();
                //Receiver
                messagesReceiver.StopProcessMessages();
            }

            // Logging stops last so every earlier step can still write to the log.
            ZedLog.ForceLog("Stopped PelraLin");
            ZedLog.StopLogging();
        }

        /// <summary>
        /// Runs the same start and stop sequence without the service manager: it starts, prints the
        /// assembly's full name, waits for Enter, then stops.
        /// </summary>
        public void RunConsole(string[] args)
        {
            OnStart(args);
            Console.WriteLine(System.Reflection.Assembly.GetExecutingAssembly().FullName);
            Console.WriteLine("running ... press <ENTER> to stop");
            Console.ReadLine();
            OnStop();
        }

        #endregion

        
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName is always OfficeHIService here, whatever names beforeInstall chose.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "OfficeHIService";
        }

    }
}

/*
 * Provides the process entry point, which reads an optional switch from the command line and then
 * installs the Windows service, uninstalls it, runs it in the console, or hands it to the service
 * control manager.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceProcess;
using Renmera.Common;
using System.Reflection;

namespace PelraLin
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(params string[] args)
        {
            string param = string.Empty;

            // Only the first argument selects the mode, and it is lowercased so switches match
            // regardless of case.
            if (args.Length > 0)
                param = args[0].ToLowerInvariant();

            // Called before the switch, so it runs in every mode, including uninstall.
            OfficeHIService.beforeInstall();

            switch (param)
            {
                case "-i":
                case "--install":
                    InstallHelper.InstallService(Assembly.GetExecutingAssembly().Location, OfficeHIService.serviceName, OfficeHIService.displayName, OfficeHIService.serviceDescription);
                    break;

                case "-u":
                case "--uninstall":
                    InstallHelper.UninstallService(OfficeHIService.serviceName);
                    break;

                case "-c":
                case "--console":
                    // Console mode receives the full argument array, including the switch itself.
                    var service = new OfficeHIService();
                    service.RunConsole(args);
                    break;

                // Reached with no arguments or any unrecognized switch, so an unknown option
                // starts normal service hosting.
                default:
                    // Run the service logic
                    ServiceBase[] ServicesToRun = new ServiceBase[] { new OfficeHIService() };
                    ServiceBase.Run(ServicesToRun);
                    break;
            }
        }
    }
}

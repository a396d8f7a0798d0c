using System;
using System.Diagnostics;

namespace Renmera.Common
{
    /// <summary>
    /// Installs and removes the Windows service through the service manager's command "sc".
    /// </summary>
    public static class InstallHelper
    {
        /// <summary>
        /// Creates the service (started automatically) for the executable and sets its description.
        /// </summary>
        public static void InstallService(string exePath, string serviceName, string displayName, string description)
        {
            if (RunSc("create " + serviceName + " binPath= \"" + exePath + "\" DisplayName= \"" + displayName + "\" start= auto") != 0)
            {
                Console.WriteLine("Failed to install service " + serviceName + ".");
                return;
            }
            if (RunSc("description " + serviceName + " \"" + description + "\"") != 0)
                Console.WriteLine("Failed to set the description of service " + serviceName + ".");
        }

        /// <summary>
        /// Stops the service (a service that is not running stays as it is) and deletes it.
        /// </summary>
        public static void UninstallService(string serviceName)
        {
            RunSc("stop " + serviceName);
            if (RunSc("delete " + serviceName) != 0)
                Console.WriteLine("Failed to uninstall service " + serviceName + ".");
        }

        /// <summary>
        /// Runs sc with the arguments, writes its output to the console and returns its exit code.
        /// </summary>
        private static int RunSc(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("sc", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(info))
            {
                string error = process.StandardError.ReadToEndAsync().Result;
                Console.Write(process.StandardOutput.ReadToEnd());
                process.WaitForExit();
                Console.Write(error);
                return process.ExitCode;
            }
        }
    }
}

/*
 * Chooses the run mode from the command-line switches. Install and uninstall run this assembly's
 * installers through ManagedInstallerClass. Debug starts the upload worker directly. With no
 * recognised switch, the service is handed to the service control manager. Install and uninstall
 * attach to the parent's console, so their messages appear where the command was typed.
 */
using System;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace teltavio.upload.service
{
    static class Program
    {
        /// <summary>
        /// Passing -1 to AttachConsole attaches to the console of the parent process, so Console
        /// output goes to the window the command was run from.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AttachConsole(int dwProcessId);
        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        static extern bool FreeConsole();

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Contains("/i") || args.Contains("/install"))
            {
                ServiceInstall();
            }
            else if (args.Contains("/u") || args.Contains("/uninstall"))
            {
                ServiceUninstall();
            } 
            else if (args.Contains("/d") || args.Contains("/debug"))
            {
                // Start returns right after the worker thread is created. The process keeps
                // running because that thread is a foreground thread, until the thread ends.
                BRADETECUpload bradetec = new BRADETECUpload();
                bradetec.Start();
            }
            else
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                    new BRADETECUpload()
                };
                ServiceBase.Run(ServicesToRun);
            }
        }

        static void ServiceInstall()
        {
            AttachConsole(-1);
            Console.Write("Installing BRADETECUpload");
            // InstallHelper runs the installers marked with RunInstaller in this assembly. Unlike
            // during uninstall, its exceptions are not caught here.
            ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
            FreeConsole();
        }

        static void ServiceUninstall()
        {
            AttachConsole(-1);
            Console.WriteLine("Uninstalling BRADETECUpload");

            try
            {
                ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
            }
            catch (InstallException exception)
            {
                var innerException = exception.InnerException as System.ComponentModel.Win32Exception;
                // This code is E_FAIL, reported when uninstalling a service that is not installed.
                // Any other uninstall error is rethrown.
                if (innerException != null && innerException.ErrorCode == -2147467259)
                    Console.WriteLine("Service was not installed");
                else
                    throw;
            }
            FreeConsole();
        }
    }
}

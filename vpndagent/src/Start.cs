/*
 * Acts as the process entry point. With a first argument of -i or -u, it installs or uninstalls
 * the program as a Windows service that starts automatically under LocalSystem. Otherwise it
 * passes the arguments to the service class and runs it. Either way, it first points WindowsPaths
 * at the executable's folder and makes sure the log folder exists, so installer output and service
 * logs share one folder. Install and uninstall go through a transacted installer whose context
 * names the running assembly, and any exception is logged and becomes exit code 1.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

namespace vpndagent
{
    /// <summary>
    /// Serves as both the installer that registers the service and the holder of Main;
    /// install_uninstall adds a fresh instance of it to the transacted installer.
    /// </summary>
    internal class Start : Installer
    {
        /// <summary>
        /// Service name given to the installer; it is the same name the service class sets on
        /// itself in InitializeComponent.
        /// </summary>
        private static readonly string SvcAppname = "vpndagent";
        
        public Start()
        {
            var serviceProcessInstaller = new ServiceProcessInstaller();
            var serviceInstaller = new ServiceInstaller();
            // The service is registered to run under the LocalSystem account and to start
            // automatically with the system.
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            serviceInstaller.ServiceName = SvcAppname;
            Installers.Add(serviceProcessInstaller);
            Installers.Add(serviceInstaller);
        }

        /// <summary>
        /// Returns ReturnCodes.ERROR_SUCCESS after a completed install or uninstall, and 1 when
        /// either one throws.
        /// </summary>
        private static int install_uninstall(bool uninstall, string[] args)
        {
            try
            {
                var txi = new TransactedInstaller();
                var contextParams = new ArrayList();
                // The assembly path tells the installer which executable to register as the
                // service binary.
                contextParams.Add($"/assemblypath={Assembly.GetExecutingAssembly().Location}");
                contextParams.Add("/logToConsole=false");
                contextParams.Add("/showCallStack");
                // Installer output goes to vpndagent.log inside the log folder that Main created
                // before calling here.
                var context = new InstallContext(Path.Combine(WindowsPaths.MainFolderLogPath, "vpndagent.log"), contextParams.ToArray(typeof(string)) as string[]);
                txi.Installers.Add(new Start());
                txi.Context = context;
                if (uninstall == false)
                {
                    txi.Install(new Hashtable());
                    LogWrapper.WriteLine("Installation successful");
                    return ReturnCodes.ERROR_SUCCESS;
                }
                txi.Uninstall(null);
                return ReturnCodes.ERROR_SUCCESS;
            }
            catch (Exception e)
            {
                // Logs the inner exception's message when there is one, so a wrapping installer
                // exception does not hide the cause; the stack trace logged is the outer
                // exception's.
                LogWrapper.WriteLine((e.InnerException ?? e).Message + e.StackTrace);
                return 1;
            }
        }

        private static int Main(string[] args)
        {
            // Init must run first, because the log folder checked below is read from WindowsPaths.
            WindowsPaths.Init(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));

            if (!Directory.Exists(WindowsPaths.MainFolderLogPath))
            {
                Directory.CreateDirectory(WindowsPaths.MainFolderLogPath);
            }
            LogWrapper.FolderPath = WindowsPaths.MainFolderLogPath;
            LogWrapper.WriteWithoutDateLine("----------------------------------------------------------");
            // Only the first argument selects install or uninstall; any other value, or no
            // arguments at all, falls through to running the service.
            if (null != args && 0 < args.Length)
            {
                var arg = args[0];
                if (arg.Equals(@"-i") || arg.Equals(@"-u"))
                {
                    return install_uninstall((arg.Equals(@"-u")), args);
                }
            }
            else
            {
                Console.WriteLine(@"no arguments!");
            }

            // The command-line arguments go to the service constructor, which keeps the first one
            // as a fallback source for parameters.xml.
            ServiceBase.Run(new vpndagent(args));
            return 0;
        }
    }
}

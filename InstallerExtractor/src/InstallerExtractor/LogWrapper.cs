using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using InstallerExtractor.Tools;

namespace InstallerExtractor
{
    /// <summary>
    /// Singleton wrapper around logging. If initialization fail due to permission problems it will show message box.
    /// </summary>
    internal sealed class LogWrapper
    {
        /// <summary>
        /// Return errors, that occurs, while summoning LogWrapper.
        /// </summary>
        private static List<KeyValuePair<string, Exception>> InitializationErrors { get; } = new List<KeyValuePair<string, Exception>>();

        /// <summary>
        /// Singleton wrapper around logging.
        /// </summary>
        private static Lazy<LogWrapper> LoggerFactory { get; } =
            new Lazy<LogWrapper>(() =>
            {
                var start = DateTime.Now;
                var log = new LogWrapper();
                log.GetAssemblyAttributes();
                log.CreateLogsFolder();
                log.InitializationComplete(start);

                return log;
            });

        /// <summary>
        /// Synchronization object.
        /// </summary>
        private static readonly object SyncObject = new object();

        /// <summary>
        /// Log file name.
        /// </summary>
        private const string LogFileName = "setup.ex.log";

        /// <summary>
        /// Singleton instance
        /// </summary>
        public static LogWrapper Instance => LoggerFactory.Value;

        /// <summary>
        /// Extractor options.
        /// </summary>
        internal RunnerOptions Options { get; }

        /// <summary>
        /// Singleton wrapper around logging. If initialization fail due to permission problems it will show message box.
        /// </summary>
        private LogWrapper()
        {
            Options = new RunnerOptions();
        }

        /// <summary>
        /// Log message standard way
        /// </summary>
        /// <param name="msg">Message</param>
        public static void WriteLine(string msg) => Instance.WriteDebugLine(msg);

        /// <summary>
        /// Log exception standard way.
        /// </summary>
        /// <param name="msg">Little help message.</param>
        /// <param name="exception">Exception</param>
        public static void Error(string msg, Exception exception) => Instance.WriteDebugLine(msg + " " + exception.ToText());

        /// <summary>
        /// Log message with date header.
        /// </summary>
        /// <param name="msg">Message</param>
        internal void WriteDebugLine(string msg)
        {
            lock (SyncObject)
            {
                if (Options.LogPath.IsNotNullOrWhiteSpace())
                {
                    var log = new ExtractorLog(Path.Combine(Options.LogPath, LogFileName));
                    log.WriteLine(msg);
                    log.Close();
                }
                else
                {
                    ShowError(msg);
                }
            }
        }

        /// <summary>
        /// Log message without date header.
        /// </summary>
        /// <param name="msg">Message</param>
        internal void WriteDebugWithoutDateLine(string msg)
        {
            lock (SyncObject)
            {
                if (Options.LogPath.IsNotNullOrWhiteSpace())
                {
                    var log = new ExtractorLog(Path.Combine(Options.LogPath, LogFileName));
                    log.WriteWithoutDateLine(msg);
                    log.Close();
                }
            }
        }

        /// <summary>
        /// Show messagebox with error.
        /// </summary>
        /// <param name="text">Error text</param>
        public static void ShowError(string text)
        {
            if (!Environment.UserInteractive) return;
            var captionText = AppDomain.CurrentDomain.FriendlyName;
            MessageBox.Show(text, captionText, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Notify log about initialization complete, and check for initialization errors.
        /// </summary>
        /// <param name="start">Start time</param>
        private void InitializationComplete(DateTime start)
        {
            CheckErrors(this);

            WriteDebugWithoutDateLine("----------------------------------------------------------");

            using (var proc = Process.GetCurrentProcess())
            {
                string msg = string.Format(ExtractorResourcesManager.Instance["LogWrapperWriteLine_InitializationComplete"], Options.ProductName, Options.ProductVersion, Options.BootsVersion,
                    Environment.OSVersion.VersionString, $"{start:yyyy.MM.dd_HH.mm.ss}", proc.Id);

                WriteDebugLine(msg);
            }
        }

        /// <summary>
        /// Get assembly atttributes. Name of product, version.
        /// </summary>
        private void GetAssemblyAttributes()
        {
            lock (SyncObject)
            {
                object[] attributes = GetType().Assembly.GetCustomAttributes(false);

                var product = string.Empty;

                foreach (var attribute in attributes)
                {
                    Type type = attribute.GetType();

                    if (type == typeof (AssemblyProductAttribute))
                    {
                        product = ((AssemblyProductAttribute) attribute).Product;
                        continue;
                    }

                    if (type == typeof (AssemblyInformationalVersionAttribute))
                    {
                        Options.ProductVersion = ((AssemblyInformationalVersionAttribute) attribute).InformationalVersion;
                        continue;
                    }

                    if (type == typeof(AssemblyFileVersionAttribute))
                    {
                        Options.BootsVersion = ((AssemblyFileVersionAttribute) attribute).Version;
                    }
                }

                var productName = GetProductName();

                Options.ProductName = GetProductFullName(productName.IsNotNullOrWhiteSpace() ? productName : product);
            }
        }

        /// <summary>
        /// Full product name.
        /// </summary>
        /// <param name="productName">Product name.</param>
        /// <returns>Full product Name</returns>
        private string GetProductFullName(string productName) =>
            productName.StartsWith(GetProductBrand(), StringComparison.Ordinal) ? productName : string.Format(ExtractorResourcesManager.Instance["GetProductFullName"], productName.FirstCharToUpper());

        /// <summary>
        /// Product brand.
        /// </summary>
        /// <returns>Product brand.</returns>
        private string GetProductBrand() => ExtractorResourcesManager.Instance["GetProductBrand"];

        /// <summary>
        /// Product name.
        /// </summary>
        /// <returns>Product name.</returns>
        private string GetProductName() => ExtractorResourcesManager.Instance["GetProductName"];

        /// <summary>
        /// Name of the folder where to save logs.
        /// </summary>
        /// <returns>Folder name</returns>
        private string GetCompanyFolderName() => ExtractorResourcesManager.Instance["GetCompanyFolderName"];

        /// <summary>
        /// Logs folder full path.
        /// </summary>
        /// <returns>Folder full path</returns>
        private string GetLogsRelatedPath() => ExtractorResourcesManager.Instance["GetLogsRelatedPath"];

        /// <summary>
        /// Create logs folder and sub folder for current product, configure access permission.
        /// </summary>
        private void CreateLogsFolder()
        {
            lock (SyncObject)
            {
                var rule = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.InheritOnly,
                    AccessControlType.Allow);

                var commonPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), GetCompanyFolderName());
                var adminPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), GetCompanyFolderName() + ".Admin");
                Options.LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), string.Format(GetLogsRelatedPath(), Options.ProductName));

                var commonData = Path.Combine(commonPath, "InstallerData");
                var adminData = Path.Combine(adminPath, "InstallerData");


                var sharedPaths = new List<KeyValuePair<string, bool>>();
                sharedPaths.Add(new KeyValuePair<string, bool>(commonPath, false));
                sharedPaths.Add(new KeyValuePair<string, bool>(adminPath, false));
                sharedPaths.Add(new KeyValuePair<string, bool>(commonData, true));
                sharedPaths.Add(new KeyValuePair<string, bool>(adminData, true));
                sharedPaths.Add(new KeyValuePair<string, bool>(Options.LogPath, true));

                foreach (var path in sharedPaths)
                {
                    try
                    {
                        Directory.CreateDirectory(path.Key);
                    }
                    catch (Exception ex) when (ex.IsOverallHandledException())
                    {
                        // A folder that can't be made is logged; without the log folder the messages are shown instead.
                        InitializationErrors.Add(new KeyValuePair<string, Exception>(nameof(CreateLogsFolder), ex));
                        if (path.Key == Options.LogPath) Options.LogPath = null;
                        continue;
                    }

                    if (path.Value)
                    {
                        RecGrantAccess(path.Key, rule);
                    }
                    else
                    {
                        GrantAccess(path.Key, rule);
                    }
                }
            }
        }

        /// <summary>
        /// Set access permission for path. Do that for all subfolders.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="rule"></param>
        private static void RecGrantAccess(string folder, FileSystemAccessRule rule)
        {
            GrantAccess(folder, rule);
            try
            {
                foreach (string dir in Directory.GetDirectories(folder))
                {
                    RecGrantAccess(dir, rule);
                }
            }
            catch (Exception ex) when (ex.IsOverallHandledException())
            {
                InitializationErrors.Add(new KeyValuePair<string, Exception>(nameof(RecGrantAccess), ex));
            }
        }

        /// <summary>
        /// Set access permission for path.
        /// </summary>
        /// <param name="fullPath">path</param>
        /// <param name="rule">rule</param>
        private static void GrantAccess(string fullPath, FileSystemAccessRule rule)
        {
            try
            {
                var dInfo = new DirectoryInfo(fullPath);
                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                if (AccessRuleExist(dSecurity, rule)) return;
                
                dSecurity.AddAccessRule(rule);
                dInfo.SetAccessControl(dSecurity);
            }
            catch (Exception ex) when (ex.IsOverallHandledException())
            {
                InitializationErrors.Add(new KeyValuePair<string, Exception>(nameof(GrantAccess), ex));
            }
        }

        /// <summary>
        /// Check for exist of AuthorizationRule.
        /// </summary>
        /// <param name="dSecurity"></param>
        /// <param name="rule"></param>
        /// <returns></returns>
        private static bool AccessRuleExist(CommonObjectSecurity dSecurity, AuthorizationRule rule)
        {
            var rules = dSecurity.GetAccessRules(true, true, typeof (SecurityIdentifier));
            var collection = rules.Cast<AuthorizationRule>().ToList();

            return collection.Contains(rule, EqualityExtensions.FileSystemAccessRuleComparer);
        }

        /// <summary>
        /// Check errors, that may occurs during initialization. Write them to log and then clear.
        /// </summary>
        private static void CheckErrors(LogWrapper log)
        {
            if (InitializationErrors.Any())
            {
                log.WriteDebugWithoutDateLine("----------------------------------------------------------");
            }

            foreach (var ex in InitializationErrors)
            {
                var name = "WARNING [" + ex.Key + "]: ";
                log.WriteDebugLine(name + ex.Value.ToText());
            }

            InitializationErrors.Clear();
        }
    }
}

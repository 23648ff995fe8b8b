/*
 * Static helpers the agent uses to inspect the machine and act on it. They copy files between the
 * share and local folders, read OS, domain, user and disk facts, and find installed products and
 * the .NET Framework release in the registry. They also start installers, notifiers and the exit
 * script. Installer and notifier starts go through RunAndWait, which blocks, logs, and turns a
 * failed start into -1. IsProductInstalled finds a product code from its packed UpgradeCode, and
 * GetInstalledProductValue reads that product's uninstall entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace vpndagent
{
    public static class Tools
    {
        // Release .NET Framework 4.x в реестре - минимальное значение для версии
        private static readonly Dictionary<string, int> DotNetReleases = new Dictionary<string, int>
        {
            { "4.5", 378389 }, { "4.5.1", 378675 }, { "4.5.2", 379893 }, { "4.6", 393295 },
            { "4.6.1", 394254 }, { "4.6.2", 394802 }, { "4.7", 460798 }, { "4.7.1", 461308 },
            { "4.7.2", 461808 }, { "4.8", 528040 }, { "4.8.1", 533320 }
        };

        public static bool Is64BitOperatingSystem => Environment.Is64BitOperatingSystem;

        // Копирует файл с общей папки; overwrite == false оставляет уже скачанный файл
        public static bool DownloadFile(string from, string to, bool overwrite = true)
        {
            try
            {
                // With overwrite set to false, an existing target counts as success without being
                // compared to the source.
                if (!overwrite && File.Exists(to))
                {
                    LogWrapper.WriteLine("File already downloaded - " + to);
                    return true;
                }

                LogWrapper.WriteLine("Downloading " + from + " to " + to);
                File.Copy(from, to, true);
                return true;
            }
            catch (Exception e)
            {
                // Any exception, including a missing source, is logged and reported as false
                // rather than thrown.
                LogWrapper.WriteLine("Error while downloading " + from + " - " + e.Message);
                return false;
            }
        }

        public static string GetCurrentTimeIso() => DateTime.UtcNow.ToString("s");

        public static string GetOsVersion() => Environment.OSVersion.VersionString;

        public static string GetOsArch() => Is64BitOperatingSystem ? "x64" : "x86";

        public static string GetDomainName()
        {
            var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            // Gives, for example, "host.example" when a domain is set and just "host" when none
            // is.
            return string.IsNullOrEmpty(domain) ? Environment.MachineName : Environment.MachineName + "." + domain;
        }

        public static IEnumerable<string> GetLoginedusers()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem"))
            {
                // ToList runs the query before the searcher is disposed. Null or empty user names
                // are dropped.
                return searcher.Get().Cast<ManagementObject>()
                    .Select(o => o["UserName"]?.ToString()).Where(u => !string.IsNullOrEmpty(u)).ToList();
            }
        }

        public static long GetSystemDiskFreeSpaceMb()
        {
            var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // When the system folder path comes back empty, the drive of the main folder is used
            // instead. Integer division truncates, so 1.5 MiB free reports 1.
            return new DriveInfo(Path.GetPathRoot(string.IsNullOrEmpty(system) ? WindowsPaths.MainFolderPath : system)).AvailableFreeSpace / (1024 * 1024);
        }

        // Windows хранит код продукта под упакованным UpgradeCode (GUID с переставленными символами)
        private static string PackGuid(string guid)
        {
            // Needs 32 hex digits once braces and dashes are removed, or Substring throws. The
            // first three groups are reversed and the last 16 digits are swapped in pairs, so
            // {12345678-9ABC-DEF0-0123-456789ABCDEF} packs to 87654321CBA90FED1032547698BADCFE.
            var g = guid.Trim('{', '}').Replace("-", "");
            var packed = new string(g.Substring(0, 8).Reverse().ToArray()) + new string(g.Substring(8, 4).Reverse().ToArray()) +
                         new string(g.Substring(12, 4).Reverse().ToArray());
            for (var i = 16; i < 32; i += 2)
                packed += g[i + 1].ToString() + g[i];
            return packed.ToUpperInvariant();
        }

        private static string UnpackGuid(string packed)
        {
            // Packing only reverses and swaps, so applying it again restores the digit order. The
            // braces and dashes are then put back, which turns 87654321CBA90FED1032547698BADCFE
            // into {12345678-9ABC-DEF0-0123-456789ABCDEF}.
            var g = PackGuid(packed);
            return "{" + g.Substring(0, 8) + "-" + g.Substring(8, 4) + "-" + g.Substring(12, 4) + "-" + g.Substring(16, 4) + "-" + g.Substring(20) + "}";
        }

        private static RegistryKey OpenLocalMachine() =>
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

        // Ищет установленный продукт по UpgradeCode продукта productId из RegeditPaths.UpgradeCodes
        public static bool IsProductInstalled(string productId, ref string productCode)
        {
            // An unknown product ID gives false without touching the registry; the ID is matched
            // in lower case.
            if (!RegeditPaths.UpgradeCodes.TryGetValue(productId.ToLowerInvariant(), out var upgradeCode))
                return false;

            using (var hklm = OpenLocalMachine())
            using (var key = hklm.OpenSubKey(@"SOFTWARE\Classes\Installer\UpgradeCodes\" + PackGuid(upgradeCode)))
            {
                // The first value name of 32 characters is taken as the packed product code. A
                // missing key gives null and so false. productCode changes only on success.
                var packedProductCode = key?.GetValueNames().FirstOrDefault(name => name.Length == 32);
                if (packedProductCode == null)
                    return false;

                productCode = UnpackGuid(packedProductCode);
                LogWrapper.WriteLine("Installed product code - " + productCode);
                return true;
            }
        }

        private static string GetInstalledProductValue(string productId, string valueName)
        {
            var productCode = "";
            if (!IsProductInstalled(productId, ref productCode))
                return null;

            using (var hklm = OpenLocalMachine())
            using (var key = hklm.OpenSubKey(RegeditPaths.WindowsUninstallPath + productCode))
            {
                // Returns null if the uninstall entry or the value is missing.
                return key?.GetValue(valueName)?.ToString();
            }
        }

        public static bool IsSameVersionOfProductInstalled(string productId, string version) =>
            string.Equals(GetInstalledProductValue(productId, "DisplayVersion"), version, StringComparison.InvariantCultureIgnoreCase);

        public static string GetProductPath(string productId) => GetInstalledProductValue(productId, "InstallLocation");

        public static bool GetDotNetFromRegistry(string version)
        {
            using (var hklm = OpenLocalMachine())
            using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                var release = key?.GetValue("Release");
                LogWrapper.WriteLine(".NET Framework release - " + release + ". Required version - " + version);
                // True only when the release value exists, the version is in the table, and the
                // release reaches that version's minimum. For example, "4.7.2" with release 528040
                // passes because 528040 >= 461808.
                return release != null && version != null && DotNetReleases.TryGetValue(version, out var required) &&
                       Convert.ToInt32(release) >= required;
            }
        }

        private static int RunAndWait(string fileName, string arguments)
        {
            LogWrapper.WriteLine("Starting " + fileName + " " + arguments);
            try
            {
                using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }))
                {
                    process.WaitForExit();
                    LogWrapper.WriteLine("Exit code of " + Path.GetFileName(fileName) + " - " + process.ExitCode);
                    return process.ExitCode;
                }
            }
            catch (Exception e)
            {
                LogWrapper.WriteLine("Error while starting " + fileName + " - " + e.Message);
                // -1 stands for a program that could not be started at all.
                return -1;
            }
        }

        public static int InstallVipnet(string path) => RunAndWait(path, "-quiet");

        public static int UninstallVipnet(string productCode, bool keepUserData) =>
            RunAndWait("msiexec.exe", "/x " + productCode + " /qn /norestart KEEPUSERDATA=" + (keepUserData ? "1" : "0"));

        public static int InstallDotNet(string path) => RunAndWait(path, "/q /norestart");

        /// <summary>
        /// The path is quoted so that spaces survive; wusa.exe is found by name.
        /// </summary>
        public static int InstallKbPackage(string path) => RunAndWait("wusa.exe", "\"" + path + "\" /quiet /norestart");

        public static int RunRocKeySetup(string path) => RunAndWait(path, "");

        // 0 - ключи установлены (есть файл shared.cfg продукта)
        public static int IsKeysInitialized(ParametersRoot data)
        {
            var cfg = Path.Combine(string.Format(WindowsPaths.SharedCfgPath, data.RunRocKeySetup.ProductId), WindowsPaths.SharedCfgName);
            // Only the presence of the cfg file counts, not its content.
            return File.Exists(cfg) ? 0 : 1;
        }

        // Код возврата нотификатора - выбранное пользователем время в минутах
        public static void LaunchRestartNotif(string path, string period, ref uint timeFromNotif, string arguments)
        {
            // The period comes first, then any extra arguments, and the result is trimmed: period
            // "30" with no arguments gives "30". A zero, negative or failed (-1) exit gives 0.
            var ret = RunAndWait(path, (period + " " + arguments).Trim());
            timeFromNotif = ret > 0 ? (uint)ret : 0;
        }

        /// <summary>
        /// The share is taken to be the folder that holds CommandFile.
        /// </summary>
        private static string GetShareFolder(ParametersRoot data) => Path.GetDirectoryName(data.CommandFile);

        public static void FinalPublishReport(ParametersRoot data, bool withLog = false)
        {
            DownloadFile(WindowsPaths.Renames["report.xml"], Path.Combine(GetShareFolder(data), "report.xml"));
            if (withLog)
                DownloadFile(WindowsPaths.MainFolderLogPath + WindowsPaths.LogName, Path.Combine(GetShareFolder(data), WindowsPaths.LogName));
        }

        public static void FinalCopyProductLogs(ParametersRoot data)
        {
            // Each distinct, non-empty product ID from install and uninstall yields a pair of
            // formatted folder names, and one fixed pair is added for RocKeySetup logs. The first
            // string of a pair is the source folder; the second is the target folder under the
            // share.
            var logFolders = new[] { data.InstallProduct.Productid, data.UninstallProduct.Productid }
                .Where(id => !string.IsNullOrEmpty(id)).Distinct()
                .Select(id => new KeyValuePair<string, string>(string.Format(WindowsPaths.BootstrapperLogsFormat, id), string.Format(WindowsPaths.BootstrapperLogsMaskFormat, id)))
                .Concat(new[] { new KeyValuePair<string, string>(WindowsPaths.RocKeySetupLogsPath, WindowsPaths.RocKeySetupLogsMaskFormat) });

            // Source folders that do not exist are skipped. Files are copied flat without
            // subfolders, and copy errors are only logged.
            foreach (var folder in logFolders.Where(f => Directory.Exists(f.Key)))
            {
                var target = Path.Combine(GetShareFolder(data), folder.Value);
                Directory.CreateDirectory(target);
                foreach (var file in Directory.GetFiles(folder.Key))
                    DownloadFile(file, Path.Combine(target, Path.GetFileName(file)));
            }
        }

        public static void CreateExitBatFile()
        {
            LogWrapper.WriteLine("Creating " + WindowsPaths.Renames["sd.bat"]);
            // The script stops and deletes the vpndagent service, then removes the main folder
            // with everything in it.
            File.WriteAllLines(WindowsPaths.Renames["sd.bat"], new[]
            {
                "sc stop vpndagent",
                "sc delete vpndagent",
                "rmdir /s /q \"" + WindowsPaths.MainFolderPath + "\""
            });
        }

        public static void RunExitBatFile()
        {
            LogWrapper.WriteLine("Starting " + WindowsPaths.Renames["sd.bat"]);
            // The call does not wait for the script to finish. CreateExitBatFile must have written
            // it first.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + WindowsPaths.Renames["sd.bat"] + "\"") { UseShellExecute = false, CreateNoWindow = true });
        }
    }

    public static class ProcessExtensions
    {
        // Пользователь вошел в систему, если запущена его оболочка
        public static bool CheckForLoginedSession() => Process.GetProcessesByName("explorer").Any();
    }
}

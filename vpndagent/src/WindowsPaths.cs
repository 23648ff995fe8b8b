/*
 * Local folder and file locations used by the agent. Init must run before the folder fields or
 * Renames are used, since until then they are null or empty. The other static paths are built when
 * the type initialises, and several of them contain a {0} placeholder for formatting.
 */
using System;
using System.Security.Principal;
using System.IO;
using System.Collections.Generic;

namespace vpndagent
{
    public static class WindowsPaths
    {
        public const string Productname = "DeployAgent";
        public const string LogName = "vpndagent.log";
        public const string RocKeySetupName = @"Infotecs.RolloutClient.exe";
        public const string SharedCfgName = @"shared.cfg";

        public static string MainFolderPath;
        public static string MainFolderDataPath;
        public static string MainFolderNotifsPath;
        public static string MainFolderDistribPath;
        public static string MainFolderLogPath;

        /// <summary>
        /// Each folder path ends in a backslash, so the Renames entries can append file names with
        /// plain concatenation. For example, Init(@"C:\Agent") gives a MainFolderDataPath of
        /// "C:\Agent\data\" and a rebootRequired path of "C:\Agent\data\RebootRequired".
        /// </summary>
        public static void Init(string path)
        {
            MainFolderPath = path;
            MainFolderDataPath = Path.Combine(MainFolderPath, @"data\");
            MainFolderNotifsPath = Path.Combine(MainFolderPath, @"notifs\");
            MainFolderDistribPath = Path.Combine(MainFolderPath, @"distrib\");
            MainFolderLogPath = Path.Combine(MainFolderPath, @"log\");

            // Keys are either source file names, as looked up by AgentTools.InitialFilesDownload,
            // or fixed names such as rebootRequired; values are the local paths, some renamed to
            // .private.xml. The notifs keys contain a backslash, so combining them with the source
            // folder reaches its notifs subfolder.
            Renames = new Dictionary<string, string>()
            {
                {"rebootRequired",       MainFolderDataPath + @"RebootRequired" },
                {"report.xml",           MainFolderDataPath + @"report.private.xml" },
                {"commands.tmp.xml",     MainFolderDataPath + @"commands.tmp.xml" },
                {"commands.xml",         MainFolderDataPath + @"commands.private.xml" },
                {"parameters.xml",       MainFolderDataPath + @"parameters.private.xml" },
                {"notifs\\rbt_notif.exe",MainFolderNotifsPath + @"rbt_notif.exe" },
                {"notifs\\rks_notif.exe",MainFolderNotifsPath + @"rks_notif.exe" },
                {"sd.bat",               Path.Combine(MainFolderPath, @"sd.bat") }
            };
        }


        public static string SharedCfgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                               @"InfoTeCS\Vipnet {0}");

        public static string BootstrapperLogsFormat = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                                        @"InfoTeCS\InstallerData\Vipnet {0}\Logs\Bootstrapper\");

        public static string BootstrapperLogsMaskFormat = @"Vipnet {0}\Logs\Bootstrapper";

        public static string RocKeySetupLogsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                                    @"InfoTeCS\InstallerData\ViPNet Rollout Client\logs");

        public static string RocKeySetupLogsMaskFormat = @"ViPNet Rollout Client\logs";

        public static Dictionary<string, string> Renames = new Dictionary<string, string>();
    }
}

/*
 * Carries out the agent's command steps: installing or uninstalling a product, a .NET Framework
 * prerequisite, a Kb packet and a RocKeySetup run, plus keeping the service state and detecting a
 * cancel request. Each Process method reads its settings from ParametersRoot and downloads what it
 * needs through Tools.DownloadFile. It runs the installer through Tools and records the step under
 * a /Root path of the Report via ReportStepResult, which also publishes the report when it is
 * given data. Codes 0 and ErrorCodes.needReboot count as non-failures; other installer codes go
 * through ProcessRunInstallErrorCodes, which can turn them into a Kb packet install or a reboot
 * request. State lives both in the static State.CurrentState and in the Temp section of the
 * parameters XML, which GetOrSetStartState reads back on the next start. WindowsPaths.Init must
 * have run first, since the folder paths and the Renames table come from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Principal;
using System.Management;


namespace vpndagent
{
    public static class AgentTools
    {
        /// <summary>
        /// Downloads every entry of initialfiles whose value is false and flips it to true on
        /// success, so a later call retries only the failures. A failed download sets the result to
        /// false, but the loop still goes on with the rest. An empty dictionary returns true. A key
        /// missing from WindowsPaths.Renames makes the dictionary lookup throw.
        /// </summary>
        public static bool InitialFilesDownload(string path, Dictionary<string, bool> initialfiles)
        {
            // Create folder if it does not exist (первый запуск)
            if (!Directory.Exists(WindowsPaths.MainFolderDataPath))
                Directory.CreateDirectory(WindowsPaths.MainFolderDataPath);

            if (!Directory.Exists(WindowsPaths.MainFolderNotifsPath))
                Directory.CreateDirectory(WindowsPaths.MainFolderNotifsPath);


            bool result = true;
            LogWrapper.WriteLine("Ready to download initial files");

            // The loop runs over a copy because the body writes back into initialfiles, and
            // changing the dictionary being enumerated can invalidate its enumerator.
            foreach (var entry in initialfiles.ToDictionary(entry => entry.Key, entry => entry.Value))
            {
                LogWrapper.WriteLine("file - " + entry.Key + " Value - " + entry.Value);
                if (!entry.Value)
                {
                    // For a path of "\\srv\share" and the key "notifs\\rks_notif.exe", the source
                    // is \\srv\share\notifs\rks_notif.exe and the target is the rks_notif.exe path
                    // that Renames gives for that key.
                    string fileName = Path.Combine(path, entry.Key);
                    LogWrapper.WriteLine("Path to file - " + fileName);
                    var outFilePath = WindowsPaths.Renames[entry.Key];
                    LogWrapper.WriteLine("Path to local file - " + outFilePath);

                    if (Tools.DownloadFile(fileName, outFilePath, true))
                        initialfiles[entry.Key] = true;
                    else
                        result = false;
                }
            }

            if (result) LogWrapper.WriteLine("All initial files downloaded");

            return result;
        }

        /// <summary>
        /// The id is matched case-insensitively against the RegeditPaths.UpgradeCodes keys and
        /// replaced by the key's own spelling, so "Client" becomes "client". An unknown id fails at
        /// once. A product that is not installed counts as success with nothing to do and returns
        /// 0.
        /// </summary>
        public static int ProcessUninstallProduct(ParametersRoot data, ref Report report, ref bool commandNotCompleted)
        {
            LogWrapper.WriteLine("Processing UninstallProduct section");

            int retCode = 0;
            string productId = "";

            foreach (var product in RegeditPaths.UpgradeCodes)
            {
                if (data.UninstallProduct.Productid.Equals(product.Key, StringComparison.InvariantCultureIgnoreCase))
                {
                    productId = product.Key;
                    break;
                }
            }

            if (string.IsNullOrEmpty(productId))
            {
                ReportStepResult(ref report, "/Root/UninstallProduct", data, "Fail", StepResults.ReturnFail.ToString(), "0");
                return StepResults.ReturnFail;
            }

            // Ищем установленный продукт по UpgradeCode
            string productCode = "";
            // Tools.IsProductInstalled fills productCode through the ref argument. An installed
            // product with an empty code cannot be uninstalled, so it is reported as a failure.
            if (!Tools.IsProductInstalled(productId, ref productCode))
            {
                ReportStepResult(ref report, "/Root/UninstallProduct", data, "Success", StepResults.ReturnSuccessNoNeedToDo.ToString(), "0");
                return retCode;
            }
            else
            {
                if (string.IsNullOrEmpty(productCode))
                {
                    ReportStepResult(ref report, "/Root/UninstallProduct", data, "Fail", StepResults.ReturnFail.ToString(), "0");
                    return StepResults.ReturnFail;
                }

                // Only "Yes" in any letter case keeps user data; every other value, including an
                // empty one, does not.
                bool keepUserData = string.Compare(data.UninstallProduct.KeepUserData, "Yes", true, System.Globalization.CultureInfo.InvariantCulture) == 0;
                retCode = Tools.UninstallVipnet(productCode, keepUserData);

                // Both 0 and needReboot skip this branch, so a needReboot code reaches the Success
                // report below with the code stored as ErrorCode.
                if ((retCode != 0) && ((int)ErrorCodes.needReboot != retCode))
                {
                    LogWrapper.WriteLine("Error while uninstalling product");

                    // When the mapped code is 0 or needReboot, no result is written for this step,
                    // and commandNotCompleted tells the caller the command has not finished.
                    int retCode2 = ProcessRunInstallErrorCodes(data, ref report, retCode);

                    if ((retCode2 != 0) && ((int)ErrorCodes.needReboot != retCode2))
                        ReportStepResult(ref report, "/Root/UninstallProduct", data, "Fail", "0", retCode2.ToString());
                    else
                        commandNotCompleted = true;

                    return retCode2;
                }

                ReportStepResult(ref report, "/Root/UninstallProduct", data, "Success", "0", retCode.ToString());
            }
            return retCode;
        }

        /// <summary>
        /// A zero from the first Tools.IsKeysInitialized call skips straight to the NoNeedToDo
        /// reports at the end. A missing product folder returns -1 without writing any result. With
        /// Run.Type "auto" the tool is started from the product folder and the keys are checked
        /// again. Any other type only sets launchNotif from NotifyUserIfManual and returns 0, which
        /// leaves Run/Result at InProgress.
        /// </summary>
        public static int ProcessRunRocKeySetup(ParametersRoot data, ref Report report, ref bool launchNotif)
        {
            LogWrapper.WriteLine("Processing RunRocKeySetup section");

            int retCode = Tools.IsKeysInitialized(data);
            if (retCode != 0)
            {
                string productPath = Tools.GetProductPath(data.RunRocKeySetup.ProductId);
                if (string.IsNullOrEmpty(productPath))
                {
                    LogWrapper.WriteLine("Error: installed product not found");
                    return -1;
                }

                // Загружаем файл конфига
                if (string.Compare(data.RunRocKeySetup.LoadConfig, "yes", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    report.ModifyXml("/Root/CurrentStep", "LoadConfig");
                    // Only the file name of the source is kept, so a ConfigFile of
                    // "\\srv\cfg\a.cfg" is saved as a.cfg inside the product folder.
                    var outFilePath = Path.Combine(productPath, Path.GetFileName(data.RunRocKeySetup.ConfigFile));
                    if (!Tools.DownloadFile(data.RunRocKeySetup.ConfigFile, outFilePath, true))
                    {
                        LogWrapper.WriteLine("Error dowloading file - " + data.RunRocKeySetup.ConfigFile);
                        ReportStepResult(ref report, "/Root/RunRocKeySetup/LoadConfig", data, "Fail", StepResults.ReturnFail.ToString(), "0");
                        return StepResults.ReturnFail;
                    }
                }

                // LoadConfig is also reported as a success when LoadConfig is not "yes" and
                // nothing was downloaded.
                ReportStepResult(ref report, "/Root/RunRocKeySetup/LoadConfig", data, "Success", StepResults.ReturnSuccessNoInfo.ToString(), "0");
                report.ModifyXml("/Root/RunRocKeySetup/Run/Result", "InProgress");
                report.ModifyXml("/Root/CurrentStep", "Run");

                // auto или manual?
                if (string.Compare(data.RunRocKeySetup.Run.Type, "auto", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    LogWrapper.WriteLine("Auto run type selected");

                    retCode = Tools.RunRocKeySetup(Path.Combine(productPath, WindowsPaths.RocKeySetupName));
                    if (retCode == 0)
                    {
                        // Success needs both the tool's exit code and the second key check to be
                        // 0. Otherwise the nonzero code from whichever one failed is returned
                        // along with a Fail report.
                        retCode = Tools.IsKeysInitialized(data);
                        if (retCode == 0)
                        {
                            ReportStepResult(ref report, "/Root/RunRocKeySetup/Run", data, "Success", StepResults.ReturnSuccessNoInfo.ToString(), "0");
                            return retCode;
                        }
                    }

                    ReportStepResult(ref report, "/Root/RunRocKeySetup/Run", data, "Fail", StepResults.ReturnFail.ToString(), "0");
                    return retCode;
                }
                else
                {
                    LogWrapper.WriteLine("Manual run type selected");

                    launchNotif = string.Compare(data.RunRocKeySetup.Run.NotifyUserIfManual, "yes", true, System.Globalization.CultureInfo.InvariantCulture) == 0;
                    return 0;
                }
            }

            // The first call passes null data, so only the second call publishes, giving one
            // publish for both results.
            ReportStepResult(ref report, "/Root/RunRocKeySetup/LoadConfig", null, "Success", StepResults.ReturnSuccessNoNeedToDo.ToString());
            ReportStepResult(ref report, "/Root/RunRocKeySetup/Run", data, "Success", StepResults.ReturnSuccessNoNeedToDo.ToString());
            return retCode;
        }

        /// <summary>
        /// The installer source is chosen by OS bitness, and Productid is normalised the same way
        /// as in ProcessUninstallProduct. An installed copy of the same version ends the step as
        /// NoNeedToDo. The .NET Framework step runs first; if it fails, its code is returned
        /// directly and the InstallProduct result is not written here, since ProcessNetFramework
        /// already recorded its own step.
        /// </summary>
        public static int ProcessInstallProduct(ParametersRoot data, ref Report report, ref bool commandNotCompleted)
        {
            LogWrapper.WriteLine("Processing InstallProduct section");

            int retCode = 0;
            string source = Tools.Is64BitOperatingSystem ? data.InstallProduct.ProductSourcex64 : data.InstallProduct.ProductSourcex86;
            string productId = "";
            foreach (var product in RegeditPaths.UpgradeCodes)
            {
                if (data.InstallProduct.Productid.Equals(product.Key, StringComparison.InvariantCultureIgnoreCase))
                {
                    productId = product.Key;
                    break;
                }
            }

            if (string.IsNullOrEmpty(productId))
            {
                ReportStepResult(ref report, "/Root/InstallProduct", data, "Fail", StepResults.ReturnFail.ToString(), "0");
                return StepResults.ReturnFail;
            }

            // Если такой же продукт установлен, то ловить нечего
            if (Tools.IsSameVersionOfProductInstalled(productId, data.InstallProduct.Productversion))
            {
                ReportStepResult(ref report, "/Root/InstallProduct", data, "Success", StepResults.ReturnSuccessNoNeedToDo.ToString(), "0");
                return retCode;
            }

            LogWrapper.WriteLine("Preparing install: Product - " + productId + "; Version - " + data.InstallProduct.Productversion);
            
            report.ModifyXml("/Root/InstallProduct/NetFramework/Result", "InProgress");

            retCode = ProcessNetFramework(data, ref report);
            if ((retCode != 0) && ((int)ErrorCodes.needReboot != retCode))
            {
                LogWrapper.WriteLine("Error while installing .Net Framework");
                return retCode;
            }


            retCode = RunInstall(source);
            // needReboot from the installer falls through to the Success report. Other failures go
            // through ProcessRunInstallErrorCodes, the same way as in the uninstall path.
            if ((retCode != 0) && ((int)ErrorCodes.needReboot != retCode))
            {
                LogWrapper.WriteLine("Error while installing product");

                int retCode2 = ProcessRunInstallErrorCodes(data, ref report, retCode);

                if ((retCode2 != 0) && ((int)ErrorCodes.needReboot != retCode2))
                    ReportStepResult(ref report, "/Root/InstallProduct", data, "Fail", "0", retCode2.ToString());
                else
                    commandNotCompleted = true;

                return retCode2;
            }


            ReportStepResult(ref report, "/Root/InstallProduct", data, "Success", "0", retCode.ToString());
            return retCode;
        }

        /// <summary>
        /// If the registry check finds the requested version, the step is NoNeedToDo. If the
        /// version is missing and InstallIfRequired is not "yes", the step fails with
        /// ReturnFailNoRights. Otherwise the installer for the OS bitness is downloaded into the
        /// distrib folder and run. A needReboot result is recorded in the report, but the method
        /// returns 0, so callers never get needReboot from here. CurrentStep is cleared only on the
        /// two success paths.
        /// </summary>
        public static int ProcessNetFramework(ParametersRoot data, ref Report report)
        {
            LogWrapper.WriteLine("Processing NetFramework section");
            report.ModifyXml("/Root/CurrentStep", "NetFramework");

            if (Tools.GetDotNetFromRegistry(data.InstallProduct.Netframework.Version))
            {
                report.ModifyXml("/Root/CurrentStep", string.Empty);
                ReportStepResult(ref report, "/Root/InstallProduct/NetFramework", data, "Success", StepResults.ReturnSuccessNoNeedToDo.ToString(), "0");
                return 0;
            }

            if (string.Compare(data.InstallProduct.Netframework.InstallIfRequired, "yes", true, System.Globalization.CultureInfo.InvariantCulture) != 0)
            {
                LogWrapper.WriteLine("InstallIfRequired != yes. Installation aborted");
                ReportStepResult(ref report, "/Root/InstallProduct/NetFramework", data, "Fail", StepResults.ReturnFailNoRights.ToString(), "0");
                return StepResults.ReturnFailNoRights;
            }

            string where = Tools.Is64BitOperatingSystem ? data.InstallProduct.Netframework.Sourcex64 : data.InstallProduct.Netframework.Sourcex86;

            if (!Directory.Exists(WindowsPaths.MainFolderDistribPath))
                Directory.CreateDirectory(WindowsPaths.MainFolderDistribPath);

            string outFilePath = Path.Combine(WindowsPaths.MainFolderDistribPath, Path.GetFileName(where));

            if (!Tools.DownloadFile(where, outFilePath, false))
            {
                LogWrapper.WriteLine("Error dowloading file - " + where);
                ReportStepResult(ref report, "/Root/InstallProduct/NetFramework", data, "Fail", StepResults.ReturnFail.ToString(), "0");
                return StepResults.ReturnFail;
            }

            int retCode2 = Tools.InstallDotNet(outFilePath);
            if ((retCode2 != 0) && ((int)ErrorCodes.needReboot != retCode2))
            {
                ReportStepResult(ref report, "/Root/InstallProduct/NetFramework", data, "Fail", "0", retCode2.ToString());
                return retCode2;
            }

            ReportStepResult(ref report, "/Root/InstallProduct/NetFramework", data, "Success", "0", retCode2.ToString());
            report.ModifyXml("/Root/CurrentStep", string.Empty);
            return 0;
        }

        /// <summary>
        /// Downloads the product installer into the distrib folder under its own file name. Returns
        /// the code of the install call, or -1 when the download fails.
        /// </summary>
        private static int RunInstall(string source)
        {
            if (!Directory.Exists(WindowsPaths.MainFolderDistribPath))
                Directory.CreateDirectory(WindowsPaths.MainFolderDistribPath);

            string outFilePath = Path.Combine(WindowsPaths.MainFolderDistribPath, Path.GetFileName(source));

            if (Tools.DownloadFile(source, outFilePath, false))
            {
                LogWrapper.WriteLine("Start installation of product");
                return Tools.InstallVipnet(outFilePath);
            }

            LogWrapper.WriteLine("Error dowloading file - " + source);
            return -1;
        }

        /// <summary>
        /// CUSTOM_ERROR_SHA256 starts the Kb packet install and returns its code. The three
        /// reboot-type codes become ErrorCodes.needReboot. Any other code yields 0.
        /// </summary>
        public static int ProcessRunInstallErrorCodes(ParametersRoot data, ref Report report, int errorCode)
        {
            LogWrapper.WriteLine("Processing installation error code");

            int retCode = 0;

            //Если возникла потребность накатить патчи
            if (MsiReturnCodes.CUSTOM_ERROR_SHA256 == errorCode)
            {
                report.ModifyXml("/Root/InstallProduct/KbPacket/Result", "InProgress");
                retCode = ProcessKbPacket(data, ref report);
            }
            //Следующие ошибки - запрос на рестарт
            else if ((MsiReturnCodes.CUSTOM_ERROR_NEED_REBOOT_AFTER_PREVIOUS_INSTALL == errorCode) ||
                (MsiReturnCodes.ERROR_INSTALL_ALREADY_RUNNING == errorCode) ||
                (MsiReturnCodes.CUSTOM_ERROR_REDIST_INSTALL_FAIL == errorCode))
                retCode = (int)ErrorCodes.needReboot;

            return retCode;
        }

        /// <summary>
        /// Installs only when InstallIfRequired is "yes" in any case; otherwise the step fails with
        /// ReturnFailNoRights. The package for the OS bitness is downloaded into the distrib folder
        /// and its install code is returned, with 0 or needReboot reported as Success. A failed
        /// download returns -1 while the report records StepResults.ReturnFail.
        /// </summary>
        public static int ProcessKbPacket(ParametersRoot data, ref Report report)
        {
            LogWrapper.WriteLine("Processing KbPacket section");

            report.ModifyXml("/Root/CurrentStep", "KbPacket");

            if (string.Compare(data.InstallProduct.Kbpacket.InstallIfRequired, "yes", true, System.Globalization.CultureInfo.InvariantCulture) != 0)
            {
                LogWrapper.WriteLine("InstallIfRequired != yes. Installation aborted");
                ReportStepResult(ref report, "/Root/InstallProduct/KbPacket", data, "Fail", StepResults.ReturnFailNoRights.ToString(), "0");
                return StepResults.ReturnFailNoRights;
            }

            string where = Tools.Is64BitOperatingSystem ? data.InstallProduct.Kbpacket.Sourcex64 : data.InstallProduct.Kbpacket.Sourcex86;
            string outFilePath = Path.Combine(WindowsPaths.MainFolderDistribPath, Path.GetFileName(where));

            if (Tools.DownloadFile(where, outFilePath, false))
            {
                int retCode2 = Tools.InstallKbPackage(outFilePath);
                if ((retCode2 != 0) && ((int)ErrorCodes.needReboot != retCode2))
                    ReportStepResult(ref report, "/Root/InstallProduct/KbPacket", data, "Fail", "0", retCode2.ToString());
                else
                    ReportStepResult(ref report, "/Root/InstallProduct/KbPacket", data, "Success", "0", retCode2.ToString());
                return retCode2;
            }

            LogWrapper.WriteLine("Error dowloading file - " + where);

            ReportStepResult(ref report, "/Root/InstallProduct/KbPacket", data, "Fail", StepResults.ReturnFail.ToString(), "0");
            return -1;
        }

        /// <summary>
        /// The state is copied to the report's /Root/State and to the parameters' /Root/Temp/State,
        /// which is what GetOrSetStartState reads on the next start. WaitFor is written on every
        /// call, so the default empty string clears an earlier "Reboot", "Keys" or "Login".
        /// </summary>
        public static void ChangeState(Parameters parameters, ref Report report, string newStatus, string waitfor = "")
        {
            LogWrapper.WriteLine("New service status - " + newStatus);
            State.CurrentState = newStatus;
            report.ModifyXml("/Root/State", State.CurrentState);

            // Сохраняем в temp.parameters
            parameters.ModifyXml("/Root/Temp/State", State.CurrentState);

            //Создаем файл для рестарта если нужна перезагрузка
            if ((newStatus == State.Wait) && (waitfor == "Reboot"))
            {
                report.ModifyXml("/Root/InstallProduct/Reboot/Result", "InProgress");
                report.ModifyXml("/Root/CurrentStep", "Reboot");

                LogWrapper.WriteLine("Creating rebootRequired file - " + WindowsPaths.Renames["rebootRequired"]);
                // Creates an empty marker file. MoveFileEx with a null target and DelayUntilReboot
                // has Windows delete it at the next restart, so a marker still present at start-up
                // means no reboot has happened yet.
                File.Create(WindowsPaths.Renames["rebootRequired"]).Dispose();

                // Файл удалится при запуске, во время перезагрузки
                NativeMethods.MoveFileEx(WindowsPaths.Renames["rebootRequired"], null, MoveFileFlags.DelayUntilReboot);
            }
            parameters.ModifyXml("/Root/Temp/WaitFor", waitfor);
        }

        /// <summary>
        /// No saved state means Free. A saved Wait for "Reboot" stays Wait while the marker file
        /// exists, and becomes Busy with Reboot/Result set to Success once the marker is gone. A
        /// Wait for "Keys" or "Login" becomes Busy. A Wait with any other WaitFor leaves
        /// CurrentState as it is in memory. Any other saved state is taken over as it is and not
        /// written back.
        /// </summary>
        public static void GetOrSetStartState(Parameters parameters, ref Report report)
        {
            LogWrapper.WriteLine("Checking start state of service");

            string newState = parameters.GetElement("/Root/Temp/State");

            // Файл с состоянием не найден
            if (string.IsNullOrEmpty(newState))
            {
                ChangeState(parameters, ref report, State.Free);
            }
            //Если сервис ожидал рестарта или связи с СЦ
            else if (State.Wait == newState)
            {
                //Ждем после рестарта
                if (string.Compare(parameters.GetElement("/Root/Temp/WaitFor"), "Reboot", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    if (File.Exists(WindowsPaths.Renames["rebootRequired"]))
                    {
                        State.CurrentState = State.Wait;
                    }
                    else
                    {
                        report.ModifyXml("/Root/InstallProduct/Reboot/Result", "Success");
                        ChangeState(parameters, ref report, State.Busy);
                    }
                }
                //Ждем инициализации ключей
                else if ((string.Compare(parameters.GetElement("/Root/Temp/WaitFor"), "Keys", true, System.Globalization.CultureInfo.InvariantCulture) == 0) ||
                         (string.Compare(parameters.GetElement("/Root/Temp/WaitFor"), "Login", true, System.Globalization.CultureInfo.InvariantCulture) == 0))
                {
                    //Уже не ждем - продолжаем обработку
                    ChangeState(parameters, ref report, State.Busy);
                }

            }
            // В остальных случаях - берем старый статус
            else
            {
                State.CurrentState = newState;
            }
            LogWrapper.WriteLine("Service start state - " + State.CurrentState);
        }

        /// <summary>
        /// Writes the four child values under the given path; ErrorMsg is overwritten with an empty
        /// string unless a message is passed. The report is published through
        /// Tools.FinalPublishReport only when data is not null, so callers can write several steps
        /// and publish once.
        /// </summary>
        public static void ReportStepResult(ref Report report, string pathInXmlWithoutSlash, ParametersRoot data, string result, string resultCode = "0", string errorCode="0", string errorMsg = "")
        {
            report.ModifyXml(pathInXmlWithoutSlash + "/Result", result);
            report.ModifyXml(pathInXmlWithoutSlash + "/ResultCode", resultCode);
            report.ModifyXml(pathInXmlWithoutSlash + "/ErrorCode", errorCode);
            report.ModifyXml(pathInXmlWithoutSlash + "/ErrorMsg", errorMsg);

            if(null != data)
                Tools.FinalPublishReport(data);
        }

        /// <summary>
        /// Each pass drops the first Command element from the XML (saving the file) and the first
        /// list entry, so n commands mean n file saves. The loop ends because the list shrinks by
        /// one on each pass.
        /// </summary>
        public static void RemoveAllCommands(Commands commands)
        {
            while (commands.Data.Commands.Count > 0)
            {
                commands.RemoveCommandFromXml();
                commands.Data.Commands.RemoveAt(0);
            }
        }

        /// <summary>
        /// Returns true while commands.cancel exists in the folder of the parameters' CommandFile.
        /// Only the first detection, while the state is not yet Cancel, clears all commands,
        /// switches to Cancel and publishes the report; later checks just log. A CommandFile with
        /// no folder part, such as "commands.xml", gives an empty directory, and the method returns
        /// false.
        /// </summary>
        public static bool CheckForCancelAndStopCommands(Parameters parameters, Commands commands, ref Report report)
        {
            LogWrapper.WriteLine("Check for commands.cancel.");

            string dir = Path.GetDirectoryName(parameters.Data.CommandFile);
            if (!string.IsNullOrEmpty(dir))
            {
                string cancelFilePath = Path.Combine(dir, "commands.cancel");
                
                if (File.Exists(cancelFilePath))
                {
                    if (State.Cancel == State.CurrentState)
                    {
                        LogWrapper.WriteLine("commands.cancel still exists.");
                    }
                    else
                    {
                        LogWrapper.WriteLine("commands.cancel detected. Removing all commands.");
                        RemoveAllCommands(commands);

                        ChangeState(parameters, ref report, State.Cancel);
                        Tools.FinalPublishReport(parameters.Data, true);
                    }
                    return true;
                }
               
            }
            return false;
        }

        /// <summary>
        /// With the default MaxTimeOut of 1440, the values 1 and 1439 pass while 0, 1440 and
        /// negatives fail. The int and uint operands are compared as long, so a negative timeout
        /// does not turn into a large unsigned value.
        /// </summary>
        public static bool IsTimeOutValid(int timeout)
        {
            return (timeout > 0) && (timeout < Defines.MaxTimeOut);
        }
    }
}

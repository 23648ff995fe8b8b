/*
 * Runs the agent service. On start it obtains parameters.xml using the first argument, retrying on
 * a timer, then downloads or reuses commands.xml and works through its commands in order once the
 * configured start time is reached. A result of success or reboot-required removes a command from
 * both the XML file and the in-memory list, while other results follow the command's OnError
 * action. Waits for a reboot, keys or a user login set State to Wait and hand control to timers or
 * the session-change event, which later call StartCommands again. State, _parameters, _report and
 * _commands are shared by these timer callbacks and background threads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Timers;

namespace vpndagent
{
    public class vpndagent : ServiceBase
    {
        /// <summary>
        /// Each timer is created on demand and drives one kind of retry or wait; most tick handlers
        /// stop their timer first and restart it only if the work has to be retried.
        /// </summary>
        private System.Timers.Timer _restartTimer;
        private System.Timers.Timer _rksTimer;
        private System.Timers.Timer _initialDownloadTimer;
        private System.Timers.Timer _commandsUpdateTimer;
        private System.Timers.Timer _waitKeysTimer;
        private System.Timers.Timer _startTimer; //Таймер для команд. ждем времени указанного в parameters.xml. запускает задание
        /// <summary>
        /// Set only when StartMain receives arguments, and reused by the parameters.xml download
        /// retry.
        /// </summary>
        private string[] _args;
        // Образец активов регистратора инфы
        private Report _report;
        // Образец активов параметров
        private Parameters _parameters;
        // Образец активов команд
        private Commands _commands;
        /// <summary>
        /// Set when uninstall finds no logged-on session; the next session change clears it and
        /// resumes the command loop after a delay.
        /// </summary>
        private bool _waitForLogin;
        /// <summary>
        /// Files handed to AgentTools.InitialFilesDownload; parameters.xml is the only entry.
        /// </summary>
        private readonly Dictionary<string, bool> _initialFiles = new Dictionary<string, bool>()
        { {"parameters.xml", false} };

        /// <summary>
        /// First service argument from the constructor, used as the parameters source when the
        /// service starts with no arguments and no local parameters.xml.
        /// </summary>
        private string _savedPath;
        private IContainer components;
        private EventLog eventLog1;

        /// <summary>
        /// These are the command-line arguments from Main, not the start arguments passed to
        /// OnStart; CanHandleSessionChangeEvent must be true for OnSessionChange to be called.
        /// </summary>
        public vpndagent(string[] args)
        {
            if (args != null && (args.Length > 0))
            {
                _savedPath = args[0];
                LogWrapper.WriteLine($"Saved service argument - {_savedPath}");
            }

            InitializeComponent();
            CanHandleSessionChangeEvent = true;
        }

        // Этот метод запускается после запуска службы для всех необходимых ресурсов и данных;
        protected override void OnStart(string[] args)
        {
            AddEventLog("Service started");
            LogWrapper.WriteLine("Service started.");
            // The work runs on a background thread so OnStart can return promptly to the service
            // control manager while downloads are in progress.
            new Thread(() =>
            {
                Thread.CurrentThread.IsBackground = true;
                // When there are two or more arguments and the first equals the service name, it
                // is dropped, so ["vpndagent", "x"] becomes ["x"]; a single argument is kept even
                // if it is the service name.
                if (args.Length > 1)
                {
                    if (args[0].Equals(ServiceName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        var newList = args.ToList();
                        newList.RemoveAt(0);
                        args = newList.ToArray();
                    }
                }

                StartMain(args);
            }).Start();
        }
        /// <summary>
        /// Chooses where parameters.xml comes from: the start arguments first, then an existing
        /// local copy, then the saved constructor argument; with none of these the service stops.
        /// </summary>
        private void StartMain(string[] args)
        {
            foreach (var arg in args)
            {
                LogWrapper.WriteLine("Argument - " + arg);
            }

            LogWrapper.WriteLine("Service file path - " + Assembly.GetEntryAssembly().Location);

            if (!Directory.Exists(WindowsPaths.MainFolderDataPath))
            {
                Directory.CreateDirectory(WindowsPaths.MainFolderDataPath);
            }

            // Renames is indexed by a logical file name and gives the path used on disk.
            var doesParametersFileExist = File.Exists(WindowsPaths.Renames["parameters.xml"]);

            // With no arguments, a local parameters.xml is used as is; without one, the saved path
            // becomes the argument, and with no saved path either the service stops.
            if (args == null || args.Length == 0)
            {
                if (!doesParametersFileExist)
                {
                    if (string.IsNullOrEmpty(_savedPath))
                    {
                        Stop();
                        LogWrapper.WriteLine("No path to parameters.xml. Finish work.");
                        return;
                    }

                    args = new []{_savedPath};
                }
            }

            // The report is created before the parameters, because Parameters receives a reference
            // to it.
            _report = new Report(WindowsPaths.Renames["report.xml"]);

            // With any source argument, parameters.xml is downloaded again even if a local copy
            // exists; if the download fails, a retry timer takes over and this method returns.
            if (args.Length != 0)
            {
                _args = args;
                var result = AgentTools.InitialFilesDownload(_args[0], _initialFiles);
                if (result == false)
                {
                    CreateInitialTimer();
                    return;
                }
                _parameters = new Parameters(WindowsPaths.Renames["parameters.xml"], ref _report);
                InitialCheckCommandsFile();
            }
            else
            {
                _parameters = new Parameters(WindowsPaths.Renames["parameters.xml"], ref _report);
                InitialCheckCommandsFile();
            }
        }
        /// <summary>
        /// Any session change event ends a wait for login, not only a logon; the flag is cleared so
        /// a later event does not start a second resume thread.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            LogWrapper.WriteLine("Session changed event");

            if (_waitForLogin)
            {
                new Thread(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    ContinueAfterLogin();
                }).Start();

                _waitForLogin = false;
            }
        }

        /// <summary>
        /// Sleeps for Defines.UninstallTime, then sets Busy and reruns the loop, which starts again
        /// at the uninstall command that caused the wait because that command was never removed.
        /// </summary>
        private void ContinueAfterLogin()
        {
            Thread.Sleep(Defines.UninstallTime);
            LogWrapper.WriteLine("Continue execution after login timeout");
            AgentTools.ChangeState(_parameters, ref _report, "Busy");
            StartCommands();
        }

        protected override void OnStop()
        {
            AddEventLog("Service stopped");
            LogWrapper.WriteLine("Service stopped");
        }

        /// <summary>
        /// Creates the event source on first use, which needs administrative rights; any failure is
        /// only written to the file log.
        /// </summary>
        public void AddEventLog(string log)
        {
            try
            {
                if (!EventLog.SourceExists("vpndagent"))
                {
                    EventLog.CreateEventSource("vpndagent", "vpndagent");
                }
                eventLog1.Source = "vpndagent";
                eventLog1.WriteEntry(log);
            }
            catch
            {
                LogWrapper.WriteLine("Exception during writing in event log");
            }
        }
        private void CreateInitialTimer()
        {
            LogWrapper.WriteLine("Creating timer for download initial file");
            _initialDownloadTimer = new System.Timers.Timer();
            _initialDownloadTimer.Elapsed += InitialEvent;
            // The interval is given in seconds and converted to milliseconds, e.g. a value of 60
            // gives 60000 ms.
            _initialDownloadTimer.Interval = Defines.ParametersFileDownloadTimeout * 1000;
            _initialDownloadTimer.Enabled = true;
        }
        // Метод вызывается каждый раз, когда таймер тикает;
        private void InitialEvent(object source, ElapsedEventArgs e)
        {
            LogWrapper.WriteLine("ELAPSED InitialTimer");
            // The timer is stopped while a download runs so ticks cannot overlap, and restarted
            // only on failure; after a successful download it stays stopped and the normal
            // commands flow begins.
            _initialDownloadTimer?.Stop();

            var result = AgentTools.InitialFilesDownload(_args[0], _initialFiles);
            if (result == false)
            {
                _initialDownloadTimer?.Start();
                return;
            }
            
            _parameters = new Parameters(WindowsPaths.Renames["parameters.xml"], ref _report);
            InitialCheckCommandsFile();
        }

        /// <summary>
        /// Used when the configured start time is still ahead; State stays Wait for Time until the
        /// tick handler stops the timer and starts the commands.
        /// </summary>
        private void CreateStartTimer(TimeSpan timeSpan)
        {
            LogWrapper.WriteLine("Creating start timer(time for install is not came)");
            AgentTools.ChangeState(_parameters, ref _report, "Wait", WaitFor.Time);
            _startTimer = new System.Timers.Timer();
            _startTimer.Elapsed += StartCommandsEvent;
            _startTimer.Interval = timeSpan.TotalMilliseconds;
            _startTimer.Enabled = true;
            _startTimer.Start();
        }

        private void CreateCommandsCheckTimer()
        {
            LogWrapper.WriteLine("Creating timer for checking commands.xml. Timeout - " + _parameters.Data.CheckForNewCommandsMinutes + " minutes.");
            _commandsUpdateTimer = new System.Timers.Timer();
            _commandsUpdateTimer.Elapsed += InitialCheckCommandsFileByTimer;
            // CheckForNewCommandsMinutes is stored as a string, e.g. "15" gives 900000 ms; a
            // non-numeric value throws here.
            _commandsUpdateTimer.Interval = int.Parse(_parameters.Data.CheckForNewCommandsMinutes) * 60000;
            _commandsUpdateTimer.Enabled = true;
            _commandsUpdateTimer.Start();
        }

        // Метод вызывается каждый раз, когда таймер тикает;
        private void InitialCheckCommandsFileByTimer(object source, ElapsedEventArgs e)
        {
            // The timer is stopped during the check; each branch below either restarts it or calls
            // InitialCheckCommandsFile, which restarts it or creates a new one.
            _commandsUpdateTimer.Stop();

            // Only Free and Cancel allow a new check; other states mean a command run or a wait is
            // under way.
            if ("Free" == State.CurrentState || "Cancel" == State.CurrentState)
            {
                LogWrapper.WriteLine("Time to check commands.xml");
                // Without a commands file yet there is no last command to count from.
                if (_commands != null) CheckForTimeToLive();
                InitialCheckCommandsFile();
            }
            else
            {
                if ("Wait" == State.CurrentState)
                {
                    // While waiting, a cancel or stop request is still checked; when one is
                    // handled, the rest of this tick is skipped.
                    if (AgentTools.CheckForCancelAndStopCommands(_parameters, _commands, ref _report) == true)
                    {
                        _commandsUpdateTimer.Start();
                        return;
                    }
                }
                LogWrapper.WriteLine("Time to check commands.xml. But service is not ready. Ignoring.");
                _commandsUpdateTimer.Start();
            }
        }

        /// <summary>
        /// Counts whole days since the timestamp stored in commands.xml, which StartFirstCommand
        /// refreshes each time a command starts. E.g. 7 days and 3 hours ago with TimeToLiveDays
        /// "7" gives Days 7, which triggers self-destruction.
        /// </summary>
        private void CheckForTimeToLive()
        {
            var dtFromFile = DateTime.Parse(_commands.Data.Timestamp);
            var timeSpan = DateTime.UtcNow - dtFromFile;
            LogWrapper.WriteLine("Time from last command - " + timeSpan);
            if (timeSpan.Days >= int.Parse(_parameters.Data.TimeToLiveDays))
            {
                LogWrapper.WriteLine($"It is more than {_parameters.Data.TimeToLiveDays} - . Self Destruction.");
                FirstCommandSelfDestruction();
            }
        }
        // Проверяем файл commands.xml:
        //      - файла нет - скачать с сервера
        //      - файл есть - проверить командный файл на сервере по наличию новых комманд
        //                  - комманды есть - не качаем, приступаем к выполнению комманд
        //                  - комманд нет - качаем файл commands.xml
        private void InitialCheckCommandsFile()
        {
            // isOk decides whether commands run now; isAnythingChanged records that commands.xml
            // was newly obtained, so the report must be reinitialised.
            var fileUrl = _parameters.Data.CommandFile;
            var isOk = true;
            var isAnythingChanged = false;
            // The check returns false for the Error state, a handled cancel or stop, or Wait; the
            // method then returns before creating a new check timer.
            var checkPermissionResult = InitialCheckCommandsFilePermissions();
            if (checkPermissionResult == false)
            {
                return;
            }

            if (File.Exists(WindowsPaths.Renames["commands.xml"]))
            {
                LogWrapper.WriteLine(@"Commands.private.xml exists.");
                var lastCommands = new Commands(WindowsPaths.Renames["commands.xml"], true);
                // Unfinished commands in the local file are resumed without contacting the server.
                if (lastCommands.CommandExistInFile())
                {
                    LogWrapper.WriteLine(@"There are not completed commands.");
                }
                else
                {
                    LogWrapper.WriteLine("No commands in commands.xml. Checking for new commands.xml.");
                    // The server copy goes to a temporary file first, so the current commands.xml
                    // is replaced only when its watermark differs.
                    if (!Tools.DownloadFile(fileUrl, WindowsPaths.Renames["commands.tmp.xml"]))
                    {
                        isOk = false;
                        LogWrapper.WriteLine(@"Error dowloading file - " + fileUrl);
                    }
                    else
                    {
                        var newCommands = new Commands(WindowsPaths.Renames["commands.tmp.xml"], false);
                        LogWrapper.WriteLine("Old commands file watermark - " + lastCommands.Data.Watermark + ". New commands file watermark - " + newCommands.Data.Watermark);
                        // Different watermarks mean a new command set: the old file is replaced
                        // and _commands cleared so it is reloaded below. Equal watermarks mean
                        // nothing new, so isOk is false and no commands start.
                        if (lastCommands.Data.Watermark != newCommands.Data.Watermark)
                        {
                            LogWrapper.WriteLine("Saving new commands.xml");
                            File.Delete(WindowsPaths.Renames["commands.xml"]);
                            File.Move(WindowsPaths.Renames["commands.tmp.xml"], WindowsPaths.Renames["commands.xml"]);
                            _commands = null;
                            isAnythingChanged = true;
                        }
                        else
                        {
                            LogWrapper.WriteLine("Command files are equal");
                            isOk = false;
                            File.Delete(WindowsPaths.Renames["commands.tmp.xml"]);
                        }
                    }
                }
            }
            else
            {
                if (!Tools.DownloadFile(fileUrl, WindowsPaths.Renames["commands.xml"]))
                {
                    LogWrapper.WriteLine(@"Error dowloading file - " + fileUrl);
                    isOk = false;
                }
                else
                {
                    isAnythingChanged = true;
                    AgentTools.ChangeState(_parameters, ref _report, "Busy");
                }
            }

            // _commands is loaded here when it is unset, either on the first run or after a
            // replacement cleared it.
            if ((File.Exists(WindowsPaths.Renames["commands.xml"])) && (_commands == null))
            {
                _commands = new Commands(WindowsPaths.Renames["commands.xml"]);
            }

            if (isOk)
            {
                if (isAnythingChanged)
                {
                    _report.Init(_commands, _parameters);
                }

                AgentTools.ChangeState(_parameters, ref _report, "Busy");

                // StartTime is converted to UTC before comparing with UtcNow. A start time 2 hours
                // ahead gives a 2-hour start timer, while a time already passed starts the
                // commands at once.
                var startTimeParameters = DateTime.Parse(_parameters.Data.StartTime).ToUniversalTime();
                var timeUtcNow = DateTime.UtcNow;
                var timeSpan = startTimeParameters - timeUtcNow;
                LogWrapper.WriteLine("Start time - " + startTimeParameters);
                LogWrapper.WriteLine("Current time in UTC - " + timeUtcNow);
                if (timeSpan < TimeSpan.Zero)
                {
                    LogWrapper.WriteLine("Time is came for start commands!");
                    StartCommands();
                }
                else
                {
                    LogWrapper.WriteLine("Time to go - " + timeSpan);
                    CreateStartTimer(timeSpan);
                }
            }

            // Reached on every path that passed the permission check, including failed downloads
            // and unchanged watermarks, so the server is asked again later.
            CreateCommandsCheckTimer();
        }

        /// <summary>
        /// Gate run before any commands.xml work; when it refuses, it restarts the existing check
        /// timer, if there is one, because the caller then returns without making a new one.
        /// </summary>
        private bool InitialCheckCommandsFilePermissions()
        {
            if ("Error" == State.CurrentState)
            {
                LogWrapper.WriteLine("State - Error. Finish work.");
                return false;
            }

            // In any state other than Free, a pending cancel or stop is handled first.
            if (("Free" != State.CurrentState))
            {
                if (AgentTools.CheckForCancelAndStopCommands(_parameters, _commands, ref _report) == true)
                {
                    _commandsUpdateTimer?.Start();
                    return false;
                }
            }

            if ("Wait" == State.CurrentState)
            {
                LogWrapper.WriteLine("Service waiting for - " + _parameters.GetElement("/Root/Temp/WaitFor"));
                _commandsUpdateTimer?.Start();
                return false;
            }

            return true;
        }

        // Метод вызывается каждый раз, когда таймер тикает;
        private void StartCommandsEvent(object source, ElapsedEventArgs e)
        {
            LogWrapper.WriteLine("ELAPSED start timer");
            // Sets Busy again, replacing the Wait that CreateStartTimer set, so that StartCommands
            // can finish with Free.
            AgentTools.ChangeState(_parameters, ref _report, "Busy");
            _startTimer.Stop();
            StartCommands();
        }

        /// <summary>
        /// Runs the first command repeatedly until the list is empty or a stop condition holds;
        /// FirstCommandEnded removes each finished command, so the loop moves on by removal, not by
        /// an index.
        /// </summary>
        private void StartCommands()
        {
            LogWrapper.WriteLine("Start processing commands");
            while (_commands.CommandExists())
            {
                if (AgentTools.CheckForCancelAndStopCommands(_parameters, _commands, ref _report) == true)
                {
                    break;
                }

                // -1, as returned for an unrecognised command name, ends the loop and leaves that
                // command first in the list.
                var ret = StartFirstCommand();
                if (-1 == ret)
                {
                    break;
                }
                if ("Error" == State.CurrentState)
                {
                    LogWrapper.WriteLine("State Error. Break proccesing commands");
                    break;
                }
                // A wait leaves the current command unfinished; resuming is left to timers, the
                // session event or the next service start.
                if ("Wait" == State.CurrentState)
                {
                    LogWrapper.WriteLine("Service waiting. Break processing commands");
                    Tools.FinalPublishReport(_parameters.Data);
                    break;
                }
            }

            // Если дошли сюда, тогда уверенно можно ставить статус о завершении службы
            if ("Busy" == State.CurrentState)
            {
                LogWrapper.WriteLine("Processing commands ends successfully");
                AgentTools.ChangeState(_parameters, ref _report, "Free");
                Tools.FinalPublishReport(_parameters.Data);
            }
        }

        // Начинаем обработку первой команды в файле commands.xml
        private int StartFirstCommand()
        {
            // Clears the report's CurrentStep entry at the start of every command.
            const string lastStepNoResult = "";
            var ret = -1;
            // Every command start is stamped in both commands.xml and memory; CheckForTimeToLive
            // counts idle days from this stamp.
            var dateTime = Tools.GetCurrentTimeIso();
            _commands.ModifyXml("/Root/Timestamp", dateTime);
            _commands.Data.Timestamp = dateTime;
            var command = _commands.Data.Commands[0].Name;
            LogWrapper.WriteLine("Starting command - " + command);
            _report.ModifyXml("/Root/CurrentCommand", command);
            _report.ModifyXml("/Root/CurrentStep", lastStepNoResult);
            // Command names match case-insensitively, e.g. "installproduct" selects
            // InstallProduct.
            if (string.Compare(command, "InstallProduct", true, CultureInfo.InvariantCulture) == 0)
            {
                ret = FirstCommandInstallProduct();
            }
            else if (string.Compare(command, "UninstallProduct", true, CultureInfo.InvariantCulture) == 0)
            {
                ret = FirstCommandUninstallProduct();
            }
            else if (string.Compare(command, "RunRocKeySetup", true, CultureInfo.InvariantCulture) == 0)
            {
                ret = FirstCommandRunRocKeySetup();
            }
            else if (string.Compare(command, "SelfDestruction", true, CultureInfo.InvariantCulture) == 0)
            {
                ret = FirstCommandSelfDestruction();
            }
            else
            {
                LogWrapper.WriteLine("Invalid Command");
            }

            return ret;
        }

        /// <summary>
        /// When ProcessInstallProduct sets needAnalyze, a 3010 code leaves the command pending
        /// while waiting for a reboot, and any other code fails it.
        /// </summary>
        private int FirstCommandInstallProduct()
        {
            LogWrapper.WriteLine("Command - InstallProduct");
            _report.ModifyXml("/Root/InstallProduct/Result", Result.InProgress);
            var needAnalyze = false;
            var ret = AgentTools.ProcessInstallProduct(_parameters.Data, ref _report, ref needAnalyze);
            if (needAnalyze)
            {
                var analyzeResult = AnalyzeReturnCodeFirstCommand(ret, "InstallProduct");
                if (analyzeResult != 0)
                {
                    // analyzeResult is -1 here, so FirstCommandEnded takes the OnError path.
                    AgentTools.ReportStepResult(ref _report, "/Root/InstallProduct", _parameters.Data, Result.Fail, StepResults.ReturnFail.ToString(), analyzeResult.ToString(), "");
                    FirstCommandEnded(analyzeResult);
                }
                else
                {
                    LogWrapper.WriteLine("Work with this command not ended. Current return code - " + ret);
                }
            }
            else
            {
                FirstCommandEnded(ret);
            }

            return ret;
        }

        /// <summary>
        /// Needs a logged-on user. Without one it sets Wait for Login, publishes the report and
        /// returns 0, leaving the command first in the list for ContinueAfterLogin.
        /// </summary>
        private int FirstCommandUninstallProduct()
        {
            LogWrapper.WriteLine("Command - Uninstallproduct");
            _report.ModifyXml("/Root/UninstallProduct/Result", Result.InProgress);
            if (!ProcessExtensions.CheckForLoginedSession())
            {
                LogWrapper.WriteLine("No active session");
                _waitForLogin = true;
                AgentTools.ChangeState(_parameters, ref _report, "Wait", WaitFor.Login);
                Tools.FinalPublishReport(_parameters.Data);
                return 0;
            }

            var needAnalyze = false;
            var ret = AgentTools.ProcessUninstallProduct(_parameters.Data, ref _report, ref needAnalyze);
            if (needAnalyze)
            {
                var analyzeResult = AnalyzeReturnCodeFirstCommand(ret, "UninstallProduct");
                if (analyzeResult != 0)
                {
                    AgentTools.ReportStepResult(ref _report, "/Root/UninstallProduct", _parameters.Data, Result.Fail, "0", analyzeResult.ToString(), "");
                    FirstCommandEnded(analyzeResult);
                }
                else
                {
                    LogWrapper.WriteLine("Work with this command not ended. Current return code - " + ret);
                }
            }
            else
            {
                FirstCommandEnded(ret);
            }

            return ret;
        }

        /// <summary>
        /// When ProcessRunRocKeySetup asks for the notificator, the command stays pending in Wait
        /// for Keys until CheckForInitializedKeys sees the keys; otherwise its return code ends the
        /// command.
        /// </summary>
        private int FirstCommandRunRocKeySetup()
        {
            LogWrapper.WriteLine("Command - RunRocKeySetup");
            var launchNotificator = false;
            _report.ModifyXml("/Root/RunRocKeySetup/LoadConfig/Result", Result.InProgress);
            var ret = AgentTools.ProcessRunRocKeySetup(_parameters.Data, ref _report, ref launchNotificator);
            LogWrapper.WriteLine("Launch notificator - " + launchNotificator);
            if (launchNotificator)
            {
                AgentTools.ChangeState(_parameters, ref _report, "Wait", WaitFor.Keys);
                Tools.FinalPublishReport(_parameters.Data);
                LaunchRocKeyNotif();
            }
            else
            {
                FirstCommandEnded(ret);
            }

            return ret;
        }

        private int FirstCommandSelfDestruction()
        {
            var ret = 0;
            LogWrapper.WriteLine("Command - SelfDestruction");
            _report.ModifyXml("/Root/CurrentCommand", "SelfDestruction");
            // State becomes Free before the final report is published, so the report shows a
            // finished run before the exit batch file is created and started.
            if ("Busy" == State.CurrentState)
            {
                LogWrapper.WriteLine("Processing commands ends successfully");
                AgentTools.ChangeState(_parameters, ref _report, "Free");
            }

            Tools.FinalPublishReport(_parameters.Data);
            Tools.CreateExitBatFile();
            Tools.RunExitBatFile();
            // Reached by the time to live, no command is in the list.
            if (_commands.CommandExists()) FirstCommandEnded(ret);
            return ret;
        }

        /// <summary>
        /// Success (0) and reboot required (3010) both complete the command: it is removed from
        /// commands.xml and then from the in-memory list, keeping the two in step. Any other code
        /// goes to the OnError handling.
        /// </summary>
        private void FirstCommandEnded(int ret)
        {
            if (ret == MsiReturnCodes.ERROR_SUCCESS || MsiReturnCodes.ERROR_SUCCESS_REBOOT_REQUIRED == ret)
            {
                LogWrapper.WriteLine("Work with command ended");
                LogWrapper.WriteLine("Command completed. Return code - " + ret);
                _commands.RemoveCommandFromXml();
                _commands.Data.Commands.RemoveAt(0);
                return;
            }

            FirstCommandEndedWithError(ret);
        }

        private void FirstCommandEndedWithError(int ret)
        {
            LogWrapper.WriteLine("Work with this command ended with error");
            // Product logs are copied before any commands are removed.
            Tools.FinalCopyProductLogs(_parameters.Data);
            var action = _commands.Data.Commands[0].OnError.Action;
            LogWrapper.WriteLine("OnError operation - " + action);
            if (string.Compare(action, ActionOnError.Done, true, CultureInfo.InvariantCulture) == 0)
            {
                LogWrapper.WriteLine("Removing all commands from command.private.xml");
                AgentTools.RemoveAllCommands(_commands);
            }
            else if (string.Compare(action, ActionOnError.GoTo, true, CultureInfo.InvariantCulture) == 0)
            {
                // GoTo drops every command at the front numbered below NextCommand. E.g. numbers
                // 1,2,3,4 with NextCommand 3 remove 1 and 2, and processing continues at 3. List
                // removal waits until after the loop, because changing a List while enumerating it
                // throws.
                var nextCommand = int.Parse(_commands.Data.Commands[0].OnError.NextCommand);
                LogWrapper.WriteLine("Go to command number: " + nextCommand);
                var removedCount = 0;
                foreach (Command command in _commands.Data.Commands)
                {
                    if (int.Parse(command.Number) >= nextCommand)
                    {
                        break;
                    }

                    _commands.RemoveCommandFromXml();
                    removedCount++;
                }

                LogWrapper.WriteLine($"Deleting {removedCount} start commands: ");
                _commands.Data.Commands.RemoveRange(0, removedCount);
            }
            else if (string.Compare(action, ActionOnError.Continue, true, CultureInfo.InvariantCulture) == 0)
            {
                LogWrapper.WriteLine("Continue Processing commands");
                _commands.RemoveCommandFromXml();
                _commands.Data.Commands.RemoveAt(0);
            }
        }

        /// <summary>
        /// Returns 0 only for 3010, after setting Wait for Reboot, publishing the report and, when
        /// NotifyUserIfRequired is "yes" in any case, starting the reboot notificator; every other
        /// code gives -1.
        /// </summary>
        private int AnalyzeReturnCodeFirstCommand(int returnCode, string command)
        {
            var ret = 0;
            LogWrapper.WriteLine("Analyzing first command return code");
            if (MsiReturnCodes.ERROR_SUCCESS_REBOOT_REQUIRED == returnCode)
            {
                var notifyUser = string.Compare(_parameters.Data.InstallProduct.Reboot.NotifyUserIfRequired, "yes", true, CultureInfo.InvariantCulture) == 0;
                AgentTools.ChangeState(_parameters, ref _report, "Wait", WaitFor.Reboot);
                Tools.FinalPublishReport(_parameters.Data);
                if (notifyUser)
                {
                    LaunchRestartNotif(command);
                }
            }
            else
            {
                ret = -1;
            }

            return ret;
        }

        /// <summary>
        /// Each tick stops this timer, and LaunchRocKeyNotif then creates a new one with the next
        /// period.
        /// </summary>
        private void CreateRksNotifTimer(int timeInMSec)
        {
            LogWrapper.WriteLine("Creating rks timer with period - " + timeInMSec + " msec");
            _rksTimer = new System.Timers.Timer();
            _rksTimer.Elapsed += LaunchRksNotifByTimer;
            _rksTimer.Interval = timeInMSec;
            _rksTimer.Enabled = true;
        }

        // Метод вызывается каждый раз, когда таймер тикает;
        private void LaunchRksNotifByTimer(object source, ElapsedEventArgs e)
        {
            LogWrapper.WriteLine("ELAPSED RksTimer:");
            _rksTimer.Stop();
            LaunchRocKeyNotif();
        }

        /// <summary>
        /// Polls every Defines.WaitKeysTime seconds, converted to milliseconds, until the keys are
        /// reported as initialised.
        /// </summary>
        private void CreateWaitKeysTimer()
        {
            LogWrapper.WriteLine("Creating wait key timer - " + Defines.WaitKeysTime + " sec");
            _waitKeysTimer = new System.Timers.Timer();
            _waitKeysTimer.Elapsed += CheckForInitializedKeys;
            _waitKeysTimer.Interval = Defines.WaitKeysTime * 1000;
            _waitKeysTimer.Enabled = true;
        }

        // Метод вызывается каждый раз, когда таймер тикает;
        private void CheckForInitializedKeys(object source, ElapsedEventArgs e)
        {
            LogWrapper.WriteLine("ELAPSED WaitKeysTimer:");
            _waitKeysTimer.Stop();
            var keysResult = Tools.IsKeysInitialized(_parameters.Data);
            // 0 means the keys are ready: the step is reported, the notificator timer stopped, the
            // RunRocKeySetup command completed and the loop resumed on this timer thread; any
            // other value polls again.
            if (keysResult == 0)
            {
                AgentTools.ReportStepResult(ref _report, "/Root/RunRocKeySetup/Run", _parameters.Data, Result.Success, StepResults.ReturnSuccessNoInfo.ToString(), "0", "");
                AgentTools.ChangeState(_parameters, ref _report, "Busy");
                _rksTimer.Stop();
                FirstCommandEnded(0);
                StartCommands();
                return;
            }

            _waitKeysTimer.Start();
        }

        private void LaunchRocKeyNotif()
        {
            LogWrapper.WriteLine("Launching rks notificator");
            // A notificator called again by its period timer keeps the wait-keys timer that runs.
            if (_waitKeysTimer?.Enabled != true) CreateWaitKeysTimer();
            uint timeFromNotif = 0;
            var notifyPeriod = int.Parse(_parameters.Data.RunRocKeySetup.Run.NotifyPeriodMinutes);
            // While a process named monitor is running, the notificator is not launched; 30 is
            // used instead and becomes the next period if IsTimeOutValid accepts it.
            if (!Process.GetProcessesByName("monitor").Any())
            {
                Tools.LaunchRestartNotif(WindowsPaths.Renames["notifs\\rks_notif.exe"], notifyPeriod.ToString(), ref timeFromNotif, "");
                LogWrapper.WriteLine("Time returned from rks notificator - " + timeFromNotif + " minutes");
            }
            else
            {
                timeFromNotif = 30;
                LogWrapper.WriteLine("Monitor is running, waiting for another " + timeFromNotif + " minutes");
            }

            // The notificator may return a new period in minutes, and an invalid one falls back to
            // NotifyPeriodMinutes. E.g. 15 returned with 60 configured gives a 900000 ms timer and
            // stores 15 in parameters.
            var period = AgentTools.IsTimeOutValid((int)timeFromNotif) ? (int)timeFromNotif : notifyPeriod;
            CreateRksNotifTimer(period * 60000);
            if (notifyPeriod != period)
            {
                _parameters.ModifyXml("/Root/RunRocKeySetup/NotifyPeriodMinutes", timeFromNotif.ToString());
            }
        }

        /// <summary>
        /// The command name is captured in the lambda, so each tick relaunches the reboot
        /// notificator with the same command's settings.
        /// </summary>
        private void CreateRestartTimer(int timeInMSec, string command)
        {
            LogWrapper.WriteLine("Creating restart timer with period - " + timeInMSec + " msec");
            _restartTimer = new System.Timers.Timer();
            _restartTimer.Elapsed += (sender, e) => LaunchRestartNotifByTimer(sender, e, command);
            _restartTimer.Interval = timeInMSec;
            _restartTimer.Enabled = true;
        }

        // Метод вызывается каждый раз, когда таймер тикает;
        private void LaunchRestartNotifByTimer(object source, ElapsedEventArgs e, string command)
        {
            LogWrapper.WriteLine("ELAPSED RestartTimer:");
            _restartTimer.Stop();
            LaunchRestartNotif(command);
        }

        /// <summary>
        /// Any command name other than InstallProduct uses the UninstallProduct reboot settings.
        /// </summary>
        private void LaunchRestartNotif(string command)
        {
            LogWrapper.WriteLine("Launching reboot notificator");
            uint timeFromNotif = 0;
            int notifyPeriod;
            string periodXmlPath;
            if (string.Compare(command, "InstallProduct", true, CultureInfo.InvariantCulture) == 0)
            {
                notifyPeriod = int.Parse(_parameters.Data.InstallProduct.Reboot.NotifyPeriodMinutes);
                periodXmlPath = "/Root/InstallProduct/Reboot/NotifyPeriodMinutes";
            }
            else
            {
                notifyPeriod = int.Parse(_parameters.Data.UninstallProduct.Reboot.NotifyPeriodMinutes);
                periodXmlPath = "/Root/UninstallProduct/Reboot/NotifyPeriodMinutes";
            }

            Tools.LaunchRestartNotif(WindowsPaths.Renames["notifs\\rbt_notif.exe"], notifyPeriod.ToString(), ref timeFromNotif, "");
            LogWrapper.WriteLine("Time returned from notificator - " + timeFromNotif + " minutes");
            // Uses the same period choice as the keys notificator; a changed period is written
            // back to the XML path chosen above.
            var period = AgentTools.IsTimeOutValid((int)timeFromNotif) ? (int)timeFromNotif : notifyPeriod;
            CreateRestartTimer(period * 60000, command);
            if (notifyPeriod != period)
            {
                _parameters.ModifyXml(periodXmlPath, period.ToString());
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The ServiceName set here matches the name Start registers and the name OnStart compares
        /// against the first start argument.
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            this.ServiceName = "vpndagent";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();
        }
    }
}

using System.Diagnostics;
using System.Text.RegularExpressions;
using System.IO;
using System.Xml;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each command of the agent, run as a service on the stand-ins of stubs/.
    /// </summary>
    public class AgentJobTests
    {
        /// <summary>
        /// The setup names matter to the stubs: on success netfx_528040 stores .NET release 528040,
        /// and client_4.5.1 is read as product client at version 4.5.1.
        /// </summary>
        private static string Install(string netInstall) =>
            $"<InstallProduct><ProductId>client</ProductId><ProductVersion>4.5.1</ProductVersion>" +
            $"<ProductSourcex64>SHARE/client_4.5.1.exe</ProductSourcex64><ProductSourcex86>SHARE/client_4.5.1.exe</ProductSourcex86>" +
            $"<NetFramework><Version>4.8</Version><InstallIfRequired>{netInstall}</InstallIfRequired>" +
            $"<Sourcex64>SHARE/netfx_528040.exe</Sourcex64><Sourcex86>SHARE/netfx_528040.exe</Sourcex86></NetFramework>" +
            "<Reboot><NotifyUserIfRequired>yes</NotifyUserIfRequired><NotifyPeriodMinutes>60</NotifyPeriodMinutes></Reboot></InstallProduct>";

        private static string Command(int number, string name, string action = "Done", int goTo = 0) =>
            $"<Command><Number>{number}</Number><Name>{name}</Name><OnError><Action>{action}</Action><GoTo>{goTo}</GoTo></OnError></Command>";

        private static AgentRun InstallRun(string commands, string extraParameters = "", string netInstall = "yes")
        {
            var run = new AgentRun(Install(netInstall) + extraParameters, commands);
            run.Stub(Path.Combine(run.Share, "client_4.5.1.exe"));
            run.Stub(Path.Combine(run.Share, "netfx_528040.exe"));
            return run;
        }

        /// <summary>
        /// The check-timer log line is taken as the end of command processing before the agent is
        /// stopped.
        /// </summary>
        private static void RunToFree(AgentRun run, params string[] args)
        {
            run.Start(args);
            run.WaitForLog("Creating timer for checking commands.xml");
            run.Stop();
        }

        [Fact]
        public void InstallsDotNetAndProductThenFindsTheSameVersionInstalled()
        {
            // The second InstallProduct finds 4.5.1 already registered by the stub, so setup runs
            // once and the report holds result code 100.
            using (var run = InstallRun(Command(1, "InstallProduct") + "<!-- again -->" + Command(2, "InstallProduct")))
            {
                RunToFree(run, run.Share);
                Assert.Contains("netfx_528040 /q /norestart", run.Calls());
                Assert.Single(Regex.Matches(run.Calls(), "client_4.5.1 -quiet"));
                Assert.Contains("<ResultCode>100</ResultCode>", run.ShareReport());
                Assert.Contains("<State>Free</State>", run.ShareReport());
            }
        }

        [Fact]
        public void MissingDotNetThatMayNotBeInstalledFailsWith200()
        {
            using (var run = InstallRun(Command(1, "InstallProduct"), netInstall: "no"))
            {
                RunToFree(run, run.Share);
                Assert.Contains("<ResultCode>200</ResultCode>", run.ShareReport());
                Assert.DoesNotContain("client_4.5.1", run.Calls());
            }
        }

        [Fact]
        public void FailingSetupIsReportedAndDoneRemovesTheOtherCommands()
        {
            using (var run = InstallRun(Command(1, "InstallProduct") + Command(2, "SelfDestruction")))
            {
                // Exit code 3 makes the product setup fail; the Done action then clears the
                // command list, so SelfDestruction never starts cmd.
                run.ExitCode("client_4.5.1", 3);
                RunToFree(run, run.Share);
                Assert.Equal("Fail", Element(run.ShareReport(), "/Root/InstallProduct/Result"));
                Assert.Equal("300", Element(run.ShareReport(), "/Root/InstallProduct/ResultCode"));
                Assert.Equal("-1", Element(run.ShareReport(), "/Root/InstallProduct/ErrorCode"));
                Assert.DoesNotContain("<Command>", run.Private("commands.private.xml"));
                Assert.DoesNotContain("cmd ", run.Calls());
            }
        }

        [Fact]
        public void GoToSkipsToItsCommandAndContinueGoesOnWithTheNext()
        {
            // Command 1 fails and jumps to 3, skipping SelfDestruction 2. The single queued exit
            // code is never used up, so command 3 fails too. Continue then moves on to command 4:
            // two setup calls and one cmd call.
            using (var run = InstallRun(Command(1, "InstallProduct", "GoTo", 3) + Command(2, "SelfDestruction") +
                                        Command(3, "InstallProduct", "Continue") + Command(4, "SelfDestruction")))
            {
                run.ExitCode("client_4.5.1", 3);
                RunToFree(run, run.Share);
                // cmd.exe is started without waiting for it.
                run.WaitFor(() => run.Calls().Contains("cmd /c"), "cmd call");
                Assert.Equal(2, Regex.Matches(run.Calls(), "client_4.5.1 -quiet").Count);
                Assert.Single(Regex.Matches(run.Calls(), "cmd /c"));
            }
        }

        [Fact]
        public void AfterTheRebootTheAgentReportsItAndGoesOn()
        {
            using (var run = InstallRun(Command(1, "InstallProduct")))
            {
                RunToFree(run, run.Share);
                // A stand-in cannot exit with 3010 (a process's exit code has 8 bits here): the state it leaves is set.
                var parameters = new XmlDocument();
                parameters.Load(Path.Combine(run.Agent, "data", "parameters.private.xml"));
                // Setting the private state to Wait for Reboot, with a RebootRequired marker and
                // new commands, reproduces what the agent leaves after a setup that needs a
                // restart.
                parameters.SelectSingleNode("/Root/Temp/State").InnerText = "Wait";
                parameters.SelectSingleNode("/Root/Temp/WaitFor").InnerText = "Reboot";
                parameters.Save(Path.Combine(run.Agent, "data", "parameters.private.xml"));
                File.WriteAllText(Path.Combine(run.Agent, "data", "RebootRequired"), "");
                run.WriteCommands(Command(1, "SelfDestruction"), "c1");
                File.Copy(Path.Combine(run.Share, "commands.xml"), Path.Combine(run.Agent, "data", "commands.private.xml"), true);

                run.Start();
                run.WaitForLog("Service waiting for - Reboot");
                run.Stop();
                // pending-deletes names the marker file for reboot.sh. After the reboot, the agent
                // reports the reboot as a success and takes up SelfDestruction.
                File.WriteAllText(Path.Combine(run.StubDir, "pending-deletes"), Path.Combine(run.Agent, "data") + "\\RebootRequired\n");
                Reboot(run);
                run.Start();
                run.WaitForLog("Command - SelfDestruction");
                run.Stop();
                Assert.Contains("Changing /Root/InstallProduct/Reboot/Result. New value - Success", run.LogText());
            }
        }

        private const string Uninstall = "<UninstallProduct><ProductId>client</ProductId><KeepUserData>yes</KeepUserData></UninstallProduct>";

        [Fact]
        public void UninstallWaitsForAUserThenRemovesTheProductKeepingUserData()
        {
            using (var run = InstallRun(Command(1, "InstallProduct") + Command(2, "UninstallProduct") + Command(3, "InstallProduct"), Uninstall))
            {
                // With no user logged on, the agent waits for Login before uninstalling, as both
                // the share report and its private parameters show.
                run.Start(run.Share);
                run.WaitForLog("No active session");
                Assert.Contains("<State>Wait</State>", run.ShareReport());
                Assert.Contains("<WaitFor>Login</WaitFor>", run.Private("parameters.private.xml"));
                run.Stop();
                using (run.StartUser())
                {
                    run.Start();
                    run.WaitForLog("Processing commands ends successfully");
                    run.Stop();
                }
                // The product code is the braced GUID the stub made at install; the stub's msiexec
                // removes its registry entries, so command 3 installs again.
                Assert.Matches("msiexec /x \\{[0-9A-F-]{36}\\} /qn /norestart KEEPUSERDATA=1", run.Calls());
                Assert.Equal("Success", Element(run.ShareReport(), "/Root/UninstallProduct/Result"));
                Assert.Equal(2, Regex.Matches(run.Calls(), "client_4.5.1 -quiet").Count);
            }
        }

        private static string KeySetup(string type) =>
            "<RunRocKeySetup><ProductId>client</ProductId><LoadConfig>yes</LoadConfig><ConfigFile>SHARE/keys.cfg</ConfigFile>" +
            $"<NotifyPeriodMinutes>60</NotifyPeriodMinutes><Run><Type>{type}</Type><NotifyUserIfManual>yes</NotifyUserIfManual></Run></RunRocKeySetup>";

        private static AgentRun KeySetupRun(string type, string commands)
        {
            var run = InstallRun(commands, KeySetup(type));
            File.WriteAllText(Path.Combine(run.Share, "keys.cfg"), "config");
            return run;
        }

        [Fact]
        public void AutomaticKeySetupLoadsTheConfigAndRunsTheRolloutClientThenFindsTheKeysSetUp()
        {
            // The install copies the stub into products/client as the rollout client. The first
            // RunRocKeySetup copies the config there and runs it. The second finds the keys set up
            // without a call, leaving result code 100.
            using (var run = KeySetupRun("auto", Command(1, "InstallProduct") + Command(2, "RunRocKeySetup") + Command(3, "RunRocKeySetup")))
            {
                RunToFree(run, run.Share);
                Assert.True(File.Exists(Path.Combine(run.StubDir, "products", "client", "keys.cfg")));
                Assert.Single(Regex.Matches(run.Calls(), Path.GetFileNameWithoutExtension(vpndagent.WindowsPaths.RocKeySetupName)));
                Assert.Contains("Changing /Root/RunRocKeySetup/Run/ResultCode. New value - 0", run.LogText());
                Assert.Equal("100", Element(run.ShareReport(), "/Root/RunRocKeySetup/Run/ResultCode"));
            }
        }

        [Fact]
        public void ManualKeySetupNotifiesTheUserAndGoesOnOnceTheKeysAreSetUp()
        {
            using (var run = KeySetupRun("manual", Command(1, "InstallProduct") + Command(2, "RunRocKeySetup")))
            {
                // The user asks to be reminded in a minute, then in five.
                run.ExitCode("rks_notif", 1, 5);
                run.Start(run.Share);
                run.WaitForLog("Creating rks timer with period - 60000 msec");
                Assert.Contains("<State>Wait</State>", run.ShareReport());
                // The first notification passes the configured 60 minutes; the reply 1 then
                // replaces NotifyPeriodMinutes in the private parameters.
                Assert.Contains("rks_notif 60", run.Calls());
                Assert.Equal("1", Element(run.Private("parameters.private.xml"), "/Root/RunRocKeySetup/NotifyPeriodMinutes"));

                // Running the installed rollout client by hand plays the user's part: the stub
                // writes the shared key config, which lets the waiting command finish.
                Process.Start(Path.Combine(run.StubDir, "products", "client", vpndagent.WindowsPaths.RocKeySetupName)).WaitForExit();
                run.WaitForLog("Processing commands ends successfully", 180);
                run.Stop();
                Assert.Contains("Creating rks timer with period - 300000 msec", run.LogText());
                Assert.Single(Regex.Matches(run.LogText(), "Creating wait key timer"));
                Assert.Equal("Success", Element(run.ShareReport(), "/Root/RunRocKeySetup/Run/Result"));
                Assert.Equal("Free", Element(run.ShareReport(), "/Root/State"));
            }
        }

        [Fact]
        public void TimeToLiveEndsInSelfDestruction()
        {
            using (var run = new AgentRun())
            {
                // A commands file with only a watermark and a long-past timestamp lets the time to
                // live run out. The agent then writes sd.bat and starts it through cmd.
                File.WriteAllText(Path.Combine(run.Share, "commands.xml"), "<Root><Watermark>c1</Watermark><Timestamp>2020-01-01T00:00:00</Timestamp></Root>");
                run.Start(run.Share);
                run.WaitForLog("Starting " + Path.Combine(run.Agent, "sd.bat"), 90);
                run.WaitFor(() => Regex.Matches(run.LogText(), "Creating timer for checking commands.xml").Count == 2, "check timer after it");
                run.Stop();
                Assert.Contains("Self Destruction", run.LogText());
                Assert.Contains("sc delete vpndagent", File.ReadAllText(Path.Combine(run.Agent, "sd.bat")));
                run.WaitFor(() => run.Calls().Contains("cmd /c " + Path.Combine(run.Agent, "sd.bat")), "cmd call");
                Assert.Equal("SelfDestruction", Element(run.ShareReport(), "/Root/CurrentCommand"));
            }
        }

        [Fact]
        public void CancelFileRemovesAllCommandsAndPublishesTheReport()
        {
            using (var run = InstallRun(Command(1, "InstallProduct") + Command(2, "SelfDestruction")))
            {
                // The cancel file makes the agent drop every command before running any, so
                // calls.log stays empty while the report and log still reach the share.
                File.WriteAllText(Path.Combine(run.Share, "commands.cancel"), "");
                RunToFree(run, run.Share);
                Assert.Equal("Cancel", Element(run.ShareReport(), "/Root/State"));
                Assert.DoesNotContain("<Command>", run.Private("commands.private.xml"));
                Assert.Equal("", run.Calls());
                Assert.True(File.Exists(Path.Combine(run.Share, "vpndagent.log")));
            }
        }

        [Fact]
        public void CheckTimerIgnoresTheSameWatermarkAndTakesUpANewOne()
        {
            using (var run = new AgentRun())
            {
                // The first check finds no commands file on the share; a later one takes it up.
                File.Delete(Path.Combine(run.Share, "commands.xml"));
                run.Start(run.Share);
                run.WaitForLog("Error dowloading file - " + Path.Combine(run.Share, "commands.xml"));
                // Rewriting the file with watermark c1 is reported as equal and ignored; only
                // watermark c2 makes the agent save and run it.
                run.WriteCommands("", "c1");
                run.WaitForLog("Command files are equal", 150);
                run.WriteCommands(Command(1, "SelfDestruction"), "c2");
                run.WaitForLog("Saving new commands.xml", 90);
                run.WaitForLog("Command - SelfDestruction");
                run.Stop();
                Assert.Equal("c2", Element(run.ShareReport(), "/Root/CommandsWatermark"));
            }
        }

        private static string Element(string xml, string path)
        {
            var document = new XmlDocument();
            // LoadXml rejects a leading byte order mark character, so it is trimmed first; a
            // missing node gives null rather than an exception.
            document.LoadXml(xml.TrimStart('\uFEFF'));
            return document.SelectSingleNode(path)?.InnerText;
        }

        private static void Reboot(AgentRun run)
        {
            // UseShellExecute must be false for EnvironmentVariables to take effect, and STUB_DIR
            // points reboot.sh at this run's stub folder.
            var info = new ProcessStartInfo("sh", Path.Combine(AgentRun.Repository, "stubs", "reboot.sh")) { UseShellExecute = false };
            info.EnvironmentVariables["STUB_DIR"] = run.StubDir;
            Process.Start(info).WaitForExit();
        }
    }
}

/*
 * Tests the agent as a whole. Most tests build an AgentRun and either start it as a service on the
 * share and wait for its log lines, or run its executable directly with -i and -u. One test checks
 * Commands against a file that does not exist.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class AgentTests
    {
        [Fact]
        public void RunsAnEmptyCommandsFileAndKeepsItsCheckTimer()
        {
            using (var run = new AgentRun())
            {
                run.Start(run.Share);
                run.WaitForLog("Creating timer for checking commands.xml");
                var local = File.ReadAllText(Path.Combine(run.Agent, "data", "report.private.xml"));
                Assert.Contains("<Architecture>", local);
                Assert.Contains("<State>Free</State>", run.ShareReport());
                var log = run.LogText();
                // The first Busy status must come before the last Free one.
                Assert.True(log.IndexOf("New service status - Busy") < log.LastIndexOf("New service status - Free"));
                run.Stop();
                Assert.Contains("Service stopped", run.LogText());
            }
        }

        [Fact]
        public void RetriesByTimerWhenTheShareLacksParameters()
        {
            using (var run = new AgentRun())
            {
                // The content is kept in memory and written back only after the agent has fallen
                // back to its retry timer.
                var parameters = File.ReadAllText(Path.Combine(run.Share, "parameters.xml"));
                File.Delete(Path.Combine(run.Share, "parameters.xml"));
                run.Start(run.Share);
                run.WaitForLog("Creating timer for download initial file");
                File.WriteAllText(Path.Combine(run.Share, "parameters.xml"), parameters);
                // The 90 seconds leave room for the retry timer to fire after the file is back.
                run.WaitForLog("All initial files downloaded", 90);
                run.WaitForLog("Creating timer for checking commands.xml");
                run.Stop();
                Assert.Contains("Service stopped", run.LogText());
            }
        }
    
        [Fact]
        public void CommandsOfAFileNotThereAreNone()
        {
            Assert.False(new vpndagent.Commands(Path.Combine(Path.GetTempPath(), "none-" + Guid.NewGuid().ToString("N") + ".xml")).CommandExists());
        }

        [Fact]
        public void InstallsAndRemovesTheService()
        {
            using (var run = new AgentRun())
            {
                foreach (var arg in new[] { "-i", "-u" })
                {
                    // This uses plain mono rather than mono-service, with the run's own registry.
                    // Both -i and -u must exit with 0.
                    var info = new ProcessStartInfo("mono", Path.Combine(run.Agent, "vpndagent.exe") + " " + arg) { UseShellExecute = false };
                    info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(run.Root, "registry");
                    var process = Process.Start(info);
                    process.WaitForExit();
                    Assert.Equal(0, process.ExitCode);
                }
                Assert.Contains("Installation successful", run.LogText());
            }
        }
    }
}

/*
 * Runs one agent process for the tests. The constructor builds a temporary tree holding the agent
 * assembly, copies of stub.exe, and the share's parameters.xml and commands.xml. Start launches
 * the agent under mono-service with its registry, stub folder and PATH pointed into that tree, and
 * Stop ends it through the pid in the lock file. Tests poll the agent's log and the share's report
 * through WaitFor, and set stub exit codes through files in StubDir. Because of the assembly
 * attribute, test classes run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One run of the agent as a service under mono-service, in a folder of its own with its own share and
    /// registry, and with the stand-ins of stubs/ where the agent looks for the programs it starts.
    /// </summary>
    public sealed class AgentRun : IDisposable
    {
        /// <summary>
        /// Each run gets a fresh folder named by a GUID without dashes, so runs share no files;
        /// Dispose deletes it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "agent-test-" + Guid.NewGuid().ToString("N"));
        public string Agent => Path.Combine(Root, "agent");
        public string Share => Path.Combine(Root, "share");
        public string Log => Path.Combine(Agent, "log", "vpndagent.log");
        public string StubDir => Path.Combine(Root, "stub");
        private string Lock => Path.Combine(Root, "agent.lock");
        /// <summary>
        /// Computed once per test process by walking up from the test binaries to the folder that
        /// holds Programs.sln.
        /// </summary>
        public static readonly string Repository = FindRepository(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string StubBuild = Path.Combine(Repository, "stubs", "bin", "Debug", "net48");
        private Process _service;

        public AgentRun(string parametersInner = "", string commandsInner = "")
        {
            Directory.CreateDirectory(Agent);
            Directory.CreateDirectory(Share);
            // These paths are relative to Root. The bin copies are found through the PATH that
            // Start prefixes with Root/bin, and the notifs copies sit under the agent folder.
            foreach (var name in new[] { "bin/msiexec.exe", "bin/wusa.exe", "bin/cmd.exe", "agent/notifs/rbt_notif.exe", "agent/notifs/rks_notif.exe" })
                Stub(Path.Combine(Root, name));
            var exe = typeof(vpndagent.Report).Assembly.Location;
            File.Copy(exe, Path.Combine(Agent, Path.GetFileName(exe)));
            File.WriteAllText(Path.Combine(Share, "parameters.xml"),
                $"<Root><AgentId>a1</AgentId><Watermark>p1</Watermark><CommandFile>{Share}/commands.xml</CommandFile>" +
                $"<StartTime>2020-01-01T00:00:00Z</StartTime><CheckForNewCommandsMinutes>1</CheckForNewCommandsMinutes><TimeToLiveDays>30</TimeToLiveDays>{parametersInner.Replace("SHARE", Share)}</Root>");
            WriteCommands(commandsInner, "c1");
        }

        /// <summary>
        /// The trim makes the first step move up: GetDirectoryName("/a/b/") is "/a/b", while "/a/b"
        /// gives "/a". If no ancestor holds Programs.sln, the walk reaches the root and ends in an
        /// exception from the path calls.
        /// </summary>
        private static string FindRepository(string dir) =>
            File.Exists(Path.Combine(dir, "Programs.sln")) ? dir : FindRepository(Path.GetDirectoryName(dir.TrimEnd('/')));

        public void Stub(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(Path.Combine(StubBuild, "stub.exe"), path, true);
        }

        // One code a call, the last one kept for the calls after it.
        public void ExitCode(string stub, params int[] codes)
        {
            Directory.CreateDirectory(StubDir);
            // Writes one code per line, so ExitCode("msiexec", 1603, 0) writes "1603\n0" into
            // msiexec.exit.
            File.WriteAllText(Path.Combine(StubDir, stub + ".exit"), string.Join("\n", codes));
        }

        public string Calls() => File.Exists(Path.Combine(StubDir, "calls.log")) ? File.ReadAllText(Path.Combine(StubDir, "calls.log")) : "";

        public string Private(string name) => File.ReadAllText(Path.Combine(Agent, "data", name));

        public void WriteCommands(string inner, string watermark) =>
            File.WriteAllText(Path.Combine(Share, "commands.xml"),
                $"<Root><Version>1.0</Version><Watermark>{watermark}</Watermark><Timestamp>{DateTime.UtcNow:s}</Timestamp>{inner}</Root>");

        public void Start(params string[] args)
        {
            var info = new ProcessStartInfo("mono-service", $"--no-daemon -l:{Lock} -d:{Agent} {Path.Combine(Agent, "vpndagent.exe")} {string.Join(" ", args)}")
            {
                UseShellExecute = false
            };
            // MONO_IOMAP=all lets Mono resolve the agent's Windows-style paths, and
            // MONO_REGISTRY_PATH keeps the agent's registry inside Root.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            info.EnvironmentVariables["STUB_DIR"] = StubDir;
            // Root/bin comes first, so msiexec.exe, wusa.exe and cmd.exe resolve to the stub
            // copies.
            info.EnvironmentVariables["PATH"] = Path.Combine(Root, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(StubBuild, "libmovefileex.so");
            Directory.CreateDirectory(StubDir);
            _service = Process.Start(info);
        }

        public void Stop()
        {
            if (_service == null || _service.HasExited) return;
            // The lock file's text is the service's pid, which kill signals with its default
            // signal. The wait throws TimeoutException after 30 seconds.
            WaitFor(() => File.Exists(Lock), "lock file");
            Process.Start("kill", File.ReadAllText(Lock).Trim()).WaitForExit();
            // Waits at most 10 seconds. The lock file is deleted afterwards so that a later Start
            // does not find a stale one.
            _service.WaitForExit(10000);
            File.Delete(Lock);
        }

        /// <summary>A logged-on user: a process named explorer, as the agent looks for it.</summary>
        public IDisposable StartUser()
        {
            // Copying /bin/sleep under the name explorer gives a process with that name, which is
            // what CheckForLoginedSession searches for. It sleeps for 600 seconds unless it is
            // disposed first.
            File.Copy("/bin/sleep", Path.Combine(Root, "explorer"), true);
            return new User(Process.Start(Path.Combine(Root, "explorer"), "600"));
        }

        private sealed class User : IDisposable
        {
            private readonly Process _process;
            public User(Process process) => _process = process;
            public void Dispose() { _process.Kill(); _process.WaitForExit(); }
        }

        public string LogText() => File.Exists(Log) ? File.ReadAllText(Log) : "";

        public string ShareReport() => File.Exists(Path.Combine(Share, "report.xml")) ? File.ReadAllText(Path.Combine(Share, "report.xml")) : "";

        public void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                    throw new TimeoutException("No " + what + " in time. Agent log:\n" + LogText());
                Thread.Sleep(200);
            }
        }

        public void WaitForLog(string text, int seconds = 30) => WaitFor(() => LogText().Contains(text), "'" + text + "'", seconds);

        public void Dispose()
        {
            if (_service != null && !_service.HasExited)
            {
                // A lock file that never appears only skips the orderly stop; the process is then
                // killed outright.
                try { Stop(); } catch (TimeoutException) { }
                if (!_service.HasExited) _service.Kill();
            }
            Directory.Delete(Root, true);
            // The keys folder for product "client" lies outside Root, so it is deleted separately.
            var keys = string.Format(vpndagent.WindowsPaths.SharedCfgPath, "client");
            if (Directory.Exists(keys)) Directory.Delete(keys, true);
        }
    }
}

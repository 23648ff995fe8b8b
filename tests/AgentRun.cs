using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One run of the agent as a service under mono-service, in a folder of its own with its own share and registry.
    /// </summary>
    public sealed class AgentRun : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "agent-test-" + Guid.NewGuid().ToString("N"));
        public string Agent => Path.Combine(Root, "agent");
        public string Share => Path.Combine(Root, "share");
        public string Log => Path.Combine(Agent, "log", "vpndagent.log");
        private string Lock => Path.Combine(Root, "agent.lock");
        private Process _service;

        public AgentRun(string parametersInner = "", string commandsInner = "", string watermark = "c1")
        {
            Directory.CreateDirectory(Agent);
            Directory.CreateDirectory(Share);
            var exe = typeof(vpndagent.Report).Assembly.Location;
            File.Copy(exe, Path.Combine(Agent, Path.GetFileName(exe)));
            File.WriteAllText(Path.Combine(Share, "parameters.xml"),
                $"<Root><AgentId>a1</AgentId><Watermark>p1</Watermark><CommandFile>{Share}/commands.xml</CommandFile>" +
                $"<StartTime>2020-01-01T00:00:00Z</StartTime><CheckForNewCommandsMinutes>1</CheckForNewCommandsMinutes><TimeToLiveDays>30</TimeToLiveDays>{parametersInner}</Root>");
            WriteCommands(commandsInner, watermark);
        }

        public void WriteCommands(string inner, string watermark) =>
            File.WriteAllText(Path.Combine(Share, "commands.xml"),
                $"<Root><Version>1.0</Version><Watermark>{watermark}</Watermark><Timestamp>{DateTime.UtcNow:s}</Timestamp>{inner}</Root>");

        public void Start(params string[] args)
        {
            var info = new ProcessStartInfo("mono-service", $"--no-daemon -l:{Lock} -d:{Agent} {Path.Combine(Agent, "vpndagent.exe")} {string.Join(" ", args)}")
            {
                UseShellExecute = false
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            _service = Process.Start(info);
        }

        public void Stop()
        {
            if (_service == null || _service.HasExited) return;
            WaitFor(() => File.Exists(Lock), "lock file");
            Process.Start("kill", File.ReadAllText(Lock).Trim()).WaitForExit();
            _service.WaitForExit(10000);
            File.Delete(Lock);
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
                try { Stop(); } catch (TimeoutException) { }
                if (!_service.HasExited) _service.Kill();
            }
            Directory.Delete(Root, true);
        }
    }
}

/*
 * Unpacks a zip carried as a manifest resource into a folder and, unless only extraction was asked
 * for, runs the setup.exe inside it with the passed arguments and returns that exit code. Run
 * raises StartEvent first, so the window exists before any progress is reported. It then raises
 * CurrentProcessEvent for each entry and at setup start, and ShutDownEvent last. Dispose, after
 * Run, deletes the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using InstallerExtractorRes;

namespace InstallerExtractor
{
    /// <summary>
    /// Extracts the installer package that the program carries and starts its setup with the
    /// other arguments. "-x:folder" only extracts, into that folder.
    /// </summary>
    internal sealed class Runner : IDisposable
    {
        private const string PackageName = "InstallerPackage.zip";
        private const string SetupName = "setup.exe";

        private readonly RunnerOptions _options;
        private readonly IReadOnlyCollection<string> _args;
        private readonly string _extractOnlyFolder;
        private readonly string _folder;

        public event EventHandler<string> StartEvent;
        public event EventHandler<CurrentProcessEventArgs> CurrentProcessEvent;
        public event EventHandler ShutDownEvent;

        public Runner(RunnerOptions options, IReadOnlyCollection<string> args)
        {
            _options = options;
            _args = args;
            // The first argument starting with -x: in any case is cut after its prefix, so
            // -X:C:\out gives C:\out; with no such argument the field stays null and the setup
            // runs.
            _extractOnlyFolder = args.FirstOrDefault(arg => arg.StartsWith("-x:", StringComparison.InvariantCultureIgnoreCase))?.Substring(3);
            // GetFullPath anchors a relative -x: folder at the current directory, which
            // CheckMemory needs to find a drive root; the random temp folder is only created by
            // Extract.
            _folder = Path.GetFullPath(_extractOnlyFolder ?? Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        private static ZipArchive OpenPackage() => new ZipArchive(typeof(Runner).Assembly.GetManifestResourceStream(PackageName));

        /// <summary>
        /// True when the drive of the extraction folder has room for the unpacked package.
        /// </summary>
        public bool CheckMemory()
        {
            using var package = OpenPackage();
            // Entry lengths are uncompressed sizes, so entries of 10 MB and 5 MB require 15 MB of
            // free space; the folder itself need not exist yet.
            var required = package.Entries.Sum(entry => entry.Length);
            var drive = new DriveInfo(Path.GetPathRoot(_folder));
            LogWrapper.WriteLine(string.Format(ExtractorMessages.Get("RunnerCheckMemory", false), drive.Name, drive.AvailableFreeSpace, required));
            return drive.AvailableFreeSpace >= required;
        }

        public int Run()
        {
            if (StartEvent != null) RaiseStartEvent();
            Extract();
            var exitCode = _extractOnlyFolder == null ? StartSetup() : ReturnCodes.ErrorSuccess;
            ShutDownEvent?.Invoke(this, EventArgs.Empty);
            return exitCode;
        }

        /// <summary>
        /// The window is made and shown on an STA thread of its own.
        /// </summary>
        private void RaiseStartEvent() => WindowInteractionService.Invoke(() => StartEvent?.Invoke(this, _options.ProductName));

        private void Extract()
        {
            LogWrapper.WriteLine(string.Format(ExtractorMessages.Get("RunnerExtract", false), _folder));
            using var package = OpenPackage();
            // Max with 1 keeps the division below defined when the package is empty or holds only
            // folders.
            var total = Math.Max(1, package.Entries.Sum(entry => entry.Length));
            var done = 0L;
            foreach (var entry in package.Entries)
            {
                var path = Path.Combine(_folder, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Folder entries have an empty Name and only get their directory created above;
                // files already there are overwritten.
                if (entry.Name.Length > 0)
                    entry.ExtractToFile(path, true);
                done += entry.Length;
                // Progress is the running share of bytes: entries of 300 and 700 bytes report 30
                // and then 100.
                CurrentProcessEvent?.Invoke(this, new CurrentProcessEventArgs(ExtractorMessages.Get("RunnerExtracting", false), true, 100d * done / total));
            }
        }

        private int StartSetup()
        {
            var ownSwitches = new[] { "-force", "-iiomr", "-checks" };
            // The extractor's own switches are dropped by exact, case-insensitive match, and each
            // remaining argument is quoted, so -force -quiet becomes "-quiet".
            var arguments = string.Join(" ", _args
                .Where(arg => !ownSwitches.Contains(arg, StringComparer.InvariantCultureIgnoreCase))
                .Select(arg => "\"" + arg + "\""));
            var setup = Path.Combine(_folder, SetupName);
            CurrentProcessEvent?.Invoke(this, new CurrentProcessEventArgs(ExtractorMessages.Get("RunnerStartSetup", true)));
            LogWrapper.WriteLine(setup + " " + arguments);
            // The working directory is the extraction folder, and the call blocks until setup
            // exits, so its exit code becomes the program's result.
            using var process = Process.Start(new ProcessStartInfo(setup, arguments) { UseShellExecute = false, WorkingDirectory = _folder });
            process.WaitForExit();
            LogWrapper.WriteLine(string.Format(ExtractorMessages.Get("RunnerSetupExitCode", false), process.ExitCode));
            return process.ExitCode;
        }

        /// <summary>
        /// Removes the temporary folder; a "-x:" folder stays.
        /// </summary>
        public void Dispose()
        {
            if (_extractOnlyFolder == null && Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }
    }
}

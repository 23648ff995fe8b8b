/*
 * Runs the bootstrapper in two ways. In the first, RunProgram starts it as a separate mono process
 * and only its exit code is checked. In the second, LaunchCondition.Validate and Runner are called
 * in-process, and the tests read result codes, progress events and created files. Each
 * out-of-process run gets its own work folder, registry and stub folder. The in-process checks
 * share the static ExtractorProperties.Value, which Validate re-parses on every call, and also
 * share the test process's STUB_DIR variable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using InstallerExtractor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The bootstrapper's launch checks and extraction, which touch no WPF type and so run under Mono.
    /// </summary>
    public class ExtractorTests
    {
        private static readonly string Folder = Path.GetDirectoryName(typeof(ExtractorTests).Assembly.Location);

        // The program itself under mono, with a registry of its own; an exit code keeps its low 8 bits here.
        // With fullDrive it runs in a root of its own: a small file system, filled, with the system's folders bound into it.
        // With asUser it runs as a user who may write to the shared folder but not to the administrators' one.
        private static int RunProgram(string args, int? dotNetRelease, bool fullDrive = false, bool asUser = false)
        {
            // A fresh work folder per run, deleted in finally even when a start throws.
            var work = Path.Combine(Path.GetTempPath(), "extractor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                foreach (var file in new[] { "InstallerExtractor.exe", "libwintrust.so" })
                    File.Copy(Path.Combine(Folder, file), Path.Combine(work, file));
                // netfx_<release>.exe is a copy of stub.exe. It runs once before the program, with
                // the same registry folder, so whatever it leaves there is visible to the checks.
                // With null, nothing runs.
                if (dotNetRelease != null)
                {
                    File.Copy(Path.Combine(AgentRun.StubBuild, "stub.exe"), Path.Combine(work, $"netfx_{dotNetRelease}.exe"));
                    Start(work, "mono", Path.Combine(work, $"netfx_{dotNetRelease}.exe"));
                }
                var program = Path.Combine(work, "InstallerExtractor.exe") + " " + args;
                // unshare -m gives the shell its own mount namespace, so the two tmpfs mounts stay
                // away from the host. Vendor is writable by everyone and Vendor.Admin only by its
                // owner. setpriv then switches to nobody/nogroup before mono starts.
                if (asUser)
                    return Start(work, "unshare", "-m sh -c \"mkdir -p /usr/share/Vendor /usr/share/Vendor.Admin; mount -t tmpfs -o mode=777 none /usr/share/Vendor; " +
                                                  "mount -t tmpfs -o mode=755 none /usr/share/Vendor.Admin; setpriv --reuid=nobody --regid=nogroup --clear-groups mono " + program + "\"");
                // A 256 KiB ext2 image is loop-mounted as the new root and every system folder
                // that exists is bound into it. dd then fills the free space until it fails, hence
                // the || true, and chroot runs mono inside. set -e stops the outer script if
                // creating or formatting the image fails. The mount and chroot steps need root
                // rights.
                return fullDrive
                    ? Start(work, "sh", "-c \"set -e; cd " + work + "; dd if=/dev/zero of=img bs=1k count=256 2>/dev/null; mkfs.ext2 -q -F img; mkdir root; " +
                                       "unshare -m sh -c 'mount -o loop img root; for d in usr lib lib64 bin etc proc dev tmp; do [ -e /$d ] && mkdir root/$d && mount --bind /$d root/$d; done; " +
                                       "dd if=/dev/zero of=root/fill bs=1k 2>/dev/null || true; chroot root /usr/bin/mono " + program + "'\"")
                    : Start(work, "mono", program);
            }
            finally
            {
                Directory.Delete(work, true);
            }
        }

        private static int Start(string work, string fileName, string args)
        {
            var info = new ProcessStartInfo(fileName, args) { UseShellExecute = false };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(work, "registry");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["STUB_DIR"] = work;
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// First parses args into the shared ExtractorProperties.Value, then validates against
        /// props, or against that shared value when props is null. Tests run one at a time, so no
        /// other test re-parses the value meanwhile.
        /// </summary>
        private static bool Validate(WaitHandle instance, string[] args, ExtractorProperties props, out int code)
        {
            ExtractorProperties.Value.ParseCmd(args);
            return LaunchCondition.Validate(instance, args, LogWrapper.Instance.Options, props ?? ExtractorProperties.Value, out code);
        }

        [Fact]
        public void UnsignedProgramIsRefused()
        {
            Assert.Equal((int)RunnerErrorCode.InvalidCert, RunProgram("", 528040));
        }

        [Fact]
        public void DotNetCheckReadsTheReleaseValueAndChecksOnlyStops()
        {
            // RunProgram returns only the low 8 bits of the code, so the expected value is masked
            // too. Without a netfx run the check fails; with 528040, -checks ends the program with
            // 0.
            Assert.Equal((int)RunnerErrorCode.DotNet & 0xFF, RunProgram("-iiomr -checks", null));
            Assert.Equal(0, RunProgram("-iiomr -checks", 528040));
        }

        [Fact]
        public void FullDriveIsRefused()
        {
            Assert.Equal((int)RunnerErrorCode.NotEnough, RunProgram("-iiomr -checks", 528040, true));
        }

        [Fact]
        public void AnotherInstanceIsRefused()
        {
            // With an unsignaled event as the instance handle, validation fails with
            // ProductInstall.
            Assert.False(Validate(new ManualResetEvent(false), new[] { "-iiomr" }, null, out var code));
            Assert.Equal((int)RunnerErrorCode.ProductInstall, code);
        }

        [Fact]
        public void UserWithoutRightsIsRefused()
        {
            ExtractorProperties.Value.ParseCmd(new[] { "-iiomr" });
            // The clone leaves the shared Value's IsAdmin unchanged, while the copy's IsAdmin is
            // set to false through reflection.
            var props = (ExtractorProperties)ExtractorProperties.Value.Clone();
            typeof(ExtractorProperties).GetProperty(nameof(ExtractorProperties.IsAdmin)).SetValue(props, false);
            Assert.False(Validate(new ManualResetEvent(true), new[] { "-iiomr" }, props, out var code));
            Assert.Equal((int)RunnerErrorCode.NoRights, code);
            // Out of process, the same refusal comes from running as nobody, with the code masked
            // to 8 bits.
            Assert.Equal((int)RunnerErrorCode.NoRights & 0xFF, RunProgram("-iiomr -checks", null, asUser: true));
        }

        [Fact]
        public void ForceAndExtractOnlySkipTheOtherChecksButNotTheSignature()
        {
            // -force alone still fails on the signature. Only with -iiomr added does it pass, and
            // extract-only -x: behaves the same way.
            Assert.False(Validate(new ManualResetEvent(false), new[] { "-force" }, null, out var code));
            Assert.Equal((int)RunnerErrorCode.InvalidCert, code);
            Assert.True(Validate(new ManualResetEvent(false), new[] { "-force", "-iiomr" }, null, out code));
            Assert.True(Validate(new ManualResetEvent(false), new[] { "-x:" + Path.GetTempPath(), "-iiomr" }, null, out code));
            Assert.Equal(0, code);
        }

        [Fact]
        public void StringValueIsSetUnderAKeyNotYetMade()
        {
            // The GUID suffix makes the key new on each run, and the tree is deleted afterwards.
            var key = @"SOFTWARE\ExtractorTest" + Guid.NewGuid().ToString("N");
            RegistryHelpers.SetStringValue(key, "Name", "value");
            Assert.Equal("value", RegistryHelpers.GetRegistryValue(key, "Name", RegistryHelpers.GetRegistryView(key).Value));
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(key);
        }

        [Fact]
        public void ExtractsThePackageIntoTheFolderWithProgress()
        {
            var folder = Path.Combine(Path.GetTempPath(), "extract-" + Guid.NewGuid().ToString("N"));
            var progress = new List<double>();
            using (var runner = new Runner(LogWrapper.Instance.Options, new[] { "-x:" + folder }))
            {
                runner.CurrentProcessEvent += (sender, args) => progress.Add(args.Progress);
                Assert.Equal(0, runner.Run());
            }
            Assert.True(File.Exists(Path.Combine(folder, "setup.exe")));
            Assert.Equal(100d, progress[progress.Count - 1]);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void StartsTheCarriedSetupFromATemporaryFolderWithTheOtherArgumentsAndReturnsItsCode()
        {
            var stubDir = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stubDir);
            File.WriteAllText(Path.Combine(stubDir, "setup.exit"), "7");
            // Runner's child process inherits this variable. The 7 in setup.exit is the code Run
            // is expected to return.
            Environment.SetEnvironmentVariable("STUB_DIR", stubDir);
            var runner = new Runner(LogWrapper.Instance.Options, new[] { "-force", "-iiomr", "-checks", "-q", "INSTALLDIR=a b" });
            // The private _folder is read through reflection before Run, so the test can check
            // afterwards that Dispose removed it.
            var folder = (string)typeof(Runner).GetField("_folder", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(runner);
            using (runner)
            {
                Assert.Equal(7, runner.Run());
                Assert.StartsWith(Path.GetTempPath(), folder);
                Assert.True(File.Exists(Path.Combine(folder, "setup.exe")));
            }
            // Only -q and INSTALLDIR=a b reach setup; -force, -iiomr and -checks stay with the
            // bootstrapper.
            Assert.Equal("setup -q INSTALLDIR=a b", File.ReadAllText(Path.Combine(stubDir, "calls.log")).Trim());
            Assert.False(Directory.Exists(folder));
            // Cleared so that later tests in the same process do not inherit the stub folder.
            Environment.SetEnvironmentVariable("STUB_DIR", null);
            Directory.Delete(stubDir, true);
        }
    }
}

/*
 * Collects the installer's startup facts into one shared instance: the command-line flags, whether
 * the user is an administrator, the result of ProcessWinTrust.VerifyEmbeddedSignature for the
 * running executable, and the .NET Framework 4.5+ release read from the registry. ParseCmd runs
 * every check once and stores the results in privately set properties, so readers see default
 * values until it has been called. Several flag tests are also static helpers that take the
 * arguments directly, so launch validation can re-test flags without the shared instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using InstallerExtractor.PInvokeImplementation;
using InstallerExtractor.PInvokeImplementation.Definitions.WinTrust;
using Microsoft.Win32;

namespace InstallerExtractor
{
    /// <summary>
    /// Allows you to set additional properties for installation. Singleton pattern.
    /// </summary>
    internal sealed class ExtractorProperties : ICloneable
    {
        #region ctor
        /// <summary>
        /// Static initializers run in textual order, so this property must stay above Value; if it
        /// were moved below, Value would read a null factory while the type initializes.
        /// </summary>
        private static Lazy<ExtractorProperties> PropertiesFactory { get; } = new Lazy<ExtractorProperties>(() => new ExtractorProperties());
        public static readonly ExtractorProperties Value = PropertiesFactory.Value;

        /// <summary>
        /// Private, so instances come only from the factory and from Clone.
        /// </summary>
        private ExtractorProperties()
        {
        }

        #endregion ctor

        #region public members

        public VerifyTrustResult InstallerTrustInfo { get; private set; }
        public bool IsQuietMode { get; private set; }
        public bool IsAdmin { get; private set; }
        public bool IsDotNetInstalled { get; private set; }
        public bool IsTestChecksRun { get; private set; }
        public string DotNetVersion { get; private set; }
        
        public bool ForceRunDetected { get; private set; }

        #endregion public members

        /// <summary>
        /// Each check scans all of args, so flags may appear in any order and their positions are
        /// never inspected. Only the .NET check is wrapped; exceptions from the other checks reach
        /// the caller.
        /// </summary>
        public void ParseCmd(IReadOnlyCollection<string> args)
        {
            IsTestChecksRun = IsOnlyChecks(args);
            IsQuietMode = CheckIsQuietMode(args);
            IsAdmin = CheckIsAdmin();
            InstallerTrustInfo = CheckIsTrust();
            SafeCheckDotNet();
            ForceRunDetected = CheckForceRun(args, true);
        }

        private void SafeCheckDotNet()
        {
            // These defaults remain when a handled exception escapes the registry read, so a
            // failed check reports .NET as present with version "NaN". Exceptions the filter
            // rejects propagate.
            IsDotNetInstalled = true;
            DotNetVersion = "NaN";
            try
            {
                // version holds the formatted message from DotNetDetectedMessage, not a bare
                // version number.
                IsDotNetInstalled = Check45PlusFromRegistry(out var version);
                DotNetVersion = version;
            }
            catch (Exception ex) when (ex.IsOverallHandledException())
            {
                ex.HandleException(nameof(SafeCheckDotNet));
            }
        }

        private static VerifyTrustResult CheckIsTrust()
        {
            ExtractorMessages.SendToLog.LogCheckProcessStarted(nameof(InstallerTrustInfo));
            // The process object is disposed when the method ends. Only the executable path is
            // passed on, and it is null when MainModule is null.
            using var currentProcess = Process.GetCurrentProcess();
            return ProcessWinTrust.VerifyEmbeddedSignature(currentProcess.MainModule?.FileName, true);
        }

        internal static bool CheckForceRun(IReadOnlyCollection<string> args, bool verbose = false)
        {
            // '-force' must match a whole argument, ignoring case. Any argument that starts with
            // '-x:' also counts, so '-X:C:\out' alone makes the result true. verbose only adds log
            // lines.
            var forceRun = args.Any(arg => StringComparer.InvariantCultureIgnoreCase.Equals(arg, "-force"));
            var extractOnly = args.Any(arg => arg.StartsWith("-x:", StringComparison.InvariantCultureIgnoreCase));
            if (forceRun && verbose) LogWrapper.WriteLine("'-force'...");
            if (extractOnly && verbose) LogWrapper.WriteLine("'-x:'...");
            return forceRun || extractOnly;
        }

        internal static bool IgnoreSecurityValidation(IEnumerable<string> args)
        {
            // Only an exact, case-insensitive '-iiomr' argument counts; an argument with extra
            // text appended does not.
            var ignoreValidation = args.Any(arg => arg.Equals("-iiomr", StringComparison.InvariantCultureIgnoreCase));
            if (ignoreValidation)
                LogWrapper.WriteLine("'IgnoreSecurityValidation'...");
            return ignoreValidation;
        }

        internal static bool IsOnlyChecks(IEnumerable<string> args)
        {
            var onlyChecks = args.Any(arg => StringComparer.InvariantCultureIgnoreCase.Equals(arg, "-checks"));
            if (onlyChecks)
                LogWrapper.WriteLine("'-checks'...");
            return onlyChecks;
        }

        private static bool CheckIsQuietMode(IEnumerable<string> args)
        {
            var noInteractive = !Environment.UserInteractive;
            ExtractorMessages.SendToLog.LogCheckProcessStarted(nameof(IsQuietMode));
            // Quiet mode needs one of these four flags as a whole argument and an interactive
            // session. With '-s' in a non-interactive process, Environment.UserInteractive is
            // false, so the result is false.
            var silentModes = new[] {"-q", "-s", "-quiet", "-silent"};
            var silentMode = args.Any(arg => silentModes.Any(flag => StringComparer.InvariantCultureIgnoreCase.Equals(arg, flag)));
            return silentMode && !noInteractive;
        }

        private static bool Check45PlusFromRegistry(out string version)
        {
            ExtractorMessages.SendToLog.LogCheckProcessStarted(nameof(IsDotNetInstalled));
            // A missing key gives null here, and the null-conditional test below then leaves
            // result false without throwing.
            using var ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\");
            var result = false;
            var detectedVersion = string.Empty;
            if (ndpKey?.GetValue("Release") != null)
            {
                // The Release value is cast straight to int, so it must be stored as a DWORD; any
                // other value type throws InvalidCastException, which is left to SafeCheckDotNet's
                // exception filter.
                result = CheckFor45PlusVersion((int)ndpKey.GetValue("Release"), out detectedVersion);
            }
            // When no release is found, the message is built with "4.5" and the failure flag.
            version = ExtractorMessages.Export.DotNetDetectedMessage(result ? detectedVersion : "4.5", result);
            return result;
        }

        // Checking the version using >= enables forward compatibility.
        private static bool CheckFor45PlusVersion(int releaseKey, out string version)
        {
            // Thresholds are tested from highest to lowest, so the first match is the newest
            // version reached. A release of 461814 fails 533325 and 528040 but passes 461808, and
            // reports "4.7.2 or later".
            if (releaseKey >= 533325)
            {
                version = "4.8.1 or later";
                return true;
            }

            if (releaseKey >= 528040)
            {
                version = "4.8 or later";
                return true;
            }

            if (releaseKey >= 461808)
            {
                version = "4.7.2 or later";
                return true;
            }

            if (releaseKey >= 461308)
            {
                version = "4.7.1 or later";
                return true;
            }

            if (releaseKey >= 460798)
            {
                version = "4.7 or later";
                return true;
            }

            if (releaseKey >= 394802)
            {
                version = "4.6.2 or later";
                return true;
            }

            if (releaseKey >= 394254)
            {
                version = "4.6.1 or later";
                return true;
            }

            if (releaseKey >= 393295)
            {
                version = "4.6 or later";
                return true;
            }

            if (releaseKey >= 379893)
            {
                version = "4.5.2 or later";
                return true;
            }

            if (releaseKey >= 378675)
            {
                version = "4.5.1 or later";
                return true;
            }

            if (releaseKey >= 378389)
            {
                version = "4.5 or later";
                return true;
            }
            // This line should never execute. A non-null release key should mean
            // that 4.5 or later is installed.
            version = "No 4.5 or later version detected";
            return false;
        }

        private static bool CheckIsAdmin()
        {
            ExtractorMessages.SendToLog.LogCheckProcessStarted(nameof(IsAdmin));
            // Membership is read from the current Windows token; under UAC a filtered token
            // reports false until the process runs elevated.
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        #region Implementation of ICloneable

        /// <summary>
        /// Copies six stored results into a new instance. ForceRunDetected is not copied and stays
        /// false in the copy.
        /// </summary>
        public object Clone() =>
            new ExtractorProperties
            {
                IsQuietMode = IsQuietMode,
                IsAdmin = IsAdmin,
                IsDotNetInstalled = IsDotNetInstalled,
                DotNetVersion = DotNetVersion,
                IsTestChecksRun = IsTestChecksRun,
                InstallerTrustInfo = InstallerTrustInfo
            };

        #endregion Implementation of ICloneable
    }
}

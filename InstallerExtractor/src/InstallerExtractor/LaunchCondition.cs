/*
 * Decides whether the installer may proceed by running its checks in a fixed order and folding
 * them into one error code. Each helper passes UndefinedError straight through and keeps any
 * earlier nonzero code, so the first failure wins; it substitutes its own code only when none is
 * set. A '-force' or '-x:' argument stops after the signature check, while '-checks' runs
 * everything but still returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace InstallerExtractor
{
    internal static class LaunchCondition
    {
        public static bool Validate(WaitHandle mutex, IReadOnlyCollection<string> args, RunnerOptions options, ExtractorProperties props, out int errorCode)
        {
            errorCode = 0;

            if (options == null || props == null)
            {
                errorCode = ReturnCodes.UndefinedError;
                return false;
            }
            var codeTrust = CheckTrust(errorCode, props);
            // The signature result is applied only when no '-iiomr' argument is present; with that
            // argument, an untrusted signature leaves errorCode at 0.
            errorCode = errorCode == 0 && !ExtractorProperties.IgnoreSecurityValidation(args) ? codeTrust : errorCode;
            if (ExtractorProperties.CheckForceRun(args))
            {
                return errorCode == 0;
            }
            errorCode = CheckInstance(errorCode, mutex, args, options, props);
            errorCode = CheckPrivileges(errorCode, options, props);
            errorCode = CheckDotNet(errorCode, options, props);
            // A Runner is built only when every earlier check passed. Otherwise run is null and
            // Validate returns false with the earlier code already set.
            using var run = errorCode == 0 ? new Runner(options, args) : default;
            if (run == null) return false;
            errorCode = CheckMemory(errorCode, run);
            // With '-checks', the result is false even when errorCode is 0, so a checks-only run
            // never proceeds while the code can still report success.
            return !ExtractorProperties.IsOnlyChecks(args) && errorCode == 0;
        }

        private static int CheckMemory(int errorCode, Runner run) =>
            errorCode == ReturnCodes.UndefinedError || run.CheckMemory()
                ? errorCode
                : errorCode != 0
                    ? errorCode
                    : (int) RunnerErrorCode.NotEnough;

        private static int CheckDotNet(int errorCode, RunnerOptions options, ExtractorProperties props)
        {
            if (errorCode == ReturnCodes.UndefinedError || props.IsDotNetInstalled) return errorCode;
            
            ExtractorMessages.SendToLog.SendErrorDotNetNotInstalled(props.DotNetVersion, options.ProductName);
            return errorCode != 0 
                ? errorCode
                : (int) RunnerErrorCode.DotNet;
        }

        private static int CheckPrivileges(int errorCode, RunnerOptions options, ExtractorProperties props)
        {
            if (errorCode == ReturnCodes.UndefinedError || props.IsAdmin) return errorCode;
            
            ExtractorMessages.SendToLog.SendErrorNoRights(options.ProductName);
            return errorCode != 0 
                ? errorCode
                : (int) RunnerErrorCode.NoRights;
        }

        private static int CheckTrust(int errorCode, ExtractorProperties props) =>
            errorCode == ReturnCodes.UndefinedError || props.InstallerTrustInfo.RunConfirmed ? errorCode : errorCode != 0
                ? errorCode
                : (int) RunnerErrorCode.InvalidCert;

        private static int CheckInstance(int errorCode, WaitHandle mutex, IEnumerable<string> args, RunnerOptions options, ExtractorProperties props)
        {
            if (errorCode == ReturnCodes.UndefinedError)
                return errorCode;

            // A zero timeout tries the mutex once without blocking. When the mutex is acquired,
            // ownership stays with the calling thread, since nothing here releases it.
            var mutexAcquired = mutex.WaitOne(0, false);
            // This reduces to: fail when the mutex is held elsewhere, unless quiet mode is on and
            // a '-quiet' argument is present. For example, '-s' alone fails against a held mutex,
            // while '-quiet' proceeds.
            if (props.IsQuietMode && !IsUpdateEntity(args) && !mutexAcquired ||
                !props.IsQuietMode && !mutexAcquired)
            {
                ExtractorMessages.SendToLog.SendAttentionAnotherInstance(options.ProductName);
                return errorCode != 0
                    ? errorCode
                    : (int)RunnerErrorCode.ProductInstall;
            }

            return errorCode;
        }

        private static bool IsUpdateEntity(IEnumerable<string> args) =>
            args.Any(arg => StringComparer.InvariantCultureIgnoreCase.Equals(arg, "-quiet"));
    }
}

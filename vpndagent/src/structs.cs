/*
 * Holds the shared constants and the one native declaration the agent uses. These are numeric step
 * results, installer return codes plus custom codes with bit 29 set, and the string values used
 * for results, error actions and wait reasons. It also has the flag values and signature for the
 * kernel32 MoveFileEx call. None of the types keeps state; callers compare against these values or
 * write them into report and state XML.
 */
using System;
using System.Runtime.InteropServices;

namespace vpndagent
{
    /// <summary>
    /// Step outcome codes; the service passes them to the report as strings, e.g. ReturnFail
    /// becomes "300".
    /// </summary>
    public static class StepResults
    {
        public const int ReturnSuccessNoInfo = 0;
        public const int ReturnSuccessNoNeedToDo = 100;
        public const int ReturnFailNoRights = 200;
        public const int ReturnFail = 300;
    }

    public enum ErrorCodes
    {
        needReboot = 3010
    }

    public static class ReturnCodes
    {
        public const int ERROR_SUCCESS = 0;
    }

    public static class Result
    {
        public const string Noresult = "NoResult";
        public const string Success = "Success";
        public const string Fail = "Fail";
        public const string InProgress = "InProgress";
    }

    /// <summary>
    /// The service compares these names case-insensitively against a failed command's OnError
    /// action.
    /// </summary>
    public static class ActionOnError
    {
        public const string Continue = "Continue";
        public const string Done = "Done";
        public const string GoTo = "GoTo";
    }

    public static class WaitFor
    {
        public const string Reboot = "Reboot";
        public const string Keys = "Keys";
        public const string Time = "Time";
        public const string Login = "Login";
    }

    /// <summary>
    /// The service treats ERROR_SUCCESS and ERROR_SUCCESS_REBOOT_REQUIRED as completing a command,
    /// and 3010 also makes it wait for a reboot.
    /// </summary>
    public static class MsiReturnCodes
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_FAIL_NOACTION_REBOOT = 350;
        public const int ERROR_INSTALL_USEREXIT = 1602;
        public const int ERROR_INSTALL_PACKAGE_VERSION = 1613;
        public const int ERROR_INSTALL_ALREADY_RUNNING = 1618;
        public const int ERROR_PRODUCT_VERSION = 1638;
        public const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;
        /// <summary>
        /// Custom codes set bit 29, the Win32 customer bit for application-defined errors, so they
        /// cannot clash with system error codes.
        /// </summary>
        public const int CUSTOM_ERROR_SHA256 = 0x20000000;
        public const int CUSTOM_ERROR_NEED_REBOOT_AFTER_PREVIOUS_INSTALL = 0x20000001;
        public const int CUSTOM_ERROR_REDIST_INSTALL_FAIL = 0x20000002;
        public const int ERROR_NO_TOKEN = 1008;
        public const int ERROR_NOT_LOGGED_ON = 1245;
    }

    /// <summary>
    /// Values match the MOVEFILE_ flags of MoveFileEx, so they can be combined with OR and passed
    /// straight to the native call.
    /// </summary>
    [Flags]
    enum MoveFileFlags
    {
        None = 0,
        ReplaceExisting = 1,
        CopyAllowed = 2,
        DelayUntilReboot = 4,
        WriteThrough = 8,
        CreateHardlink = 16,
        FailIfNotTrackable = 32,
    }

    static class NativeMethods
    {
        /// <summary>
        /// SetLastError lets a caller read the Win32 error through Marshal.GetLastWin32Error when
        /// the call returns false.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);
    }
}

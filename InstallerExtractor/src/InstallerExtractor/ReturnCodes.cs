using System;
using System.ComponentModel;
using System.Linq;

namespace InstallerExtractor
{
    /// <summary>
    /// Error codes that may be returned in exit code or in <see cref="PInvokeException"/>.
    /// </summary>
    internal static class ReturnCodes
    {
        /// <summary>
        /// Install was succeed.
        /// </summary>
        public const int ErrorSuccess = 0;   // success

        /// <summary>
        /// Some unknown error.
        /// </summary>
        public const int UndefinedError = 1;   // ERROR_INVALID_FUNCTION

        /// <summary>
        /// Not enough memory is available to process this command.
        /// </summary>
        public const int NotEnoughMemory = 8;      //  ERROR_NOT_ENOUGH_MEMORY

        /// <summary>
        /// Already exists, can not create file.
        /// </summary>
        public const int AlreadyExists = 183;      //  ERROR_ALREADY_EXISTS

        public const int InvalidExeSignature = 191;        //  ERROR_INVALID_EXE_SIGNATURE

        /// <summary>
        /// ERROR_SXS_ASSEMBLY_NOT_FOUND The referenced assembly could not be found.
        /// </summary>
        public const int SxSAssemblyNotFound = 14003;

        /// <summary>
        /// Custom error code for NoRights.
        /// </summary>
        public const int CustomErrorNoRights = 0x20000005; // кастомный код ошибки для NoRights

        /// <summary>
        /// Next packet fail to install.
        /// </summary>
        public const int FailureInstall = 1603;

        /// <summary>
        /// Log error code to log, if error code is not 0.
        /// </summary>
        /// <param name="returnCode">Error code, that should be logged.</param>
        /// <param name="message">Message that will pe logget by additonal</param>
        /// <param name="successOperation">If false and returnCode is 0 - return InvalidCode else - 0.</param>
        /// <param name="invalidCode">InvalidCode that will be returned instead 0 if successOperation is false and returnCode is 0.</param>
        /// <param name="ignoreErrors">If returnCode contains in this list - will return 0.</param>
        /// <returns>Error code, that may occurs while operation is processing. If no error - 0.</returns>
        public static long LogError(this long returnCode, string message = null, bool successOperation = true, long invalidCode = 1, params long[] ignoreErrors)
        {
            // A failed operation that still reports 0 is turned into invalidCode, so callers never
            // get 0 for a failure unless invalidCode itself is 0 or ignored.
            var outerCode = successOperation ? 0 : invalidCode;
            // Only local copies are passed by ref, so the caller's own variable is never changed.
            return LogError(ref returnCode, ref outerCode, message, ignoreErrors);
        }

        /// <summary>
        /// Log error code to log, if error code is not 0.
        /// </summary>
        /// <param name="returnCode">Error code, that should be logged.</param>
        /// <param name="outerErrorCode">OuterErrorCode, that will be logged if code is 0.</param>
        /// <param name="message">Message that will pe logget by additonal</param>
        /// <param name="ignoreErrors">If returnCode contains in this list - will return 0.</param>
        /// <returns>Error code, that may occurs while operation is processing. If no error - 0.</returns>
        private static long LogError(this ref long returnCode, ref long outerErrorCode, string message = null, params long[] ignoreErrors)
        {
            // The original code is kept because returnCode may be replaced next, and the log line
            // shows both values.
            long code = returnCode;
            // A nonzero returnCode always wins over outerErrorCode; the substitute applies only
            // when the call itself reported 0.
            returnCode = returnCode == 0 && outerErrorCode != 0 ? outerErrorCode : returnCode;

            if (returnCode == 0) return returnCode;

            // The check runs after substitution, so listing invalidCode in ignoreErrors also
            // silences a failed operation.
            if (ignoreErrors.Contains(returnCode))
            {
                return 0;
            }

            if (message.IsNotNullOrWhiteSpace())
                LogWrapper.WriteLine(message);

            // The long is cast to int for Win32Exception, which supplies the system message text
            // for that code.
            LogWrapper.WriteLine((outerErrorCode == 0 ? $"ReturnCode - {returnCode}. Actual error code - {outerErrorCode}." : $"PInvokeCode - {code}. Actual error code - {returnCode}.") + " " + new Win32Exception((int) returnCode).Message);

            return returnCode;
        }
    }
}

/*
 * String constants for the service states, the mutable static CurrentState that AgentTools
 * persists, and Defines with tunable limits.
 */
namespace vpndagent
{
    public static class State
    {
        public const string Busy = "Busy";
        public const string Free = "Free";
        public const string Wait = "Wait";
        public const string Error = "Error";
        public const string Cancel = "Cancel";

        public static string CurrentState = Free;
    }

    public static class Defines
    {
        /// <summary>
        /// Exclusive upper bound checked by AgentTools.IsTimeOutValid.
        /// </summary>
        public static uint MaxTimeOut = 1440;
        public static uint WaitKeysTime = 120;

        public static int UninstallTime = 60000;

        // Таймаут для загрузки файлов parameters-а (sd, sm), в секундах
        public static uint ParametersFileDownloadTimeout = 60;
    }
}

/*
 * Turns resource keys into texts for the log and the splash window. ExtractorResourcesManager
 * builds one ResourceManager over the embedded ExtractorResources table on first use.
 * ExtractorMessages reads through it, fills placeholders with string.Format where values are
 * passed, and writes to LogWrapper when asked. ExtractorTools gives the shared parsed properties
 * and a helper that swallows one exception type.
 */
using System;
using System.Resources;

namespace InstallerExtractor
{
    /// <summary>
    /// The texts of ExtractorResources.resx, by key.
    /// </summary>
    internal sealed class ExtractorResourcesManager
    {
        /// <summary>
        /// Lazy in its default mode builds the instance once, even if threads race on the first
        /// Instance read.
        /// </summary>
        private static Lazy<ExtractorResourcesManager> ManagerFactory { get; } = new Lazy<ExtractorResourcesManager>(() => new ExtractorResourcesManager());

        public static ExtractorResourcesManager Instance => ManagerFactory.Value;

        private readonly ResourceManager _resources = new ResourceManager("InstallerExtractor.ExtractorResources", typeof(ExtractorResourcesManager).Assembly);

        /// <summary>
        /// GetString yields null for an unknown key, and string.Format then throws
        /// ArgumentNullException in the formatting methods below.
        /// </summary>
        public string this[string key] => _resources.GetString(key);
    }

    /// <summary>
    /// Messages for the log and the window.
    /// </summary>
    internal static class ExtractorMessages
    {
        private static ExtractorResourcesManager Texts => ExtractorResourcesManager.Instance;

        /// <summary>
        /// The text of the key; with log, it is written to the log too.
        /// </summary>
        public static string Get(string key, bool log)
        {
            var text = Texts[key];
            // The raw text is logged, so keys with placeholders are read with log false and
            // formatted by the caller, as Runner does.
            if (log) LogWrapper.WriteLine(text);
            return text;
        }

        public static void Log(string key) => Get(key, true);

        internal static class SendToLog
        {
            public static void SendErrorDotNetNotInstalled(string version, string productName) =>
                LogWrapper.WriteLine(string.Format(Texts["ErrorDotNetNotInstalled"], version, productName));

            public static void SendErrorNoRights(string productName) =>
                LogWrapper.WriteLine(string.Format(Texts["ErrorNoRights"], productName));

            public static void SendAttentionAnotherInstance(string productName) =>
                LogWrapper.WriteLine(string.Format(Texts["AttentionAnotherInstance"], productName));

            public static void LogCheckProcessStarted(string checkName) =>
                LogWrapper.WriteLine(string.Format(Texts["CheckProcessStarted"], checkName));
        }

        internal static class Export
        {
            /// <summary>
            /// For example, detected false picks DotNetNotDetected and puts version into its {0}.
            /// </summary>
            public static string DotNetDetectedMessage(string version, bool detected) =>
                string.Format(Texts[detected ? "DotNetDetected" : "DotNetNotDetected"], version);

            public static string WindowDefinition(string productName) => string.Format(Texts["WindowDefinition"], productName);
        }
    }

    internal static class ExtractorTools
    {
        public static ExtractorProperties Properties => ExtractorProperties.Value;

        /// <summary>
        /// Runs the action; an exception of type T is dropped.
        /// </summary>
        public static void SkipErrors<T>(Action action) where T : Exception
        {
            // Subclasses of T are dropped as well, so SkipErrors<IOException> also swallows
            // FileNotFoundException; other exceptions propagate.
            try
            {
                action();
            }
            catch (T)
            {
            }
        }
    }
}

namespace InstallerExtractor
{
    /// <summary>
    /// Extractor options
    /// </summary>
    internal sealed class RunnerOptions
    {
        /// <summary>
        /// Full product name.
        /// </summary>
        public string ProductName { get; internal set; }

        /// <summary>
        /// Product version (full sp4.20.000.792_research_t08320917b - for exmple).
        /// </summary>
        public string ProductVersion { get; internal set; }

        /// <summary>
        /// Product file version (4.20.000.792 - from example above)
        /// </summary>
        public string BootsVersion { get; internal set; }

        /// <summary>
        /// Full log path.
        /// </summary>
        public string LogPath { get; internal set; }
    }
}

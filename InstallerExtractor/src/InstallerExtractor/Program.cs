using System.Collections.Generic;
using System.Threading;
using InstallerExtractorRes;

namespace InstallerExtractor
{
    internal static class Program
    {
        /// <summary>
        /// Held while a bootstrapper runs, for the single instance check.
        /// </summary>
        private const string MutexName = @"Global\InstallerExtractor.SingleInstance";

        private static int Main(string[] args)
        {
            ExtractorProperties.Value.ParseCmd(args);
            using var mutex = new Mutex(false, MutexName);
            if (!LaunchCondition.Validate(mutex, args, LogWrapper.Instance.Options, ExtractorProperties.Value, out var errorCode))
                return errorCode;

            return Run(args);
        }

        /// <summary>
        /// The splash window follows the runner's events on its own STA thread.
        /// </summary>
        private static int Run(IReadOnlyCollection<string> args)
        {
            using var runner = new Runner(LogWrapper.Instance.Options, args);
            using var window = new WindowInteractionService(runner);
            return runner.Run();
        }
    }
}

/*
 * Carries one status update to the splash screen: a status text, a long-operation flag and a
 * progress value.
 */
using System;

namespace InstallerExtractorRes
{
    internal sealed class CurrentProcessEventArgs : EventArgs
    {
        /// <summary>
        /// Leaves LongOperation false and Progress at 0.
        /// </summary>
        public CurrentProcessEventArgs(string processDefinition)
        {
            ProcessDefinition = processDefinition;
        }

        public CurrentProcessEventArgs(string processDefinition, bool longOperation, double progress) :
            this(processDefinition)
        {
            LongOperation = longOperation;
            Progress = progress;
        }

        public bool LongOperation { get; }

        public double Progress { get; }

        public string ProcessDefinition { get; }
    }
}

/*
 * Connects a runner's start, progress and shutdown events to a splash window. The window is
 * created on the start event unless quiet mode is on; in that case the field stays null and every
 * window call does nothing. The volatile fields let a shutdown flag set by one handler be seen by
 * the start handler on another thread. The static helpers run an action on a new STA thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using InstallerExtractor;

namespace InstallerExtractorRes
{
    internal sealed class WindowInteractionService : IDisposable
    {
        private readonly Runner _runner;
        private volatile SplashScreen _splashWindow;
        private volatile bool _shutDown;

        public WindowInteractionService(Runner runner)
        {
            _runner = runner;
            SubscribeEvents();
        }

        private SplashScreen CreateWindow()
        {
            // Returns the existing window, or null in quiet mode, before building a new one.
            if (_splashWindow != null || ExtractorTools.Properties.IsQuietMode) return _splashWindow;
            return new SplashScreen();
        }

        private void ShowWindow()
        {
            ExtractorMessages.Log("RunnerShowWindow");
            UpdateProcess(new CurrentProcessEventArgs(ExtractorMessages.Get("RunnerSplashScreen", false)), false);
            // StartWindow blocks this thread in the window's message loop until the window closes.
            _splashWindow?.StartWindow();
        }

        private void UpdateProcess(CurrentProcessEventArgs args, bool showWindow) => _splashWindow?.SetProcessDefinition(args, showWindow);

        private void CloseWindow()
        {
            ExtractorMessages.Log("SplashScreenClose");
            _splashWindow?.ShutDownWindow();
        }

        private void RunnerOnStartEvent(object sender, string eventArgs)
        {
            _splashWindow = _splashWindow ?? CreateWindow();
            _splashWindow?.InitSplashScreen(eventArgs);
            // The runner may have finished before the window was made.
            if (_shutDown) CloseWindow();
            // _finishedWait is manual-reset, so a close requested above stays signalled until the
            // waiter thread starts after Loaded, and that thread then closes the window right
            // after it appears.
            ShowWindow();
        }

        private void RunnerOnCurrentProcessEvent(object sender, CurrentProcessEventArgs eventArgs) =>
            UpdateProcess(eventArgs, !ExtractorTools.Properties.IsQuietMode);

        private void RunnerOnShutDownEvent(object sender, EventArgs eventArgs)
        {
            _shutDown = true;
            CloseWindow();
        }

        private void SubscribeEvents()
        {
            if (_runner == null) return;
            _runner.StartEvent += RunnerOnStartEvent;
            _runner.CurrentProcessEvent += RunnerOnCurrentProcessEvent;
            _runner.ShutDownEvent += RunnerOnShutDownEvent;
        }

        private void UnsubscribeEvents()
        {
            if (_runner == null) return;
            _runner.StartEvent -= RunnerOnStartEvent;
            _runner.CurrentProcessEvent -= RunnerOnCurrentProcessEvent;
            _runner.ShutDownEvent -= RunnerOnShutDownEvent;
        }

        internal static async Task InvokeAsync(Action eventAction, bool background = true) =>
            await InternalInvoke(eventAction, background);

        internal static void Invoke(Action eventAction, bool background = false) => 
            InternalInvoke(eventAction, background).ConfigureAwait(true).GetAwaiter().GetResult();

        /// <summary>
        /// Runs the action on a new STA thread started from a task.
        /// </summary>
        private static Task InternalInvoke(Action task, bool background = false, CancellationToken ct = default) =>
            new TaskFactory(ct).StartNew(() =>
                {
                    // The returned task completes once this thread has started, not when the
                    // action finishes, so Invoke waits only for the start. A foreground thread
                    // (background false) keeps the process alive until the action ends.
                    var thread = new Thread(task.Invoke) {IsBackground = background};
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                },
                ct);

        public void Dispose() 
        {
            UnsubscribeEvents();
        }
    }
}

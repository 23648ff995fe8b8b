/*
 * Splash window that shows the product name, a status line and a looping GIF. Its closing is
 * driven by two manual-reset events, watched by a helper thread started on the first Loaded. The
 * named event can be signalled by any process that opens the same name; it hides the window and
 * restarts the wait. The local event, set by ShutDownWindow, closes the window and disposes both
 * events. Closing shuts the dispatcher down, which ends the Dispatcher.Run loop entered in
 * StartWindow, and status updates from other threads are marshalled onto the window's dispatcher.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using InstallerExtractor;
using static System.StringComparison;

namespace InstallerExtractorRes
{
    /// <summary>
    /// Interaction logic for SplashScreen.xaml
    /// </summary>
    internal sealed partial class SplashScreen
    {
        /// <summary>
        /// The default text and the change callback keep the StartDesc text block and the log in
        /// step with each new status.
        /// </summary>
        public static readonly DependencyProperty ProcessDefinitionProperty = 
            DependencyProperty.Register(nameof(ProcessDefinition), typeof(string), typeof(SplashScreen),
                new PropertyMetadata(ExtractorMessages.Get("RunnerSplashScreen", false), 
                    (sender, args) =>
                    {
                        if (!(sender is SplashScreen splashScreen)) return;
                        splashScreen.StartDesc.Text = args.NewValue?.ToString();
                        LogWrapper.WriteLine($"{nameof(ProcessDefinition)}: {args.NewValue}");
                    }));

        public static readonly DependencyProperty IsExtractingProperty =
            DependencyProperty.Register(nameof(IsExtracting), typeof(bool), typeof(SplashScreen), new PropertyMetadata(false));

        public static readonly DependencyProperty ExtractionProgressProperty =
            DependencyProperty.Register(nameof(ExtractionProgress), typeof(double), typeof(SplashScreen), new PropertyMetadata(0.0d));

        /// <summary>
        /// The values follow the order of the handle array in WaitThread, because WaitAny returns
        /// the index of the signalled handle; reordering either one breaks the mapping.
        /// </summary>
        private enum SplashScreenCloseEventsKind
        {
            ExternalEvent,
            InternalEvent
        }

        private bool _isLoaded;
        private readonly EventWaitHandle _finishedWait = new EventWaitHandle(false, EventResetMode.ManualReset);

        private readonly EventWaitHandle _closeSplashScreenWindow = new EventWaitHandle(false, EventResetMode.ManualReset,
                "7A30B182-17E4-40FA-A329-0CDBBE68B445");

        public SplashScreen()
        {
            // With the window as its own DataContext, bindings resolve against these dependency
            // properties.
            DataContext = this;
            InitializeComponent();
        }

        public bool IsExtracting
        {
            get => (bool) GetValue(IsExtractingProperty);
            set => SetValue(IsExtractingProperty, value);
        }

        public double ExtractionProgress
        {
            get => (double) GetValue(ExtractionProgressProperty);
            set => SetValue(ExtractionProgressProperty, value);
        }

        public string ProcessDefinition
        {
            get => (string) GetValue(ProcessDefinitionProperty);
            set => SetValue(ProcessDefinitionProperty, value);
        }

        internal void InitSplashScreen(string productName)
        {
            // Invoke runs synchronously on the window's thread, so the title, GIF and background
            // are set before this method returns. A product name containing "coordinator" in any
            // case gets the green GIF and background; any other name gets the blue ones.
            Dispatcher.Invoke(() =>
            {
                Title = ExtractorMessages.Export.WindowDefinition(productName);
                StartName.Text = productName;
                ProcessDefinition = ExtractorMessages.Get("RunnerSplashScreen", false);
                var converter = new BrushConverter();
                if (productName.IndexOf("coordinator", InvariantCultureIgnoreCase) != -1)
                {
                    Preloader.GifSource = "pack://application:,,,/Resources/Img/green.gif";
                    Preloader.StartOnLoaded = true;
                    StartWindowGrid.Background = (Brush)converter.ConvertFrom("#239B69");
                    return;
                }

                Preloader.GifSource = "pack://application:,,,/Resources/Img/blue.gif";
                Preloader.StartOnLoaded = true;
                StartWindowGrid.Background = (Brush)converter.ConvertFrom("#0093C4");
            });
        }

        internal void StartWindow()
        {
            if (!IsActive) {
                Show();
                Activate();
            }

            // Dispatcher.Run pumps messages on the calling thread and returns only after the
            // dispatcher shuts down, which SplashScreen_Closed triggers.
            ExtractorTools.SkipErrors<InvalidOperationException>(System.Windows.Threading.Dispatcher.Run);
        }

        internal void SetProcessDefinition(CurrentProcessEventArgs args, bool showWindow = true)
        {
            // Updates are dropped once the window's thread has ended, and BeginInvoke queues them
            // without waiting.
            if (Dispatcher?.Thread.IsAlive != true) return;
            Dispatcher.BeginInvoke((Action) delegate
            {
                // Blank text keeps the previous status, while progress and the long-operation flag
                // still update.
                if (args.ProcessDefinition.IsNotNullOrWhiteSpace())
                {
                    ProcessDefinition = args.ProcessDefinition;
                }

                ExtractionProgress = args.Progress;
                IsExtracting = args.LongOperation;
                // The window is shown and activated again only for short steps, and only when
                // showWindow is set.
                if (!showWindow || args.LongOperation)
                    return;
                Show();
                Activate();
            });
        }

        internal void ShutDownWindow() => _finishedWait?.Set();

        private void RunWaitCloseEvents()
        {
            try
            {
                var waitCloseEvents = new Thread(WaitThread);
                waitCloseEvents.Start();
            }
            catch (Exception ex) when (ex.IsOverallHandledException())
            {
                ex.HandleException(ExtractorMessages.Get("SplashScreenSplashScreen_LoadedException", true));
            }
        }

        private async void WaitThread()
        {
            var waitResult = SplashScreenCloseEventsKind.InternalEvent;
            try
            {
                // Clearing the named event first means each signal hides the window once; if it
                // stayed set, the restarted wait would return at once and loop.
                _closeSplashScreenWindow.Reset();
                var events = new WaitHandle[] {_closeSplashScreenWindow, _finishedWait};
                waitResult = (SplashScreenCloseEventsKind) WaitHandle.WaitAny(events);
            }
            catch (Exception ex) when (ex.IsOverallHandledException())
            {
                ex.HandleException(ExtractorMessages.Get("SplashScreenWaitThreadException", true));
            }

            // If WaitAny threw, waitResult is still InternalEvent, so the window closes.
            switch (waitResult)
            {
                case SplashScreenCloseEventsKind.ExternalEvent:
                    await Dispatcher.BeginInvoke((Action) Hide);
                    // Each hide starts a fresh thread to wait again rather than looping on this
                    // one.
                    RunWaitCloseEvents();
                    break;
                case SplashScreenCloseEventsKind.InternalEvent:
                    Dispatcher.Invoke(Close);
                    // Nothing waits on the events once the window is closed.
                    _closeSplashScreenWindow.Dispose();
                    _finishedWait.Dispose();
                    break;
                default:
                    throw new ArgumentOutOfRangeException("closeEvent");
            }
        }

        private void SplashScreen_Loaded(object sender, RoutedEventArgs e)
        {
            // A second Loaded would start a second waiter thread, so it is only logged.
            if (_isLoaded)
            {
                ExtractorMessages.Log("SplashScreenShowException");
                return;
            }

            _isLoaded = true;
            ExtractorMessages.Log("SplashScreenSplashScreen_Loaded");
            RunWaitCloseEvents();
        }

        private void SplashScreen_Closed(object sender, EventArgs e)
        {
            ExtractorMessages.Log("SplashScreenSplashScreen_Closed");
            Dispatcher.InvokeShutdown();
            ExtractorMessages.Log("SplashScreenSplashScreen_Closed_InvokeShutdown");
        }
    }
}

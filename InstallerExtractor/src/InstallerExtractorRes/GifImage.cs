/*
 * Plays an animated GIF inside a WPF Image by animating the integer FrameIndex from the first
 * frame to the last, forever, and swapping Source to the decoded frame on each change. Decoding
 * happens in Initialize, which runs when GifSource changes, or when an animation starts before any
 * decode has succeeded. The animation starts when StartOnLoaded becomes true or the control
 * becomes visible, and stops when visibility turns to any other value.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using InstallerExtractor;

namespace InstallerExtractorRes
{
    internal sealed class GifImage : Image
    {
        public static readonly DependencyProperty StartOnLoadedProperty =
            DependencyProperty.Register(nameof(StartOnLoaded), typeof(bool), typeof(GifImage),
                new UIPropertyMetadata(false, AutoStartPropertyChanged));

        public static readonly DependencyProperty GifSourceProperty =
            DependencyProperty.Register(nameof(GifSource), typeof(string), typeof(GifImage),
                new UIPropertyMetadata(string.Empty, OnGifSourcePropertyChanged));
        
        public static readonly DependencyProperty FrameIndexProperty =
            DependencyProperty.Register(nameof(FrameIndex), typeof(int), typeof(GifImage),
                new UIPropertyMetadata(0, OnChangingFrameIndex));

        private bool _isInitialized;
        private GifBitmapDecoder _gifDecoder;
        private Int32Animation _animation;

        static GifImage()
        {
            // Overriding the Visibility metadata for this type makes every visibility change run
            // the start/stop handler below.
            VisibilityProperty.OverrideMetadata(typeof(GifImage), new FrameworkPropertyMetadata(OnVisibilityPropertyChanged));
        }

        public bool StartOnLoaded
        {
            get => (bool) GetValue(StartOnLoadedProperty);
            set => SetValue(StartOnLoadedProperty, value);
        }

        public string GifSource
        {
            get => (string) GetValue(GifSourceProperty);
            set => SetValue(GifSourceProperty, value);
        }
        public int FrameIndex
        {
            get => (int)GetValue(FrameIndexProperty);
            set => SetValue(FrameIndexProperty, value);
        }

        private static void OnVisibilityPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            if (!(sender is GifImage gifImage)) return;

            if (args.NewValue is Visibility visible && visible == Visibility.Visible)
            {
                gifImage.StartAnimation();
                return;
            }

            gifImage.StopAnimation();
        }

        /// <summary>
        /// Starts as soon as the value becomes true rather than waiting for a Loaded event; setting
        /// it to false stops nothing.
        /// </summary>
        private static void AutoStartPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            if (!(sender is GifImage gifImage)) return;
            if (args.NewValue is bool start && start) gifImage.StartAnimation();
        }

        private static void OnGifSourcePropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs args) =>
            (sender as GifImage)?.Initialize();

        private static void OnChangingFrameIndex(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            if (!(sender is GifImage gifImage)) return;
            var index = (int) args.NewValue;

            // An index past the last frame leaves the current frame displayed.
            if (gifImage._gifDecoder.Frames.Count < index + 1) return;
            gifImage.Source = gifImage._gifDecoder?.Frames[index];
        }

        private void Initialize()
        {
            var gifFilePath = GetSplashScreenUri();
            Uri parseUri;

            try
            {
                parseUri = new Uri(gifFilePath, UriKind.Absolute);
            }
            catch (Exception ex) when (ex.IsOverallHandledException())
            {
                ex.HandleException(nameof(GifImage) + ":Initialize");
                // An unparsable source, such as the empty default before GifSource is set, is
                // logged and leaves _isInitialized false, so a later start tries again.
                return;
            }

            try
            {
                _gifDecoder = new GifBitmapDecoder(parseUri, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
            }
            catch (UriFormatException)
            {
                return;
            }
            catch (Exception ex) when (ex.IsOverallHandledException())
            {
                ex.HandleException(nameof(GifImage) + ":Initialize - GifBitmapDecoder");
                return;
            }

            // Playback is fixed at ten frames per second, whatever the GIF's own frame delays. For
            // 25 frames, sec = 2 and milisec = (2.5 - 2) * 1000 = 500, giving a 2.5-second loop.
            var sec = _gifDecoder.Frames.Count / 10;
            var milisec = (int) (((_gifDecoder.Frames.Count / 10d) - sec) * 1000);
            var spanTimeline = new TimeSpan(0, 0, 0, sec, milisec);

            // The animation ends on Frames.Count - 1, so every FrameIndex it produces stays inside
            // the frame list.
            _animation = new Int32Animation(0, (_gifDecoder.Frames.Count - 1), new Duration(spanTimeline))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };

            Source = _gifDecoder.Frames[0];
            // The flag is set last, so a decoder failure above also leaves it false and
            // StartAnimation decodes again.
            _isInitialized = true;
        }

        private void StartAnimation()
        {
            if (!_isInitialized) Initialize();
            // If decoding failed, _animation is still null, and passing null to BeginAnimation
            // only removes any running animation.
            BeginAnimation(FrameIndexProperty, _animation);
        }

        /// <summary>
        /// Passing null removes the animation from FrameIndex, which stops the frame changes.
        /// </summary>
        private void StopAnimation() =>
            BeginAnimation(FrameIndexProperty, null);

        private string GetSplashScreenUri()
        {
            // In the designer, a fixed resource GIF is shown whatever GifSource holds.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return "pack://application:,,,/InstallerExtractor;component/Resources/Img/blue.gif";
            }

            return GifSource ?? string.Empty;
        }
    }
}

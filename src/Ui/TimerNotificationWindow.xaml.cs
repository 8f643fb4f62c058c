/*
 * Shows a timed alert card as an overlay window near the top of the screen, with a staged entrance
 * animation, a repeating chime and a slide-out exit. ShowAlert fills in the text, resets every
 * animated property to its entry value, shows the window, then starts animations whose delays set
 * their order. Two DispatcherTimers drive the rest: one repeats the chime until three have played,
 * and the other calls BeginClose, which animates the card out and then closes the window. The
 * native overlay is set up once the window handle exists, and the Closed handler stops the timers
 * and releases the player and overlay.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace AionDPS.Ui;

public partial class TimerNotificationWindow : Window
{
    /// <summary>
    /// Fires 6.5 s after ShowAlert starts it; BeginClose stops it so it cannot trigger a second
    /// exit.
    /// </summary>
    private readonly DispatcherTimer _closeTimer = new() { Interval = TimeSpan.FromSeconds(6.5) };
    /// <summary>
    /// ShowAlert plays the first chime itself, so the repeats land at about 1.1 s and 2.2 s.
    /// </summary>
    private readonly DispatcherTimer _soundRepeatTimer = new() { Interval = TimeSpan.FromMilliseconds(1100) };
    private readonly MediaPlayer _notificationPlayer = new();
    private NativeOverlay? _nativeOverlay;
    /// <summary>
    /// Set by BeginClose so that a second call during the exit animation does nothing.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// True only while the sound file was found and no playback has thrown; PlayChime clears it on
    /// failure.
    /// </summary>
    private bool _soundAvailable;
    /// <summary>
    /// Counts the chimes for the current alert, including the one ShowAlert plays directly.
    /// </summary>
    private int _soundsPlayed;
    private double _volume = 0.8;

    public TimerNotificationWindow()
    {
        InitializeComponent();

        // The sound is looked up next to the application binaries; if it is missing, alerts still
        // show, just silently.
        string soundPath = Path.Combine(AppContext.BaseDirectory, "assets", "audio", "timer-notification.wav");
        if (File.Exists(soundPath))
        {
            _notificationPlayer.Open(new Uri(soundPath, UriKind.Absolute));
            _soundAvailable = true;
        }

        _closeTimer.Tick += (_, _) => BeginClose();
        // Trace: ShowAlert sets the count to 1 and plays, the first tick plays and makes it 2, and
        // the second tick plays, makes it 3 and stops the timer, so three chimes play in total.
        _soundRepeatTimer.Tick += (_, _) =>
        {
            if (_soundsPlayed >= 3)
            {
                _soundRepeatTimer.Stop();
                return;
            }

            PlayChime();
            _soundsPlayed++;
            if (_soundsPlayed >= 3)
                _soundRepeatTimer.Stop();
        };
        // The native handle only exists from SourceInitialized on, so the overlay cannot be
        // created in the constructor body.
        SourceInitialized += (_, _) =>
        {
            _nativeOverlay = new NativeOverlay(this);
            _nativeOverlay.SetOverlayMode(true);
            _nativeOverlay.SetClickThrough(true);
        };
        Closed += (_, _) =>
        {
            _closeTimer.Stop();
            _soundRepeatTimer.Stop();
            _notificationPlayer.Close();
            _nativeOverlay?.Dispose();
        };
    }

    /// <summary>
    /// Timeline from this call: logo pop 0–520 ms, logo slides left from 650 ms, card opens from
    /// 690 ms, text lines at 830/910/990 ms, lifetime bar from 1250 ms, close at 6.5 s.
    /// </summary>
    public void ShowAlert(string eyebrow, string title, string subtitle, bool isTest, double volume,
        string? imageUrl = null)
    {
        // Out-of-range volumes are pinned, so 1.5 becomes 1 and -0.2 becomes 0, which makes
        // PlayChime skip.
        _volume = Math.Clamp(volume, 0, 1);
        AlertEyebrow.Text = eyebrow;
        AlertTitle.Text = title;
        AlertSubtitle.Text = subtitle;
        TestBadge.Visibility = isTest ? Visibility.Visible : Visibility.Collapsed;
        // The portrait is set up before showing, and the result chooses which logo crossfade runs
        // below.
        bool hasPortrait = TrySetAlertPortrait(imageUrl);

        Rect area = SystemParameters.WorkArea;
        // Centred horizontally, 22 px below the top of the work area; with a 1920-wide area and a
        // Width of 600, Left is 660.
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Top + 22;
        // Every animated value is put into its entry state before Show, so the first rendered
        // frame matches each animation's starting point.
        MotionOffset.X = 0;
        MotionOffset.Y = 0;
        LogoOffset.X = 0;
        MessageOffset.X = 32;
        LogoScale.ScaleX = LogoScale.ScaleY = 0.56;
        LogoStage.Opacity = 0;
        ColorLogo.Opacity = 1;
        WhiteLogo.Opacity = 0;
        BossPortrait.Opacity = 0;
        CardChrome.Opacity = 0;
        CardScale.ScaleX = 0.12;
        CardScale.ScaleY = 0.88;
        MotionTrail.Opacity = 0;
        TrailScale.ScaleX = 0.05;
        AccentSweep.Opacity = 0;
        SweepOffset.X = -140;
        EyebrowRow.Opacity = AlertTitle.Opacity = AlertSubtitle.Opacity = BrandStamp.Opacity = 0;
        EyebrowOffset.Y = 8;
        TitleOffset.Y = 10;
        SubtitleOffset.Y = 10;
        LogoPulseOuter.Opacity = LogoPulseInner.Opacity = 0;
        OuterPulseScale.ScaleX = OuterPulseScale.ScaleY = 0.72;
        InnerPulseScale.ScaleX = InnerPulseScale.ScaleY = 0.78;
        Show();
        // Topmost is reasserted through the native handle, which is available once Show has run.
        NativeOverlay.KeepOnTop(new WindowInteropHelper(this).Handle);

        LogoStage.BeginAnimation(OpacityProperty, Tween(0, 1, 170));

        // The logo overshoots to 1.13 at 270 ms, dips to 0.96 at 410 ms and settles at 1 at 520
        // ms; the same animation drives X and Y, so it scales uniformly.
        var logoScaleIn = new DoubleAnimationUsingKeyFrames();
        logoScaleIn.KeyFrames.Add(new LinearDoubleKeyFrame(0.56, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        logoScaleIn.KeyFrames.Add(new SplineDoubleKeyFrame(1.13, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(270)),
            new KeySpline(0.16, 0.84, 0.22, 1)));
        logoScaleIn.KeyFrames.Add(new SplineDoubleKeyFrame(0.96, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(410)),
            new KeySpline(0.34, 0, 0.18, 1)));
        logoScaleIn.KeyFrames.Add(new SplineDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(520)),
            new KeySpline(0.2, 0.75, 0.3, 1)));
        LogoScale.BeginAnimation(ScaleTransform.ScaleXProperty, logoScaleIn);
        LogoScale.BeginAnimation(ScaleTransform.ScaleYProperty, logoScaleIn);

        // The two rings expand and fade, with the inner one starting 130 ms after the outer one.
        AnimatePulse(LogoPulseOuter, OuterPulseScale, delayMs: 60, targetScale: 1.72);
        AnimatePulse(LogoPulseInner, InnerPulseScale, delayMs: 190, targetScale: 1.52);

        // whiteFade is only used when there is no portrait; the colour logo dims to 0.08 between
        // 330 and 570 ms in both cases.
        var whiteFade = Tween(0, 1, 240, 330, new QuadraticEase { EasingMode = EasingMode.EaseInOut });
        ColorLogo.BeginAnimation(OpacityProperty, Tween(1, 0.08, 240, 330));

        if (hasPortrait)
        {
            // With a portrait, the white logo stays at 0 until 330 ms, flashes to 1 at 520 ms and
            // falls to 0.10 at 740 ms, while the portrait fades in over 520–740 ms and takes its
            // place.
            var whiteOut = new DoubleAnimationUsingKeyFrames();
            whiteOut.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            whiteOut.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(330))));
            whiteOut.KeyFrames.Add(new SplineDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(520)),
                new KeySpline(0.30, 0, 0.20, 1)));
            whiteOut.KeyFrames.Add(new SplineDoubleKeyFrame(0.10, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(740)),
                new KeySpline(0.40, 0, 0.20, 1)));
            WhiteLogo.BeginAnimation(OpacityProperty, whiteOut);
            BossPortrait.BeginAnimation(OpacityProperty, Tween(0, 1, 220, 520,
                new QuadraticEase { EasingMode = EasingMode.EaseInOut }));
        }
        else
        {
            WhiteLogo.BeginAnimation(OpacityProperty, whiteFade);
        }

        // Keyframe times count from the 650 ms BeginTime: the logo reaches -268 at 1070 ms and
        // eases back to -258 at 1210 ms.
        var sweepIn = new DoubleAnimationUsingKeyFrames { BeginTime = TimeSpan.FromMilliseconds(650) };
        sweepIn.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        sweepIn.KeyFrames.Add(new SplineDoubleKeyFrame(-268, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(420)),
            new KeySpline(0.5, 0, 0.1, 1)));
        sweepIn.KeyFrames.Add(new SplineDoubleKeyFrame(-258, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(560)),
            new KeySpline(0.2, 0.8, 0.2, 1)));
        LogoOffset.BeginAnimation(TranslateTransform.XProperty, sweepIn);
        MotionTrail.BeginAnimation(OpacityProperty, PulseOpacity(delayMs: 610, durationMs: 520, peak: 0.9));
        TrailScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            Tween(0.05, 1, 440, 610, new CubicEase { EasingMode = EasingMode.EaseOut }));

        // The card widens from 0.12 and straightens from 0.88, starting at 690 ms just as the logo
        // slide is under way.
        CardChrome.BeginAnimation(OpacityProperty, Tween(0, 1, 260, 690));
        CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, Tween(0.12, 1, 520, 690,
            new ExponentialEase { Exponent = 5, EasingMode = EasingMode.EaseOut }));
        CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, Tween(0.88, 1, 360, 690,
            new CubicEase { EasingMode = EasingMode.EaseOut }));
        MessageOffset.BeginAnimation(TranslateTransform.XProperty, Tween(32, 0, 460, 780,
            new CubicEase { EasingMode = EasingMode.EaseOut }));

        // The lines are staggered by 80 ms each, so they appear top to bottom.
        AnimateLine(EyebrowRow, EyebrowOffset, 830, 8);
        AnimateLine(AlertTitle, TitleOffset, 910, 10);
        AnimateLine(AlertSubtitle, SubtitleOffset, 990, 10);
        BrandStamp.BeginAnimation(OpacityProperty, Tween(0, 1, 240, 1080));

        AccentSweep.BeginAnimation(OpacityProperty, PulseOpacity(delayMs: 970, durationMs: 600, peak: 1));
        // The accent sweep crosses from -140 to 650 starting at 950 ms, and its opacity flash
        // starts at 970 ms.
        SweepOffset.BeginAnimation(TranslateTransform.XProperty, Tween(-140, 650, 620, 950,
            new CubicEase { EasingMode = EasingMode.EaseInOut }));

        // The bar drains from 574 to 0 between 1250 and 6450 ms, finishing just before the 6.5 s
        // close timer fires.
        var lifetime = new DoubleAnimation(574, 0, TimeSpan.FromSeconds(5.2))
        {
            BeginTime = TimeSpan.FromMilliseconds(1250)
        };
        LifetimeBar.BeginAnimation(WidthProperty, lifetime);

        // Starts at 1 because the chime played just below is the first of the three.
        _soundsPlayed = 1;
        PlayChime();
        _soundRepeatTimer.Start();
        _closeTimer.Start();
    }

    /// <summary>
    /// Returns true only when a portrait source was assigned; only absolute https URIs and existing
    /// local files are accepted, so null, relative or http input returns false.
    /// </summary>
    private bool TrySetAlertPortrait(string? imageUrl)
    {
        // Cleared first so a rejected URL cannot leave a portrait from an earlier call on the
        // card.
        BossPortraitBrush.ImageSource = null;

        if (!Uri.TryCreate(imageUrl, UriKind.Absolute, out Uri? imageUri)
            || (imageUri.Scheme != Uri.UriSchemeHttps && !imageUri.IsFile)
            || (imageUri.IsFile && !File.Exists(imageUri.LocalPath)))
        {
            return false;
        }

        try
        {
            var portrait = new BitmapImage();
            portrait.BeginInit();
            portrait.UriSource = imageUri;
            // Local files are read completely during EndInit, while remote images load in the
            // background and may fail after this method has returned true.
            portrait.CacheOption = imageUri.IsFile ? BitmapCacheOption.OnLoad : BitmapCacheOption.Default;
            portrait.CreateOptions = BitmapCreateOptions.None;
            portrait.EndInit();
            // Late download or decode failures undo the portrait path on the UI thread, fading the
            // portrait out and the white logo back to full over 120 ms from their current
            // opacities.
            portrait.DownloadFailed += (_, _) => Dispatcher.BeginInvoke(() =>
            {
                BossPortraitBrush.ImageSource = null;
                BossPortrait.BeginAnimation(OpacityProperty, Tween(BossPortrait.Opacity, 0, 120));
                WhiteLogo.BeginAnimation(OpacityProperty, Tween(WhiteLogo.Opacity, 1, 120));
            });
            portrait.DecodeFailed += (_, _) => Dispatcher.BeginInvoke(() =>
            {
                BossPortraitBrush.ImageSource = null;
                BossPortrait.BeginAnimation(OpacityProperty, Tween(BossPortrait.Opacity, 0, 120));
                WhiteLogo.BeginAnimation(OpacityProperty, Tween(WhiteLogo.Opacity, 1, 120));
            });
            BossPortraitBrush.ImageSource = portrait;
            return true;
        }
        catch (Exception ex) when (ex is UriFormatException or IOException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// A null easing gives a linear tween, and delayMs becomes the BeginTime.
    /// </summary>
    private static DoubleAnimation Tween(double from, double to, int durationMs, int delayMs = 0,
        IEasingFunction? easing = null)
        => new(from, to, TimeSpan.FromMilliseconds(durationMs))
        {
            BeginTime = TimeSpan.FromMilliseconds(delayMs),
            EasingFunction = easing
        };

    /// <summary>
    /// Rises to the peak at 20 % of the duration, then fades to 0 by the end; for 520 ms the peak
    /// lands at 104 ms.
    /// </summary>
    private static DoubleAnimationUsingKeyFrames PulseOpacity(int delayMs, int durationMs, double peak)
    {
        var animation = new DoubleAnimationUsingKeyFrames { BeginTime = TimeSpan.FromMilliseconds(delayMs) };
        animation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        animation.KeyFrames.Add(new SplineDoubleKeyFrame(peak, KeyTime.FromTimeSpan(
            TimeSpan.FromMilliseconds(durationMs * 0.2)), new KeySpline(0.2, 0.8, 0.2, 1)));
        animation.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromTimeSpan(
            TimeSpan.FromMilliseconds(durationMs)), new KeySpline(0.4, 0, 1, 1)));
        return animation;
    }

    /// <summary>
    /// Scales from the current values, which ShowAlert sets to 0.72 and 0.78, up to targetScale
    /// over 620 ms.
    /// </summary>
    private static void AnimatePulse(UIElement ring, ScaleTransform scale, int delayMs, double targetScale)
    {
        ring.BeginAnimation(OpacityProperty, PulseOpacity(delayMs, 620, peak: 0.82));
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, Tween(scale.ScaleX, targetScale, 620, delayMs,
            new CubicEase { EasingMode = EasingMode.EaseOut }));
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, Tween(scale.ScaleY, targetScale, 620, delayMs,
            new CubicEase { EasingMode = EasingMode.EaseOut }));
    }

    /// <summary>
    /// The slide starts 30 ms before the fade, so the movement is already running as the text
    /// becomes visible.
    /// </summary>
    private static void AnimateLine(UIElement element, TranslateTransform offset, int delayMs, double fromY)
    {
        element.BeginAnimation(OpacityProperty, Tween(0, 1, 220, delayMs));
        offset.BeginAnimation(TranslateTransform.YProperty, Tween(fromY, 0, 340, delayMs - 30,
            new CubicEase { EasingMode = EasingMode.EaseOut }));
    }

    /// <summary>
    /// Stopping and rewinding restarts the chime from the beginning even if the previous one has
    /// not finished yet.
    /// </summary>
    private void PlayChime()
    {
        if (!_soundAvailable || _volume <= 0)
            return;

        try
        {
            _notificationPlayer.Stop();
            _notificationPlayer.Position = TimeSpan.Zero;
            _notificationPlayer.Volume = _volume;
            _notificationPlayer.Play();
        }
        catch
        {
            // Any playback error disables sound for the rest of this window's life.
            _soundAvailable = false;
        }
    }

    /// <summary>
    /// Slides right 110 px over 300 ms while fading out over 240 ms; Close runs when the slide
    /// completes, which triggers the Closed cleanup.
    /// </summary>
    private void BeginClose()
    {
        if (_closing)
            return;
        _closing = true;
        _closeTimer.Stop();

        // Only a To value is given, so the slide starts from the current offset, which ShowAlert
        // reset to 0.
        var move = new DoubleAnimation(110, TimeSpan.FromMilliseconds(300))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        move.Completed += (_, _) => Close();
        MotionOffset.BeginAnimation(TranslateTransform.XProperty, move);
        MotionRoot.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(240)));
    }
}

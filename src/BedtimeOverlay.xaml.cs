/*
 * Shows a full-screen bedtime prompt over the primary monitor, with a screenshot backdrop, the
 * user's avatar with a looping sleepy nod and mouse-driven parallax, three drifting Z letters, and
 * two buttons. The constructor sets the backdrop, texts and avatar, then starts two 33 ms
 * DispatcherTimers. Each timer reads its own Stopwatch, so frames follow real elapsed time and not
 * the tick count. Window placement waits until a native handle exists, and closing stops both
 * timers. Rest, Continue and Escape only forward to the owning MainWindow.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace IxdaVia;

public partial class BedtimeOverlay : Window
{
    /// <summary>
    /// The owner supplies settings, translated strings and the Rest/Continue handlers.
    /// </summary>
    private readonly MainWindow _main;
    private readonly Stopwatch _zzzWatch = new();
    private DispatcherTimer _zzzTimer;
    /// <summary>
    /// One transform per letter, in Z0, Z1, Z2 order, matching the index used in each tick.
    /// </summary>
    private TranslateTransform[] _zzzTx;

    private readonly Stopwatch _nodWatch = new();
    private readonly Random _nodRand = new();
    private DispatcherTimer _nodTimer;
    /// <summary>
    /// Stopwatch second at which the current nod cycle began; the cycle length below is re-rolled
    /// at every cycle start.
    /// </summary>
    private double _nodStartTime;
    private double _nodCycleDuration = 5.0;

    public BedtimeOverlay(MainWindow main)
    {
        InitializeComponent();
        _main = main;

        // Captured in the constructor, before the window can be shown, so the screenshot holds the
        // desktop and not the overlay itself.
        FrostedBackdrop.Apply(BackdropImage);
        ApplyLanguage();
        LoadAvatar();
        StartZzz();
        StartSleepyNod();
        // Giving the window focus on load lets OnKeyDown receive Escape without a click first.
        Loaded += (_, _) => Keyboard.Focus(this);
    }

    private void LoadAvatar()
    {
        var avatar = AvatarHelper.LoadEffectiveAvatar(_main.Settings.AvatarPath);
        // When no avatar loads, the image keeps whatever source the XAML gave it.
        if (avatar != null)
        {
            AvatarImage.Source = avatar;
            AvatarHelper.ApplyCircleClip(AvatarImage, 156);
        }
    }

    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        var mousePos = e.GetPosition(this);
        // The avatar centre is converted into window coordinates so that it and the mouse position
        // share one coordinate space.
        var centerPos = AvatarHost.TranslatePoint(new Point(AvatarHost.ActualWidth / 2.0, AvatarHost.ActualHeight / 2.0), this);

        Avatar3DHelper.UpdateParallax(
            layer: AvatarParallaxHost,
            makeupHost: null,
            mousePos: mousePos,
            centerPos: centerPos,
            parallaxOffset: 2.5,
            bounce: 0.0
        );

        Avatar3DHelper.UpdateTilt(
            host: AvatarHost,
            mousePos: mousePos,
            centerPos: centerPos,
            tiltAngle: 3.5,
            breath: 0.02
        );
    }

    private void StartZzz()
    {
        _zzzTx = new[] { Z0, Z1, Z2 }.Select(z =>
        {
            var tx = new TranslateTransform();
            z.RenderTransform = tx;
            return tx;
        }).ToArray();

        _zzzWatch.Restart();
        _zzzTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _zzzTimer.Tick += (_, _) =>
        {
            var elapsed = _zzzWatch.Elapsed.TotalSeconds;
            for (int i = 0; i < 3; i++)
            {
                // Phase in [0,1) over a 2.4 s period, with each letter offset by a third. At
                // elapsed 1.2 s, letter 0 has t = 0.5, so X = 3 and Y = -15, and letter 1 has t ≈
                // 0.833.
                double t = (elapsed / 2.4 + i / 3.0) % 1.0;
                var zText = new[] { Z0, Z1, Z2 }[i];
                // Fades in over the first 15% of the phase, then fades out linearly over the rest.
                // For example, t = 0.5 gives 1 - 0.35/0.85 ≈ 0.59.
                zText.Opacity = t < 0.15 ? t / 0.15 : 1.0 - (t - 0.15) / 0.85;
                _zzzTx[i].X = i * 10 + t * 6;
                _zzzTx[i].Y = -t * 30;
            }
        };
        _zzzTimer.Start();
    }

    private void StartSleepyNod()
    {
        _nodWatch.Restart();
        _nodStartTime = 0.0;
        // The first cycle lasts 4.5–6.0 s, and later cycles last 4.0–6.0 s.
        _nodCycleDuration = 4.5 + _nodRand.NextDouble() * 1.5;

        _nodTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _nodTimer.Tick += (_, _) =>
        {
            double now = _nodWatch.Elapsed.TotalSeconds;
            double elapsed = now - _nodStartTime;
            // On rollover the cycle restarts from the current time with elapsed 0, so this tick
            // shows the start pose and no part of a cycle is skipped.
            if (elapsed >= _nodCycleDuration)
            {
                _nodStartTime = now;
                _nodCycleDuration = 4.0 + _nodRand.NextDouble() * 2.0;
                elapsed = 0.0;
            }

            double t = elapsed / _nodCycleDuration;
            double rot, scaleY, opacity;

            // For the first 75% the head eases down quadratically to -6°, 0.96 height and 0.64
            // opacity. The second branch starts from exactly those values at p = 0 and ends at 0°,
            // 1.0 and 0.72, which match the first branch at p = 0, so the loop has no jumps.
            if (t < 0.75)
            {
                double p = t / 0.75;
                rot = -6.0 * p * p;
                scaleY = 1.0 - 0.04 * p * p;
                opacity = 0.72 - 0.08 * p * p;
            }
            else
            {
                double p = (t - 0.75) / 0.25;
                // A bump that is zero at both ends of the return. At p = 0.25 it is about 0.53,
                // giving a rotation of -4.5 + 1.06 ≈ -3.44°.
                double jerk = Math.Sin(Math.PI * p) * (1.0 - p);
                rot = -6.0 * (1.0 - p) + 2.0 * jerk;
                scaleY = 0.96 + 0.04 * p + 0.02 * jerk;
                opacity = 0.64 + 0.08 * p;
            }

            BedtimeAvatarRotate.Angle = rot;
            BedtimeAvatarScale.ScaleY = scaleY;
            AvatarImage.Opacity = opacity;

            // A 4 s breathing wave on the total stopwatch time, independent of the nod cycle,
            // widening the avatar by up to ±1.5%.
            double breath = 2.0 * Math.PI * _nodWatch.Elapsed.TotalSeconds / 4.0;
            BedtimeAvatarScale.ScaleX = 1.0 + 0.015 * Math.Sin(breath);
        };
        _nodTimer.Start();
    }

    private void ApplyLanguage()
    {
        TitleText.Text = _main.Translate("bedtimeTitle");
        SubtitleText.Text = _main.Translate("bedtimeSubtitle");
        BtnRest.Content = _main.Translate("bedtimeRestNow");
        BtnContinue.Content = _main.Translate("bedtimeContinue");
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Escape does the same as the Continue button.
        if (e.Key == Key.Escape)
            _main.OnBedtimeContinue();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The native handle first exists here, so the window is sized only from this point on.
        CoverPrimaryScreen();
    }

    public void CoverPrimaryScreen()
    {
        var rect = NativeMethods.GetPrimaryMonitorRect();
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // CoverPrimaryScreen is public, and calls made before a handle exists do nothing.
        if (hwnd == IntPtr.Zero) return;
        NativeMethods.MoveWindow(hwnd, rect.Left, rect.Top,
            rect.Right - rect.Left, rect.Bottom - rect.Top, true);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // A running DispatcherTimer stays referenced by the dispatcher, so without Stop its ticks
        // would keep updating this closed window's elements.
        _zzzTimer?.Stop();
        _nodTimer?.Stop();
        base.OnClosing(e);
    }

    private void BtnRest_Click(object sender, RoutedEventArgs e)
    {
        _main.OnBedtimeRest();
    }

    private void BtnContinue_Click(object sender, RoutedEventArgs e)
    {
        _main.OnBedtimeContinue();
    }
}

/*
 * Runs the full-screen rest overlay: it counts a rest period down once per second, drives the
 * avatar's idle motion and the on-screen text from how much time is left, and forwards ticks,
 * completion, skips, extensions and the website link to the owning MainWindow. The skip button
 * works in two steps: the first click opens a confirmation, during which the extend button, Escape
 * and completion each cancel it. Three independent DispatcherTimers run at once: the countdown, a
 * 33 ms stage animation, and short 16 ms one-off effects. A second window class covers a given
 * screen rectangle with a blurred, tinted backdrop.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace IxdaVia;

public partial class RestOverlay : Window
{
    /// <summary>
    /// Phases of the rest chosen by CurrentStage; they pick both the avatar motion and the tip
    /// text.
    /// </summary>
    private enum RestStage { Short, Relax, Move, Warmup, Complete }

    private readonly MainWindow _main;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Counts down from the constructor's duration; the total is kept apart so stage thresholds can
    /// compare against half of it.
    /// </summary>
    private int _remainingSeconds;
    private readonly int _totalSeconds;
    private bool _completed;
    /// <summary>
    /// True while the skip confirmation is showing; it changes button labels, tip text and the
    /// avatar animation.
    /// </summary>
    private bool _skipConfirmOpen;
    private DispatcherTimer? _stageTimer;
    private readonly Stopwatch _stageWatch = new();
    private readonly Random _stageRand = new();
    /// <summary>
    /// Start time of the last hop; -100 makes the first Move-stage tick satisfy the hop interval
    /// test at once.
    /// </summary>
    private double _lastHop = -100;
    private double _hopDuration;
    private double _hopHeight;
    private double _stageTiltAngle;
    private DispatcherTimer? _skipAnimTimer;
    private readonly Stopwatch _skipWatch = new();

    private const string WebsiteUrl = "https://www.restcare.example";

    /// <summary>
    /// Set once the promo is clicked during the rest; from then on UpdateTimerDisplay stops
    /// rewriting the promo text.
    /// </summary>
    private bool _promoQueued;

    /// <summary>
    /// Puts the avatar at 0.2 scale and zero opacity so StartSettleAnims can grow and fade it in,
    /// and fills the digits before any tick.
    /// </summary>
    public RestOverlay(MainWindow main, int durationSeconds)
    {
        InitializeComponent();
        _main = main;
        _remainingSeconds = durationSeconds;
        _totalSeconds = durationSeconds;
        FrostedBackdrop.Apply(BackdropImage);
        LoadAvatar();
        AvatarHost.Opacity = 0;
        AvatarGrow.ScaleX = AvatarGrow.ScaleY = 0.2;
        UpdateTimerDisplay();
    }

    private void LoadAvatar()
    {
        var bmp = AvatarHelper.LoadEffectiveAvatar(_main.Settings.AvatarPath);
        if (bmp != null)
        {
            AvatarImage.Source = bmp;
            AvatarHelper.ApplyCircleClip(AvatarImage, 156);
        }
    }

    private string T(string key) => _main.Translate(key);

    /// <summary>
    /// The native handle only exists from this point, so the window is resized here and not in the
    /// constructor.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        CoverPrimaryScreen();
    }

    /// <summary>
    /// Sizes the window to the primary monitor rectangle through the native handle; before the
    /// handle exists the call does nothing.
    /// </summary>
    public void CoverPrimaryScreen()
    {
        var r = NativeMethods.GetPrimaryMonitorRect();
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;
        NativeMethods.MoveWindow(handle, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top, true);
    }

    /// <summary>
    /// Turns on hit testing for the root grid so the buttons and promo respond to the mouse.
    /// </summary>
    public void EnableInteraction()
    {
        RootGrid.IsHitTestVisible = true;
    }

    /// <summary>
    /// Hand-driven 16 ms animation for the card and avatar; each part stops updating on its own end
    /// time and the timer stops once both are done.
    /// </summary>
    private void StartSettleAnims()
    {
        // 卡片: 0.85 -> 1.0 弹性可见 (0.55s), 立绘: 0.2 -> 1.0 + 淡入 (0.50s)
        CardScale.ScaleX = CardScale.ScaleY = 0.85;
        var watch = Stopwatch.StartNew();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        bool cardDone = false, avatarDone = false;
        timer.Tick += (s, e) =>
        {
            double t = watch.Elapsed.TotalSeconds;
            if (!cardDone)
            {
                double u = Math.Min(1.0, t / 0.55);
                // Ease-out-back shape that overshoots 1 before settling; at u=0.5, c=-0.5 gives 1
                // - 0.2526 + 0.2552 ≈ 1.0026, slightly past full size.
                double c = u - 1.0; double s3 = 1.0 + 2.020948 * c * c * c + 1.020948 * c * c;
                CardScale.ScaleX = CardScale.ScaleY = 0.85 + 0.15 * s3;
                if (u >= 1.0) { cardDone = true; CardScale.ScaleX = CardScale.ScaleY = 1.0; }
            }
            if (!avatarDone)
            {
                double u = Math.Min(1.0, t / 0.50);
                double c = u - 1.0; double s3 = 1.0 + 1.85079 * c * c * c + 0.85079 * c * c;
                AvatarGrow.ScaleX = AvatarGrow.ScaleY = 0.2 + 0.8 * s3;
                // Opacity reaches 1 at 60% of the 0.5 s run, i.e. after 0.3 s, while the scale is
                // still easing.
                AvatarHost.Opacity = Math.Min(1.0, u / 0.6);
                if (u >= 1.0) { avatarDone = true; AvatarGrow.ScaleX = AvatarGrow.ScaleY = 1.0; AvatarHost.Opacity = 1.0; }
            }
            if (cardDone && avatarDone) timer.Stop();
        };
        timer.Start();
    }

    private void PlayCardPop()
    {
        var sb = new Storyboard();
        var card = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.4)) { BeginTime = TimeSpan.FromSeconds(0.02) };
        Storyboard.SetTarget(card, RestCard);
        Storyboard.SetTargetProperty(card, new PropertyPath("Opacity"));
        sb.Children.Add(card);
        sb.Begin(this);
        StartSettleAnims();
    }

    /// <summary>
    /// Hides the backdrop, card and bloom, then fades the backdrop in, starts the card pop and,
    /// when a start point is given, grows and fades a bloom from it.
    /// </summary>
    public void PlaySimpleEntrance(System.Windows.Point? bloomOriginDip)
    {
        BackdropGroup.Opacity = 0;
        RestCard.Opacity = 0;
        CardScale.ScaleX = CardScale.ScaleY = 0.85;
        BloomEllipse.Opacity = 0;
        BloomScale.ScaleX = BloomScale.ScaleY = 0.2;
        var sb = new Storyboard();
        var group = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.35)) { BeginTime = TimeSpan.FromSeconds(0.05) };
        Storyboard.SetTarget(group, BackdropGroup);
        Storyboard.SetTargetProperty(group, new PropertyPath("Opacity"));
        sb.Children.Add(group);
        PlayCardPop();
        if (bloomOriginDip != null)
        {
            // 光球: 移到起点位置，放大并淡出
            Canvas.SetLeft(BloomEllipse, bloomOriginDip.Value.X - Left - 210);
            Canvas.SetTop(BloomEllipse, bloomOriginDip.Value.Y - Top - 210);
            var bloom = new DoubleAnimation(0.95, 0, TimeSpan.FromSeconds(0.85)) { BeginTime = TimeSpan.FromSeconds(0) };
            Storyboard.SetTarget(bloom, BloomEllipse);
            Storyboard.SetTargetProperty(bloom, new PropertyPath("Opacity"));
            sb.Children.Add(bloom);
            foreach (var p in new[] { "ScaleX", "ScaleY" })
            {
                var a = new DoubleAnimation(0.2, 6, TimeSpan.FromSeconds(0.85)) { BeginTime = TimeSpan.FromSeconds(0) };
                Storyboard.SetTarget(a, BloomScale);
                Storyboard.SetTargetProperty(a, new PropertyPath(p));
                sb.Children.Add(a);
            }
        }
        sb.Begin(this);
    }

    /// <summary>
    /// Restarts the countdown; each tick reports the new remaining time to MainWindow, and the
    /// stage animation starts with it.
    /// </summary>
    public void StartTimer()
    {
        _timer?.Stop();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (s, e) =>
        {
            _remainingSeconds--;
            // At zero the countdown stops, the overlay enters the Complete stage, and MainWindow
            // gets a final tick of 0 before OnRestComplete.
            if (_remainingSeconds <= 0)
            {
                _remainingSeconds = 0;
                _timer?.Stop();
                _completed = true;
                UpdateTimerDisplay();
                _main.OnRestTick(0);
                _main.OnRestComplete();
                return;
            }
            UpdateTimerDisplay();
            _main.OnRestTick(_remainingSeconds);
        };
        _timer.Start();
        StartStageAnimation();
    }

    /// <summary>
    /// Restarts the stage clock and hop state; the stage timer keeps running after completion so
    /// the Complete stage can animate.
    /// </summary>
    private void StartStageAnimation()
    {
        _stageTimer?.Stop();
        _stageWatch.Restart();
        _lastHop = -100;
        _hopDuration = 0;
        _stageTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _stageTimer.Tick += StageAnimTick;
        _stageTimer.Start();
    }

    private void StopStageAnimation()
    {
        _stageTimer?.Stop();
        _stageTimer = null;
        AvatarStageScale.ScaleX = AvatarStageScale.ScaleY = 1.0;
        AvatarStageTranslate.X = AvatarStageTranslate.Y = 0;
    }

    /// <summary>
    /// Example: total 600 s gives Relax above 300 s left, Move from 300 down to 61, Warmup at 60 or
    /// less; any total under 300 s stays Short until complete.
    /// </summary>
    private RestStage CurrentStage()
    {
        if (_completed) return RestStage.Complete;
        if (_totalSeconds < 300) return RestStage.Short;
        if (_remainingSeconds <= 60) return RestStage.Warmup;
        if (_remainingSeconds <= _totalSeconds / 2) return RestStage.Move;
        return RestStage.Relax;
    }

    /// <summary>
    /// Computes scale, offset and rotation from elapsed time for the current stage, adds any hop in
    /// progress, and lets the skip confirmation override the result.
    /// </summary>
    private void StageAnimTick(object? sender, EventArgs e)
    {
        var stage = CurrentStage();
        double t = _stageWatch.Elapsed.TotalSeconds;
        double scale = 1.0, tx = 0, ty = 0, rot = 0;
        switch (stage)
        {
            case RestStage.Relax:
                {
                    double ph = 2 * Math.PI * t / 5.0;
                    scale = 1 + 0.04 * Math.Sin(ph);
                    ty = -4 * Math.Sin(ph - 0.3);
                    tx = 2 * Math.Sin(ph * 0.7);
                    break;
                }
            case RestStage.Move:
                {
                    // A hop starts when the time since the last one exceeds its 0.28 s length plus
                    // 1.8 s plus a random 0 to 2 s drawn anew every tick, so hops come roughly 2.1
                    // to 4.1 s apart.
                    double ph = 2 * Math.PI * t / 2.2;
                    // 小幅晃动律动
                    tx = 10 * Math.Sin(ph);
                    ty = -3 * Math.Sin(2 * ph);
                    rot = 6 * Math.Sin(ph - 0.4);
                    // 随机轻微上跳 (约每 2~4 秒一次)
                    if (t - _lastHop > _hopDuration + 1.8 + _stageRand.NextDouble() * 2.0)
                    {
                        _lastHop = t;
                        _hopDuration = 0.28;
                        _hopHeight = 8;
                    }
                    break;
                }
            case RestStage.Warmup:
                {
                    double ph = 2 * Math.PI * t / 2.5;
                    scale = 1 + 0.035 * Math.Sin(ph);
                    ty = -3 * Math.Sin(ph);
                    // 左右轻微摇摆
                    double swing = (t / 1.4) % 2.0;
                    // Triangle wave with a 2.8 s period: swing 0 gives -6, swing 1 gives +6, swing
                    // 2 returns to -6.
                    tx = 6 * (swing < 1 ? 2 * swing - 1 : 3 - 2 * swing);
                    break;
                }
            case RestStage.Complete:
                {
                    // 休息结束: 快速上下跳动 1.6s 循环
                    double ph = 2 * Math.PI * t / 1.6;
                    scale = 1 + 0.05 * Math.Sin(ph);
                    // Abs of the sine keeps the offset at or above the rest position, giving two
                    // bounces per 1.6 s cycle.
                    ty = -5 * Math.Abs(Math.Sin(ph));
                    break;
                }
            default:
                {
                    double ph = 2 * Math.PI * t / 4.5;
                    scale = 1 + 0.03 * Math.Sin(ph);
                    ty = -2 * Math.Sin(ph);
                    break;
                }
        }
        // 轻微上跳通道: 所有阶段都可穿插
        if (_hopDuration > 0)
        {
            // Parabolic arc 4p(1-p), peaking at p=0.5 with an 8 unit lift; a hop started in Move
            // still finishes if the stage changes.
            double p = (t - _lastHop) / _hopDuration;
            if (p >= 0 && p <= 1)
                ty += -_hopHeight * 4 * p * (1 - p);
        }
        // 确认跳过时: 左右抖动 (优先级最高，取消后恢复)
        if (_skipConfirmOpen)
        {
            // Replaces the horizontal motion with a fast 0.35 s shake and drops any enlargement,
            // downward offset and rotation.
            tx = 3 * Math.Sin(2 * Math.PI * t / 0.35);
            scale = Math.Min(scale, 1.0);
            ty = Math.Min(ty, 0);
            rot = 0;
        }
        AvatarStageScale.ScaleX = AvatarStageScale.ScaleY = scale;
        AvatarStageTranslate.X = tx;
        AvatarStageTranslate.Y = ty;
        _stageTiltAngle = rot;
    }

    /// <summary>
    /// Example: 125 s left gives "02" and "05", shown as the digits 0, 2, 0, 5.
    /// </summary>
    private void UpdateTimerDisplay()
    {
        int r = Math.Max(0, _remainingSeconds);
        int m = r / 60, s = r % 60;
        string ms = m.ToString("D2");
        string ss = s.ToString("D2");
        TimerM1.Text = ms[0].ToString();
        TimerM2.Text = ms[1].ToString();
        TimerS1.Text = ss[0].ToString();
        TimerS2.Text = ss[1].ToString();

        if (_completed)
        {
            // Completion ends any pending skip confirmation, so the labels below revert to their
            // normal text and the dimmed avatar comes back to full opacity.
            if (_skipConfirmOpen) CloseSkipConfirm();
            // Completion swaps the skip button to start-work and hides the extend button, since
            // extending no longer applies.
            TitleText.Text = T("restComplete");
            TitleText.Visibility = Visibility.Visible;
            // 计时归零: 文案切换为正式工作，隐藏延长休息
            BtnSkip.Content = T("startWork");
            BtnExtend.Visibility = Visibility.Collapsed;
        }
        else
        {
            TitleText.Visibility = Visibility.Collapsed;
            BtnExtend.Visibility = Visibility.Visible;
        }

        // While confirming, the labels and tip keep their confirmation text and are not
        // overwritten by the per-second refresh.
        if (!_skipConfirmOpen)
        {
            BtnSkip.Content = _completed ? T("startWork") : T("skipRest");
            BtnExtend.Content = T("extendRest");
            TipText.Text = CurrentTip();
        }

        // 推广语未点击时同步刷新文案 (已点击的保持不变)
        if (!_promoQueued)
        {
            // Refreshed every tick until the promo is clicked, after which its queued message
            // stays.
            PromoTextMain.Text = T("promoText");
            PromoTextUrl.Text = "www.restcare.example";
        }
    }

    /// <summary>
    /// Uses the same thresholds as CurrentStage so the tip matches the avatar's phase.
    /// </summary>
    private string CurrentTip()
    {
        if (_totalSeconds < 300) return T("restTip");
        if (_remainingSeconds <= 60) return T("restTipLong3");
        if (_remainingSeconds <= _totalSeconds / 2) return T("restTipLong2");
        return T("restTipLong1");
    }

    /// <summary>
    /// After completion this starts work; otherwise the first click opens the confirmation and a
    /// second click inside it confirms the skip.
    /// </summary>
    private void BtnSkip_Click(object sender, RoutedEventArgs e)
    {
        // 休息计时结束时: 此按钮显示「开始正式工作」并直接退出覆盖层
        if (_completed) { _main.StartWorkAfterRest(); return; }
        if (_skipConfirmOpen)
        {
            _main.SkipRestConfirmed();
            return;
        }
        _skipConfirmOpen = true;
        // Dims the avatar; PlayReliefBounce restores full opacity when the confirmation is
        // cancelled.
        AvatarForeground.Opacity = 0.55;
        TipText.Text = T("skipConfirm");
        BtnExtend.Content = T("skipCancel");
        BtnSkip.Content = T("skipConfirmBtn");
        StartSkipReaction();
    }

    /// <summary>
    /// Runs the sweat drop for 1.2 s, restarting any earlier run.
    /// </summary>
    private void StartSkipReaction()
    {
        _skipWatch.Restart();
        _skipAnimTimer?.Stop();
        _skipAnimTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _skipAnimTimer.Tick += (s, e) =>
        {
            double t = _skipWatch.Elapsed.TotalSeconds;
            if (t > 1.2)
            {
                _skipAnimTimer?.Stop();
                _skipAnimTimer = null;
                return;
            }
            // Fades in over 0.3 s, holds until 0.9 s and fades out to 0 at 1.2 s.
            double op = t < 0.3 ? t / 0.3 : (t < 0.9 ? 1.0 : 1.0 - (t - 0.9) / 0.3);
            // Half a sine over 1.2 s, so the drop rises 8 units at 0.6 s and comes back down.
            SweatDropTranslate.Y = -8 * Math.Sin(Math.PI * Math.Min(1.0, t / 1.2));
            SweatDrop.Opacity = op;
        };
        _skipAnimTimer.Start();
    }

    private void StopSkipReaction()
    {
        _skipAnimTimer?.Stop();
        _skipAnimTimer = null;
        SweatDrop.Opacity = 0;
    }

    /// <summary>
    /// MainWindow uses this to gray out the extend button and show a tooltip once extending is no
    /// longer allowed.
    /// </summary>
    public void SetExtendAvailable(bool available)
    {
        BtnExtend.IsEnabled = available;
        BtnExtend.Opacity = available ? 1.0 : 0.45;
        BtnExtend.ToolTip = available ? null : T("extendUsedTip");
    }

    /// <summary>
    /// During confirmation this button reads as cancel, so it closes the confirmation instead of
    /// extending.
    /// </summary>
    private void BtnExtend_Click(object sender, RoutedEventArgs e)
    {
        if (_skipConfirmOpen)
        {
            CloseSkipConfirm();
            return;
        }
        _main.ExtendRestOnce();
    }

    /// <summary>
    /// Restores the normal labels and tip for the current state, stops the sweat drop and plays the
    /// relief animation.
    /// </summary>
    private void CloseSkipConfirm()
    {
        _skipConfirmOpen = false;
        StopSkipReaction();
        BtnSkip.Content = _completed ? T("startWork") : T("skipRest");
        BtnExtend.Content = T("extendRest");
        TipText.Text = CurrentTip();
        PlayReliefBounce();
    }

    /// <summary>
    /// Over 0.35 s raises opacity from 0.55 to 1 and pulses the scale to 1.05 at the midpoint and
    /// back to 1.
    /// </summary>
    private void PlayReliefBounce()
    {
        var watch = Stopwatch.StartNew();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (s, e) =>
        {
            double t = watch.Elapsed.TotalSeconds;
            if (t > 0.35) { AvatarForeground.Opacity = 1; timer.Stop(); return; }
            double u = t / 0.35;
            double sn = 1.0 + 0.05 * Math.Sin(Math.PI * u);
            AvatarForeground.Opacity = 0.55 + 0.45 * u;
            var st = Avatar3DHelper.GetOrCreateScale(AvatarForeground.RenderTransform as TransformGroup);
            st.ScaleX = sn; st.ScaleY = sn;
        };
        timer.Start();
    }

    /// <summary>
    /// After completion a click starts work and opens the site at once; during the rest the first
    /// click asks MainWindow to open it later and later clicks do nothing.
    /// </summary>
    private void Promo_Click(object sender, MouseButtonEventArgs e)
    {
        // 休息中点击推广语: 记下网站，待休息结束后再打开
        if (_completed)
        {
            _main.StartWorkAfterRest();
            OpenWebsite();
            return;
        }

        if (_promoQueued) return;
        _promoQueued = true;
        _main.DeferOpenWebsite(WebsiteUrl);
        PromoTextMain.Text = T("promoQueued");
        PromoTextUrl.Text = "";
    }

    /// <summary>
    /// Opens the site with the shell's default handler; any failure is swallowed.
    /// </summary>
    private void OpenWebsite()
    {
        try
        {
            Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Escape only acts while the skip confirmation is open, as a cancel.
    /// </summary>
    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape && _skipConfirmOpen)
            CloseSkipConfirm();
    }

    /// <summary>
    /// Passes the cursor and the avatar centre, both in window coordinates, to the parallax and
    /// tilt helpers.
    /// </summary>
    private void Window_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        var pos = e.GetPosition(this);
        var avatarPos = AvatarHost.TranslatePoint(new System.Windows.Point(AvatarHost.ActualWidth / 2, AvatarHost.ActualHeight / 2), this);
        // 视差
        Avatar3DHelper.UpdateParallax(AvatarParallaxHost, null, pos, avatarPos, 2.5, 0);
        // 倾斜
        Avatar3DHelper.UpdateTilt(AvatarForeground, pos, avatarPos, 4, 0.025);
    }

    /// <summary>
    /// Stops the countdown so no ticks or completion reach MainWindow after closing, and resets the
    /// stage transforms.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        _timer?.Stop();
        StopStageAnimation();
        base.OnClosing(e);
    }
}

/// <summary>Screen cover window showing a blurred, tinted backdrop over the given bounds.</summary>
public class ScreenCurtain : Window
{
    /// <summary>
    /// Tint laid over the blurred backdrop; being public and static, it can be read without a
    /// curtain instance.
    /// </summary>
    public static readonly System.Windows.Media.Color TintColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#592E7D32");
    private readonly System.Drawing.Rectangle _bounds;

    /// <summary>
    /// Borderless, topmost, not activated and not in the taskbar; its real size and position come
    /// from CoverNow once the native handle exists.
    /// </summary>
    public ScreenCurtain(BitmapSource? backdrop, System.Drawing.Rectangle bounds)
    {
        _bounds = bounds;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = false;
        Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF2E4A2E"));
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Cursor = System.Windows.Input.Cursors.Arrow;
        Width = 100; Height = 100;
        // Layers the blurred backdrop when one is given, then the tint on top; with no backdrop
        // only the solid background shows under the tint.
        var grid = new Grid();
        if (backdrop != null)
            grid.Children.Add(new System.Windows.Controls.Image
            {
                Source = backdrop,
                Stretch = Stretch.UniformToFill,
                Effect = new BlurEffect { Radius = 22 }
            });
        grid.Children.Add(new System.Windows.Shapes.Rectangle { Fill = new SolidColorBrush(TintColor) });
        Content = grid;
        SourceInitialized += OnSourceInitialized;
    }

    private void OnSourceInitialized(object? sender, EventArgs e) => CoverNow();

    /// <summary>
    /// Moves the native window onto the stored rectangle; does nothing before the handle is
    /// created.
    /// </summary>
    public void CoverNow()
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;
        NativeMethods.MoveWindow(handle, _bounds.Left, _bounds.Top, _bounds.Width, _bounds.Height, true);
    }
}

/*
 * Keeps the settings form and drives the program from a one-second DispatcherTimer. Each tick in
 * the Working state adds a sixtieth of a minute to _accum and starts a rest at the threshold
 * unless Do Not Disturb is on; each tick also checks the bedtime, recomputes the screen
 * temperature and passes the state to the ball. A rest moves Working to Resting, the overlay
 * reports through OnRestTick and OnRestComplete, and EndRest clears the use count and returns to
 * Working. Texts come from two tables chosen by Settings.Lang, and Save_Click replaces Settings
 * with an edited clone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace IxdaVia;

/// <summary>
/// Settings form and the heart of the program: a 1 s timer counts the minutes of use, starts the
/// rest cycle at the threshold, prompts at bedtime and warms the screen.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Paused lasts until _pauseUntil, and RestDone holds from the end of the countdown until
    /// EndRest; in neither state does _accum grow.
    /// </summary>
    public enum AppState { Working, Paused, Resting, RestDone }

    /// <summary>
    /// Chinese texts under the same keys as En; Translate returns the key itself when the chosen
    /// table lacks it.
    /// </summary>
    private static readonly Dictionary<string, string> Zh = new()
    {
        ["updateReadyTitle"] = "更新已就绪",
        ["updateReadyText"] = "新版本已下载，重启后生效。",
        ["restComplete"] = "休息完成！",
        ["startWork"] = "开始工作",
        ["skipRest"] = "跳过休息",
        ["extendRest"] = "延长 5 分钟",
        ["extendUsedTip"] = "本次休息已经延长过了",
        ["promoText"] = "了解更多护眼知识：",
        ["promoQueued"] = "休息结束后为你打开网站",
        ["restTip"] = "看看远处，慢慢眨眼。",
        ["restTipLong1"] = "闭上眼睛，放松肩膀。",
        ["restTipLong2"] = "站起来走动一下。",
        ["restTipLong3"] = "快结束了，伸个懒腰准备回来吧。",
        ["skipConfirm"] = "真的要跳过这次休息吗？眼睛会累的。",
        ["skipCancel"] = "继续休息",
        ["skipConfirmBtn"] = "确认跳过",
        ["bedtimeTitle"] = "该睡觉了",
        ["bedtimeSubtitle"] = "已经到了你设定的就寝时间，让眼睛好好休息吧。",
        ["bedtimeRestNow"] = "现在休息",
        ["bedtimeContinue"] = "再用一会儿",
        ["threshold"] = "用眼时长（分钟）",
        ["restDuration"] = "休息时长（分钟）",
        ["bedtime"] = "就寝时间（HH:mm）",
        ["scenario"] = "场景",
        ["lang"] = "语言",
        ["temperature"] = "屏幕色温",
        ["tempEnabled"] = "随用眼时长调暖屏幕",
        ["nightMode"] = "夜间模式",
        ["dnd"] = "勿扰模式",
        ["ballVisible"] = "显示浮动球",
        ["autoUpdate"] = "自动更新",
        ["chooseAvatar"] = "选择头像...",
        ["resetAvatar"] = "恢复默认头像",
        ["save"] = "保存",
        ["cropTitle"] = "裁剪头像",
        ["cropConfirm"] = "确定",
        ["cropCancel"] = "取消",
        ["cropRemoveBg"] = "去除背景",
    };

    /// <summary>
    /// English table, used for every Lang other than "zh".
    /// </summary>
    private static readonly Dictionary<string, string> En = new()
    {
        ["updateReadyTitle"] = "Update ready",
        ["updateReadyText"] = "A new version has been downloaded and is used after a restart.",
        ["restComplete"] = "Break complete!",
        ["startWork"] = "Start working",
        ["skipRest"] = "Skip break",
        ["extendRest"] = "Extend 5 min",
        ["extendUsedTip"] = "This break has already been extended",
        ["promoText"] = "More eye-care tips: ",
        ["promoQueued"] = "The site opens after your break",
        ["restTip"] = "Look into the distance and blink slowly.",
        ["restTipLong1"] = "Close your eyes and relax your shoulders.",
        ["restTipLong2"] = "Stand up and move around a little.",
        ["restTipLong3"] = "Almost done: stretch and get ready.",
        ["skipConfirm"] = "Really skip this break? Your eyes will get tired.",
        ["skipCancel"] = "Keep resting",
        ["skipConfirmBtn"] = "Skip anyway",
        ["bedtimeTitle"] = "Time for bed",
        ["bedtimeSubtitle"] = "Your bedtime has come. Let your eyes rest.",
        ["bedtimeRestNow"] = "Rest now",
        ["bedtimeContinue"] = "A little longer",
        ["threshold"] = "Screen time (min)",
        ["restDuration"] = "Break length (min)",
        ["bedtime"] = "Bedtime (HH:mm)",
        ["scenario"] = "Scenario",
        ["lang"] = "Language",
        ["temperature"] = "Screen warmth",
        ["tempEnabled"] = "Warm the screen as use builds up",
        ["nightMode"] = "Night mode",
        ["dnd"] = "Do Not Disturb",
        ["ballVisible"] = "Show the ball",
        ["autoUpdate"] = "Update automatically",
        ["chooseAvatar"] = "Choose avatar...",
        ["resetAvatar"] = "Reset avatar",
        ["save"] = "Save",
        ["cropTitle"] = "Crop avatar",
        ["cropConfirm"] = "OK",
        ["cropCancel"] = "Cancel",
        ["cropRemoveBg"] = "Remove background",
    };

    private readonly DispatcherTimer _timer;
    private AppState _state = AppState.Working;
    // Minutes of screen use since the last rest.
    private double _accum;
    /// <summary>
    /// End of a 30-minute pause set by TogglePauseOnce, compared with the local clock on each tick.
    /// </summary>
    private DateTime _pauseUntil;
    private RestOverlay? _restOverlay;
    private readonly List<ScreenCurtain> _curtains = new();
    /// <summary>
    /// Seconds still left in the current rest, kept here so an extension can reopen the overlay
    /// from where the count stood.
    /// </summary>
    private int _restRemaining;
    /// <summary>
    /// Set once a rest has been extended; StartRest clears it, so each rest allows one 5-minute
    /// extension.
    /// </summary>
    private bool _extendUsed;
    /// <summary>
    /// URL queued by DeferOpenWebsite; it is opened when the rest completes or ends, and then
    /// cleared.
    /// </summary>
    private string? _deferredWebsite;
    /// <summary>
    /// Non-null while the bedtime prompt is open, which stops OnTick from checking bedtime again.
    /// </summary>
    private BedtimeOverlay? _bedtimeOverlay;
    // 0 until the first kelvin is applied.
    private int _lastKelvin;
    /// <summary>
    /// Per-screen tint windows, created on the first tick where gamma is not supported and kept
    /// afterwards.
    /// </summary>
    private readonly List<WarmTintOverlay> _tints = new();

    public Config Settings { get; private set; }
    public bool PauseOn => _state == AppState.Paused;
    public string Lang => Settings.Lang;

    private static App CurrentApp => (App)Application.Current;

    /// <summary>
    /// Settings is loaded first because ApplyLanguage, LoadForm and every tick read it.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        Settings = Config.Load();
        ApplyLanguage();
        LoadForm();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += OnTick;
        _timer.Start();
    }

    /// <summary>
    /// Example: with Lang "en", Translate("save") gives "Save", and an unknown key such as "foo"
    /// comes back unchanged.
    /// </summary>
    public string Translate(string key) =>
        (Lang == "zh" ? Zh : En).TryGetValue(key, out var text) ? text : key;

    private void OnTick(object? sender, EventArgs e)
    {
        // A pause that has run out turns back into Working on this same tick, so this tick already
        // counts.
        if (_state == AppState.Paused && DateTime.Now >= _pauseUntil) _state = AppState.Working;
        if (_state == AppState.Working)
        {
            // Example: with Threshold 45, a rest starts after 2700 working ticks. Under Do Not
            // Disturb the count keeps growing but no rest starts, so the first tick after turning
            // it off can start one at once.
            _accum += 1.0 / 60;
            if (!Settings.Dnd && _accum >= Settings.Threshold) StartRest();
        }
        // This runs after the threshold test, so a tick that has just started a rest (now Resting)
        // skips the bedtime check.
        if (_state == AppState.Working && !Settings.Dnd && _bedtimeOverlay == null) CheckBedtime();
        UpdateTemperature();
        // Runs in every state, so the ball also follows pauses and rests.
        CurrentApp.Ball?.UpdateState(_accum, Settings.Threshold, _restOverlay != null, Settings.Dnd, _state);
    }

    /// <summary>
    /// Only Working and Paused switch; during or after a rest the call does nothing.
    /// </summary>
    public void TogglePauseOnce()
    {
        if (_state == AppState.Working)
        {
            _state = AppState.Paused;
            _pauseUntil = DateTime.Now.AddMinutes(30);
        }
        else if (_state == AppState.Paused)
        {
            _state = AppState.Working;
        }
    }

    public void StartRest()
    {
        // One rest at a time: a second call while the overlay is open returns without changing
        // state.
        if (_restOverlay != null) return;
        _state = AppState.Resting;
        _extendUsed = false;
        foreach (var screen in System.Windows.Forms.Screen.AllScreens)
        {
            // The primary screen gets no curtain; each other screen is covered by a curtain built
            // from a capture of its own bounds.
            if (screen.Primary) continue;
            var curtain = new ScreenCurtain(FrostedBackdrop.CaptureScreen(screen.Bounds), screen.Bounds);
            curtain.Show();
            _curtains.Add(curtain);
        }
        // Example: RestDuration 5 gives 300 seconds; an extension later adds 300 more to whatever
        // is left.
        _restRemaining = Settings.RestDuration * 60;
        var ball = CurrentApp.Ball;
        // The ball centre is passed as the origin of the entrance; a hidden or missing ball gives
        // none.
        Point? ballCentre = ball != null && ball.IsVisible
            ? new Point(ball.Left + ball.ActualWidth / 2, ball.Top + ball.ActualHeight / 2)
            : null;
        OpenRestOverlay(ballCentre);
    }

    private void OpenRestOverlay(Point? bloomOrigin)
    {
        // The overlay gets the remaining seconds, so reopening after an extension continues the
        // count instead of restarting it.
        var overlay = new RestOverlay(this, _restRemaining);
        _restOverlay = overlay;
        overlay.Show();
        overlay.PlaySimpleEntrance(bloomOrigin);
        overlay.SetExtendAvailable(!_extendUsed);
        overlay.StartTimer();
        // The overlay takes clicks only once its entrance has played.
        var delay = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.6) };
        delay.Tick += (_, _) =>
        {
            delay.Stop();
            overlay.EnableInteraction();
        };
        delay.Start();
    }

    /// <summary>
    /// Called by the overlay as the count runs down; this value is what ExtendRestOnce adds to.
    /// </summary>
    public void OnRestTick(int remaining)
    {
        _restRemaining = remaining;
    }

    /// <summary>
    /// The overlay and curtains stay open in RestDone until StartWorkAfterRest or a skip calls
    /// EndRest, but the queued website opens now.
    /// </summary>
    public void OnRestComplete()
    {
        _state = AppState.RestDone;
        OpenDeferredWebsite();
    }

    public void StartWorkAfterRest() => EndRest();

    public void SkipRestConfirmed() => EndRest();

    /// <summary>
    /// Shared end of a rest: closes the overlay and every curtain, resets the use count to 0 and
    /// lets the next tick count again.
    /// </summary>
    private void EndRest()
    {
        _restOverlay?.Close();
        _restOverlay = null;
        foreach (var curtain in _curtains) curtain.Close();
        _curtains.Clear();
        _accum = 0;
        _state = AppState.Working;
        OpenDeferredWebsite();
    }

    private void OpenDeferredWebsite()
    {
        if (_deferredWebsite == null) return;
        try
        {
            // UseShellExecute has the shell open the URL with its default handler; a failed launch
            // is ignored, and the URL is dropped either way.
            Process.Start(new ProcessStartInfo(_deferredWebsite) { UseShellExecute = true });
        }
        catch
        {
        }
        _deferredWebsite = null;
    }

    public void ExtendRestOnce()
    {
        // Ignored when no rest is open or the one extension has been spent.
        if (_extendUsed || _restOverlay == null) return;
        _extendUsed = true;
        // The overlay is closed and rebuilt with 5 more minutes and no origin point; example: with
        // 120 s left, the new overlay starts at 420 s.
        _restOverlay.Close();
        _restRemaining += 5 * 60;
        OpenRestOverlay(null);
    }

    public void DeferOpenWebsite(string url)
    {
        _deferredWebsite = url;
    }

    private static bool TryParseBedtime(string text, out TimeSpan timeOfDay)
    {
        // Only an exact 24-hour time such as "22:15" passes; "25:00" or free text fails.
        bool ok = DateTime.TryParseExact(text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time);
        timeOfDay = time.TimeOfDay;
        return ok;
    }

    private void CheckBedtime()
    {
        var now = DateTime.Now;
        // Today's date in invariant yyyy-MM-dd form is stored in Settings, so the prompt shows
        // once per calendar day, even across restarts.
        string today = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Example: with bedtime 22:15, the first working tick at or after 22:15 prompts. Ticks
        // after midnight are before 22:15 again, so the check waits for the next evening.
        if (!TryParseBedtime(Settings.Bedtime, out var bedtime) || now.TimeOfDay < bedtime
            || Settings.BedtimePromptDate == today) return;
        // The date is saved before the overlay opens, so neither answer brings the prompt back the
        // same day.
        Settings.BedtimePromptDate = today;
        Settings.Save();
        _bedtimeOverlay = new BedtimeOverlay(this);
        _bedtimeOverlay.Show();
        _bedtimeOverlay.Activate();
    }

    public void OnBedtimeContinue()
    {
        _bedtimeOverlay?.Close();
        _bedtimeOverlay = null;
    }

    /// <summary>
    /// Closes the prompt first; StartRest then begins a rest whatever _accum holds.
    /// </summary>
    public void OnBedtimeRest()
    {
        OnBedtimeContinue();
        StartRest();
    }

    private void UpdateTemperature()
    {
        // The scenario base is lowered by use against the threshold; GammaControllerTests shows
        // 5800 K at 0 min and 5200 K at 22.5 of 45 min.
        int kelvin = GammaController.ComputeFinalKelvin(
            GammaController.GetScenarioKelvin(Settings.Scenario, Settings.NightMode),
            _accum, Settings.Threshold, Settings.TempEnabled);
        // The ramp is set only on a change; since _lastKelvin starts at 0, the first tick applies
        // any nonzero result.
        if (kelvin != _lastKelvin)
        {
            _lastKelvin = kelvin;
            GammaController.ApplyTemperature(kelvin);
        }
        // The same warmth colours the swatch in the form and, without gamma support, sets the tint
        // strength: warmth 0.7 gives 0.21.
        double warmth = GammaController.ComputeWarmth(_accum, Settings.Threshold, Settings.TempEnabled, Settings.NightMode);
        TempSwatch.Background = new SolidColorBrush(GammaController.InterpolateTempColor(warmth));

        // Where the gamma ramp is refused, translucent windows tint each screen instead.
        if (GammaController.IsSupported) return;
        // Tint windows are made for the screens present on the first unsupported tick and are not
        // rebuilt later in this class.
        if (_tints.Count == 0)
        {
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                var tint = new WarmTintOverlay(screen.Bounds);
                tint.Show();
                _tints.Add(tint);
            }
        }
        var ball = CurrentApp.Ball;
        foreach (var tint in _tints)
        {
            tint.SetTint(warmth * 0.3);
            // Each tick restacks the tints just below the visible ball, so the ball stays above
            // them; with no visible ball they go to the top.
            if (ball != null && ball.IsVisible) tint.PlaceBelow(new WindowInteropHelper(ball).Handle);
            else tint.RaiseToTop();
        }
    }

    private void ApplyLanguage()
    {
        ThresholdLabel.Text = Translate("threshold");
        RestDurationLabel.Text = Translate("restDuration");
        BedtimeLabel.Text = Translate("bedtime");
        ScenarioLabel.Text = Translate("scenario");
        LangLabel.Text = Translate("lang");
        TempLabel.Text = Translate("temperature");
        TempEnabledBox.Content = Translate("tempEnabled");
        NightModeBox.Content = Translate("nightMode");
        DndBox.Content = Translate("dnd");
        BallVisibleBox.Content = Translate("ballVisible");
        AutoUpdateBox.Content = Translate("autoUpdate");
        ChooseAvatarButton.Content = Translate("chooseAvatar");
        ResetAvatarButton.Content = Translate("resetAvatar");
        SaveButton.Content = Translate("save");
    }

    /// <summary>Fills the form from Settings.</summary>
    public void LoadForm()
    {
        // LoadForm also runs from App.ShowMainWindow and after each save, so edits left unsaved in
        // the form are discarded.
        ThresholdBox.Text = Settings.Threshold.ToString(CultureInfo.InvariantCulture);
        RestDurationBox.Text = Settings.RestDuration.ToString(CultureInfo.InvariantCulture);
        BedtimeBox.Text = Settings.Bedtime;
        ScenarioBox.SelectedItem = Settings.Scenario;
        LangBox.SelectedItem = Settings.Lang;
        TempEnabledBox.IsChecked = Settings.TempEnabled;
        NightModeBox.IsChecked = Settings.NightMode;
        DndBox.IsChecked = Settings.Dnd;
        BallVisibleBox.IsChecked = Settings.BallVisible;
        AutoUpdateBox.IsChecked = Settings.AutoUpdate;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A value that does not parse, is not above 0, or is not HH:mm keeps the old one.
        var c = Settings.Clone();
        if (int.TryParse(ThresholdBox.Text, out var threshold) && threshold > 0) c.Threshold = threshold;
        if (int.TryParse(RestDurationBox.Text, out var restDuration) && restDuration > 0) c.RestDuration = restDuration;
        if (TryParseBedtime(BedtimeBox.Text, out _)) c.Bedtime = BedtimeBox.Text;
        // A combo box with no selection keeps the old scenario or language.
        c.Scenario = ScenarioBox.SelectedItem as string ?? c.Scenario;
        c.Lang = LangBox.SelectedItem as string ?? c.Lang;
        c.TempEnabled = TempEnabledBox.IsChecked == true;
        c.NightMode = NightModeBox.IsChecked == true;
        c.Dnd = DndBox.IsChecked == true;
        c.BallVisible = BallVisibleBox.IsChecked == true;
        c.AutoUpdate = AutoUpdateBox.IsChecked == true;
        Settings = c;
        // Saves Settings, then shows or hides the ball.
        CurrentApp.SetBallVisible(c.BallVisible);
        // Labels are redrawn in the new language and the form is refilled with the kept values.
        // The temperature is recomputed now instead of on the next tick.
        ApplyLanguage();
        LoadForm();
        UpdateTemperature();
    }

    private void ChooseAvatar_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
        if (dialog.ShowDialog(this) != true) return;
        var picked = AvatarHelper.LoadAvatar(dialog.FileName);
        // A file that cannot be loaded as an avatar leaves the settings unchanged.
        if (picked == null) return;
        // A picture already cut out is used as it is; any other is cropped to the saved avatar.
        if (AvatarHelper.HasTransparentPixels(picked))
        {
            // AvatarPath points at the picked file; per AvatarHelperTests, it wins over a saved
            // crop while that file exists.
            Settings.AvatarPath = dialog.FileName;
        }
        else
        {
            var crop = new AvatarCropWindow(dialog.FileName) { Owner = this };
            crop.SetTexts(Translate("cropTitle"), Translate("cropConfirm"), Translate("cropCancel"), Translate("cropRemoveBg"));
            crop.ShowDialog();
            // Cancelling the crop changes nothing.
            if (!crop.Confirmed) return;
            // An empty AvatarPath falls back to the saved crop, as AvatarHelperTests shows.
            Settings.AvatarPath = "";
        }
        ApplyAvatar();
    }

    private void ResetAvatar_Click(object sender, RoutedEventArgs e)
    {
        // With the saved crop deleted and the path empty, the effective avatar path becomes null,
        // the case the tests check.
        AvatarHelper.DeleteSavedAvatar();
        Settings.AvatarPath = "";
        ApplyAvatar();
    }

    private void ApplyAvatar()
    {
        // Settings are saved before the ball is told, so the choice persists even when no ball
        // exists.
        Settings.Save();
        CurrentApp.Ball?.SetAvatar(Settings.AvatarPath);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing only hides the window; the program goes on in the tray until Quit.
        e.Cancel = true;
        Hide();
    }
}

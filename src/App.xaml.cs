/*
 * Starts the tray program. A pending update is applied first, and if one applies, startup ends
 * there. Otherwise it builds the tray icon, the hidden main window and the floating ball, then
 * schedules the update check. The App methods reach the main window through MainWindowInstance and
 * do nothing while it is null. On exit the gamma is reset and the tray icon disposed.
 */
using System.Drawing;
using System.Windows;

namespace IxdaVia;

/// <summary>
/// Tray program: the main window stays hidden until asked for, the ball floats on top, and the
/// program ends only through Quit.
/// </summary>
public partial class App : Application
{
    private System.Windows.Forms.NotifyIcon? _trayIcon;

    public MainWindow? MainWindowInstance { get; private set; }
    public BallWindow? Ball { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // When an update is applied the program shuts down before any window or tray icon exists.
        if (Updater.TryApplyPendingUpdate()) { Shutdown(); return; }

        _trayIcon = new System.Windows.Forms.NotifyIcon { Icon = SystemIcons.Application, Text = "AeroEye", Visible = true };
        _trayIcon.DoubleClick += (_, _) => ShowMainWindow();

        MainWindowInstance = new MainWindow();
        // The ball reads MainWindowInstance.Settings in its constructor, so it comes second.
        Ball = new BallWindow(this);
        // The ball is built even when it starts hidden, so SetBallVisible can show it later.
        if (MainWindowInstance.Settings.BallVisible) Ball.Show();
        Updater.ScheduleAutoCheck(this);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        GammaController.Reset();
        _trayIcon?.Dispose();
        base.OnExit(e);
    }

    public void ShowTrayBalloon(string title, string text)
    {
        _trayIcon?.ShowBalloonTip(5000, title, text, System.Windows.Forms.ToolTipIcon.Info);
    }

    public void ToggleDnd()
    {
        if (MainWindowInstance == null) return;
        MainWindowInstance.Settings.Dnd = !MainWindowInstance.Settings.Dnd;
        MainWindowInstance.Settings.Save();
    }

    public void TriggerRestNow()
    {
        MainWindowInstance?.StartRest();
    }

    public void ShowMainWindow()
    {
        if (MainWindowInstance == null) return;
        MainWindowInstance.LoadForm();
        MainWindowInstance.Show();
        MainWindowInstance.Activate();
    }

    public void SetBallVisible(bool visible)
    {
        if (MainWindowInstance == null) return;
        MainWindowInstance.Settings.BallVisible = visible;
        MainWindowInstance.Settings.Save();
        if (visible) Ball?.Show();
        else Ball?.Hide();
    }
}

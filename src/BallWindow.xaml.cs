/*
 * Drives a small always-available avatar window that can be dragged, has a right-click menu of app
 * actions and opens the main window on double-click. Two DispatcherTimers tick about every 33 ms.
 * One runs a breathing and hopping idle animation; the other, only in the last minute before a
 * lock, pulses an alarm glow. Each reads its own Stopwatch, so motion depends on elapsed time
 * rather than on how many ticks arrived. UpdateState refreshes the tooltip, dimming and alarm from
 * the values passed in. OnClosing stops both timers.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace IxdaVia
{
    public partial class BallWindow : Window
    {
        private readonly App _app;
        private string _avatarPath;
        private Point _dragStart;
        private bool _isDragging;
        private DispatcherTimer _alarmTimer;
        private Stopwatch _alarmWatch = new Stopwatch();
        private DispatcherTimer _idleTimer;
        private Stopwatch _idleWatch = new Stopwatch();
        private readonly Random _idleRandom = new Random();
        /// <summary>
        /// Hop parameters are set by IdleTick when a hop begins and read on every tick to compute
        /// its offset.
        /// </summary>
        private double _idleHopStart;
        private double _idleHopDuration;
        private double _idleHopHeight;

        public bool TooltipOpen { get; private set; }

        public BallWindow(App app)
        {
            InitializeComponent();
            _app = app;
            BallTooltip.Opened += (s, e) => TooltipOpen = true;
            BallTooltip.Closed += (s, e) => TooltipOpen = false;
            // With no main window the path is null, and LoadEffectiveAvatar falls back to the
            // saved or default image.
            SetAvatar(app.MainWindowInstance?.Settings.AvatarPath);
            StartIdleAnimation();
        }

        public void SetAvatar(string path)
        {
            _avatarPath = path;
            var resolved = AvatarHelper.LoadEffectiveAvatar(path);
            if (resolved != null)
            {
                AvatarImage.Source = resolved;
                AvatarHelper.ApplyCircleClip(AvatarImage, 64);
            }
            else
            {
                AvatarImage.Source = null;
                AvatarImage.Clip = null;
            }
            // Resets any dimming. A later UpdateState call may dim it again.
            AvatarForeground.Opacity = 1.0;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            StopAlarm();
            StopIdleAnimation();
            base.OnClosing(e);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var wa = SystemParameters.WorkArea;
            // The ball is placed 40 DIPs in from the bottom-right of the work area.
            Left = wa.Right - Width - 40;
            Top = wa.Bottom - Height - 40;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A second press of a double-click is ignored, so it does not start a drag;
            // Window_MouseDoubleClick handles it.
            if (e.ClickCount == 2) { return; }
            _dragStart = e.GetPosition(this);
            _isDragging = true;
            CaptureMouse();
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging && e.LeftButton == MouseButtonState.Pressed)
            {
                // The offset is from the pointer's press point in window coordinates. Moving the
                // window by it brings that point back under the pointer, so no start position
                // needs updating.
                var p = e.GetPosition(this) - _dragStart;
                Left += p.X;
                Top += p.Y;
            }

            var mousePos = e.GetPosition(this);
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            // These run on every move, not only while dragging, so the avatar reacts to the
            // pointer whenever it is over the window.
            Avatar3DHelper.UpdateParallax(AvatarParallaxHost, null, mousePos, center, 2.5, 2.0);
            Avatar3DHelper.UpdateTilt(AvatarTiltHost, mousePos, center, 4.0, 0.025);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            _isDragging = false;
            ReleaseMouseCapture();
        }

        private void Window_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            var main = _app.MainWindowInstance;
            var s = main?.Settings;
            // With no main window or settings, these read as false and the menu falls back to
            // English.
            bool dnd = s?.Dnd == true;
            bool paused = main?.PauseOn == true;
            bool isZh = s?.Lang == "zh";

            // The menu is rebuilt on each right-click so its check marks reflect the current pause
            // and DND state.
            var menu = new ContextMenu();
            menu.Items.Add(new MenuItem
            {
                Header = isZh ? "暂停 30 分钟" : "Pause 30 min",
                IsCheckable = true,
                IsChecked = paused,
                Command = new RelayCommand(_ => main?.TogglePauseOnce())
            });
            menu.Items.Add(new MenuItem
            {
                Header = isZh ? "勿扰模式" : "Do Not Disturb",
                IsCheckable = true,
                IsChecked = dnd,
                Command = new RelayCommand(_ => _app.ToggleDnd())
            });
            menu.Items.Add(new MenuItem
            {
                Header = isZh ? "立即休息" : "Rest Now",
                Command = new RelayCommand(_ => _app.TriggerRestNow())
            });
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem
            {
                Header = isZh ? "设置..." : "Settings...",
                Command = new RelayCommand(_ => _app.ShowMainWindow())
            });
            menu.Items.Add(new MenuItem
            {
                Header = isZh ? "隐藏浮动球" : "Hide Ball",
                Command = new RelayCommand(_ => _app.SetBallVisible(false))
            });
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem
            {
                Header = isZh ? "退出" : "Quit",
                Command = new RelayCommand(_ => Application.Current.Shutdown())
            });

            menu.PlacementTarget = this;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        private void Window_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            _app.ShowMainWindow();
        }

        public void UpdateState(double accum, int threshold, bool locked, bool dnd, MainWindow.AppState state)
        {
            // Example: threshold 20, accum 18.3 gives remain ceil(1.7) = 2. Past the threshold it
            // stays 0.
            double remain = Math.Max(0, Math.Ceiling(threshold - accum));
            bool isZh = _app.MainWindowInstance?.Lang == "zh";
            string usedText = isZh
                ? $"用眼 {Math.Floor(accum)} 分钟"
                : $"{Math.Floor(accum)} min used";
            string remainText = isZh
                ? $"{remain} 分钟后锁定"
                : $"Lock in {remain} min";
            BallTooltip.Content = usedText + "\n" + remainText;

            // True only when under one minute is left and the threshold is not yet reached. Accum
            // 19.2 of 20 triggers it; accum 20 does not.
            bool lastMinute = threshold - accum <= 1.0 && threshold - accum > 0;
            bool showAlarm = !locked && !dnd && state != MainWindow.AppState.Resting &&
                             state != MainWindow.AppState.RestDone && state != MainWindow.AppState.Paused &&
                             lastMinute;
            if (showAlarm)
            {
                BallTooltip.Content = isZh
                    ? usedText + "\n即将锁定！请保存手头工作"
                    : usedText + "\nLocking soon! Save your work";
                // Called on each update during the last minute; StartAlarm returns early when
                // already running, so the pulse keeps its phase.
                StartAlarm();
            }
            else
            {
                StopAlarm();
            }

            SetDim(dnd || state == MainWindow.AppState.Paused || locked);
        }

        private void SetDim(bool dim)
        {
            AvatarForeground.Opacity = dim ? 0.5 : 1.0;
        }

        private void StartIdleAnimation()
        {
            if (_idleTimer != null) return;
            _idleWatch = Stopwatch.StartNew();
            // A start far in the past makes the very first tick begin a hop.
            _idleHopStart = -1000;
            _idleHopDuration = 0;
            _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            _idleTimer.Tick += IdleTick;
            _idleTimer.Start();
        }

        private void IdleTick(object sender, EventArgs e)
        {
            double t = _idleWatch.Elapsed.TotalSeconds;

            double phase = 2 * Math.PI * t / 5.5;
            // A 5.5 s cycle scales the avatar by ±1.8%, and the vertical drift below follows the
            // same cycle, lagging by 0.4 rad, at ±1 DIP.
            double breath = 1.0 + 0.018 * Math.Sin(phase);
            AvatarScale.ScaleX = breath;
            AvatarScale.ScaleY = breath;

            double drift = -1.0 * Math.Sin(phase - 0.4);

            // The random part is redrawn on every tick. A new hop can start once 12 s plus the
            // previous hop's length have passed, and one always starts before 25 s plus that
            // length.
            if (t - _idleHopStart > (_idleHopDuration + 12 + _idleRandom.NextDouble() * 13))
            {
                _idleHopStart = t;
                _idleHopDuration = 0.25;
                _idleHopHeight = 2.0;
            }

            double hop = 0;
            double hopProgress = (t - _idleHopStart) / _idleHopDuration;
            if (hopProgress >= 0 && hopProgress <= 1)
            {
                // Parabola over the 0.25 s hop: 0 at both ends and -2 DIP (upward) at the
                // midpoint.
                hop = -_idleHopHeight * 4 * hopProgress * (1 - hopProgress);
            }

            AvatarIdleTranslate.Y = drift + hop;
        }

        private void StopIdleAnimation()
        {
            if (_idleTimer != null)
            {
                _idleTimer.Stop();
                _idleTimer.Tick -= IdleTick;
                _idleTimer = null;
            }
            // Restores the neutral pose so a stopped animation does not leave the avatar frozen
            // mid-motion.
            AvatarScale.ScaleX = 1.0;
            AvatarScale.ScaleY = 1.0;
            AvatarIdleTranslate.Y = 0;
        }

        private void StartAlarm()
        {
            if (_alarmTimer != null) return;
            AlarmGlow.Opacity = 0.3;
            AlarmGlowShadow.Opacity = 0.15;
            _alarmWatch = Stopwatch.StartNew();
            _alarmTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            _alarmTimer.Tick += AlarmTick;
            _alarmTimer.Start();
        }

        private void AlarmTick(object sender, EventArgs e)
        {
            // Sine at 0.6 Hz mapped to 0..1, one pulse every ~1.67 s. Glow opacity swings 0.3–0.9
            // and the shadow 0.1–0.25.
            double v = (Math.Sin(2 * Math.PI * 0.6 * _alarmWatch.Elapsed.TotalSeconds) + 1) / 2;
            AlarmGlow.Opacity = 0.3 + 0.6 * v;
            AlarmGlowShadow.Opacity = 0.1 + 0.15 * v;
        }

        private void StopAlarm()
        {
            if (_alarmTimer != null)
            {
                _alarmTimer.Stop();
                _alarmTimer.Tick -= AlarmTick;
                _alarmTimer = null;
            }
            AlarmGlow.Opacity = 0;
            AlarmGlowShadow.Opacity = 0;
        }

        /// <summary>
        /// Minimal ICommand for the context menu. CanExecute is always true and CanExecuteChanged
        /// stores no handlers, so every item stays enabled.
        /// </summary>
        private class RelayCommand : System.Windows.Input.ICommand
        {
            private readonly Action<object> _execute;
            public RelayCommand(Action<object> execute) { _execute = execute; }
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object parameter) { return true; }
            public void Execute(object parameter) { _execute(parameter); }
        }
    }
}

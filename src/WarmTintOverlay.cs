/*
 * Each overlay covers one monitor, whose bounds it receives in physical pixels. Once its native
 * handle exists, it adds extended styles and converts those bounds to device-independent units.
 * SetTint then changes only the background alpha, and PlaceBelow and RaiseToTop reorder the window
 * through SetWindowPos, doing nothing until a handle exists.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace IxdaVia
{
    /// <summary>
    /// Ventana por monitor con fondo cálido cuyo alfa fija la intensidad del tinte.
    /// Cobertura por monitor = sin costuras entre pantallas. Click-through via
    /// WS_EX_TRANSPARENT, sin activarse ni aparecer en Alt+Tab.
    /// Ubicación: Left/Top/Width/Height a partir de px físicos divididos por el DPI.
    /// Z-order: lo coloca la API nativa.
    /// </summary>
    public class WarmTintOverlay : Window
    {
        public static readonly Color WarmColor = (Color)ColorConverter.ConvertFromString("#FF8C32");
        private readonly System.Drawing.Rectangle _physicalBounds;
        private IntPtr _hwnd;
        /// <summary>
        /// Starts at 0 to match the initially transparent brush, so an early SetTint(0) changes
        /// nothing.
        /// </summary>
        private byte _lastAlpha = 0;

        public WarmTintOverlay(System.Drawing.Rectangle physicalBounds)
        {
            _physicalBounds = physicalBounds;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = new SolidColorBrush(Color.FromArgb(0, WarmColor.R, WarmColor.G, WarmColor.B));
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            IsHitTestVisible = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Parks the window off-screen at a placeholder size until ApplyLayout sets the real
            // bounds.
            Left = -32000; Top = -32000; Width = 100; Height = 100;
            SourceInitialized += OnSourceInitialized;
        }

        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            // Without a handle, styles and layout are left unchanged.
            if (_hwnd == IntPtr.Zero) return;
            // Read-modify-write keeps the existing style bits and ORs in the new ones.
            uint ex = NativeMethods.GetWindowLong(_hwnd, NativeMethods.GWL_EXSTYLE);
            NativeMethods.SetWindowLong(_hwnd, NativeMethods.GWL_EXSTYLE, ex
                | NativeMethods.WS_EX_TRANSPARENT
                | NativeMethods.WS_EX_NOACTIVATE
                | NativeMethods.WS_EX_TOOLWINDOW);
            ApplyLayout();
        }

        public void ApplyLayout()
        {
            // Divides physical pixels by the window's DPI scale. For example, 3840 px wide at
            // scale 1.5 gives a Width of 2560, and a left edge of 1920 gives 1280.
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            Left = _physicalBounds.Left / dpi.DpiScaleX;
            Top = _physicalBounds.Top / dpi.DpiScaleY;
            Width = _physicalBounds.Width / dpi.DpiScaleX;
            Height = _physicalBounds.Height / dpi.DpiScaleY;
        }

        public void SetTint(double opacity)
        {
            // For example, 0.3 gives 76.5, which the cast truncates to 76. Values above 1 clamp to
            // 255 and negative values clamp to 0.
            byte alpha = (byte)Math.Clamp(opacity * 255.0, 0, 255);
            if (alpha == _lastAlpha) return;        // skip si cambio imperceptible
            _lastAlpha = alpha;
            Background = new SolidColorBrush(Color.FromArgb(alpha, WarmColor.R, WarmColor.G, WarmColor.B));
        }

        /// <summary>Lo deja justo debajo del anchor; sin anchor, lo pone topmost.</summary>
        public void PlaceBelow(IntPtr anchorHwnd)
        {
            if (_hwnd == IntPtr.Zero) return;
            // SetWindowPos inserts this window directly after the anchor, which places it below
            // the anchor in z-order.
            IntPtr after = anchorHwnd != IntPtr.Zero ? anchorHwnd : NativeMethods.HWND_TOPMOST;
            // Move and size flags make the zero coordinates ignored, and the no-activate flag
            // leaves focus where it is.
            NativeMethods.SetWindowPos(_hwnd, after, 0, 0, 0, 0,
                NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
        }

        public void RaiseToTop()
        {
            if (_hwnd == IntPtr.Zero) return;
            NativeMethods.SetWindowPos(_hwnd, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0,
                NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
        }

        /// <summary>
        /// Zero until SourceInitialized has obtained a handle.
        /// </summary>
        public IntPtr Handle => _hwnd;
    }
}

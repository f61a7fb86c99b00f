/*
 * Lets the user frame a picture inside a circular mask before it is saved as the avatar. The image
 * is fitted to a fixed square viewport, then mouse drags pan it and the wheel zooms it. Every
 * change goes through ClampAndApply, which limits the pan and writes scale and offset to the
 * ImgScale and ImgTranslate transforms. Pan is kept in viewport DIPs, measured from the image
 * being centred. Confirm hands the same geometry to AvatarHelper.SaveCroppedAvatar, which converts
 * it back to source pixels, so the saved crop matches what was on screen.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Diagnostics;

namespace IxdaVia
{
    public partial class AvatarCropWindow : Window
    {
        /// <summary>
        /// Decoded once in the constructor and used for every later size calculation and for the
        /// final crop.
        /// </summary>
        private BitmapSource _source;
        /// <summary>
        /// Image offset in DIPs from its centred position, applied directly as the translate
        /// transform.
        /// </summary>
        private double _panX;
        private double _panY;
        private bool _dragging;
        private Point _dragStart;
        private double _dragStartPanX;
        private double _dragStartPanY;

        // Editor viewport (visible crop area) and circle radius — both in DIPs
        private const double EditorSize = 320;
        private const double CircleRadius = 140;
        private const int OutputSize = 256;

        public bool Confirmed { get; private set; }

        public void SetTexts(string title, string confirm, string cancel, string removeBgLabel)
        {
            TitleText.Text = title;
            ConfirmButton.Content = confirm;
            CancelButton.Content = cancel;
            BtnRemoveBg.Content = removeBgLabel;
        }

        /// <summary>
        /// User zoom on top of DisplayScale, kept between 0.5 and 5.0 by the wheel handler.
        /// </summary>
        private double _scale = 1.0;

        // URL of the background-removal tool, opened in the browser.
        private const string RemoveBgUrl = "https://tools.example/remove-bg.html";

        public AvatarCropWindow(string imagePath)
        {
            InitializeComponent();
            _source = LoadSource(imagePath);
            SourceImage.Source = _source;
            // Runs once at startup so the initial zero pan is clamped before the first render.
            ClampAndApply();
        }

        private BitmapSource LoadSource(string path)
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad reads the whole file during EndInit, so the file is not left open while the
            // window is shown.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.EndInit();
            return bi;
        }

        /// <summary>
        /// Example: a 640x480 source gives min(320/640, 320/480) = 0.5, so the long edge fills the
        /// 320 DIP viewport.
        /// </summary>
        private double DisplayScale
        {
            get
            {
                // Base scale so the whole source fits inside the editor
                return Math.Min(EditorSize / _source.PixelWidth, EditorSize / _source.PixelHeight);
            }
        }

        private void ClampAndApply()
        {
            double effective = DisplayScale * _scale;
            // This guard stops the divisions below from producing infinities.
            if (effective <= 0) return;

            // Converts the on-screen circle radius into source pixels. At 640x480 with _scale 2,
            // effective is 1.0 and the radius is 140 px.
            double circleRadiusInSrcPx = CircleRadius / effective;
            double halfWidth = _source.PixelWidth / 2.0;
            double halfHeight = _source.PixelHeight / 2.0;
            // Pan limits that keep the circle inside the image edges.
            double maxPanX = (halfWidth - circleRadiusInSrcPx) * effective;
            double minPanX = (-halfWidth + circleRadiusInSrcPx) * effective;
            double maxPanY = (halfHeight - circleRadiusInSrcPx) * effective;
            double minPanY = (-halfHeight + circleRadiusInSrcPx) * effective;

            // Clamp pan so the circle stays fully inside the image whenever possible.
            if (circleRadiusInSrcPx <= halfWidth && circleRadiusInSrcPx <= halfHeight)
            {
                _panX = Math.Max(minPanX, Math.Min(maxPanX, _panX));
                _panY = Math.Max(minPanY, Math.Min(maxPanY, _panY));
            }
            else
            {
                // Image smaller than circle — keep image and circle overlapping
                double overlapMaxPanX = (halfWidth + circleRadiusInSrcPx) * effective;
                double overlapMinPanX = (-halfWidth - circleRadiusInSrcPx) * effective;
                double overlapMaxPanY = (halfHeight + circleRadiusInSrcPx) * effective;
                double overlapMinPanY = (-halfHeight - circleRadiusInSrcPx) * effective;
                _panX = Math.Max(overlapMinPanX, Math.Min(overlapMaxPanX, _panX));
                _panY = Math.Max(overlapMinPanY, Math.Min(overlapMaxPanY, _panY));
            }

            ImgScale.ScaleX = ImgScale.ScaleY = _scale;
            ImgTranslate.X = _panX;
            ImgTranslate.Y = _panY;
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragging = true;
            // New pan is the pan at press time plus the pointer's total offset since the press, so
            // the image follows the mouse one-to-one instead of accumulating per-move deltas.
            _dragStart = e.GetPosition(sender as UIElement);
            _dragStartPanX = _panX;
            _dragStartPanY = _panY;
            (sender as UIElement).CaptureMouse();
        }

        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            var p = e.GetPosition(sender as UIElement);
            var d = p - _dragStart;
            _panX = _dragStartPanX + d.X;
            _panY = _dragStartPanY + d.Y;
            ClampAndApply();
        }

        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _dragging = false;
            (sender as UIElement).ReleaseMouseCapture();
        }

        private void Grid_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel notch multiplies or divides the zoom by 1.1. The result is clamped to
            // 0.5–5.0, and a change below 0.001 means the limit was already reached, so nothing is
            // redrawn.
            double delta = e.Delta > 0 ? 1.1 : 1 / 1.1;
            double newScale = Math.Max(0.5, Math.Min(5.0, _scale * delta));
            if (Math.Abs(newScale - _scale) < 0.001) return;
            _scale = newScale;
            ClampAndApply();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Confirmed and DialogResult are set only when the file was written. On failure the
            // window still closes, with Confirmed left false.
            if (AvatarHelper.SaveCroppedAvatar(_source, EditorSize, CircleRadius, DisplayScale, _scale, _panX, _panY, OutputSize))
            {
                Confirmed = true;
                DialogResult = true;
            }
            Close();
        }

        private void BtnRemoveBg_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute hands the URL to the shell so the default browser opens it. Any
                // failure is reported in a message box rather than thrown.
                Process.Start(new ProcessStartInfo(RemoveBgUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开浏览器：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}

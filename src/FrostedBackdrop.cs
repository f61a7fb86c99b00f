/*
 * Takes a screenshot of the primary monitor and shows it in a WPF Image, collapsing the image when
 * capture fails. CaptureScreen copies screen pixels into a GDI+ bitmap, converts its HBITMAP into
 * a frozen BitmapSource, and frees the HBITMAP. Apply is the entry point that puts the result, or
 * its absence, into the control.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

namespace IxdaVia;

public static class FrostedBackdrop
{
    public static BitmapSource? CaptureScreen(Rectangle bounds)
    {
        try
        {
            using var bitmap = new Bitmap(bounds.Width, bounds.Height);
            using (var g = Graphics.FromImage(bitmap))
                g.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bitmap.Size);

            // GetHbitmap creates a GDI object that the caller owns, and the finally block frees it
            // whether or not the conversion succeeds.
            var hBitmap = bitmap.GetHbitmap();
            try
            {
                var source = Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the source read-only and usable from threads other than the one
                // that created it.
                source.Freeze();
                return source;
            }
            finally
            {
                NativeMethods.DeleteObject(hBitmap);
            }
        }
        catch
        {
            return null;
        }
    }

    public static BitmapSource? CapturePrimaryScreen()
    {
        var rect = NativeMethods.GetPrimaryMonitorRect();
        return CaptureScreen(new Rectangle(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top));
    }

    public static void Apply(System.Windows.Controls.Image backdropImage)
    {
        var backdrop = CapturePrimaryScreen();
        if (backdrop != null)
        {
            backdropImage.Source = backdrop;
            backdropImage.Visibility = Visibility.Visible;
        }
        else
        {
            backdropImage.Visibility = Visibility.Collapsed;
        }
    }
}

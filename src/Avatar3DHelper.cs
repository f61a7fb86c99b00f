using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace IxdaVia;

/// <summary>
/// Cursor-following depth effects shared by the ball and the overlays. Both fade out over
/// <see cref="Reach"/> DIPs from the avatar centre.
/// </summary>
public static class Avatar3DHelper
{
    private const double Reach = 100;

    public static void UpdateParallax(UIElement layer, UIElement? makeupHost, Point mousePos, Point centerPos,
        double parallaxOffset, double bounce)
    {
        var (dx, dy, near) = Offset(mousePos, centerPos);
        foreach (var element in new[] { layer, makeupHost })
        {
            if (element == null) continue;
            if (element.RenderTransform is not TranslateTransform shift)
                element.RenderTransform = shift = new TranslateTransform();
            shift.X = dx * parallaxOffset;
            // Negative Y lifts the layer as the cursor nears the centre.
            shift.Y = dy * parallaxOffset - near * bounce;
        }
    }

    public static void UpdateTilt(UIElement host, Point mousePos, Point centerPos, double tiltAngle, double breath)
    {
        var (dx, _, near) = Offset(mousePos, centerPos);
        if (host.RenderTransform is not TransformGroup group)
        {
            host.RenderTransform = group = new TransformGroup();
            host.RenderTransformOrigin = new Point(0.5, 0.5);
        }
        var rotate = group.Children.OfType<RotateTransform>().FirstOrDefault();
        if (rotate == null) group.Children.Add(rotate = new RotateTransform());
        rotate.Angle = dx * tiltAngle;
        var scale = GetOrCreateScale(group);
        scale.ScaleX = scale.ScaleY = 1 + near * breath;
    }

    public static ScaleTransform GetOrCreateScale(TransformGroup? group)
    {
        var scale = group?.Children.OfType<ScaleTransform>().FirstOrDefault();
        if (scale == null)
        {
            scale = new ScaleTransform();
            group?.Children.Add(scale);
        }
        return scale;
    }

    /// <summary>Offset from the centre as -1..1 per axis, and nearness from 0 (far) to 1 (at the centre).</summary>
    private static (double Dx, double Dy, double Near) Offset(Point mousePos, Point centerPos)
    {
        var d = mousePos - centerPos;
        return (Math.Clamp(d.X / Reach, -1, 1), Math.Clamp(d.Y / Reach, -1, 1), Math.Max(0, 1 - d.Length / Reach));
    }
}

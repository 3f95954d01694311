/*
 * Draws a camera logo whose look is driven entirely by Progress, expected between 0 and 1.
 * OnRender splits Progress into three overlapping eased phases: lens (0 to 0.36) fades and grows
 * the whole logo, shutter (0.22 to 0.62) extends two blades across the glass, and exposure (0.55
 * to 1) lights the red eye. All shapes use a fixed 512-unit design square that is scaled to fit
 * and centred in the element. Each opacity, transform and clip pushed onto the drawing context is
 * popped before OnRender returns.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RalnoTix.Windows.UI.Controls;

public sealed class LaunchCamera : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes every animated change to Progress re-run OnRender. Values outside 0 to 1
    /// are harmless because Phase clamps them.
    /// </summary>
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(
            nameof(Progress),
            typeof(double),
            typeof(LaunchCamera),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Maps Progress into the position within one sub-range. For example, Progress 0.42 in the
        // shutter range (0.22 to 0.62) gives 0.5.
        double Phase(double start, double end) => Math.Clamp((Progress - start) / (end - start), 0d, 1d);
        double SmoothStep(double value)
        {
            double t = Math.Clamp(value, 0d, 1d);
            // Uses the cubic 3t² − 2t³, which eases in and out. For example, 0.5 stays 0.5 and
            // 0.25 becomes 0.15625.
            return t * t * (3d - 2d * t);
        }
        // The ranges overlap, so the shutter starts moving while the lens is still settling, and
        // the eye starts glowing before the shutter finishes.
        double lens = SmoothStep(Phase(0d, 0.36d));
        double shutter = SmoothStep(Phase(0.22d, 0.62d));
        double exposure = SmoothStep(Phase(0.55d, 1d));

        // Falls back to a fixed size when the element has not been laid out yet and reports zero.
        double width = ActualWidth > 0 ? ActualWidth : 320d;
        double height = ActualHeight > 0 ? ActualHeight : 205d;
        // Fits the design square to the shorter side and grows it from 93% to full size as the
        // lens phase completes. For example, at 640×400 the scale goes from 400/512 × 0.93 ≈ 0.727
        // up to 0.78125.
        double scale = Math.Min(width, height) / 512d * (0.93d + 0.07d * lens);
        // Centres the scaled square. At 640×400 with scale 0.78125, x = (640 − 400) / 2 = 120 and
        // y = 0.
        double x = (width - 512d * scale) / 2d;
        double y = (height - 512d * scale) / 2d;

        // The whole logo fades from 15% to full opacity with the lens phase. This push and the two
        // transform pushes are undone by the three final pops.
        dc.PushOpacity(0.15d + 0.85d * lens);
        dc.PushTransform(new TranslateTransform(x, y));
        // Because the scale is pushed inside the translation, design coordinates are scaled first
        // and then offset. This lets all shapes below use raw 0–512 values.
        dc.PushTransform(new ScaleTransform(scale, scale));

        var bodyStroke = new Pen(new LinearGradientBrush([
            new GradientStop(Color.FromArgb(62, 255, 255, 255), 0),
            new GradientStop(Color.FromArgb(12, 255, 255, 255), 0.5),
            new GradientStop(Color.FromArgb(115, 0, 0, 0), 1)
        ], new Point(0.5, 0), new Point(0.5, 1)), 3.5d);
        dc.DrawRoundedRectangle(new LinearGradientBrush([
            new GradientStop(Color.FromRgb(45, 56, 73), 0),
            new GradientStop(Color.FromRgb(24, 32, 45), 0.52),
            new GradientStop(Color.FromRgb(14, 19, 28), 1)
        ], new Point(0.5, 0), new Point(0.5, 1)), bodyStroke, new Rect(2, 2, 508, 508), 112, 112);

        var lensRect = new Rect(54, 54, 404, 404);
        // The dark outline sits 2 units outside the lens plate so it rims the plate's edge.
        dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(174, 0, 0, 0)), 4), new Rect(52, 52, 408, 408), 72, 72);

        dc.DrawRoundedRectangle(new LinearGradientBrush([
            new GradientStop(Color.FromRgb(245, 247, 252), 0),
            new GradientStop(Color.FromRgb(209, 217, 227), 0.24),
            new GradientStop(Color.FromRgb(158, 168, 184), 0.52),
            new GradientStop(Color.FromRgb(224, 232, 240), 0.8),
            new GradientStop(Color.FromRgb(176, 186, 201), 1)
        ], new Point(0, 0), new Point(1, 1)), null, lensRect, 70, 70);

        var glassRect = new Rect(77, 77, 358, 358);
        dc.DrawRoundedRectangle(new LinearGradientBrush([
            new GradientStop(Color.FromRgb(37, 46, 60), 0),
            new GradientStop(Color.FromRgb(27, 34, 45), 0.5),
            new GradientStop(Color.FromRgb(21, 27, 37), 1)
        ], new Point(0.5, 0), new Point(0.5, 1)), null, glassRect, 47, 47);

        // The clip keeps the shutter blades and the glass outline inside the rounded glass. It is
        // popped before the eye is drawn, so the eye and its glow are not clipped.
        var glassClip = new RectangleGeometry(glassRect, 47, 47);
        dc.PushClip(glassClip);
        // The blade lines cross at fixed fractions of the glass. Here bladeTop = 77 + 358 × 0.285
        // ≈ 179.0 and bladeLeft = 77 + 358 × 0.255 ≈ 168.3.
        double bladeTop = glassRect.Top + glassRect.Height * 0.285d;
        double bladeLeft = glassRect.Left + glassRect.Width * 0.255d;
        // The top blade grows rightward from the glass's left edge, and the left blade grows
        // downward from bladeTop to the glass bottom. At shutter 0.5, topWidth = 179.
        double topWidth = glassRect.Width * shutter;
        double leftHeight = (glassRect.Bottom - bladeTop) * shutter;
        var bladeBrush = new SolidColorBrush(Color.FromRgb(8, 11, 18));
        var edgeBrush = new SolidColorBrush(Color.FromArgb(28, 255, 255, 255));

        // Blades under half a unit are skipped, so no sliver is drawn at the very start of the
        // shutter phase.
        if (topWidth > 0.5d)
        {
            dc.DrawRectangle(bladeBrush, null, new Rect(glassRect.Left, bladeTop - 2, topWidth, 4));
            dc.DrawRectangle(edgeBrush, null, new Rect(glassRect.Left, bladeTop + 2, topWidth, 1.5d));
        }

        if (leftHeight > 0.5d)
        {
            dc.DrawRectangle(bladeBrush, null, new Rect(bladeLeft - 2, bladeTop, 4, leftHeight));
            dc.DrawRectangle(edgeBrush, null, new Rect(bladeLeft + 2, bladeTop + 1.5d, 1.5d, leftHeight));
        }

        // The glass outline is drawn after the blades so it covers their ends where they meet the
        // rounded border.
        dc.DrawRoundedRectangle(
            null,
            new Pen(new SolidColorBrush(Color.FromArgb(190, 0, 0, 0)), 5),
            glassRect,
            47,
            47);
        dc.Pop();

        // The eye sits 58 units in from the glass's right edge and halfway between the glass top
        // and the top blade: about (377, 128) in design units.
        var eye = new Point(glassRect.Right - 58d, (glassRect.Top + bladeTop) / 2d);
        if (exposure > 0.01d)
        {
            // The glow radius grows from 57.2 to 88 as exposure goes from 0 to 1. Near zero
            // exposure the glow is skipped entirely.
            double glow = 88d * (0.65d + 0.35d * exposure);
            // The alpha values scale with exposure and are truncated by the byte cast. At exposure
            // 0.5 they are 61 and 20.
            dc.DrawEllipse(new RadialGradientBrush([
                new GradientStop(Color.FromArgb((byte)(122d * exposure), 239, 68, 68), 0),
                new GradientStop(Color.FromArgb((byte)(40d * exposure), 239, 68, 68), 0.45),
                new GradientStop(Colors.Transparent, 1)
            ]), null, eye, glow, glow);
        }
        // The eye is layered from the outside in: a shadow ring of radius 28, a metal ring of 26,
        // then a dark socket of 20.5 that the red fill covers.
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(166, 0, 0, 0)), null, eye, 28, 28);
        dc.DrawEllipse(new LinearGradientBrush([
            new GradientStop(Color.FromRgb(235, 240, 247), 0),
            new GradientStop(Color.FromRgb(115, 125, 140), 0.5),
            new GradientStop(Color.FromRgb(204, 212, 224), 1)
        ], new Point(0, 0), new Point(1, 1)), null, eye, 26, 26);
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(61, 18, 20)), null, eye, 20.5d, 20.5d);

        // The red fill fades from 18% to full opacity with exposure. This push is popped right
        // after the fill, so the highlight is not affected.
        dc.PushOpacity(0.18d + 0.82d * exposure);
        dc.DrawEllipse(new RadialGradientBrush([
            new GradientStop(Color.FromRgb(255, 209, 199), 0),
            new GradientStop(Color.FromRgb(255, 87, 71), 0.34),
            new GradientStop(Color.FromRgb(237, 41, 41), 0.76),
            new GradientStop(Color.FromRgb(158, 15, 20), 1)
        ]) { GradientOrigin = new Point(0.38, 0.38), Center = new Point(0.42, 0.42) }, null, eye, 20.5d, 20.5d);
        dc.Pop();
        // The highlight's alpha rises from 55 to 158 with exposure, offset up and to the left of
        // the eye centre.
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(158d * (0.35d + 0.65d * exposure)), 255, 255, 255)), null,
            new Point(eye.X - 4.2d, eye.Y - 6.8d), 5.7d, 3.9d);

        // These pops undo the scale, the translation and the initial opacity. The clip and the eye
        // opacity were already popped earlier.
        dc.Pop();
        dc.Pop();
        dc.Pop();
    }
}

/*
 * Draws a slowly spinning ring of 128 curved strands whose lengths follow smoothed audio levels.
 * While the control is loaded it handles the per-frame CompositionTarget.Rendering event. On each
 * frame it advances a time counter, eases a 64-entry buffer toward the latest VisualizerData (or
 * lets it decay toward zero when there is none) and requests a redraw. OnRender then builds one
 * Bezier strand per index from that buffer and the time. Each strand is drawn with one of 64
 * frozen pens that the constructor prepares once, under a radial opacity mask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VolumePilot.UI.Controls;

public class AudioFiberAura : FrameworkElement
{
    /// <summary>
    /// There is no change callback here: a new value is only picked up when the next frame
    /// enumerates it.
    /// </summary>
    public static readonly DependencyProperty VisualizerDataProperty =
        DependencyProperty.Register(nameof(VisualizerData), typeof(IEnumerable<double>), typeof(AudioFiberAura), new PropertyMetadata(null));

    /// <summary>
    /// Read only in OnRender: when true, strands use a base length of 15 and an audio scale of 20,
    /// and when false both are 5.
    /// </summary>
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(AudioFiberAura), new PropertyMetadata(false));

    public IEnumerable<double>? VisualizerData
    {
        get => (IEnumerable<double>?)GetValue(VisualizerDataProperty);
        set => SetValue(VisualizerDataProperty, value);
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    /// <summary>
    /// Grows by 0.015 per frame and drives rotation, wave, noise and colour cycling.
    /// </summary>
    private double _time = 0;
    private Pen[] _pens;
    /// <summary>
    /// Keeps a repeated Loaded from subscribing to the frame event twice.
    /// </summary>
    private bool _isRendering = false;

    // Audio Smoothing Buffer
    private double[] _smoothedData = new double[64];

    public AudioFiberAura()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        InitializePens();
    }

    private void InitializePens()
    {
        // Pen index i maps to pos = i/64, which runs from 0 to 63/64 across three gradient
        // segments; for example, i = 32 gives pos 0.5, in the second segment with factor
        // (0.5-0.33)/0.33 ≈ 0.52.
        _pens = new Pen[64];
        for (int i = 0; i < 64; i++)
        {
            double pos = (i / 64.0);
            Color color;
            // Turkuaz (#00FFCC) ✨ Göz Kamaştırıcı Mavi (#00BFFF) ✨ Neon Mor (#FF00FF) -> Turkuaz
            if (pos < 0.33)
            {
                color = InterpolateColor(Color.FromRgb(0, 255, 204), Color.FromRgb(0, 191, 255), pos / 0.33);
            }
            else if (pos < 0.66)
            {
                color = InterpolateColor(Color.FromRgb(0, 191, 255), Color.FromRgb(255, 0, 255), (pos - 0.33) / 0.33);
            }
            else
            {
                // Dividing by 0.34 means the last pen (pos ≈ 0.984) gets a factor of about 0.95,
                // so the ring stops just short of pure turquoise.
                color = InterpolateColor(Color.FromRgb(255, 0, 255), Color.FromRgb(0, 255, 204), (pos - 0.66) / 0.34);
            }

            var brush = new SolidColorBrush(color);
            brush.Opacity = 0.6; // Slightly lower opacity for smoother blending
            // Freezing makes the brush and pen immutable, so WPF can share them across every frame
            // without change tracking.
            brush.Freeze();
            var pen = new Pen(brush, 1.5); // Thinner lines, more fiber-optic
            pen.StartLineCap = PenLineCap.Round;
            pen.EndLineCap = PenLineCap.Round;
            pen.Freeze();
            _pens[i] = pen;
        }
    }

    /// <summary>
    /// This is a per-channel linear blend, truncated by the byte cast; every factor passed in above
    /// stays within [0, 1), so each channel stays between its two endpoints.
    /// </summary>
    private Color InterpolateColor(Color c1, Color c2, double factor)
    {
        return Color.FromRgb(
            (byte)(c1.R + (c2.R - c1.R) * factor),
            (byte)(c1.G + (c2.G - c1.G) * factor),
            (byte)(c1.B + (c2.B - c1.B) * factor)
        );
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!_isRendering)
        {
            CompositionTarget.Rendering += OnRendering;
            _isRendering = true;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_isRendering)
        {
            // Removing the handler matters because the static Rendering event would otherwise keep
            // calling this control after it leaves the tree.
            CompositionTarget.Rendering -= OnRendering;
            _isRendering = false;
        }
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        _time += 0.015; // Slightly calmer rotation speed

        // The data is copied to an array each frame, and sources shorter than 64 wrap through the
        // modulo; with 32 values, buffer entry 40 reads data[8].
        var data = VisualizerData?.ToArray();
        if (data != null && data.Length > 0)
        {
            // Professional smoothing step
            for (int i = 0; i < _smoothedData.Length; i++)
            {
                double target = data[i % data.Length];
                // Each frame closes 20% of the remaining gap, so a jump from 0 to 1 reads 0.2,
                // 0.36, 0.488 over three frames.
                _smoothedData[i] += (target - _smoothedData[i]) * 0.2; // Smooth interpolation
            }
        }
        else
        {
            // Gracefully decay to resting state
            for (int i = 0; i < _smoothedData.Length; i++)
            {
                // After 10 silent frames a value keeps about 35% of its size (0.9^10).
                _smoothedData[i] *= 0.9;
            }
        }

        // This only schedules the redraw; the drawing happens in OnRender.
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        double cx = ActualWidth / 2;
        double cy = ActualHeight / 2;
        // With zero width or height there is nothing to centre on, so nothing is drawn.
        if (cx == 0 || cy == 0) return;

        // Elegant dark central hole
        var maskBrush = new RadialGradientBrush();
        // Absolute mapping puts the centre and radii in pixels: the mask is fully opaque out to
        // 40% of the radius and fades to invisible at 95% of the half-size.
        maskBrush.MappingMode = BrushMappingMode.Absolute;
        maskBrush.Center = new Point(cx, cy);
        maskBrush.GradientOrigin = new Point(cx, cy);
        maskBrush.RadiusX = cx * 0.95;
        maskBrush.RadiusY = cy * 0.95;
        maskBrush.GradientStops.Add(new GradientStop(Colors.Black, 0.4));
        maskBrush.GradientStops.Add(new GradientStop(Colors.Transparent, 1.0));
        maskBrush.Freeze();

        // Everything drawn until the matching Pop below is filtered by this mask.
        dc.PushOpacityMask(maskBrush);

        int strands = 128; // More delicate density
        double baseRadius = 80.0;
        bool active = IsActive;

        for (int i = 0; i < strands; i++)
        {
            double baseAngle = ((double)i / strands) * Math.PI * 2.0;
            // The whole ring turns by 0.2 × 0.015 = 0.003 radians per frame.
            double spinAngle = baseAngle + (_time * 0.2);

            // With 128 strands and 64 values, strand i and strand i+64 share a level.
            double dataValue = _smoothedData[i % _smoothedData.Length];

            // Gentle wave pulses even when completely silent for a premium heartbeat effect
            double waveOffset = Math.Sin(baseAngle * 4 + _time * 2) * 3.0;
            // A slow per-strand angular wobble of at most ±0.4 radians bends the strand further
            // toward its tip.
            double noise = Math.Sin(_time + i * 0.1) * 0.4;

            double r0 = baseRadius;
            double baseFiberLength = active ? 15 : 5;
            // Example: active, a level of 0.5 and no wave gives 80 + 15 + 10 = 105; an idle,
            // silent strand is 85 ± 3.
            double r3 = baseRadius + baseFiberLength + (dataValue * (active ? 20 : 5)) + waveOffset;
            // The control points sit at one third and two thirds of the radius, and gain 30% and
            // 70% of the noise angle, so the curve bends smoothly toward its tip.
            double r1 = r0 + (r3 - r0) * 0.33;
            double r2 = r0 + (r3 - r0) * 0.66;

            Point p0 = new Point(cx + r0 * Math.Cos(spinAngle), cy + r0 * Math.Sin(spinAngle));
            Point p1 = new Point(cx + r1 * Math.Cos(spinAngle + noise * 0.3), cy + r1 * Math.Sin(spinAngle + noise * 0.3));
            Point p2 = new Point(cx + r2 * Math.Cos(spinAngle + noise * 0.7), cy + r2 * Math.Sin(spinAngle + noise * 0.7));
            Point p3 = new Point(cx + r3 * Math.Cos(spinAngle + noise), cy + r3 * Math.Sin(spinAngle + noise));

            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                // The figure is an open, unfilled path: only the stroke of the single Bezier
                // segment is visible.
                ctx.BeginFigure(p0, false, false);
                ctx.BezierTo(p1, p2, p3, true, false);
            }
            geo.Freeze();

            // Mix time into color index for a dynamic flowing gradient
            int colorIdx = (i + (int)(_time * 10) + (int)(dataValue * 40)) % 64;
            // C#'s % keeps the sign of the dividend, so a negative sum gives -63..-1; adding 64
            // brings it back to a valid pen index. Example: i = 5, time = 3 and level = 0.25 give
            // (5 + 30 + 10) % 64 = 45.
            if (colorIdx < 0) colorIdx += 64;

            dc.DrawGeometry(null, _pens[colorIdx], geo);
        }

        // This Pop balances PushOpacityMask, and must stay after the loop.
        dc.Pop();
    }
}

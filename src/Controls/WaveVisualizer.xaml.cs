/*
 * Draws a mirrored, filled waveform from audio band levels. UpdateLevels resamples the bands into
 * 128 target heights that are symmetric about the center. OnRendering is hooked to the per-frame
 * render event only while the control is loaded. Each frame it eases the displayed heights toward
 * the targets, lowers the targets, and rebuilds one closed figure from an upper edge, an unstroked
 * jump and the reversed lower edge. Without new levels the targets sink to zero, and the wave
 * settles into a small time-driven ripple.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VolumePilot.UI.Controls;

/// <summary>
/// 波谱可视化组件 — 对称的频谱波形
/// </summary>
public partial class WaveVisualizer : UserControl, IVisualizerTheme
{
    private const int PointsCount = 128;
    /// <summary>
    /// Target heights written by UpdateLevels and lowered each frame; _currentLevels trails them to
    /// smooth the motion.
    /// </summary>
    private readonly double[] _targetLevels = new double[PointsCount];
    private readonly double[] _currentLevels = new double[PointsCount];

    private Path _wavePath = null!;
    private PathGeometry _pathGeometry = null!;
    private PathFigure _pathFigure = null!;

    public WaveVisualizer()
    {
        InitializeComponent();
        SetupVisuals();
        Loaded += (_, _) => CompositionTarget.Rendering += OnRendering;
        Unloaded += (_, _) => CompositionTarget.Rendering -= OnRendering;
    }

    private void SetupVisuals()
    {
        _wavePath = new Path();

        var gradientFill = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0)
        };
        gradientFill.GradientStops.Add(new GradientStop(Color.FromArgb(180, 0, 229, 255), 0.0));
        gradientFill.GradientStops.Add(new GradientStop(Color.FromArgb(220, 255, 0, 255), 0.5));
        gradientFill.GradientStops.Add(new GradientStop(Color.FromArgb(180, 0, 229, 255), 1.0));
        gradientFill.Freeze();
        _wavePath.Fill = gradientFill;

        var gradientStroke = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0)
        };
        gradientStroke.GradientStops.Add(new GradientStop(Color.FromArgb(255, 255, 255, 255), 0.0));
        gradientStroke.GradientStops.Add(new GradientStop(Color.FromArgb(255, 255, 200, 255), 0.5));
        gradientStroke.GradientStops.Add(new GradientStop(Color.FromArgb(255, 255, 255, 255), 1.0));
        gradientStroke.Freeze();
        _wavePath.Stroke = gradientStroke;
        _wavePath.StrokeThickness = 2.5;

        // Closing the figure adds the final edge from the lower-left point back to StartPoint.
        _pathFigure = new PathFigure { IsClosed = true };
        _pathGeometry = new PathGeometry();
        _pathGeometry.Figures.Add(_pathFigure);
        _wavePath.Data = _pathGeometry;

        WaveCanvas.Children.Add(_wavePath);
    }

    public void UpdateLevels(double[]? levels)
    {
        if (levels == null || levels.Length == 0) return;

        // Each of the 64 mirrored pairs reads one source band; pair i is written to index half + i
        // and its mirror to half - 1 - i.
        int half = PointsCount / 2;
        for (int i = 0; i < half; i++)
        {
            // 按 1.5 次幂曲线映射到源频段索引
            double xRatio = (double)i / half;
            // The 1.5 power gives low bands more points. With 64 source bands, i = 32 (ratio 0.5)
            // reads band 22, and i = 63 reads band 62.
            int sourceIdx = (int)(Math.Pow(xRatio, 1.5) * levels.Length);
            if (sourceIdx >= levels.Length) sourceIdx = levels.Length - 1;
            double val = levels[sourceIdx];
            if (double.IsNaN(val) || double.IsInfinity(val)) val = 0;

            // The square root lifts quiet bands: a level of 0.04 gives 0.2 * 2.2 = 0.44. Any level
            // from about 0.21 upward saturates at 1.
            double raw = Math.Sqrt(val) * 2.2;
            if (raw > 1.0) raw = 1.0;

            // 中心锚定：sin 曲线使中心处振幅归零，向两侧逐渐放开
            double edgeFactor = Math.Sin(xRatio * Math.PI / 2.0);

            // At i = 0 the factor is 0, so the two center points always target 0; at i = 32 the
            // factor is about 0.71.
            _targetLevels[half - 1 - i] = raw * edgeFactor;
            _targetLevels[half + i] = raw * edgeFactor;
        }
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        double w = WaveCanvas.ActualWidth;
        double h = WaveCanvas.ActualHeight;
        if (w <= 0 || h <= 0) return;

        _pathFigure.Segments.Clear();

        double centerY = h / 2.0;
        double segmentW = w / (PointsCount - 1);

        var pointsUp = new PointCollection();
        var pointsDown = new PointCollection();

        for (int i = 0; i < PointsCount; i++)
        {
            // Closes 35% of the remaining gap each frame. Rising from 0 toward a target of 1, the
            // height reaches 0.35 after one frame and about 0.57 after two, since the target also
            // drops.
            _currentLevels[i] += (_targetLevels[i] - _currentLevels[i]) * 0.35;
            // Targets fall by 0.02 per frame, so a peak of 1 is gone after 50 frames unless
            // UpdateLevels renews it.
            _targetLevels[i] -= 0.02;
            if (_targetLevels[i] < 0) _targetLevels[i] = 0;

            double x = i * segmentW;
            // 振幅按画布高度缩放
            double amplitude = _currentLevels[i] * (h / 2.2);

            double sinePhase = (Environment.TickCount / 300.0) + i * 0.1;
            // Adds a ripple of up to ±10 pixels. It is shifted by 0.1 radian per point and moves
            // with the system tick count.
            double blend = Math.Sin(sinePhase) * 10.0;

            double y = amplitude + blend;
            // Keeps the half-thickness at 2 pixels or more, so the edges never cross when the
            // ripple is negative.
            if (y < 2.0) y = 2.0;

            pointsUp.Add(new Point(x, centerY - y));
            pointsDown.Add(new Point(x, centerY + y));
        }

        _pathFigure.StartPoint = pointsUp[0];
        var upSegment = new PolyLineSegment { Points = pointsUp };
        _pathFigure.Segments.Add(upSegment);

        // The unstroked jump joins the right end of the upper edge to the lower edge.
        _pathFigure.Segments.Add(new LineSegment(pointsDown[PointsCount - 1], false));

        var downPoints = new PointCollection();
        // Walking the lower edge from right to left lets the closed figure trace the whole outline
        // in a single loop back to the start.
        for (int i = PointsCount - 1; i >= 0; i--) downPoints.Add(pointsDown[i]);
        var downSegment = new PolyLineSegment { Points = downPoints };
        _pathFigure.Segments.Add(downSegment);
    }
}

/*
 * Shows 64 vertical bars topped by peak markers that fall under a gravity-like pull. Each canvas
 * size change rebuilds the bar and peak rectangles on two canvases together with a parallel list
 * of per-bar state. UpdateLevels only records target heights as fractions from 0 to 1. The
 * per-frame handler eases the displayed heights toward those targets, lets the targets sink,
 * converts them to pixels and moves the peaks. Until the grid has been built with a non-zero size,
 * both UpdateLevels and the frame handler do nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VolumePilot.UI.Controls;

public partial class BarsVisualizer : UserControl, IVisualizerTheme
{
    private const int BarsCount = 64;
    /// <summary>
    /// These brushes are frozen and shared by every bar and peak rectangle.
    /// </summary>
    private LinearGradientBrush _barBrush;
    private SolidColorBrush _peakBrush;

    private readonly List<BarData> _bars = new();

    /// <summary>
    /// TargetHeight and CurrentHeight are fractions of the usable height; PeakHeight is in pixels,
    /// and PeakVelocity is pixels of fall per frame.
    /// </summary>
    private class BarData
    {
        public Rectangle Rect;
        public Rectangle Peak;
        public double TargetHeight;
        public double CurrentHeight;
        public double PeakHeight;
        public double PeakVelocity;
    }

    public BarsVisualizer()
    {
        InitializeComponent();
        SetupBrushes();

        // The frame handler runs only while the control is in the visual tree.
        Loaded += (_, _) => CompositionTarget.Rendering += OnRendering;
        Unloaded += (_, _) => CompositionTarget.Rendering -= OnRendering;
    }

    private void SetupBrushes()
    {
        // The gradient runs from bottom (0,1) to top (0,0) in each bar's own box, so every bar is
        // cyan at its foot and magenta at its top, whatever its height.
        _barBrush = new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 1),
            EndPoint = new System.Windows.Point(0, 0)
        };
        _barBrush.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(255, 0, 229, 255), 0.0));   // #00E5FF
        _barBrush.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(255, 162, 0, 255), 0.8));   // #A200FF
        _barBrush.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(255, 255, 0, 255), 1.0));   // #FF00FF
        _barBrush.Freeze();

        _peakBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 255, 255));
        _peakBrush.Freeze();
    }

    private void BarsCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Rebuilding discards all animation state, so bars and peaks restart from zero after every
        // resize.
        RebuildGrid();
    }

    private void RebuildGrid()
    {
        BarsCanvas.Children.Clear();
        PeaksCanvas.Children.Clear();
        _bars.Clear();

        double totalWidth = BarsCanvas.ActualWidth;
        double totalHeight = BarsCanvas.ActualHeight;
        // Returning here leaves _bars empty, which switches off both UpdateLevels and the frame
        // handler.
        if (totalWidth <= 0 || totalHeight <= 0) return;

        double spacing = 3.0;
        // Example: a width of 640 gives 640/64 - 3 = 7 px bars, a grid of 637 px and an offset of
        // 1.5 px. When the 2 px floor applies, the grid can be wider than the canvas and the
        // offset goes negative.
        double barWidth = (totalWidth / BarsCount) - spacing;
        if (barWidth < 2.0) barWidth = 2.0;

        double gridWidth = (BarsCount * (barWidth + spacing)) - spacing;
        double offsetX = (totalWidth - gridWidth) / 2.0;

        for (int i = 0; i < BarsCount; i++)
        {
            var bar = new Rectangle
            {
                Width = barWidth,
                Height = 2,
                Fill = _barBrush,
                RadiusX = barWidth / 2,
                RadiusY = barWidth / 2,
                Opacity = 0.85
            };

            var peak = new Rectangle
            {
                Width = barWidth,
                Height = Math.Max(2, barWidth / 2),
                Fill = _peakBrush,
                RadiusX = barWidth / 4,
                RadiusY = barWidth / 4,
                Opacity = 0.9
            };

            double left = offsetX + i * (barWidth + spacing);
            Canvas.SetLeft(bar, left);
            Canvas.SetBottom(bar, 0);

            Canvas.SetLeft(peak, left);
            Canvas.SetBottom(peak, 0);

            BarsCanvas.Children.Add(bar);
            PeaksCanvas.Children.Add(peak);

            _bars.Add(new BarData
            {
                Rect = bar,
                Peak = peak,
                CurrentHeight = 0,
                TargetHeight = 0,
                PeakHeight = 0,
                PeakVelocity = 0
            });
        }
    }

    public void UpdateLevels(double[] levels)
    {
        if (levels == null || levels.Length == 0 || _bars.Count == 0) return;

        for (int i = 0; i < BarsCount; i++)
        {
            // The integer index spreads the input evenly: with 32 levels, bar i reads levels[i/2];
            // with 128 levels, it reads levels[2i].
            int dataIdx = i * levels.Length / BarsCount;
            if (dataIdx >= levels.Length) dataIdx = levels.Length - 1;

            double rawLevel = levels[dataIdx];

            // Guard against NaN / Infinity
            if (double.IsNaN(rawLevel) || double.IsInfinity(rawLevel))
                rawLevel = 0;

            // sqrt kullanıyoruz çünkü gözümüz logaritmik duyarlıya sahip — 
            // küçük seslerdeki artışları daha duyarlı görselleştirir.
            double scaled = Math.Sqrt(rawLevel) * 2.5;
            // Examples: a raw level of 0.04 gives sqrt 0.2 × 2.5 = 0.5; any raw level of 0.16 or
            // more reaches full height.
            if (scaled > 1.0) scaled = 1.0;

            _bars[i].TargetHeight = scaled;
        }
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        if (_bars.Count == 0) return;

        // Heights are scaled against the canvas height minus 10 px.
        double totalHeight = BarsCanvas.ActualHeight - 10; // 10px padding floor 
        if (totalHeight <= 0) return;

        // Per frame, the displayed height closes 40% of its gap to the target, and the target
        // drops by 0.015. Without new data, a full bar's target reaches zero after about 67
        // frames.
        for (int i = 0; i < BarsCount; i++)
        {
            var item = _bars[i];

            // Lerp to target height smoothly (Easing)
            item.CurrentHeight += (item.TargetHeight - item.CurrentHeight) * 0.40;

            // Decay target height so it falls slowly if no new data
            item.TargetHeight -= 0.015;
            if (item.TargetHeight < 0) item.TargetHeight = 0;

            // Apply Height
            double h = item.CurrentHeight * totalHeight;
            // The 2 px minimum keeps silent bars visible, which is why the rectangles are created
            // with Height 2.
            if (h < 2) h = 2; // Minimum height visible (2px)
            item.Rect.Height = h;

            // Peak Logic
            if (h >= item.PeakHeight)
            {
                item.PeakHeight = h;
                item.PeakVelocity = 0;
            }
            else
            {
                item.PeakVelocity += 0.2; // Gravity
                item.PeakHeight -= item.PeakVelocity;
                if (item.PeakHeight < h)
                {
                    item.PeakHeight = h;
                    item.PeakVelocity = 0;
                }
            }

            // The 2 px offset places the marker just above the bar's top edge.
            Canvas.SetBottom(item.Peak, item.PeakHeight + 2);
        }
    }
}

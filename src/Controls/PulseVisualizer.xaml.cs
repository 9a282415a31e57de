/*
 * Draws expanding, wobbling rings and a background flash driven by audio levels. UpdateLevels
 * averages the lowest bands. When that average jumps, it calls SpawnRing, which adds a polygon and
 * its state to _rings, and it raises the flash. OnRendering is hooked to the per-frame render
 * event only while the control is loaded. Each frame it grows, fades, reshapes and recolors every
 * ring, and removes a ring once it has faded out or reached its maximum radius. Resizing the
 * canvas discards all rings.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VolumePilot.UI.Controls;

/// <summary>
/// PulseVisualizer – Expanding Shockwave Rings
/// 扩散冲击波云图组件：
/// 音频击打时生成一层柔和的冲击光环向外扩散，
/// 并在整体画布背景内置一层跟随音频峰值的全局呼吸发光闪光。
/// </summary>
public partial class PulseVisualizer : UserControl, IVisualizerTheme
{
    /// <summary>
    /// Average from the previous call. Comparing against it makes rings fire on a rise rather than
    /// on a sustained loud level.
    /// </summary>
    private double _lastPeak = 0;
    /// <summary>
    /// Flash strength in the range 0 to 1. Spawns raise it, and OnRendering lowers it by 0.05 per
    /// frame.
    /// </summary>
    private double _currentFlash = 0;

    private class PulseRing
    {
        public Polygon Shape = null!;
        public double Radius;
        public double MaxRadius;
        public double Opacity;
        public double ExpansionSpeed;
        public double DistortionAmount;
        public double RotationOffset;
    }

    private readonly List<PulseRing> _rings = new();
    private readonly Random _rng = new();

    public PulseVisualizer()
    {
        InitializeComponent();
        // 订阅全局渲染脉冲
        Loaded += (_, _) => CompositionTarget.Rendering += OnRendering;
        Unloaded += (_, _) => CompositionTarget.Rendering -= OnRendering;
    }

    private void PulseCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // 画布大小发生变化时，清理可能在屏幕外部的环，确保物理边界整洁
        PulseCanvas.Children.Clear();
        _rings.Clear();
    }

    /// <summary>
    /// 音频频谱驱动循环中调用。监测前段频带的平均电平，一旦快速上升则激发新的扩散光环。
    /// </summary>
    public void UpdateLevels(double[]? levels)
    {
        if (levels == null || levels.Length == 0) return;

        // 计算前若干频段的平均电平
        double sum = 0;
        // Averages at most the first 10 bands; an array of 4 bands is averaged over 4.
        int checkRange = Math.Min(10, levels.Length);
        for (int i = 0; i < checkRange; i++) sum += levels[i];
        double avg = sum / checkRange;

        // 触发脉冲条件： 
        // 1. 有较强的音频高峰信号 (超出阈值)
        // 2. 峰值上升速度（避免一直锁定高音在长声音频）
        if (avg > _lastPeak + 0.05 && avg > 0.15)
        {
            SpawnRing(avg);
            // An average of 0.5 adds 0.4 to the flash, capped at 1.
            _currentFlash = Math.Min(1.0, _currentFlash + avg * 0.8);
        }

        _lastPeak = avg;
    }

    private void SpawnRing(double intensity)
    {
        double w = PulseCanvas.ActualWidth;
        double h = PulseCanvas.ActualHeight;
        // Before layout the canvas has no size, so no ring or polygon is created.
        if (w <= 0 || h <= 0) return;

        var shape = new Polygon
        {
            StrokeThickness = 4.0 + intensity * 12.0,
            Stroke = new SolidColorBrush(Color.FromArgb(255, 0, 229, 255)), // 青蓝核心底色
        };
        PulseCanvas.Children.Add(shape);

        var ring = new PulseRing
        {
            Shape = shape,
            Radius = 20.0,
            MaxRadius = Math.Max(w, h) * 0.8 * (0.6 + intensity),
            Opacity = 1.0,
            ExpansionSpeed = 6.0 + intensity * 20.0,
            DistortionAmount = intensity * 40.0,
            RotationOffset = _rng.NextDouble() * Math.PI * 2.0
        };
        _rings.Add(ring);
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        double w = PulseCanvas.ActualWidth;
        double h = PulseCanvas.ActualHeight;
        if (w <= 0 || h <= 0) return;

        double cx = w / 2.0;
        double cy = h / 2.0;
        double tick = Environment.TickCount / 1000.0;

        // 1. 全局画布发光呼吸衰减
        if (_currentFlash > 0)
        {
            // The decay is per frame, so a full flash of 1 fades in 20 frames; the border's
            // opacity peaks at 0.3.
            _currentFlash -= 0.05;
            if (_currentFlash < 0) _currentFlash = 0;
        }
        FlashBorder.Opacity = _currentFlash * 0.3;

        // 2. 光环逐帧扩散与柔和非线性抖动
        for (int i = _rings.Count - 1; i >= 0; i--)
        {
            var ring = _rings[i];

            ring.Radius += ring.ExpansionSpeed;
            ring.ExpansionSpeed *= 0.94; // 扩张减速
            // Losing 0.025 per frame from 1.0 ends any ring after at most 40 frames, even if it
            // never reaches MaxRadius.
            ring.Opacity -= 0.025; // 渐渐淡出

            // 执行生命周期移除
            if (ring.Opacity <= 0 || ring.Radius >= ring.MaxRadius)
            {
                PulseCanvas.Children.Remove(ring.Shape);
                _rings.RemoveAt(i);
                continue;
            }

            // 生成顶点：使用 64 个顶点构成圆滑弧面
            var pts = new PointCollection();
            int vertices = 64;
            for (int v = 0; v < vertices; v++)
            {
                double angle = (double)v / vertices * Math.PI * 2.0;
                // 叠加频域抖动偏移
                double distortion = Math.Sin(angle * 8.0 + tick * 15.0 + ring.RotationOffset) * ring.DistortionAmount;
                double r = ring.Radius + distortion;
                // Keeps every vertex on the correct side of the center while the distortion
                // exceeds the radius; for example, a new ring has radius 20 and distortion up to
                // 40.
                if (r < 1) r = 1;

                pts.Add(new Point(cx + Math.Cos(angle) * r, cy + Math.Sin(angle) * r));
            }

            // A fresh point collection is assigned every frame rather than edited in place.
            ring.Shape.Points = pts;
            ring.Shape.Opacity = ring.Opacity;

            // 颜色微调：随着扩散越远，颜色逐渐由青蓝偏向洋红
            var sb = (SolidColorBrush)ring.Shape.Stroke;
            double dist = Math.Min(1.0, ring.Radius / ring.MaxRadius);
            // Example: at half of MaxRadius the color is about (127, 114, 255), and at MaxRadius
            // it is (255, 0, 255).
            byte green = (byte)Math.Max(0, 229.0 - dist * 229.0);
            byte red = (byte)Math.Min(255, dist * 255.0);
            sb.Color = Color.FromArgb(255, red, green, 255);
        }
    }
}

/*
 * A rotary control that maps Value within Minimum..Maximum onto a 270-degree sweep and lets the
 * user change it by dragging. UpdateRotation redraws the indicator line, the filled arc and the
 * value text. It runs on construction, on Value or KnobDiameter changes, and on resize. A
 * left-button press captures the mouse and starts a drag. Each move turns upward and rightward
 * pointer travel into a new Value, whose change callback redraws the knob. Release or loss of
 * capture ends the drag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VolumePilot.UI.Controls;

public partial class RotaryKnob : UserControl
{
    /// <summary>
    /// Binds two-way by default, so values set by dragging flow back to a bound source.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register("Value", typeof(double), typeof(RotaryKnob),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register("Minimum", typeof(double), typeof(RotaryKnob), new PropertyMetadata(0.0));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register("Maximum", typeof(double), typeof(RotaryKnob), new PropertyMetadata(1.0));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register("Title", typeof(string), typeof(RotaryKnob), new PropertyMetadata("KNOB"));

    public static readonly DependencyProperty ValueFormatProperty =
        DependencyProperty.Register("ValueFormat", typeof(string), typeof(RotaryKnob), new PropertyMetadata("N2"));

    /// <summary>
    /// All drawing geometry is derived from this value rather than from the control's actual size.
    /// </summary>
    public static readonly DependencyProperty KnobDiameterProperty =
        DependencyProperty.Register("KnobDiameter", typeof(double), typeof(RotaryKnob), new PropertyMetadata(46.0, OnDiameterChanged));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string ValueFormat { get => (string)GetValue(ValueFormatProperty); set => SetValue(ValueFormatProperty, value); }
    public double KnobDiameter { get => (double)GetValue(KnobDiameterProperty); set => SetValue(KnobDiameterProperty, value); }

    // 按 ValueFormat 格式化后的当前值文本
    public string ValueText => Value.ToString(ValueFormat);

    private bool _isDragging = false;
    private Point _lastPos;

    public RotaryKnob()
    {
        InitializeComponent();
        UpdateRotation();
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RotaryKnob knob) knob.UpdateRotation();
    }

    private static void OnDiameterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RotaryKnob knob) knob.UpdateRotation();
    }

    private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateRotation();
    }

    private void UpdateRotation()
    {
        double size = KnobDiameter;
        // 46 is also the fallback when the diameter is zero or negative.
        if (size <= 0) size = 46.0;

        // A fixed 12-pixel inset serves both as the track margin and as the gap between the edge
        // and the arc radius. With the default 46, the radius is 23 - 12 = 11.
        double strokeWidth = 12.0;
        if (BackgroundTrack != null)
        {
            BackgroundTrack.Margin = new Thickness(strokeWidth);
        }

        double centerX = size / 2.0;
        double centerY = size / 2.0;
        double radius = (size / 2.0) - strokeWidth;

        double range = Maximum - Minimum;
        // When Maximum is not above Minimum, nothing is drawn, including the value text.
        if (range <= 0) return;

        // Value is not clamped here, so values outside the range produce angles beyond ±135.
        // Example: for a range of 0..1, Value 0.5 gives a normalized 0.5, which maps to 0 degrees,
        // straight up.
        double angleNormal = (Value - Minimum) / range;
        // 维度角度 -135度 ~ 135度
        double angleDegrees = -135.0 + angleNormal * 270.0;

        // 1. 计算描边线条端点
        if (IndicatorLine != null)
        {
            // Angles are measured clockwise from 12 o'clock, so x uses the sine and y subtracts
            // the cosine, because screen y grows downward.
            double rad = angleDegrees * Math.PI / 180.0;
            // With size 46 and radius 11, the line runs from 11 - 6.9 = 4.1 pixels to 13 pixels
            // from the center.
            double startR = radius - size * 0.15; // 在内侧稍短
            IndicatorLine.X1 = centerX + startR * Math.Sin(rad);
            IndicatorLine.Y1 = centerY - startR * Math.Cos(rad);
            IndicatorLine.X2 = centerX + (radius + 2) * Math.Sin(rad);
            IndicatorLine.Y2 = centerY - (radius + 2) * Math.Cos(rad);
        }

        // 2. 绘制填充能量环
        if (FillArcPath != null)
        {
            double startAngle = -135.0;
            double endAngle = angleDegrees;

            // A sweep of 0.1 degrees or less clears the arc instead of building one whose ends
            // almost coincide.
            if (endAngle > startAngle + 0.1)
            {
                // 计算圆弧起止点
                double startRad = startAngle * Math.PI / 180.0;
                double endRad = endAngle * Math.PI / 180.0;

                var start = new Point(
                    centerX + radius * Math.Sin(startRad),
                    centerY - radius * Math.Cos(startRad)
                );
                var end = new Point(
                    centerX + radius * Math.Sin(endRad),
                    centerY - radius * Math.Cos(endRad)
                );

                // The large-arc flag is needed once the sweep passes 180 degrees, that is, above
                // two thirds of the range (-135 + 180 = 45 degrees). Otherwise the shorter arc to
                // the same end point would be drawn.
                bool isLargeArc = (endAngle - startAngle) > 180.0;
                var arc = new ArcSegment(end, new Size(radius, radius), 0, isLargeArc, SweepDirection.Clockwise, true);

                var figure = new PathFigure(start, new[] { arc }, false);
                var geometry = new PathGeometry(new[] { figure });

                FillArcPath.Data = geometry;
            }
            else
            {
                FillArcPath.Data = null;
            }
        }

        if (TxtValue != null)
        {
            TxtValue.Text = Value.ToString(ValueFormat);
        }
    }

    private void Knob_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isDragging = true;
        _lastPos = e.GetPosition(this);
        // Capture keeps MouseMove and the button-up arriving at the knob even after the pointer
        // leaves it.
        Mouse.Capture((IInputElement)sender);
    }

    private void Knob_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _isDragging = false;
        Mouse.Capture(null);
    }

    // A capture lost mid-drag, e.g. by switching windows, ends the drag, since the button-up may
    // never reach the knob.
    private void Knob_LostMouseCapture(object sender, MouseEventArgs e) => _isDragging = false;

    private void Knob_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging) return;

        var pos = e.GetPosition(this);
        // 垂直拖动表示增加/减少，水平也做兼容
        double deltaV = _lastPos.Y - pos.Y;
        double deltaH = pos.X - _lastPos.X;

        // Sensitivity scales inversely with diameter, with a floor of 30. At 46, one pixel moves
        // 0.5% of the range; at 92, it moves 0.25%. Any diameter below 30 is treated as 30, which
        // gives about 0.77%.
        double sensitivity = 0.005 * (46.0 / Math.Max(30.0, KnobDiameter));
        // Upward and rightward movement add, downward and leftward movement subtract, and a
        // diagonal move combines both.
        double totalDelta = (deltaV + deltaH) * sensitivity;

        double range = Maximum - Minimum;
        // Example: for a range of 0..10 at diameter 46, a 10-pixel upward move adds 10 * 0.005 *
        // 10 = 0.5.
        double newValue = Value + totalDelta * range;

        if (newValue > Maximum) newValue = Maximum;
        if (newValue < Minimum) newValue = Minimum;

        Value = newValue;
        // The reference point advances on every move, so changes are incremental. Movement pressed
        // against a limit is not stored up.
        _lastPos = pos;
    }
}

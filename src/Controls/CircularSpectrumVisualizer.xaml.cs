/*
 * Draws 64 lines radiating out from a ring of radius 130 around the fixed point (400, 400), one
 * per spectrum bin. The point and radius are constants, not taken from the control's size. The
 * lines are created once in the constructor, and UpdateLevels only rewrites their endpoints. It
 * also sets the CenterGlow opacity from the loudest bin.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VolumePilot.UI.Controls;

public partial class CircularSpectrumVisualizer : UserControl, IVisualizerTheme
{
    private const int Bins = 64;
    private readonly Line[] _bars;
    private readonly double _centerX = 400;
    private readonly double _centerY = 400;
    private readonly double _innerRadius = 130;

    public CircularSpectrumVisualizer()
    {
        InitializeComponent();

        _bars = new Line[Bins];
        // All lines share this single brush.
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0xE5, 0xFF));

        for (int i = 0; i < Bins; i++)
        {
            var line = new Line
            {
                Stroke = brush,
                StrokeThickness = 4,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeStartLineCap = PenLineCap.Round
            };
            _bars[i] = line;
            DrawCanvas.Children.Add(line);
        }
    }

    public void UpdateLevels(double[] spectrum)
    {
        // An input with fewer than 64 values is ignored, leaving the previous frame on screen;
        // beyond 64, only the first 64 values are read.
        if (spectrum == null || spectrum.Length < Bins) return;

        double maxLevel = 0.0;

        for (int i = 0; i < Bins; i++)
        {
            double val = spectrum[i];
            if (val > maxLevel) maxLevel = val;

            // Scale factor for the line length
            double length = val * 200.0;
            if (length < 2.0) length = 2.0; // minimum dot/tick
            // A level of 0.5 gives a 100 px line; levels of 1.25 and above are capped at 250 px,
            // and near-zero levels show as a 2 px tick.
            if (length > 250.0) length = 250.0;

            // With screen y pointing down, the +90° puts bin 0 straight below the centre, and
            // rising bins run clockwise on screen.
            double angleDeg = (i * 360.0 / Bins) + 90;
            double angleRad = angleDeg * (Math.PI / 180.0);

            double cos = Math.Cos(angleRad);
            double sin = Math.Sin(angleRad);

            _bars[i].X1 = _centerX + cos * _innerRadius;
            _bars[i].Y1 = _centerY + sin * _innerRadius;
            _bars[i].X2 = _centerX + cos * (_innerRadius + length);
            _bars[i].Y2 = _centerY + sin * (_innerRadius + length);
        }

        // Update Center Glow opacity depending on max audio volume
        CenterGlow.Opacity = 0.2 + (maxLevel * 0.8);
    }
}

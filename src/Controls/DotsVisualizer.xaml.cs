using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VolumePilot.UI.Controls;

/// <summary>
/// 3D Dots: a field of dots in perspective. The front row shows the newest 16 band levels as
/// heights and each update pushes the older rows one step further back.
/// </summary>
public partial class DotsVisualizer : UserControl, IVisualizerTheme
{
    private const int Columns = 16;
    private const int Rows = 10;
    private readonly Ellipse[,] _dots = new Ellipse[Rows, Columns];
    private readonly double[,] _history = new double[Rows, Columns];

    public DotsVisualizer()
    {
        InitializeComponent();

        for (int r = 0; r < Rows; r++)
        {
            for (int c = 0; c < Columns; c++)
            {
                // Colour runs from cyan at the front to magenta at the back.
                double depth = (double)r / (Rows - 1);
                var brush = new SolidColorBrush(Color.FromRgb((byte)(depth * 255), (byte)(229 - depth * 229), 255));
                brush.Freeze();
                _dots[r, c] = new Ellipse { Fill = brush };
                DotsCanvas.Children.Add(_dots[r, c]);
            }
        }

        Loaded += (_, _) => CompositionTarget.Rendering += OnRendering;
        Unloaded += (_, _) => CompositionTarget.Rendering -= OnRendering;
    }

    /// <summary>
    /// Each column takes the loudest of its share of the levels, lifted by a square root.
    /// </summary>
    public void UpdateLevels(double[] levels)
    {
        if (levels == null || levels.Length == 0) return;

        for (int r = Rows - 1; r > 0; r--)
            for (int c = 0; c < Columns; c++)
                _history[r, c] = _history[r - 1, c];

        for (int c = 0; c < Columns; c++)
        {
            double max = 0;
            int from = c * levels.Length / Columns;
            int to = Math.Max(from + 1, (c + 1) * levels.Length / Columns);
            for (int i = from; i < to && i < levels.Length; i++)
                if (levels[i] > max) max = levels[i];
            _history[0, c] = double.IsNaN(max) || double.IsInfinity(max) ? 0 : Math.Min(1.0, Math.Sqrt(max) * 2.2);
        }
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        double w = DotsCanvas.ActualWidth;
        double h = DotsCanvas.ActualHeight;
        if (w <= 0 || h <= 0) return;

        double horizon = h * 0.3;
        for (int r = 0; r < Rows; r++)
        {
            // Rows further back are drawn smaller, closer together and nearer the horizon.
            double scale = 1.0 / (1.0 + r * 0.3);
            double groundY = horizon + (h * 0.9 - horizon) * scale;
            for (int c = 0; c < Columns; c++)
            {
                double size = 4 + 10 * scale * (0.5 + _history[r, c]);
                double x = w / 2 + (c - (Columns - 1) / 2.0) * (w / Columns) * scale;
                double y = groundY - _history[r, c] * h * 0.45 * scale;
                var dot = _dots[r, c];
                dot.Width = size;
                dot.Height = size;
                dot.Opacity = 0.3 + 0.7 * scale;
                Canvas.SetLeft(dot, x - size / 2);
                Canvas.SetTop(dot, y - size / 2);
            }
        }
    }
}

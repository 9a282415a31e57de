using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace VolumePilot.UI.Controls;

/// <summary>
/// Hexdump: the 64 bands as an 8×8 dump of bytes, each cell's value and brightness following its
/// band.
/// </summary>
public partial class HexVisualizer : UserControl, IVisualizerTheme
{
    private const int Cells = 64;
    private readonly TextBlock[] _cells = new TextBlock[Cells];
    private readonly double[] _targetLevels = new double[Cells];
    private readonly double[] _currentLevels = new double[Cells];

    public HexVisualizer()
    {
        InitializeComponent();

        var brush = new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF));
        brush.Freeze();
        for (int i = 0; i < Cells; i++)
        {
            _cells[i] = new TextBlock
            {
                Text = "00",
                FontFamily = new FontFamily("Consolas"),
                FontSize = 20,
                Margin = new System.Windows.Thickness(6, 2, 6, 2),
                Foreground = brush,
                Opacity = 0.2
            };
            HexGrid.Children.Add(_cells[i]);
        }

        Loaded += (_, _) => CompositionTarget.Rendering += OnRendering;
        Unloaded += (_, _) => CompositionTarget.Rendering -= OnRendering;
    }

    /// <summary>
    /// Maps any number of levels onto the 64 cells, with the same square-root lift as the bars.
    /// </summary>
    public void UpdateLevels(double[] levels)
    {
        if (levels == null || levels.Length == 0) return;

        for (int i = 0; i < Cells; i++)
        {
            double raw = levels[Math.Min(i * levels.Length / Cells, levels.Length - 1)];
            if (double.IsNaN(raw) || double.IsInfinity(raw) || raw < 0) raw = 0;
            _targetLevels[i] = Math.Min(1.0, Math.Sqrt(raw) * 2.5);
        }
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        for (int i = 0; i < Cells; i++)
        {
            // Eases 40% toward the target each frame while the target decays, as the bars do.
            _currentLevels[i] += (_targetLevels[i] - _currentLevels[i]) * 0.4;
            _targetLevels[i] = Math.Max(0, _targetLevels[i] - 0.015);

            _cells[i].Text = ((int)(_currentLevels[i] * 255)).ToString("X2");
            _cells[i].Opacity = 0.2 + _currentLevels[i] * 0.8;
        }
    }
}

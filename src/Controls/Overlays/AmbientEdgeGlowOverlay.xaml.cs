/*
 * Maps one AudioLevel value onto four edge glows. Each change computes a single opacity and a
 * single thickness and applies both to all four edges: the thickness sets Height for the top and
 * bottom glows and Width for the left and right glows.
 */
using System.Windows;
using System.Windows.Controls;

namespace VolumePilot.UI.Controls.Overlays;

/// <summary>
/// 屏幕边缘氛围辉光：随音频电平改变四边光晕的透明度与厚度
/// </summary>
public partial class AmbientEdgeGlowOverlay : UserControl
{
    public static readonly DependencyProperty AudioLevelProperty =
        DependencyProperty.Register("AudioLevel", typeof(double), typeof(AmbientEdgeGlowOverlay),
            new PropertyMetadata(0.0, OnAudioLevelChanged));

    public double AudioLevel
    {
        get => (double)GetValue(AudioLevelProperty);
        set => SetValue(AudioLevelProperty, value);
    }

    public AmbientEdgeGlowOverlay()
    {
        InitializeComponent();
    }

    private static void OnAudioLevelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AmbientEdgeGlowOverlay overlay)
        {
            double level = (double)e.NewValue;
            // Opacity runs from 0.1 at level 0 to 1.0 at level 1; for example, level 0.5 gives
            // 0.55. Only the upper end is capped.
            double opacity = 0.1 + (level * 0.9);
            if (opacity > 1.0) opacity = 1.0;

            // Thickness has no cap: level 0 gives 50, level 1 gives 200 and level 2 gives 350.
            double height = 50 + (level * 150);

            overlay.TopGlow.Opacity = opacity;
            overlay.TopGlow.Height = height;
            overlay.BottomGlow.Opacity = opacity;
            overlay.BottomGlow.Height = height;
            overlay.LeftGlow.Opacity = opacity;
            overlay.LeftGlow.Width = height;
            overlay.RightGlow.Opacity = opacity;
            overlay.RightGlow.Width = height;
        }
    }
}

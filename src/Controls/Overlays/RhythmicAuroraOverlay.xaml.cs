/*
 * Drives a burst and two aurora shapes from one numeric level. Each change of the AudioLevel
 * dependency property runs a static callback that sets scale transforms and opacities directly on
 * named parts from the markup. Nothing is stored, and every update is recomputed from the new
 * value alone.
 */
using System.Windows;
using System.Windows.Controls;

namespace VolumePilot.UI.Controls.Overlays;

public partial class RhythmicAuroraOverlay : UserControl
{
    /// <summary>
    /// The default 0.0 does not invoke the callback, so the markup's own starting transforms and
    /// opacities stay until a different value arrives.
    /// </summary>
    public static readonly DependencyProperty AudioLevelProperty =
        DependencyProperty.Register(nameof(AudioLevel), typeof(double), typeof(RhythmicAuroraOverlay),
                                    new PropertyMetadata(0.0, OnAudioLevelChanged));

    public double AudioLevel
    {
        get => (double)GetValue(AudioLevelProperty);
        set => SetValue(AudioLevelProperty, value);
    }

    public RhythmicAuroraOverlay()
    {
        InitializeComponent();
    }

    private static void OnAudioLevelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RhythmicAuroraOverlay control)
        {
            // With a value of 0.5, the center scales to 1.75 at opacity 0.4, the left to 1.6 by
            // 1.25 at 0.3, and the right to 1.4 by 1.68 at 0.35.
            double val = (double)e.NewValue;

            // Center Burst
            double burstScale = 1.0 + (val * 1.5);
            control.CenterScale.ScaleX = burstScale;
            control.CenterScale.ScaleY = burstScale;
            control.CenterBurst.Opacity = val * 0.8;

            // Left Aurora ( cooler)
            double leftScaleX = 1.0 + (val * 1.2);
            control.LeftScale.ScaleX = leftScaleX;
            control.LeftScale.ScaleY = 1.0 + (val * 0.5);
            control.LeftAurora.Opacity = val * 0.6;

            // Right Aurora ( warmer/strongest)
            double rightScaleX = 1.0 + (val * 0.8);
            control.RightScale.ScaleX = rightScaleX;
            // Height follows the width scale, so the right aurora is already 1.2 tall at level 0.
            control.RightScale.ScaleY = rightScaleX * 1.2;
            control.RightAurora.Opacity = val * 0.7;
        }
    }
}

/*
 * Plays a looping dash-flow animation on eight fiber paths while IsActive is true. Each IsActive
 * change calls ToggleAnimations. The first activation builds one Storyboard, with one animation
 * per fiber, and then begins it. Deactivation stops it. Later activations reuse the same
 * storyboard rather than building a new one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace VolumePilot.UI.Controls.Overlays;

/// <summary>
/// 神经光纤氛围层：激活时循环播放光纤描边虚线的流动动画
/// </summary>
public partial class NeuralFibersOverlay : UserControl
{
    /// <summary>
    /// Built lazily by ToggleAnimations. It stays null while FiberL1 is null, and then activation
    /// starts nothing.
    /// </summary>
    private Storyboard? _fiberAnim;

    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register("IsActive", typeof(bool), typeof(NeuralFibersOverlay),
            new PropertyMetadata(false, OnIsActiveChanged));

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is NeuralFibersOverlay overlay)
        {
            overlay.ToggleAnimations((bool)e.NewValue);
        }
    }

    public NeuralFibersOverlay()
    {
        InitializeComponent();
    }

    private void ToggleAnimations(bool isRunning)
    {
        try
        {
            if (isRunning)
            {
                if (_fiberAnim == null && FiberL1 != null)
                {
                    _fiberAnim = new Storyboard();
                    AddFiberAnim(FiberL1, speed: 1.2);
                    AddFiberAnim(FiberL2, speed: 0.8);
                    AddFiberAnim(FiberL3, speed: 1.5);
                    AddFiberAnim(FiberL4, speed: 1.0);
                    AddFiberAnim(FiberR1, speed: 1.2);
                    AddFiberAnim(FiberR2, speed: 0.8);
                    AddFiberAnim(FiberR3, speed: 1.5);
                    AddFiberAnim(FiberR4, speed: 1.0);
                }
                // Begin restarts the storyboard from its start, so every reactivation replays the
                // dashes from offset 0.
                _fiberAnim?.Begin();
            }
            else
            {
                // Stopping the storyboard returns the dash offsets to their non-animated values
                // instead of holding them where they were.
                _fiberAnim?.Stop();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Speed is the number of seconds per cycle, so a larger value moves the dashes more slowly. At
    /// 1.5 the offset takes 1.5 s to shift by 20; at 0.8 it takes 0.8 s.
    /// </summary>
    private void AddFiberAnim(Path fiber, double speed)
    {
        if (fiber == null) return;

        var anim = new DoubleAnimation
        {
            From = 0,
            To = -20,
            Duration = TimeSpan.FromSeconds(speed),
            RepeatBehavior = RepeatBehavior.Forever
        };
        Storyboard.SetTarget(anim, fiber);
        Storyboard.SetTargetProperty(anim, new PropertyPath(Shape.StrokeDashOffsetProperty));
        // Relies on ToggleAnimations having just assigned _fiberAnim.
        _fiberAnim!.Children.Add(anim);
    }
}

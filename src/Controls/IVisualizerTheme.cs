/*
 * Declares the single method a visual theme uses to receive an array of level values.
 */
namespace VolumePilot.UI.Controls;

public interface IVisualizerTheme
{
    void UpdateLevels(double[] levels);
}

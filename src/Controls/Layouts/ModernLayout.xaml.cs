/*
 * Code-behind for a layout that stops non-Pro users from changing three tuning combo boxes. The
 * shared selection handler acts only when the box has keyboard focus, the mouse is over it or its
 * drop-down is open. In that case it shows a message, then writes fixed values back while a flag
 * suppresses the handler's own re-entry.
 */
using System.Windows;
using System.Windows.Controls;
using VolumePilot.UI.ViewModels;

namespace VolumePilot.UI.Controls.Layouts;

public partial class ModernLayout : UserControl
{
    public ModernLayout()
    {
        InitializeComponent();
    }
    private bool _isReverting = false;

    private void OnProSettingChanged(object sender, SelectionChangedEventArgs e)
    {
        // Setting SelectedValue below raises this handler again, and the flag makes that nested
        // call return at once.
        if (_isReverting) return;
        
        // Only trigger validation if the change comes from user interaction
        if (sender is ComboBox cb && 
            (cb.IsKeyboardFocusWithin || cb.IsMouseOver || cb.IsDropDownOpen))
        {
            if (DataContext is MainViewModel vm && !vm.License.IsPro)
            {
                MessageBox.Show(
                    "Advanced tuning (Attack, Release, Hold) is a PRO feature.\n\nPlease upgrade to unlock all premium features.",
                    "PRO Feature",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                
                // Set flag to prevent recursion
                _isReverting = true;
                
                // Revert to default values
                if (sender == CmbAttack) CmbAttack.SelectedValue = "100";
                if (sender == CmbRelease) CmbRelease.SelectedValue = "500";
                if (sender == CmbHold) CmbHold.SelectedValue = "0";
                
                // The flag is cleared after the writes, so later user changes are checked again.
                _isReverting = false;
            }
        }
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
    }
}

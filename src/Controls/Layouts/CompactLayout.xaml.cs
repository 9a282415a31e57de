/*
 * Code-behind for a user control whose constructor only loads its markup.
 */
using System.Windows.Controls;

namespace VolumePilot.UI.Controls.Layouts;

public partial class CompactLayout : UserControl
{
    public CompactLayout()
    {
        InitializeComponent();
    }
}

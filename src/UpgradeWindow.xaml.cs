/*
 * Hosts the upgrade window's XAML content with no behaviour of its own.
 */
using System.Windows;
using Wpf.Ui.Controls;

namespace VolumePilot.UI
{
    public partial class UpgradeWindow : FluentWindow
    {
        public UpgradeWindow()
        {
            InitializeComponent();
        }
    }
}

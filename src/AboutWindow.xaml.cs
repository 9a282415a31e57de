using Wpf.Ui.Controls;

namespace VolumePilot.UI
{
    public partial class AboutWindow : FluentWindow
    {
        /// <summary>
        /// The program's name and version (the one that the update check passes); no logic.
        /// </summary>
        public AboutWindow()
        {
            InitializeComponent();
        }
    }
}

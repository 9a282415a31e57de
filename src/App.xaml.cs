using System.Windows;
using VolumePilot.UI.Themes;

namespace VolumePilot.UI
{
    public partial class App : Application
    {
        /// <summary>
        /// The default theme is merged before the main window opens; the program ends when the
        /// main window really closes (MainWindow.ExitApplication), not when it hides to the tray.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            ThemeManager.ApplyTheme("DefaultDark");
            base.OnStartup(e);
        }
    }
}

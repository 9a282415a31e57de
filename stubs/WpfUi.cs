// Stand-in for the WPF-UI package (namespace Wpf.Ui), which is not served here: only the members
// that the app calls. Fluent chrome, Mica and the system theme are rendering, so these types are
// plain WPF: the windows look like ordinary windows and the theme calls change nothing.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls
{
    public enum WindowBackdropType
    {
        None,
        Mica
    }

    public class FluentWindow : Window
    {
    }

    public class Button : System.Windows.Controls.Button
    {
    }
}

namespace Wpf.Ui.Appearance
{
    using Wpf.Ui.Controls;

    public enum ApplicationTheme
    {
        Light,
        Dark
    }

    public static class SystemThemeWatcher
    {
        public static void Watch(Window window, WindowBackdropType backdrop = WindowBackdropType.Mica, bool updateAccents = true)
        {
        }
    }

    public static class ApplicationThemeManager
    {
        public static void Apply(ApplicationTheme theme, WindowBackdropType backdrop = WindowBackdropType.Mica, bool updateAccent = true)
        {
        }
    }
}

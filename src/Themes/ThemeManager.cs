/*
 * Switches the application's look by swapping one merged resource dictionary, loaded from a pack
 * URI built from the theme name, then sets Wpf.Ui's application theme. Only the dictionary this
 * class added last is tracked and removed; other merged dictionaries are left alone.
 */
using System;
using System.Windows;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace VolumePilot.UI.Themes;

public static class ThemeManager
{
    private static ResourceDictionary? _currentThemeDict;

    public static void ApplyTheme(string themeName)
    {
        var app = Application.Current;
        if (app is null) return;

        // For example, "Dark" resolves to Themes/Dark.xaml inside the VolumePilot assembly.
        var dictUri = $"pack://application:,,,/VolumePilot;component/Themes/{themeName}.xaml";
        try
        {
            // Setting Source loads the file at once, so a bad name throws here, before the old
            // dictionary is removed.
            var newDict = new ResourceDictionary { Source = new Uri(dictUri, UriKind.Absolute) };

            if (_currentThemeDict is not null)
                app.Resources.MergedDictionaries.Remove(_currentThemeDict);

            app.Resources.MergedDictionaries.Add(newDict);
            _currentThemeDict = newDict;

            // Wpf.Ui Appearance ile Fluent/Mica uyumu
            if (themeName == "Light")
            {
                // Only the exact name "Light" selects the light theme; every other name gets the
                // dark one, both with a Mica backdrop.
                ApplicationThemeManager.Apply(ApplicationTheme.Light, WindowBackdropType.Mica, updateAccent: true);
            }
            else
            {
                ApplicationThemeManager.Apply(ApplicationTheme.Dark, WindowBackdropType.Mica, updateAccent: true);
            }
        }
        catch (Exception)
        {
            // Resource dictionary bulunamadıysa sessizce devam et
        }
    }
}

using System.Windows;

namespace AionDPS.Ui;

/// <summary>
/// Swaps the theme dictionary (Ui/Themes/Dark.xaml or Light.xaml) in the application resources
/// and applies the base font size.
/// </summary>
public static class ThemeManager
{
    private const string ThemeFolder = "/AionDPS;component/Ui/Themes/";
    private static double? _fontSize;

    /// <summary>"Light" picks the light theme; any other name the dark one, the default.</summary>
    public static void Apply(Application app, string theme, double fontSize)
    {
        string name = string.Equals(theme, "Light", StringComparison.OrdinalIgnoreCase) ? "Light" : "Dark";
        var dictionaries = app.Resources.MergedDictionaries;
        // The previous theme is removed first, so switching back and forth never stacks them.
        foreach (var old in dictionaries.Where(d => d.Source?.OriginalString.StartsWith(ThemeFolder, StringComparison.OrdinalIgnoreCase) == true).ToList())
        {
            dictionaries.Remove(old);
        }
        dictionaries.Add(new ResourceDictionary { Source = new Uri(ThemeFolder + name + ".xaml", UriKind.Relative) });

        // Text inherits the window's font size, so open windows take it at once; a window opened
        // later (at start none is open yet) takes it when it loads.
        if (_fontSize is null)
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) => ((Window)sender).FontSize = _fontSize!.Value));
        _fontSize = fontSize;
        foreach (Window window in app.Windows)
        {
            window.FontSize = fontSize;
        }
    }
}

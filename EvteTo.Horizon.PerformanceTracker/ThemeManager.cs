/*
 * Loads a theme's resource dictionary from the Themes folder and makes it the application's only
 * merged dictionary.
 */
namespace EvteTo.Horizon.PerformanceTracker
{
    using System;
    using System.Windows;

    public static class ThemeManager
    {
        public static ResourceDictionary GetThemeResourceDictionary(string theme)
        {
            if (theme != null)
            {
                // A theme named Dark maps to /Themes/Dark.xaml.
                var resourceUri = new Uri(String.Format("/Themes/{0}.xaml", theme), UriKind.Relative);
                return Application.LoadComponent(resourceUri) as ResourceDictionary;
            }

            return null;
        }

        public static void ApplyTheme(this Application app, string theme)
        {
            var resourceDictionary = GetThemeResourceDictionary(theme);
            if (resourceDictionary != null)
            {
                // Clears every merged dictionary, not just the previous theme; a null theme or
                // failed cast leaves resources unchanged.
                app.Resources.MergedDictionaries.Clear();
                app.Resources.MergedDictionaries.Add(resourceDictionary);
            }
        }
    }
}

// Stand-in for the Wpf.Ui.Appearance types of the WPF-UI package (lepoco), not that package: it keeps the
// chosen theme and reports each change, without restyling anything. Built only off Windows.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme { Unknown, Dark, Light, HighContrast }

    public delegate void ThemeChangedEvent(ApplicationTheme currentApplicationTheme, Color systemAccent);

    public static class ApplicationThemeManager
    {
        private static ApplicationTheme actual = ApplicationTheme.Unknown;

        public static event ThemeChangedEvent Changed;

        public static ApplicationTheme GetAppTheme() => actual;

        public static void Apply(ApplicationTheme applicationTheme, WindowBackdropType backgroundEffect = WindowBackdropType.Mica, bool updateAccent = true)
        {
            actual = applicationTheme;
            Changed?.Invoke(applicationTheme, SystemColors.HighlightColor);
        }

        public static void ApplySystemTheme() => Apply(SystemParameters.HighContrast ? ApplicationTheme.HighContrast : ApplicationTheme.Light);
    }

    public static class SystemThemeWatcher
    {
        public static void Watch(Window window, WindowBackdropType backdrop = WindowBackdropType.Mica, bool updateAccents = true) { }

        public static void UnWatch(Window window) { }
    }
}

/*
 * Sets the panel's named brushes in the application resources for the chosen theme. Each key has a
 * dark and a light color, chosen by whether the theme is Dark. In high contrast, whether requested
 * or active in Windows, those colors are ignored and each key gets a system or theme brush
 * matching its role. Calling it again replaces every entry, so later lookups of these keys get the
 * new brushes.
 */
using System.Windows;
using Wpf.Ui.Appearance;

namespace Renvedor.InterfazWpf;

internal static class PaletaPanelWpf
{
    internal static void Aplicar(System.Windows.Application aplicacion, ApplicationTheme tema)
    {
        // Every theme except Dark, HighContrast included, takes the light values here.
        var oscuro = tema == ApplicationTheme.Dark;
        var colores = new System.Collections.Generic.Dictionary<string, string>
        {
            ["PanelPaginaBrush"] = oscuro ? "#111923" : "#F5F8FD", ["PanelLateralBrush"] = oscuro ? "#172232" : "#EAF1FC",
            ["PanelTarjetaBrush"] = oscuro ? "#202C3B" : "#FFFFFF", ["PanelBordeBrush"] = oscuro ? "#344358" : "#DDE6F3",
            ["PanelTintaBrush"] = oscuro ? "#E6EEFA" : "#172B4D", ["PanelSecundarioBrush"] = oscuro ? "#AFBFD4" : "#526581",
            ["PanelAcentoBrush"] = oscuro ? "#91BDFF" : "#155DC0", ["PanelRamBrush"] = oscuro ? "#C7A5FF" : "#7841B8",
            ["PanelAcentoSuaveBrush"] = oscuro ? "#283E5B" : "#EAF2FF", ["PanelNavegacionHoverBrush"] = oscuro ? "#25364C" : "#D9E6FA",
            ["PanelSeleccionBrush"] = oscuro ? "#235DA9" : "#165FC6", ["PanelTextoSeleccionBrush"] = "#FFFFFF",
            ["FondoEstadoCorrectoBrush"] = oscuro ? "#173D2B" : "#E5F5E9", ["FondoEstadoAdvertenciaBrush"] = oscuro ? "#473717" : "#FFF4CE", ["FondoEstadoErrorBrush"] = oscuro ? "#49262C" : "#FFF0F0",
            ["TextoEstadoCorrectoBrush"] = oscuro ? "#9FE0B5" : "#0E5A2B", ["TextoEstadoAdvertenciaBrush"] = oscuro ? "#F5D78E" : "#6B4A00"
        };
        // Con alto contraste, pedido por el tema o activo en Windows, se usan los pinceles del sistema.
        var altoContraste = tema == ApplicationTheme.HighContrast || System.Windows.SystemParameters.HighContrast;
        foreach (var color in colores)
        {
            System.Windows.Media.Brush brocha;
            // FindResource throws when the named theme brush is absent from the application's
            // resources.
            if (altoContraste)
            {
                // Los fondos se aplanan al fondo de la aplicación, la selección usa el resaltado del sistema y el resto la tinta primaria.
                brocha = color.Key is "PanelPaginaBrush" or "PanelLateralBrush" or "PanelTarjetaBrush" or "PanelAcentoSuaveBrush" or "PanelNavegacionHoverBrush" or "FondoEstadoCorrectoBrush" or "FondoEstadoAdvertenciaBrush" or "FondoEstadoErrorBrush" ? (System.Windows.Media.Brush)aplicacion.FindResource("ApplicationBackgroundBrush") : color.Key == "PanelSeleccionBrush" ? System.Windows.SystemColors.HighlightBrush : color.Key == "PanelTextoSeleccionBrush" ? System.Windows.SystemColors.HighlightTextBrush : (System.Windows.Media.Brush)aplicacion.FindResource("TextFillColorPrimaryBrush");
            }
            else
            {
                brocha = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color.Value));
                // A frozen brush cannot be modified afterwards and can be shared across threads.
                brocha.Freeze();
            }

            // Assigning by key adds the entry on the first call and replaces it on later ones.
            aplicacion.Resources[color.Key] = brocha;
        }
    }
}

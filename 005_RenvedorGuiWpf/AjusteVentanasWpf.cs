using System;
using System.Windows;

namespace Renvedor.InterfazWpf {
    /// <summary>Ajuste común de las ventanas de la GUI: ninguna pide más que el área de trabajo de la
    /// pantalla, de modo que en pantallas pequeñas o con escalado alto sus botones quedan a la vista.</summary>
    internal static class AjusteVentanasWpf {
        internal static void Configurar(Window ventana) {
            Rect area = SystemParameters.WorkArea;
            // MaxWidth defaults to infinity, so this normally becomes the work-area size.
            ventana.MaxWidth = Math.Min(ventana.MaxWidth, area.Width);
            ventana.MaxHeight = Math.Min(ventana.MaxHeight, area.Height);
            // Minimums are lowered after the maximums so a minimum never exceeds the clamped
            // maximum.
            ventana.MinWidth = Math.Min(ventana.MinWidth, ventana.MaxWidth);
            ventana.MinHeight = Math.Min(ventana.MinHeight, ventana.MaxHeight);
        }
    }
}

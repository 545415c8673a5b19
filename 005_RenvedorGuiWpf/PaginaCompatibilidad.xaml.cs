/*
 * Compatibility page whose button only writes a fixed confirmation into Resultado.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace Renvedor.InterfazWpf;

public partial class PaginaCompatibilidad : UserControl
{
    public PaginaCompatibilidad()
    {
        InitializeComponent();
    }

    private void AlComprobarInteraccion(object remitente, RoutedEventArgs argumentos)
    {
        Resultado.Text = "Interacción comprobada.";
    }
}

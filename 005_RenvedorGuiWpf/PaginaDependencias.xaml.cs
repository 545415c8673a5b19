/*
 * Lists the process's dependency diagnostics after running the memory check.
 */
using System.Windows.Controls;

namespace Renvedor.InterfazWpf;

/// <summary>Diagnóstico visible de las dependencias del proceso.</summary>
public partial class PaginaDependencias : UserControl
{
    public PaginaDependencias()
    {
        InitializeComponent();
        DiagnosticoDependencias.ComprobarMemoria();
        Listado.ItemsSource = DiagnosticoDependencias.Obtener();
    }
}

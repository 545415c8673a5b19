/*
 * Window that shows either the compatibility page or the dependencies page in its Vista area and
 * switches the application theme. The system theme is applied once the window has loaded. When the
 * system theme is in use, a watcher follows OS theme changes until another choice is made or the
 * window closes.
 */
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Renvedor.InterfazWpf;

public partial class VentanaLaboratorio : FluentWindow {
  public VentanaLaboratorio() { InitializeComponent(); AbrirCompatibilidad(); }
  internal void AbrirCompatibilidad() => Vista.Content = new PaginaCompatibilidad();
  internal void AbrirDependencias() => Vista.Content = new PaginaDependencias();
  private void AlAbrirCompatibilidad(object remitente, RoutedEventArgs argumentos) => AbrirCompatibilidad();
  private void AlAbrirDependencias(object remitente, RoutedEventArgs argumentos) => AbrirDependencias();
  private void AlCargarVentana(object remitente, RoutedEventArgs argumentos) => AplicarTema("sistema");
  /// <summary>
  /// Index 1 maps to light, index 2 to dark, and anything else to system. The IsLoaded check
  /// ignores selection changes made during initialization, before AlCargarVentana applies the
  /// starting theme.
  /// </summary>
  private void AlCambiarTema(object remitente, SelectionChangedEventArgs argumentos) { if (IsLoaded) AplicarTema(SelectorTema.SelectedIndex == 1 ? "claro" : SelectorTema.SelectedIndex == 2 ? "oscuro" : "sistema"); }
  internal void AplicarTema(string tema) {
    // Any watcher left from an earlier "sistema" choice is removed first so that it cannot
    // override an explicit theme.
    SystemThemeWatcher.UnWatch(this);
    // Windows high contrast takes precedence over whatever theme was requested.
    if (SystemParameters.HighContrast || tema == "contraste") { ApplicationThemeManager.Apply(ApplicationTheme.HighContrast, WindowBackdropType.None, true); return; }
    if (tema == "sistema") { ApplicationThemeManager.ApplySystemTheme(); ApplicationThemeManager.Apply(ApplicationThemeManager.GetAppTheme(), WindowBackdropType.None, true); SystemThemeWatcher.Watch(this, WindowBackdropType.None, true); return; }
    ApplicationThemeManager.Apply(tema == "claro" ? ApplicationTheme.Light : ApplicationTheme.Dark, WindowBackdropType.None, true);
  }
  /// <summary>
  /// The watcher is removed only if no handler cancelled the close.
  /// </summary>
  protected override void OnClosing(CancelEventArgs argumentos) { base.OnClosing(argumentos); if (!argumentos.Cancel && IsLoaded) SystemThemeWatcher.UnWatch(this); }
}

/*
 * Dialog that edits a batch of DDNS drafts one at a time. Selecting a row first writes the form
 * back into the previous draft (GuardarFila), then fills the form from the new one (CargarFila).
 * On load, the consultar delegate returns the interface list and then each interface's IPv4 and
 * IPv6 address snapshots, which are cached in direcciones. The cargando flag silences change
 * handlers while controls are filled by code, and ocupado locks editing during reads. Closing sets
 * cerrada and cancels the shared token so that pending reads stop. AlPreparar builds Cuerpo from
 * every draft and closes with success once the optional save callback accepts it.
 */
using Wpf.Ui.Controls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Renvedor.InterfazWpf;

public partial class VentanaDdnsWpf : FluentWindow {
  private readonly IReadOnlyList<BorradorDdnsWpf> filas;
  private readonly Func<string, string, CancellationToken, Task<VistaDdnsWpf>> consultar;
  private readonly CancellationTokenSource cancelar = new CancellationTokenSource();
  /// <summary>
  /// The nicModificada and direccionModificada flags record user edits since the last CargarFila.
  /// They let GuardarFila tell a deliberate change from a combo that is null only because the saved
  /// value is filtered out. lecturaPendiente keeps the latest read so FinalizarLectura can await
  /// it.
  /// </summary>
  private BorradorDdnsWpf? actual; private bool cargando, ocupado, cerrada, nicModificada, direccionModificada; private Task<VistaDdnsWpf>? lecturaPendiente;
  internal Dictionary<string, object?> Cuerpo { get; private set; } = null!;
  internal Func<Dictionary<string, object?>, Task<bool>>? GuardarSolicitado;
  private bool guardando;
  private IReadOnlyList<IReadOnlyDictionary<string, object?>> interfaces = new List<IReadOnlyDictionary<string, object?>>();
  /// <summary>
  /// Keys are the NIC GUID plus "|ipv4" or "|ipv6". A value is either a sequence of address
  /// dictionaries or an error-code string, and CargarDirecciones treats a string as no information.
  /// </summary>
  private readonly Dictionary<string, object?> direcciones = new Dictionary<string, object?>(StringComparer.Ordinal);
  internal VentanaDdnsWpf(IReadOnlyList<BorradorDdnsWpf> filas, Func<string, string, CancellationToken, Task<VistaDdnsWpf>> consultar) {
    // Batches of 0 or more than 200 drafts are rejected before any UI is built.
    if (filas.Count < 1 || filas.Count > 200) throw new ArgumentException("El lote debe contener entre1 y200 concesiones.");
    this.filas = filas; this.consultar = consultar; InitializeComponent();
    AjusteVentanasWpf.Configurar(this); Seleccion.ItemsSource = new[] { "unica", "direccion_fijada" }; Concesiones.ItemsSource = filas; Concesiones.SelectedIndex = 0;
  }
  private async void AlCargar(object remitente, RoutedEventArgs argumentos) => await LeerInterfaces();
  /// <summary>
  /// The outgoing row is saved before actual changes. The handler is skipped while the form is
  /// being filled by code.
  /// </summary>
  private void AlSeleccionarConcesion(object remitente, SelectionChangedEventArgs argumentos) { if (!cargando) { GuardarFila(); actual = Concesiones.SelectedItem as BorradorDdnsWpf; CargarFila(); } }
  private void CargarFila() { if (actual is null) return; cargando = true; try {
    Identidad.Text = actual.NombreAmigable + (actual.ReconfirmacionNecesaria ? "\nDebes confirmar de nuevo esta configuración." : "");
    Modo.ItemsSource = actual.Modos; Modo.SelectedItem = actual.Modo; Familia.Text = "Tipo de dirección: " + (actual.Tipo == "A" ? "IPv4" : "IPv6");
    // Unless MostrarSinIp is checked, only interfaces with an IP are listed. If the draft's NIC is
    // filtered out, SelectedValue stays null while actual.Nic stays unchanged.
    var opciones = interfaces.Select(i => new OpcionNicDdnsWpf(i, direcciones)).ToArray(); Nic.ItemsSource = opciones.Where(i => MostrarSinIp.IsChecked == true || i.ConIp).ToArray(); Nic.SelectedValue = actual.Nic;
    EstadoInterfaces.Text = ((OpcionNicDdnsWpf[])Nic.ItemsSource).Length+" de "+opciones.Length+" conexiones · "+opciones.Count(i => !i.DatosCompletos)+" sin toda la información"+(string.IsNullOrEmpty(actual.Nic)||Nic.SelectedItem is not null?"":". La conexión configurada no aparece con este filtro; se conserva tu selección. Activa la opción avanzada para revisarla.");
    // The flags are cleared after loading so that edits made on the previous row do not count for
    // this one.
    Seleccion.SelectedItem = actual.Seleccion; Reconfirmar.IsChecked = actual.Reconfirmar; CargarDirecciones(); nicModificada = direccionModificada = false;
  } finally { cargando = false; ActualizarControles(); } }
  private void GuardarFila() { if (actual is null || cargando) return;
    // A null NIC that the user did not choose means the saved one is only hidden, so it is kept. A
    // different NIC drops the address, because addresses belong to one interface.
    actual.Modo = Modo.SelectedItem as string; var nic = Nic.SelectedValue as string; if (nicModificada || nic is not null) { if (nic != actual.Nic) actual.Direccion = null; actual.Nic = nic; }
    actual.Seleccion = Seleccion.SelectedItem as string; if (direccionModificada || Direccion.SelectedItem is string) actual.Direccion = Direccion.SelectedItem as string;
    actual.Reconfirmar = Reconfirmar.IsChecked == true; }
  private void AlCambiarModo(object remitente, SelectionChangedEventArgs argumentos) { if (!cargando) ActualizarControles(); }
  /// <summary>
  /// cargando is raised while the address list reloads, so the resulting Direccion change does not
  /// count as a user edit.
  /// </summary>
  private void AlCambiarNic(object remitente, SelectionChangedEventArgs argumentos) { if (!cargando && actual is not null) { nicModificada = true; actual.Direccion = null; cargando = true; try { CargarDirecciones(); } finally { cargando = false; } } }
  private void AlCambiarSeleccion(object remitente, SelectionChangedEventArgs argumentos) { if (!cargando) ActualizarControles(); }
  /// <summary>
  /// For a draft of type "AAAA" on NIC X, this looks up "X|ipv6" and offers only addresses whose
  /// elegible_explicita is true.
  /// </summary>
  private void CargarDirecciones() { var nic = Nic.SelectedValue as string; var tipo = actual!.Tipo == "A" ? "ipv4" : "ipv6"; var valor = nic is not null && direcciones.TryGetValue(nic + "|" + tipo, out var v) ? v as IEnumerable<IReadOnlyDictionary<string, object?>> : null; Direccion.ItemsSource = valor is null ? Array.Empty<string>() : valor.Where(d => Equals(d.ContainsKey("elegible_explicita") ? d["elegible_explicita"] : null, true)).Select(d => ConsultorWpf.Texto(d, "direccion")).ToArray(); Direccion.SelectedItem = actual.Direccion; DetalleFuente.Text = valor is null ? "No hay información de direcciones para esta conexión." : Direccion.Items.Count + " direcciones utilizables para este tipo de registro."; DetalleTecnicoFuente.Text = "GUID: " + (nic ?? actual.Nic) + " · " + tipo + "\n" + FilaCatalogoWpf.Representar(interfaces.FirstOrDefault(i => ConsultorWpf.Texto(i, "nic_guid") == nic)) + "\n" + (valor is null ? "Fotografía de direcciones no disponible." : FilaCatalogoWpf.Representar(valor)); }
  /// <summary>
  /// Named controls can still be null while InitializeComponent is connecting them and firing early
  /// selection events.
  /// </summary>
  private void ActualizarControles() { if (FuentePanel is null) return; FuentePanel.IsEnabled = !ocupado && Equals(Modo.SelectedItem, "declarada"); FuentePanel.Visibility = Equals(Modo.SelectedItem,"declarada")?Visibility.Visible:Visibility.Collapsed; ObservadaPanel.Visibility = Equals(Modo.SelectedItem,"observada")?Visibility.Visible:Visibility.Collapsed; DireccionFijadaPanel.Visibility = Equals(Seleccion.SelectedItem,"direccion_fijada")?Visibility.Visible:Visibility.Collapsed; Direccion.IsEnabled = Equals(Seleccion.SelectedItem,"direccion_fijada"); Concesiones.IsEnabled = Modo.IsEnabled = Preparar.IsEnabled = !ocupado; }
  private async void AlActualizarInterfaces(object remitente, RoutedEventArgs argumentos) => await LeerInterfaces();
  /// <summary>
  /// The form is saved first because CargarFila reloads it from the drafts. The error text is
  /// written again after CargarFila, since CargarDirecciones overwrites DetalleFuente. A
  /// cancellation is swallowed only when it comes from this window's own token.
  /// </summary>
  private async Task LeerInterfaces() { if (ocupado||cerrada) return; GuardarFila(); ocupado = true; ActualizarControles(); try { lecturaPendiente = LeerFotografias(); var lectura = await lecturaPendiente; if (cerrada) return; interfaces = lectura.Interfaces; direcciones.Clear(); foreach (var par in lectura.Direcciones) direcciones[par.Key] = par.Value; DetalleFuente.Text = lectura.Codigo is null ? interfaces.Count + " conexiones consultadas." : "No se han podido consultar las conexiones: " + lectura.Codigo; CargarFila(); if (lectura.Codigo is not null) { DetalleFuente.Text = "No se han podido consultar las conexiones: " + lectura.Codigo; } } catch (OperationCanceledException) when (cancelar.IsCancellationRequested) { return; } finally { ocupado = false; if (!cerrada) ActualizarControles(); } }
  /// <summary>
  /// A first call with a null NIC and family lists the interfaces, and each interface then needs
  /// two calls. For example, 3 interfaces make 7 calls. A missing snapshot is stored as its error
  /// code or "direcciones_no_disponibles". The first error stops the loop and returns the partial
  /// results with that code.
  /// </summary>
  private async Task<VistaDdnsWpf> LeerFotografias() { var primera = await consultar(null, null, cancelar.Token); if (primera.Codigo is not null||cerrada) return primera; var copia = new Dictionary<string, object?>(StringComparer.Ordinal); var numero = 0; foreach (var i in primera.Interfaces) { if (cerrada) break; var id = ConsultorWpf.Texto(i, "nic_guid"); EstadoInterfaces.Text = "Consultando direcciones · " + ++numero + " de " + primera.Interfaces.Count + " conexiones…"; foreach (var familia in new[] { "ipv4", "ipv6" }) { cancelar.Token.ThrowIfCancellationRequested(); var v = await consultar(id, familia, cancelar.Token); if (v.Direcciones.TryGetValue(id + "|" + familia, out var f)) copia[id + "|" + familia] = f; else copia[id + "|" + familia] = v.Codigo ?? "direcciones_no_disponibles"; if (v.Codigo is not null) return new VistaDdnsWpf(null, null, primera.Interfaces.ToList(), copia, v.Codigo); } } return new VistaDdnsWpf(null, null, primera.Interfaces.ToList(), copia); }
  private void AlCambiarFiltroInterfaces(object remitente, RoutedEventArgs argumentos) { if (!cargando&&actual is not null) { GuardarFila(); CargarFila(); } }
  private void AlCambiarDireccion(object remitente, SelectionChangedEventArgs argumentos) { if (!cargando) direccionModificada = true; }
  /// <summary>
  /// The help column is shown only when the window is at least 1080 wide.
  /// </summary>
  private void AlCambiarTamano(object remitente, SizeChangedEventArgs argumentos) { if (ColumnaAyuda is null) return; var amplia = ActualWidth >= 1080; ColumnaAyuda.Width = new GridLength(amplia?235:0); SeparacionAyuda.Width = new GridLength(amplia?14:0); PanelAyuda.Visibility = amplia?Visibility.Visible:Visibility.Collapsed; }
  /// <summary>
  /// Re-reads only the current draft's NIC and family. If the reply has no entry for that key, the
  /// cached entry is removed, so the form shows that no information is available.
  /// </summary>
  private async void AlActualizarDirecciones(object remitente, RoutedEventArgs argumentos) { if (ocupado||cerrada||actual is null) return; GuardarFila(); var nic = actual.Nic; var f = actual.Tipo == "A" ? "ipv4" : "ipv6"; if (string.IsNullOrEmpty(nic)) { DetalleFuente.Text = "Elige una conexión de red antes de consultar sus direcciones."; return; } ocupado = true; ActualizarControles(); try { lecturaPendiente = consultar(nic, f, cancelar.Token); var lectura = await lecturaPendiente; if (cerrada) return; if (lectura.Direcciones.TryGetValue(nic + "|" + f, out var d)) direcciones[nic + "|" + f] = d; else direcciones.Remove(nic + "|" + f); CargarFila(); if (lectura.Codigo is not null) DetalleFuente.Text = "No se han podido consultar las direcciones: " + lectura.Codigo; } catch (OperationCanceledException) when (cancelar.IsCancellationRequested) { return; } finally { ocupado = false; if (!cerrada) ActualizarControles(); } }
  /// <summary>
  /// guardando blocks a second submit while the save callback is pending. An ArgumentException from
  /// Preparar is shown to the user, and DialogResult is set only while the window is still visible.
  /// </summary>
  private async void AlPreparar(object remitente, RoutedEventArgs argumentos) { if (ocupado||guardando) return; guardando=true; try { GuardarFila(); Cuerpo = EdicionDdnsWpf.Preparar(filas, interfaces, direcciones); if ((GuardarSolicitado is null || await GuardarSolicitado(Cuerpo))&&IsVisible) DialogResult = true; } catch(ArgumentException error){ErrorEntrada.Text=error.Message;} finally{guardando=false;} }
  /// <summary>
  /// Lets the owner wait for a read that is still running after close, ignoring the cancellation
  /// that closing caused.
  /// </summary>
  internal async Task FinalizarLectura(){try{if(lecturaPendiente is not null)await lecturaPendiente;}catch(OperationCanceledException)when(cancelar.IsCancellationRequested){}}
  /// <summary>
  /// cerrada is set before Cancel so that continuations resuming after the cancellation see the
  /// closed state.
  /// </summary>
  protected override void OnClosed(EventArgs argumentos) { cerrada = true; cancelar.Cancel(); base.OnClosed(argumentos); }
}

/*
 * Shows DNS authorizations in a filterable list and keeps the user's selection across refreshes
 * and filter changes. Presentar turns a query result into rows, putting current grants first, and
 * hands them to Aplicar. Aplicar merges them into the existing collection in place, so row
 * instances and the selection survive. The selection is remembered as a set of row identities.
 * While code rearranges rows or refilters, a flag stops the selection handler from overwriting
 * that set, and RestaurarSeleccion then reapplies it to the visible rows. Requests to refresh or
 * edit go out through events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Wpf.Ui.Controls;
using Binding = System.Windows.Data.Binding;
using CheckBox = System.Windows.Controls.CheckBox;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace Renvedor.InterfazWpf;

/// <summary>Página de autorizaciones DNS: filtro, selección conservada y detalle de la concesión elegida.</summary>
public partial class PaginaDdnsWpf : UserControl
{
    /// <summary>
    /// Backing rows, updated in place by Aplicar; the list binds to vista over this collection, so
    /// the filter applies to everything it shows.
    /// </summary>
    private readonly ObservableCollection<FilaCatalogoWpf> filas = new();
    private readonly ICollectionView vista;
    /// <summary>
    /// Identities the user selected, kept even while the filter hides a row so it is reselected
    /// once visible again; ordinal comparison makes identity matching case-sensitive.
    /// </summary>
    private readonly HashSet<string> seleccion = new(StringComparer.Ordinal);
    /// <summary>
    /// True while code removes, moves or reselects rows, so AlSeleccionar ignores the resulting
    /// selection events instead of replacing seleccion with a partial list.
    /// </summary>
    private bool reemplazando;
    /// <summary>
    /// Shown when there are no rows at all; a filter that matches nothing uses a fixed message
    /// instead.
    /// </summary>
    private string mensajeVacio = "No hay autorizaciones DNS disponibles. Esto no significa que exista un error.";

    internal event Action ActualizarSolicitado;
    internal event Action EditarSolicitado;

    public PaginaDdnsWpf()
    {
        InitializeComponent();
        vista = CollectionViewSource.GetDefaultView(filas);
        vista.Filter = Coincide;
        // El filtrado debe estar vivo: nombre, ruta y estado cambian sin volver a buscar.
        if (vista is ICollectionViewLiveShaping vivo)
        {
            foreach (var campo in new[] { nameof(FilaCatalogoWpf.Nombre), nameof(FilaCatalogoWpf.Ruta), nameof(FilaCatalogoWpf.Estado) })
            {
                vivo.LiveFilteringProperties.Add(campo);
            }

            vivo.IsLiveFiltering = true;
        }

        Lista.ItemsSource = vista;
    }

    /// <summary>Presenta el estado DDNS consultado. Las concesiones vigentes se muestran primero y las filas que siguen existiendo
    /// se conservan y sólo se actualizan.</summary>
    internal void Presentar(VistaDdnsWpf datos, DateTimeOffset consulta)
    {
        // A missing key leaves vigenteObservado null, which is handled like any non-bool value:
        // "Sin datos" and a prefixed summary.
        datos.Estado.TryGetValue("vigente", out var vigenteObservado);
        var vigente = vigenteObservado is bool observado ? (observado ? "Vigente" : "No vigente") : "Sin datos";
        var resumen = datos.Codigo == null ? "Estado y configuración de tus nombres DNS." : "No se pudo completar la consulta. " + ModeloInicioWpf.Humanizar(datos.Codigo) + ".";
        if (vigenteObservado is not bool)
        {
            resumen = "Vigencia no disponible · " + resumen;
        }

        // Sort key 0 when the remoto object has vigente exactly true, else 1; OrderBy is stable,
        // so [B(no), A(yes), C(yes)] becomes [A, C, B].
        var mostradas = datos.Concesiones.OrderBy(f => DatosWpf.Objeto(f, "remoto").ContainsKey("vigente") && Equals(DatosWpf.Objeto(f, "remoto")["vigente"], true) ? 0 : 1);
        // Aplicar resets the counters, hour and empty message, so the lines after it must run
        // afterwards to overwrite those defaults.
        Aplicar("DDNS", resumen, mostradas.Select(f => FilaCatalogoWpf.Ddns(f, datos)));
        Resumen.Visibility = datos.Codigo == null ? Visibility.Collapsed : Visibility.Visible;
        // Counts all grants received, not only those passing the filter; a failed query shows a
        // dash.
        Cantidad.Text = datos.Codigo == null ? datos.Concesiones.Count.ToString(CultureInfo.CurrentCulture) : "—";
        Vigencia.Text = vigente;
        HoraConsulta.Text = consulta.ToLocalTime().ToString("T", CultureInfo.CurrentCulture);
        HoraConsulta.ToolTip = FechasWpf.Local(consulta);
        mensajeVacio = datos.Codigo == null ? "No hay autorizaciones DNS disponibles. Esto no significa que exista un error." : "No se ha podido consultar la lista de autorizaciones. Pulsa Actualizar para volver a intentarlo.";
        // Needed again because mensajeVacio changed after Aplicar last refreshed the empty text.
        ActualizarDetalle();
    }

    internal void Aplicar(string titulo, string resumen, IEnumerable<FilaCatalogoWpf> recibidas)
    {
        // Throws when called off the thread that owns this control.
        Dispatcher.VerifyAccess();
        reemplazando = true;
        try
        {
        Resumen.Text = resumen;
        Resumen.Visibility = Visibility.Visible;
        Cantidad.Text = "—";
        Vigencia.Text = "Sin datos";
        HoraConsulta.Text = "—";
        HoraConsulta.ToolTip = null;
        var nuevas = recibidas.ToArray();
        var existentes = nuevas.Select(f => f.Identidad).ToHashSet(StringComparer.Ordinal);
        // Built before removals and looked up only for identities still present; ToDictionary
        // throws if two existing rows share an identity.
        var indice = filas.ToDictionary(f => f.Identidad, StringComparer.Ordinal);

        // Las filas ausentes se retiran de atrás hacia delante para no alterar los índices pendientes.
        for (var actual = filas.Count - 1; actual >= 0; actual--)
        {
            if (!existentes.Contains(filas[actual].Identidad))
            {
                filas.RemoveAt(actual);
            }
        }

        // Identities that disappeared are dropped, so a later result that brings them back does
        // not reselect them.
        foreach (var ausente in seleccion.Where(i => !existentes.Contains(i)).ToArray())
        {
            seleccion.Remove(ausente);
        }

        // Example: rows [A,B,C], incoming [C,A,D]: removing B gives [A,C]; at 0, C moves from 1
        // giving [C,A]; A already sits at 1; D is inserted at 2, giving [C,A,D].
        for (var destino = 0; destino < nuevas.Length; destino++)
        {
            var nueva = nuevas[destino];
            if (indice.TryGetValue(nueva.Identidad, out var actual))
            {
                // La misma instancia se conserva; sólo se actualizan sus datos y su posición.
                actual.ActualizarDesde(nueva);
                if (!ReferenceEquals(filas[destino], actual))
                {
                    filas.Move(filas.IndexOf(actual), destino);
                }
            }
            else
            {
                filas.Insert(destino, nueva);
            }
        }

        mensajeVacio = resumen;
        RestaurarSeleccion();
        ActualizarDetalle();
        }
        finally
        {
            reemplazando = false;
        }
    }

    private bool Coincide(object elemento)
    {
        var fila = (FilaCatalogoWpf)elemento;
        var filtro = Filtro.Text.Trim();
        // An empty or blank filter shows every row; otherwise the trimmed text is searched
        // case-insensitively in name, route, state and identity joined by spaces.
        return filtro.Length == 0 || (fila.Nombre + " " + fila.Ruta + " " + fila.Estado + " " + fila.Identidad).IndexOf(filtro, StringComparison.CurrentCultureIgnoreCase) >= 0;
    }

    private void AlFiltrar(object remitente, TextChangedEventArgs argumentos)
    {
        // TextChanged can fire during InitializeComponent, before vista is assigned.
        if (vista == null)
        {
            return;
        }

        reemplazando = true;
        try
        {
            // Refresh can deselect rows the filter now hides; the flag keeps that from clearing
            // seleccion before RestaurarSeleccion reapplies it.
            vista.Refresh();
            RestaurarSeleccion();
            ActualizarDetalle();
        }
        finally
        {
            reemplazando = false;
        }
    }

    private void RestaurarSeleccion()
    {
        // Only rows both visible and remembered end up selected; hidden ones stay in seleccion.
        var visibles = vista.Cast<FilaCatalogoWpf>().Where(f => seleccion.Contains(f.Identidad)).ToHashSet();
        // Copied to an array first because SelectedItems is modified inside the loop.
        foreach (FilaCatalogoWpf oculta in Lista.SelectedItems.Cast<FilaCatalogoWpf>().ToArray().Where(f => !visibles.Contains(f)))
        {
            Lista.SelectedItems.Remove(oculta);
        }

        foreach (var visible in visibles)
        {
            if (!Lista.SelectedItems.Contains(visible))
            {
                Lista.SelectedItems.Add(visible);
            }
        }
    }

    private void AlSeleccionar(object remitente, SelectionChangedEventArgs argumentos)
    {
        if (reemplazando)
        {
            return;
        }

        seleccion.Clear();
        foreach (FilaCatalogoWpf fila in Lista.SelectedItems.Cast<FilaCatalogoWpf>())
        {
            seleccion.Add(fila.Identidad);
        }

        ActualizarDetalle();
    }

    private void ActualizarDetalle()
    {
        if (vista == null)
        {
            return;
        }

        // With several rows selected, SelectedItem is the first, and only it is detailed.
        var seleccionada = Lista.SelectedItem as FilaCatalogoWpf;
        Detalle.Text = seleccionada?.Detalle ?? "Selecciona una concesión para consultar su identidad y datos originales.";
        ConteoVisible.Text = vista.Cast<object>().Count().ToString(CultureInfo.CurrentCulture) + " visibles";
        // Items reflects the filtered view, so this appears both with no rows and when the filter
        // hides all of them; the next line picks the text for each case.
        Vacio.Visibility = Lista.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Vacio.Text = filas.Count > 0 ? "No hay nombres DNS que coincidan con la búsqueda." : mensajeVacio;
        PanelDetalle.IsEnabled = seleccionada != null; PanelDetalle.Visibility = seleccionada == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void AlActualizar(object remitente, RoutedEventArgs argumentos) => ActualizarSolicitado?.Invoke();

    private void AlDobleClicEnConcesion(object remitente, System.Windows.Input.MouseButtonEventArgs argumentos)
    {
        if (argumentos.ChangedButton != System.Windows.Input.MouseButton.Left || !Editar.IsEnabled || Editar.Visibility != Visibility.Visible)
        {
            return;
        }
        var elemento = argumentos.OriginalSource as DependencyObject;
        // Maps the clicked element to its ListBoxItem; a double click on empty space finds no row
        // and is ignored.
        var fila = elemento == null ? null : ItemsControl.ContainerFromElement(Lista, elemento) as ListBoxItem;
        if (!(fila?.DataContext is FilaCatalogoWpf autorizacion))
        {
            return;
        }
        // La fila pulsada pasa a ser la selección si no formaba ya parte de ella.
        if (!Lista.SelectedItems.Contains(autorizacion))
        {
            // Assigning SelectedItem replaces a multiple selection with just this row.
            Lista.SelectedItem = autorizacion;
        }

        argumentos.Handled = true;
        AlEditar(remitente, argumentos);
    }

    private void AlEditar(object remitente, RoutedEventArgs argumentos)
    {
        // Rechecked because this is also the Edit button's handler.
        if (Editar.IsEnabled)
        {
            EditarSolicitado?.Invoke();
        }
    }
}

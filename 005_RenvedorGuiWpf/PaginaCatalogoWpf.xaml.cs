/*
 * Shows a catalogue of rows in a grouped, filtered WPF DataGrid. Each new batch is merged into one
 * live collection rather than replacing it, so row objects, group objects, selection and detail
 * scroll position survive a refresh. Aplicar is the entry point: it attaches recent series, sorts
 * network rows into relevance groups, swaps group objects for shared instances, then removes,
 * updates, moves or inserts rows to match the new order. After each batch or filter change the
 * group summaries, selection and detail pane are recomputed. The reemplazando flag marks these
 * programmatic changes so the remembered selection is not overwritten.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace Renvedor.InterfazWpf;

public partial class PaginaCatalogoWpf : UserControl
{
    /// <summary>
    /// Single list behind the view; rows are kept and changed in place across batches so bindings
    /// and selection keep pointing at the same objects.
    /// </summary>
    private readonly ObservableCollection<FilaCatalogoWpf> catalogo = [];
    /// <summary>
    /// Identities of the rows the user selected, so the selection can be reapplied after filtering
    /// hides and shows rows or a batch replaces data.
    /// </summary>
    private readonly HashSet<string> selecciones = new(StringComparer.Ordinal);
    /// <summary>
    /// One shared group object per identity, so grouping, open state (Abierto) and summaries
    /// persist across batches; Aplicar prunes entries the latest batch did not use.
    /// </summary>
    private readonly Dictionary<string, GrupoCatalogoWpf> grupos = new(StringComparer.Ordinal);
    private readonly ICollectionView vista;
    /// <summary>
    /// True while the page itself changes rows or selection; AlSeleccionar ignores selection events
    /// raised meanwhile.
    /// </summary>
    private bool reemplazando;
    /// <summary>
    /// Identity whose detail text is shown, so the scroll offset is kept only when the same row is
    /// redisplayed.
    /// </summary>
    private string? identidadDetalle;

    public PaginaCatalogoWpf()
    {
        InitializeComponent();
        CurvaHistorica.DataContext = Historico;
        // Builds on the grid's cell style and binds the automation name to the row's Nombre.
        var celda = new System.Windows.Style(typeof(DataGridCell), Lista.CellStyle);
        celda.Setters.Add(new Setter(AutomationProperties.NameProperty, new Binding(nameof(FilaCatalogoWpf.Nombre))));
        ColumnaNombre.CellStyle = celda;
        // Filtered through Coincide and grouped in three levels: family, relevance ordered by
        // group Orden, then resource.
        vista = CollectionViewSource.GetDefaultView(catalogo);
        vista.Filter = Coincide;
        vista.GroupDescriptions.Add(new PropertyGroupDescription(nameof(FilaCatalogoWpf.Familia)));
        vista.GroupDescriptions.Add(new PropertyGroupDescription(nameof(FilaCatalogoWpf.Relevancia)) { CustomSort = new ComparadorDisponibilidad() });
        vista.GroupDescriptions.Add(new PropertyGroupDescription(nameof(FilaCatalogoWpf.Recurso)));
        // Live shaping regroups or refilters rows when their properties change in place, as
        // through ActualizarDesde, without a full Refresh.
        var autoVista = (ICollectionViewLiveShaping)vista;
        autoVista.LiveGroupingProperties.Add(nameof(FilaCatalogoWpf.Familia));
        autoVista.LiveGroupingProperties.Add(nameof(FilaCatalogoWpf.Relevancia));
        autoVista.LiveGroupingProperties.Add(nameof(FilaCatalogoWpf.Recurso));
        autoVista.IsLiveGrouping = true;
        autoVista.LiveFilteringProperties.Add(nameof(FilaCatalogoWpf.Nombre));
        autoVista.LiveFilteringProperties.Add(nameof(FilaCatalogoWpf.Fecha));
        autoVista.IsLiveFiltering = true;
        autoVista.LiveFilteringProperties.Add(nameof(FilaCatalogoWpf.Estado));
        autoVista.LiveFilteringProperties.Add(nameof(FilaCatalogoWpf.Habilitada));
        autoVista.IsLiveSorting = true;
        Lista.ItemsSource = vista;
    }

    /// <summary>
    /// Orders relevance groups by Orden; either the CollectionViewGroup or the group name may
    /// arrive, so both are unwrapped, and anything else counts as 0.
    /// </summary>
    private sealed class ComparadorDisponibilidad : IComparer
    {
        public int Compare(object? uno, object? otro)
        {
            var a = (uno as CollectionViewGroup)?.Name as GrupoCatalogoWpf ?? uno as GrupoCatalogoWpf;
            var b = (otro as CollectionViewGroup)?.Name as GrupoCatalogoWpf ?? otro as GrupoCatalogoWpf;
            return (a?.Orden ?? 0).CompareTo(b?.Orden ?? 0);
        }
    }

    internal SerieHistoricaWpf Historico { get; } = new();
    /// <summary>
    /// Supplied by the owner; returns the recent series for a row identity and is consulted only on
    /// the "Señales" page.
    /// </summary>
    internal Func<string, SerieRecienteWpf?>? BuscarSerieReciente;

    /// <summary>
    /// Must run on the UI thread, since VerifyAccess throws otherwise; identities in filas must be
    /// unique or ToDictionary throws.
    /// </summary>
    internal void Aplicar(string titulo, string resumen, IEnumerable<FilaCatalogoWpf> filas)
    {
        Dispatcher.VerifyAccess();
        reemplazando = true;
        try
        {
            Titulo.Text = titulo;
            Resumen.Text = resumen;
            var nuevas = filas.ToArray();
            var deseadas = nuevas.ToDictionary(f => f.Identidad, StringComparer.Ordinal);
            foreach (var f in nuevas)
            {
                f.SerieReciente = titulo == "Señales" ? BuscarSerieReciente?.Invoke(f.Identidad) : null;
            }
            // Relevance is reassigned before sharing so the network groups get registered and
            // reused too.
            OrganizarRed(nuevas);
            // Collects every group identity this batch references; the rest are removed near the
            // end.
            var usados = new HashSet<string>(StringComparer.Ordinal);
            foreach (var f in nuevas)
            {
                f.Familia = CompartirGrupo(f.Familia, usados);
                f.Relevancia = CompartirGrupo(f.Relevancia, usados);
                f.Recurso = CompartirGrupo(f.Recurso, usados);
            }
            // With network rows present, every network-availability group is kept, so both buckets
            // and their open state survive a batch that fills only one.
            if (nuevas.Any(f => f.EsNicBasica))
            {
                foreach (var id in grupos.Keys.Where(k => k.StartsWith("senal\0sistema\0Red\0disponibilidad\0", StringComparison.Ordinal)))
                    usados.Add(id);
            }
            var existentes = catalogo.ToDictionary(f => f.Identidad, StringComparer.Ordinal);
            // Walks backwards so RemoveAt does not shift indexes still to be visited.
            for (int i = catalogo.Count - 1; i >= 0; i--)
                if (!deseadas.ContainsKey(catalogo[i].Identidad)) catalogo.RemoveAt(i);
            // Makes position i hold the row for nuevas[i]. Example: catalogue [A,B,C], batch
            // [C,A,D]: B removed gives [A,C]; i=0 moves C gives [C,A]; i=1 A already there; i=2
            // inserts D gives [C,A,D].
            for (int i = 0; i < nuevas.Length; i++)
            {
                if (existentes.TryGetValue(nuevas[i].Identidad, out var fila))
                {
                    fila.ActualizarDesde(nuevas[i]);
                    if (!ReferenceEquals(catalogo[i], fila)) catalogo.Move(catalogo.IndexOf(fila), i);
                }
                else
                {
                    catalogo.Insert(i, nuevas[i]);
                }
            }
            // Chart, state filter and column headers switch between the signal and non-signal
            // meanings.
            bool señales = titulo == "Señales";
            Resumen.ToolTip = señales
                ? "Últimas observaciones admitidas localmente, con su fecha de origen; no son mediciones en vivo ni confirmaciones remotas."
                : null;
            CurvaHistorica.Visibility = señales ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            ColumnaCurva.Visibility = señales ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            ColumnaValor.Header = señales ? "Último valor" : "Modo local";
            ColumnaCalidad.Header = señales ? "Calidad" : "Vigencia";
            ColumnaFecha.Header = señales ? "Medida (hora local)" : "Actualizado (hora local)";
            FiltroEstado.Visibility = señales ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            ActualizarResumenRed();
            // ToArray copies the keys so the dictionary can be modified while they are enumerated.
            foreach (var id in grupos.Keys.Where(k => !usados.Contains(k)).ToArray()) grupos.Remove(id);
            // Runs inside the reemplazando guard so the grid's resulting selection events leave
            // selecciones untouched.
            RestaurarSeleccion();
            ActualizarDetalle();
        }
        finally
        {
            // Reset even on an exception so later user selections are still recorded.
            reemplazando = false;
        }
    }

    /// <summary>
    /// Puts every signal of a network interface in "con" (Orden 0) if any of that interface's
    /// signals has a measurement, else in "otras" (Orden 1); one measured signal out of three moves
    /// all three. CompartirGrupo later swaps these fresh objects for shared ones.
    /// </summary>
    private static void OrganizarRed(FilaCatalogoWpf[] filas)
    {
        var red = filas.Where(f => f.EsNicBasica).ToArray();
        if (red.Length == 0) return;
        const string baseId = "senal\0sistema\0Red\0disponibilidad\0";
        var con = new GrupoCatalogoWpf(baseId + "con", "Con medición disponible", SymbolRegular.Gauge24, false, false, true, 0, "");
        var otras = new GrupoCatalogoWpf(baseId + "otras", "Otras interfaces", SymbolRegular.Info24, false, false, false, 1,
            "Desconectadas, ausentes, desactivadas o sin lecturas utilizables. Puedes desplegarlas para consultar y configurar sus señales.");
        foreach (var grupo in red.GroupBy(f => f.Recurso.Identidad, StringComparer.Ordinal))
        {
            var grupoRelevancia = grupo.Any(f => f.TieneMedicionNic) ? con : otras;
            foreach (var señal in grupo) señal.Relevancia = grupoRelevancia;
        }
    }

    /// <summary>
    /// Writes "N interfaces · M señales" for each family and relevance group of visible network
    /// rows: 2 distinct resources over 5 rows gives "2 interfaces · 5 señales". Every other group
    /// gets an empty summary, clearing stale counts.
    /// </summary>
    private void ActualizarResumenRed()
    {
        var resumenes = new Dictionary<string, string>(StringComparer.Ordinal);
        var red = catalogo.Where(f => f.EsNicBasica && Coincide(f)).ToArray();
        foreach (var grupo in red.GroupBy(f => f.Familia.Identidad).Concat(red.GroupBy(f => f.Relevancia.Identidad)))
        {
            int interfaces = grupo.Select(f => f.Recurso.Identidad).Distinct(StringComparer.Ordinal).Count();
            int señales = grupo.Count();
            resumenes[grupo.Key] = $"{interfaces}{(interfaces == 1 ? " interfaz · " : " interfaces · ")}{señales}{(señales == 1 ? " señal" : " señales")}";
        }
        foreach (var grupo in grupos.Values)
            grupo.EstablecerResumen(resumenes.TryGetValue(grupo.Identidad, out var resumen) ? resumen : "");
    }

    /// <summary>
    /// Reuses the stored group for this identity after copying the candidate's data into it, or
    /// stores the candidate; new groups open while a filter is active so matches are not hidden.
    /// </summary>
    private GrupoCatalogoWpf CompartirGrupo(GrupoCatalogoWpf candidato, HashSet<string> usados)
    {
        usados.Add(candidato.Identidad);
        if (!grupos.TryGetValue(candidato.Identidad, out var existente))
        {
            if (FiltroActivo()) candidato.Abierto = true;
            grupos.Add(candidato.Identidad, candidato);
            return candidato;
        }
        existente.Actualizar(candidato);
        return existente;
    }

    /// <summary>
    /// Its arguments are not read, which lets AlCambiarFiltroEstado reuse it; the null check skips
    /// events raised before the constructor assigns vista.
    /// </summary>
    private void AlFiltrar(object remitente, TextChangedEventArgs argumentos)
    {
        if (vista is null) return;
        reemplazando = true;
        try
        {
            // Groups opened here stay open after the filter is cleared.
            if (FiltroActivo()) foreach (var grupo in grupos.Values) grupo.Abierto = true;
            vista.Refresh();
            ActualizarResumenRed();
            RestaurarSeleccion();
            ActualizarDetalle();
        }
        finally
        {
            reemplazando = false;
        }
    }

    private bool FiltroActivo()
    {
        return Filtro.Text.Trim().Length > 0
            || (Titulo.Text == "Señales" && FiltroEstado.SelectedValue is string estado && estado != "todas");
    }

    /// <summary>
    /// Applies the state filter only on "Señales": "habilitadas" keeps Habilitada true,
    /// "desactivadas" keeps false, so null passes neither. Words then match case-insensitively
    /// anywhere in name, date, relevance, state, quality or identity, with '\0' separators read as
    /// spaces.
    /// </summary>
    private bool Coincide(object candidato)
    {
        var fila = (FilaCatalogoWpf)candidato;
        var palabras = Filtro.Text.Trim();
        var estado = Titulo.Text == "Señales" ? FiltroEstado.SelectedValue as string : "todas";
        if (estado == "error" && fila.NivelEstado != "Error") return false;
        if (estado == "habilitadas" && fila.Habilitada != true) return false;
        if (estado == "desactivadas" && fila.Habilitada is not false) return false;
        if (palabras.Length == 0) return true;
        string texto = fila.Nombre + " " + fila.Fecha + " " + fila.Relevancia.Nombre + " " + fila.Estado + " " + fila.Calidad + " " + fila.Identidad.Replace('\0', ' ');
        return texto.IndexOf(palabras, StringComparison.CurrentCultureIgnoreCase) >= 0;
    }

    private void AlCambiarFiltroEstado(object remitente, SelectionChangedEventArgs argumentos)
    {
        if (vista is null) return;
        AlFiltrar(remitente, null!);
    }

    /// <summary>
    /// Records the selection by identity, refreshes the detail and notifies the owner.
    /// </summary>
    private void AlSeleccionar(object remitente, SelectionChangedEventArgs argumentos)
    {
        if (reemplazando) return;
        selecciones.Clear();
        foreach (var fila in Lista.SelectedItems.Cast<FilaCatalogoWpf>()) selecciones.Add(fila.Identidad);
        ActualizarDetalle();
        SeleccionDetalleCambiada?.Invoke();
    }

    /// <summary>
    /// Reselects remembered rows present in the view; filtered-out identities stay in selecciones
    /// and return when visible. Removal walks a copy because SelectedItems changes.
    /// </summary>
    private void RestaurarSeleccion()
    {
        var aConservar = new HashSet<FilaCatalogoWpf>(vista.Cast<FilaCatalogoWpf>().Where(f => selecciones.Contains(f.Identidad)));
        foreach (var fila in Lista.SelectedItems.Cast<FilaCatalogoWpf>().ToArray())
            if (!aConservar.Contains(fila)) Lista.SelectedItems.Remove(fila);
        foreach (var fila in aConservar)
            if (!Lista.SelectedItems.Contains(fila)) Lista.SelectedItems.Add(fila);
    }

    /// <summary>
    /// Shows the first selected row's detail or a placeholder, plus its recent series on "Señales".
    /// </summary>
    private void ActualizarDetalle()
    {
        var seleccionada = Lista.SelectedItem as FilaCatalogoWpf;
        string texto = seleccionada?.Detalle ?? "Selecciona una señal o concesión para ver sus detalles.";
        DetalleVisual.DataContext = seleccionada;
        DetalleVisual.Visibility = seleccionada is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        var reciente = Titulo.Text == "Señales" ? BuscarSerieReciente?.Invoke(seleccionada?.Identidad!) : null;
        CurvaReciente.DataContext = reciente;
        CurvaReciente.Visibility = reciente is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        SinSeleccion.Visibility = seleccionada is null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Unchanged text returns early so the scroll position is not reset.
        if (Detalle.Text == texto) return;
        double desplazamiento = identidadDetalle == seleccionada?.Identidad ? Detalle.VerticalOffset : 0;
        Detalle.Text = texto;
        identidadDetalle = seleccionada?.Identidad;
        Detalle.ScrollToVerticalOffset(desplazamiento);
    }

    internal event Action? ActualizarSolicitado;
    internal event Action? EditarSolicitado;
    internal event Action? ExternasSolicitado;
    internal event Action? SeleccionDetalleCambiada;
    internal string? IdentidadSeleccionada => (Lista.SelectedItem as FilaCatalogoWpf)?.Identidad;

    private void AlActualizar(object remitente, RoutedEventArgs argumentos) => ActualizarSolicitado?.Invoke();

    /// <summary>
    /// A left double-click on a row, on "Señales" with Editar visible and enabled, selects only
    /// that row and requests editing; clicks outside rows are ignored.
    /// </summary>
    private void AlDobleClicEnFila(object remitente, MouseButtonEventArgs argumentos)
    {
        var origen = argumentos.OriginalSource as System.Windows.DependencyObject;
        if (origen is null || ItemsControl.ContainerFromElement(Lista, origen) is not DataGridRow fila) return;
        if (argumentos.ChangedButton != MouseButton.Left || Titulo.Text != "Señales" || Editar.Visibility != System.Windows.Visibility.Visible || !Editar.IsEnabled || fila.Item is not FilaCatalogoWpf) return;
        Lista.SelectedItems.Clear();
        Lista.SelectedItem = fila.Item;
        argumentos.Handled = true;
        EditarSolicitado?.Invoke();
    }

    private void AlEditar(object remitente, RoutedEventArgs argumentos) => EditarSolicitado?.Invoke();
    private void AlExternas(object remitente, RoutedEventArgs argumentos) => ExternasSolicitado?.Invoke();
}

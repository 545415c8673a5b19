/*
 * A code-built WPF window that pages through external signals ten at a time from an
 * IFuenteConsultaWpf source and shows the rejected attempts kept for the selected signal. Recargar
 * fetches a page with "GetExternalSignals", CargarDetalle fetches the selected signal with
 * "GetExternalSignal", and Revisar passes the signal Id to the RevisarSolicitado callback and then
 * reloads. The flags cargando, editando and cerrada stop loads from overlapping and stop updates
 * after close. The turno counter drops detail responses that arrive after a newer selection.
 * Cancelling vida on close cancels queries still in flight.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FluentWindow = Wpf.Ui.Controls.FluentWindow;
using TitleBar = Wpf.Ui.Controls.TitleBar;
using WindowBackdropType = Wpf.Ui.Controls.WindowBackdropType;

namespace Renvedor.InterfazWpf;

internal sealed class VentanaListadoExternasWpf : FluentWindow
{
    private readonly IFuenteConsultaWpf fuente;
    /// <summary>
    /// Its token goes to every query made through Consultar and is cancelled in the Closed handler,
    /// so pending requests are abandoned when the window goes away.
    /// </summary>
    private readonly CancellationTokenSource vida = new();
    private readonly ListBox lista = new()
    {
        Name = "ListadoSenalesExternas",
        HorizontalContentAlignment = HorizontalAlignment.Stretch
    };
    private readonly TextBlock tituloDetalle = new()
    {
        Text = "Selecciona una señal",
        FontSize = 18,
        FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap
    };
    private readonly TextBlock estadoDetalle = new()
    {
        Margin = new Thickness(0, 6, 0, 12),
        TextWrapping = TextWrapping.Wrap
    };
    private readonly TextBlock contador = new()
    {
        Name = "NumeroIntentosExternos",
        Text = "—",
        FontSize = 42,
        FontWeight = FontWeights.SemiBold
    };
    private readonly TextBlock ultimoIntento = new()
    {
        Margin = new Thickness(0, 14, 0, 0),
        TextWrapping = TextWrapping.Wrap
    };
    private readonly TextBlock mensaje = new()
    {
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap
    };
    private readonly Button revisar = new()
    {
        Name = "RevisarSenalExterna",
        Content = "Revisar señal…",
        IsEnabled = false,
        Margin = new Thickness(0, 16, 0, 0)
    };
    private readonly Button anterior = new()
    {
        Content = "Anterior",
        Margin = new Thickness(0, 0, 6, 0)
    };
    private readonly Button siguiente = new()
    {
        Content = "Siguiente"
    };
    /// <summary>
    /// offset is the index of the first row of the shown page and changes only after a page fetch
    /// succeeds. turno is bumped by each detail load and on close, so an older CargarDetalle can
    /// tell its response is stale.
    /// </summary>
    private int offset, turno;
    /// <summary>
    /// Taken from the last page response; any value above zero makes the detail count show with a
    /// "≥" prefix.
    /// </summary>
    private long descartes;
    /// <summary>
    /// cargando blocks a second Recargar while one is awaiting, cerrada is set on close, and
    /// editando is true while RevisarSolicitado runs, which blocks reloads and a second review.
    /// </summary>
    private bool cargando, cerrada, editando;
    /// <summary>
    /// Receives the selected signal's Id and is awaited; while it is null, Revisar does nothing.
    /// Exceptions it throws are shown in the footer message.
    /// </summary>
    internal Func<string, Task>? RevisarSolicitado;

    internal VentanaListadoExternasWpf(IFuenteConsultaWpf fuente)
    {
        this.fuente = fuente;
        Title = "Renvedor · Listado de señales externas";
        Width = 900;
        Height = 650;
        MinWidth = 680;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var raiz = new Grid();
        raiz.SetResourceReference(Panel.BackgroundProperty, "PanelPaginaBrush");
        raiz.RowDefinitions.Add(new() { Height = new GridLength(40) });
        raiz.RowDefinitions.Add(new());
        raiz.RowDefinitions.Add(new() { Height = GridLength.Auto });

        raiz.Children.Add(new TitleBar { Title = Title, ShowMinimize = false, ShowMaximize = false });

        var contenido = new Grid { Margin = new Thickness(16, 8, 16, 0) };
        contenido.RowDefinitions.Add(new() { Height = GridLength.Auto });
        contenido.RowDefinitions.Add(new());
        contenido.RowDefinitions.Add(new() { Height = GridLength.Auto });

        var encabezado = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var actualizar = new Button
        {
            Name = "ActualizarListadoExterno",
            Content = "Actualizar",
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(actualizar, Dock.Right);
        encabezado.Children.Add(actualizar);
        var titulo = new StackPanel();
        titulo.Children.Add(new TextBlock { Text = "Señales externas", FontSize = 22, FontWeight = FontWeights.SemiBold });
        titulo.Children.Add(new TextBlock
        {
            Text = "Selecciona una señal para ver sus intentos o revisar su contexto.",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        });
        encabezado.Children.Add(titulo);
        contenido.Children.Add(encabezado);

        var cuerpo = new Grid();
        cuerpo.ColumnDefinitions.Add(new());
        // The list sits in column 0 and takes the remaining width, the 14-pixel column is a gap,
        // and the detail card goes in the fixed 260-pixel column.
        cuerpo.ColumnDefinitions.Add(new() { Width = new GridLength(14) });
        cuerpo.ColumnDefinitions.Add(new() { Width = new GridLength(260) });
        ConfigurarListado();
        cuerpo.Children.Add(lista);

        var detalle = new DockPanel();
        var acciones = new StackPanel();
        acciones.Children.Add(revisar);
        var nota = new TextBlock
        {
            Text = "Historial en memoria",
            FontSize = 11,
            Margin = new Thickness(0, 8, 0, 0),
            ToolTip = "Los intentos rechazados se conservan en memoria y se pierden al reiniciar el servicio."
        };
        nota.SetResourceReference(TextBlock.ForegroundProperty, "PanelSecundarioBrush");
        acciones.Children.Add(nota);
        DockPanel.SetDock(acciones, Dock.Bottom);
        detalle.Children.Add(acciones);
        var campos = new StackPanel();
        campos.Children.Add(tituloDetalle);
        campos.Children.Add(estadoDetalle);
        campos.Children.Add(contador);
        campos.Children.Add(new TextBlock { Text = "Intentos rechazados", FontSize = 13 });
        campos.Children.Add(ultimoIntento);
        detalle.Children.Add(new ScrollViewer
        {
            Content = campos,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });

        var panel = new Border
        {
            Child = detalle,
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1)
        };
        panel.SetResourceReference(Border.BackgroundProperty, "PanelTarjetaBrush");
        panel.SetResourceReference(Border.BorderBrushProperty, "PanelBordeBrush");
        Grid.SetColumn(panel, 2);
        cuerpo.Children.Add(panel);
        Grid.SetRow(cuerpo, 1);
        contenido.Children.Add(cuerpo);

        var pie = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var paginacion = new StackPanel { Orientation = Orientation.Horizontal };
        paginacion.Children.Add(anterior);
        paginacion.Children.Add(siguiente);
        DockPanel.SetDock(paginacion, Dock.Right);
        pie.Children.Add(paginacion);
        pie.Children.Add(mensaje);
        Grid.SetRow(pie, 2);
        contenido.Children.Add(pie);

        Grid.SetRow(contenido, 1);
        raiz.Children.Add(contenido);
        var cerrar = new Button
        {
            Name = "CerrarListadoExterno",
            Content = "Cerrar",
            MinWidth = 100,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(16, 10, 16, 14)
        };
        cerrar.Click += (_, _) => Close();
        Grid.SetRow(cerrar, 2);
        raiz.Children.Add(cerrar);
        Content = raiz;

        ExtendsContentIntoTitleBar = true;
        WindowBackdropType = WindowBackdropType.None;
        AjusteVentanasWpf.Configurar(this);
        // The first load uses the initial offset of 0.
        Loaded += async (_, _) => await Recargar();
        // Bumping turno here makes any CargarDetalle still awaiting see a mismatch and drop its
        // result.
        Closed += (_, _) => { cerrada = true; vida.Cancel(); turno++; };
        actualizar.Click += async (_, _) => await Recargar();
        // The previous page is clamped at zero, for example offset 10 gives 0. Whether the button
        // is enabled is set by Recargar.
        anterior.Click += async (_, _) => { if (!cargando) await Recargar(Math.Max(0, offset - 10)); };
        siguiente.Click += async (_, _) => { if (!cargando) await Recargar(offset + 10); };
        // This also fires when Recargar replaces ItemsSource and restores the selection, so the
        // detail panel is refetched after each refresh.
        lista.SelectionChanged += async (_, _) => await CargarDetalle();
        lista.MouseDoubleClick += async (_, _) =>
        {
            if (lista.SelectedItem is not null)
                await Revisar();
        };
        revisar.Click += async (_, _) => await Revisar();
        // Escape is handled in the preview phase, so it closes the window even when a focused
        // child would otherwise consume the key.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };
    }

    /// <summary>
    /// Any response whose "result" is not the string "ok" becomes an ArgumentException carrying a
    /// retry hint for the footer. Otherwise the "data" entry is cast to a dictionary and returned.
    /// </summary>
    private async Task<Dictionary<string, object?>> Consultar(string operacion, Dictionary<string, object?> carga)
    {
        var respuesta = await fuente.Consultar(operacion, carga, vida.Token);
        if (!Equals(respuesta["result"], "ok"))
            throw new ArgumentException("No se pudo consultar el listado; pulsa Actualizar para volver a intentarlo.");
        return (Dictionary<string, object?>)respuesta["data"]!;
    }

    /// <summary>
    /// A null pagina re-fetches the current offset; a value asks for the page starting at that row
    /// index.
    /// </summary>
    private async Task Recargar(int? pagina = null)
    {
        // Calls made while busy, closed or reviewing are dropped silently rather than queued.
        if (cargando || cerrada || editando) return;
        cargando = true;
        // The selected Id is remembered because replacing ItemsSource clears the selection.
        var seleccionada = (lista.SelectedItem as FilaListadoExterna)?.Id;
        try
        {
            var datos = await Consultar("GetExternalSignals",
                new() { ["offset"] = pagina ?? offset, ["limit"] = 10 });
            // The window may have closed during the await, so no controls are touched after that.
            if (cerrada) return;
            // offset is committed only here, so a failed fetch leaves the current page and its
            // paging state as they were.
            offset = pagina ?? offset;
            var filas = ((IEnumerable)datos["items"]!).Cast<Dictionary<string, object?>>()
                .Select(d => new FilaListadoExterna { Datos = d })
                .ToArray();
            descartes = Convert.ToInt64(datos["descartes"]);
            lista.ItemsSource = filas;
            anterior.IsEnabled = offset > 0;
            // For example, offset 20 with total 30 disables Siguiente because 30 < 30 is false,
            // while total 31 enables it.
            siguiente.IsEnabled = offset + 10 < Convert.ToInt32(datos["total"]);
            mensaje.Text = datos["total"] + " señales · " + datos["pendientes_envio"] + " entregas pendientes";
            // If the remembered signal is not on the new page, FirstOrDefault yields null and the
            // selection is cleared.
            if (seleccionada is not null)
                lista.SelectedItem = filas.FirstOrDefault(f => f.Id == seleccionada);
        }
        catch (Exception error)
        {
            // Failures, cancellation included, only replace the footer text; the previously shown
            // rows stay.
            if (!cerrada) mensaje.Text = error.Message;
        }
        finally { cargando = false; }
    }

    /// <summary>
    /// The panel is reset straight away from the list row, and then the full signal is fetched to
    /// fill in the attempt count, the last attempt and the review button.
    /// </summary>
    private async Task CargarDetalle()
    {
        // The turno value taken here is compared after the await; a newer selection or a close
        // will have changed it.
        var actual = ++turno;
        // The button stays disabled until this signal's details arrive, so Revisar cannot act on a
        // row whose detail has not loaded or has failed.
        revisar.IsEnabled = false;
        contador.Text = "—";
        ultimoIntento.Text = "";
        var fila = lista.SelectedItem as FilaListadoExterna;
        tituloDetalle.Text = fila?.Nombre ?? "Selecciona una señal";
        estadoDetalle.Text = fila is null ? "" : fila.Estado + " · " + fila.Descripcion;
        if (fila is null) return;
        try
        {
            var datos = await Consultar("GetExternalSignal", new() { ["id"] = fila.Id });
            // This drops the result when a newer selection has started since this call or the
            // window has closed.
            if (cerrada || actual != turno) return;
            var intentos = ((IEnumerable)datos["intentos"]!).Cast<Dictionary<string, object?>>().ToArray();
            // Adds the "intentos" count of every returned entry into one total.
            long total = intentos.Sum(i => Convert.ToInt64(i["intentos"]));
            // For example, five entries summing to 12 show "≥ 12", and two entries summing to 3
            // with descartes at 0 show "3".
            contador.Text = (intentos.Length >= 5 || descartes > 0 ? "≥ " : "") + total;
            contador.ToolTip = "Intentos rechazados retenidos por el servicio. ≥ indica que puede haber más que los emisores recientes mostrados.";
            ultimoIntento.Text = intentos.Length == 0
                ? "No hay intentos rechazados conservados para esta señal."
                : "Último intento\n" + FechasWpf.Local(Convert.ToString(intentos[0]["ultima_vez"]));
            // The caption switches to the edit wording only when "aprobada" is the boolean true.
            revisar.Content = Equals(datos["aprobada"], true)
                ? "Editar contexto permitido…"
                : "Revisar y aceptar…";
            revisar.IsEnabled = true;
        }
        catch (Exception error)
        {
            // Errors from a superseded selection are ignored, so they cannot overwrite the message
            // for the current one.
            if (!cerrada && actual == turno) mensaje.Text = error.Message;
        }
    }

    private async Task Revisar()
    {
        // The review runs only for a selected row whose details have loaded (revisar enabled),
        // when no review is already running and a callback is set.
        if (lista.SelectedItem is not FilaListadoExterna fila || !revisar.IsEnabled || editando || RevisarSolicitado is null)
            return;
        editando = true;
        try { await RevisarSolicitado(fila.Id); }
        catch (Exception error) { if (!cerrada) mensaje.Text = error.Message; }
        finally { editando = false; }
        // The reload runs after editando is cleared, because Recargar returns early while it is
        // set. It happens even when the callback failed, so the list reflects whatever the
        // callback changed.
        if (!cerrada) await Recargar();
    }

    /// <summary>
    /// Builds in code the list's item template: a badge on the right showing Estado, coloured by
    /// Aprobada, and a stack with Nombre and Descripcion, all bound to FilaListadoExterna
    /// properties. It also builds the item container style.
    /// </summary>
    private void ConfigurarListado()
    {
        lista.BorderThickness = new(0);
        lista.Background = Brushes.Transparent;
        lista.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        var plantilla = new FrameworkElementFactory(typeof(DockPanel));
        var insignia = new FrameworkElementFactory(typeof(Border));
        // The badge is docked right and added before the body, so the body, as the DockPanel's
        // last child, fills the remaining width.
        insignia.SetValue(DockPanel.DockProperty, Dock.Right);
        insignia.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        insignia.SetValue(Border.PaddingProperty, new Thickness(8, 4, 8, 4));
        insignia.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 0, 0, 0));
        insignia.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Warning brushes are the default, and the DataTrigger swaps them for the correct-state
        // brushes when the row's Aprobada is true. The label below follows the same pattern.
        var estiloInsignia = new Style(typeof(Border));
        estiloInsignia.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("FondoEstadoAdvertenciaBrush")));
        var aprobadaInsignia = new DataTrigger { Binding = new System.Windows.Data.Binding("Aprobada"), Value = true };
        aprobadaInsignia.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("FondoEstadoCorrectoBrush")));
        estiloInsignia.Triggers.Add(aprobadaInsignia);
        insignia.SetValue(FrameworkElement.StyleProperty, estiloInsignia);
        var etiqueta = new FrameworkElementFactory(typeof(TextBlock));
        etiqueta.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Estado"));
        etiqueta.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        etiqueta.SetValue(TextBlock.FontSizeProperty, 12.0);
        var estiloEtiqueta = new Style(typeof(TextBlock));
        estiloEtiqueta.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextoEstadoAdvertenciaBrush")));
        var aprobadaEtiqueta = new DataTrigger { Binding = new System.Windows.Data.Binding("Aprobada"), Value = true };
        aprobadaEtiqueta.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextoEstadoCorrectoBrush")));
        estiloEtiqueta.Triggers.Add(aprobadaEtiqueta);
        etiqueta.SetValue(FrameworkElement.StyleProperty, estiloEtiqueta);
        insignia.AppendChild(etiqueta);
        plantilla.AppendChild(insignia);
        var cuerpo = new FrameworkElementFactory(typeof(StackPanel));
        var nombre = new FrameworkElementFactory(typeof(TextBlock));
        nombre.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Nombre"));
        nombre.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        nombre.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        cuerpo.AppendChild(nombre);
        var descripcion = new FrameworkElementFactory(typeof(TextBlock));
        descripcion.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Descripcion"));
        descripcion.SetValue(TextBlock.FontSizeProperty, 12.0);
        descripcion.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        descripcion.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 0));
        cuerpo.AppendChild(descripcion);
        plantilla.AppendChild(cuerpo);
        lista.ItemTemplate = new() { VisualTree = plantilla };
        // The resources are dynamic, so these colours follow theme changes at runtime.
        var estilo = new Style(typeof(ListBoxItem));
        estilo.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10)));
        estilo.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 6)));
        estilo.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        estilo.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("PanelTintaBrush")));
        lista.ItemContainerStyle = estilo;
    }
}

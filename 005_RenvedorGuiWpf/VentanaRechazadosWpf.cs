/*
 * A modal dialog that lists up to one hundred rejected rows for multi-selection and, on "Preparar
 * descarte", stores the selected rows' "id" values in Identificadores and sets DialogResult to
 * true. The Cancel button is marked IsCancel and leaves Identificadores null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using FluentWindow = Wpf.Ui.Controls.FluentWindow;
using WindowBackdropType = Wpf.Ui.Controls.WindowBackdropType;

namespace Renvedor.InterfazWpf;

internal sealed class VentanaRechazadosWpf : FluentWindow
{
    /// <summary>
    /// Kept so that a list position can be mapped back to its source row; items are added in the
    /// same order.
    /// </summary>
    private readonly IReadOnlyList<IReadOnlyDictionary<string, object?>> filas;

    internal ListBox Lista { get; } = new()
    {
        SelectionMode = SelectionMode.Extended,
        Name = "ListaRechazados"
    };

    /// <summary>
    /// Null until a confirmation with at least one selected row.
    /// </summary>
    internal string[]? Identificadores { get; private set; }

    internal VentanaRechazadosWpf(IReadOnlyList<IReadOnlyDictionary<string, object?>> filas, string total, string fecha)
    {
        // More than one hundred rows is refused before any of the window is built.
        if (filas.Count > 100) throw new ArgumentException("Como máximo cien rechazados.");
        this.filas = filas;
        Title = "Renvedor · Seleccionar rechazados";
        Width = 800; Height = 480; MinWidth = 580; MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var raiz = new DockPanel { Margin = new Thickness(20) };
        var cabecera = new TextBlock
        {
            Text = "Total comunicado: " + total + " · Fotografía: " + FechasWpf.Local(fecha) +
                "\nSe muestran los cien más antiguos como máximo. Seleccione solo los rechazados que desea descartar; los pendientes y lotes se conservan.",
            ToolTip = FechasWpf.Original(FechasWpf.Leer(fecha)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 0, 0, 12)
        };
        DockPanel.SetDock(cabecera, Dock.Top);
        raiz.Children.Add(cabecera);
        var pie = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new(0, 12, 0, 0)
        };
        var descartar = new Button { Content = "Preparar descarte", Name = "PrepararDescarte", MinWidth = 130 };
        descartar.Click += AlPreparar;
        pie.Children.Add(descartar);
        pie.Children.Add(new Button { Content = "Cancelar", IsCancel = true, MinWidth = 100, Margin = new(12, 0, 0, 0) });
        DockPanel.SetDock(pie, Dock.Bottom);
        raiz.Children.Add(pie);
        // One ListBoxItem per row, in the order of filas, which AlPreparar relies on when it uses
        // item indexes.
        foreach (var fila in filas)
            Lista.Items.Add(new ListBoxItem
            {
                Content = ConsultorWpf.Texto(fila, "id") + " · " + ConsultorWpf.Texto(fila, "clave") + " · " +
                    ConsultorWpf.Texto(fila, "tag") + " · " + ConsultorWpf.Texto(fila, "code") + " · " +
                    FechasWpf.Local(ConsultorWpf.Texto(fila, "observadoEnUtc")),
                ToolTip = FechasWpf.Original(FechasWpf.Leer(ConsultorWpf.Texto(fila, "observadoEnUtc")))
            });
        AutomationProperties.SetName(Lista, "Rechazados disponibles para selección explícita");
        raiz.Children.Add(Lista);
        Content = raiz;
        WindowBackdropType = WindowBackdropType.None;
        AjusteVentanasWpf.Configurar(this);
    }

    /// <summary>
    /// Maps each selected item to its position in Lista.Items and reads "id" from the row at that
    /// position, so the ids follow SelectedItems order. With nothing selected it returns and the
    /// dialog stays open; otherwise setting DialogResult closes it.
    /// </summary>
    private void AlPreparar(object remitente, RoutedEventArgs argumentos)
    {
        var indices = Lista.SelectedItems.Cast<object>().Select(i => Lista.Items.IndexOf(i))
            .ToArray();
        if (indices.Length == 0) return;
        Identificadores = indices.Select(i => ConsultorWpf.Texto(filas[i], "id")).ToArray();
        DialogResult = true;
    }
}

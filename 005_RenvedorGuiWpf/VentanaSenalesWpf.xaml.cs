/*
 * A dialog edits one to two hundred selected signal rows as a single batch. The constructor seeds
 * the form from the first row and lists each distinct key's minimum window. AlPreparar collects
 * only the fields whose "apply" box is checked and passes them with the rows to EdicionWpf.Senales
 * to build the request body. The dialog closes only if the optional GuardarSolicitado callback is
 * absent or returns true.
 */
namespace Renvedor.InterfazWpf;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui.Controls;

public partial class VentanaSenalesWpf : FluentWindow {
    /// <summary>
    /// The selected rows; the form is filled from the first one only.
    /// </summary>
    private readonly IReadOnlyList<IReadOnlyDictionary<string, object?>> filas;
    private readonly VistaWpf vista;
    /// <summary>
    /// When null, the dialog closes as soon as the body is built; when it returns false, the dialog
    /// stays open.
    /// </summary>
    internal Func<Dictionary<string, object?>, Task<bool>>? GuardarSolicitado;
    internal Dictionary<string, object?>? Cuerpo { get; private set; }
    /// <summary>
    /// Blocks a second save while the callback is still being awaited.
    /// </summary>
    private bool guardando;

    internal VentanaSenalesWpf(
        IReadOnlyList<IReadOnlyDictionary<string, object?>> filas,
        VistaWpf vista
    ) {
        // The whole selection goes out as one request, so anything outside 1–200 is rejected
        // rather than split.
        if (filas.Count is < 1 or > 200) {
            throw new ArgumentException("Seleccione entre 1 y 200 señales; el lote no se divide.");
        }

        this.filas = filas;
        this.vista = vista;
        this.InitializeComponent();
        AjusteVentanasWpf.Configurar(this);
        this.TituloSeleccion.Text = $"Editar {filas.Count} señal(es)";
        this.Habilitada.IsChecked = Equals(filas[0]["habilitada"], true);
        this.Ventana.Text = Convert.ToString(filas[0]["ventana_segundos"], CultureInfo.CurrentCulture);
        this.Histeresis.Text = Convert.ToString(filas[0]["histeresis_puntos"], CultureInfo.CurrentCulture);
        this.Trazabilidad.Text = Convert.ToString(filas[0]["trazabilidad_segundos"], CultureInfo.CurrentCulture);
        // For a single row every field is applied by default; for several rows nothing is applied
        // until the user opts in per field.
        this.AplicarHabilitacion.IsChecked = this.AplicarVentana.IsChecked = this.AplicarHisteresis.IsChecked =
            this.AplicarTrazabilidad.IsChecked = filas.Count == 1;
        IReadOnlyDictionary<string, object?> definiciones = DatosWpf.Objeto(vista.Configuracion, "valores_predeterminados");
        // One entry per distinct key, with "60" shown when its definition has no
        // ventana_minima_segundos; two rows with the same key give a single "key = 60 s" entry.
        this.Minimos.Text = "Mínimo de ventana por definición: " + string.Join("; ", filas
            .Select(f => ConsultorWpf.Texto(f, "clave")).Distinct()
            .Select(c => $"{c} = {(DatosWpf.Objeto(definiciones, c).ContainsKey("ventana_minima_segundos") ? ConsultorWpf.Texto(DatosWpf.Objeto(definiciones, c), "ventana_minima_segundos") : "60")} s"));
        // The advanced network option appears only if every row is a reception or transmission row
        // carrying the flag.
        if (filas.All(f => ConsultorWpf.Texto(f, "clave") is "red_recepcion" or "red_transmision" &&
            f.ContainsKey("emitir_sin_medicion_valida"))) {
            this.AvanzadoRed.Visibility = Visibility.Visible;
            this.EmitirSinValida.IsChecked = Equals(filas[0]["emitir_sin_medicion_valida"], true);
        }
    }

    private async void AlPreparar(object remitente, RoutedEventArgs argumentos) {
        if (this.guardando) {
            return;
        }
        this.guardando = true;
        try {
            Dictionary<string, object?> campos = new();
            if (this.AplicarHabilitacion.IsChecked == true) {
                campos.Add("habilitada", this.Habilitada.IsChecked == true);
            }
            if (this.AplicarVentana.IsChecked == true) {
                // Parse errors surface through the catch below as a message in ErrorEntrada.
                campos.Add("ventana_segundos", int.Parse(this.Ventana.Text, NumberStyles.Integer, CultureInfo.CurrentCulture));
            }
            if (this.AplicarHisteresis.IsChecked == true) {
                campos.Add("histeresis_puntos", decimal.Parse(this.Histeresis.Text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture));
            }
            if (this.AplicarTrazabilidad.IsChecked == true) {
                campos.Add("trazabilidad_segundos", int.Parse(this.Trazabilidad.Text, NumberStyles.Integer, CultureInfo.CurrentCulture));
            }
            if (this.AvanzadoRed.Visibility == Visibility.Visible && this.AplicarPublicacion.IsChecked == true) {
                campos.Add("emitir_sin_medicion_valida", this.EmitirSinValida.IsChecked == true);
            }
            // Cuerpo is kept even if the save is then rejected.
            this.Cuerpo = EdicionWpf.Senales(this.filas, campos, this.vista);
            if (this.GuardarSolicitado is null || await this.GuardarSolicitado(this.Cuerpo)) {
                // Setting DialogResult is skipped when the window is no longer shown, such as when
                // it was closed during the await.
                if (this.IsVisible) {
                    this.DialogResult = true;
                }
            }
        } catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException) {
            this.ErrorEntrada.Text = ex.Message;
        } finally {
            // Resetting the flag lets the user correct the input and try again.
            this.guardando = false;
        }
    }
}

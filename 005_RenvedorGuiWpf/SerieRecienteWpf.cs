/*
 * Keeps a rolling series of up to 120 percentage readings for one context and generation, and
 * draws it as a line chart with a shaded area. SerieRecienteWpf turns each polled response into at
 * most one new point. It rejects duplicates by reading id and rejects readings whose elapsed time
 * does not move forward, then raises a catch-all change notification. GraficaRecienteWpf takes the
 * series from its DataContext while loaded and redraws on every notification. It splits the line
 * wherever a point is marked as not continuing, has no value, or follows a gap longer than the
 * series allows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace Renvedor.InterfazWpf
{
    /// <summary>
    /// Chart data is read by GraficaRecienteWpf through Puntos and MaximoHuecoSegundos; the private
    /// state changes only in Preparar, Aplicar and Indicar.
    /// </summary>
    internal sealed class SerieRecienteWpf : ISerieGraficaWpf, INotifyPropertyChanged
    {
        private readonly List<PuntoRecienteWpf> puntos = new List<PuntoRecienteWpf>();
        private readonly HashSet<string> identificadores = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Ids in arrival order, parallel to puntos: every accepted point enqueues exactly one id,
        /// so the queue head is always the id of puntos[0] and both can be trimmed together.
        /// </summary>
        private readonly Queue<string> orden = new Queue<string>();
        private string ambito;
        /// <summary>
        /// Set by Indicar and consumed by the next accepted point, which is then stored with
        /// Continuar false so the chart starts a new segment after any rejected or missing reading.
        /// </summary>
        private bool interrumpida;

        public string Valor { get; private set; } = "Esperando lectura";
        public string Detalle { get; private set; } =
            "La curva se construye mientras Renvedor está ejecutándose.";
        /// <summary>
        /// Points recorded for failed readings carry no value, so this is false until at least one
        /// valid reading has been stored.
        /// </summary>
        public bool TieneValores => puntos.Exists(p => p.Valor.HasValue);
        public string FechaOriginal { get; private set; }
        /// <summary>
        /// Largest time step, in seconds, that the chart still joins with a line; Aplicar replaces
        /// it with three times the reported sampling cadence.
        /// </summary>
        public double MaximoHuecoSegundos { get; private set; } = 15;
        public IReadOnlyList<PuntoRecienteWpf> Puntos => puntos.AsReadOnly();
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Resets only when the key differs from the current one, so repeated calls with the same
        /// key keep the accumulated points; interrumpida and MaximoHuecoSegundos are not reset.
        /// </summary>
        internal void Preparar(string contexto)
        {
            if (ambito == contexto)
            {
                return;
            }
            ambito = contexto;
            puntos.Clear();
            identificadores.Clear();
            orden.Clear();
            Valor = "Esperando lectura";
            Detalle = "Esperando dos extremos de CPU o una fotografía de RAM.";
            Notificar();
        }

        /// <summary>
        /// Folds one polling response into the series. The key given to Preparar joins the caller's
        /// context with readingsGenerationId, so a new generation clears all earlier points before
        /// the reading is considered.
        /// </summary>
        internal void Aplicar(string contexto, IReadOnlyDictionary<string, object> respuesta)
        {
            string generacion = ConsultorWpf.Texto(respuesta, "readingsGenerationId");
            if (string.IsNullOrEmpty(generacion))
            {
                Indicar("Respuesta de lectura incompleta.");
                return;
            }
            Preparar(contexto + "/" + generacion);
            object cadencia;
            double segundos;
            // Only a numeric cadence from 1 to 300 s is used; 5 s gives a gap limit of 15 s, while
            // a missing or out-of-range cadence keeps the previous limit.
            if (respuesta.TryGetValue("samplingCadenceSeconds", out cadencia) &&
                Numero(cadencia, out segundos) && segundos >= 1 && segundos <= 300)
            {
                MaximoHuecoSegundos = segundos * 3;
            }
            IReadOnlyDictionary<string, object> lectura = DatosWpf.Objeto(respuesta, "latestReading");
            // An empty latestReading leaves nothing to plot; the humanized latestReadingCode is
            // shown and the next point will break the line.
            if (lectura.Count == 0)
            {
                Indicar(ModeloInicioWpf.Humanizar(ConsultorWpf.Texto(respuesta, "latestReadingCode")));
                return;
            }
            string identificador = ConsultorWpf.Texto(lectura, "readingId");
            object tiempoRaw;
            double tiempo;
            // A reading needs an id and a finite, non-negative elapsedSeconds to be placed on the
            // time axis.
            if (string.IsNullOrEmpty(identificador) || !lectura.TryGetValue("elapsedSeconds", out tiempoRaw) ||
                !Numero(tiempoRaw, out tiempo) || tiempo < 0)
            {
                Indicar("Lectura no representable.");
                return;
            }
            // A reading already stored, returned again by a later poll, is ignored without marking
            // an interruption.
            if (identificadores.Contains(identificador))
            {
                return;
            }
            // Elapsed times must strictly increase: with a last point at 40 s, a reading at 40 or
            // 38 s is rejected and flagged as an interruption.
            if (puntos.Count > 0 && tiempo <= puntos[puntos.Count - 1].Tiempo)
            {
                Indicar("Lectura fuera de orden; esperando una nueva captura.");
                return;
            }
            object porcentajeRaw;
            double porcentaje;
            // A value is plotted only when the reading is marked valid, is in percent and lies
            // within 0 to 100; otherwise the point is still stored with a null value, marking a
            // failed reading on the time axis.
            bool valida =
                ConsultorWpf.Texto(lectura, "calidad") == "valida" &&
                ConsultorWpf.Texto(lectura, "unidad") == "%" &&
                lectura.TryGetValue("valorNumero", out porcentajeRaw) &&
                Numero(porcentajeRaw, out porcentaje) && porcentaje >= 0 && porcentaje <= 100;
            double? valor = null;
            if (valida)
            {
                double leido;
                Numero(lectura["valorNumero"], out leido);
                valor = leido;
            }
            // The point continues the line unless an interruption was flagged since the previous
            // accepted point; the flag is then cleared.
            puntos.Add(new PuntoRecienteWpf(tiempo, valor, !interrumpida));
            interrumpida = false;
            orden.Enqueue(identificador);
            identificadores.Add(identificador);
            // Adding the 121st point removes the oldest point and, through the queue head, its id.
            if (puntos.Count > 120)
            {
                puntos.RemoveAt(0);
                identificadores.Remove(orden.Dequeue());
            }
            Valor = valor.HasValue ? valor.Value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " %" : "Error de lectura";
            IReadOnlyDictionary<string, object> periodo = DatosWpf.Objeto(lectura, "periodo");
            object duracion;
            // An interval with duracion_s of 30 reads "Intervalo reciente · 30 s", and any other
            // reading reads "Lectura puntual". For a failed reading the humanized causa replaces
            // this, and the local time of observadoEnUtc follows in both cases.
            string tipo = ConsultorWpf.Texto(periodo, "tipo") == "intervalo"
                ? "Intervalo reciente" + (periodo.TryGetValue("duracion_s", out duracion) && Numero(duracion, out double segundosPeriodo)
                    ? " · " + segundosPeriodo.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " s"
                    : "")
                : "Lectura puntual";
            Detalle = (valor.HasValue ? tipo : ModeloInicioWpf.Humanizar(ConsultorWpf.Texto(lectura, "causa"))) +
                " · " + FechasWpf.Local(ConsultorWpf.Texto(lectura, "observadoEnUtc"));
            // Keeps the raw UTC text next to the localized form shown in Detalle.
            FechaOriginal = ConsultorWpf.Texto(lectura, "observadoEnUtc");
            Notificar();
        }

        /// <summary>
        /// Reports a reason without adding a point, and flags the interruption so the next accepted
        /// point starts a new segment.
        /// </summary>
        internal void Indicar(string motivo)
        {
            interrumpida = true;
            Valor = "Sin lectura reciente";
            Detalle = motivo;
            Notificar();
        }

        /// <summary>
        /// Accepts only boxed double, decimal, long or int values, so numeric text is rejected; the
        /// result must also be finite, and numero is 0 whenever false is returned.
        /// </summary>
        private static bool Numero(object valor, out double numero)
        {
            numero = 0;
            if (!(valor is double || valor is decimal || valor is long || valor is int))
            {
                return false;
            }
            numero = Convert.ToDouble(valor, System.Globalization.CultureInfo.InvariantCulture);
            return !double.IsNaN(numero) && !double.IsInfinity(numero);
        }

        private void Notificar()
        {
            // An empty property name tells WPF bindings that every property may have changed, so
            // one call refreshes Valor, Detalle, TieneValores and Puntos.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }

    /// <summary>
    /// Draws the series found in its DataContext; both brushes are registered with AffectsRender,
    /// so changing either one repaints the chart.
    /// </summary>
    public sealed class GraficaRecienteWpf : FrameworkElement
    {
        public static readonly DependencyProperty TrazoProperty = DependencyProperty.Register(
            "Trazo", typeof(Brush), typeof(GraficaRecienteWpf),
            new FrameworkPropertyMetadata(SystemColors.HighlightBrush,
                FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty RejillaProperty = DependencyProperty.Register(
            "Rejilla", typeof(Brush), typeof(GraficaRecienteWpf),
            new FrameworkPropertyMetadata(SystemColors.GrayTextBrush,
                FrameworkPropertyMetadataOptions.AffectsRender));

        public Brush Trazo
        {
            get { return (Brush)GetValue(TrazoProperty); }
            set { SetValue(TrazoProperty, value); }
        }
        public Brush Rejilla
        {
            get { return (Brush)GetValue(RejillaProperty); }
            set { SetValue(RejillaProperty, value); }
        }

        /// <summary>
        /// Series currently subscribed to; it is held only while the element is loaded.
        /// </summary>
        private ISerieGraficaWpf serie;

        public GraficaRecienteWpf()
        {
            DataContextChanged += AlCambiarSerie;
            Loaded += AlCargar;
            Unloaded += AlDescargar;
        }

        private void AlCargar(object remitente, RoutedEventArgs argumentos)
        {
            ConectarSerie();
        }

        /// <summary>
        /// Dropping the handler here stops a long-lived series from keeping an unloaded chart
        /// reachable through its event.
        /// </summary>
        private void AlDescargar(object remitente, RoutedEventArgs argumentos)
        {
            if (serie != null)
            {
                serie.PropertyChanged -= AlActualizar;
            }
            serie = null;
        }

        /// <summary>
        /// Before load the series stays null, so a DataContext set early is only picked up by the
        /// later Loaded call; the old subscription is always removed before a new one is added.
        /// </summary>
        private void ConectarSerie()
        {
            if (serie != null)
            {
                serie.PropertyChanged -= AlActualizar;
            }
            serie = IsLoaded ? DataContext as ISerieGraficaWpf : null;
            if (serie != null)
            {
                serie.PropertyChanged += AlActualizar;
            }
            InvalidateVisual();
        }

        private void AlCambiarSerie(object remitente, DependencyPropertyChangedEventArgs argumentos)
        {
            ConectarSerie();
        }

        /// <summary>
        /// Every notification causes a full redraw, since the series does not name individual
        /// properties.
        /// </summary>
        private void AlActualizar(object remitente, PropertyChangedEventArgs argumentos)
        {
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dibujo)
        {
            base.OnRender(dibujo);
            // The plot area is inset 4 px left and right and 6 px top and bottom, and never
            // shrinks below 1 px.
            double ancho = Math.Max(1, ActualWidth - 8), alto = Math.Max(1, ActualHeight - 12);
            Brush trazo = Trazo, rejilla = Rejilla;
            // Grid lines at the top, middle and bottom of the plot area stand for 100, 50 and 0
            // percent.
            foreach (double porcentaje in new double[] { 0, .5, 1 })
            {
                dibujo.DrawLine(new Pen(rejilla, 1), new Point(4, 6 + alto * porcentaje), new Point(4 + ancho, 6 + alto * porcentaje));
            }
            IReadOnlyList<PuntoRecienteWpf> puntos = serie?.Puntos;
            if (puntos == null || puntos.Count == 0) return;
            double inicio = double.PositiveInfinity, final = double.NegativeInfinity;
            foreach (PuntoRecienteWpf punto in puntos)
            {
                inicio = Math.Min(inicio, punto.Tiempo);
                final = Math.Max(final, punto.Tiempo);
            }
            // At least 5 s wide, so one point or a short burst does not stretch across the whole
            // width; with points at 10 and 12 s, the second sits at 2/5 of the width.
            double duracion = Math.Max(5, final - inicio);
            // Starts at negative infinity so the first point fails the gap test; the segment
            // flushed at that moment is empty and draws nothing.
            double anterior = double.NegativeInfinity;
            List<Point> tramo = new List<Point>();
            Brush relleno = CrearRelleno(trazo);
            foreach (PuntoRecienteWpf punto in puntos)
            {
                // Closes the current segment before a point that was flagged as interrupted, has
                // no value, or comes more than MaximoHuecoSegundos after the previous point; a
                // null-value point still advances anterior.
                if (!punto.Continuar || !punto.Valor.HasValue || punto.Tiempo - anterior > serie.MaximoHuecoSegundos)
                {
                    DibujarTramo(dibujo, tramo, 6 + alto, trazo, relleno);
                    tramo.Clear();
                }
                if (punto.Valor.HasValue)
                {
                    // A value of 75 % maps to 6 + alto × 0.25, a quarter of the way down the plot
                    // area.
                    tramo.Add(new Point(4 + ancho * (punto.Tiempo - inicio) / duracion,
                        6 + alto * (1 - punto.Valor.Value / 100)));
                }
                anterior = punto.Tiempo;
            }
            // Flushes the last open segment.
            DibujarTramo(dibujo, tramo, 6 + alto, trazo, relleno);
        }

        /// <summary>
        /// Returns null in system or application high-contrast mode and for non-solid brushes, so
        /// only the stroke is drawn there. Otherwise the brush is a vertical gradient of the stroke
        /// colour, fading from alpha 90 at the top to 14 at the bottom, and it is frozen so WPF
        /// treats it as read-only.
        /// </summary>
        private static Brush CrearRelleno(Brush trazo)
        {
            if (SystemParameters.HighContrast || Wpf.Ui.Appearance.ApplicationThemeManager.GetAppTheme() == Wpf.Ui.Appearance.ApplicationTheme.HighContrast ||
                !(trazo is SolidColorBrush color))
            {
                return null;
            }
            LinearGradientBrush relleno = new LinearGradientBrush(
                new GradientStopCollection(new[]
                {
                    new GradientStop(Color.FromArgb(90, color.Color.R, color.Color.G, color.Color.B), 0),
                    new GradientStop(Color.FromArgb(14, color.Color.R, color.Color.G, color.Color.B), 1),
                }), new Point(0, 0), new Point(0, 1));
            relleno.Freeze();
            return relleno;
        }

        /// <summary>
        /// Draws nothing for no points and a 2.5 px dot for a lone point, so an isolated reading
        /// stays visible. For two or more points it draws the optional filled area first and then a
        /// 2 px stroke on top.
        /// </summary>
        private static void DibujarTramo(DrawingContext dibujo, IReadOnlyList<Point> puntos,
            double cero, Brush trazo, Brush relleno)
        {
            if (puntos.Count == 0) return;
            if (puntos.Count == 1)
            {
                dibujo.DrawEllipse(trazo, null, puntos[0], 2.5, 2.5);
                return;
            }
            if (relleno != null)
            {
                StreamGeometry area = new StreamGeometry();
                using (StreamGeometryContext contexto = area.Open())
                {
                    // The area is a closed polygon from the baseline under the first point,
                    // through every point, down to the baseline under the last point.
                    contexto.BeginFigure(new Point(puntos[0].X, cero), true, true);
                    foreach (Point punto in puntos) contexto.LineTo(punto, true, false);
                    contexto.LineTo(new Point(puntos[puntos.Count - 1].X, cero), true, false);
                }
                area.Freeze();
                dibujo.DrawGeometry(relleno, null, area);
            }
            StreamGeometry geometria = new StreamGeometry();
            using (StreamGeometryContext contexto = geometria.Open())
            {
                contexto.BeginFigure(puntos[0], false, false);
                for (int i = 1; i < puntos.Count; i++) contexto.LineTo(puntos[i], true, false);
            }
            geometria.Freeze();
            dibujo.DrawGeometry(null, new Pen(trazo, 2), geometria);
        }
    }
}

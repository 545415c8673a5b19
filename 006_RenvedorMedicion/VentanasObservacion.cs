/*
 * A time window that turns successive samples of one resource into interval results. Evaluar reads
 * the source once and passes the sample to Observar. Observar validates it, opens a window on the
 * first sample, feeds each step to the subclass accumulator and asks the subclass for a result
 * once the window is full, or earlier when the caller asks by context or the reference changed.
 * Failures discard the window, and a closing or failing sample becomes the start of the next one,
 * so consecutive windows share their boundary sample.
 */
using System;
using Renvedor.Contratos;

namespace Renvedor.Medicion
{
    /// <summary>
    /// Ninguna means there is nothing to report yet; SinIntervalo means a result was asked for but
    /// no usable interval exists.
    /// </summary>
    public enum TipoEvaluacionVentana { Ninguna, Completa, Parcial, SinIntervalo, Fallo }

    public enum TipoAdmision { Admitida, FalloSenal, FalloGlobal, ConflictoDefinicion }

    public abstract class VentanaTemporal<T> where T : struct
    {
        private readonly IReloj reloj;
        private readonly Func<MuestraVentana<T>> fuente;
        private ConfiguracionSenal configuracion;
        private MuestraVentana<T> inicial;
        private MuestraVentana<T> ultima;
        /// <summary>
        /// Latest sample time seen; Reiniciar leaves it in place, so a sample older than one
        /// already observed is rejected even after a reset, suspension or reconfiguration.
        /// </summary>
        private TimeSpan? observadoHasta;
        private bool suspendida;

        protected abstract string Validar(T lectura);
        protected abstract bool MismaReferencia(T anterior, T actual);
        protected abstract string Acumular(T anterior, T actual, decimal segundos);
        protected abstract CalculoIntervalo Calcular(T inicio, T fin, decimal segundos);
        protected abstract void LimpiarAcumulador();

        /// <summary>Clase base de acumulación temporal entre lecturas del mismo recurso.</summary>
        protected VentanaTemporal(ConfiguracionSenal configuracion, IReloj reloj,
            Func<MuestraVentana<T>> fuente)
        {
            this.configuracion = configuracion
                                 ?? throw new ArgumentNullException(nameof(configuracion));
            this.reloj = reloj ?? throw new ArgumentNullException(nameof(reloj));
            this.fuente = fuente ?? throw new ArgumentNullException(nameof(fuente));
        }

        /// <summary>Próximo cierre natural para programar una evaluación sin polling por señal.</summary>
        public TimeSpan? ProximoCierre => inicial == null
            ? (TimeSpan?)null : inicial.Instante.Monotonico + TimeSpan.FromSeconds(configuracion.VentanaSegundos);

        /// <summary>
        /// Null until a window has a start sample; with a start at 100 s and a 60 s window, the
        /// close is due at 160 s.
        /// </summary>
        public bool NecesitaCierre => ProximoCierre.HasValue && reloj.TiempoMonotonico >= ProximoCierre.Value;

        /// <summary>Lee nativamente una vez y evalúa sin reconsultar el recurso.</summary>
        public EvaluacionVentana Evaluar(bool porContexto = false)
        {
            if (suspendida || !configuracion.Habilitada)
                return new EvaluacionVentana(TipoEvaluacionVentana.Ninguna, null, null,
                    null, null, null, false);
            MuestraVentana<T> muestra;
            // A source exception discards the window and becomes a Fallo with lectura_fallida.
            try { muestra = fuente(); }
            catch (Exception)
            {
                Reiniciar();
                return new EvaluacionVentana(TipoEvaluacionVentana.Fallo, null, null,
                    "lectura_fallida", null, null, false);
            }
            return Observar(muestra, porContexto);
        }

        /// <summary>Evalúa una muestra ya leída y validada como nativa por su propietario.</summary>
        public EvaluacionVentana Observar(MuestraVentana<T> muestra, bool porContexto = false)
        {
            if (muestra == null) throw new ArgumentNullException(nameof(muestra));
            if (suspendida || !configuracion.Habilitada)
                return new EvaluacionVentana(TipoEvaluacionVentana.Ninguna, null, null,
                    null, null, null, false);
            // A sample earlier than one already seen breaks the timeline, so the window is
            // dropped.
            if (observadoHasta.HasValue && muestra.Instante.Monotonico < observadoHasta.Value)
            {
                Reiniciar();
                return new EvaluacionVentana(TipoEvaluacionVentana.Fallo, null, null,
                    "ventana_interrumpida", null, null, false);
            }
            // The time is recorded even when the sample then fails validation.
            observadoHasta = muestra.Instante.Monotonico;
            string error = muestra.Error ?? Validar(muestra.Datos);
            if (error != null)
            {
                Reiniciar();
                return new EvaluacionVentana(TipoEvaluacionVentana.Fallo, null, null,
                    error, null, null, false);
            }
            // The first sample only opens the window; a caller asking by context gets SinIntervalo
            // instead of Ninguna.
            if (inicial == null)
            {
                Comenzar(muestra);
                return new EvaluacionVentana(porContexto ? TipoEvaluacionVentana.SinIntervalo : TipoEvaluacionVentana.Ninguna,
                    null, null, porContexto ? "sin_intervalo" : null, null, null, false);
            }
            // A different resource restarts the window with no result, while a different reference
            // still lets this sample close and report the current window, flagged as a restart.
            bool recurso = inicial.Recurso != muestra.Recurso;
            bool reinicio = inicial.Referencia != muestra.Referencia ||
                !MismaReferencia(inicial.Datos, muestra.Datos);
            if (recurso)
            {
                Comenzar(muestra);
                return new EvaluacionVentana(TipoEvaluacionVentana.SinIntervalo, null, null,
                    "sin_intervalo", null, null, true);
            }

            PeriodoVentana periodo = new PeriodoVentana(inicial.Instante, muestra.Instante);
            // Example: with a 60 s window, a sample 95 s after the start exceeds the 90 s limit,
            // fails with ventana_interrumpida and opens a new window.
            if (periodo.DuracionSegundos > configuracion.VentanaSegundos + 30m)
                return FallarYComenzar(muestra, "ventana_interrumpida");
            // Step length in decimal seconds since the previous accepted sample, computed from
            // ticks to keep sub-second precision.
            decimal paso = (decimal)(muestra.Instante.Monotonico - ultima.Instante.Monotonico).Ticks
                           / TimeSpan.TicksPerSecond;
            error = Acumular(ultima.Datos, muestra.Datos, paso);
            if (error != null) return FallarYComenzar(muestra, error);
            ultima = muestra;

            bool completa = periodo.DuracionSegundos >= configuracion.VentanaSegundos;
            // An incomplete window stays silent unless the caller asks by context or the reference
            // changed.
            if (!completa && !porContexto && !reinicio)
                return new EvaluacionVentana(TipoEvaluacionVentana.Ninguna, null, null, null, null,
                    null, false);
            EvaluacionVentana evaluacion;
            // Under one second there is no interval worth calculating.
            if (periodo.DuracionSegundos < 1m)
                evaluacion = new EvaluacionVentana(TipoEvaluacionVentana.SinIntervalo, null, null,
                    "sin_intervalo", null, null, reinicio);
            else
            {
                CalculoIntervalo calculo;
                try { calculo = Calcular(inicial.Datos, muestra.Datos, periodo.DuracionSegundos); }
                catch (OverflowException)
                {
                    return FallarYComenzar(muestra, "lectura_inconsistente");
                }
                // A null result, or a percentage more than 0.01 outside 0..100, fails; values
                // within that margin are clamped.
                if (calculo == null || calculo.Porcentaje < -0.01m || calculo.Porcentaje > 100.01m)
                    return FallarYComenzar(muestra, "lectura_inconsistente");
                calculo = calculo.ConPorcentaje(Math.Max(0m, Math.Min(100m, calculo.Porcentaje)));
                evaluacion = new EvaluacionVentana(completa ? TipoEvaluacionVentana.Completa
                        : TipoEvaluacionVentana.Parcial, calculo, periodo, null, inicial.Recurso,
                    inicial.Referencia, reinicio);
            }
            // A full or restarted window starts again at this sample, while a partial result asked
            // for by context keeps accumulating in the same window.
            if (completa || reinicio) Comenzar(muestra);
            return evaluacion;
        }

        /// <summary>Aplica un cambio observable; umbral y coalescencia no alargan esta ventana.</summary>
        public void Configurar(ConfiguracionSenal nueva)
        {
            if (nueva == null) throw new ArgumentNullException(nameof(nueva));
            // Only a new window length or an enable toggle discards the current window; other
            // settings keep it.
            if (nueva.VentanaSegundos != configuracion.VentanaSegundos ||
                nueva.Habilitada != configuracion.Habilitada) Reiniciar();
            configuracion = nueva;
        }
        /// <summary>
        /// A suspended window returns Ninguna without reading, and both suspending and resuming
        /// discard the window.
        /// </summary>
        public void Suspender() { suspendida = true; Reiniciar(); }
        public void Reanudar() { suspendida = false; Reiniciar(); }
        public void Reiniciar()
        {
            inicial = null; ultima = null; LimpiarAcumulador();
        }
        private void Comenzar(MuestraVentana<T> muestra)
        { inicial = muestra; ultima = muestra; LimpiarAcumulador(); }
        /// <summary>
        /// The failing sample itself opens the next window, so later samples can still complete it.
        /// </summary>
        private EvaluacionVentana FallarYComenzar(MuestraVentana<T> muestra, string causa)
        { Comenzar(muestra); return new EvaluacionVentana(TipoEvaluacionVentana.Fallo,
            null, null, causa, null, null, false); }
    }

}

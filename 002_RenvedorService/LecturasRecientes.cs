/*
 * Keeps the latest CPU and RAM usage readings as serialized JSON buffers and answers per-signal
 * snapshot queries built from them. Configurar turns each signal on or off, and every change
 * resets that signal and gives it a new generation id. ProcesarCpu is polled and samples the CPU
 * at most every 5 seconds, pairing each capture with the previous one to get an interval
 * percentage, while RAM values are pushed in through ObservarRam or FallarRam. Where both locks
 * are taken, puertaFuente is always the outer one and puerta the inner one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Renvedor.Comunicacion;
using Renvedor.Contratos;
using Renvedor.Medicion;

namespace Renvedor.Servicio
{
    internal sealed class LecturasRecientesInicio : IDisposable
    {
        /// <summary>
        /// puerta guards the published state read by Consultar and the RAM path; puertaFuente
        /// serializes configuration and calls into the CPU source.
        /// </summary>
        private readonly object puerta = new();
        private readonly object puertaFuente = new();
        private readonly IFuenteCpu cpu;
        private readonly IReloj reloj;
        /// <summary>
        /// A new generation id marks a break in a signal's reading stream, so readings from before
        /// and after a reset can be told apart.
        /// </summary>
        private Guid generacionCpu = Guid.NewGuid();
        private Guid generacionRam = Guid.NewGuid();
        /// <summary>
        /// Previous CPU capture; when null, the next capture only starts a new window and produces
        /// no reading.
        /// </summary>
        private MuestraCpu? anterior;
        /// <summary>
        /// Monotonic deadline before which ProcesarCpu does nothing; zero makes the next call
        /// sample at once.
        /// </summary>
        private TimeSpan siguiente;
        /// <summary>
        /// revision stays -1 until the first Configurar; Consultar compares callers' expected
        /// revision against it.
        /// </summary>
        private long revision = -1, secuenciaCpu, secuenciaRam;
        private bool habilitadaCpu, habilitadaRam;
        private byte[] ultimaCpu, ultimaRam;
        internal LecturasRecientesInicio(IReloj reloj, IFuenteCpu cpu) { this.reloj = reloj; this.cpu = cpu; }
        internal void Configurar(Renvedor.Persistencia.ConfiguracionPersistida configuracion)
        {
            lock (puertaFuente)
            {
                var nuevaCpu = false;
                var nuevaRam = false;
                // A signal whose key is absent from the settings ends up disabled; if a key
                // appears twice, the last entry wins.
                foreach (var ajuste in configuracion.Ajustes)
                {
                    if (ajuste.Identidad.Clave == "cpu_uso") nuevaCpu = ajuste.Configuracion.Habilitada;
                    if (ajuste.Identidad.Clave == "ram_uso") nuevaRam = ajuste.Configuracion.Habilitada;
                }
                // The CPU source is disposed on any CPU toggle, before puerta is taken, so
                // Consultar is not held up while it is released.
                if (habilitadaCpu != nuevaCpu) cpu?.Dispose();
                lock (puerta)
                {
                    if (habilitadaCpu != nuevaCpu)
                    {
                        anterior = null;
                        ultimaCpu = null;
                        generacionCpu = Guid.NewGuid();
                        siguiente = TimeSpan.Zero;
                    }
                    if (habilitadaRam != nuevaRam)
                    {
                        ultimaRam = null;
                        generacionRam = Guid.NewGuid();
                    }
                    habilitadaCpu = nuevaCpu;
                    habilitadaRam = nuevaRam;
                    revision = configuracion.Revision;
                }
            }
        }
        internal void ProcesarCpu()
        {
            lock (puertaFuente)
            {
                // Rate limit: returns early when CPU is off, there is no source, or the 5-second
                // deadline has not passed.
                if (!habilitadaCpu || cpu == null || reloj.TiempoMonotonico < siguiente) return;
                // The deadline is set before capturing, so a failed capture also waits 5 seconds
                // before the next try.
                siguiente = reloj.TiempoMonotonico + TimeSpan.FromSeconds(5);
                try
                {
                    var actual = cpu.Capturar();
                    if (actual.Datos.Estado > 1 || actual.Datos.Primero < 0 || actual.Datos.Segundo < 0)
                        throw new ErrorFuenteCpu("contador_no_disponible", "El contador reciente no contiene datos válidos.");
                    // A reading needs two captures: for example, captures at 10 s and 15 s give an
                    // interval reading with duracion_s 5.
                    if (anterior != null)
                    {
                        var valor = cpu.Calcular(anterior.Value, actual).Porcentaje;
                        if (valor < 0 || valor > 100) throw new ErrorFuenteCpu("lectura_inconsistente", "Porcentaje reciente fuera de rango.");
                        var buffer = Crear(++secuenciaCpu, actual.Instante, anterior.Value.Instante, valor, null);
                        lock (puerta) ultimaCpu = buffer;
                    }
                    anterior = actual;
                }
                catch (ErrorFuenteCpu error)
                {
                    // A failure drops the window and starts a new generation; the failure reading
                    // carries valor -1 and the error code.
                    anterior = null;
                    var fallo = Crear(++secuenciaCpu, InstanteMedicion.Tomar(reloj), null, -1, error.Codigo);
                    lock (puerta) { generacionCpu = Guid.NewGuid(); ultimaCpu = fallo; }
                }
            }
        }
        internal void ObservarRam(MuestraVentana<LecturaRam> muestra)
        {
            lock (puerta)
            {
                if (!habilitadaRam) return;
                // Rejects a zero total, which would divide by zero, and used memory above the
                // total.
                if (muestra.Datos.TotalBytes == 0 || muestra.Datos.UsadaBytes > muestra.Datos.TotalBytes) { FallarRam("lectura_inconsistente"); return; }
                // Example: 4 GiB used of 16 GiB gives 25.
                var valor = 100m * muestra.Datos.UsadaBytes / muestra.Datos.TotalBytes;
                ultimaRam = Crear(++secuenciaRam, muestra.Instante, null, valor, null);
            }
        }
        internal void FallarRam(string causa)
        {
            lock (puerta)
                if (habilitadaRam) ultimaRam = Crear(++secuenciaRam, InstanteMedicion.Tomar(reloj), null, -1, causa);
        }
        /// <summary>
        /// Disposes the source and clears both readings and the CPU window under new generation
        /// ids; enabled flags and revision are kept.
        /// </summary>
        internal void Interrumpir()
        {
            lock (puertaFuente)
            {
                cpu?.Dispose();
                lock (puerta)
                {
                    anterior = null;
                    ultimaCpu = null;
                    ultimaRam = null;
                    generacionCpu = Guid.NewGuid();
                    generacionRam = Guid.NewGuid();
                    siguiente = TimeSpan.Zero;
                }
            }
        }
        internal IDictionary<string, object> Consultar(string clave, long? revisionEsperada = null)
        {
            lock (puerta)
            {
                // A null expected revision skips the staleness check.
                if (revisionEsperada != null && revisionEsperada.Value != revision)
                    throw new ErrorProtocolo("snapshot_caducado", "La referencia reciente pertenece a otra revisión.");
                // Any key other than "cpu_uso" is answered from the RAM state.
                var cpu = clave == "cpu_uso";
                var habilitada = cpu ? habilitadaCpu : habilitadaRam;
                var lectura = cpu ? ultimaCpu : ultimaRam;
                // latestReadingCode is null when a reading exists, otherwise
                // "sin_lectura_reciente" if enabled and "senal_desactivada" if disabled.
                return new Dictionary<string, object>
                {
                    ["readingsGenerationId"] = (cpu ? generacionCpu : generacionRam).ToString("D"),
                    ["identity"] = new Dictionary<string, object> { ["categoria"] = "sistema", ["clave"] = clave, ["tag"] = null },
                    ["enabled"] = habilitada,
                    ["samplingCadenceSeconds"] = 5,
                    ["latestReading"] = lectura == null ? null : JsonEstricto.Leer(lectura),
                    ["latestReadingCode"] = lectura == null ? habilitada ? "sin_lectura_reciente" : "senal_desactivada" : null
                };
            }
        }
        /// <summary>
        /// Serializes one reading; valor is rounded to 2 places half-to-even (12.345 becomes
        /// 12.34), and a null inicio gives a "puntual" period of 0 seconds.
        /// </summary>
        internal static byte[] Crear(long secuencia, InstanteMedicion actual, InstanteMedicion inicio, decimal valor, string causa)
            => JsonEstricto.Escribir(new Dictionary<string, object>
            {
                ["readingId"] = secuencia.ToString(CultureInfo.InvariantCulture),
                ["observadoEnUtc"] = actual.Utc.ToString("O", CultureInfo.InvariantCulture),
                ["elapsedSeconds"] = actual.Monotonico.TotalSeconds,
                ["valorNumero"] = Math.Round(valor, 2, MidpointRounding.ToEven),
                ["unidad"] = "%",
                ["calidad"] = causa == null ? "valida" : "error_lectura",
                ["causa"] = causa,
                ["periodo"] = new Dictionary<string, object>
                {
                    ["tipo"] = inicio == null ? "puntual" : "intervalo",
                    ["inicio_utc"] = inicio?.Utc.ToString("O", CultureInfo.InvariantCulture),
                    ["duracion_s"] = inicio == null ? 0 : (actual.Monotonico - inicio.Monotonico).TotalSeconds
                }
            });
        /// <summary>
        /// Releases the source and drops readings without changing generation ids or enabled flags.
        /// </summary>
        public void Dispose() { lock (puertaFuente) { cpu?.Dispose(); lock (puerta) { anterior = null; ultimaCpu = null; ultimaRam = null; } } }
    }
}

/*
 * Keeps recent readings for tagged, per-resource signals (disk activity, disk space, network
 * traffic and others) and publishes each one as a serialized JSON view. Configurar creates and
 * removes one ReferenciaRecienteRecurso per tagged identity, ProcesarActividad polls disk activity
 * every 5 seconds against an inventory, and ObservarEspacio, ObservarRed and Fallar take values
 * pushed from elsewhere. Every change to a state goes through Registrar, Fallar or Reiniciar and
 * ends in Publicar, which replaces that identity's view under puerta. Consultar reads only those
 * views, after checking the configuration revision, and the reading format comes from
 * LecturasRecientesInicio.Crear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvedor.Comunicacion;
using Renvedor.Contratos;
using Renvedor.Medicion;

namespace Renvedor.Servicio
{
    /// <summary>
    /// Mutable state for one signal: Actividad and Red hold the previous sample for interval
    /// calculations, and Recurso is a composite key of the underlying resource whose change
    /// restarts the stream.
    /// </summary>
    internal sealed class ReferenciaRecienteRecurso
    {
        internal readonly IdentidadSenal Identidad;
        internal bool Habilitada;
        internal Guid Generacion = Guid.NewGuid();
        internal long Secuencia;
        internal byte[] Lectura;
        /// <summary>
        /// Causa is the cause of the last failure reading and is null after a valid one; it
        /// suppresses repeated identical failures.
        /// </summary>
        internal string Causa, Recurso;
        internal MuestraActividad? Actividad;
        internal MuestraNic? Red;
        internal ReferenciaRecienteRecurso(IdentidadSenal identidad) => Identidad = identidad;
    }

    internal sealed class LecturasRecientesRecursos : IDisposable
    {
        private readonly object puerta = new(), puertaFuente = new();
        /// <summary>
        /// estados is the source-side state; vistas holds the serialized views that Consultar
        /// returns.
        /// </summary>
        private readonly Dictionary<IdentidadSenal, ReferenciaRecienteRecurso> estados = new();
        private readonly Dictionary<IdentidadSenal, byte[]> vistas = new();
        private readonly IReloj reloj;
        private readonly IFuenteActividad actividad;
        private TimeSpan siguiente;
        private long revision = -1;
        /// <summary>
        /// Inventory version passed on the previous cycle, used to tell the activity source whether
        /// the inventory changed.
        /// </summary>
        private string inventarioAnterior;
        internal LecturasRecientesRecursos(IReloj reloj, IFuenteActividad actividad) { this.reloj = reloj; this.actividad = actividad; }
        internal void Configurar(Renvedor.Persistencia.ConfiguracionPersistida configuracion)
        {
            lock (puertaFuente)
            {
                // Setting the revision to -1 during the rebuild makes queries that expect the old
                // revision fail with snapshot_caducado.
                lock (puerta) revision = -1;
                var conocidas = new HashSet<IdentidadSenal>();
                // Entries without a tag are ignored here.
                foreach (var ajuste in configuracion.Ajustes.Where(a => a.Identidad.Tag != null))
                {
                    var identidad = ajuste.Identidad;
                    conocidas.Add(identidad);
                    // A new state starts disabled, so an enabled setting counts as a toggle and
                    // resets it.
                    if (!estados.TryGetValue(identidad, out var estado)) { estado = new(identidad); estados.Add(identidad, estado); }
                    if (estado.Habilitada != ajuste.Configuracion.Habilitada)
                    {
                        Reiniciar(estado);
                        estado.Habilitada = ajuste.Configuracion.Habilitada;
                        // A toggle clears the polling deadline so the next ProcesarActividad runs
                        // at once.
                        siguiente = TimeSpan.Zero;
                    }
                    // Every configured state is republished, even if unchanged, so the views track
                    // the current configuration.
                    Publicar(estado);
                }
                // ToArray copies the stale keys first so estados is not modified while it is being
                // enumerated.
                foreach (var identidad in estados.Keys.Where(i => !conocidas.Contains(i)).ToArray())
                {
                    estados.Remove(identidad);
                    lock (puerta) vistas.Remove(identidad);
                }
                lock (puerta) revision = configuracion.Revision;
            }
        }
        internal void ProcesarActividad(Renvedor.Persistencia.ConfiguracionPersistida configuracion, VistaInventario inventario)
        {
            lock (puertaFuente)
            {
                if (actividad == null || reloj.TiempoMonotonico < siguiente) return;
                siguiente = reloj.TiempoMonotonico + TimeSpan.FromSeconds(5);
                // Only enabled disco_actividad entries are polled; disabled ones get no failure
                // readings.
                var discos = configuracion.Ajustes.Where(a => a.Identidad.Clave == "disco_actividad" && a.Configuracion.Habilitada).ToArray();
                var recursos = new Dictionary<IdentidadSenal, RecursoInventariado>();
                foreach (var ajuste in discos)
                {
                    RecursoInventariado recurso = null;
                    // With no inventory or no matching entry, recurso stays null and the disk
                    // later fails with lectura_fallida.
                    inventario?.Recursos.TryGetValue(VistaInventario.Clave(TipoRecursoSenal.Unidad, ajuste.NombreOriginal), out recurso);
                    recursos[ajuste.Identidad] = recurso;
                }
                var version = inventario?.Version;
                // Only disks with a usable inventory state are handed to the source; the flag is
                // true when the version differs from the last cycle, e.g. null before and "v1"
                // now.
                actividad.IniciarCiclo(discos.Where(a => recursos[a.Identidad] != null &&
                    recursos[a.Identidad].Estado != "ausente" && recursos[a.Identidad].Estado != "desconocido" &&
                    recursos[a.Identidad].Estado != "identidad_conflictiva").Select(a => a.NombreOriginal), inventarioAnterior != version);
                inventarioAnterior = version;
                foreach (var ajuste in discos)
                {
                    var estado = estados[ajuste.Identidad];
                    var recurso = recursos[ajuste.Identidad];
                    if (recurso == null || recurso.Estado == "desconocido") { Fallar(estado, "lectura_fallida"); continue; }
                    if (recurso.Estado == "ausente" || recurso.Estado == "identidad_conflictiva")
                    {
                        Fallar(estado, recurso.Estado == "ausente" ? "recurso_ausente" : "identidad_conflictiva"); continue;
                    }
                    try
                    {
                        var asociacion = actividad.Resolver(ajuste.NombreOriginal);
                        var actual = actividad.Capturar(asociacion.Disco);
                        // Native identity, associated resource and query name together identify
                        // the counter; any change resets the generation.
                        var id = recurso.Recurso.IdentidadNativa + "|" + asociacion.Recurso + "|" + actual.Consulta;
                        if (estado.Recurso != id) { Reiniciar(estado); estado.Recurso = id; }
                        if (estado.Actividad != null)
                        {
                            var previa = estado.Actividad.Value;
                            var delta = (actual.Instante.Monotonico - previa.Instante.Monotonico).TotalSeconds;
                            var calculo = actividad.Calcular(previa, actual);
                            // A gap over 15 s, e.g. samples at 100 s and 118 s, fails the window;
                            // Fallar clears Actividad but the assignment below stores the current
                            // sample again.
                            if (delta <= 0 || delta > 15 || calculo == null) Fallar(estado, "ventana_interrumpida");
                            else Registrar(estado, actual.Instante, previa.Instante, calculo.Porcentaje);
                        }
                        else Publicar(estado);
                        estado.Actividad = actual;
                    }
                    catch (ErrorFuenteActividad error) { Fallar(estado, error.Codigo); }
                }
            }
        }
        /// <summary>
        /// Disk space is a point reading with no interval; unknown or disabled identities are
        /// ignored.
        /// </summary>
        internal void ObservarEspacio(IdentidadSenal identidad, decimal valor, InstanteMedicion instante)
        {
            if (estados.TryGetValue(identidad, out var estado) && estado.Habilitada) Registrar(estado, instante, null, valor);
        }
        internal void ObservarRed(IdentidadSenal identidad, MuestraNic actual)
        {
            if (!estados.TryGetValue(identidad, out var estado) || !estado.Habilitada) return;
            // Receive signals use inbound octets and speed; any other key uses outbound ones.
            var recepcion = identidad.Clave == "red_recepcion";
            var recurso = actual.Datos.Identificador + "|" + actual.Datos.IdentificadorLocal;
            if (estado.Recurso != recurso) { Reiniciar(estado); estado.Recurso = recurso; }
            if (estado.Red != null)
            {
                var previa = estado.Red.Value;
                var inicial = recepcion ? previa.Datos.OctetosEntrada : previa.Datos.OctetosSalida;
                var siguienteBytes = recepcion ? actual.Datos.OctetosEntrada : actual.Datos.OctetosSalida;
                var velocidadInicial = recepcion ? previa.Datos.VelocidadRecepcion : previa.Datos.VelocidadTransmision;
                var velocidadActual = recepcion ? actual.Datos.VelocidadRecepcion : actual.Datos.VelocidadTransmision;
                var delta = (actual.Instante.Monotonico - previa.Instante.Monotonico).TotalSeconds;
                // Counters that went backwards, gaps outside (0, 30] seconds, or link speeds of
                // zero or ulong.MaxValue all give contador_reiniciado.
                if (siguienteBytes < inicial || delta <= 0 || delta > 30 || velocidadInicial == 0 || velocidadActual == 0 ||
                    velocidadInicial == ulong.MaxValue || velocidadActual == ulong.MaxValue) Fallar(estado, "contador_reiniciado");
                else
                {
                    var velocidad = Math.Max(velocidadInicial, velocidadActual);
                    var minima = Math.Min(velocidadInicial, velocidadActual);
                    // Bits sent over link capacity for the gap, using the higher of the two
                    // speeds: 1,250,000 bytes in 1 s at 100,000,000 bps gives 10%.
                    var porcentaje = (decimal)(siguienteBytes - inicial) * 8 / ((decimal)velocidad * (decimal)delta) * 100;
                    Registrar(estado, actual.Instante, previa.Instante, porcentaje, new Dictionary<string, object>
                    {
                        ["velocidad_bps"] = velocidad, ["velocidad_minima_bps"] = minima, ["velocidad_maxima_bps"] = velocidad
                    });
                }
            }
            else Publicar(estado);
            estado.Red = actual;
        }
        /// <summary>
        /// Failures for unknown or disabled identities are ignored.
        /// </summary>
        internal void Fallar(IdentidadSenal identidad, string causa)
        { if (estados.TryGetValue(identidad, out var estado) && estado.Habilitada) Fallar(estado, causa); }
        private void Fallar(ReferenciaRecienteRecurso estado, string causa)
        {
            // Clearing both previous samples means the next observation only starts a new window
            // unless the caller stores a sample again.
            estado.Actividad = null; estado.Red = null;
            // A repeat of the same cause keeps the existing failure reading, its sequence number
            // and timestamp, and does not republish.
            if (estado.Causa == causa && estado.Lectura != null) return;
            estado.Causa = causa;
            estado.Lectura = LecturasRecientesInicio.Crear(++estado.Secuencia, InstanteMedicion.Tomar(reloj), null, -1, causa);
            Publicar(estado);
        }
        private void Registrar(ReferenciaRecienteRecurso estado, InstanteMedicion actual, InstanteMedicion anterior, decimal valor,
            IDictionary<string, object> contexto = null)
        {
            // Values up to 0.5 outside 0..100 are clamped: 100.3 is stored as 100, and 100.6
            // becomes lectura_inconsistente.
            if (valor < -0.5m || valor > 100.5m) { Fallar(estado, "lectura_inconsistente"); return; }
            // Clearing Causa means a later failure with the same cause is published again.
            estado.Causa = null;
            estado.Lectura = LecturasRecientesInicio.Crear(++estado.Secuencia, actual, anterior, Math.Max(0, Math.Min(100, valor)), null);
            if (contexto != null)
            {
                // The optional context is added by parsing the stored reading, attaching a
                // "contexto" object, and serializing it again.
                var objeto = (Dictionary<string, object>)JsonEstricto.Leer(estado.Lectura);
                objeto["contexto"] = contexto;
                estado.Lectura = JsonEstricto.Escribir(objeto);
            }
            Publicar(estado);
        }
        /// <summary>
        /// Only resets the state; callers publish afterwards.
        /// </summary>
        private static void Reiniciar(ReferenciaRecienteRecurso estado)
        { estado.Generacion = Guid.NewGuid(); estado.Lectura = null; estado.Causa = null; estado.Actividad = null; estado.Red = null; estado.Recurso = null; }
        /// <summary>
        /// Cadence is 30 s for disco_espacio, 5 s for disco_actividad and 10 s for every other key.
        /// </summary>
        private void Publicar(ReferenciaRecienteRecurso estado)
        {
            var vista = JsonEstricto.Escribir(new Dictionary<string, object>
            {
                ["identity"] = new Dictionary<string, object> { ["categoria"] = estado.Identidad.Categoria, ["clave"] = estado.Identidad.Clave, ["tag"] = estado.Identidad.Tag },
                ["enabled"] = estado.Habilitada,
                ["readingsGenerationId"] = estado.Generacion.ToString("D"),
                ["latestReading"] = estado.Lectura == null ? null : JsonEstricto.Leer(estado.Lectura),
                ["samplingCadenceSeconds"] = estado.Identidad.Clave == "disco_espacio" ? 30 : estado.Identidad.Clave == "disco_actividad" ? 5 : 10,
                ["latestReadingCode"] = estado.Lectura == null ? estado.Habilitada ? "sin_lectura_reciente" : "senal_desactivada" : null
            });
            // Serialization happens outside the lock; only the swap of the view is done under
            // puerta.
            lock (puerta) vistas[estado.Identidad] = vista;
        }
        /// <summary>
        /// The revision is always checked here; an identity with no view returns null.
        /// </summary>
        internal object Consultar(IdentidadSenal identidad, long revisionEsperada)
        {
            lock (puerta)
            {
                if (revision != revisionEsperada) throw new ErrorProtocolo("snapshot_caducado", "La lectura pertenece a otra revisión.");
                return vistas.TryGetValue(identidad, out var vista) ? JsonEstricto.Leer(vista) : null;
            }
        }
        /// <summary>
        /// Keeps states and enabled flags but gives each a new generation and publishes it empty;
        /// the cleared inventory version makes the next cycle report a change.
        /// </summary>
        internal void Interrumpir()
        {
            lock (puertaFuente)
            {
                actividad?.Dispose();
                foreach (var estado in estados.Values) { Reiniciar(estado); Publicar(estado); }
                siguiente = TimeSpan.Zero;
                inventarioAnterior = null;
            }
        }
        /// <summary>
        /// Drops all states and views and returns the revision to -1, so queries fail until the
        /// next Configurar.
        /// </summary>
        public void Dispose() { lock (puertaFuente) { actividad?.Dispose(); estados.Clear(); lock (puerta) { vistas.Clear(); revision = -1; } } }
    }
}

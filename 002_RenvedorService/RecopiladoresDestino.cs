/*
 * Owns one collector per system signal (RAM, CPU, space, disk activity, network), the shared
 * admission actor, two stores of recent readings and an optional power mailbox, and drives them
 * from the collector thread. Each Procesar call applies a new configuration revision, lets a power
 * transition interrupt everything, samples unless power reports suspension, advances the actor and
 * publishes a merged read-only view. Other threads read only that published view. The query
 * methods reject a caller's configuration as stale when its epoch, buffer generation or revision
 * differs from this instance and that view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Renvedor.Comunicacion;
using Renvedor.Contratos;
using Renvedor.Medicion;
using Renvedor.Persistencia;

namespace Renvedor.Servicio
{
    // Propiedad única de los recopiladores y de su vista: el hilo recolector es
    // el único que los muta. Las lecturas del servidor reciben
    // copias inmutables, nunca el diccionario vivo de un recopilador.
    internal sealed class RecopiladoresDestino : IDisposable
    {
        private readonly ActorAdmision actor;
        /// <summary>
        /// Created fresh for each instance and reported as readingsGenerationId in the fallback
        /// response of ConsultarHistorico.
        /// </summary>
        private readonly Guid generacionHistorico = Guid.NewGuid();
        private readonly LecturasRecientesInicio recientes;
        private readonly LecturasRecientesRecursos recientesRecursos;
        private readonly BuzonEnergia energia;
        /// <summary>
        /// Holds -1 until the first configuration is applied; the initial empty view carries the
        /// same -1, so until then Consultar(configuracion) accepts only a configuration whose
        /// revision is -1.
        /// </summary>
        private long revisionAplicada = -1;
        /// <summary>
        /// volatile, so a reader thread sees the latest reference assigned by PublicarVista;
        /// revision and rows travel together in that one object.
        /// </summary>
        private volatile VistaMedicionPublicada vista =
            new VistaMedicionPublicada(-1, new ReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object>>(
                new Dictionary<IdentidadSenal, IReadOnlyDictionary<string, object>>()));

        internal Guid Epoca { get; }
        internal Guid Generacion { get; }
        internal RecopiladorEspacio Espacio { get; }
        internal RecopiladorActividad Actividad { get; }
        internal RecopiladorRed Red { get; }
        internal RecopiladorCpu Cpu { get; }
        internal RecopiladorRam Ram { get; }

        internal RecopiladoresDestino(
            ConfiguracionPersistida configuracion,
            IReloj reloj,
            IAdmisorObservaciones admision,
            CoordinadorConfiguracion coordinador,
            IFuenteActividad fuenteActividad = null,
            IFuenteRed fuenteRed = null,
            IFuenteCpu fuenteCpu = null,
            IFuenteRam fuenteRam = null,
            IFuenteEspacio fuenteEspacio = null,
            BuzonEnergia energia = null,
            IFuenteCpu fuenteCpuReciente = null)
        {
            Epoca = configuracion.Epoca;
            // GeneracionBuffer is nullable, and .Value throws InvalidOperationException when it is
            // empty, so a configuration without a buffer generation cannot build this instance.
            Generacion = configuracion.GeneracionBuffer.Value;
            this.energia = energia;
            actor = new ActorAdmision(
                reloj,
                admision,
                coordinador.AuditarCompactacion);

            // El sondeo reciente de CPU solo usa una fuente propia cuando no
            // se inyectó ninguna fuente de CPU.
            recientes = new LecturasRecientesInicio(
                reloj,
                fuenteCpuReciente ??
                    (fuenteCpu == null ? new FuenteCpuWindows(reloj) : null));
            // The resource store gets its own activity source only when none of the five sources
            // was injected; if any was injected, it receives null.
            recientesRecursos = new LecturasRecientesRecursos(
                reloj,
                fuenteActividad == null && fuenteRed == null && fuenteCpu == null && fuenteRam == null && fuenteEspacio == null
                    ? new FuenteActividadWindows(reloj)
                    : null);
            // Space and network send their readings and failures to recientesRecursos through
            // these callbacks, while RAM sends its readings to recientes below.
            Espacio = new RecopiladorEspacio(
                fuenteEspacio ?? new FuenteEspacioWindows(),
                reloj,
                actor,
                recientesRecursos.ObservarEspacio,
                recientesRecursos.Fallar);
            Actividad = new RecopiladorActividad(
                fuenteActividad ?? new FuenteActividadWindows(reloj),
                reloj,
                actor);
            Red = new RecopiladorRed(
                fuenteRed ?? new FuenteRedWindows(reloj),
                reloj,
                actor,
                coordinador,
                recientesRecursos.ObservarRed,
                recientesRecursos.Fallar);
            Cpu = new RecopiladorCpu(
                fuenteCpu ?? new FuenteCpuWindows(reloj),
                reloj,
                actor);
            Ram = new RecopiladorRam(
                fuenteRam ?? new FuenteRamWindows(reloj),
                reloj,
                actor,
                recientes.ObservarRam,
                recientes.FallarRam);
        }

        // Energía tiene precedencia y suspende el procesamiento nativo del ciclo.
        internal void Procesar(
            ConfiguracionPersistida configuracion,
            VistaInventario inventario)
        {
            AplicarConfiguracion(configuracion);
            // While the mailbox reports suspension, none of the collector or recent-store Procesar
            // calls run, yet the second power check, the actor step and publication still happen.
            if (!ProcesarEnergia())
            {
                Ram.Procesar(configuracion);
                Cpu.Procesar(configuracion);
                recientes.ProcesarCpu();
                Espacio.Procesar(configuracion, inventario, false);
                Actividad.Procesar(configuracion, inventario);
                Red.Procesar(configuracion, inventario);
                recientesRecursos.ProcesarActividad(
                    configuracion,
                    inventario);
            }
            // A second check after the native reads picks up a transition that arrived during
            // them; its suspension result is not needed because sampling for this cycle is already
            // over.
            ProcesarEnergia();
            actor.IntentarSiguiente();
            PublicarVista();
        }

        internal void AplicarConfiguracion(ConfiguracionPersistida configuracion)
        {
            // Configurations for another epoch or buffer generation are ignored, and a revision
            // equal to the applied one returns at once. Example: after revision 5, another call
            // with revision 5 does nothing, while revision 6 reconfigures every store and
            // collector and republishes.
            if (configuracion.Epoca != Epoca ||
                configuracion.GeneracionBuffer != Generacion ||
                configuracion.Revision == revisionAplicada)
            {
                return;
            }
            recientes.Configurar(configuracion);
            recientesRecursos.Configurar(configuracion);
            Ram.AplicarConfiguracion(configuracion);
            Cpu.AplicarConfiguracion(configuracion);
            Espacio.AplicarConfiguracion(configuracion);
            Actividad.AplicarConfiguracion(configuracion);
            Red.AplicarConfiguracion(configuracion);
            // Set only after every collector has accepted the configuration, so an exception above
            // keeps the old revision and the next call tries again.
            revisionAplicada = configuracion.Revision;
            PublicarVista();
        }

        private void PublicarVista()
        {
            // Each collector publishes its own view first; their Consultar rows are then merged,
            // and Dictionary.Add throws if two collectors return the same signal identity.
            Ram.PublicarVista();
            Cpu.PublicarVista();
            Espacio.PublicarVista();
            Actividad.PublicarVista();
            Red.PublicarVista();
            var filas = new Dictionary<IdentidadSenal, IReadOnlyDictionary<string, object>>();
            foreach (var grupo in new[] { Ram.Consultar(), Cpu.Consultar(), Espacio.Consultar(), Actividad.Consultar(), Red.Consultar() })
            {
                foreach (var fila in grupo) filas.Add(fila.Key, fila.Value);
            }
            // One reference assignment replaces the whole view, so a reader gets either the
            // previous revision with its rows or the new one, never a mix.
            vista = new VistaMedicionPublicada(
                revisionAplicada,
                new ReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object>>(filas));
        }

        /// <summary>
        /// Without a mailbox, this method reports not suspended. A reported transition time
        /// invalidates the actor's measurements from that instant and interrupts every collector
        /// and both recent stores.
        /// </summary>
        private bool ProcesarEnergia()
        {
            if (energia == null) return false;
            bool suspendido = energia.Tomar(out TimeSpan? transicion);
            if (transicion.HasValue)
            {
                actor.InvalidarMedidasDesde(transicion.Value);
                Ram.Interrumpir();
                Cpu.Interrumpir();
                Espacio.Interrumpir();
                Actividad.Interrumpir();
                Red.Interrumpir();
                recientes.Interrumpir();
                recientesRecursos.Interrumpir();
            }
            return suspendido;
        }

        // Única vista consultable desde otros hilos: una copia inmutable de la
        // frontera aplicada.
        internal IReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object>> Consultar()
        {
            return vista.Filas;
        }

        // Rechaza cualquier vista cuyo identificador no sea el de la instancia.
        // El histórico prueba de nuevo este invariante después de la copia; así es
        // imposible mezclar el valor de una configuración con las condiciones
        // de otra.
        internal IReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object>> Consultar(
            ConfiguracionPersistida configuracion)
        {
            // The view is read once into a local, so the revision being compared and the rows
            // returned come from the same publication even if the collector thread publishes
            // meanwhile.
            var instantánea = vista;
            return configuracion != null &&
                   configuracion.Epoca == Epoca &&
                   configuracion.GeneracionBuffer == Generacion &&
                   configuracion.Revision == instantánea.Revision
                ? instantánea.Filas
                : null;
        }

        public void Dispose()
        {
            // The actor is stopped first; the nested finally blocks make Actividad.Dispose and
            // Espacio.Detener run even when an earlier disposal throws.
            actor.Detener();
            try
            {
                recientesRecursos.Dispose();
                recientes.Dispose();
                Cpu.Dispose();
            }
            finally
            {
                try
                {
                    Actividad.Dispose();
                }
                finally
                {
                    Espacio.Detener();
                }
            }
        }

        internal object ConsultarHistorico(
            ConfiguracionPersistida configuracion, string categoria, string clave, string tag)
        {
            // When ConsultarLecturas yields null, a fallback document is built with the identity,
            // the generation id and code sin_lectura_reciente. Its enabled flag comes from the
            // setting with the same key and tag, and Single throws unless exactly one setting
            // matches.
            var lecturas = (Dictionary<string, object>)ConsultarLecturas(configuracion, categoria, clave, tag);
            if (lecturas == null)
            {
                lecturas = new Dictionary<string, object>
                {
                    { "identity", new Dictionary<string, object> {
                        { "categoria", categoria }, { "clave", clave }, { "tag", tag } } },
                    { "enabled", configuracion.Ajustes.Single(a =>
                        a.Identidad.Clave == clave && a.Identidad.Tag == tag).Configuracion.Habilitada },
                    { "readingsGenerationId", generacionHistorico.ToString("D") },
                    { "latestReading", null },
                    { "latestReadingCode", "sin_lectura_reciente" }
                };
            }
            // History is read from the actor by signal identity. Each item carries its sequence as
            // an invariant string, its admission time in round-trip format, and the stored
            // observation JSON parsed back into objects.
            var registros = actor.ConsultarHistorico(CatalogoBasico.CrearIdentidad(clave, tag));
            lecturas["consultedAtUtc"] = DateTimeOffset.UtcNow
                .ToString("o", CultureInfo.InvariantCulture);
            lecturas["history"] = new Dictionary<string, object>
            {
                { "capacity", 20 },
                { "items", registros.Select(r => (object)
                    new Dictionary<string, object>
                    {
                        { "sequence", r.Secuencia.ToString(CultureInfo.InvariantCulture) },
                        { "acceptedAtUtc", r.AdmitidaEnUtc.ToString("o", CultureInfo.InvariantCulture) },
                        { "observation", JsonEstricto.Leer(System.Text.Encoding.UTF8.GetBytes(r.ObservacionJson)) }
                    }).ToArray() }
            };
            // The view is checked again after the copy: if the collector thread applied a newer
            // revision meanwhile, the caller's configuration no longer matches and the response is
            // rejected as snapshot_caducado.
            if (Consultar(configuracion) == null)
                throw new ErrorProtocolo(
                    "snapshot_caducado",
                    "La configuración cambió durante la copia del histórico.");
            return lecturas;
        }

        internal object ConsultarLecturas(
            ConfiguracionPersistida configuracion,
            string categoria,
            string clave,
            string tag)
        {
            if (Consultar(configuracion) == null)
            {
                throw new ErrorProtocolo(
                    "snapshot_caducado",
                    "La configuración cambió durante la lectura.");
            }
            // Only the sistema category has recent readings. Untagged cpu_uso and ram_uso come
            // from recientes, and every other key and tag from recientesRecursos, both queried
            // with the caller's revision.
            if (categoria != "sistema")
            {
                throw new ErrorProtocolo(
                    "lectura_reciente_no_implementada",
                    "Esta categoría todavía no publica lecturas recientes.");
            }
            if (tag == null && (clave == "cpu_uso" || clave == "ram_uso"))
            {
                return recientes.Consultar(clave, configuracion.Revision);
            }
            return recientesRecursos.Consultar(
                CatalogoBasico.CrearIdentidad(clave, tag),
                configuracion.Revision);
        }

        // La vista retiene la revisión y sus filas como un único objeto
        // inmutable. Publicarlo es una sola asignación de referencia; el
        // receptor nunca alcanza el diccionario mutable del recolector.
        private sealed class VistaMedicionPublicada
        {
            internal readonly long Revision;
            internal readonly IReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object>> Filas;
            internal VistaMedicionPublicada(
                long revision,
                IReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object>> filas)
            {
                Revision = revision;
                Filas = filas;
            }
        }
    }
}

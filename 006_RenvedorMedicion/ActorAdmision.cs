/*
 * Queues candidate observations for each registered signal and sends at most one at a time to the
 * admission port, taking signals in round-robin order. Observar passes each reading through the
 * signal's selector. It keeps at most one ordinary candidate and a bounded FIFO of special ones.
 * IntentarSiguiente picks a candidate under the lock, calls the admissor outside it, then records
 * the outcome and any backoff under the lock again. One lock guards all state, and the escribiendo
 * flag marks the unlocked window. After Detener, Registrar, Observar, Configurar,
 * ReiniciarReferencia, InvalidarMedidasDesde and ReanudarTrasCorreccion throw, and
 * IntentarSiguiente returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Renvedor.Contratos;
using Jalnevex.SDK;

namespace Renvedor.Medicion
{
    /// <summary>
    /// Pendientes observables sin exponer colas ni cambiar el contrato NIC.
    /// </summary>
    public sealed class EstadoPendientes
    {
        /// <summary>
        /// Number of special candidates queued when the snapshot was taken.
        /// </summary>
        public int Especiales { get; }
        /// <summary>
        /// True when an ordinary candidate is waiting.
        /// </summary>
        public bool Ordinaria { get; }

        /// <summary>
        /// Mayor espera entre la individual y la global.
        /// </summary>
        public TimeSpan ProximoIntento { get; }
        /// <summary>
        /// Set by a definition-conflict result and cleared by ReanudarTrasCorreccion; disabling the
        /// signal does not clear it.
        /// </summary>
        public bool BloqueadaPorConflicto { get; }
        public string UltimoCodigo { get; }
        /// <summary>
        /// Holds the error code stored when the loss-audit callback threw during compaction.
        /// </summary>
        public string CodigoAuditoria { get; }
        public TelemetryObservation UltimaAdmitida { get; }
        public string UltimaAdmitidaId { get; }

        internal EstadoPendientes(int especiales, bool ordinaria, TimeSpan proximo, bool bloqueada,
            string codigo, string codigoAuditoria, TelemetryObservation ultimaAdmitida, string id)
        {
            Especiales = especiales; Ordinaria = ordinaria; ProximoIntento = proximo;
            BloqueadaPorConflicto = bloqueada; UltimoCodigo = codigo; CodigoAuditoria = codigoAuditoria;
            UltimaAdmitida = ultimaAdmitida; UltimaAdmitidaId = id;
        }
    }

    /// <summary>
    /// Mutable state for one signal; its changing fields are written only while ActorAdmision holds
    /// its lock.
    /// </summary>
    internal sealed class PendientesSenal
    {
        internal readonly IdentidadSenal Identidad;
        internal readonly SelectorObservaciones Selector;
        /// <summary>
        /// FIFO of special candidates; Observar compacts it before it grows past 32.
        /// </summary>
        internal readonly Queue<CandidataObservacion> Especiales = new Queue<CandidataObservacion>();
        /// <summary>
        /// Recent admissions, trimmed to the newest 20.
        /// </summary>
        internal readonly Queue<RegistroAdmision> Historial = new Queue<RegistroAdmision>();
        /// <summary>
        /// A single slot; a newer ordinary candidate replaces the older one.
        /// </summary>
        internal CandidataObservacion Ordinaria;
        /// <summary>
        /// Monotonic time before which this signal is skipped; zero means no wait.
        /// </summary>
        internal TimeSpan ProximoIntento;
        /// <summary>
        /// Fallos counts consecutive signal failures, capped at 5, and feeds Espera.
        /// </summary>
        internal int Fallos; internal bool Bloqueada; internal string UltimoCodigo;
        internal string ErrorAuditoria; internal TelemetryObservation UltimaAdmitida;
        /// <summary>
        /// Incremented before each history record is created, so the first record carries 1.
        /// </summary>
        internal string UltimaAdmitidaId; internal long SecuenciaAdmision;

        internal PendientesSenal(IdentidadSenal identidad, SelectorObservaciones selector)
        { Identidad = identidad; Selector = selector; }
    }

    /// <summary>
    /// Arbitra una única escritura por turno entre señales con espera local y global.
    /// </summary>
    public sealed class ActorAdmision
    {
        /// <summary>
        /// Guards all actor and per-signal state; Configurar also waits on it and is woken by
        /// PulseAll.
        /// </summary>
        private readonly object puerta = new object();
        private readonly IReloj reloj;
        private readonly IAdmisorObservaciones admisor;
        private readonly Action<IdentidadSenal, int> auditarPerdida;
        private readonly Dictionary<IdentidadSenal, PendientesSenal> porIdentidad =
            new Dictionary<IdentidadSenal, PendientesSenal>();
        /// <summary>
        /// Registration order used for round-robin; it always holds the same entries as
        /// porIdentidad.
        /// </summary>
        private readonly List<PendientesSenal> orden = new List<PendientesSenal>();
        /// <summary>
        /// turno is the index of the next signal to examine; escribiendo stays true from choosing a
        /// candidate until its result is recorded.
        /// </summary>
        private int turno; private bool escribiendo, detenido; private int fallosGlobales;
        /// <summary>
        /// Monotonic time before which no admission is attempted for any signal.
        /// </summary>
        private TimeSpan proximoGlobal;

        public ActorAdmision(IReloj reloj, IAdmisorObservaciones admisor,
            Action<IdentidadSenal, int> auditarPerdida)
        {
            this.reloj = reloj ?? throw new ArgumentNullException(nameof(reloj));
            this.admisor = admisor ?? throw new ArgumentNullException(nameof(admisor));
            this.auditarPerdida = auditarPerdida ?? throw new ArgumentNullException(nameof(auditarPerdida));
        }

        public void Registrar(IdentidadSenal identidad, SelectorObservaciones selector)
        {
            if (identidad == null || selector == null) throw new ArgumentNullException("Se requieren identidad y selector.");
            if (!selector.CorrespondeA(identidad)) throw new ArgumentException("El selector pertenece a otra identidad.");
            // Dictionary.Add throws on a duplicate identity before orden.Add runs, so both
            // collections stay in step.
            lock (puerta) { ExigirActivo(); var estado = new PendientesSenal(identidad, selector); porIdentidad.Add(identidad, estado); orden.Add(estado); }
        }

        public void Observar(IdentidadSenal identidad, LecturaObservable lectura)
        {
            int perdidas = 0;
            PendientesSenal estado;
            lock (puerta)
            {
                ExigirActivo();
                estado = Obtener(identidad);
                // Evaluar returning null means this reading yields nothing to publish.
                var candidata = estado.Selector.Evaluar(lectura);
                if (candidata == null)
                {
                    // A complete window with nothing to publish drops the stale ordinary
                    // candidate.
                    if (lectura.Tipo == TipoEvaluacionVentana.Completa) estado.Ordinaria = null;
                    return;
                }
                if (!candidata.Especial) { estado.Ordinaria = candidata; return; }
                // A special candidate makes any pending ordinary one obsolete.
                estado.Ordinaria = null; estado.Especiales.Enqueue(candidata);
                // With 32 queued, the first and the last are kept and the 30 in between are
                // dropped: perdidas = 31 − 1 = 30, leaving two entries.
                if (estado.Especiales.Count >= 32)
                {
                    var primera = estado.Especiales.Dequeue();
                    perdidas = estado.Especiales.Count - 1;
                    while (estado.Especiales.Count > 1) estado.Especiales.Dequeue();
                    var ultima = estado.Especiales.Dequeue();
                    estado.Especiales.Enqueue(primera); estado.Especiales.Enqueue(ultima);
                }
            }
            // The callback runs after the lock is released; if it throws, the failure is recorded
            // on the signal instead of reaching the caller.
            if (perdidas > 0)
            {
                try { auditarPerdida(identidad, perdidas); }
                catch (Exception) { lock (puerta) estado.ErrorAuditoria = "auditoria_compactacion_fallida"; }
            }
        }

        /// <summary>
        /// Ejecuta como máximo una admisión. Toda la operación ocurre bajo el único turno lógico.
        /// </summary>
        public bool IntentarSiguiente()
        {
            PendientesSenal estado = null;
            CandidataObservacion candidata = null;
            ResultadoAdmision resultado;
            lock (puerta)
            {
                // Returns false without attempting anything when the actor is stopped, an
                // admission is in flight, global backoff is active, or nothing is registered.
                if (detenido || escribiendo || reloj.TiempoMonotonico < proximoGlobal || orden.Count == 0) return false;
                // Examines each signal at most once, starting at turno. Example: with 3 signals
                // and turno 1, the order is 1, 2, 0, and turno ends just past the chosen signal.
                for (int i = 0; i < orden.Count; i++)
                {
                    var actual = orden[turno]; turno = (turno + 1) % orden.Count;
                    if (!actual.Selector.Habilitada || actual.Bloqueada || reloj.TiempoMonotonico < actual.ProximoIntento) continue;
                    // Specials take precedence; they are peeked here and removed only after they
                    // are admitted.
                    if (actual.Especiales.Count > 0) candidata = actual.Especiales.Peek();
                    else if (actual.Ordinaria != null)
                    {
                        // An ordinary candidate the selector no longer needs is dropped, and the
                        // scan moves on.
                        if (!actual.Selector.SigueNecesaria(actual.Ordinaria)) actual.Ordinaria = null;
                        candidata = actual.Ordinaria;
                    }
                    // Setting escribiendo before the lock is released claims the single logical
                    // turn.
                    if (candidata != null) { estado = actual; escribiendo = true; break; }
                }
                if (estado == null) return false;
            }
            // Runs outside the lock; a null result from the admissor counts as a signal failure.
            try
            {
                estado.Selector.PrepararPublicacion(candidata);
                resultado = admisor.Admitir(candidata.Observacion, SignalPriority.Normal) ?? new ResultadoAdmision(
                    TipoAdmision.FalloSenal, "resultado_admision_ausente");
            }
            catch (ErrorReservaPublicacion e) { resultado = new ResultadoAdmision(TipoAdmision.FalloSenal, "publicacion_red_" + e.Codigo); }
            catch (Exception) { resultado = new ResultadoAdmision(TipoAdmision.FalloSenal,
                    estado.Selector.InicioRedPendiente ? "publicacion_no_persistida" : "excepcion_admision"); }
            // Observar and Detener may have changed the queues meanwhile. The finally block clears
            // escribiendo and wakes Configurar waiters even if recording the outcome throws.
            lock (puerta)
            {
                try
                {
                    var ahora = reloj.TiempoMonotonico; estado.UltimoCodigo = resultado.Codigo;
                    if (resultado.Tipo == TipoAdmision.Admitida)
                    {
                        // Uses the admission time from the result when one is given, otherwise the
                        // current monotonic time.
                        estado.Selector.ConfirmarAdmision(candidata, true, resultado.AdmitidaEn ?? ahora);
                        estado.UltimaAdmitida = candidata.Observacion;
                        estado.UltimaAdmitidaId = resultado.ObservacionId;
                        estado.Historial.Enqueue(new RegistroAdmision(++estado.SecuenciaAdmision,
                            reloj.AhoraUtc, candidata.Observacion.Payload));
                        if (estado.Historial.Count > 20) estado.Historial.Dequeue();
                        // The queue head is removed only if it is still this same instance.
                        if (estado.Especiales.Count > 0 && ReferenceEquals(estado.Especiales.Peek(), candidata)) estado.Especiales.Dequeue();
                        if (ReferenceEquals(estado.Ordinaria, candidata)) estado.Ordinaria = null;
                        estado.Fallos = 0; estado.ProximoIntento = TimeSpan.Zero;
                        // A success resets both the per-signal backoff and the global backoff.
                        fallosGlobales = 0; proximoGlobal = TimeSpan.Zero;
                    }
                    else if (resultado.Tipo == TipoAdmision.FalloGlobal)
                    { fallosGlobales = Math.Min(5, fallosGlobales + 1); proximoGlobal = ahora + TimeSpan.FromSeconds(Espera(fallosGlobales)); }
                    else if (resultado.Tipo == TipoAdmision.ConflictoDefinicion)
                    {
                        // A conflict leaves backoff unchanged; the signal stays skipped until it
                        // is resumed.
                        estado.Bloqueada = true;
                    }
                    else
                    { estado.Fallos = Math.Min(5, estado.Fallos + 1); estado.ProximoIntento = ahora + TimeSpan.FromSeconds(Espera(estado.Fallos)); }
                }
                finally { escribiendo = false; Monitor.PulseAll(puerta); }
            }
            // True means an attempt was made, whatever its outcome.
            return true;
        }

        public EstadoPendientes Consultar(IdentidadSenal identidad)
        {
            lock (puerta)
            {
                var e = Obtener(identidad);
                // Reports the later of the per-signal wait and the global wait.
                return new EstadoPendientes(e.Especiales.Count, e.Ordinaria != null,
                    e.ProximoIntento > proximoGlobal ? e.ProximoIntento : proximoGlobal, e.Bloqueada,
                    e.UltimoCodigo, e.ErrorAuditoria, e.UltimaAdmitida, e.UltimaAdmitidaId);
            }
        }

        public IReadOnlyList<RegistroAdmision> ConsultarHistorico(IdentidadSenal identidad)
        {
            lock (puerta)
            { PendientesSenal e; return Array.AsReadOnly(porIdentidad.TryGetValue(identidad, out e) ? e.Historial.ToArray() : new RegistroAdmision[0]); }
        }

        public void Configurar(IdentidadSenal identidad, ConfiguracionSenal configuracion)
        {
            if (configuracion == null) throw new ArgumentNullException(nameof(configuracion));
            lock (puerta)
            {
                while (escribiendo) Monitor.Wait(puerta);
                // Checked after the wait, because Detener may have run in the meantime.
                ExigirActivo();
                var estado = Obtener(identidad); estado.Selector.Configurar(configuracion);
                if (!configuracion.Habilitada)
                {
                    estado.Especiales.Clear(); estado.Ordinaria = null; estado.Fallos = 0;
                    // A blocked signal keeps its last code so the conflict stays visible.
                    estado.ProximoIntento = TimeSpan.Zero; if (!estado.Bloqueada) estado.UltimoCodigo = null;
                    estado.Selector.CancelarSeleccionInicio();
                }
                else ReconciliarInicio(estado);
            }
        }

        public void ReiniciarReferencia(IdentidadSenal identidad)
        { lock (puerta) { ExigirActivo(); Obtener(identidad).Selector.ReiniciarReferencia(); } }

        public void InvalidarMedidasDesde(TimeSpan desde)
        {
            lock (puerta)
            {
                ExigirActivo();
                // Throws instead of waiting while an admission is in flight.
                if (escribiendo) throw new InvalidOperationException("La interrupción se procesa fuera de una admisión en curso.");
                foreach (var estado in orden)
                {
                    int total = estado.Especiales.Count;
                    // Cycles each special once, so the surviving specials keep their order.
                    for (int i = 0; i < total; i++)
                    {
                        var candidata = estado.Especiales.Dequeue();
                        if (!MedidaInterrumpida(candidata, desde)) estado.Especiales.Enqueue(candidata);
                    }
                    if (estado.Ordinaria != null && MedidaInterrumpida(estado.Ordinaria, desde)) estado.Ordinaria = null;
                    ReconciliarInicio(estado);
                }
            }
        }

        private static void ReconciliarInicio(PendientesSenal estado)
        {
            // When a pending network start requires a valid value and no pending candidate is
            // Comparable, every pending candidate is discarded and the start selection is
            // cancelled.
            if (!estado.Selector.InicioRedPendiente || estado.Selector.PermiteInicioSinValida) return;
            if (estado.Especiales.Any(c => c.Comparable) || estado.Ordinaria?.Comparable == true) return;
            estado.Especiales.Clear(); estado.Ordinaria = null; estado.Selector.CancelarSeleccionInicio();
        }
        public string ConsultarPublicacionRed(IdentidadSenal identidad)
        {
            lock (puerta) return Obtener(identidad).Selector.PublicacionRed;
        }
        public string ConsultarEsperaPublicacion(IdentidadSenal identidad)
        {
            lock (puerta) return Obtener(identidad).Selector.MotivoEsperaPublicacion;
        }

        private static bool MedidaInterrumpida(CandidataObservacion candidata, TimeSpan desde)
        {
            // Only Estimated or Partial candidates observed at or after desde count as
            // interrupted.
            return candidata.ObservadaEn >= desde && (candidata.Calidad == TelemetryQuality.Estimated
                || candidata.Calidad == TelemetryQuality.Partial);
        }

        public void ReanudarTrasCorreccion(IdentidadSenal identidad)
        { lock (puerta) { ExigirActivo(); var e = Obtener(identidad); e.Bloqueada = false; e.Fallos = 0; e.ProximoIntento = TimeSpan.Zero; } }

        /// <summary>
        /// Does not wait for an in-flight admission; that admission's result is still recorded.
        /// </summary>
        public void Detener()
        {
            lock (puerta)
            {
                detenido = true;
                foreach (var estado in orden){ estado.Especiales.Clear(); estado.Ordinaria = null; }
            }
        }

        private PendientesSenal Obtener(IdentidadSenal identidad)
        { PendientesSenal estado; if (identidad == null || !porIdentidad.TryGetValue(identidad, out estado)) throw new ArgumentException("Identidad no registrada."); return estado; }

        private void ExigirActivo() { if (detenido) throw new InvalidOperationException("El actor de admisión está detenido."); }

        /// <summary>
        /// Backoff in seconds: 0 or 1 failures → 5, 2 → 10, 3 → 20, 4 → 40, 5 → 60.
        /// </summary>
        private static int Espera(int fallos) { return fallos <= 1 ? 5 : fallos == 2 ? 10 : fallos == 3 ? 20 : fallos == 4 ? 40 : 60; }
    }
}

/*
 * Runs administrative mutations in two steps, prepare and then commit. A request is validated and
 * summarized, then stored under a random ticket for up to 180 seconds. It is committed only by an
 * elevated actor in the same session, and only when the ID, content hash and any confirmed impact
 * match what was prepared. Atender dispatches by operation name and turns every exception into a
 * status response. The ticket dictionary, the closed flag and the swappable adapters change only
 * under one lock. The slow apply step runs outside that lock, with the entry marked Ejecutando so
 * that expiry, cancel and Dispose leave it alone. Results that were already committed are
 * recovered through Reconciliar.
 */
using Renvedor.Comunicacion;
using Renvedor.Contratos;
using Renvedor.Persistencia;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace Renvedor.Mutaciones
{
    public sealed class OperacionesPreparadas : IOperacionesLocales, IDisposable
    {
        /// <summary>
        /// Guards preparadas and cerrada, and serializes the adapter and coordinator swaps.
        /// </summary>
        private readonly object puerta = new object();
        /// <summary>
        /// Keyed by ticket with ordinal comparison, because tickets are case-sensitive base64url.
        /// Lookups by mutationRequestId scan the values linearly.
        /// </summary>
        private readonly Dictionary<string, Preparacion> preparadas = new Dictionary<string, Preparacion>(StringComparer.Ordinal);
        /// <summary>
        /// Volatile because several paths read it without the lock, such as AuditarFallo and the
        /// apply step of Confirmar. It may be null when only a reconstruction service was given.
        /// </summary>
        private volatile CoordinadorConfiguracion coordinador;
        private readonly IReconstruccionAdministrativa reconstruccion;
        /// <summary>
        /// Returns Stopwatch ticks; every age is computed as a tick difference divided by
        /// Stopwatch.Frequency.
        /// </summary>
        private readonly Func<long> reloj;
        /// <summary>
        /// Calls Expirar every second, starting one second after construction, on a thread-pool
        /// thread.
        /// </summary>
        private readonly Timer limpieza;
        /// <summary>
        /// Receives only the "auditoria_no_disponible" signal when auditing a failed commit is
        /// impossible.
        /// </summary>
        private readonly Action<string> incidencia;
        /// <summary>
        /// Set under the lock but read without it; callers copy it into a local first so the null
        /// check and the use see the same instance.
        /// </summary>
        private volatile AccionesSdk accionesSdk;
        private volatile AccionesDdns accionesDdns;
        /// <summary>
        /// Becomes true only in Dispose. After that, ExigirAbierta makes most operations fail with
        /// operacion_no_disponible.
        /// </summary>
        private bool cerrada;

        /// <summary>
        /// A null adapter keeps new DDNS requests out of the DDNS branch of Preparar. Prepared DDNS
        /// entries still need a non-null adapter at commit time.
        /// </summary>
        public void ActualizarAccionesDdns(AccionesDdns actuales)
        {
            lock (puerta) { ExigirAbierta(); accionesDdns = actuales; }
        }

        public OperacionesPreparadas(CoordinadorConfiguracion coordinador, Action<string> incidencia)
            : this(coordinador, Stopwatch.GetTimestamp, incidencia, null, null) { }

        public OperacionesPreparadas(CoordinadorConfiguracion coordinador, Action<string> incidencia, AccionesSdk accionesSdk)
            : this(coordinador, Stopwatch.GetTimestamp, incidencia, accionesSdk, null) { }

        internal OperacionesPreparadas(CoordinadorConfiguracion coordinador, Func<long> reloj, Action<string> incidencia,
            AccionesSdk accionesSdk = null, IReconstruccionAdministrativa reconstruccion = null)
        {
            // At least one backend is required. With only the reconstruction service, Preparar
            // accepts RebuildConfiguration alone.
            if (coordinador == null && reconstruccion == null) { throw new ArgumentNullException("coordinador"); }
            this.coordinador = coordinador;
            this.reconstruccion = reconstruccion;
            this.reloj = reloj;
            this.incidencia = incidencia ?? throw new ArgumentNullException("incidencia");
            this.accionesSdk = accionesSdk;
            // The timer starts last, so its first callback sees fully initialized fields.
            limpieza = new Timer(_ => Expirar(), null, 1000, 1000);
        }

        public void ActualizarAccionesSdk(AccionesSdk actuales) { lock (puerta) { ExigirAbierta(); accionesSdk = actuales; } }

        public OperacionesPreparadas(CoordinadorConfiguracion coordinador, Action<string> incidencia, IReconstruccionAdministrativa reconstruccion)
            : this(coordinador, Stopwatch.GetTimestamp, incidencia, null, reconstruccion) { }

        public void ActualizarCoordinador(CoordinadorConfiguracion actual)
        {
            // Swapping the coordinator also drops the SDK adapter. SDK kinds stay unavailable
            // until ActualizarAccionesSdk supplies one built for the new coordinator.
            lock (puerta) { ExigirAbierta(); coordinador = actual; accionesSdk = null; }
        }

        /// <summary>
        /// Never throws to the caller. ErrorConfiguracion keeps its own code and field. Persistence
        /// errors hide their message. Protocol and argument errors become configuracion_invalida,
        /// and anything else becomes "failed" with operacion_fallida.
        /// </summary>
        public RespuestaOperacion Atender(string operacion, Dictionary<string, object> carga, ActorCanal actor)
        {
            // The catch blocks also audit failures, but AuditarFallo records them only for
            // CommitMutation.
            try
            {
                if (actor == null) { throw Denegado(); }
                switch (operacion)
                {
                    case "PrepareMutation": return Preparar(carga, actor);
                    case "GetPreparedMutation": return ConsultarPreparacion(carga, actor);
                    case "CancelMutation": return Cancelar(carga, actor);
                    case "CommitMutation": return Confirmar(carga, actor);
                    case "GetOperationResult": return ConsultarResultado(carga, actor);
                    case "GetRejected":
                        Exactas(carga, "limit");
                        // The limit must be a boxed long from 1 to 100. A boxed int 5 is rejected
                        // because the type test is exact.
                        if (!(carga["limit"] is long) || (long)carga["limit"] < 1 || (long)carga["limit"] > 100) { throw new ArgumentException(); }
                        AccionesSdk adaptador = accionesSdk;
                        return adaptador == null
                            ? new RespuestaOperacion("unavailable", null, "rechazados_no_disponibles", "El SDK no está disponible.")
                            : adaptador.ConsultarRechazados((int)(long)carga["limit"]);
                    default: return new RespuestaOperacion("validation_error", null, "operacion_no_disponible", "La operación no está implementada.");
                }
            }
            catch (ErrorConfiguracion error) { AuditarFallo(operacion, actor, error.Codigo); return Fallo(error.Codigo, error.Message, error.Campo); }
            catch (ErrorPersistencia error) { AuditarFallo(operacion, actor, error.Codigo); return Fallo(error.Codigo, "No se pudo completar la operación con la base local."); }
            catch (ErrorProtocolo) { AuditarFallo(operacion, actor, "configuracion_invalida"); return Fallo("configuracion_invalida", "La solicitud no cumple el contrato de la operación."); }
            catch (ArgumentException) { AuditarFallo(operacion, actor, "configuracion_invalida"); return Fallo("configuracion_invalida", "La solicitud contiene campos o valores no válidos."); }
            catch (Exception) { AuditarFallo(operacion, actor, "operacion_fallida"); return new RespuestaOperacion("failed", null, "operacion_fallida", "No se pudo completar la operación administrativa."); }
        }

        /// <summary>
        /// Failures of other operations are not audited. If auditing itself fails, incidencia is
        /// told instead, and any exception from incidencia is swallowed so the error response is
        /// still returned.
        /// </summary>
        private void AuditarFallo(string operacion, ActorCanal actor, string codigo)
        {
            if (operacion != "CommitMutation" || actor == null) { return; }
            try
            {
                // Throwing here sends the no-coordinator case down the same incidencia path as a
                // failing audit.
                if (coordinador == null) { throw new InvalidOperationException(); }
                coordinador.AuditarIntento(new ActorCambio(actor.Sid, actor.Sid, actor.Sesion), "CommitMutation", codigo);
            }
            catch (Exception) { try { incidencia("auditoria_no_disponible"); } catch (Exception) { } }
        }

        /// <summary>
        /// Builds the kind-specific request and its summary outside the lock, because validation
        /// and planning may be slow. It then deduplicates and stores the result under the lock.
        /// </summary>
        private RespuestaOperacion Preparar(Dictionary<string, object> carga, ActorCanal actor)
        {
            Exactas(carga, "mutationRequestId", "kind", "expectedEpoch", "expectedRevision", "body");
            // Only a positive session is required here; elevation is checked at commit.
            if (actor.Sesion <= 0) { throw Denegado(); }
            string tipo = Texto(carga["kind"]);
            Guid identificador = Uuid(carga["mutationRequestId"]);
            if (tipo != "RebuildConfiguration" && coordinador == null) { throw new ErrorConfiguracion("base_inaccesible", "La configuración no está disponible."); }
            // Only RebuildConfiguration may send null for epoch or revision. For any other kind, a
            // null goes to Uuid or Revision and raises ArgumentException.
            Guid? epoca = carga["expectedEpoch"] == null && tipo == "RebuildConfiguration" ? (Guid?)null : Uuid(carga["expectedEpoch"]);
            long? revision = carga["expectedRevision"] == null && tipo == "RebuildConfiguration" ? (long?)null : Revision(carga["expectedRevision"]);
            // Guid.Empty and 0 can only appear for the rebuild kind. Every other branch receives
            // the parsed values.
            Guid epocaEsperada = epoca ?? Guid.Empty; long revisionEsperada = revision ?? 0;
            SolicitudReconstruccion recon = null; SolicitudSenalExterna externa = null;
            SolicitudConfiguracionDdns ddnsSolicitud = null; SolicitudConfiguracion solicitud = null;
            SolicitudAccionSdk accion = null; object resumen; PlanCambio plan = null;
            AccionesSdk adaptadorSdk = accionesSdk;
            // Branch order matters. The rebuild and DDNS branches are taken only when their
            // backend exists; otherwise the kind drops to the later tests and, if nothing matches,
            // to the final throw.
            if (tipo == "RebuildConfiguration" && reconstruccion != null)
            {
                recon = reconstruccion.Preparar(identificador, epoca, revision, Objeto(carga["body"]));
                // The losses list is fixed and must later be confirmed verbatim. "recommended" is
                // false only when the failure code is formato_incompatible.
                resumen = new Dictionary<string, object> { { "kind", tipo }, { "serviceInstanceId", recon.Instancia.ToString("D") }, { "expectedEpoch", epoca?.ToString("D") }, { "expectedRevision", revision?.ToString(CultureInfo.InvariantCulture) }, { "failureCode", recon.Fallo }, { "recommended", recon.Fallo != "formato_incompatible" }, { "losses", new[] { "conexion", "ajustes", "auditoria" } } };
            }
            else if (tipo == "ApplyDdnsConfiguration" && accionesDdns != null)
            {
                ddnsSolicitud = accionesDdns.Preparar(identificador, epocaEsperada, revisionEsperada, Objeto(carga["body"]));
                resumen = AccionesDdns.Resumen(ddnsSolicitud);
            }
            else if (tipo == "ApplyExternalSignal")
            {
                externa = coordinador.PrepararExterna(identificador, epocaEsperada, revisionEsperada, Objeto(carga["body"]));
                resumen = new Dictionary<string, object> { { "kind", tipo }, { "senal", externa.Senal.Campos(true) } };
            }
            else if (tipo == "ApplyConfiguration")
            {
                solicitud = coordinador.ValidarSolicitud(identificador, epocaEsperada, revisionEsperada, Objeto(carga["body"]));
                // Nothing owns the new solicitud yet, so it is disposed here if planning or
                // summarizing throws.
                try { plan = coordinador.Planificar(solicitud); resumen = Resumen(solicitud, plan); }
                catch { solicitud.Dispose(); throw; }
            }
            else if (adaptadorSdk != null && AccionesSdk.EsTipo(tipo))
            {
                accion = adaptadorSdk.Preparar(identificador, epocaEsperada, revisionEsperada, tipo, Objeto(carga["body"]));
                resumen = new Dictionary<string, object> { { "kind", tipo }, { "expectedEpoch", epocaEsperada.ToString("D") },
                    { "expectedRevision", revisionEsperada.ToString(CultureInfo.InvariantCulture) }, { "generation", accion.Generacion.ToString("D") },
                    { "ids", accion.Ids } };
            }
            else { throw new ErrorConfiguracion("operacion_no_disponible", "Ese tipo de mutación todavía no está conectado."); }
            // Exactly one request was built. If none of the other three exists, the SDK branch
            // ran, so accion is non-null.
            string huella = externa?.Huella ?? ddnsSolicitud?.Huella ?? recon?.Huella ?? (solicitud == null ? accion.Huella : solicitud.HuellaContenido);
            // Becomes true only once the dictionary owns the solicitud. In every other case,
            // including a return of an existing preparation, the freshly built solicitud is
            // disposed in finally.
            bool transferida = false;
            try
            {
                lock (puerta)
                {
                    ExigirAbierta(); ExpirarDentro();
                    // This makes prepare idempotent. Repeating the same mutationRequestId by the
                    // same initiator with the same hash returns the existing ticket; a different
                    // hash is a conflict.
                    Preparacion existente = preparadas.Values.FirstOrDefault(p => p.Identificador == identificador);
                    if (existente != null)
                    {
                        ExigirIniciador(existente, actor);
                        if (existente.Huella != huella) { throw new ErrorConfiguracion("request_id_conflict", "Ese ID ya identifica otro contenido preparado."); }
                        return Proyectar(existente);
                    }
                    // The cap of four counts every entry whose initiator is in this session,
                    // including entries that are executing.
                    if (preparadas.Values.Count(p => p.Iniciador.Sesion == actor.Sesion) >= 4) { throw new ErrorConfiguracion("ocupado", "La sesión ya tiene cuatro operaciones preparadas."); }
                    // 32 random bytes encode to 44 base64 characters with one '=' pad. Trimming
                    // the pad leaves the 43 characters that Ticket later demands.
                    byte[] azar = new byte[32]; using (RandomNumberGenerator r = RandomNumberGenerator.Create()) { r.GetBytes(azar); }
                    string ticket;
                    // Swaps '+' and '/' for the URL-safe '-' and '_'. The raw bytes are cleared
                    // even if encoding throws.
                    try { ticket = Convert.ToBase64String(azar).TrimEnd('=').Replace('+', '-').Replace('/', '_'); } finally { Array.Clear(azar, 0, azar.Length); }
                    Preparacion preparada = new Preparacion(ticket, actor, solicitud, reloj(), resumen, accion, plan, recon, ddnsSolicitud, externa);
                    preparadas.Add(ticket, preparada); transferida = true;
                    return Proyectar(preparada);
                }
            }
            finally { if (!transferida) { solicitud?.Dispose(); } }
        }

        /// <summary>
        /// An elevated actor in the initiator's session may view the preparation. Anyone else must
        /// match the initiator's sid, session, process and creation exactly.
        /// </summary>
        private RespuestaOperacion ConsultarPreparacion(Dictionary<string, object> carga, ActorCanal actor)
        {
            Exactas(carga, "ticket");
            lock (puerta)
            {
                Preparacion preparada = Obtener(Ticket(carga["ticket"]));
                if (!actor.PuedeEjecutar() || actor.Sesion != preparada.Iniciador.Sesion) { ExigirIniciador(preparada, actor); }
                return Proyectar(preparada);
            }
        }

        /// <summary>
        /// Only the exact initiator may cancel. An executing entry is left in place and reported as
        /// in_progress.
        /// </summary>
        private RespuestaOperacion Cancelar(Dictionary<string, object> carga, ActorCanal actor)
        {
            Exactas(carga, "ticket");
            lock (puerta)
            {
                Preparacion preparada = Obtener(Ticket(carga["ticket"]));
                ExigirIniciador(preparada, actor);
                if (preparada.Ejecutando) { return new RespuestaOperacion("in_progress", null, null, null); }
                preparadas.Remove(preparada.Ticket); preparada.Dispose();
                return new RespuestaOperacion("ok", null, null, null);
            }
        }

        /// <summary>
        /// Runs in phases. First, under the lock, it reports an ID that is already executing.
        /// Outside the lock, it replays any stored result. Back under the lock, it checks the
        /// ticket, session, ID, hash and impact and marks the entry executing. It then applies
        /// outside the lock and always removes the ticket at the end.
        /// </summary>
        private RespuestaOperacion Confirmar(Dictionary<string, object> carga, ActorCanal actor)
        {
            Exactas(carga, "mutationRequestId", "ticket", "contentHash", "confirmedImpact");
            ExigirElevado(actor);
            Guid identificador = Uuid(carga["mutationRequestId"]);
            string huella = Huella(carga["contentHash"]);
            lock (puerta)
            {
                ExigirAbierta();
                Preparacion ejecuta = preparadas.Values.FirstOrDefault(p => p.Identificador == identificador && p.Ejecutando);
                if (ejecuta != null)
                {
                    ExigirSesion(ejecuta, actor);
                    if (ejecuta.Huella != huella) { throw new ErrorConfiguracion("request_id_conflict", "Ese ID ya está ejecutando otro contenido."); }
                    return new RespuestaOperacion("in_progress", null, null, null);
                }
            }
            // Runs outside the lock because it may reach persistence. A retry of an already
            // committed request with the same hash and session gets the stored result back.
            ConfirmacionCambio ya = Reconciliar(identificador, actor.Sid, huella, actor.Sesion);
            if (ya != null) { return Confirmacion(ya); }
            Preparacion preparada;
            lock (puerta)
            {
                ExigirAbierta(); ExpirarDentro();
                if (!preparadas.TryGetValue(Ticket(carga["ticket"]), out preparada))
                {
                    // Covers a commit that ended between the two locks. The entry was removed in
                    // that commit's finally, but its result is now stored.
                    ya = Reconciliar(identificador, actor.Sid, huella, actor.Sesion);
                    if (ya != null) { return Confirmacion(ya); }
                    throw new ErrorConfiguracion("ticket_caducado", "La preparación no está disponible; vuelva a prepararla.");
                }
                ExigirSesion(preparada, actor);
                if (preparada.Identificador != identificador || preparada.Huella != huella) { throw new ErrorConfiguracion("request_id_conflict", "El ID o digest no corresponde a la preparación."); }
                // Confirmed impacts are compared by their JsonEstricto serializations, so values
                // and order must match exactly. For DDNS, the comparison runs whenever a DDNS
                // request exists, against whatever Impacto() returns.
                if (preparada.Ddns != null)
                {
                    if (!JsonEstricto.Escribir(carga["confirmedImpact"]).SequenceEqual(JsonEstricto.Escribir(preparada.Ddns.Impacto())))
                    { throw new ErrorConfiguracion("configuracion_invalida", "Confirme exactamente las reconfirmaciones e incertidumbres DDNS preparadas."); }
                }
                else if (preparada.Reconstruccion != null)
                {
                    // Exactas allows no key besides "losses", and the list must equal the three
                    // losses shown at prepare time.
                    Dictionary<string, object> confirmacion = Objeto(carga["confirmedImpact"]); Exactas(confirmacion, "losses");
                    if (!JsonEstricto.Escribir(confirmacion).SequenceEqual(JsonEstricto.Escribir(new Dictionary<string, object> { { "losses", new[] { "conexion", "ajustes", "auditoria" } } })))
                    { throw new ErrorConfiguracion("configuracion_invalida", "La confirmación no enumera las pérdidas preparadas."); }
                }
                else if (preparada.AccionSdk?.Tipo == "DiscardRejected")
                {
                    Dictionary<string, object> confirmacion = Objeto(carga["confirmedImpact"]); Exactas(confirmacion, "ids");
                    if (!JsonEstricto.Escribir(confirmacion).SequenceEqual(JsonEstricto.Escribir(new Dictionary<string, object> { { "ids", preparada.AccionSdk.Ids } })))
                    { throw new ErrorConfiguracion("configuracion_invalida", "La confirmación no coincide con los IDs preparados."); }
                }
                else if (preparada.Plan != null && preparada.Plan.GeneracionesDescartadas.Count > 0)
                {
                    Dictionary<string, object> confirmacion = Objeto(carga["confirmedImpact"]);
                    Exactas(confirmacion, "generations");
                    if (!JsonEstricto.Escribir(confirmacion).SequenceEqual(
                        JsonEstricto.Escribir(new Dictionary<string, object> { { "generations", preparada.Plan.GeneracionesDescartadas.Select(g => g.ToString("D")).ToArray() } })))
                    { throw new ErrorConfiguracion("configuracion_invalida", "La confirmación no coincide con las generaciones cuyo descarte se preparó."); }
                }
                else if (carga["confirmedImpact"] != null)
                {
                    throw new ErrorConfiguracion("configuracion_invalida", "Esta operación no requiere confirmación de pérdidas; debe indicarse null.");
                }
                // Catches a concurrent commit of the same ticket that passed the first phase
                // before this one marked it.
                if (preparada.Ejecutando) { return new RespuestaOperacion("in_progress", null, null, null); }
                // Ejecutando shields the entry from expiry, Cancelar and Dispose. It stays in the
                // dictionary so that concurrent queries see in_progress.
                preparada.Ejecutor = actor.Sid; preparada.Ejecutando = true;
            }
            try
            {
                // Records who prepared the change separately from who commits it, together with
                // the committer's session.
                ActorCambio actorCambio = new ActorCambio(preparada.Iniciador.Sid, actor.Sid, actor.Sesion);
                if (preparada.Externa != null)
                {
                    // The callback lets the coordinator re-check elevation and session while it
                    // applies.
                    return Confirmacion(coordinador.AplicarExterna(preparada.Externa, actorCambio, () => ExigirSesion(preparada, actor)));
                }
                if (preparada.Ddns != null)
                {
                    // The DDNS adapter is read again at commit time, and the prepared request is
                    // revalidated through it.
                    AccionesDdns adaptador = accionesDdns ?? throw new ErrorConfiguracion("operacion_no_disponible", "La edición DDNS no está disponible.");
                    return Confirmacion(coordinador.AplicarDdns(preparada.Ddns, actorCambio,
                        () => ExigirSesion(preparada, actor), () => adaptador.Validar(preparada.Ddns)));
                }
                if (preparada.Reconstruccion != null)
                {
                    return Confirmacion(reconstruccion.Confirmar(preparada.Reconstruccion, actorCambio, () => ExigirSesion(preparada, actor)));
                }
                if (preparada.AccionSdk != null)
                {
                    // The SDK adapter builds its own response, so this result skips Confirmacion.
                    return ObtenerAccionesSdk().Confirmar(preparada.AccionSdk, actorCambio, () => ExigirSesion(preparada, actor));
                }
                // Re-plans just before applying. If the generations that would be discarded differ
                // from the confirmed ones, the commit is refused as revision_conflictiva.
                return Confirmacion(coordinador.Aplicar(preparada.Solicitud, actorCambio, () => ExigirElevado(actor), () =>
                {
                    ExigirSesion(preparada, actor);
                    if (!coordinador.Planificar(preparada.Solicitud).GeneracionesDescartadas.SequenceEqual(preparada.Plan.GeneracionesDescartadas))
                    { throw new ErrorConfiguracion("revision_conflictiva", "Cambió el impacto del descarte; vuelva a preparar."); }
                }));
            }
            finally
            {
                // Runs on success and on failure, so a ticket is good for one commit attempt. This
                // is also where executing entries skipped by Dispose are cleaned up.
                lock (puerta) { preparadas.Remove(preparada.Ticket); preparada.Dispose(); }
            }
        }

        /// <summary>
        /// While the request executes, only its initiator or executor sid may learn that.
        /// Afterwards, the stored result is looked up with no hash or session filter.
        /// </summary>
        private RespuestaOperacion ConsultarResultado(Dictionary<string, object> carga, ActorCanal actor)
        {
            Exactas(carga, "mutationRequestId");
            Guid identificador = Uuid(carga["mutationRequestId"]);
            ConfirmacionCambio cambio;
            lock (puerta)
            {
                ExigirAbierta();
                Preparacion ejecuta = preparadas.Values.FirstOrDefault(p => p.Identificador == identificador && p.Ejecutando);
                if (ejecuta != null)
                {
                    if (ejecuta.Iniciador.Sid != actor.Sid && ejecuta.Ejecutor != actor.Sid) { throw Denegado(); }
                    return new RespuestaOperacion("in_progress", null, null, null);
                }
            }
            cambio = Reconciliar(identificador, actor.Sid, null, null);
            if (cambio != null) { return Confirmacion(cambio); }
            return new RespuestaOperacion("unavailable", null, "resultado_no_disponible", "No hay resultado retenido para esta operación.");
        }

        /// <summary>
        /// Results that carry SDK detail are projected by the current SDK adapter. Without an
        /// adapter they are reported as indeterminate rather than guessed.
        /// </summary>
        private RespuestaOperacion Confirmacion(ConfirmacionCambio cambio)
        {
            AccionesSdk adaptador = accionesSdk;
            if (cambio.Registro.DetalleSdkJson != null)
            { return adaptador != null ? adaptador.ProyectarResultado(cambio) : new RespuestaOperacion("unavailable", null, "resultado_indeterminado", "Consulte el estado del SDK antes de preparar otra orden."); }
            // Any result other than ConfirmadoConIncidencia or Fallido maps to "ok". The message
            // is chosen only when a code is present.
            string estado = cambio.Resultado == ResultadoOperacion.ConfirmadoConIncidencia ? "committed_with_issue" : cambio.Resultado == ResultadoOperacion.Fallido ? "failed" : "ok";
            return new RespuestaOperacion(estado, new Dictionary<string, object> { { "configEpoch", cambio.Epoca.ToString("D") }, { "configRevision", cambio.Revision }, { "repeated", cambio.Repetida } }, cambio.Codigo, cambio.Codigo == null ? null : estado == "failed" ? "No se aplicaron los cambios solicitados; se conserva la configuración anterior." : "La configuración está confirmada; hay una incidencia operativa posterior.", cambio.Epoca.ToString("D"), cambio.Revision);
        }

        private RespuestaOperacion Proyectar(Preparacion preparada)
        {
            // expiresInSeconds is the remaining time rounded up and floored at zero. For example,
            // 10.2 s elapsed gives ceil(169.8) = 170.
            string estado = preparada.Ejecutando ? "in_progress" : "ok";
            Dictionary<string, object> datos = new Dictionary<string, object>
            {
                { "ticket", preparada.Ticket }, { "mutationRequestId", preparada.Identificador.ToString("D") },
                { "contentHash", preparada.Huella },
                { "expiresInSeconds", Math.Max(0, (int)Math.Ceiling((180.0 * Stopwatch.Frequency - (reloj() - preparada.Inicio)) / Stopwatch.Frequency)) },
                { "summary", JsonEstricto.Leer(preparada.Resumen) },
                { "requiresConfirmation", preparada.Ddns?.Impacto() != null || preparada.Reconstruccion != null || preparada.AccionSdk?.Tipo == "DiscardRejected" || preparada.Plan?.GeneracionesDescartadas.Count > 0 },
                { "resources", preparada.Ddns != null
                    ? preparada.Ddns.Parches.Where(p => p.Reconfirmar).Select(p => p.Concesion).ToArray()
                    : preparada.Reconstruccion != null
                    ? new[] { "conexion", "ajustes", "auditoria" }
                    : preparada.AccionSdk?.Ids ?? preparada.Plan?.GeneracionesDescartadas.Select(g => g.ToString("D")).ToArray() ?? new object[0] }
            };
            return new RespuestaOperacion(estado, datos);
        }

        /// <summary>
        /// The reconstruction service, when present, handles every reconciliation. Otherwise the
        /// coordinator does, with a no-op callback.
        /// </summary>
        private ConfirmacionCambio Reconciliar(Guid solicitud, string sid, string huella, int? sesion)
        {
            if (reconstruccion != null) { return reconstruccion.Reconciliar(solicitud, sid, huella, sesion); }
            return coordinador.Reconciliar(solicitud, sid, () => { }, huella, sesion);
        }

        private AccionesSdk ObtenerAccionesSdk()
        {
            return accionesSdk ?? throw new ErrorConfiguracion("operacion_no_disponible", "No hay un SDK activo para esa orden.");
        }

        /// <summary>
        /// Each signal's fields are merged with its category, key and tag. For the connection, the
        /// summary says only whether the secret is replaced or kept, never the secret itself.
        /// </summary>
        private static object Resumen(SolicitudConfiguracion solicitud, PlanCambio plan)
        {
            List<object> senales = new List<object>();
            foreach (ParcheSenal senal in solicitud.Senales)
            {
                Dictionary<string, object> datos = senal.Campos.ToDictionary(p => p.Key, p => p.Value);
                datos.Add("categoria", senal.Identidad.Categoria); datos.Add("clave", senal.Identidad.Clave); datos.Add("tag", senal.Identidad.Tag);
                senales.Add(datos);
            }
            object destino = solicitud.Conexion == null ? null : new Dictionary<string, object> { { "url", solicitud.Conexion.Url }, { "guid", solicitud.Conexion.Agente.ToString("D") }, { "secreto", solicitud.Conexion.SustituirSecreto ? "sustituir" : "conservar" } };
            return new Dictionary<string, object> { { "kind", "ApplyConfiguration" }, { "expectedEpoch", solicitud.EpocaEsperada.ToString("D") }, { "expectedRevision", solicitud.RevisionEsperada.ToString(CultureInfo.InvariantCulture) }, { "conexion", destino }, { "senales", senales }, { "changesDestination", plan.CambiaDestino } };
        }

        /// <summary>
        /// Timer callbacks do nothing once the instance is closed.
        /// </summary>
        private void Expirar() { lock (puerta) { if (!cerrada) { ExpirarDentro(); } } }
        /// <summary>
        /// Entries live 180 seconds, and executing entries never expire. The matches are copied
        /// with ToArray first, because removing from a Dictionary during enumeration throws.
        /// </summary>
        private void ExpirarDentro()
        {
            foreach (Preparacion preparada in preparadas.Values.Where(p => !p.Ejecutando && (reloj() - p.Inicio) * 1.0 / Stopwatch.Frequency >= 180).ToArray())
            { preparadas.Remove(preparada.Ticket); preparada.Dispose(); }
        }

        /// <summary>
        /// Expires stale entries before the lookup, so a ticket just past its 180 seconds is
        /// reported as ticket_caducado.
        /// </summary>
        private Preparacion Obtener(string ticket)
        {
            ExigirAbierta(); ExpirarDentro();
            if (!preparadas.TryGetValue(ticket, out Preparacion preparada)) { throw new ErrorConfiguracion("ticket_caducado", "La preparación no está disponible; vuelva a prepararla."); }
            return preparada;
        }
        /// <summary>
        /// All four identity fields must match, so the same user in a different process still
        /// cannot act as the initiator.
        /// </summary>
        private static void ExigirIniciador(Preparacion preparada, ActorCanal actor)
        {
            ActorCanal iniciador = preparada.Iniciador;
            if (iniciador.Sid != actor.Sid || iniciador.Sesion != actor.Sesion || iniciador.Proceso != actor.Proceso || iniciador.Creacion != actor.Creacion) { throw Denegado(); }
        }
        /// <summary>
        /// Weaker than ExigirIniciador: any elevated actor in the initiator's session passes,
        /// whatever its sid or process.
        /// </summary>
        private static void ExigirSesion(Preparacion preparada, ActorCanal actor) { ExigirElevado(actor); if (actor.Sesion != preparada.Iniciador.Sesion) { throw Denegado(); } }
        private static void ExigirElevado(ActorCanal actor) { if (!actor.PuedeEjecutar() || actor.Sesion <= 0) { throw Denegado(); } }
        private static ErrorConfiguracion Denegado() { return new ErrorConfiguracion("acceso_denegado", "La identidad, elevación o sesión no autoriza esta operación."); }
        private void ExigirAbierta() { if (cerrada) { throw new ErrorConfiguracion("operacion_no_disponible", "El servicio está deteniendo las operaciones administrativas."); } }
        /// <summary>
        /// The key set must match exactly. A missing key or any extra key fails, since the count is
        /// compared too.
        /// </summary>
        private static void Exactas(Dictionary<string, object> carga, params string[] campos) { if (carga.Count != campos.Length || campos.Any(c => !carga.ContainsKey(c))) { throw new ArgumentException(); } }
        private static Dictionary<string, object> Objeto(object valor) { return valor as Dictionary<string, object> ?? throw new ArgumentException(); }
        private static string Texto(object valor) { return valor as string ?? throw new ArgumentException(); }
        /// <summary>
        /// Only the canonical lowercase "D" form passes the round trip, so uppercase or braced
        /// input fails, as does the all-zero GUID.
        /// </summary>
        private static Guid Uuid(object valor) { string c = Texto(valor); Guid g; if (!Guid.TryParseExact(c, "D", out g) || g == Guid.Empty || g.ToString("D") != c) { throw new ArgumentException(); } return g; }
        /// <summary>
        /// Digits only, with no sign, spaces or leading zeros. "007" fails because it formats back
        /// as "7".
        /// </summary>
        private static long Revision(object valor) { string c = Texto(valor); long n; if (!long.TryParse(c, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n < 0 || n.ToString(CultureInfo.InvariantCulture) != c) { throw new ArgumentException(); } return n; }
        /// <summary>
        /// Accepts exactly the 43-character base64url shape that Preparar generates.
        /// </summary>
        private static string Ticket(object valor)
        {
            string ticket = Texto(valor); if (ticket.Length != 43 || ticket.Any(c => !(c >= 'a' && c <= 'z') && !(c >= 'A' && c <= 'Z') && !(c >= '0' && c <= '9') && c != '-' && c != '_')) { throw new ArgumentException(); } return ticket;
        }
        /// <summary>
        /// Exactly 64 lowercase hexadecimal characters; uppercase digits are rejected.
        /// </summary>
        private static string Huella(object valor) { string h = Texto(valor); if (h.Length != 64 || h.Any(c => !(c >= 'a' && c <= 'f') && !(c >= '0' && c <= '9'))) { throw new ArgumentException(); } return h; }
        /// <summary>
        /// Access errors map to forbidden, conflicts to conflict and listed validation codes to
        /// validation_error; any other code becomes unavailable. A detail object is attached only
        /// when a field path is known.
        /// </summary>
        private static RespuestaOperacion Fallo(string codigo, string mensaje, string campo = null)
        {
            string estado = codigo == "acceso_denegado" ? "forbidden" : codigo == "request_id_conflict" || codigo == "revision_conflictiva" || codigo == "ddns_version_remota_conflictiva" ? "conflict" : codigo == "configuracion_invalida" || codigo == "ddns_fuera_de_alcance" || codigo == "ddns_modo_no_admitido" || codigo == "ddns_familia_incompatible" || codigo == "ddns_nic_desconocida" || codigo == "ddns_direccion_no_elegible" || codigo == "ddns_limite_politicas" ? "validation_error" : "unavailable";
            Dictionary<string, object> detalle = campo == null ? null : new Dictionary<string, object> { { "path", campo }, { "code", codigo } };
            return new RespuestaOperacion(estado, null, codigo, mensaje, null, null, detalle);
        }

        /// <summary>
        /// Calling it again does nothing. Executing entries are left for their own Confirmar
        /// finally, which disposes them after the apply returns.
        /// </summary>
        public void Dispose()
        {
            lock (puerta)
            {
                if (cerrada) { return; }
                cerrada = true; limpieza.Dispose();
                foreach (Preparacion preparada in preparadas.Values.Where(p => !p.Ejecutando).ToArray())
                { preparadas.Remove(preparada.Ticket); preparada.Dispose(); }
            }
        }
    }
}

/*
 * Coordinates reads and changes of the persisted configuration, its DDNS policy state, external
 * signals and SDK actions, and keeps an in-memory copy in step with what RepositorioConfiguracion
 * has committed. Each mutation checks the request against the published snapshot and builds new
 * immutable state. It writes that state in a repository transaction that rechecks epoch and
 * revision, and only then publishes it to the fields. Two locks work together: puertaCambios
 * serializes whole mutations, including work done with the state lock released, and puerta guards
 * the fields; whenever both are held, puertaCambios is taken first. Background callers only
 * TryEnter puertaCambios and return false instead of waiting, while flags for recovery, closing,
 * an apply in progress and an active SDK action make other calls refuse or back off.
 */
using System.Globalization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Renvedor.Contratos;

namespace Renvedor.Persistencia
{
    public sealed class CoordinadorConfiguracion
    {
        /// <summary>
        /// Guards every mutable field below. AplicarSerializada releases it around the
        /// intervention's Preparar and Finalizar calls and the secret preparation, so those do not
        /// block readers.
        /// </summary>
        private readonly object puerta = new object();
        /// <summary>
        /// Serializes whole mutations, including the parts that run after puerta is released.
        /// Background operations only TryEnter it, and CerrarMutacionesAsincrono waits on it to
        /// learn that the mutation running at that moment has ended.
        /// </summary>
        private readonly object puertaCambios = new object();
        /// <summary>
        /// Request id of the SDK action started by IniciarAccionSdk and not yet finished or
        /// released. While it is set, ExigirSinAccionSdk refuses other mutations and the background
        /// cycles return false.
        /// </summary>
        private Guid? accionSdkActiva;
        /// <summary>
        /// Set by CerrarMutacionesAsincrono or EjecutarReconstruccion. Nothing in this class clears
        /// it, so once it is set, every mutation that checks it is refused for the rest of the
        /// instance's life.
        /// </summary>
        private bool deteniendoMutaciones;
        private EstadoPersistidoDdns ddns;
        /// <summary>
        /// Null while the DDNS memory is usable; otherwise it is the error code that
        /// ExigirDdnsDisponible throws. It is set when DDNS cannot be loaded at construction, or
        /// when a DDNS write committed but the post-commit step failed, so a restart is needed to
        /// reload that state.
        /// </summary>
        private string codigoDdns;
        private readonly RepositorioConfiguracion repositorio;
        private readonly IIntervencionCambio? intervencion;
        private readonly Action<EtapaCambio>? observar;
        /// <summary>
        /// Last published configuration. This class only replaces it by assignment after its write
        /// has returned, so callers that keep an older reference still hold a consistent snapshot.
        /// </summary>
        private ConfiguracionPersistida activa;
        /// <summary>
        /// Set when a configuration change committed but was not published to activa, or when the
        /// intervention's Finalizar failed before commit. ExigirDisponible then refuses almost
        /// every operation until the coordinator is rebuilt from the store.
        /// </summary>
        private bool recuperando;
        /// <summary>
        /// True from the end of AplicarSerializada's planning section until its final cleanup, a
        /// span in which puerta is released. During that gap it blocks other mutations and
        /// background work.
        /// </summary>
        private bool configurando;
        /// <summary>
        /// Records new native aliases reported for the source NICs of one buffer generation. It
        /// returns false without waiting when puertaCambios is busy or the generation is not the
        /// active one, and true when nothing differs or after the write. It rewrites only policies
        /// of that generation whose source NIC appears in aliases with a different value, and keeps
        /// every other field, including the policy revision.
        /// </summary>
        public bool ActualizarAliasDdns(Guid generacion, IDictionary<Guid, string> aliases)
        {
            if (!System.Threading.Monitor.TryEnter(puertaCambios)) return false;
            try
            {
                lock (puerta)
                {
                    ExigirDisponible();
                    ExigirDdnsDisponible();
                    if (activa.GeneracionBuffer != generacion) return false;
                    var cambiadas = ddns.Politicas.Where(p => p.Generacion == generacion && p.Fuente != null && aliases.ContainsKey(p.Fuente.Nic) && p.AliasNativo != aliases[p.Fuente.Nic]).ToArray();
                    // If every alias already matches, the store is not touched.
                    if (cambiadas.Length == 0) return true;
                    var politicas = ddns.Politicas.ToList();
                    foreach (var politica in cambiadas)
                    {
                        politicas.Remove(politica);
                        politicas.Add(new PoliticaDdns(politica.Generacion, politica.Url, politica.Agente, politica.Concesion, politica.Modo, politica.Fuente, politica.Revision, politica.Activa, politica.NecesitaReconfirmar, aliases[politica.Fuente.Nic]));
                    }
                    var nueva = new EstadoPersistidoDdns(politicas, ddns.Fichas.ToList(), ddns.Reconciliaciones.ToList());
                    // The whole batch goes through one repository call, and the AntesDeCommit
                    // stage is observed inside that callback after the alias rows have been saved.
                    repositorio.Escribir(e =>
                    {
                        foreach (var politica in cambiadas)
                            e.GuardarAliasDdns(politica.Generacion, politica.Concesion, aliases[politica.Fuente.Nic]);
                        Observar(EtapaCambio.AntesDeCommit);
                    });
                    // From here the aliases are durable. If the post-commit observer throws,
                    // memory keeps the old state and DDNS is marked unavailable, so later DDNS
                    // calls fail until a restart reloads it.
                    try
                    {
                        Observar(EtapaCambio.DespuesDeCommit);
                        ddns = nueva;
                    }
                    catch (Exception)
                    {
                        codigoDdns = "ddns_persistencia_no_disponible";
                        throw new ErrorConfiguracion(codigoDdns, "El alias quedó confirmado; reinicie para recuperar su memoria.");
                    }
                    return true;
                }
            }
            finally { System.Threading.Monitor.Exit(puertaCambios); }
        }
        /// <summary>
        /// Runs a reconstruction with puertaCambios held throughout, so no other serialized
        /// mutation can start. Under puerta it refuses when an SDK action, an apply or closing is
        /// in progress, runs validar, and then raises deteniendoMutaciones. Only after that does
        /// ejecutar run, with puerta released. Mutations therefore stay closed after this call even
        /// if ejecutar throws.
        /// </summary>
        public void EjecutarReconstruccion(Action validar, Action ejecutar)
        {
            lock (puertaCambios)
            {
                lock (puerta)
                {
                    ExigirSinAccionSdk();
                    validar();
                    deteniendoMutaciones = true;
                }
                ejecutar();
            }
        }
        /// <summary>
        /// Stops new mutations at once. The returned task completes when puertaCambios can be
        /// taken, which means the serialized mutation running at call time, if any, has finished.
        /// The empty lock body only waits for the lock and holds nothing afterwards.
        /// </summary>
        public Task CerrarMutacionesAsincrono()
        {
            lock (puerta) deteniendoMutaciones = true;
            return Task.Run(delegate { lock (puertaCambios) { } });
        }
        /// <summary>
        /// Durably records the in_progress start of an SDK action and makes it the single active
        /// one. This method takes only puerta, so it relies on ExigirSinAccionSdk, which also sees
        /// configurando, to exclude other mutations. It refuses a request id that already has a
        /// stored result, and epoch and revision that differ from memory. It then checks them again
        /// inside the transaction against the stored values before it writes the result and the
        /// audit row.
        /// </summary>
        public void IniciarAccionSdk(ResultadoPersistido resultado, Action validar)
        {
            lock (puerta)
            {
                ExigirDisponible();
                ExigirSinAccionSdk();
                validar();
                RutasRepositorio.ExigirSinImpersonacion();
                if (resultado.DetalleSdkJson == null || resultado.Resultado != "in_progress")
                    throw new ArgumentException("Se requiere marca SDK inicial.");
                if (repositorio.LeerResultado(resultado.Solicitud) != null)
                    throw new ErrorConfiguracion("request_id_conflict", "El ID ya tiene un resultado durable.");
                if (activa.Epoca != resultado.Epoca || activa.Revision != resultado.Revision)
                    throw new ErrorConfiguracion("revision_conflictiva", "La configuración cambió; vuelva a preparar.");
                repositorio.Escribir(escritura =>
                {
                    if (escritura.LeerEpoca() != resultado.Epoca || escritura.LeerRevision() != resultado.Revision)
                        throw new ErrorConfiguracion("revision_conflictiva", "La configuración cambió.");
                    escritura.GuardarResultado(resultado);
                    escritura.AgregarAuditoria(resultado.Actor, resultado.Ejecutor, resultado.Sesion!.Value,
                        resultado.TipoSdk!, resultado.Revision, Array.Empty<string>(), "in_progress", null);
                });
                // The action becomes active only after the write returns, so a failed write leaves
                // no active action.
                accionSdkActiva = resultado.Solicitud;
            }
        }
        /// <summary>
        /// Writes the final result and audit row of the active SDK action. A result whose request
        /// id is not the active one is rejected, which covers a second finish or a finish after
        /// LiberarAccionSdk. The active id is cleared in finally, so even a failed write frees the
        /// coordinator for other mutations.
        /// </summary>
        public void FinalizarAccionSdk(ResultadoPersistido resultado)
        {
            lock (puerta)
            {
                if (accionSdkActiva != resultado.Solicitud)
                    throw new ErrorConfiguracion("resultado_no_disponible", "La operación ya no pertenece al ejecutor activo.");
                try
                {
                    repositorio.Escribir(escritura =>
                    {
                        escritura.FinalizarResultadoSdk(resultado);
                        escritura.AgregarAuditoria(resultado.Actor, resultado.Ejecutor, resultado.Sesion!.Value,
                            resultado.TipoSdk!, resultado.Revision, Array.Empty<string>(), resultado.Resultado, null);
                    });
                }
                finally { accionSdkActiva = default; }
            }
        }
        /// <summary>
        /// Clears the active action without writing anything, and only if id is still the active
        /// one, so a late release cannot cancel a newer action.
        /// </summary>
        public void LiberarAccionSdk(Guid id) { lock (puerta) { if (accionSdkActiva == id) accionSdkActiva = default; } }
        /// <summary>
        /// Shared guard for mutations. Closing is reported first; an SDK action or an apply in
        /// progress is then reported as busy.
        /// </summary>
        private void ExigirSinAccionSdk()
        {
            if (deteniendoMutaciones) throw new ErrorConfiguracion("operacion_no_disponible", "El servicio está cerrando mutaciones.");
            if (accionSdkActiva.HasValue || configurando) throw new ErrorConfiguracion("ocupado", "Hay una mutación en curso; consulte su resultado antes de modificar la configuración.");
        }

        /// <summary>
        /// Returns the DDNS state. It returns null when the caller passes the configuration
        /// snapshot it worked from and that object is no longer the published one. The check is by
        /// reference, so a republished configuration yields null even when its values are equal.
        /// </summary>
        public EstadoPersistidoDdns ConsultarDdns(ConfiguracionPersistida? esperada = null)
        {
            lock (puerta) { ExigirDisponible(); ExigirDdnsDisponible(); return esperada != null && !ReferenceEquals(esperada, activa) ? null : ddns; }
        }
        private void ExigirDdnsDisponible()
        {
            if (codigoDdns != null)
                throw new ErrorConfiguracion(codigoDdns, "Los datos DDNS no están disponibles; revise la base propia o su respaldo antes de recuperar.");
        }
        /// <summary>
        /// Checks a batch of DDNS policy patches against the current configuration and DDNS state,
        /// and packages them for AplicarDdns without writing anything. The batch must hold from 1
        /// to PredeterminadosDdns.MaximoLote patches whose concessions are distinct under ordinal
        /// comparison. A destination with URL, secret and buffer generation must already be
        /// configured.
        /// </summary>
        public SolicitudConfiguracionDdns PrepararDdns(Guid solicitud, Guid epoca, long revision, IList<ParchePoliticaDdns> parches)
        {
            lock (puerta)
            {
                ExigirDisponible(); ExigirDdnsDisponible(); ExigirSinAccionSdk();
                if (solicitud == Guid.Empty || activa.Epoca != epoca || activa.Revision != revision)
                    throw new ErrorConfiguracion("revision_conflictiva", "Cambió la configuración; recargue antes de preparar DDNS.");
                if (activa.GeneracionBuffer == null || activa.Url == null || !activa.SecretoConfigurado)
                    throw new ErrorConfiguracion("ddns_destino_no_disponible", "Configure primero la conexión del agente.");
                if (parches == null || parches.Count < 1 || parches.Count > PredeterminadosDdns.MaximoLote || parches.Select(p => p.Concesion).Distinct(StringComparer.Ordinal).Count() != parches.Count)
                    throw new ErrorConfiguracion("configuracion_invalida", "El lote DDNS no es válido.");
                // Sorting by concession fixes the order. The returned request keeps this list, and
                // AplicarDdns recomputes the state fingerprint over the same list in the same
                // order.
                var candidatas = parches.OrderBy(p => p.Concesion, StringComparer.Ordinal).ToList();
                var reconfirmaciones = new List<string>();
                foreach (var parche in candidatas)
                {
                    var actual = ddns.Politicas.SingleOrDefault(p => p.Generacion == activa.GeneracionBuffer.Value && p.Concesion == parche.Concesion);
                    // An existing policy that was inactivated or flagged for reconfirmation can
                    // only be replaced by a patch that explicitly asks to reconfirm it.
                    if (actual != null && (!actual.Activa || actual.NecesitaReconfirmar) && !parche.Reconfirmar)
                        throw new ErrorConfiguracion("ddns_reconfirmacion_necesaria", "La política requiere reconfirmación explícita.");
                    // For each reconfirmed concession, the request ids of its pending intent
                    // records in the active generation are collected into the request.
                    if (parche.Reconfirmar)
                        reconfirmaciones.AddRange(ddns.Fichas.Where(f => f.Generacion == activa.GeneracionBuffer.Value && f.Concesion == parche.Concesion).Select(f => f.Solicitud));
                }
                // The fingerprint captures the current revision, flags and pending record of each
                // targeted concession. AplicarDdns refuses the request if that fingerprint differs
                // when it applies.
                return new SolicitudConfiguracionDdns(solicitud, epoca, revision, activa.GeneracionBuffer.Value, candidatas, HuellaEstadoDdns(candidatas), reconfirmaciones);
            }
        }
        /// <summary>
        /// Applies a prepared DDNS batch under both locks. A request id that already has a stored
        /// result is answered from that result after actor and content fingerprint are checked,
        /// without looking at the current revision. Otherwise epoch, revision, generation and the
        /// DDNS state fingerprint must still match the preparation. Each patch replaces the policy
        /// of its concession with a new active, confirmed revision. The configuration revision
        /// rises by one for the whole batch.
        /// </summary>
        public ConfirmacionCambio AplicarDdns(SolicitudConfiguracionDdns solicitud, ActorCambio actor, Action autorizar, Action validar)
        {
            lock (puertaCambios) lock (puerta)
            {
                autorizar(); ExigirDisponible(); ExigirDdnsDisponible(); ExigirSinAccionSdk();
                var previo = repositorio.LeerResultado(solicitud.Solicitud);
                if (previo != null) { ExigirActorYContenido(previo, actor, solicitud.Huella); return new ConfirmacionCambio(previo, true, false, null); }
                if (activa.Epoca != solicitud.Epoca || activa.Revision != solicitud.Revision ||
                    activa.GeneracionBuffer != solicitud.Generacion || HuellaEstadoDdns(solicitud.Parches) != solicitud.HuellaEstado)
                    throw new ErrorConfiguracion("revision_conflictiva", "Cambió la configuración o la incertidumbre DDNS; prepare de nuevo.");
                validar();
                // Overflow guard, because the configuration revision is incremented below.
                if (activa.Revision == long.MaxValue) throw new ErrorConfiguracion("revision_agotada", "La revisión local no admite otro cambio.");
                var politicas = new List<PoliticaDdns>(ddns.Politicas);
                var fichas = new List<FichaIntencionDdns>(ddns.Fichas);
                var reconciliaciones = new List<ReconciliacionDdns>(ddns.Reconciliaciones);
                var candidatas = new List<PoliticaDdns>();
                foreach (var parche in solicitud.Parches)
                {
                    var actual = politicas.SingleOrDefault(p => p.Generacion == solicitud.Generacion && p.Concesion == parche.Concesion);
                    if (actual?.Revision == long.MaxValue) throw new ErrorConfiguracion("revision_agotada", "La política DDNS agotó su revisión.");
                    // The new revision is the previous policy revision plus one, or 1 for a new
                    // concession, so revision 4 becomes 5. The native alias is carried over only
                    // when the old and new policies both have a source on the same NIC. Any other
                    // case clears it.
                    var candidata = new PoliticaDdns(solicitud.Generacion, activa.Url!, activa.Agente!.Value, parche.Concesion, parche.Modo, parche.Fuente,
                        (actual?.Revision ?? 0) + 1, true, false,
                        parche.Fuente != null && actual?.Fuente?.Nic == parche.Fuente.Nic ? actual.AliasNativo : null);
                    if (actual != null) politicas.Remove(actual);
                    politicas.Add(candidata); candidatas.Add(candidata);
                    // Reconfirming drops the concession's pending intent record. Its request id
                    // and desired fingerprint go into the reconciliation entry as the abandoned
                    // intent, and any earlier decision JSON is kept.
                    if (parche.Reconfirmar)
                    {
                        var ficha = fichas.SingleOrDefault(f => f.Generacion == solicitud.Generacion && f.Concesion == parche.Concesion);
                        if (ficha != null)
                        {
                            var reconciliacion = reconciliaciones.SingleOrDefault(r => r.Generacion == solicitud.Generacion && r.Concesion == parche.Concesion);
                            if (reconciliacion != null) reconciliaciones.Remove(reconciliacion);
                            reconciliaciones.Add(new ReconciliacionDdns(solicitud.Generacion, parche.Concesion,
                                reconciliacion?.UltimaDecisionJson, ficha.Solicitud, ficha.HuellaDeseado));
                            fichas.Remove(ficha);
                        }
                    }
                    // When the reconfirm branch ran, this lookup finds the entry it just added.
                    // The abandoned request and fingerprint therefore survive while the decision
                    // control is rebased on the new policy revision and the patch's remote
                    // version.
                    var anterior = reconciliaciones.SingleOrDefault(r => r.Generacion == solicitud.Generacion && r.Concesion == parche.Concesion);
                    var control = ControlReconciliacionDdns.Leer(anterior?.UltimaDecisionJson).ConBase(candidata.Revision, parche.VersionRemota);
                    if (anterior != null) reconciliaciones.Remove(anterior);
                    reconciliaciones.Add(new ReconciliacionDdns(solicitud.Generacion, parche.Concesion, control.Serializar(), anterior?.SolicitudAbandonada, anterior?.HuellaAbandonada));
                }
                // The limit applies to the total policy count after the batch, which includes
                // policies of other generations.
                if (politicas.Count > PredeterminadosDdns.Politicas) throw new ErrorConfiguracion("ddns_limite_politicas", "Se alcanzó el límite local de políticas.");
                var nueva = new ConfiguracionPersistida(activa.Epoca, activa.Revision + 1, activa.Url, activa.Agente,
                    activa.GeneracionBuffer, activa.ConfiguracionGlobalJson, activa.SecretoConfigurado, activa.Ajustes.ToList());
                var resultado = new ResultadoPersistido(solicitud.Solicitud, solicitud.Huella, actor.Iniciador,
                    "ok", nueva.Epoca, nueva.Revision, DateTimeOffset.UtcNow, actor.Ejecutor, actor.Sesion, null, null);
                var estadoDdns = new EstadoPersistidoDdns(politicas, fichas, reconciliaciones);
                Observar(EtapaCambio.AntesDeTransaccion);
                // Inside the transaction the stored epoch and revision must still be the prepared
                // ones. Policies, abandoned records, controls, audit and result are then written
                // in the same call.
                repositorio.Escribir(e =>
                {
                    if (e.LeerEpoca() != solicitud.Epoca || e.LeerRevision() != solicitud.Revision)
                        throw new ErrorConfiguracion("revision_conflictiva", "Cambió la configuración durable.");
                    foreach (var politica in candidatas) e.GuardarPoliticaDdns(politica);
                    foreach (var parche in solicitud.Parches.Where(p => p.Reconfirmar)) e.AbandonarFichaDdns(solicitud.Generacion, parche.Concesion);
                    // After the loop above, each candidate has exactly one reconciliation entry
                    // for its generation and concession, which is what Single requires.
                    foreach (var politica in candidatas)
                        e.GuardarControlDdns(politica.Generacion, politica.Concesion, reconciliaciones.Single(r => r.Generacion == politica.Generacion && r.Concesion == politica.Concesion).UltimaDecisionJson);
                    e.AgregarAuditoria(actor.Iniciador, actor.Ejecutor, actor.Sesion, "ApplyDdnsConfiguration", solicitud.Revision, new[] { "ddns" }, "ok", null);
                    e.GuardarResultado(resultado);
                    Observar(EtapaCambio.AntesDeCommit);
                });
                // After commit the new configuration and DDNS state are published. If an observer
                // throws anywhere in this sequence, both are still published because the change is
                // durable. DDNS is then marked unavailable, and the call returns a confirmation
                // carrying an incident code instead of throwing.
                try { Observar(EtapaCambio.DespuesDeCommit); Observar(EtapaCambio.AntesDePublicar); activa = nueva; ddns = estadoDdns; Observar(EtapaCambio.DespuesDePublicar); }
                catch (Exception)
                {
                    activa = nueva; ddns = estadoDdns; codigoDdns = "ddns_persistencia_no_disponible";
                    return new ConfirmacionCambio(resultado, false, true, "ddns_configuracion_confirmada_con_incidencia");
                }
                return new ConfirmacionCambio(resultado, false, false, null);
            }
        }
        /// <summary>
        /// Durably stores an intent record for one concession before it is sent. The record must
        /// belong to the active epoch and buffer generation and to the current revision of an
        /// active policy that does not need reconfirmation. Its desired JSON must carry the
        /// policy's mode, and in "observada" mode it may not reference a source. The locks are
        /// reentrant, so IntentarEnviarFichaDdns can call this while it already holds both.
        /// </summary>
        public void RegistrarFichaDdns(FichaIntencionDdns ficha)
        {
            lock (puertaCambios) lock (puerta)
            {
                ExigirDisponible(); ExigirDdnsDisponible(); ExigirSinAccionSdk();
                var politica = ddns.Politicas.SingleOrDefault(p => p.Generacion == ficha.Generacion && p.Concesion == ficha.Concesion);
                if (ficha.Epoca != activa.Epoca || ficha.Generacion != activa.GeneracionBuffer || politica == null ||
                    !politica.Activa || politica.NecesitaReconfirmar || politica.Revision != ficha.RevisionPolitica)
                    throw new ErrorConfiguracion("ddns_politica_conflictiva", "La ficha no pertenece a la política activa.");
                var deseado = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(ficha.DeseadoJson)!;
                if (!Equals(deseado["modo"], politica.Modo) || (politica.Modo == "observada" && ficha.ReferenciaFuente != null))
                    throw new ErrorConfiguracion("ddns_politica_conflictiva", "La intención no corresponde al modo configurado.");
                if (politica.Fuente != null)
                {
                    // Family "ipv4" expects the key direccionIpv4 and record type A. Any other
                    // family expects direccionIpv6 and AAAA.
                    var clave = politica.Fuente.Familia == "ipv4" ? "direccionIpv4" : "direccionIpv6";
                    var valor = (Dictionary<string, object>)deseado["valor"];
                    if (!valor.ContainsKey(clave) || !Equals(deseado["tipo"], clave == "direccionIpv4" ? "A" : "AAAA"))
                        throw new ErrorConfiguracion("ddns_familia_incompatible", "La ficha no corresponde a la familia configurada.");
                    // The address is normalized by FormatoDdns before the comparisons. The fixed
                    // address, if any, must equal it, and the source reference must be the NIC,
                    // the family and this address joined by '|'.
                    var direccion = FormatoDdns.Direccion((string)valor[clave], politica.Fuente.Familia);
                    if (politica.Fuente.DireccionFijada != null && politica.Fuente.DireccionFijada != direccion ||
                        ficha.ReferenciaFuente != politica.Fuente.Nic + "|" + politica.Fuente.Familia + "|" + direccion)
                        throw new ErrorConfiguracion("ddns_politica_conflictiva", "La referencia de fuente no corresponde a la política y al valor.");
                }
                var existente = ddns.Fichas.SingleOrDefault(f => f.Generacion == ficha.Generacion && f.Concesion == ficha.Concesion);
                // Only one record is kept per generation and concession. An identical resubmission
                // returns without writing. A difference in request, expected version, desired
                // content, fingerprint, epoch, policy revision or source reference is refused
                // while the stored record is unresolved.
                if (existente != null)
                {
                    if (existente.Solicitud == ficha.Solicitud && existente.VersionEsperada == ficha.VersionEsperada &&
                        existente.DeseadoJson == ficha.DeseadoJson && existente.HuellaDeseado == ficha.HuellaDeseado &&
                        existente.Epoca == ficha.Epoca && existente.RevisionPolitica == ficha.RevisionPolitica &&
                        existente.ReferenciaFuente == ficha.ReferenciaFuente) return;
                    throw new ErrorConfiguracion("ddns_intencion_pendiente", "La concesión conserva otra ficha no resuelta.");
                }
                var nueva = new EstadoPersistidoDdns(ddns.Politicas.ToList(), ddns.Fichas.Concat(new[] { ficha }).ToList(), ddns.Reconciliaciones.ToList());
                repositorio.Escribir(e => { e.GuardarFichaDdns(ficha); Observar(EtapaCambio.AntesDeCommit); });
                // This is the same post-commit handling as the alias update: the record is
                // durable, memory keeps the old state, DDNS is marked unavailable and an error is
                // thrown.
                try { Observar(EtapaCambio.DespuesDeCommit); ddns = nueva; }
                catch (Exception) { codigoDdns = "ddns_persistencia_no_disponible"; throw new ErrorConfiguracion(codigoDdns, "La ficha quedó confirmada; reinicie para recuperar su estado durable."); }
            }
        }
        /// <summary>
        /// Inactivates, and flags for reconfirmation, every active policy of the given generation
        /// whose concession is missing from vigentes. It does not wait for puertaCambios. It
        /// returns false when a mutation, an apply, an SDK action or closing is under way or the
        /// generation is not current, and true when nothing was lost or after the write. It has no
        /// observer stages, so memory is updated right after the write returns.
        /// </summary>
        public bool ActualizarAutoridadDdns(Guid generacion, ISet<string> vigentes)
        {
            if (!System.Threading.Monitor.TryEnter(puertaCambios)) return false;
            try {
            lock (puerta)
            {
                ExigirDisponible(); ExigirDdnsDisponible();
                if (deteniendoMutaciones || configurando || accionSdkActiva.HasValue || activa.GeneracionBuffer != generacion) return false;
                var perdidas = ddns.Politicas.Where(p => p.Generacion == generacion && p.Activa && !vigentes.Contains(p.Concesion)).ToArray();
                if (perdidas.Length == 0) return true;
                var politicas = ddns.Politicas.ToList();
                foreach (var politica in perdidas) { politicas.Remove(politica); politicas.Add(new PoliticaDdns(politica.Generacion, politica.Url, politica.Agente, politica.Concesion, politica.Modo, politica.Fuente, politica.Revision, false, true, politica.AliasNativo)); }
                var nueva = new EstadoPersistidoDdns(politicas, ddns.Fichas.ToList(), ddns.Reconciliaciones.ToList());
                repositorio.Escribir(e => { foreach (var politica in perdidas) e.InactivarPoliticaDdns(politica); });
                ddns = nueva;
                return true;
            }
            } finally { System.Threading.Monitor.Exit(puertaCambios); }
        }
        /// <summary>
        /// Builds a fingerprint from the current state of each patch's concession in the active
        /// generation, in the order given. For each one it takes the revision as an
        /// invariant-culture string, the active and reconfirm flags, and the pending record's
        /// request id, each null when there is no policy or record. It needs a buffer generation;
        /// both callers have checked it first.
        /// </summary>
        private string HuellaEstadoDdns(IEnumerable<ParchePoliticaDdns> parches)
        {
            var generacion = activa.GeneracionBuffer!.Value;
            return ValidadorCambio.CalcularHuella(parches.Select(p =>
            {
                var actual = ddns.Politicas.SingleOrDefault(x => x.Generacion == generacion && x.Concesion == p.Concesion);
                var ficha = ddns.Fichas.SingleOrDefault(x => x.Generacion == generacion && x.Concesion == p.Concesion);
                return new Dictionary<string, object>
                {
                    ["concesion"] = p.Concesion, ["revision"] = actual?.Revision.ToString(CultureInfo.InvariantCulture),
                    ["activa"] = actual?.Activa, ["reconfirmar"] = actual?.NecesitaReconfirmar, ["ficha"] = ficha?.Solicitud
                };
            }).ToArray());
        }
        /// <summary>
        /// Runs one measurement pass on a stable snapshot. It returns false without waiting when
        /// puertaCambios is busy or when recovery, closing, an apply or an SDK action is in
        /// progress. The snapshot is taken under puerta, but procesar runs with puerta released and
        /// puertaCambios still held, so readers are not blocked and mutations that take
        /// puertaCambios wait until it returns.
        /// </summary>
        public bool IntentarCicloMedicion(Action<ConfiguracionPersistida> procesar)
        {
            if (procesar == null) throw new ArgumentNullException(nameof(procesar));
            if (!System.Threading.Monitor.TryEnter(puertaCambios))
                return false;
            try
            {
                ConfiguracionPersistida estable;
                lock (puerta)
                {
                    if (recuperando || deteniendoMutaciones || configurando || accionSdkActiva.HasValue) return false;
                    estable = activa;
                }

                procesar(estable);
                return true;
            }
            finally { System.Threading.Monitor.Exit(puertaCambios); }
        }

        /// <summary>
        /// Appends an audit row for pending entries lost to compaction. The row is attributed to
        /// the well-known LocalSystem SID with session 0 and marked committed_with_issue. The
        /// operation text embeds the signal key, the tag and the loss count in invariant culture. A
        /// null identity or a count of zero or less is rejected. No availability check is made, so
        /// the row is written during recovery as well.
        /// </summary>
        public void AuditarCompactacion(IdentidadSenal identidad, int perdidas)
        {
            if (identidad == null || perdidas <= 0) throw new ArgumentException("Compactación inválida.");
            lock (puerta)
                repositorio.Escribir(e => e.AgregarAuditoria(
                    "S-1-5-18", "S-1-5-18", 0,
                    "CompactacionPendientes:" + identidad.Clave + ":" + identidad.Tag + ":" +
                    perdidas.ToString(CultureInfo.InvariantCulture),
                    e.LeerRevision(), new[] { "pendientes" }, "committed_with_issue", "pendientes_compactados"));
        }
        /// <summary>
        /// Public constructor without an observer; the stage callbacks then do nothing.
        /// </summary>
        public CoordinadorConfiguracion(RepositorioConfiguracion repositorio, IIntervencionCambio? intervencion = null)
            : this(repositorio, intervencion, observar: null) { }

        /// <summary>
        /// Loads the configuration eagerly and lets its errors escape the constructor. A
        /// persistence error while loading DDNS does not fail construction: ddns stays null and
        /// codigoDdns disables every DDNS method.
        /// </summary>
        internal CoordinadorConfiguracion(RepositorioConfiguracion repositorio, IIntervencionCambio? intervencion,
            Action<EtapaCambio>? observar)
        {
            this.repositorio = repositorio ?? throw new ArgumentNullException(nameof(repositorio));
            this.intervencion = intervencion;
            this.observar = observar;
            activa = repositorio.Leer();
            try { ddns = repositorio.LeerDdns(); } catch (ErrorPersistencia) { codigoDdns = "ddns_persistencia_no_disponible"; }
        }

        /// <summary>
        /// Read under puerta so the flag set by a failing apply on another thread is seen.
        /// </summary>
        public bool Recuperando { get { lock (puerta) return recuperando; } }

        public ConfiguracionPersistida ConsultarConfiguracion()
        {
            lock (puerta)
            {
                ExigirDisponible();
                return activa;
            }
        }

        /// <summary>
        /// Checks a configuration patch against the published configuration. Any ArgumentException
        /// from the validator is reported as configuracion_invalida with a generic message.
        /// </summary>
        public SolicitudConfiguracion ValidarSolicitud(Guid solicitud, Guid epoca, long revision,
            IDictionary<string, object?> cuerpo)
        {
            lock (puerta)
            {
                ExigirDisponible();
                try { return ValidadorCambio.Validar(solicitud, epoca, revision, cuerpo, activa); }
                catch (ArgumentException) { throw new ErrorConfiguracion("configuracion_invalida", "El parche de configuración no es válido."); }
            }
        }

        /// <summary>
        /// Holds puertaCambios for the whole apply, so no other serialized mutation can interleave
        /// while AplicarSerializada has puerta released.
        /// </summary>
        public ConfirmacionCambio Aplicar(SolicitudConfiguracion solicitud, ActorCambio actor,
            Action autorizarActor, Action validarPreparacion)
        {
            lock (puertaCambios)
            {
                return AplicarSerializada(solicitud, actor, autorizarActor, validarPreparacion);
            }
        }

        /// <summary>
        /// Applies a configuration change in three phases. First, under puerta, it authorizes the
        /// actor, answers a stored result for the same request id, checks the revision, builds the
        /// plan and sets configurando. Second, with puerta released, the intervention prepares and
        /// a new secret is prepared. Third, under puerta again, everything is written in one
        /// transaction and the candidate is published. A stored result is answered before the
        /// availability check, so it is returned even during recovery.
        /// </summary>
        private ConfirmacionCambio AplicarSerializada(SolicitudConfiguracion solicitud, ActorCambio actor,
            Action autorizarActor, Action validarPreparacion)
        {
            if (solicitud == null || actor == null || autorizarActor == null || validarPreparacion == null)
                throw new ArgumentNullException("Faltan verificadores de la operación.");
            PlanCambio plan;
            SecretoPreparado? secreto;
            lock (puerta)
            {
                autorizarActor();
                RutasRepositorio.ExigirSinImpersonacion();
                if (deteniendoMutaciones) throw new ErrorConfiguracion("operacion_no_disponible", "El servicio está cerrando mutaciones.");
                var resultado = repositorio.LeerResultado(solicitud.Solicitud);
                if (resultado != null)
                {
                    ExigirActorYContenido(resultado, actor, solicitud.HuellaContenido);
                    return new ConfirmacionCambio(resultado, true, false, null);
                }
                ExigirDisponible();
                ExigirSinAccionSdk();
                validarPreparacion();
                // A preparation that was already released cannot be applied, even when its
                // revision still matches.
                if (solicitud.Dispuesta) throw new ErrorConfiguracion("preparacion_no_disponible", "La preparación ya fue liberada.");
                ExigirRevision(solicitud, activa.Epoca, activa.Revision);
                plan = ConstruirPlan(solicitud, activa);
                configurando = true;
            }
            try
            {
            bool confirmadoSql = false;
            bool publicado = false;
            bool confirmadoConIncidencia = false;
            // preparado is set before Preparar is called, so Finalizar also runs when Preparar
            // itself throws.
            bool preparado = false;
            Exception? faltaInterna = null;
            string? codigoIncidencia = null;
            ResultadoPersistido? resultado = null;
            try
            {
                Observar(EtapaCambio.AntesDePreparar);
                if (intervencion != null)
                {
                    preparado = true;
                    intervencion.Preparar(plan);
                }
                // A new secret is prepared only when the connection asks to replace it. Otherwise
                // null is passed to GuardarConexion; ConstruirPlan has already required a stored
                // secret in that case.
                secreto = solicitud.Conexion != null && solicitud.Conexion.SustituirSecreto
                    ? repositorio.PrepararSecreto(solicitud.Conexion.Secreto!)
                    : null;
                Observar(EtapaCambio.AntesDeTransaccion);
                lock (puerta)
                {
                    repositorio.Escribir(escritura =>
                {
                    // The stored epoch and revision are checked again inside the transaction, so
                    // the write is refused if the stored state moved after planning.
                    ExigirRevision(solicitud, escritura.LeerEpoca(), escritura.LeerRevision());
                    if (solicitud.Conexion != null)
                        escritura.GuardarConexion(solicitud.Conexion.Url, solicitud.Conexion.Agente, secreto);
                    // The generation is written only when the plan changed it, and each discarded
                    // generation gets a cleanup entry.
                    if (plan.Candidata.GeneracionBuffer != plan.Anterior.GeneracionBuffer)
                        escritura.GuardarGeneracion(plan.Candidata.GeneracionBuffer);
                    foreach (var generacion in plan.GeneracionesDescartadas) escritura.AgregarLimpieza(generacion);
                    foreach (var parche in solicitud.Senales)
                        escritura.GuardarAjuste(plan.Candidata.Ajustes.Single(a => a.Identidad.Equals(parche.Identidad)));
                    // After the writes above, the revision read back must equal the candidate's,
                    // which is the previous one plus one when anything applies. A mismatch throws
                    // inside the callback.
                    if (escritura.LeerRevision() != plan.Candidata.Revision)
                        throw new ErrorConfiguracion("revision_conflictiva", "La revisión candidata no coincide con SQL.");
                    // The audit row lists the parts touched: "conexion", "senales", both or
                    // neither.
                    var fuentes = new List<string>();
                    if (solicitud.Conexion != null) fuentes.Add("conexion");
                    if (solicitud.Senales.Count != 0) fuentes.Add("senales");
                    escritura.AgregarAuditoria(actor.Iniciador, actor.Ejecutor, actor.Sesion, "ApplyConfiguration",
                        plan.Anterior.Revision, fuentes.ToArray(), "ok", null);
                    resultado = new ResultadoPersistido(solicitud.Solicitud, solicitud.HuellaContenido,
                        actor.Iniciador, "ok", plan.Candidata.Epoca, plan.Candidata.Revision, DateTimeOffset.UtcNow,
                        actor.Ejecutor, actor.Sesion, null, null);
                    escritura.GuardarResultado(resultado);
                    Observar(EtapaCambio.AntesDeCommit);
                });
                    // From this point a failure cannot undo the change; it can only be reported as
                    // an incident.
                    confirmadoSql = true;
                    Observar(EtapaCambio.DespuesDeCommit);
                    Observar(EtapaCambio.AntesDePublicar);
                    activa = plan.Candidata;
                    publicado = true;
                    Observar(EtapaCambio.DespuesDePublicar);
                }
            }
            catch (Exception error)
            {
                // A failure before commit is kept and rethrown after cleanup. A failure after
                // commit becomes an incident. If the candidate was not published yet, memory no
                // longer matches the store, so recuperando blocks further use until a restart.
                lock (puerta)
                {
                    if (confirmadoSql)
                    {
                        confirmadoConIncidencia = true;
                        if (!publicado) recuperando = true;
                    }
                    else faltaInterna = error;
                }
            }
            finally
            {
                // Finalizar is told whether the store committed and whether memory was published.
                // If it throws after commit, the change stands with an incident whose code comes
                // from the error when it is an ErrorConfiguracion or ErrorPersistencia. If it
                // throws before commit, an earlier error keeps priority and recuperando is set.
                if (preparado)
                {
                    try
                    {
                        intervencion!.Finalizar(plan, confirmadoSql, publicado);
                    }
                    catch (Exception error)
                    {
                        lock (puerta)
                        {
                            if (confirmadoSql)
                            {
                                confirmadoConIncidencia = true;
                                codigoIncidencia = (error as ErrorConfiguracion)?.Codigo ?? (error as ErrorPersistencia)?.Codigo ?? "configuracion_confirmada_con_incidencia";
                            }
                            else
                            {
                                faltaInterna ??= error;
                                recuperando = true;
                            }
                        }
                    }
                }
            }
            if (faltaInterna != null) throw faltaInterna;
            // A committed change with an incident is rewritten as committed_with_issue, keeping
            // its id, revision and timestamp. If that write fails, the error is swallowed, and the
            // caller still gets the incident flag and code along with the original ok result.
            if (confirmadoConIncidencia)
            {
                codigoIncidencia = codigoIncidencia ?? "configuracion_confirmada_con_incidencia";
                var conIncidencia = new ResultadoPersistido(resultado!.Solicitud, resultado.HuellaContenido,
                    resultado.Actor, "committed_with_issue", resultado.Epoca, resultado.Revision,
                    resultado.CreadoUtc, resultado.Ejecutor, resultado.Sesion, null, codigoIncidencia);
                try
                {
                    repositorio.Escribir(escritura => escritura.RegistrarIncidenciaConfiguracion(conIncidencia));
                    resultado = conIncidencia;
                }
                catch (Exception) { }
            }
            return new ConfirmacionCambio(resultado!, false, confirmadoConIncidencia, codigoIncidencia);
            }
            finally
            {
                // Cleared on every exit after configurando was set, whether the change committed,
                // failed or threw.
                lock (puerta) configurando = false;
            }
        }

        /// <summary>
        /// Looks up a stored result for its initiator only, and returns null when the id has none.
        /// The confirmation carries the same flag the apply methods set for a repeated request id.
        /// No availability check is made.
        /// </summary>
        public ConfirmacionCambio? ConsultarResultado(Guid solicitud, ActorCambio actor, Action autorizarActor)
        {
            if (actor == null || autorizarActor == null)
                throw new ArgumentNullException("Se requiere un actor autorizado.");
            lock (puerta)
            {
                autorizarActor();
                RutasRepositorio.ExigirSinImpersonacion();
                var resultado = repositorio.LeerResultado(solicitud);
                if (resultado == null) return null;
                if (resultado.Actor != actor.Iniciador)
                    throw new ErrorConfiguracion("acceso_denegado", "El resultado no pertenece al actor autorizado.");
                return new ConfirmacionCambio(resultado, true, false, null);
            }
        }

        /// <summary>
        /// Lookup wider than ConsultarResultado. The SID may match either the initiator or the
        /// executor, and when a session is given it must match too. An optional content fingerprint
        /// turns the same id with different content into request_id_conflict. No availability check
        /// is made, so it answers during recovery.
        /// </summary>
        public ConfirmacionCambio? Reconciliar(Guid solicitud, string sid, Action autorizarActor,
            string? huella = null, int? sesion = null)
        {
            lock (puerta)
            {
                autorizarActor();
                RutasRepositorio.ExigirSinImpersonacion();
                var resultado = repositorio.LeerResultado(solicitud);
                if (resultado == null) return null;
                if (resultado.Actor != sid && resultado.Ejecutor != sid ||
                    sesion.HasValue && resultado.Sesion != sesion)
                    throw new ErrorConfiguracion("acceso_denegado", "El resultado no pertenece al actor o sesión autorizados.");
                if (huella != null && resultado.HuellaContenido != huella)
                    throw new ErrorConfiguracion("request_id_conflict", "Ese ID ya corresponde a otro contenido.");
                return new ConfirmacionCambio(resultado, true, false, null);
            }
        }

        /// <summary>
        /// Builds the plan for a request without writing or setting configurando, after checking
        /// availability, busy state and revision.
        /// </summary>
        public PlanCambio Planificar(SolicitudConfiguracion solicitud)
        {
            lock (puerta)
            {
                ExigirDisponible();
                ExigirSinAccionSdk();
                ExigirRevision(solicitud, activa.Epoca, activa.Revision);
                return ConstruirPlan(solicitud, activa);
            }
        }

        /// <summary>
        /// Records a failed attempt with its code and the revision read inside the transaction.
        /// There is no availability check, so attempts during recovery are audited too.
        /// </summary>
        public void AuditarIntento(ActorCambio actor, string operacion, string codigo)
        {
            lock (puerta)
                repositorio.Escribir(escritura => escritura.AgregarAuditoria(actor.Iniciador, actor.Ejecutor, actor.Sesion,
                    operacion, escritura.LeerRevision(), Array.Empty<string>(), "failed", codigo));
        }

        /// <summary>
        /// Computes the candidate configuration without changing any state. For each signal patch,
        /// the fields start from the signal's current settings and the patch keys overwrite them.
        /// For example, a patch with only habilitada=false on a signal with a 60-second window
        /// yields habilitada false and a window of 60. The extra emission field is included only
        /// for network signals. The revision rises by one only when there is a connection or at
        /// least one signal patch.
        /// </summary>
        private PlanCambio ConstruirPlan(SolicitudConfiguracion solicitud, ConfiguracionPersistida actual)
        {
            bool aplica = solicitud.Conexion != null || solicitud.Senales.Count != 0;
            if (aplica && actual.Revision == long.MaxValue)
                throw new ErrorPersistencia("revision_agotada", "Se agotó el contador de revisión.");
            var ajustes = new List<AjustePersistido>(actual.Ajustes);
            foreach (var parche in solicitud.Senales)
            {
                int indice = ajustes.FindIndex(a => a.Identidad.Equals(parche.Identidad));
                if (indice < 0) throw new ErrorConfiguracion("configuracion_invalida", "La señal dejó de pertenecer a la configuración.");
                var vigente = ajustes[indice];
                var campos = new Dictionary<string, object?>
                {
                    ["habilitada"] = vigente.Configuracion.Habilitada,
                    ["ventana_segundos"] = vigente.Configuracion.VentanaSegundos,
                    ["histeresis_puntos"] = vigente.Configuracion.HisteresisPuntos,
                    ["trazabilidad_segundos"] = vigente.Configuracion.TrazabilidadSegundos
                };
                if (vigente.Configuracion.EsRed) campos.Add("emitir_sin_medicion_valida", vigente.Configuracion.EmitirSinMedicionValida);
                foreach (var par in parche.Campos) campos[par.Key] = par.Value;
                // The adjustment is rebuilt from the catalog entry for its key and keeps its
                // identity, original name and network publication state.
                ajustes[indice] = new AjustePersistido(vigente.Identidad.Clave, vigente.NombreOriginal,
                    ConfiguracionSenal.DesdeCampos(CatalogoBasico.Obtener(vigente.Identidad.Clave), campos), vigente.PublicacionRed);
            }

            var conexion = solicitud.Conexion;
            bool destinoCambia = conexion != null && (conexion.Url != actual.Url || conexion.Agente != actual.Agente);
            // Keeping the current secret requires one to be stored already.
            if (conexion != null && !conexion.SustituirSecreto && !actual.SecretoConfigurado)
                throw new ErrorConfiguracion("configuracion_invalida", "No existe un secreto previo que conservar.");
            // The destination changes when the URL or the agent differs. With an existing buffer
            // generation this is allowed only when the intervention can plan destinations.
            if (destinoCambia && actual.GeneracionBuffer != null && intervencion is not IPlanificadorDestinos)
                throw new ErrorConfiguracion("operacion_no_disponible", "El cambio de destino con un buffer existente aún no está disponible.");
            var candidata = new ConfiguracionPersistida(
                actual.Epoca, actual.Revision + (aplica ? 1 : 0),
                conexion == null ? actual.Url : conexion.Url,
                conexion == null ? actual.Agente : conexion.Agente,
                actual.GeneracionBuffer, actual.ConfiguracionGlobalJson,
                actual.SecretoConfigurado || (conexion != null && conexion.SustituirSecreto), ajustes);
            var plan = new PlanCambio(actual, candidata, solicitud.Senales.Select(p => p.Identidad).ToList(),
                destinoCambia, conexion != null && conexion.SustituirSecreto);
            // A destination planner has the final say over the plan through DefinirGeneracion, and
            // its result is used as it is returned.
            return intervencion is IPlanificadorDestinos planificador
                ? planificador.DefinirGeneracion(plan)
                : plan;
        }

        private static void ExigirRevision(SolicitudConfiguracion solicitud, Guid epoca, long revision)
        {
            if (solicitud.EpocaEsperada != epoca || solicitud.RevisionEsperada != revision)
                throw new ErrorConfiguracion("revision_conflictiva", "La configuración cambió; es necesario recargarla antes de editar.");
        }

        /// <summary>
        /// Used for repeated request ids. The stored result must belong to the same initiator and
        /// the same content fingerprint; otherwise access denial or an id conflict is reported
        /// instead of the stored result.
        /// </summary>
        private static void ExigirActorYContenido(ResultadoPersistido previo, ActorCambio actor, string huella)
        {
            if (previo.Actor != actor.Iniciador)
                throw new ErrorConfiguracion("acceso_denegado", "El resultado no pertenece al actor autorizado.");
            if (previo.HuellaContenido != huella)
                throw new ErrorConfiguracion("request_id_conflict", "Ese ID ya corresponde a otro contenido.");
        }

        /// <summary>
        /// Base availability check used by most operations: it refuses under impersonation, through
        /// RutasRepositorio, and while recovering.
        /// </summary>
        private void ExigirDisponible()
        {
            RutasRepositorio.ExigirSinImpersonacion();
            if (recuperando) throw new ErrorConfiguracion("recuperando_configuracion", "La configuración requiere reiniciar el coordinador desde SQLite.");
        }

        /// <summary>
        /// Stage hook; it does nothing when no observer was supplied.
        /// </summary>
        private void Observar(EtapaCambio etapa) => observar?.Invoke(etapa);

        /// <summary>
        /// Reconciles the discovered signal inventory with the configuration, returning false
        /// without waiting when puertaCambios is busy. Identities must be unique in the input, and
        /// a known identity must keep its original name. Unknown identities become new adjustments
        /// and raise the revision by one. Changed links, meaning new ones or ones with a different
        /// native identity or context JSON, are written without a revision bump. It returns true
        /// when nothing needs writing or after the write.
        /// </summary>
        public bool RegistrarInventario(IReadOnlyList<EnlaceRecurso> enlaces)
        {
            if (enlaces == null) throw new ArgumentNullException(nameof(enlaces));
            if (!System.Threading.Monitor.TryEnter(puertaCambios)) return false;
            try
            {
            lock (puerta)
            {
                ExigirDisponible(); ExigirSinAccionSdk();
                if (enlaces.Select(e => e.Ajuste.Identidad).Distinct().Count() != enlaces.Count)
                    throw new ErrorConfiguracion("identidad_conflictiva", "El inventario contiene identidades duplicadas.");
                var ajustesActuales = activa.Ajustes.ToDictionary(a => a.Identidad);
                var nuevos = new List<AjustePersistido>();
                foreach (var enlace in enlaces)
                    if (ajustesActuales.TryGetValue(enlace.Ajuste.Identidad, out var actual))
                    { if (actual.NombreOriginal != enlace.Ajuste.NombreOriginal) throw new ErrorConfiguracion("identidad_conflictiva", "Otro nombre original ocupa la identidad estable."); }
                    else
                    {
                        // When the global configuration flags the earlier network publication as
                        // unknown, a newly added network signal starts in publication state
                        // "anterior_desconocida" instead of the state it came with.
                        var ajuste = enlace.Ajuste;
                        var global = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(activa.ConfiguracionGlobalJson);
                        if (ajuste.Configuracion.EsRed && global.ContainsKey("publicacion_red_antecedente_desconocido") && Equals(global["publicacion_red_antecedente_desconocido"], true))
                            ajuste = new AjustePersistido(ajuste.Identidad.Clave, ajuste.NombreOriginal, ajuste.Configuracion, "anterior_desconocida");
                        nuevos.Add(ajuste);
                    }
                var anteriores = repositorio.LeerEnlaces().ToDictionary(e => e.Ajuste.Identidad);
                var cambiados = enlaces.Where(e => !anteriores.ContainsKey(e.Ajuste.Identidad) ||
                    anteriores[e.Ajuste.Identidad].IdentidadNativa != e.IdentidadNativa ||
                    anteriores[e.Ajuste.Identidad].ContextoJson != e.ContextoJson).ToArray();
                if (nuevos.Count == 0 && cambiados.Length == 0) return true;
                if (nuevos.Count > 0 && activa.Revision == long.MaxValue)
                    throw new ErrorPersistencia("revision_agotada", "No se pueden crear más ajustes efectivos.");
                var candidata = new ConfiguracionPersistida(activa.Epoca, activa.Revision + (nuevos.Count > 0 ? 1 : 0), activa.Url, activa.Agente,
                    activa.GeneracionBuffer, activa.ConfiguracionGlobalJson, activa.SecretoConfigurado, activa.Ajustes.Concat(nuevos).ToList());
                // The transaction checks that the store still holds the published epoch and
                // revision, and activa is replaced only after the write returns.
                repositorio.Escribir(escritura =>
                {
                    if (escritura.LeerEpoca() != activa.Epoca || escritura.LeerRevision() != activa.Revision)
                        throw new ErrorConfiguracion("revision_conflictiva", "Cambió la autoridad de inventario.");
                    foreach (var nuevo in nuevos) escritura.GuardarAjuste(nuevo);
                    foreach (var cambiado in cambiados) escritura.GuardarEnlace(cambiado);
                });
                activa = candidata;
                return true;
            }
            } finally { System.Threading.Monitor.Exit(puertaCambios); }
        }

        /// <summary>
        /// Moves a network signal's publication state from "pendiente" to "iniciada", first durably
        /// and then in memory, without changing the revision. Any other state returns without
        /// writing, so repeated calls write at most once. An identity that is not in the
        /// configuration throws from Single, and a non-network signal is rejected.
        /// </summary>
        public void ReservarPublicacionRed(IdentidadSenal identidad)
        {
            lock (puerta)
            {
                ExigirDisponible();
                var objetivo = activa.Ajustes.Single(a => a.Identidad.Equals(identidad));
                if (!objetivo.Configuracion.EsRed) throw new ArgumentException("La reserva solo corresponde a red.");
                if (objetivo.PublicacionRed != "pendiente") return;
                var nuevos = activa.Ajustes.Select(a => a.Identidad.Equals(identidad) ? new AjustePersistido(a.Identidad.Clave, a.NombreOriginal, a.Configuracion, "iniciada") : a).ToList();
                var candidata = new ConfiguracionPersistida(activa.Epoca, activa.Revision, activa.Url, activa.Agente,
                    activa.GeneracionBuffer, activa.ConfiguracionGlobalJson, activa.SecretoConfigurado, nuevos);
                repositorio.Escribir(e => e.ReservarPublicacionRed(identidad));
                activa = candidata;
            }
        }
        /// <summary>
        /// Registers an intent record and starts sending it while holding both locks, so the
        /// context check, the durable record and the start happen with no other serialized mutation
        /// between them. It returns false without waiting when puertaCambios is busy, or when the
        /// context is no longer valid before registering. The context is checked again after
        /// registering, and the record stays stored even when that check or iniciar returns false.
        /// </summary>
        public bool IntentarEnviarFichaDdns(FichaIntencionDdns ficha, Func<bool> contextoVigente, Func<bool> iniciar)
        {
            if (!System.Threading.Monitor.TryEnter(puertaCambios)) return false;
            try
            {
                lock (puerta)
                {
                    ExigirDisponible();
                    ExigirDdnsDisponible();
                    ExigirSinAccionSdk();
                    if (!contextoVigente()) return false;
                    RegistrarFichaDdns(ficha);
                    return contextoVigente() && iniciar();
                }
            }
            finally { System.Threading.Monitor.Exit(puertaCambios); }
        }
        /// <summary>
        /// Records the outcome of a DDNS attempt for one concession. Depending on the flags, it
        /// also retires the intent record or marks it indeterminate, and inactivates or blocks the
        /// policy. It returns false when the policy is gone, when the given record no longer
        /// matches the stored one, or when a newer resolution revision is stored. For example, with
        /// 7 stored, revision 6 is ignored while 7 or 8 proceed.
        /// </summary>
        public bool ResolverDdns(Guid generacion, string concesion, long revision, string resultado, string? codigo, FichaIntencionDdns? ficha = null,
            bool retirar = false, bool bloquear = false, bool inactivar = false, bool propia = false, string? versionRemota = null)
        {
            lock (puertaCambios) lock (puerta)
            {
                ExigirDisponible(); ExigirDdnsDisponible();
                var politica = ddns.Politicas.SingleOrDefault(p => p.Generacion == generacion && p.Concesion == concesion);
                if (politica == null) return false;
                var fichaActual = ddns.Fichas.SingleOrDefault(f => f.Generacion == generacion && f.Concesion == concesion);
                // The passed record must match the stored one on request, expected version,
                // desired fingerprint, policy revision, epoch and source reference. Its state is
                // not compared.
                if (ficha != null && (fichaActual == null || fichaActual.Solicitud != ficha.Solicitud ||
                    fichaActual.VersionEsperada != ficha.VersionEsperada || fichaActual.HuellaDeseado != ficha.HuellaDeseado ||
                    fichaActual.RevisionPolitica != ficha.RevisionPolitica || fichaActual.Epoca != ficha.Epoca ||
                    fichaActual.ReferenciaFuente != ficha.ReferenciaFuente)) return false;
                var reconciliacion = ddns.Reconciliaciones.SingleOrDefault(r => r.Generacion == generacion && r.Concesion == concesion);
                var control = ControlReconciliacionDdns.Leer(reconciliacion?.UltimaDecisionJson);
                if (control.RevisionResolucion > revision) return false;
                var nuevoControl = control.ConResolucion(revision, ficha?.Solicitud,
                    resultado, codigo, ficha, versionRemota, propia);
                var json = nuevoControl.Serializar();
                var politicas = ddns.Politicas.ToList();
                var fichas = ddns.Fichas.ToList();
                var reconciliaciones = ddns.Reconciliaciones.ToList();
                // The policy changes only when it is still at the resolved revision. inactivar
                // turns an active policy inactive, and bloquear flags one not yet flagged. Either
                // way the policy ends up needing reconfirmation.
                bool cambiarPolitica = politica.Revision == revision &&
                    (inactivar && politica.Activa || bloquear && !politica.NecesitaReconfirmar);
                if (cambiarPolitica)
                {
                    politicas.Remove(politica);
                    politicas.Add(new PoliticaDdns(generacion, politica.Url, politica.Agente, concesion,
                        politica.Modo, politica.Fuente, politica.Revision, !inactivar && politica.Activa, true,
                        politica.AliasNativo));
                }
                // The stored record changes in memory when it is retired or when it is not yet
                // indeterminate. At this point it exists, because the match check above required
                // it.
                bool cambiarFicha = ficha != null && (retirar || fichaActual.Estado != "indeterminada");
                if (cambiarFicha)
                {
                    fichas.Remove(fichaActual);
                    if (!retirar) fichas.Add(new FichaIntencionDdns(fichaActual.Generacion, fichaActual.Concesion,
                        fichaActual.Solicitud, fichaActual.VersionEsperada, fichaActual.DeseadoJson,
                        fichaActual.HuellaDeseado, fichaActual.Epoca, fichaActual.RevisionPolitica,
                        fichaActual.ReferenciaFuente, "indeterminada"));
                }
                // Nothing is written when neither object changes and the serialized control is
                // identical, so repeating the same resolution is a no-op.
                if (!cambiarFicha && !cambiarPolitica && json == reconciliacion?.UltimaDecisionJson) return true;
                if (reconciliacion != null) reconciliaciones.Remove(reconciliacion);
                reconciliaciones.Add(new ReconciliacionDdns(generacion, concesion, json,
                    reconciliacion?.SolicitudAbandonada, reconciliacion?.HuellaAbandonada));
                var nuevo = new EstadoPersistidoDdns(politicas, fichas, reconciliaciones);
                // The record operation is written whenever a record was passed, as retirar
                // selects. The audit row is ok when there is no code and committed_with_issue with
                // the code otherwise.
                repositorio.Escribir(e =>
                {
                    e.GuardarControlDdns(generacion, concesion, json);
                    if (ficha != null)
                    {
                        if (retirar) e.RetirarFichaDdns(ficha);
                        else e.MarcarFichaIndeterminadaDdns(ficha);
                    }
                    if (cambiarPolitica)
                    {
                        if (inactivar) e.InactivarPoliticaDdns(politica);
                        else e.RequerirConfirmacionDdns(generacion, concesion);
                    }
                    e.AgregarAuditoria("S-1-5-18", "S-1-5-18", 0, "ResolucionDdns", e.LeerRevision(),
                        new[] { "ddns" }, codigo == null ? "ok" : "committed_with_issue", codigo);
                    Observar(EtapaCambio.AntesDeCommit);
                });
                // Same post-commit handling as the other DDNS writers: memory keeps the old state,
                // DDNS is marked unavailable and an error is thrown.
                try { Observar(EtapaCambio.DespuesDeCommit); ddns = nuevo; }
                catch (Exception) { codigoDdns = "ddns_persistencia_no_disponible"; throw new ErrorConfiguracion(codigoDdns, "Se confirmó una resolución DDNS; reinicie para recuperar su memoria."); }
                return true;
            }
        }
        /// <summary>
        /// A null configuration yields an empty list.
        /// </summary>
        public static IReadOnlyList<SenalExterna> ExternasConfiguradas(ConfiguracionPersistida? configuracion)
        { return configuracion == null ? Array.Empty<SenalExterna>() : LeerExternas(configuracion.ConfiguracionGlobalJson); }

        /// <summary>
        /// Reads the external signal catalog from the global JSON key senales_externas. A missing
        /// key means no signals, and a value that is not a list is invalid. Elements that are not
        /// objects reach SenalExterna.Leer as null. More than 256 entries or a repeated id makes
        /// the whole catalog invalid.
        /// </summary>
        private static IReadOnlyList<SenalExterna> LeerExternas(string json)
        {
            var valores = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            if (!valores.TryGetValue("senales_externas", out var bruto)) return Array.Empty<SenalExterna>();
            if (!(bruto is System.Collections.IEnumerable) || bruto is string) throw new ErrorConfiguracion("configuracion_invalida", "Catálogo externo no válido.");
            var senales = ((System.Collections.IEnumerable)bruto).Cast<object?>()
                .Select(o => SenalExterna.Leer(o as Dictionary<string, object?>, true)).ToArray();
            if (senales.Length > 256 || senales.Select(s => s.Id).Distinct().Count() != senales.Length)
                throw new ErrorConfiguracion("configuracion_invalida", "Catálogo externo duplicado o demasiado grande.");
            return Array.AsReadOnly(senales);
        }

        /// <summary>
        /// Runs the callback while puerta is held, on the catalog parsed from the published
        /// configuration, so no change can publish until it returns.
        /// </summary>
        public T ConSenalesExternas<T>(Func<IReadOnlyList<SenalExterna>, T> accion)
        {
            lock (puerta) { ExigirDisponible(); return accion(LeerExternas(activa.ConfiguracionGlobalJson)); }
        }

        /// <summary>
        /// Queues an external payload for the current buffer generation and returns the
        /// repository's id for it. It is refused while busy or when no destination is configured,
        /// and it takes only puerta.
        /// </summary>
        public Guid RegistrarEntregaExterna(string payload)
        {
            lock (puerta)
            {
                ExigirDisponible(); ExigirSinAccionSdk();
                if (!activa.GeneracionBuffer.HasValue)
                    throw new ErrorConfiguracion("destino_no_disponible", "No hay un destino configurado.");
                return repositorio.EncolarExterna(activa.GeneracionBuffer.Value, payload);
            }
        }

        public long PendientesExternas()
        { lock (puerta) { ExigirDisponible(); return repositorio.ContarTrabajosExternos(); } }

        /// <summary>
        /// Delivers at most one queued external job per call. It returns false while busy, without
        /// a destination, with an empty queue or when admitir declines. Jobs of other generations
        /// are discarded first, with the current generation passed even when it is null. The job is
        /// confirmed only after admitir, which runs under puerta, returns true.
        /// </summary>
        public bool ProcesarEntregaExterna(Func<TrabajoExterno, bool> admitir)
        {
            lock (puerta)
            {
                ExigirDisponible();
                if (configurando || deteniendoMutaciones || accionSdkActiva.HasValue) return false;
                repositorio.DescartarTrabajosExternosAjenos(activa.GeneracionBuffer);
                if (!activa.GeneracionBuffer.HasValue) return false;
                var trabajo = repositorio.LeerTrabajoExterno(activa.GeneracionBuffer.Value);
                if (trabajo == null || !admitir(trabajo)) return false;
                repositorio.ConfirmarParteExterna(trabajo);
                return true;
            }
        }

        /// <summary>
        /// Checks an external signal definition against the published catalog without writing. An
        /// existing id must keep the same definition, and a new id is refused once 256 signals are
        /// approved.
        /// </summary>
        public SolicitudSenalExterna PrepararExterna(Guid solicitud, Guid epoca, long revision, Dictionary<string, object?> campos)
        {
            lock (puerta)
            {
                ExigirDisponible(); ExigirSinAccionSdk();
                if (epoca != activa.Epoca || revision != activa.Revision)
                    throw new ErrorConfiguracion("revision_conflictiva", "Recargue la configuración antes de editar.");
                var senal = SenalExterna.Leer(campos, true); var existentes = LeerExternas(activa.ConfiguracionGlobalJson);
                var existente = existentes.SingleOrDefault(s => s.Id == senal.Id);
                if (existente != null && !existente.MismaDefinicion(senal))
                    throw new ErrorConfiguracion("definicion_conflictiva", "El tipo y la unidad de una señal aprobada son inmutables.");
                if (existente == null && existentes.Count >= 256)
                    throw new ErrorConfiguracion("limite_senales", "Se alcanzó el límite de256 señales externas aprobadas.");
                return new SolicitudSenalExterna(solicitud, epoca, revision, senal);
            }
        }

        /// <summary>
        /// Adds or replaces one external signal under both locks. It reruns PrepararExterna with
        /// the signal's own fields, so the checks are repeated on current state through the
        /// reentrant puerta. It then drops any old entry with that id, adds the new one and sorts
        /// by id. The whole global JSON is reserialized and the revision rises by one. The
        /// transaction checks the stored epoch and revision before saving the JSON, audit and
        /// result, and memory is published after the write.
        /// </summary>
        public ConfirmacionCambio AplicarExterna(SolicitudSenalExterna solicitud, ActorCambio actor, Action autorizar)
        {
            lock (puertaCambios) lock (puerta)
            {
                autorizar(); ExigirDisponible(); ExigirSinAccionSdk();
                PrepararExterna(solicitud.Solicitud, solicitud.Epoca, solicitud.Revision, solicitud.Senal.Campos(true));
                if (activa.Revision == long.MaxValue) throw new ErrorConfiguracion("revision_agotada", "Revisión agotada.");
                var externas = LeerExternas(activa.ConfiguracionGlobalJson).Where(s => s.Id != solicitud.Senal.Id).Concat(new[] { solicitud.Senal }).OrderBy(s => s.Id).ToArray();
                var valores = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(activa.ConfiguracionGlobalJson);
                valores["senales_externas"] = externas.Select(s => (object)s.Campos(true)).ToArray();
                var json = new JavaScriptSerializer().Serialize(valores);
                var nueva = new ConfiguracionPersistida(activa.Epoca, activa.Revision + 1, activa.Url, activa.Agente, activa.GeneracionBuffer, json, activa.SecretoConfigurado, activa.Ajustes.ToList());
                var resultado = new ResultadoPersistido(solicitud.Solicitud, solicitud.Huella, actor.Iniciador, "ok", nueva.Epoca, nueva.Revision, DateTimeOffset.UtcNow, actor.Ejecutor, actor.Sesion, null, null);
                repositorio.Escribir(e =>
                {
                    if (e.LeerEpoca() != solicitud.Epoca || e.LeerRevision() != solicitud.Revision)
                        throw new ErrorConfiguracion("revision_conflictiva", "La configuración cambió.");
                    e.GuardarGlobalExterno(json);
                    e.AgregarAuditoria(actor.Iniciador, actor.Ejecutor, actor.Sesion, "ApplyExternalSignal", solicitud.Revision, new[] { "senales_externas" }, "ok", null);
                    e.GuardarResultado(resultado);
                });
                activa = nueva; return new ConfirmacionCambio(resultado, false, false, null);
            }
        }
    }
}

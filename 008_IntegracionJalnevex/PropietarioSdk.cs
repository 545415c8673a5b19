/*
 * Owns one durable telemetry buffer and one SDK client built over it, guarding the client and
 * buffer with one monitor, the session status with a second and catalog work with a third. Admitir
 * calls RecordTelemetry under the client monitor and replaces an immutable health snapshot that
 * readers take without locking. SDK status and delivery events update the session fields that
 * ConsultarEstadoSdk copies out, and that copy gates both catalog reads and intention sends. Each
 * background catalog read carries a captured identity and is discarded if that identity was
 * replaced before it finished. Replacing the client and stopping both drain catalog work first,
 * then stop and dispose the old client, and check the stop and replace flags before and again
 * inside the monitors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvedor.Contratos;
using Renvedor.Medicion;
using Microsoft.Data.Sqlite;
using Jalnevex.SDK;

namespace Renvedor.IntegracionSdk
{
    /// <summary>
    /// Único propietario del cliente SDK y de su buffer durable por valor válido de
    /// configuración. El buffer, el cliente, el primer inicio y su ciclo de control
    /// comparten la misma ventana observada completa antes de entregarse a los
    /// receptores.
    /// </summary>
    public sealed class PropietarioSdk : IAdmisorObservaciones, IDisposable
    {
        /// <summary>
        /// puerta guards cliente, buffer, inicio, tareaCiclo and the admission call itself.
        /// puertaCierre makes reinicio and cierre visible to each other, so a stop can wait for a
        /// replacement already requested.
        /// </summary>
        private readonly object puerta = new object(), puertaCierre = new object();
        /// <summary>
        /// Must not be empty. It is stamped into every health snapshot and catalog, and the public
        /// constructor uses it to choose the buffer subdirectory.
        /// </summary>
        private readonly Guid generacion;
        private readonly IReloj reloj;
        private readonly Action<string> incidencia;
        private readonly Action antesDeAdmitir;
        private readonly string url;
        private readonly Guid agente;
        private readonly Func<HttpMessageHandler> crearTransporte;
        private DurableTelemetryBuffer buffer;
        private JalnevexClient cliente;
        private readonly object puertaDdns = new object();
        /// <summary>
        /// Identity of the current run of catalog work. A drain replaces it, and background reads
        /// compare their captured copy before publishing, so a result from a superseded run is
        /// dropped.
        /// </summary>
        private Guid clienteDdns = Guid.NewGuid();
        /// <summary>
        /// Volatile so ConsultarCatalogoDdns can read it without a lock. It is always replaced by a
        /// new instance and never modified in place.
        /// </summary>
        private volatile CatalogoDdns catalogoDdns;
        private Task consultaDdns;
        private CancellationTokenSource cancelarDdns;
        /// <summary>
        /// Monotonic time before which no new read starts. Zero means the next eligible call reads
        /// immediately.
        /// </summary>
        private TimeSpan siguienteDdns = TimeSpan.Zero;
        /// <summary>
        /// Consecutive failed reads, capped at 5, which sets the backoff length.
        /// </summary>
        private int fallosDdns;
        /// <summary>
        /// Starts at -1, so the first call invalidates once even with the default version 0.
        /// </summary>
        private long energiaDdns = -1L;
        private Task<ResultadoIntencionDdns> intencionDdns;
        private CancellationTokenSource cancelarIntencionDdns;
        /// <summary>
        /// Guards the session fields below. The SDK event handlers write them, and this is the
        /// innermost lock: it is taken inside puertaDdns and puerta, never the reverse.
        /// </summary>
        private readonly object puertaEstado = new object();
        /// <summary>
        /// Immutable snapshot, replaced as a whole and read without locking.
        /// </summary>
        private volatile SaludSdkLocal salud;
        private EstadoConexion conexion = EstadoConexion.Detenido;
        private EstadoEntrega entrega;
        /// <summary>
        /// falloControl is sticky: once set, Connecting, Connected and Retrying events no longer
        /// change conexion until a client replacement clears it.
        /// </summary>
        private bool falloControl, pausa, rechazos, configuracionSesion;
        /// <summary>
        /// versionEntrega increases on every delivery event so ProcesarAvisosSdk can detect an
        /// event that arrived while it was reading statistics.
        /// </summary>
        private long latidos, sesionesPerdidas, versionEntrega;
        private string codigoControl, codigoEntrega, operacionControl, motivoControl;
        private int? estadoHttpControl;
        /// <summary>
        /// Flag of 0 or 1, set by delivery events and discards and consumed through
        /// Interlocked.Exchange.
        /// </summary>
        private int refrescarEstadisticas;
        private volatile VistaRechazadosSdk rechazados = new VistaRechazadosSdk(
            new RechazoResumido[0], null, null, "rechazados_no_disponibles");
        /// <summary>
        /// inicio holds the single start of the current client, tareaCiclo observes that client's
        /// Completion, and cierre is the one shared stop task.
        /// </summary>
        private Task inicio, tareaCiclo, cierre;
        /// <summary>
        /// Integer flags read with Volatile and set with Interlocked. parando is never cleared once
        /// set, and reiniciando is cleared when a replacement ends.
        /// </summary>
        private int reiniciando, parando;
        private Task reinicio;

        /// <summary>Entrega la gobernanza vigente sin llamar al SDK.</summary>
        public CatalogoDdns ConsultarCatalogoDdns() { return catalogoDdns; }

        /// <summary>Ejecuta las precondiciones y la lectura completa del catálogo.</summary>
        public void ProcesarDdns(bool suspendida = false, long versionEnergia = 0)
        {
            JalnevexClient actual; Guid identidad; CancellationToken token;
            lock (puertaDdns)
            {
                // A new energy version cancels in-flight work and downgrades the catalog, then the
                // remaining checks run with the new version recorded. Example: the last version
                // seen is 3 and the call passes 4, so the catalog is invalidated and energiaDdns
                // becomes 4.
                if (energiaDdns != versionEnergia) { energiaDdns = versionEnergia; InvalidarDdnsDentro(); }
                // While the owner is stopping or replacing the client, or the caller reports
                // suspension, any current catalog is downgraded and no read starts.
                if (Volatile.Read(ref parando) != 0 || Volatile.Read(ref reiniciando) != 0 || suspendida)
                { InvalidarDdnsDentro(); return; }
                // Age is measured on the monotonic clock from the moment the catalog was read
                // correctly. Once it is older than VigenciaSegundos it is republished as not
                // current, keeping its original query time.
                if (catalogoDdns?.Vigente == true && reloj.TiempoMonotonico - catalogoDdns.CorrectaEn.Value
                    > TimeSpan.FromSeconds(LimitesDdns.VigenciaSegundos))
                    catalogoDdns = new CatalogoDdns(
                        generacion, clienteDdns, catalogoDdns, catalogoDdns.ConsultaUtc,
                        "ddns_catalogo_no_vigente", false);
                // A pending intention blocks new reads, and IntentarEnviarDdns refuses while a
                // read is pending, so reads and writes never overlap.
                if (intencionDdns != null && !intencionDdns.IsCompleted) return;
                if (consultaDdns != null)
                {
                    if (!consultaDdns.IsCompleted) return;
                    // A finished read has its token source disposed and its slot cleared, so a new
                    // read can be scheduled below.
                    cancelarDdns.Dispose(); cancelarDdns = null; consultaDdns = null;
                }
                // A read needs a connected session with no sticky control fault. Otherwise the
                // catalog is invalidated.
                EstadoSesionSdk e = ConsultarEstadoSdk();
                if (e.Conexion != EstadoConexion.Conectado || e.FalloControl)
                { InvalidarDdnsDentro(); return; }
                // Backoff gate set by the last success or failure.
                if (reloj.TiempoMonotonico < siguienteDdns) return;
                // Lock order here is puertaDdns then puerta. The client is captured under puerta
                // so a concurrent replacement cannot swap it between the check and its use.
                lock (puerta)
                {
                    if (cliente == null || Volatile.Read(ref parando) != 0 || Volatile.Read(ref reiniciando) != 0)
                        return;
                    actual = cliente;
                }
                // Deadline for the whole walk. Each page also gets its own shorter deadline,
                // linked to this one.
                cancelarDdns = new CancellationTokenSource();
                cancelarDdns.CancelAfter(TimeSpan.FromSeconds(LimitesDdns.RecorridoSegundos));
                identidad = clienteDdns; token = cancelarDdns.Token;
                // Task.Run keeps the read's synchronous start off the calling thread, which still
                // holds puertaDdns.
                consultaDdns = Task.Run(() => LeerCatalogoDdnsAsincrono(actual, identidad, token));
            }
        }

        /// <summary>
        /// Walks every page by cursor and projects each concession to a string keyed by its Id.
        /// Only when every page passes the checks and the identity still matches does it publish a
        /// current catalog with a fingerprint. Any exception instead publishes a non-current
        /// catalog with a code and schedules a backoff.
        /// </summary>
        private async Task LeerCatalogoDdnsAsincrono(
            JalnevexClient actual, Guid identidad, CancellationToken cancelacion)
        {
            // Query time is taken before the first page and recorded in both the success and the
            // failure catalog.
            DateTimeOffset consulta = reloj.AhoraUtc;
            try
            {
                // Ordinal sorted keys make the rows and the fingerprint depend only on content,
                // not on page order.
                var filas = new SortedDictionary<string, string>(StringComparer.Ordinal);
                // cursores records every cursor seen, so a server that repeats one cannot loop the
                // walk.
                var cursores = new HashSet<string>(StringComparer.Ordinal); string cursor = null;
                // Starts at 2 for the brackets of the hashed text, and each row adds its UTF-8
                // length plus one separator, a slight overestimate. Example: rows of 10 and 20
                // bytes count 2 + 11 + 21 = 34.
                long bytes = 2;
                do
                {
                    DdnsPage p;
                    using (var plazo = CancellationTokenSource.CreateLinkedTokenSource(cancelacion))
                    { plazo.CancelAfter(TimeSpan.FromSeconds(LimitesDdns.SolicitudSegundos)); 
                        p = await actual.GetDdnsPageAsync(LimitesDdns.Pagina, cursor, plazo.Token).ConfigureAwait(false); }
                    // A page that arrives after invalidation or after the walk's deadline is not
                    // processed.
                    cancelacion.ThrowIfCancellationRequested();
                    // A page larger than the size requested counts as an invalid response.
                    if (p.Concessions.Count > LimitesDdns.Pagina) throw new ErrorCatalogoDdns("ddns_respuesta_invalida");
                    foreach (DdnsConcession c in p.Concessions)
                    {
                        // Checked before adding, so the concession after the limit fails the whole
                        // walk rather than being dropped.
                        if (filas.Count >= LimitesDdns.Concesiones) throw new ErrorCatalogoDdns("ddns_limite_catalogo");
                        // A repeated Id, even across pages, invalidates the walk.
                        if (filas.ContainsKey(c.Id)) throw new ErrorCatalogoDdns("ddns_respuesta_invalida");
                        string f = CatalogoDdns.Proyectar(c);
                        bytes += Encoding.UTF8.GetByteCount(f) + 1;
                        if (bytes > LimitesDdns.BytesCatalogo) throw new ErrorCatalogoDdns("ddns_limite_catalogo");
                        filas.Add(c.Id, f);
                    }
                    cursor = p.Pagination.NextCursor;
                    // A null cursor ends the loop. An empty cursor, one over 4096 characters or
                    // one already seen is rejected.
                    if (cursor != null && (cursor.Length == 0 || cursor.Length > 4096 || !cursores.Add(cursor)))
                        throw new ErrorCatalogoDdns("ddns_respuesta_invalida");
                    // Caps the walk at 10000 distinct cursors.
                    if (cursores.Count > 10000) throw new ErrorCatalogoDdns("ddns_limite_catalogo");
                } while (cursor != null);
                // The fingerprint is the Base64 SHA-256 of "[" plus the rows joined by "," plus
                // "]", in key order.
                string huella; using (SHA256 h = SHA256.Create()) huella = Convert.ToBase64String(
                    h.ComputeHash(Encoding.UTF8.GetBytes("[" + string.Join(",", filas.Values) + "]")));
                lock (puertaDdns)
                {
                    // A drain that replaced the identity, or any cancellation of the walk,
                    // discards the result without changing state.
                    if (identidad != clienteDdns || cancelacion.IsCancellationRequested) return;
                    catalogoDdns = new CatalogoDdns(generacion, identidad, catalogoDdns, consulta, null,
                        true, new ReadOnlyCollection<string>(filas.Values.ToList()), huella,
                        reloj.AhoraUtc, reloj.TiempoMonotonico,
                        new ReadOnlyCollection<string>(filas.Keys.ToList()));
                    // Success resets the failure count and schedules the next read
                    // ConsultaSegundos later.
                    fallosDdns = 0; siguienteDdns = reloj.TiempoMonotonico + TimeSpan.FromSeconds(LimitesDdns.ConsultaSegundos);
                }
            }
            catch (Exception error)
            {
                JalnevexApiException api = error as JalnevexApiException;
                // Code order: a catalog error keeps its own code; a malformed response is invalid;
                // 403 is access denied; cancellation, HTTP failures and other API errors are
                // transport; anything else is an invalid response.
                string codigo = error is ErrorCatalogoDdns errorCatalogo ? errorCatalogo.Codigo
                    : api?.HasMalformedResponse == true ? "ddns_respuesta_invalida"
                    : api?.StatusCode == 403 ? "ddns_acceso_denegado"
                    : error is OperationCanceledException || error is HttpRequestException
                        || api != null ? "ddns_transporte_no_disponible" : "ddns_respuesta_invalida";
                lock (puertaDdns)
                {
                    // Only the identity is checked here, so a walk cancelled by invalidation still
                    // records its failure and backoff unless a drain replaced the identity.
                    if (identidad != clienteDdns) return;
                    catalogoDdns = new CatalogoDdns(
                        generacion, identidad, catalogoDdns, consulta, codigo, false);
                    fallosDdns = Math.Min(fallosDdns + 1, 5);
                    // Backoff is 5·2^(n-1) seconds capped at 60: failures 1 to 4 wait 5, 10, 20
                    // and 40 seconds, and the fifth would be 80 so it waits 60. Capping fallosDdns
                    // at 5 keeps the shift small.
                    siguienteDdns = reloj.TiempoMonotonico + TimeSpan.FromSeconds(Math.Min(60, 5 * (1 << (fallosDdns - 1))));
                }
            }
        }

        /// <summary>
        /// Callers must hold puertaDdns. Cancels both a running read and a pending intention,
        /// downgrades a current catalog while keeping its query time, and clears the backoff so the
        /// next eligible call reads at once.
        /// </summary>
        private void InvalidarDdnsDentro()
        {
            cancelarDdns?.Cancel(); cancelarIntencionDdns?.Cancel();
            if (catalogoDdns?.Vigente == true) catalogoDdns = new CatalogoDdns(generacion, clienteDdns, catalogoDdns,
                catalogoDdns.ConsultaUtc, "ddns_catalogo_no_vigente", false);
            siguienteDdns = TimeSpan.Zero;
        }

        /// <summary>
        /// Invalidates and issues a new identity under the lock so late results are discarded. It
        /// then awaits both tasks outside the lock, because they take puertaDdns to publish. Both
        /// task bodies catch every exception, so these awaits do not throw. Sources and slots are
        /// released last.
        /// </summary>
        private async Task DrenarDdnsAsincrono()
        {
            Task lectura, porEnviar;
            lock (puertaDdns)
            {
                InvalidarDdnsDentro(); clienteDdns = Guid.NewGuid();
                lectura = consultaDdns; porEnviar = intencionDdns;
            }
            if (lectura != null) await lectura.ConfigureAwait(false);
            if (porEnviar != null) await porEnviar.ConfigureAwait(false);
            lock (puertaDdns)
            {
                cancelarDdns?.Dispose(); cancelarDdns = null; consultaDdns = null;
                cancelarIntencionDdns?.Dispose(); cancelarIntencionDdns = null; intencionDdns = null;
            }
        }

        /// <summary>Publica a lo sumo una intención y conserva su único resultado tipado.</summary>
        public bool IntentarEnviarDdns(DdnsIntention intencion, out Task<ResultadoIntencionDdns> tarea)
        {
            if (intencion == null) throw new ArgumentNullException("intencion");
            tarea = null;
            lock (puertaDdns)
            {
                // Refuses while stopping or replacing, while another intention or a read is
                // pending, or when the session is not connected. The out value stays null on every
                // false return.
                if (Volatile.Read(ref parando) != 0 || Volatile.Read(ref reiniciando) != 0
                    || (intencionDdns != null && !intencionDdns.IsCompleted)
                    || (consultaDdns != null && !consultaDdns.IsCompleted)
                    || ConsultarEstadoSdk().Conexion != EstadoConexion.Conectado) return false;
                // A finished previous intention is dropped here. A caller that kept its task still
                // has that result.
                cancelarIntencionDdns?.Dispose(); cancelarIntencionDdns = null; intencionDdns = null;
                JalnevexClient actual;
                lock (puerta)
                {
                    if (cliente == null || Volatile.Read(ref parando) != 0 || Volatile.Read(ref reiniciando) != 0)
                        return false;
                    actual = cliente;
                }
                // One deadline for the whole send. The source is kept so InvalidarDdnsDentro can
                // cancel it.
                cancelarIntencionDdns = new CancellationTokenSource(TimeSpan.FromSeconds(LimitesDdns.SolicitudSegundos));
                // The task published in intencionDdns is the same one handed to the caller, so
                // ProcesarDdns and the drain wait on what the caller sees.
                intencionDdns = EnviarIntencionDdnsAsincrono(actual, intencion, cancelarIntencionDdns.Token);
                tarea = intencionDdns; return true;
            }
        }

        /// <summary>Pone el catálogo a lectura sin conservar una detección de red anterior.</summary>
        public void SolicitarRefrescoDdns()
        {
            lock (puertaDdns)
            {
                // Any catalog, current or not, is republished as not current, replacing an earlier
                // failure code. A running read is not cancelled.
                if (catalogoDdns != null) catalogoDdns = new CatalogoDdns(
                    generacion, clienteDdns, catalogoDdns, catalogoDdns.ConsultaUtc,
                    "ddns_catalogo_no_vigente", false);
                // Clearing the backoff lets the next ProcesarDdns call read immediately if the
                // other preconditions hold.
                siguienteDdns = TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Turns every outcome into a result value and never throws. The last constructor argument
        /// is true for malformed responses, 401, 429, status 500 and above, and every non-API
        /// exception. It is false for success and for the other API errors.
        /// </summary>
        private static async Task<ResultadoIntencionDdns> EnviarIntencionDdnsAsincrono(
            JalnevexClient actual, DdnsIntention intencion, CancellationToken cancelacion)
        {
            try
            {
                Jalnevex.SDK.DdnsIntentionResult r =
                    await actual.SendDdnsIntentionAsync(intencion, cancelacion).ConfigureAwait(false);
                return new ResultadoIntencionDdns(r, null, null, false);
            }
            catch (JalnevexApiException error)
            {
                // Order decides overlaps: malformed wins, and the idempotency code wins over a
                // plain 409. A 404 maps to no-authority only with code sin_autoridad; any other
                // 404 falls through to transport unavailable.
                string codigo = error.HasMalformedResponse ? "ddns_respuesta_invalida"
                    : error.Code == "idempotencia_conflictiva" ? "ddns_idempotencia_conflictiva"
                    : error.StatusCode == 409 ? "ddns_version_remota_conflictiva"
                    : error.StatusCode == 404 && error.Code == "sin_autoridad" ? "ddns_sin_autoridad"
                    : error.StatusCode == 403 ? "ddns_acceso_denegado"
                    : error.StatusCode == 400 || error.StatusCode == 422 ? "ddns_valor_rechazado"
                    : "ddns_transporte_no_disponible";
                return new ResultadoIntencionDdns(
                    null, error.StatusCode, codigo,
                    error.HasMalformedResponse || error.StatusCode == 401
                        || error.StatusCode == 429 || error.StatusCode >= 500);
            }
            catch (OperationCanceledException)
            { return new ResultadoIntencionDdns(null, null, "ddns_resultado_indeterminado", true); }
            catch (HttpRequestException)
            { return new ResultadoIntencionDdns(null, null, "ddns_transporte_no_disponible", true); }
            catch (Exception) { return new ResultadoIntencionDdns(null, null, "ddns_respuesta_invalida", true); }
        }

        /// <summary>
        /// Subscribes the current cliente. It must be paired with DesuscribirEstado on the same
        /// instance before that instance is disposed.
        /// </summary>
        private void SuscribirEstado()
        {
            cliente.StatusChanged += RecibirControl;
            cliente.TelemetryDeliveryChanged += RecibirEntrega;
        }

        private void DesuscribirEstado(JalnevexClient propio)
        {
            if (propio == null) return;
            propio.StatusChanged -= RecibirControl;
            propio.TelemetryDeliveryChanged -= RecibirEntrega;
        }

        private void RecibirControl(object remitente, JalnevexStatusEventArgs aviso)
        {
            lock (puertaEstado)
            {
                // Failure details are recorded before the status switch. The operation is kept
                // only when it is one of the four recognised names, otherwise it is cleared.
                if (aviso.FailureReason != null)
                {
                    motivoControl = aviso.FailureReason.Value.ToString();
                    estadoHttpControl = aviso.HttpStatusCode;
                    operacionControl = aviso.Operation == "login" || aviso.Operation == "configuracion"
                        || aviso.Operation == "heartbeat" || aviso.Operation == "session/refresh"
                        ? aviso.Operation : null;
                }
                switch (aviso.Status)
                {
                    case JalnevexStatus.Connecting:
                        // While a sticky fault is set, Connecting does not hide it.
                        if (!falloControl) conexion = EstadoConexion.Conectando; break;
                    case JalnevexStatus.Connected: case JalnevexStatus.HeartbeatAccepted:
                    case JalnevexStatus.SessionRenewed:
                        // Counters saturate at long.MaxValue instead of wrapping.
                        if (aviso.Status == JalnevexStatus.HeartbeatAccepted && latidos < long.MaxValue)
                            latidos++;
                        // A healthy status clears the control code and failure details, unless a
                        // sticky fault is set.
                        if (!falloControl) { conexion = EstadoConexion.Conectado; codigoControl = null;
                            operacionControl = null; motivoControl = null; estadoHttpControl = null; }
                        break;
                    case JalnevexStatus.Retrying: case JalnevexStatus.SessionLost:
                        if (aviso.Status == JalnevexStatus.SessionLost && sesionesPerdidas < long.MaxValue)
                            sesionesPerdidas++;
                        if (!falloControl) { conexion = EstadoConexion.Reintentando;
                            codigoControl = aviso.Status == JalnevexStatus.SessionLost
                                ? "sesion_perdida" : "conexion_reintentando"; }
                        break;
                    // AuthenticationSuspended and Stopped change conexion even after a fault; only
                    // Faulted sets the sticky flag.
                    case JalnevexStatus.AuthenticationSuspended:
                        conexion = EstadoConexion.AutenticacionSuspendida;
                        codigoControl = "autenticacion_suspendida"; break;
                    // Reset only when the client is replaced.
                    case JalnevexStatus.ConfigurationApplied: configuracionSesion = true; break;
                    case JalnevexStatus.Faulted:
                        falloControl = true; conexion = EstadoConexion.FalloControl;
                        codigoControl = "fallo_control_sdk"; break;
                    case JalnevexStatus.Stopped: conexion = EstadoConexion.Detenido; break;
                }
            }
        }

        private void RecibirEntrega(object remitente, TelemetryDeliveryEventArgs aviso)
        {
            lock (puertaEstado)
            {
                // Every delivery event bumps the version, including statuses not handled by the
                // switch.
                versionEntrega++;
                switch (aviso.Status)
                {
                    case TelemetryDeliveryStatus.Paused:
                        pausa = true; entrega = EstadoEntrega.Pausada; codigoEntrega = "entrega_pausada"; break;
                    case TelemetryDeliveryStatus.Retrying:
                        entrega = EstadoEntrega.Reintentando; codigoEntrega = "entrega_reintentando"; break;
                    case TelemetryDeliveryStatus.Resumed:
                        // Resumed is the only status that clears the pause flag.
                        pausa = false; entrega = EstadoEntrega.Disponible; codigoEntrega = null; break;
                    case TelemetryDeliveryStatus.PartiallyRejected: case TelemetryDeliveryStatus.Rejected:
                        // Rejections leave delivery available but set rechazos. Confirmed then
                        // clears the delivery code only when no rejections are pending.
                        rechazos = true; entrega = EstadoEntrega.Disponible;
                        codigoEntrega = "rechazos_pendientes"; break;
                    case TelemetryDeliveryStatus.Confirmed:
                        entrega = EstadoEntrega.Disponible; if (!rechazos) codigoEntrega = null; break;
                }
            }
            // Only flags a refresh. The buffer is read later by ProcesarAvisosSdk, outside the
            // SDK's event thread.
            Interlocked.Exchange(ref refrescarEstadisticas, 1);
        }

        private async Task ObservarCicloAsincrono(Task ciclo)
        {
            // Normal completion, or cancellation while stopping, marks the control as stopped. Any
            // other exception, including cancellation outside a stop, becomes a control fault, so
            // this task never faults.
            try { await ciclo.ConfigureAwait(false); MarcarControlDetenido(); }
            catch (OperationCanceledException) when (Volatile.Read(ref parando) != 0)
            { MarcarControlDetenido(); }
            catch (Exception) { MarcarFalloControl("fallo_control_sdk"); }
        }

        private void MarcarFalloControl(string codigo)
        {
            lock (puertaEstado)
            {
                falloControl = true; conexion = EstadoConexion.FalloControl; codigoControl = codigo;
            }
            // Reported after leaving puertaEstado so a slow callback does not hold the status
            // lock.
            Notificar(codigo);
        }

        private void MarcarControlDetenido()
        {
            lock (puertaEstado) conexion = EstadoConexion.Detenido;
        }

        /// <summary>Refresca estadísticas y rechazados fuera del monitor de admisión.</summary>
        public void ProcesarAvisosSdk()
        {
            // The refresh flag is consumed only when not stopping.
            if (Volatile.Read(ref parando) != 0 || Interlocked.Exchange(ref refrescarEstadisticas, 0) == 0) return;
            long versionLeida;
            // The version is read before the statistics so a delivery event arriving during the
            // refresh can be detected afterwards.
            lock (puertaEstado) versionLeida = versionEntrega;
            lock (puerta)
            {
                if (Volatile.Read(ref parando) != 0 || buffer == null) return;
                // Keeps the current availability, code and last admitted id, and refreshes only
                // statistics. If that fails, the rejected view is left as it was.
                if (!ActualizarEstadisticas(salud.DisponibleParaAdmision, salud.Codigo,
                        salud.UltimaObservacionAdmitida)) return;
                RefrescarRechazadosDentro();
            }
            // rechazos is recomputed from the buffer count only if no delivery event came in
            // meanwhile. Example: versionLeida is 7 and an event makes it 8, so the event's state
            // stands.
            SaludSdkLocal actual = salud;
            lock (puertaEstado)
                if (versionEntrega == versionLeida && actual.Estadisticas != null)
                {
                    rechazos = actual.Estadisticas.Rejected > 0;
                    if (!rechazos && codigoEntrega == "rechazos_pendientes") codigoEntrega = null;
                }
        }

        /// <summary>Entrega el estado de control y entrega sin llamar al SDK.</summary>
        public EstadoSesionSdk ConsultarEstadoSdk()
        {
            // salud is read once so every field comes from one snapshot. Delivery is reported as
            // buffer unavailable while that snapshot is not open, and rejections are reported if
            // either the flag or the buffer count shows them.
            SaludSdkLocal actual = salud;
            lock (puertaEstado)
                return new EstadoSesionSdk(
                    conexion, actual.Abierto ? entrega : EstadoEntrega.BufferNoDisponible, falloControl, pausa,
                    rechazos || (actual.Estadisticas != null
                        && actual.Estadisticas.Rejected > 0),
                    configuracionSesion, latidos, sesionesPerdidas, codigoControl,
                    codigoEntrega, actual, operacionControl, motivoControl, estadoHttpControl);
        }

        public VistaRechazadosSdk ConsultarRechazados() { return rechazados; }

        /// <summary>
        /// Runs under puerta or in the constructor. It reads at most 100 rejected items. On failure
        /// it publishes an empty, unavailable view that keeps the previous query time.
        /// </summary>
        private void RefrescarRechazadosDentro()
        {
            try
            {
                rechazados = new VistaRechazadosSdk(
                    buffer.ReadRejected(100).Select(r => new RechazoResumido(r)),
                    salud.Estadisticas?.Rejected, reloj.AhoraUtc, null);
            }
            catch (Exception)
            {
                rechazados = new VistaRechazadosSdk(
                    new RechazoResumido[0], null, rechazados.ConsultadaEnUtc,
                    "rechazados_no_disponibles");
            }
        }

        public bool ReintentarAutenticacion()
        {
            lock (puerta)
            {
                // Throws while stopping, while replacing, or when there is no client or buffer.
                ExigirOperacionDisponible();
                if (ConsultarEstadoSdk().Conexion != EstadoConexion.AutenticacionSuspendida) return false;
                // The SDK's InvalidOperationException is reported as false rather than propagated.
                try { cliente.RetryAuthentication(); return true; }
                catch (InvalidOperationException) { return false; }
            }
        }

        public bool ReintentarEntrega()
        {
            lock (puerta)
            {
                ExigirOperacionDisponible();
                // A retry is requested only while the client reports a delivery failure.
                if (cliente.TelemetryDeliveryFailure == null) return false;
                cliente.RetryTelemetryDelivery(); return true;
            }
        }

        public bool DescartarRechazado(string id)
        {
            Guid valor;
            // Only the canonical lowercase hyphenated form of a non-empty Guid is accepted.
            // Example: an uppercase id parses, but ToString("D") yields lowercase, the comparison
            // fails and ArgumentException is thrown.
            if (!Guid.TryParseExact(id, "D", out valor) || valor == Guid.Empty
                || valor.ToString("D") != id)
                throw new ArgumentException("ID inválido.");
            lock (puerta)
            {
                ExigirOperacionDisponible();
                // The statistics and view are refreshed right away, and the flag lets
                // ProcesarAvisosSdk later recompute rechazos from the new count.
                bool eliminado = buffer.RemoveRejected(id);
                ActualizarEstadisticas(salud.DisponibleParaAdmision, salud.Codigo,
                    salud.UltimaObservacionAdmitida);
                RefrescarRechazadosDentro();
                Interlocked.Exchange(ref refrescarEstadisticas, 1);
                return eliminado;
            }
        }

        public Task ReiniciarClienteAsincrono(string secreto) { return SolicitarReemplazo(secreto, true); }
        public Task SustituirSecretoAsincrono(string secreto) { return SolicitarReemplazo(secreto, false); }

        private Task SolicitarReemplazo(string secreto, bool exigirFallo)
        {
            // The secret is validated before taking any lock.
            ValidadorConexion.Validar(url, agente, secreto);
            // Taken in the order puertaCierre then puerta. reinicio is published under
            // puertaCierre so a concurrent stop waits for it. A replacement already running makes
            // ExigirOperacionDisponible throw, so at most one runs at a time.
            lock (puertaCierre) lock (puerta)
            {
                ExigirOperacionDisponible();
                // A restart requires a sticky control fault; substituting the secret does not.
                if (exigirFallo && !ConsultarEstadoSdk().FalloControl)
                    throw new InvalidOperationException("El control SDK no tiene un fallo que reiniciar.");
                Interlocked.Exchange(ref reiniciando, 1);
                // Task.Run returns to the caller before the old client is stopped.
                reinicio = Task.Run(() => ReemplazarClienteAsincrono(secreto));
                return reinicio;
            }
        }

        /// <summary>
        /// Order matters: drain catalog work, stop the old client, wait for its start and its loop
        /// observer, unsubscribe and dispose it. Only then is the new client built over the same
        /// buffer and started.
        /// </summary>
        private async Task ReemplazarClienteAsincrono(string secreto)
        {
            await DrenarDdnsAsincrono().ConfigureAwait(false);
            JalnevexClient anterior; Task inicioAnterior, cicloAnterior;
            lock (puerta) { anterior = cliente; inicioAnterior = inicio; }
            try
            {
                // A stop failure is tolerated only if the old client's Completion already
                // finished, and its exception is read to observe it. Any other failure reaches the
                // outer catch, marks fallo_reinicio_sdk and is rethrown.
                try { await anterior.StopAsync().ConfigureAwait(false); }
                catch (Exception) when (anterior.Completion.IsCompleted)
                { _ = anterior.Completion.Exception; }
                // Failures of the old start are ignored; the start task already recorded its own
                // state.
                if (inicioAnterior != null) try { await inicioAnterior.ConfigureAwait(false); }
                catch (Exception) { }
                lock (puerta) cicloAnterior = tareaCiclo;
                if (cicloAnterior != null) await cicloAnterior.ConfigureAwait(false);
                DesuscribirEstado(anterior); anterior.Dispose();
                lock (puerta)
                {
                    cliente = null; inicio = null; tareaCiclo = null;
                    // If a stop was requested meanwhile, cliente stays null, and CerrarAsincrono,
                    // which awaits this task first, finds nothing left to stop.
                    if (Volatile.Read(ref parando) != 0) return;
                    var opciones = CrearConfiguracion(secreto);
                    var transporte = crearTransporte?.Invoke();
                    cliente = transporte == null ? new JalnevexClient(opciones)
                        : new JalnevexClient(opciones, transporte);
                    // Status is reset under puertaEstado nested in puerta. latidos,
                    // sesionesPerdidas, rechazos and versionEntrega carry over to the new client.
                    lock (puertaEstado)
                    {
                        falloControl = false; pausa = false; configuracionSesion = false;
                        conexion = EstadoConexion.Detenido; entrega = EstadoEntrega.Disponible;
                        codigoControl = null; codigoEntrega = null; operacionControl = null;
                        motivoControl = null; estadoHttpControl = null;
                    }
                    SuscribirEstado();
                    // IniciarAsincrono takes puerta again, which a monitor allows. The start's
                    // faults are observed by ObservarReinicio.
                    ObservarReinicio(IniciarAsincrono(CancellationToken.None));
                }
            }
            catch (Exception) { MarcarFalloControl("fallo_reinicio_sdk"); throw; }
            finally { secreto = null; Interlocked.Exchange(ref reiniciando, 0); }
        }

        private static void ObservarReinicio(Task inicioNuevo)
        {
            // Runs only when the start faulted, and reads Exception so the fault counts as
            // observed.
            inicioNuevo.ContinueWith(t => { var _ = t.Exception; },
                CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        private void ExigirOperacionDisponible()
        {
            // Reads cliente and buffer, so callers must hold puerta.
            if (Volatile.Read(ref parando) != 0 || Volatile.Read(ref reiniciando) != 0
                || cliente == null || buffer == null)
                throw new InvalidOperationException("El SDK no admite esa operación ahora.");
        }

        /// <summary>Abre el buffer y construye el cliente.</summary>
        public PropietarioSdk(string raiz, Guid generacion, string url, Guid agente,
            string secreto, IReloj reloj, Action<string> incidencia)
            : this(Opciones(raiz, generacion, url, agente), generacion, secreto, reloj, incidencia, null)
        {
        }

        internal PropietarioSdk(TelemetryBufferOptions opciones, Guid generacion, string secreto,
            IReloj reloj, Action<string> incidencia, HttpMessageHandler transporte,
            Action antesDeAdmitir = null, Func<HttpMessageHandler> crearTransporte = null)
        {
            // The connection settings are validated before any state is set, so bad arguments
            // throw.
            if (opciones == null || generacion == Guid.Empty)
                throw new ArgumentException("Se requiere generación y opciones de buffer.");
            ValidadorConexion.Validar(opciones.BaseUrl, opciones.AgentGuid, secreto);
            this.generacion = generacion;
            this.reloj = reloj ?? throw new ArgumentNullException("reloj");
            this.incidencia = incidencia ?? throw new ArgumentNullException("incidencia");
            this.antesDeAdmitir = antesDeAdmitir;
            url = opciones.BaseUrl; agente = opciones.AgentGuid; this.crearTransporte = crearTransporte;
            // Begins unavailable. If opening fails, the object still answers queries, and Admitir
            // returns a global failure with the classified code.
            salud = new SaludSdkLocal(generacion, false, false, null, null,
                "buffer_no_disponible", null, null);
            try
            {
                // Refuses a directory or buffer file reached through a reparse point before the
                // buffer opens.
                ExigirRutaNormal(opciones.DirectoryPath);
                buffer = new DurableTelemetryBuffer(opciones);
                var configuracion = CrearConfiguracion(secreto);
                cliente = transporte == null ? new JalnevexClient(configuracion)
                    : new JalnevexClient(configuracion, transporte);
                SuscribirEstado();
                ActualizarEstadisticas(true, null, null);
                RefrescarRechazadosDentro();
            }
            catch (Exception error)
            {
                // The transport is disposed here only when no client was created to take it.
                if (cliente != null) { cliente.Dispose(); cliente = null; }
                else transporte?.Dispose();
                if (buffer != null) { buffer.Dispose(); buffer = null; }
                // Construction does not throw for storage failures. The cause is classified,
                // stored with its native code and reported.
                salud = new SaludSdkLocal(
                    generacion, false, false, null, null, Clasificar(error, false), Nativo(error), null);
                Notificar(salud.Codigo);
            }
        }

        private JalnevexOptions CrearConfiguracion(string secreto)
        {
            // The client is bound to the buffer field, so a replacement client reuses the same
            // open buffer.
            var configuracion = new JalnevexOptions
            {
                BaseUrl = url,
                AgentGuid = agente,
                AgentSecret = secreto,
                TelemetryBuffer = buffer,
            };
            AssemblyInformationalVersionAttribute info = (AssemblyInformationalVersionAttribute)typeof(PropietarioSdk)
                .Assembly.GetCustomAttribute(typeof(AssemblyInformationalVersionAttribute));
            // Build metadata after '+' is dropped from the informational version, and the SDK's
            // default AgentVersion is kept after the prefix. Example: version 1.4.0+abc
            // contributes 1.4.0.
            configuracion.AgentVersion = "Renvedor " + info.InformationalVersion.Split('+')[0]
                + " - " + configuracion.AgentVersion;
            return configuracion;
        }

        /// <summary>Inicia una única vez el cliente ya abierto.</summary>
        public Task IniciarAsincrono(CancellationToken cancelacion)
        {
            lock (puerta)
            {
                // A stop throws synchronously, a missing client yields a faulted task, and a
                // second start throws.
                if (Volatile.Read(ref parando) != 0)
                    throw new InvalidOperationException("El propietario está parando.");
                if (cliente == null) return Task.FromException(new InvalidOperationException("El buffer no está disponible."));
                if (inicio != null) throw new InvalidOperationException("El cliente ya tiene un inicio solicitado.");
                // The stop flag is checked again under puerta right before StartAsync, in case a
                // stop began between scheduling and running.
                inicio = Task.Run(async () =>
                    {
                    Task tarea;
                    lock (puerta)
                    {
                        if (Volatile.Read(ref parando) != 0)
                            throw new OperationCanceledException("Inicio cancelado por parada.");
                        tarea = cliente.StartAsync(cancelacion);
                    }
                    try
                    {
                        await tarea.ConfigureAwait(false);
                        // The loop observer is attached only after the start succeeds.
                        tareaCiclo = ObservarCicloAsincrono(cliente.Completion);
                    }
                    catch (OperationCanceledException)
                        when (cancelacion.IsCancellationRequested || Volatile.Read(ref parando) != 0)
                    {
                        MarcarControlDetenido(); throw;
                    }
                    catch (Exception) { MarcarFalloControl("fallo_inicio_sdk"); throw; } });
                return inicio;
            }
        }

        /// <summary>Invoca RecordTelemetry exactamente una vez y clasifica rechazo o indeterminación.</summary>
        public ResultadoAdmision Admitir(TelemetryObservation observacion, SignalPriority prioridad)
        {
            // Only Normal priority is accepted.
            if (observacion == null || prioridad != SignalPriority.Normal)
                throw new ArgumentException("Se requiere observación y prioridad Normal.");
            // The flags are checked before the lock for a quick refusal, and again inside because
            // they can change while waiting on puerta.
            if (Volatile.Read(ref parando) != 0) return new ResultadoAdmision(
                TipoAdmision.FalloGlobal, "admision_detenida");
            if (Volatile.Read(ref reiniciando) != 0) return new ResultadoAdmision(
                TipoAdmision.FalloGlobal, "sdk_reiniciando");
            lock (puerta)
            {
                if (Volatile.Read(ref parando) != 0) return new ResultadoAdmision(
                    TipoAdmision.FalloGlobal, "admision_detenida");
                if (Volatile.Read(ref reiniciando) != 0) return new ResultadoAdmision(
                    TipoAdmision.FalloGlobal, "sdk_reiniciando");
                // With no client, after a failed construction or a stop, the stored health code is
                // returned.
                if (cliente == null) return new ResultadoAdmision(
                    TipoAdmision.FalloGlobal, salud.Codigo);
                try
                {
                    // The hook runs inside the lock, immediately before the single RecordTelemetry
                    // call.
                    antesDeAdmitir?.Invoke();
                    TelemetryEnqueueResult resultado = cliente.RecordTelemetry(
                        observacion, SignalPriority.Normal);
                    if (resultado.Accepted)
                    {
                        // The monotonic time is captured right after acceptance, and the snapshot
                        // records the new observation id.
                        TimeSpan admitidoEn = reloj.TiempoMonotonico;
                        ActualizarEstadisticas(true, null, resultado.ObservationId);
                        return new ResultadoAdmision(
                            TipoAdmision.Admitida, salud.Codigo, resultado.ObservationId, admitidoEn);
                    }
                    // Two SDK reasons are passed through and every other rejection becomes a
                    // generic code. Only a definition conflict gets its own admission kind.
                    string codigo = resultado.RejectionReason == "buffer_full" ? "buffer_full"
                        : resultado.RejectionReason == "signal_definition_conflict"
                        ? "signal_definition_conflict" : "rechazo_admision_sdk";
                    ActualizarEstadisticas(false, codigo, null);
                    Notificar(codigo);
                    return new ResultadoAdmision(codigo == "signal_definition_conflict"
                        ? TipoAdmision.ConflictoDefinicion : TipoAdmision.FalloGlobal, codigo);
                }
                catch (Exception error)
                {
                    // An exception leaves the outcome unknown. An unrecognised error classifies as
                    // admision_indeterminada, and the new snapshot keeps the previous statistics
                    // while marking admission unavailable.
                    string codigo = Clasificar(error, true);
                    salud = new SaludSdkLocal(
                        generacion, true, false, salud.Estadisticas, salud.EstadisticasEnUtc,
                        codigo, Nativo(error), salud.UltimaObservacionAdmitida, true);
                    Notificar(codigo);
                    return new ResultadoAdmision(TipoAdmision.FalloGlobal, codigo);
                }
            }
        }

        public SaludSdkLocal ConsultarSalud() { return salud; }

        public Task SolicitarParadaAsincrona()
        {
            // Set before the lock so in-flight operations see it at once. Later calls return the
            // same task.
            Interlocked.Exchange(ref parando, 1);
            lock (puertaCierre)
            {
                if (cierre == null)
                    cierre = Task.Run(CerrarAsincrono);
                return cierre;
            }
        }

        private async Task CerrarAsincrono()
        {
            // Order: drain catalog work, wait for any replacement, stop the client, wait for its
            // start, unsubscribe, await the loop observer, dispose the client and then the buffer,
            // and publish a stopped snapshot.
            await DrenarDdnsAsincrono().ConfigureAwait(false);
            Task reemplazo;
            lock (puertaCierre) reemplazo = reinicio;
            if (reemplazo != null)
            {
                // A failed replacement is reported, not rethrown, so the stop still completes.
                try { await reemplazo.ConfigureAwait(false); }
                catch (Exception) { Notificar("fallo_reinicio_sdk"); }
            }
            JalnevexClient actual;
            DurableTelemetryBuffer persistencia;
            Task inicioActual;
            // Captura atómicamente la operación en curso; no cancela un inicio ya invocado.
            lock (puerta) { actual = cliente; persistencia = buffer; inicioActual = inicio; }
            Exception error = null;
            try
            {
                try
                {
                    if (actual != null) await actual.StopAsync().ConfigureAwait(false);
                }
                catch (Exception) { Notificar("fallo_parada_sdk"); }
                // Cancellation of the start is expected during a stop; other start failures are
                // reported.
                if (inicioActual != null)
                {
                    try { await inicioActual.ConfigureAwait(false); }
                    catch (OperationCanceledException) { }
                    catch (Exception) { Notificar("fallo_inicio_sdk"); }
                }
            }
            catch (Exception fallo) { error = fallo; }
            DesuscribirEstado(actual);
            // ObservarCicloAsincrono catches every exception, so this await does not throw.
            if (tareaCiclo != null)
                await tareaCiclo.ConfigureAwait(false);
            // The buffer is disposed in finally even if disposing the client throws.
            try { if (actual != null) actual.Dispose(); }
            finally
            {
                if (persistencia != null) persistencia.Dispose();
                lock (puerta)
                {
                    cliente = null; buffer = null;
                    salud = new SaludSdkLocal(
                        generacion, false, false, salud.Estadisticas,
                        salud.EstadisticasEnUtc, "sdk_detenido", null, salud.UltimaObservacionAdmitida);
                }
            }
            // Any error captured above is rethrown with its original stack trace, after the
            // resources are released.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Runs under puerta or in the constructor. A null id keeps the previous last admitted id.
        /// On failure the previous statistics and time are kept, the code defaults to
        /// estadisticas_buffer_no_disponibles, and false is returned.
        /// </summary>
        private bool ActualizarEstadisticas(bool disponible, string codigo, string id)
        {
            try
            {
                salud = new SaludSdkLocal(generacion, true, disponible, buffer.GetStatistics(),
                    reloj.AhoraUtc, codigo, null, id ?? salud.UltimaObservacionAdmitida);
                return true;
            }
            catch (Exception error)
            {
                salud = new SaludSdkLocal(generacion, true, disponible, salud.Estadisticas,
                    salud.EstadisticasEnUtc, codigo ?? "estadisticas_buffer_no_disponibles",
                    Nativo(error), id ?? salud.UltimaObservacionAdmitida);
                Notificar("estadisticas_buffer_no_disponibles");
                return false;
            }
        }

        private void Notificar(string codigo)
        { try { incidencia(codigo); } catch (Exception) { } }

        private static TelemetryBufferOptions Opciones(string raiz, Guid generacion, string url, Guid agente)
        {
            // Rejects a relative or blank root. The directory becomes root/sdk/generation, with
            // the Guid written as 32 hex digits without hyphens.
            if (string.IsNullOrWhiteSpace(raiz) || !Path.IsPathRooted(raiz) || generacion == Guid.Empty)
                throw new ArgumentException("Raíz o generación inválida.");
            return new TelemetryBufferOptions
            {
                DirectoryPath = Path.Combine(Path.GetFullPath(raiz), "sdk", generacion.ToString("N")),
                BaseUrl = url,
                AgentGuid = agente,
            };
        }

        /// <summary>
        /// Buffer files checked for reparse points before the buffer is opened.
        /// </summary>
        private static string[] ArchivosBuffer = new[] { "telemetry.sqlite3", "telemetry.sqlite3-wal",
            "telemetry.sqlite3-shm", "telemetry.sqlite3-journal", "telemetry.lock" };

        /// <summary>
        /// Checks every ancestor of the directory up to the root, then each known buffer file.
        /// Paths that do not exist yet pass.
        /// </summary>
        private static void ExigirRutaNormal(string ruta)
        {
            if (!Path.IsPathRooted(ruta)) throw new ArgumentException("Se requiere raíz absoluta.");
            for (DirectoryInfo actual = new DirectoryInfo(Path.GetFullPath(ruta)); actual != null;
                 actual = actual.Parent)
                ExigirSinRedireccion(actual.FullName);
            foreach (string nombre in ArchivosBuffer)
                ExigirSinRedireccion(Path.Combine(ruta, nombre));
        }

        private static void ExigirSinRedireccion(string ruta)
        {
            try
            {
                // Only missing paths are tolerated. Other errors from GetAttributes propagate, and
                // the constructor classifies them.
                if ((File.GetAttributes(ruta) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Ruta redirigida.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }

        /// <summary>
        /// Maps SQLite result codes into four storage categories, then access and IO errors to
        /// inaccessible. The fallback depends on whether the failure happened during admission.
        /// </summary>
        private static string Clasificar(Exception error, bool intento)
        {
            SqliteException sql = error as SqliteException;
            if (sql != null)
            {
                if (sql.SqliteErrorCode == 13) return "buffer_almacenamiento_lleno";
                if (sql.SqliteErrorCode == 5 || sql.SqliteErrorCode == 6) return "buffer_ocupado";
                if (sql.SqliteErrorCode == 11 || sql.SqliteErrorCode == 26) return "buffer_corrupto";
                if (sql.SqliteErrorCode == 14 || sql.SqliteErrorCode == 8) return "buffer_inaccesible";
            }
            if (error is UnauthorizedAccessException) return "buffer_inaccesible";
            if (error is IOException) return "buffer_inaccesible";
            return intento ? "admision_indeterminada" : "buffer_no_disponible";
        }

        private static int? Nativo(Exception error)
        {
            SqliteException sql = error as SqliteException;
            // SQLite errors report their extended result code; anything else reports HResult.
            return sql != null ? sql.SqliteExtendedErrorCode : error.HResult;
        }

        public void Dispose()
        {
            // Blocks until the shared stop task finishes, so repeated calls wait on the same stop.
            SolicitarParadaAsincrona().GetAwaiter().GetResult();
        }
    }
}

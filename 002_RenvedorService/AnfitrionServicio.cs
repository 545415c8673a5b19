/*
 * Hosts the background service: it keeps its health, queues diagnostic notices and drives the
 * periodic connection, discovery, measurement, Ddns and external-signal delivery work. Iniciar
 * runs Ejecutar on a pool task. Ejecutar opens the event emitter and runs Inicializar, then loops.
 * Each pass waits up to 100 ms for a queued Aviso, feeds the AgregadorEventos and calls
 * ProcesarConexion, until SolicitarParada cancels the shared token. Health is a SaludServicio
 * value that is reassigned as a whole under `puerta`. `puertaRecuperacion` keeps the periodic
 * pass, shutdown, configuration rebuilds and telemetry submissions from running at the same time.
 * Query methods build dictionaries from snapshots of this state, and administrative requests go to
 * OperacionesPreparadas or to the Preparar/Reconciliar/Confirmar rebuild sequence.
 */
using System;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Renvedor.Comunicacion;
using Renvedor.Contratos;
using Renvedor.IntegracionSdk;
using Renvedor.Medicion;
using Renvedor.Mutaciones;
using Renvedor.Persistencia;
using Jalnevex.SDK;
namespace Renvedor.Servicio
{
    /// <summary>Coordina el ciclo de vida, la cola interna y la salud del servicio.</summary>
    internal sealed class AnfitrionServicio : IOperacionesLocales, IReconstruccionAdministrativa
    {
        /// <summary>
        /// Bounds two things: the notice queue `buzon`, and the table of proposed external signals
        /// that RegistrarExterno trims when it is full.
        /// </summary>
        internal const int CapacidadDiagnosticos = 128;
        /// <summary>
        /// Guards `salud`, `coordinador` and `falloDiagnostico`. It is held only for short reads
        /// and reassignments, so health queries from other threads do not wait on slow work.
        /// </summary>
        private readonly object puerta = new object();
        /// <summary>
        /// Random for each host object. It is reported in health and views, and a rebuild request
        /// must echo it back. A request prepared against an earlier process therefore fails
        /// Preparar and Confirmar.
        /// </summary>
        private readonly Guid instancia = Guid.NewGuid();
        /// <summary>
        /// Producers add with TryAdd and do not block. When 128 notices are waiting, further ones
        /// are counted in `saturaciones` instead of being queued.
        /// </summary>
        private readonly BlockingCollection<Aviso> buzon
            = new BlockingCollection<Aviso>(new ConcurrentQueue<Aviso>(), CapacidadDiagnosticos);
        private readonly IEntornoServicio entorno;
        private readonly Func<SecurityIdentifier, RepositorioConfiguracion> abrirRepositorio;
        private readonly Func<IEmisorEventos> abrirEmisor;
        private readonly IReloj reloj;
        /// <summary>
        /// Works only once. After Cancel, Iniciar refuses to start, Publicar drops notices and the
        /// loop in Ejecutar ends.
        /// </summary>
        private readonly CancellationTokenSource cancelacion = new CancellationTokenSource();
        /// <summary>
        /// Set once by Iniciar, and returned by SolicitarParada so the caller can wait for shutdown
        /// to finish.
        /// </summary>
        private Task tarea;
        private SaludServicio salud;
        private RepositorioConfiguracion repositorio;
        private CoordinadorConfiguracion coordinador;
        private IEmisorEventos emisor;
        /// <summary>
        /// Only MarcarDiagnostico sets it. Every SaludServicio built afterwards carries it, and it
        /// raises the health priority through PrioridadSalud.Calcular.
        /// </summary>
        private string falloDiagnostico;
        /// <summary>
        /// Counts notices refused because the queue was full. The loop swaps it to zero and reports
        /// the total as a single ColaSaturada notice.
        /// </summary>
        private long saturaciones;
        private readonly object puertaVistaDdns = new object();
        /// <summary>
        /// Suffix of the Ddns view version. ConsultarVistaDdns replaces it when the policy object
        /// or the worker's target version changes, so clients see a new version even when the
        /// catalog itself is unchanged.
        /// </summary>
        private string versionPoliticasDdns = Guid.NewGuid().ToString("D");
        private readonly bool habilitarTrabajoDdns;
        private readonly string raizConexion;
        private readonly Func<Guid, string, Guid, string, PropietarioSdk> abrirSdk;
        private readonly Action<EtapaCambio> observarCambio;
        private readonly Action<EtapaDestino> observarDestino;
        /// <summary>
        /// Volatile because request threads read it without a lock, through Atender, ObtenerAdmisor
        /// and the views, while Inicializar or a rebuild replaces it.
        /// </summary>
        private volatile GestorDestinos destinos;
        /// <summary>
        /// Created once, by the first Inicializar with a connection root. Rebuilds keep the same
        /// object and only swap its coordinator and actions.
        /// </summary>
        private volatile OperacionesPreparadas operaciones;
        /// <summary>
        /// SDK actions for the owner in `propietarioOperaciones`. ActualizarConexion stops the old
        /// ones before it replaces them.
        /// </summary>
        private AccionesSdk accionesConexion;
        private PropietarioSdk propietarioOperaciones;
        private TrabajadorDdns trabajadorDdns;
        private GestorDireccionesDdns direccionesDdns;
        /// <summary>
        /// This field and the `...VistaDdns` fields that follow hold the inputs that produced
        /// `ultimaVistaDdns`. If all of them match on the next query, the cached view is returned
        /// without rebuilding it.
        /// </summary>
        private CatalogoDdns origenVistaDdns;
        private VistaDdnsConsulta ultimaVistaDdns;
        private bool configuradaVistaDdns;
        private EstadoPersistidoDdns origenPoliticasDdns;
        private Guid? generacionVistaDdns;
        /// <summary>
        /// Client and catalog version last pushed as Ddns authority, in the form "client:version".
        /// ProcesarAutoridadDdns uses it to skip repeated pushes.
        /// </summary>
        private string ultimaAutoridadDdns;
        private EstadoPersistidoDdns politicasAutoridadDdns;
        /// <summary>
        /// Set to "ddns_persistencia_no_disponible" when an authority update fails and cleared when
        /// one succeeds. It is volatile because view queries read it.
        /// </summary>
        private volatile string codigoPersistenciaDdns;
        private string codigoPersistenciaVistaDdns;
        private string codigoLecturaVistaDdns;
        private string codigoTrabajoVistaDdns;
        private string versionObjetivosVistaDdns;
        private string codigoAliasVistaDdns;
        /// <summary>
        /// Monotonic time before which a failed authority update is not retried. TimeSpan.Zero
        /// means retry at once.
        /// </summary>
        private TimeSpan siguienteAutoridadDdns;
        private readonly IOrigenDescubrimiento origenDescubrimiento;
        private readonly bool habilitarDescubrimiento;
        private volatile DescubrimientoRecursos descubrimiento;
        private AvisosDispositivos avisosDispositivos;
        private readonly Func<IFuenteActividad> abrirActividad;
        private readonly Func<IFuenteRed> abrirRed;
        private readonly Func<IFuenteCpu> abrirCpu;
        private readonly Func<IFuenteRam> abrirRam;
        private volatile RecopiladoresDestino mediciones;
        /// <summary>
        /// Suspend and resume mailbox shared with measurement, the energy observer and Ddns
        /// processing. NotificarEnergia writes to it, and the loop reads Suspendida and Version
        /// from it.
        /// </summary>
        private readonly BuzonEnergia energia;
        private ObservadorEnergiaS0 energiaS0;
        private readonly Action<HechoEnergiaS0> observarEnergiaS0;
        private readonly bool habilitarEnergiaS0;
        /// <summary>
        /// Catalog generation and version last scanned for A/AAAA rows that offer declared mode.
        /// The scan result is cached in the next field.
        /// </summary>
        private string versionNecesidadDireccionesDdns;
        private bool catalogoNecesitaDireccionesDdns;
        /// <summary>
        /// Policy object and generation from which `politicasNecesitanDireccionesDdns` was last
        /// computed. They are compared by reference so the scan runs only after a change.
        /// </summary>
        private EstadoPersistidoDdns politicasNecesidadDireccionesDdns;
        private Guid? generacionNecesidadDireccionesDdns;
        private bool politicasNecesitanDireccionesDdns;
        /// <summary>
        /// Address snapshot and policy object whose aliases were last persisted, with the retry
        /// time and error code used by ProcesarDireccionesDdns.
        /// </summary>
        private FotografiaDireccionesDdns aliasProcesadoDdns;
        private EstadoPersistidoDdns politicasAliasDdns;
        private TimeSpan siguienteAliasDdns;
        private volatile string codigoAliasDdns;
        /// <summary>
        /// True while Confirmar is rebuilding. Atender then rejects everything except result
        /// lookups and commits, and AtenderExterna rejects everything.
        /// </summary>
        private volatile bool reconstruyendo;
        private ReconstruccionConfiguracion recuperacion;
        private readonly Action<EtapaReconstruccion> observarReconstruccion;
        /// <summary>
        /// Serializes ProcesarConexion, CerrarConexion, rebuild confirmation and telemetry
        /// submissions. ProcesarConexion only tries the lock and skips its pass when the lock is
        /// busy.
        /// </summary>
        private readonly object puertaRecuperacion = new object();
        /// <summary>
        /// Wraps repository result reads and failure writes. The rebuild also holds it while it
        /// disposes and clears `repositorio`, so those steps do not overlap.
        /// </summary>
        private readonly object puertaResultados = new object();
        /// <summary>
        /// One flag per SDK incident (retrying, authentication suspended, control fault, delivery
        /// paused, rejections pending), at indexes 0 to 4. It is also the lock for
        /// PublicarEstadoSdk.
        /// </summary>
        private readonly bool[] incidenciasSdk = new bool[5];
        /// <summary>
        /// Number of entries RegistrarExterno has evicted from the external-signal tables. It is
        /// reported in listings.
        /// </summary>
        private long descartesExternos;
        private readonly object puertaExternas = new object();
        /// <summary>
        /// Signals submitted without an approved definition, keyed by signal Id. There are at most
        /// CapacidadDiagnosticos entries, and an entry is removed once that signal is accepted.
        /// </summary>
        private readonly Dictionary<string, EntradaExterna> propuestasExternas
            = new Dictionary<string, EntradaExterna>();
        /// <summary>
        /// Refused submissions keyed by "Id/Sid", with at most 256 entries. GetExternalSignal shows
        /// the five most recent for a signal.
        /// </summary>
        private readonly Dictionary<string, EntradaExterna> fallosExternos
            = new Dictionary<string, EntradaExterna>();
        /// <summary>
        /// Last external-delivery problem. It is cleared when an admission succeeds or when the
        /// queue drains, and ConstruirVista reports it as a health failure.
        /// </summary>
        private volatile string codigoEntregaExterna;
        /// <summary>
        /// Pending external deliveries, refreshed from the coordinator with Interlocked so listings
        /// can read it without taking the delivery path.
        /// </summary>
        private long pendientesEntregaExterna;
        /// <summary>
        /// Monotonic time before which ProcesarEntregaExternas does nothing, set 5 seconds ahead
        /// after a refusal or an error.
        /// </summary>
        private TimeSpan proximaEntregaExterna;
        /// <summary>
        /// Production wiring. It uses EntornoWindows, a repository opened per service SID with a
        /// DPAPI protector, a RegistroEventosWindows emitter and the system clock. It also passes
        /// `raiz` as the connection root, which turns on recovery, destinations, discovery and the
        /// Ddns actions.
        /// </summary>
        internal AnfitrionServicio(string servicio, string raiz) : this(
            new EntornoWindows(servicio, raiz),
            sid => RepositorioConfiguracion.Abrir(
                raiz, new Persistencia.ProtectorDpapi(sid)),
            () => new RegistroEventosWindows(),
            new RelojSistema(), raiz)
        { }
        /// <summary>
        /// Injectable constructor. The four leading dependencies are required; the optional
        /// factories and observers may be null, and a null `raizConexion` leaves out recovery,
        /// destinations, administrative operations and discovery. Nothing runs until Iniciar. The
        /// initial health is degraded, the connection stopped, the code "cargando_configuracion"
        /// and the instance not yet initialized.
        /// </summary>
        internal AnfitrionServicio(
            IEntornoServicio entorno,
            Func<SecurityIdentifier, RepositorioConfiguracion> abrirRepositorio,
            Func<IEmisorEventos> abrirEmisor,
            IReloj reloj, string raizConexion = null,
            Func<Guid, string, Guid, string, PropietarioSdk> abrirSdk = null,
            Action<EtapaCambio> observarCambio = null,
            Action<EtapaDestino> observarDestino = null,
            Action<EtapaReconstruccion> observarReconstruccion = null,
            IOrigenDescubrimiento origenDescubrimiento = null,
            bool habilitarDescubrimiento = true,
            Func<IFuenteActividad> abrirActividad = null,
            Func<IFuenteRed> abrirRed = null,
            Func<IFuenteCpu> abrirCpu = null,
            Func<IFuenteRam> abrirRam = null,
            Action<HechoEnergiaS0> observarEnergiaS0 = null,
            bool habilitarEnergiaS0 = true,
            bool habilitarTrabajoDdns = true)
        {
            // A missing required dependency fails here with ArgumentNullException, before any
            // other field is set.
            this.entorno = entorno ?? throw new ArgumentNullException(nameof(entorno));
            this.abrirRepositorio = abrirRepositorio ?? throw new ArgumentNullException(nameof(abrirRepositorio));
            this.abrirEmisor = abrirEmisor ?? throw new ArgumentNullException(nameof(abrirEmisor));
            this.reloj = reloj ?? throw new ArgumentNullException(nameof(reloj));
            this.raizConexion = raizConexion;
            this.abrirSdk = abrirSdk;
            this.observarCambio = observarCambio;
            this.observarDestino = observarDestino;
            this.observarReconstruccion = observarReconstruccion;
            this.origenDescubrimiento = origenDescubrimiento;
            this.habilitarDescubrimiento = habilitarDescubrimiento;
            this.abrirActividad = abrirActividad;
            this.abrirRed = abrirRed;
            this.abrirCpu = abrirCpu;
            this.abrirRam = abrirRam;
            this.observarEnergiaS0 = observarEnergiaS0;
            this.habilitarEnergiaS0 = habilitarEnergiaS0;
            this.habilitarTrabajoDdns = habilitarTrabajoDdns;
            // Created here because the mailbox is readonly and must exist before the first
            // NotificarEnergia call, which can arrive before Iniciar.
            energia = new BuzonEnergia(reloj);
            salud = new SaludServicio(
                instancia,
                Renvedor.Contratos.EstadoFuncional.Degradado,
                Renvedor.Contratos.EstadoConexion.Detenido,
                Renvedor.Contratos.EstadoEntrega.Disponible,
                "cargando_configuracion", null, null, null, false, false);
        }

        /// <summary>
        /// Starts the host once. A second call, or a call after SolicitarParada, throws instead of
        /// starting another loop.
        /// </summary>
        internal void Iniciar()
        {
            lock (puerta)
            {
                // The check and the assignment share the lock, so two racing callers cannot both
                // start a task.
                if (tarea != null || cancelacion.IsCancellationRequested)
                    throw new InvalidOperationException(
                        "El anfitrión ya se inició o detuvo.");
                tarea = Task.Run(Ejecutar);
            }
        }

        /// <summary>
        /// Queues a diagnostic notice for the loop and returns true only when it was queued. An
        /// undefined code throws before anything else is checked. After cancellation, when the
        /// queue is full, or once it is completed or disposed, the call returns false. Only the
        /// full case is counted in `saturaciones`. `recuperado` marks the notice as the end of a
        /// condition rather than its start.
        /// </summary>
        internal bool Publicar(CodigoEvento codigo, bool recuperado = false)
        {
            if (!Enum.IsDefined(typeof(CodigoEvento), codigo)) throw new ArgumentOutOfRangeException(nameof(codigo));
            if (cancelacion.IsCancellationRequested) return false;
            try
            {
                // TryAdd with no timeout returns false at once when 128 notices are waiting.
                if (buzon.TryAdd(new Aviso(codigo, recuperado))) return true;
            }
            catch (InvalidOperationException)
            {
                // Adding to a completed queue throws InvalidOperationException, and so does adding
                // after Ejecutar has disposed it, because ObjectDisposedException derives from it.
                // Both are reported as not queued.
                return false;
            }
            Interlocked.Increment(ref saturaciones);
            return false;
        }

        /// <summary>
        /// Returns the current snapshot. Writers replace `salud` instead of changing it, so the
        /// caller gets one consistent set of fields.
        /// </summary>
        internal SaludServicio ConsultarSalud()
        {
            lock (puerta)
                return salud;
        }

        /// <summary>Obtiene el coordinador de configuración.</summary>
        internal CoordinadorConfiguracion ObtenerCoordinador()
        {
            // Fails with "base_inaccesible" while stopping, before Inicializar has published a
            // coordinator, and during a rebuild, which sets the field to null.
            lock (puerta)
            {
                if (salud.Deteniendo || coordinador == null)
                    throw new ErrorConfiguracion("base_inaccesible",
                        "El coordinador de configuración no está disponible.");
                return coordinador;
            }
        }

        /// <summary>
        /// Marks health as stopping and keeps the current diagnostic, then cancels. It returns the
        /// loop task so the caller can wait for teardown to finish, or a completed task if Iniciar
        /// never ran. Repeated calls return the same task.
        /// </summary>
        internal Task SolicitarParada()
        {
            lock (puerta)
            {
                salud = salud.ConDiagnostico(falloDiagnostico, true);
                cancelacion.Cancel();
                return tarea ?? Task.CompletedTask;
            }
        }

        /// <summary>
        /// Body of the background task. Failing to open the emitter is not fatal: the failure is
        /// recorded as a diagnostic and Emitir then skips events.
        /// </summary>
        private void Ejecutar()
        {
            var agregador = new AgregadorEventos();
            try
            {
                try
                {
                    emisor = abrirEmisor();
                }
                catch (Exception)
                {
                    MarcarDiagnostico("registro_eventos_no_disponible");
                }
                // Emitted before initialization, so the start is logged even when configuration
                // loading fails next.
                Emitir(CatalogoEventos.Crear(CodigoEvento.Inicio));
                // Inicializar catches its own failures and only records them in health. The loop
                // below runs in every case, so notices, health queries and a later rebuild still
                // work while the service is unconfigured.
                Inicializar(agregador);
                while (!cancelacion.IsCancellationRequested)
                {
                    // The 100 ms wait sets the cadence. ProcesarConexion runs once per pass, about
                    // every 100 ms when idle and sooner when notices keep arriving.
                    if (buzon.TryTake(out var aviso, 100))
                    {
                        foreach (var evento in agregador.Recibir(aviso.Codigo, aviso.Recuperado, reloj.TiempoMonotonico))
                            Emitir(evento);
                    }

                    // Reading and resetting in one Interlocked call means a drop that happens
                    // during this pass is counted in the next report and not lost. For example, 3
                    // refused notices produce one ColaSaturada notice with a count of 3.
                    long perdidos = Interlocked.Exchange(ref saturaciones, 0);
                    if (perdidos > 0)
                    {
                        MarcarDiagnostico("diagnosticos_saturados");
                        foreach (var evento in agregador.Recibir(CodigoEvento.ColaSaturada, false, reloj.TiempoMonotonico, perdidos))
                            Emitir(evento);
                    }
                    // Called on every pass, with or without a notice, so the aggregator can emit
                    // summaries that are due by monotonic time.
                    foreach (var evento in agregador.Resumir(reloj.TiempoMonotonico))
                        Emitir(evento);
                    ProcesarConexion();
                }
            }
            finally
            {
                // The nested finally emits Parada and closes the emitter even if closing the
                // connection or the repository throws. The queue is disposed last, and any later
                // Publicar then returns false.
                try
                {
                    CerrarConexion();
                    repositorio?.Dispose();
                }
                finally
                {
                    Emitir(CatalogoEventos.Crear(CodigoEvento.Parada));
                    CerrarEmisor();
                    buzon.Dispose();
                }
            }
        }

        /// <summary>
        /// Brings the host from empty to configured; Confirmar calls it again after a rebuild.
        /// `fase` names the step in progress, so an exception without its own code maps to that
        /// step. For example, an IOException from PrepararTemporal becomes "temporal_no_disponible"
        /// and the TemporalNoDisponible event. On failure, health becomes SinConfigurar with that
        /// code.
        /// </summary>
        private void Inicializar(AgregadorEventos agregador)
        {
            ConfiguracionPersistida persistida = null;
            string fase = "perfil_servicio_invalido";
            try
            {
                // Cancellation is checked between the slow environment steps, so a stop during
                // start-up exits without starting the next step.
                cancelacion.Token.ThrowIfCancellationRequested();
                SecurityIdentifier sid = entorno.ComprobarPerfil();
                cancelacion.Token.ThrowIfCancellationRequested();
                fase = "temporal_no_disponible";
                entorno.PrepararTemporal();
                cancelacion.Token.ThrowIfCancellationRequested();
                fase = "fallo_interno";
                // With a connection root, rebuild recovery is created and resumed before the
                // repository is opened.
                if (raizConexion != null)
                {
                    var protectorRecuperacion = new ProtectorDpapi(sid);
                    recuperacion = new ReconstruccionConfiguracion(
                        raizConexion, protectorRecuperacion, observarReconstruccion);
                    // Created only on the first pass. Its failure callback queues FalloInterno,
                    // and it is passed this host for rebuild requests.
                    if (operaciones == null)
                        operaciones = new OperacionesPreparadas(null, c => Publicar(
                            CodigoEvento.FalloInterno), this);
                    recuperacion.Reanudar();
                }
                repositorio = abrirRepositorio(sid);
                // GestorDestinos reports owner and plan changes back through ActualizarConexion.
                if (raizConexion != null)
                    destinos = new GestorDestinos(
                        raizConexion, repositorio, reloj,
                        ActualizarConexion, abrirSdk, observarDestino);
                CoordinadorConfiguracion actual = new CoordinadorConfiguracion(
                    repositorio, destinos, observarCambio);
                // The configuration is read before the coordinator is published. If this read
                // throws, ObtenerCoordinador keeps failing and the failure is mapped through
                // `fase`.
                persistida = actual.ConsultarConfiguracion();
                lock (puerta)
                    coordinador = actual;
                // The lambdas read `direccionesDdns` each time they run, so the worker uses the
                // manager created on the next line and its later replacements.
                trabajadorDdns = habilitarTrabajoDdns
                    ? new TrabajadorDdns(
                        actual,
                        reloj,
                        () => direccionesDdns?.Fotografia,
                        () => direccionesDdns?.Codigo) : null;
                // Created even without a connection root. The loop then decides with
                // ProcesarDireccionesDdns whether it should be active.
                direccionesDdns = new GestorDireccionesDdns(reloj, null);
                if (raizConexion != null)
                {
                    operaciones.ActualizarCoordinador(actual);
                    // Gives administrative Ddns actions the live SDK catalog and validation of a
                    // policy's address source against the current snapshot.
                    operaciones.ActualizarAccionesDdns(new AccionesDdns(
                        actual,
                        () => destinos?.ConsultarPropietario()?.ConsultarCatalogoDdns(),
                        politica => ValidarFuentePoliticaDdns(politica)));
                }
                // The discovery object is created before the configuration check below.
                // ProcesarDescubrimiento only drives it once health is initialized without a
                // configuration code.
                InicializarDescubrimiento();
                // A URL, an agent or a stored secret missing is reported as
                // "configuracion_invalida". The catch below turns it into SinConfigurar health.
                if (persistida.Url == null || persistida.Agente == null
                    || !persistida.SecretoConfigurado)
                    throw new ErrorPersistencia("configuracion_invalida",
                        "La conexión no está configurada.");
                // From here on an ArgumentException from the validator is reported as invalid
                // configuration rather than an internal failure.
                fase = "configuracion_invalida";
                string secretoInicial = null;
                try
                {
                    secretoInicial = repositorio.RecuperarSecretoParaServicio();
                    ValidadorConexion.Validar(
                        persistida.Url, persistida.Agente.Value, secretoInicial);
                }
                finally { secretoInicial = null; }
                fase = "fallo_interno";
                // The number of enabled signals feeds the health priority. For example, a
                // configured service with 0 enabled signals is ranked differently from one with 3.
                int habilitados = persistida.Ajustes.Count(a => a.Configuracion.Habilitada);
                // Success health is initialized with no configuration code and a stopped
                // connection, and it keeps any stop already requested.
                lock (puerta)
                    salud = new SaludServicio(instancia,
                        PrioridadSalud.Calcular(true, falloDiagnostico != null, habilitados,
                            0, null),
                        Renvedor.Contratos.EstadoConexion.Detenido,
                        Renvedor.Contratos.EstadoEntrega.Disponible,
                        null, falloDiagnostico, persistida.Epoca, persistida.RevisionTexto,
                        true, salud.Deteniendo);
                // Destinations start only after health reports a valid configuration.
                destinos?.Inicializar(persistida);
            }
            catch (OperationCanceledException) when (cancelacion.IsCancellationRequested) { }
            catch (Exception exc)
            {
                // The error's own code wins over `fase`, except that an ArgumentException during
                // validation is forced to "configuracion_invalida". For example, a bad URL throws
                // ArgumentException in phase "configuracion_invalida", which gives the
                // ConfiguracionInvalida event.
                ErrorPersistencia error = exc as ErrorPersistencia;
                string codigo = error?.Codigo ?? fase;
                if (exc is ArgumentException && fase == "configuracion_invalida")
                    codigo = "configuracion_invalida";
                // When the persistence error wraps a SqliteException, its primary and extended
                // error codes are carried into health for diagnosis.
                var sqlite = error?.InnerException as Microsoft.Data.Sqlite.SqliteException;
                lock (puerta)
                    salud = new SaludServicio(instancia,
                        Renvedor.Contratos.EstadoFuncional.Degradado,
                        Renvedor.Contratos.EstadoConexion.SinConfigurar,
                        Renvedor.Contratos.EstadoEntrega.Disponible,
                        codigo, falloDiagnostico, persistida?.Epoca,
                        persistida?.RevisionTexto, true, salud.Deteniendo,
                        sqlite?.SqliteErrorCode, sqlite?.SqliteExtendedErrorCode);
                // The failure reaches the log as an aggregated event. TraducirCodigo maps codes it
                // does not know to FalloInterno.
                foreach (var evento in agregador.Recibir(
                    TraducirCodigo(codigo), false, reloj.TiempoMonotonico))
                    Emitir(evento);
            }
        }

        /// <summary>
        /// Records a lasting diagnostic code and copies it into the current health, keeping the
        /// stopping flag.
        /// </summary>
        private void MarcarDiagnostico(string codigo)
        {
            lock (puerta)
            {
                falloDiagnostico = codigo;
                salud = salud.ConDiagnostico(codigo, salud.Deteniendo);
            }
        }

        /// <summary>
        /// Does nothing without an emitter. If writing fails, the emitter is closed and the
        /// diagnostic recorded, so later events are skipped.
        /// </summary>
        private void Emitir(EventoServicio evento)
        {
            if (emisor == null) return;
            try
            {
                emisor.Emitir(evento);
            }
            catch (Exception)
            {
                CerrarEmisor();
                MarcarDiagnostico("registro_eventos_no_disponible");
            }
        }

        /// <summary>
        /// The field is cleared before disposal, so an emitter whose Dispose throws is not used
        /// again.
        /// </summary>
        private void CerrarEmisor()
        {
            var emisorActual = emisor;
            emisor = null;
            if (emisorActual == null) return;
            try
            {
                emisorActual.Dispose();
            }
            catch (Exception)
            {
                MarcarDiagnostico("registro_eventos_no_disponible");
            }
        }

        /// <summary>
        /// Maps persistence and initialization codes to event codes. Any other string, such as
        /// "fallo_interno" or "coordinacion_sdk_fallida", becomes FalloInterno.
        /// </summary>
        private static CodigoEvento TraducirCodigo(string codigo)
        {
            switch (codigo)
            {
                case "base_ausente": return CodigoEvento.BaseAusente;
                case "base_corrupta": return CodigoEvento.BaseCorrupta;
                case "acceso_denegado": return CodigoEvento.AccesoDenegado;
                case "formato_incompatible": return CodigoEvento.FormatoIncompatible;
                case "configuracion_invalida": return CodigoEvento.ConfiguracionInvalida;
                case "secreto_no_recuperable": return CodigoEvento.SecretoNoRecuperable;
                case "perfil_servicio_invalido": return CodigoEvento.PerfilInvalido;
                case "temporal_no_disponible": return CodigoEvento.TemporalNoDisponible;
                case "base_inaccesible": return CodigoEvento.BaseInaccesible;
                case "ocupado": return CodigoEvento.Ocupado;
                case "espacio_insuficiente": return CodigoEvento.EspacioInsuficiente;
                default: return CodigoEvento.FalloInterno;
            }
        }

        /// <summary>
        /// Throws when there is no destination manager: without a connection root, before
        /// initialization, or during a rebuild.
        /// </summary>
        internal EnrutadorAdmision ObtenerAdmisor()
        {
            EnrutadorAdmision admisor = destinos?.Admision;
            if (admisor == null)
                throw new InvalidOperationException(
                    "No está disponible el coordinador de destino.");
            return admisor;
        }

        /// <summary>
        /// Routes administrative requests. The two external-signal reads go first and have their
        /// own checks. While stopping, only the mutation calls are refused, and during a rebuild
        /// everything except result lookups and commits is refused. All other requests go to
        /// OperacionesPreparadas, and "base_inaccesible" is returned when that does not exist.
        /// </summary>
        public Renvedor.Comunicacion.RespuestaOperacion Atender(
            string operacion, Dictionary<string, object> carga,
            Renvedor.Comunicacion.ActorCanal actor)
        {
            if (operacion == "GetExternalSignals" || operacion == "GetExternalSignal")
                return AtenderExterna(operacion, carga, actor);
            if (cancelacion.IsCancellationRequested
                && (operacion == "PrepareMutation" || operacion == "CommitMutation"))
                return new Renvedor.Comunicacion.RespuestaOperacion("unavailable", null,
                    "operacion_no_disponible",
                    "El servicio está parando; no acepta nuevas mutaciones.");
            if (reconstruyendo && operacion != "GetOperationResult"
                && operacion != "CommitMutation")
                return new Renvedor.Comunicacion.RespuestaOperacion("unavailable", null,
                    "recuperando_configuracion", "La reconstrucción está en curso.");
            OperacionesPreparadas operacionesActuales = operaciones;
            return operacionesActuales?.Atender(operacion, carga, actor) ?? new RespuestaOperacion(
                "unavailable", null, "base_inaccesible",
                "La configuración administrativa no está disponible; consulte el diagnóstico local.");
        }

        /// <summary>
        /// Callback from GestorDestinos when the connection plan or SDK owner changes. It uses the
        /// plan's candidate configuration, or the committed one when there is no plan, to retune
        /// measurement and rebuild health, unless a stop is in progress. When the owner object
        /// changes, the old SDK actions are stopped and new ones are built only for an owner whose
        /// session is open.
        /// </summary>
        private void ActualizarConexion(PropietarioSdk propietario, PlanCambio plan)
        {
            ConfiguracionPersistida actual = plan?.Candidata ?? coordinador.ConsultarConfiguracion();
            mediciones?.AplicarConfiguracion(actual);
            lock (puerta)
            {
                if (salud.Deteniendo)
                    return;
                // Configured means a URL, an agent and a stored secret. Without all three, health
                // shows SinConfigurar with "configuracion_invalida".
                bool configurada = actual.Url != null && actual.Agente.HasValue
                        && actual.SecretoConfigurado;
                int habilitados = actual.Ajustes.Count(a => a.Configuracion.Habilitada);
                salud = new SaludServicio(
                    instancia,
                    PrioridadSalud.Calcular(
                        configurada, falloDiagnostico != null, habilitados, 0, null),
                    configurada
                        ? Renvedor.Contratos.EstadoConexion.Detenido
                        : Renvedor.Contratos.EstadoConexion.SinConfigurar,
                    Renvedor.Contratos.EstadoEntrega.Disponible,
                    configurada ? null : "configuracion_invalida", falloDiagnostico,
                    actual.Epoca, actual.RevisionTexto, true, false);
            }
            // Owners are compared by reference, so the actions are rebuilt only when
            // GestorDestinos hands over a different owner object.
            if (!ReferenceEquals(propietario, propietarioOperaciones))
            {
                // Waits synchronously for the old actions to stop, so two action sets never exist
                // for different owners at once.
                accionesConexion?.SolicitarParadaAsincrona().GetAwaiter().GetResult();
                propietarioOperaciones = propietario;
                accionesConexion = propietario != null
                    && propietario.ConsultarSalud().Abierto
                    ? new AccionesSdk(
                        coordinador, propietario,
                        RecuperarSecretoSdk,
                        _ => Publicar(CodigoEvento.FalloInterno))
                    : null;
                operaciones.ActualizarAccionesSdk(accionesConexion);
            }
        }

        /// <summary>
        /// One pass of periodic work. If a rebuild or a submission holds `puertaRecuperacion`, the
        /// pass is skipped instead of blocking the loop. Order: energy observer, discovery,
        /// external deliveries, destinations, measurement, Ddns, then SDK incident events.
        /// </summary>
        private void ProcesarConexion()
        {
            if (!Monitor.TryEnter(puertaRecuperacion))
                return;
            try
            {
                // The energy observer is created only after initialization has produced health
                // without a configuration code. The initial code "cargando_configuracion" keeps it
                // off until then.
                if (ConsultarSalud().CodigoConfiguracion == null)
                    InicializarEnergiaS0();
                // Discovery does not scan while the system is suspended.
                if (!energia.Suspendida)
                    ProcesarDescubrimiento();
                GestorDestinos actuales = destinos;
                if (actuales == null)
                    return;
                // External deliveries are drained before the destinations are processed in the
                // same pass.
                ProcesarEntregaExternas();
                try
                {
                    actuales.Procesar();
                    ProcesarMedicion();
                    PropietarioSdk propietarioActual = actuales.ConsultarPropietario();
                    if (propietarioActual != null)
                    {
                        // The Ddns work runs in this order. SDK-side processing comes first, then
                        // authority persistence and the address decision, which also runs with a
                        // null catalog when there is no owner. The Ddns worker and the SDK state
                        // events follow.
                        propietarioActual.ProcesarDdns(
                            energia.Suspendida, energia.Version);
                        ProcesarAutoridadDdns(
                            propietarioActual.ConsultarCatalogoDdns());
                    }
                    ProcesarDireccionesDdns(propietarioActual?.ConsultarCatalogoDdns());
                    if (propietarioActual != null)
                    {
                        trabajadorDdns?.Procesar(
                            propietarioActual, energia.Suspendida, energia.Version);
                        PublicarEstadoSdk(propietarioActual.ConsultarEstadoSdk());
                    }
                }
                catch (Exception)
                {
                    // A failure in SDK coordination is recorded and logged, and the loop carries
                    // on with the next pass.
                    MarcarDiagnostico("coordinacion_sdk_fallida");
                    Publicar(CodigoEvento.FalloInterno);
                }
            }
            finally { Monitor.Exit(puertaRecuperacion); }
        }

        /// <summary>
        /// Teardown under `puertaRecuperacion`, so it cannot overlap a pass or a rebuild. Energy
        /// and discovery, which also closes measurement, stop first. Then addresses and operations
        /// close, and coordinator mutations, SDK actions and destinations are awaited
        /// synchronously. The Ddns worker finishes last.
        /// </summary>
        private void CerrarConexion()
        {
            lock (puertaRecuperacion)
            {
                CerrarEnergiaS0();
                CerrarDescubrimiento();
                direccionesDdns?.Cerrar();
                operaciones?.Dispose();
                coordinador?.CerrarMutacionesAsincrono().GetAwaiter().GetResult();
                accionesConexion?.SolicitarParadaAsincrona().GetAwaiter().GetResult();
                destinos?.CerrarAsincrono().GetAwaiter().GetResult();
                trabajadorDdns?.Finalizar();
            }
        }

        /// <summary>Obtiene la vista de consulta del estado real de conexión.</summary>
        internal VistaConsultas ConsultarVista()
        {
            // Uses the SDK state of the current owner, if any; ConsultarVistaConSdk takes a state
            // the caller already has.
            return ConstruirVista(destinos?.ConsultarPropietario()?.ConsultarEstadoSdk());
        }
        internal VistaConsultas ConsultarVistaConSdk(EstadoSesionSdk estadoSdk)
        {
            return ConstruirVista(estadoSdk);
        }

        /// <summary>
        /// Builds the full status view. Health and coordinator are read together under the lock;
        /// the other sources are read without it. A failed configuration read becomes the database
        /// code. Codes from every source are gathered as health incidents. Per-signal rows combine
        /// defaults, inventory resources and confirmed readings. The returned lookups keep this
        /// snapshot's configuration and collectors.
        /// </summary>
        private VistaConsultas ConstruirVista(EstadoSesionSdk estadoSdk)
        {
            VistaInventario inventario = descubrimiento?.Consultar();
            RecopiladoresDestino recopiladoresActuales = mediciones;
            SaludServicio saludActual;
            CoordinadorConfiguracion coordinadorActual;
            lock (puerta)
            {
                saludActual = salud;
                coordinadorActual = coordinador;
            }
            ConfiguracionPersistida configuracion = null;
            string codigoInventario = null;
            string destinoCodigo = destinos?.ConsultarCodigo();
            try
            {
                if (coordinadorActual != null)
                    configuracion = coordinadorActual.ConsultarConfiguracion();
            }
            catch (ErrorConfiguracion error) { codigoInventario = error.Codigo; }
            // Without a configuration or its own error code, the database code falls back to the
            // health configuration code, then to "base_inaccesible".
            if (configuracion == null && codigoInventario == null)
                codigoInventario = saludActual.CodigoConfiguracion
                    ?? "base_inaccesible";
            // Collectors built for another epoch or buffer generation are ignored. For example,
            // after a rebuild changes the epoch, readings from the old collectors are not shown
            // until ProcesarMedicion replaces them.
            if (configuracion == null ||
                (recopiladoresActuales != null
                 && (recopiladoresActuales.Epoca != configuracion.Epoca
                     || recopiladoresActuales.Generacion
                     != configuracion.GeneracionBuffer)))
                recopiladoresActuales = null;
            var confirmados = recopiladoresActuales?.Consultar(configuracion);
            SaludPaquete saludPaquete = SaludPaquete.Calcular(configuracion, confirmados);
            var estadoEnergia = energiaS0?.Consultar();
            string codigoEnergia = estadoEnergia?["code"] as string;
            var incidenciasSalud = IncidenciasSalud.Inventario(configuracion, inventario);
            VistaDdnsConsulta vistaDdns = ConsultarVistaDdns(configuracion);
            var camposDdns = (Dictionary<string, object>)vistaDdns.Estado();
            // The Ddns view's errors count as health failures and its warnings as warnings.
            foreach (string codigoDdns in (System.Collections.IEnumerable)camposDdns["errores"])
                incidenciasSalud.Fallar(codigoDdns);
            foreach (string codigoDdns in (System.Collections.IEnumerable)camposDdns["advertencias"])
                incidenciasSalud.Advertir(codigoDdns);
            incidenciasSalud.Incorporar(saludPaquete.Incidencias);
            incidenciasSalud.Fallar(codigoInventario);
            incidenciasSalud.Fallar(saludActual.CodigoConfiguracion);
            incidenciasSalud.Fallar(saludActual.CodigoDiagnostico);
            incidenciasSalud.Fallar(destinoCodigo);
            incidenciasSalud.Fallar(codigoEnergia);
            incidenciasSalud.Fallar(codigoEntregaExterna);
            // SDK buffer, control, pause and rejection problems are added only when an SDK state
            // is known. An unavailable buffer without a code is reported as
            // "buffer_no_disponible".
            if (estadoSdk != null)
            {
                incidenciasSalud.Fallar(estadoSdk.Almacenamiento.Codigo);
                if (!estadoSdk.Almacenamiento.DisponibleParaAdmision)
                    incidenciasSalud.Fallar(
                        estadoSdk.Almacenamiento.Codigo ?? "buffer_no_disponible");
                if (estadoSdk.FalloControl)
                    incidenciasSalud.Fallar("fallo_control_sdk");
                if (estadoSdk.EntregaPausada)
                    incidenciasSalud.Fallar("entrega_pausada");
                if (estadoSdk.HayRechazados)
                    incidenciasSalud.Fallar("rechazos_pendientes");
            }
            // lastIssue checks the codes in a fixed order: database, configuration, first health
            // failure, SDK control, SDK delivery, and finally the first warning.
            string ultimoDiagnostico = codigoInventario ?? saludActual.CodigoConfiguracion
                ?? incidenciasSalud.Codigo ?? estadoSdk?.CodigoControl
                ?? estadoSdk?.CodigoEntrega ?? incidenciasSalud.Advertencia;
            // Base state from health alone. The SDK branch below overwrites it when an SDK state
            // is known.
            var estado = new Dictionary<string, object>
            {
                ["state"] = NombreEstado((saludActual.Funcional).ToString()),
                ["connectionState"] = NombreEstado((saludActual.Conexion).ToString()),
                ["deliveryState"] = NombreEstado((saludActual.Entrega).ToString()),
                ["serviceName"] = "RenvedorAgent",
                ["initialized"] = saludActual.Inicializada,
                ["stopping"] = saludActual.Deteniendo,
                ["database"] = new Dictionary<string, object>
                {
                    ["available"] = configuracion != null,
                    ["code"] = codigoInventario,
                    ["sqliteCode"] = saludActual.CodigoSqlite,
                    ["sqliteExtendedCode"] = saludActual.CodigoExtendidoSqlite
                },
                ["buffer"] = new Dictionary<string, object>
                {
                    ["available"] = false,
                    ["code"] = "sdk_no_inicializado"
                },
                ["counters"] = new Dictionary<string, object>
                {
                    ["configuredSignals"] = configuracion == null ? null
                        : (object)(configuracion.Ajustes.Count + saludPaquete.ExternasConfiguradas),
                    ["collectionAvailable"] = saludPaquete.Disponible
                },
                ["lastIssue"] = ultimoDiagnostico,
                ["health"] = incidenciasSalud.Consultar()
            };
            if (estadoSdk != null)
            {
                // With SDK state, the top-level state comes from the package health counts:
                // enabled, completed and waiting signals.
                estado["state"] = NombreEstado(PrioridadSalud.Calcular(
                    configuracion != null && saludActual.CodigoConfiguracion == null,
                    incidenciasSalud.Codigo != null, saludPaquete.Habilitadas,
                    saludPaquete.Completadas, saludPaquete.Esperando).ToString());
                estado["connectionState"] = NombreEstado(estadoSdk.Conexion.ToString());
                estado["deliveryState"] = NombreEstado(estadoSdk.Entrega.ToString());
                estado["buffer"] = new Dictionary<string, object>
                {
                    ["available"] = estadoSdk.Almacenamiento.DisponibleParaAdmision,
                    ["code"] = estadoSdk.Almacenamiento.Codigo,
                    ["pending"] = estadoSdk.Almacenamiento.Estadisticas?.Pending,
                    ["batched"] = estadoSdk.Almacenamiento.Estadisticas?.Batched,
                    ["rejected"] = estadoSdk.Almacenamiento.Estadisticas?.Rejected,
                    ["statisticsAtUtc"] = estadoSdk.Almacenamiento
                        .EstadisticasEnUtc?.ToString("o"),
                    ["admissionIndeterminate"] = estadoSdk.Almacenamiento
                        .AdmisionIndeterminada
                };
                estado["sdk"] = new Dictionary<string, object>
                {
                    ["controlFault"] = estadoSdk.FalloControl,
                    ["deliveryPaused"] = estadoSdk.EntregaPausada,
                    ["hasRejected"] = estadoSdk.HayRechazados,
                    ["sessionConfigurationObserved"] = estadoSdk.ConfiguracionSesionObservada,
                    ["heartbeatsAccepted"] = estadoSdk.LatidosAceptados,
                    ["lastControlOperation"] = estadoSdk.OperacionControl,
                    ["lastControlFailure"] = estadoSdk.MotivoControl,
                    ["lastControlHttpStatus"] = estadoSdk.EstadoHttpControl,
                    ["controlCode"] = estadoSdk.CodigoControl,
                    ["deliveryCode"] = estadoSdk.CodigoEntrega
                };
            }
            // Destination codes are added whenever a manager exists. When a configuration is valid
            // but no SDK state is known, the state and buffer show the destination code instead of
            // the SDK's.
            if (destinos != null)
            {
                estado["destinationIssue"] = destinoCodigo;
                estado["destinationNativeCode"] = destinos.ConsultarCodigoNativo();
                if (estadoSdk == null && configuracion != null
                    && saludActual.CodigoConfiguracion == null)
                {
                    estado["state"] = NombreEstado(PrioridadSalud.Calcular(
                        true, incidenciasSalud.Codigo != null,
                        saludPaquete.Habilitadas, 0, null).ToString());
                    estado["buffer"] = new Dictionary<string, object>
                    {
                        ["available"] = false,
                        ["code"] = destinoCodigo ?? "sdk_no_inicializado"
                    };
                }
            }
            Dictionary<string, object> ajustesPublicos = null;
            var gruposPublicos = new List<FilaConsulta>();
            if (estadoEnergia != null)
                estado["energy"] = estadoEnergia;
            // Discovery counters default to zero and codes to null when there is no inventory or
            // no device notifier.
            estado["discovery"] = new Dictionary<string, object>
            {
                ["available"] = inventario != null,
                ["scans"] = inventario?.Barridos ?? 0L,
                ["code"] = inventario?.Codigo,
                ["unitsCode"] = inventario?.CodigoUnidades,
                ["nicsCode"] = inventario?.CodigoNics,
                ["notificationCode"] = avisosDispositivos?.Codigo,
                ["deviceEvents"] = avisosDispositivos?.Recibidos ?? 0L
            };
            // With a configuration, the public settings list each catalog signal's defaults and
            // minimum window. Only whether a secret is stored is shown, not the secret.
            if (configuracion != null)
            {
                var publicos = new Dictionary<string, object>();
                foreach (DefinicionSenal definicion in CatalogoBasico.Definiciones)
                {
                    var valores = AjustesPublicos(ConfiguracionSenal.Predeterminada(definicion));
                    valores.Add("ventana_minima_segundos", definicion.VentanaMinimaSegundos);
                    publicos.Add(definicion.Clave, valores);
                }
                ajustesPublicos = new Dictionary<string, object>
                {
                    ["conexion"] = new Dictionary<string, object>
                    {
                        ["url"] = configuracion.Url,
                        ["guid"] = configuracion.Agente?.ToString("D"),
                        ["secreto_configurado"] = configuracion.SecretoConfigurado
                    },
                    ["valores_predeterminados"] = publicos
                };
                // Each stored signal starts with its settings and placeholder status fields.
                // Inventory data and confirmed readings below then overwrite these fields.
                foreach (AjustePersistido ajuste in configuracion.Ajustes)
                {
                    var fila = AjustesPublicos(ajuste.Configuracion);
                    fila.Add("categoria", ajuste.Identidad.Categoria);
                    fila.Add("clave", ajuste.Identidad.Clave);
                    fila.Add("tag", ajuste.Identidad.Tag);
                    if (ajuste.Configuracion.EsRed)
                    {
                        fila.Add("publicacion_red", ajuste.PublicacionRed);
                        // A network signal still waiting for publication explains that it is
                        // waiting for the first valid measurement.
                        fila.Add("motivo_espera_publicacion", ajuste.PublicacionRed == "pendiente" ? "primera_medicion_valida_pendiente" : null);
                    }
                    fila.Add("unidad", "%");
                    // A disabled signal reports "desactivada" with its status available. An
                    // enabled one has no status until inventory or a confirmed reading supplies
                    // one.
                    fila.Add("estado", ajuste.Configuracion.Habilitada ? null : "desactivada");
                    fila.Add("estado_disponible", !ajuste.Configuracion.Habilitada);
                    fila.Add("recopilacion_disponible", false);
                    fila.Add("ultimo_error", null);
                    fila.Add("ultima_observacion_admitida", null);
                    fila.Add("entrega_pendiente", null);
                    var tipoEspera = CatalogoBasico.Obtener(ajuste.Identidad.Clave).TipoRecurso;
                    // Only non-global signal kinds have a resource. The resource is looked up by
                    // kind and original name in the current inventory.
                    if (tipoEspera != TipoRecursoSenal.Global && inventario != null && inventario.Recursos.TryGetValue(VistaInventario.Clave(tipoEspera, ajuste.NombreOriginal), out var recursoEspera))
                    {
                        if (ajuste.Configuracion.Habilitada)
                        {
                            fila["estado"] = recursoEspera.Estado;
                            fila["estado_disponible"] = true;
                        }
                        fila["ultimo_error"] = recursoEspera.Codigo;
                        fila["recurso"] = new Dictionary<string, object>
                        {
                            ["nombre_original"] = recursoEspera.Recurso.Nombre,
                            ["identidad_nativa"] = recursoEspera.Recurso.IdentidadNativa.Length == 0 ? null : recursoEspera.Recurso.IdentidadNativa,
                            ["contexto"] = JsonEstricto.Leer(System.Text.Encoding.UTF8.GetBytes(recursoEspera.Recurso.ContextoJson))
                        };
                    }
                    System.Collections.Generic.IReadOnlyDictionary<string, object> lectura;
                    if (confirmados != null && confirmados.TryGetValue(
                        ajuste.Identidad, out lectura))
                    {
                        // Confirmed reading fields are copied over the row, except the internal
                        // "completa_observada" flag.
                        foreach (var campo in lectura)
                        {
                            if (campo.Key != "completa_observada")
                                fila[campo.Key] = campo.Value;
                        }
                        fila["recopilacion_disponible"] = true;
                        fila["estado_disponible"] = true;
                    }
                    if (confirmados != null)
                    {
                        try
                        {
                            // A protocol error while reading recent values leaves
                            // "lectura_reciente" null instead of failing the whole view.
                            fila["lectura_reciente"] = recopiladoresActuales.ConsultarLecturas(
                                configuracion, ajuste.Identidad.Categoria,
                                ajuste.Identidad.Clave, ajuste.Identidad.Tag);
                        }
                        catch (ErrorProtocolo) { fila["lectura_reciente"] = null; }
                    }
                    // The row key joins category, key and tag with NUL characters, so ("a","bc")
                    // and ("ab","c") give different keys.
                    gruposPublicos.Add(new FilaConsulta(
                        ajuste.Identidad.Categoria + "\0" + ajuste.Identidad.Clave
                            + "\0" + ajuste.Identidad.Tag,
                        fila));
                }
            }
            estado["ddns"] = vistaDdns.Estado();
            // Fixed capability flags, plus the list of signal keys that can carry a latest
            // reading.
            estado["capabilities"] = new Dictionary<string, object>
            {
                ["signalReadings"] = 1,
                ["latestReading"] = 1,
                ["latestReadingsInSignals"] = 1,
                ["latestReadingKeys"] = new object[] { "cpu_uso", "ram_uso", "disco_espacio",
                    "disco_actividad", "red_recepcion", "red_transmision" }
            };
            // The lambdas capture this call's configuration and collectors. A later lookup through
            // the view then reads the same epoch the view reported, even after the loop has
            // replaced `mediciones`.
            return new VistaConsultas(
                saludActual.Instancia,
                configuracion?.Epoca.ToString("D"), configuracion?.RevisionTexto,
                inventario?.Version ?? "inventario_no_disponible", estado,
                ajustesPublicos, gruposPublicos, codigoInventario, vistaDdns,
                direccionesDdns?.Vista,
                recopiladoresActuales == null ? null : (Func<string, string, string, object>)(
                    (categoria, clave, etiqueta) =>
                    recopiladoresActuales.ConsultarLecturas(
                        configuracion, categoria, clave, etiqueta)),
                recopiladoresActuales == null ? null : (Func<string, string, string, object>)(
                    (categoria, clave, etiqueta) =>
                    recopiladoresActuales.ConsultarHistorico(
                        configuracion, categoria, clave, etiqueta)));
        }

        /// <summary>
        /// Common public settings for one signal. Network signals also show whether they emit
        /// without a valid measurement.
        /// </summary>
        private static Dictionary<string, object> AjustesPublicos(ConfiguracionSenal configuracion)
        {
            var ajustes = new Dictionary<string, object>
            {
                ["habilitada"] = configuracion.Habilitada,
                ["ventana_segundos"] = configuracion.VentanaSegundos,
                ["histeresis_puntos"] = configuracion.HisteresisPuntos,
                ["trazabilidad_segundos"] = configuracion.TrazabilidadSegundos
            };
            if (configuracion.EsRed)
                ajustes.Add("emitir_sin_medicion_valida", configuracion.EmitirSinMedicionValida);
            return ajustes;
        }

        /// <summary>
        /// Converts an enum name to snake case by adding '_' before each capital except the first.
        /// For example, "SinConfigurar" becomes "sin_configurar", and each capital in a run gets
        /// its own '_', so "ABC" becomes "a_b_c".
        /// </summary>
        private static string NombreEstado(string nombre)
        {
            var salida = new System.Text.StringBuilder();
            for (int i = 0; i < nombre.Length; i++)
            {
                if (i > 0 && char.IsUpper(nombre[i]))
                    salida.Append('_');
                salida.Append(char.ToLowerInvariant(nombre[i]));
            }
            return salida.ToString();
        }

        /// <summary>
        /// "canal_no_disponible" becomes a lasting diagnostic plus an event, and
        /// "cliente_no_autenticado" only an event. Other codes are ignored.
        /// </summary>
        internal void NotificarCanal(string codigo)
        {
            if (codigo == "canal_no_disponible")
            {
                MarcarDiagnostico(codigo);
                Publicar(CodigoEvento.CanalNoDisponible);
                return;
            }
            if (codigo == "cliente_no_autenticado")
                Publicar(CodigoEvento.ClienteNoAutenticado);
        }

        /// <summary>
        /// Writes the current catalog's concession identifiers to storage as the Ddns authority. It
        /// acts only on a current catalog with a coordinator, after the retry time. It skips when
        /// both the client:version identity and the stored policy object are unchanged. A failed
        /// write sets the error code and waits PredeterminadosDdns.ReintentoPersistenciaSegundos. A
        /// false result caches nothing, so the next pass tries again.
        /// </summary>
        private void ProcesarAutoridadDdns(CatalogoDdns catalogo)
        {
            if (catalogo?.Vigente != true || coordinador == null)
                return;
            if (reloj.TiempoMonotonico < siguienteAutoridadDdns)
                return;
            try
            {
                EstadoPersistidoDdns politicas = coordinador.ConsultarDdns();
                string identidad = catalogo.Cliente.ToString("D") + ":" + catalogo.Version;
                if (identidad == ultimaAutoridadDdns && ReferenceEquals(politicas, politicasAutoridadDdns))
                    return;
                // Identifiers are compared ordinally. Duplicates in the catalog collapse into one
                // entry of the set.
                if (coordinador.ActualizarAutoridadDdns(
                    catalogo.Generacion, new HashSet<string>(
                        catalogo.Identificadores, StringComparer.Ordinal)))
                {
                    politicasAutoridadDdns = coordinador.ConsultarDdns();
                    ultimaAutoridadDdns = identidad;
                    codigoPersistenciaDdns = null;
                    siguienteAutoridadDdns = TimeSpan.Zero;
                }
            }
            catch (Exception)
            {
                codigoPersistenciaDdns = "ddns_persistencia_no_disponible";
                siguienteAutoridadDdns = reloj.TiempoMonotonico + TimeSpan.FromSeconds(PredeterminadosDdns.ReintentoPersistenciaSegundos);
            }
        }

        /// <summary>
        /// Validator given to AccionesDdns. It checks a proposed policy source against the current
        /// address snapshot, or null when there is none, at the current monotonic time.
        /// </summary>
        internal void ValidarFuentePoliticaDdns(ParchePoliticaDdns parche)
        {
            SelectorDireccionesDdns.Validar(
                direccionesDdns?.Fotografia, parche.Fuente,
                reloj.TiempoMonotonico);
        }

        /// <summary>
        /// Builds the Ddns view and caches it. Inputs are gathered outside the lock; the cached
        /// view is reused when every input matches. Otherwise, rows come from the SDK catalog plus
        /// local policies that have no catalog row, sorted by concession. Each row gets a code and
        /// a state from local, reconciliation and remote data. The summary state, counts and capped
        /// error lists are derived from those rows.
        /// </summary>
        private VistaDdnsConsulta ConsultarVistaDdns(ConfiguracionPersistida configuracion)
        {
            bool configurada = configuracion?.SecretoConfigurado == true
                && configuracion.Url != null && configuracion.Agente != null;
            CatalogoDdns catalogoActual = destinos?.ConsultarPropietario()
                ?.ConsultarCatalogoDdns();
            EstadoPersistidoDdns politicasActuales = null;
            string codigoLecturaActual = null;
            // Of the read errors, only "ddns_persistencia_no_disponible" is shown. Any other
            // configuration error just leaves the policies null.
            try { if (configuracion != null) politicasActuales = coordinador?.ConsultarDdns(configuracion); }
            catch (ErrorConfiguracion error)
            { if (error.Codigo == "ddns_persistencia_no_disponible") codigoLecturaActual = error.Codigo; }
            Guid? generacion = configuracion?.GeneracionBuffer;
            string codigoTrabajoActual = trabajadorDdns?.ConsultarCodigo(
                politicasActuales, generacion);
            string versionTrabajoActual = trabajadorDdns?.VersionObjetivos;
            // The alias persistence error matters only when an active declared policy exists for
            // the current buffer generation.
            string codigoAliasActual = politicasActuales != null && politicasActuales.Politicas.Any(
                p => p.Generacion == generacion && p.Activa && p.Modo == "declarada")
                ? codigoAliasDdns : null;
            lock (puertaVistaDdns)
            {
                // A cached view is reused only when a catalog exists and the catalog and policy
                // objects are the same references. Every code, the generation and the worker's
                // target version must also match.
                if (catalogoActual != null
                    && ReferenceEquals(catalogoActual, origenVistaDdns)
                    && configurada == configuradaVistaDdns
                    && ReferenceEquals(politicasActuales, origenPoliticasDdns)
                    && generacion == generacionVistaDdns
                    && codigoPersistenciaDdns == codigoPersistenciaVistaDdns
                    && codigoLecturaActual == codigoLecturaVistaDdns
                    && codigoTrabajoActual == codigoTrabajoVistaDdns
                    && versionTrabajoActual == versionObjetivosVistaDdns
                    && codigoAliasActual == codigoAliasVistaDdns)
                    return ultimaVistaDdns;
                // The version suffix is replaced only when the policies or targets changed. A
                // catalog change alone already changes the prefix built below.
                if (!ReferenceEquals(politicasActuales, origenPoliticasDdns)
                    || versionTrabajoActual != versionObjetivosVistaDdns)
                    versionPoliticasDdns = Guid.NewGuid().ToString("D");
                // Policies, intents and reconciliations are filtered to the configuration's buffer
                // generation and keyed by concession with ordinal comparison. When there are no
                // policies, empty dictionaries are used.
                Dictionary<string, PoliticaDdns> porConcesion =
                    politicasActuales == null ? null : politicasActuales.Politicas
                    .Where(p => p.Generacion == generacion)
                    .ToDictionary(p => p.Concesion, StringComparer.Ordinal);
                if (porConcesion == null) porConcesion = new Dictionary<string, PoliticaDdns>();
                Dictionary<string, FichaIntencionDdns> fichas = politicasActuales == null ? null
                    : politicasActuales.Fichas.Where(f => f.Generacion == generacion)
                    .ToDictionary(f => f.Concesion, StringComparer.Ordinal);
                if (fichas == null) fichas = new Dictionary<string, FichaIntencionDdns>();
                Dictionary<string, ControlReconciliacionDdns> reconciliaciones =
                    politicasActuales == null ? null
                    : politicasActuales.Reconciliaciones
                    .Where(r => r.Generacion == generacion)
                    .ToDictionary(r => r.Concesion,
                        r => ControlReconciliacionDdns.Leer(r.UltimaDecisionJson),
                        StringComparer.Ordinal);
                if (reconciliaciones == null)
                    reconciliaciones = new Dictionary<string, ControlReconciliacionDdns>();
                // Ordinal sorting gives a stable row order, and the summary lists are sorted the
                // same way.
                var filas = new SortedDictionary<string, Dictionary<string, object>>(
                    StringComparer.Ordinal);
                if (catalogoActual != null)
                    foreach (string fila in catalogoActual.FilasJson)
                    {
                        // Each catalog row is parsed from JSON, and its remote "vigente" is
                        // overwritten with the catalog-level flag.
                        var correspondencia = (Dictionary<string, object>)JsonEstricto
                            .Leer(System.Text.Encoding.UTF8.GetBytes(fila));
                        ((Dictionary<string, object>)correspondencia["remoto"])["vigente"] =
                            catalogoActual.Vigente;
                        filas.Add((string)correspondencia["concesion_id"], correspondencia);
                    }
                // A local policy with no catalog row gets a placeholder with no version, marked
                // not current, so it still appears in the view.
                foreach (PoliticaDdns politica in porConcesion.Values)
                    if (!filas.ContainsKey(politica.Concesion))
                        filas.Add(politica.Concesion, new Dictionary<string, object>
                        {
                            ["concesion_id"] = politica.Concesion,
                            ["remoto"] = new Dictionary<string, object>
                            {
                                ["version"] = null, ["vigente"] = false
                            },
                            ["local"] = null
                        });
                var filasVista = new System.Collections.Generic.List<FilaConsulta>();
                int desactivadas = 0;
                var errores = new System.Collections.Generic.SortedSet<string>(
                    System.StringComparer.Ordinal);
                var advertencias = new System.Collections.Generic.SortedSet<string>(
                    System.StringComparer.Ordinal);
                // Persistence, read, worker and alias codes are global and are added as errors
                // before any row is looked at.
                if (codigoPersistenciaDdns != null)
                    errores.Add(codigoPersistenciaDdns);
                if (codigoLecturaActual != null)
                    errores.Add(codigoLecturaActual);
                if (codigoTrabajoActual != null)
                    errores.Add(codigoTrabajoActual);
                if (codigoAliasActual != null)
                    errores.Add(codigoAliasActual);
                foreach (var par in filas)
                {
                    porConcesion.TryGetValue(
                        par.Key, out PoliticaDdns politicaLocal);
                    fichas.TryGetValue(par.Key, out FichaIntencionDdns ficha);
                    var remoto = (Dictionary<string, object>)par.Value["remoto"];
                    bool conRegistro = remoto.TryGetValue(
                        "registro", out object registroValor);
                    string tipoRemoto = conRegistro
                        ? (string)((Dictionary<string, object>)registroValor)["tipo"]
                        : null;
                    // An intent is out of date when it was recorded for a different policy
                    // revision than the stored one.
                    bool fichaDesfasada = ficha != null
                        && politicaLocal != null
                        && ficha.RevisionPolitica != politicaLocal.Revision;
                    reconciliaciones.TryGetValue(
                        par.Key, out ControlReconciliacionDdns controlConocido);
                    // Code order: an out-of-date intent gives "ddns_resultado_indeterminado".
                    // Otherwise the reconciliation code counts only if it resolved the current
                    // policy revision. A local failure from the worker overrides both.
                    string codigo = fichaDesfasada
                        ? "ddns_resultado_indeterminado"
                        : politicaLocal != null
                        && controlConocido?.RevisionResolucion
                        == politicaLocal.Revision
                        ? controlConocido.Codigo : null;
                    if (politicaLocal != null)
                        codigo = trabajadorDdns?.ConsultarFalloLocal(politicaLocal)
                            ?? codigo;
                    // State cascade, first match wins. A remote record that is not A or AAAA is
                    // "fuera_de_alcance". No local policy is "pendiente_configuracion". Inactive,
                    // or a current catalog without a record, is "inactiva_sin_autoridad". Then
                    // come reconfirmation, an out-of-date intent, a catalog that is not current,
                    // and an indeterminate intent. Anything else is "pendiente_envio".
                    string estado = conRegistro && tipoRemoto != "A" && tipoRemoto != "AAAA"
                        ? "fuera_de_alcance"
                        : politicaLocal == null ? "pendiente_configuracion"
                        : !politicaLocal.Activa
                            || (catalogoActual?.Vigente == true && !conRegistro)
                        ? "inactiva_sin_autoridad"
                        : politicaLocal.NecesitaReconfirmar ? "conflicto_remoto"
                        : fichaDesfasada ? "resultado_indeterminado"
                        : catalogoActual?.Vigente != true ? "esperando_catalogo"
                        : ficha?.Estado == "indeterminada" ? "resultado_indeterminado"
                        : "pendiente_envio";
                    // For an active, current, settled policy, remote progress can replace the
                    // code. A record that cannot be operated or a target that is incompatible or
                    // deleted gives "ddns_registro_no_operable", and a failed or blocked
                    // publication gives "ddns_publicacion_fallida".
                    if (politicaLocal?.Activa == true && conRegistro
                        && catalogoActual?.Vigente == true
                        && !politicaLocal.NecesitaReconfirmar && !fichaDesfasada)
                    {
                        var progreso = (Dictionary<string, object>)remoto["progreso"];
                        if (Equals(remoto["condicion"], "registro_no_operable")
                            || Equals(progreso["terminal"], "objetivo_incompatible")
                            || Equals(progreso["terminal"], "objetivo_eliminado"))
                        {
                            codigo = "ddns_registro_no_operable";
                        }
                        else if (Equals(progreso["terminal"], "publicacion_fallida")
                            || Equals(remoto["condicion"], "publicacion_fallida")
                            || Equals(remoto["condicion"], "publicacion_bloqueada"))
                        {
                            codigo = "ddns_publicacion_fallida";
                        }
                        else if (politicaLocal.Modo == "observada"
                            && TrabajadorDdns.CumpleObservado(remoto, tipoRemoto)
                            && ficha == null)
                        {
                            codigo = null;
                            estado = Equals(progreso["terminal"], "publicada")
                                ? "publicada"
                                : Equals(remoto["condicion"], "esperando_observacion")
                                ? "esperando_observacion" : "publicando";
                        }
                    }
                    ObjetivoDdns objetivo = politicaLocal?.Modo == "declarada"
                        ? trabajadorDdns?.ConsultarObjetivo(politicaLocal) : null;
                    // With no blocking code and no open intent, a wait code maps to a specific
                    // waiting state. A declared target already met remotely shows "publicada" or
                    // "publicando".
                    if (politicaLocal?.Activa == true
                        && !politicaLocal.NecesitaReconfirmar
                        && conRegistro && catalogoActual?.Vigente == true
                        && ficha == null
                        && (codigo == null || TrabajadorDdns.EsEspera(codigo)))
                    {
                        if (TrabajadorDdns.EsEspera(codigo)
                            && codigo != "ddns_estabilidad_no_determinada")
                            estado = codigo == "ddns_estabilizando_direccion"
                                ? "estabilizando"
                                : codigo == "ddns_interfaz_ausente"
                                ? "sin_interfaz"
                                : codigo == "ddns_seleccion_ambigua"
                                ? "seleccion_ambigua" : "sin_direccion";
                        else if (objetivo != null
                            && TrabajadorDdns.CumpleObjetivo(remoto, objetivo))
                            estado = Equals(
                                ((Dictionary<string, object>)remoto["progreso"])["terminal"],
                                "publicada") ? "publicada" : "publicando";
                    }
                    // Any other code on an active policy marks the row "error". Conflict and
                    // indeterminate states are kept so that they stay visible.
                    if (codigo != null && politicaLocal?.Activa == true
                        && !TrabajadorDdns.EsTransporte(codigo)
                        && !TrabajadorDdns.EsEspera(codigo)
                        && estado != "conflicto_remoto"
                        && estado != "resultado_indeterminado")
                        estado = "error";
                    // Rows awaiting configuration are counted for the global
                    // "pendiente_configuracion" state and the summary count.
                    if (estado == "pendiente_configuracion") desactivadas++;
                    // Informative codes are left out of the lists. Transport and wait codes are
                    // warnings, and all other codes on active policies are errors.
                    if (codigo != null && politicaLocal?.Activa == true
                        && !TrabajadorDdns.EsInformativa(codigo))
                    {
                        if (TrabajadorDdns.EsTransporte(codigo)
                            || TrabajadorDdns.EsEspera(codigo))
                            advertencias.Add(codigo);
                        else errores.Add(codigo);
                    }
                    par.Value["local"] = new Dictionary<string, object>
                    {
                        ["configurada"] = politicaLocal != null,
                        ["estado"] = estado,
                        ["modo"] = politicaLocal?.Modo,
                        ["fuente"] = politicaLocal?.Fuente?.Proyectar(),
                        ["revision_politica"] = politicaLocal?.Revision.ToString(
                            System.Globalization.CultureInfo.InvariantCulture),
                        ["codigo"] = codigo,
                        ["alias_nativo"] = politicaLocal?.AliasNativo,
                        ["necesita_reconfirmar"] = politicaLocal?.NecesitaReconfirmar == true,
                        ["intencion"] = ficha == null ? null : new Dictionary<string,object>
                        {
                            ["solicitud_id"] = ficha.Solicitud,
                            ["version_esperada"] = ficha.VersionEsperada,
                            ["estado"] = ficha.Estado,
                            ["desfasada"] = fichaDesfasada
                        }
                    };
                    filasVista.Add(new FilaConsulta(par.Key, par.Value));
                }
                // A catalog-level code counts as an error only when some policy is active and the
                // code is a response, limit or access failure. Otherwise it is a warning.
                string codigoAgregado = catalogoActual?.Codigo;
                bool agregadoActivoNoGestionable = codigoAgregado != null
                    && porConcesion.Values.Any(p => p.Activa)
                    && (codigoAgregado == "ddns_respuesta_invalida"
                        || codigoAgregado == "ddns_limite_catalogo"
                        || codigoAgregado == "ddns_acceso_denegado");
                if (codigoAgregado != null)
                {
                    if (agregadoActivoNoGestionable)
                        errores.Add(codigoAgregado);
                    else advertencias.Add(codigoAgregado);
                }
                int activas = porConcesion.Values.Count(p => p.Activa && !p.NecesitaReconfirmar);
                // Global state, first match wins: not configured, error, warning, no catalog, only
                // rows awaiting configuration, active policies, or none managed.
                string estadoGlobal = !configurada ? "sin_configurar"
                    : errores.Count > 0 ? "error"
                    : advertencias.Count > 0 ? "advertencia"
                    : catalogoActual?.Disponible != true ? "esperando_catalogo"
                    : desactivadas > 0 && activas == 0 ? "pendiente_configuracion"
                    : activas > 0 ? "operativo" : "sin_gestion_activa";
                // The view counts as available when the catalog is available or any local policy
                // exists for this generation.
                bool disponible = catalogoActual?.Disponible == true || porConcesion.Count > 0;
                var resumen = new Dictionary<string,object>
                {
                    ["estado"] = estadoGlobal,
                    ["disponible"] = disponible,
                    ["vigente"] = catalogoActual?.Vigente == true,
                    ["fecha_consulta_utc"] = catalogoActual?.ConsultaUtc?.ToString("o"),
                    ["ultima_correcta_utc"] = catalogoActual?.CorrectaUtc?.ToString("o"),
                    ["version_catalogo"] = catalogoActual?.Version,
                    ["concesiones_conocidas"] = disponible ? (object)filasVista.Count : null,
                    ["politicas_activas"] = politicasActuales == null ? null : (object)activas,
                    ["pendientes_configuracion"] = catalogoActual?.Disponible == true ? (object)desactivadas : null,
                    ["intenciones_no_resueltas"] = politicasActuales == null ? null : (object)fichas.Count,
                    ["codigo"] = errores.FirstOrDefault() ?? advertencias.FirstOrDefault(),
                    ["errores"] = errores.Take(32).ToArray(),
                    ["advertencias"] = advertencias.Take(32).ToArray(),
                    ["resumen_recortado"] = errores.Count > 32 || advertencias.Count > 32
                };
                // Without a catalog the version is the buffer generation. With one it is
                // generation:client:version:current. The policy suffix is appended below.
                string version = catalogoActual == null
                    ? generacion?.ToString("D")
                    : catalogoActual.Generacion.ToString("D") + ":"
                      + catalogoActual.Cliente.ToString("D") + ":"
                      + catalogoActual.Version + ":" + catalogoActual.Vigente;
                var vista = new VistaDdnsConsulta(version + ":"
                    + versionPoliticasDdns, disponible, resumen, filasVista,
                    codigoLecturaActual ?? ((politicasActuales == null && configurada
                        && catalogoActual?.Disponible == true)
                        ? "ddns_configuracion_no_disponible" : null));
                // The view and every input that produced it are stored together under the lock,
                // for the cache check on the next call.
                origenVistaDdns = catalogoActual;
                ultimaVistaDdns = vista;
                configuradaVistaDdns = configurada;
                origenPoliticasDdns = politicasActuales;
                generacionVistaDdns = generacion;
                codigoPersistenciaVistaDdns = codigoPersistenciaDdns;
                codigoLecturaVistaDdns = codigoLecturaActual;
                codigoTrabajoVistaDdns = codigoTrabajoActual;
                versionObjetivosVistaDdns = versionTrabajoActual;
                codigoAliasVistaDdns = codigoAliasActual;
                return vista;
            }
        }

        /// <summary>
        /// Needs both the enable flag and a connection root. Without an injected origin, the
        /// Windows discovery source is used.
        /// </summary>
        private void InicializarDescubrimiento()
        {
            if (!habilitarDescubrimiento || raizConexion == null) return;
            descubrimiento = new DescubrimientoRecursos(origenDescubrimiento ?? new OrigenDescubrimientoWindows(),
                coordinador, repositorio, reloj, null);
        }

        /// <summary>
        /// Runs a discovery pass only when the host is initialized, not stopping and has no
        /// configuration code. The device notifier is subscribed once, and only with the default
        /// origin. It is bound to the current discovery object until CerrarDescubrimiento clears
        /// it.
        /// </summary>
        private void ProcesarDescubrimiento()
        {
            DescubrimientoRecursos actual = descubrimiento;
            SaludServicio estado = ConsultarSalud();
            if (actual == null || estado.Deteniendo || estado.CodigoConfiguracion != null || !estado.Inicializada)
                return;
            if (avisosDispositivos == null && origenDescubrimiento == null)
                avisosDispositivos = new AvisosDispositivos(() => actual.NotificarCambio());
            actual.Procesar();
        }

        /// <summary>
        /// Measurement closes first, then the device notifier. Clearing both fields lets the next
        /// initialization create new ones.
        /// </summary>
        private void CerrarDescubrimiento()
        {
            CerrarMedicion();
            avisosDispositivos?.Dispose();
            avisosDispositivos = null;
            descubrimiento = null;
        }

        /// <summary>
        /// Secret provider for AccionesSdk. It refuses while stopping, without a repository, before
        /// initialization, or while a configuration code is set, and reads the secret under the
        /// health lock.
        /// </summary>
        internal string RecuperarSecretoSdk()
        {
            lock (puerta)
            {
                if (salud.Deteniendo || repositorio == null
                    || !salud.Inicializada || salud.CodigoConfiguracion != null)
                    throw new InvalidOperationException(
                        "La conexión durable no está disponible.");
                return repositorio.RecuperarSecretoParaServicio();
            }
        }

        /// <summary>
        /// Turns SDK state into edge-triggered events, one flag per incident. The retry flag stays
        /// raised after Reintentando until the connection reports Conectado. For example,
        /// Reintentando then Desconectado then Conectado gives one "retrying" event and one
        /// "recovered" event.
        /// </summary>
        internal void PublicarEstadoSdk(EstadoSesionSdk estado)
        {
            lock (incidenciasSdk)
            {
                bool reintento = estado.Conexion
                        == Renvedor.Contratos.EstadoConexion.Reintentando
                    || (incidenciasSdk[0]
                        && estado.Conexion
                        != Renvedor.Contratos.EstadoConexion.Conectado);
                PublicarTransicionSdk(0, reintento,
                    CodigoEvento.ConexionReintentando);
                PublicarTransicionSdk(1,
                    estado.Conexion
                        == Renvedor.Contratos.EstadoConexion.AutenticacionSuspendida,
                    CodigoEvento.AutenticacionSuspendida);
                PublicarTransicionSdk(2, estado.FalloControl,
                    CodigoEvento.FalloControlSdk);
                PublicarTransicionSdk(3, estado.EntregaPausada,
                    CodigoEvento.EntregaPausada);
                PublicarTransicionSdk(4, estado.HayRechazados,
                    CodigoEvento.RechazadosPendientes);
            }
        }

        /// <summary>
        /// Publishes only on a change, with `recuperado` true when the incident clears. The flag is
        /// updated only if the notice was queued. A dropped notice is therefore tried again on the
        /// next call.
        /// </summary>
        private void PublicarTransicionSdk(int indice, bool activa, CodigoEvento codigo)
        {
            if (incidenciasSdk[indice] == activa) return;
            if (Publicar(codigo, !activa))
                incidenciasSdk[indice] = activa;
        }

        /// <summary>
        /// Created once, and only when the environment is the real Windows one. On suspend or
        /// resume the observer asks discovery to rescan.
        /// </summary>
        private void InicializarEnergiaS0()
        {
            if (!habilitarEnergiaS0 || energiaS0 != null || !(entorno is EntornoWindows))
                return;
            energiaS0 = new ObservadorEnergiaS0(reloj, energia, () => descubrimiento?.NotificarCambio(), observarEnergiaS0);
        }

        private void CerrarEnergiaS0()
        {
            energiaS0?.Dispose();
        }

        /// <summary>
        /// Suspend and the three resume statuses update the energy mailbox; a resume also asks
        /// discovery to rescan. Other statuses are ignored.
        /// </summary>
        internal void NotificarEnergia(PowerBroadcastStatus estado)
        {
            if (estado == PowerBroadcastStatus.Suspend)
            {
                energia.Publicar(true);
                return;
            }
            if (estado == PowerBroadcastStatus.ResumeAutomatic
                || estado == PowerBroadcastStatus.ResumeSuspend
                || estado == PowerBroadcastStatus.ResumeCritical)
            {
                energia.Publicar(false);
                descubrimiento?.NotificarCambio();
            }
        }

        /// <summary>
        /// Decides whether the address manager should watch interfaces, then persists interface
        /// aliases from a current snapshot. Watching needs a complete connection configuration. It
        /// also needs either an active declared policy for the current generation, or a catalog of
        /// the same generation offering an A/AAAA record in declared mode. Both conditions are
        /// recomputed only when their inputs change.
        /// </summary>
        private void ProcesarDireccionesDdns(CatalogoDdns catalogo)
        {
            if (direccionesDdns == null || coordinador == null) return;
            ConfiguracionPersistida cfg = coordinador.ConsultarConfiguracion();
            bool necesita = cfg.Url != null && cfg.Agente != null
                && cfg.SecretoConfigurado;
            EstadoPersistidoDdns politicas = null;
            // A configuration error while reading policies leaves them null, which counts as no
            // declared policy.
            try { politicas = coordinador.ConsultarDdns(cfg); } catch (ErrorConfiguracion) { }
            if (!ReferenceEquals(politicas, politicasNecesidadDireccionesDdns)
                || cfg.GeneracionBuffer != generacionNecesidadDireccionesDdns)
            {
                politicasNecesitanDireccionesDdns = politicas != null
                    && politicas.Politicas.Any(p =>
                        p.Generacion == cfg.GeneracionBuffer
                        && p.Activa && p.Modo == "declarada");
                politicasNecesidadDireccionesDdns = politicas;
                generacionNecesidadDireccionesDdns = cfg.GeneracionBuffer;
            }
            // The key is generation and version. With no catalog it is ":", so the scan runs once
            // more when a catalog first appears.
            string version = (catalogo?.Generacion.ToString("D")) + ":" + catalogo?.Version;
            if (!string.Equals(version, versionNecesidadDireccionesDdns, StringComparison.Ordinal))
            {
                catalogoNecesitaDireccionesDdns = false;
                if (catalogo?.Disponible == true)
                    foreach (string fila in catalogo.FilasJson)
                    {
                        var remoto = (Dictionary<string, object>)((Dictionary<string, object>)JsonEstricto
                            .Leer(System.Text.Encoding.UTF8.GetBytes(fila)))["remoto"];
                        string tipo = (string)((Dictionary<string, object>)remoto["registro"])["tipo"];
                        // One A or AAAA row offering "declarada" among its modes is enough, so the
                        // scan stops at the first match.
                        if ((tipo == "A" || tipo == "AAAA") && ((System.Collections.IList)remoto["modos"])
                            .Cast<object>().Any(m => Equals(m, "declarada")))
                        {
                            catalogoNecesitaDireccionesDdns = true;
                            break;
                        }
                    }
                versionNecesidadDireccionesDdns = version;
            }
            bool habilitado = necesita && (politicasNecesitanDireccionesDdns
                || (cfg.GeneracionBuffer != null
                    && catalogo?.Generacion == cfg.GeneracionBuffer
                    && catalogoNecesitaDireccionesDdns));
            direccionesDdns.Procesar(habilitado, cfg.GeneracionBuffer,
                energia.Suspendida, catalogo?.Cliente, energia.Version);
            FotografiaDireccionesDdns fotografia = direccionesDdns.Fotografia;
            // Aliases are written only from a current snapshot after the retry time, and only when
            // the snapshot or the policy object changed since the last successful write.
            if (fotografia?.Vigente(reloj.TiempoMonotonico) == true
                && reloj.TiempoMonotonico >= siguienteAliasDdns
                && (!ReferenceEquals(fotografia, aliasProcesadoDdns)
                    || !ReferenceEquals(politicas, politicasAliasDdns)))
            {
                try
                {
                    // Writes each interface's alias by NIC for the current buffer generation. On
                    // success it records what was written and clears the retry time and the error
                    // code.
                    if (coordinador.ActualizarAliasDdns(cfg.GeneracionBuffer.Value,
                        fotografia.Interfaces.ToDictionary(i => i.Nic, i => i.Alias)))
                    {
                        aliasProcesadoDdns = fotografia;
                        politicasAliasDdns = coordinador.ConsultarDdns();
                        siguienteAliasDdns = TimeSpan.Zero;
                        codigoAliasDdns = null;
                    }
                }
                catch (Exception) { codigoAliasDdns = "ddns_persistencia_no_disponible"; siguienteAliasDdns = reloj.TiempoMonotonico + TimeSpan.FromSeconds(PredeterminadosDdns.ReintentoPersistenciaSegundos); }
            }
        }


        /// <summary>
        /// Runs one measurement cycle when inventory, a coordinator and destinations exist and
        /// there is no configuration code. The coordinator supplies the configuration to the
        /// callback. Without a buffer generation nothing is measured. Collectors are rebuilt when
        /// the generation or epoch changes, and a source factory that was not given is passed as
        /// null.
        /// </summary>
        private void ProcesarMedicion()
        {
            VistaInventario inventario = descubrimiento?.Consultar();
            CoordinadorConfiguracion actual = coordinador;
            if (inventario == null || actual == null || destinos == null
                || ConsultarSalud().CodigoConfiguracion != null)
                return;
            actual.IntentarCicloMedicion(configuracion =>
            {
                if (!configuracion.GeneracionBuffer.HasValue)
                    return;
                if (mediciones == null
                    || mediciones.Generacion != configuracion.GeneracionBuffer.Value
                    || mediciones.Epoca != configuracion.Epoca)
                {
                    CerrarMedicion();
                    mediciones = new RecopiladoresDestino(
                        configuracion,
                        reloj,
                        destinos.Admision,
                        actual,
                        abrirActividad?.Invoke(),
                        abrirRed?.Invoke(),
                        abrirCpu?.Invoke(),
                        abrirRam?.Invoke(),
                        null,
                        energia);

                }
                mediciones.Procesar(configuracion, inventario);
            });
        }

        /// <summary>
        /// The field is cleared before disposing. Readers of the volatile field that come later get
        /// null instead of the instance being disposed.
        /// </summary>
        private void CerrarMedicion()
        {
            RecopiladoresDestino actuales = mediciones;
            mediciones = null;
            actuales?.Dispose();
        }

        /// <summary>
        /// Checks a rebuild request and fingerprints it. The body must hold exactly the current
        /// instance Id and the losses ["conexion","ajustes","auditoria"], compared as serialized
        /// JSON, so order matters. The expected epoch and revision must match the current
        /// authority, which is null with no coordinator or while recovering. The SHA-256
        /// fingerprint covers instance, epoch, revision, failure code and body.
        /// </summary>
        SolicitudReconstruccion IReconstruccionAdministrativa.Preparar(
            Guid solicitud, Guid? epoca, long? revision,
            Dictionary<string, object> cuerpo)
        {
                if (cuerpo.Count != 2 || !cuerpo.ContainsKey("serviceInstanceId")
                    || !cuerpo.ContainsKey("losses")
                    || !(cuerpo["serviceInstanceId"] is string instanciaConfirmada)
                    || instanciaConfirmada != instancia.ToString("D")
                    || !JsonEstricto.Escribir(cuerpo["losses"]).SequenceEqual(
                        JsonEstricto.Escribir(new[] { "conexion", "ajustes", "auditoria" })))
                throw new ErrorConfiguracion("configuracion_invalida",
                    "Indique la instancia actual y las pérdidas de conexión, ajustes y auditoría.");
            SaludServicio estado = ConsultarSalud();
            // Refused while stopping, while a rebuild runs, or when no recovery exists because
            // there is no connection root.
            if (estado.Deteniendo || reconstruyendo || recuperacion == null)
                throw new ErrorConfiguracion("operacion_no_disponible",
                    "No está disponible la reconstrucción.");
            ConfiguracionPersistida actual = ConsultarAutoridadRecuperacion();
            if (epoca != actual?.Epoca || revision != actual?.Revision)
                throw new ErrorConfiguracion("revision_conflictiva",
                    "Cambió la autoridad de configuración.");
            var datos = new Dictionary<string, object>
            {
                ["kind"] = "RebuildConfiguration",
                ["serviceInstanceId"] = instancia.ToString("D"),
                ["expectedEpoch"] = epoca?.ToString("D"),
                ["expectedRevision"] = revision?.ToString(
                    System.Globalization.CultureInfo.InvariantCulture),
                ["failureCode"] = estado.CodigoConfiguracion,
                ["body"] = cuerpo
            };
            string huella;
            // The 32-byte hash becomes 64 lowercase hex characters, because BitConverter's dashes
            // are removed.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                huella = BitConverter.ToString(sha.ComputeHash(JsonEstricto.Escribir(datos)))
                    .Replace("-", "")
                    .ToLowerInvariant();
            return new SolicitudReconstruccion(
                solicitud, huella, instancia, epoca, revision,
                estado.CodigoConfiguracion);
        }

        /// <summary>
        /// Looks up an earlier result for the same request Id. It returns null when none is stored
        /// or there is no repository. The caller must be the stored actor or executor and, if a
        /// session is given, the same session. A given fingerprint must match, otherwise
        /// "request_id_conflict". The result returned is flagged as already existing.
        /// </summary>
        ConfirmacionCambio IReconstruccionAdministrativa.Reconciliar(
            Guid solicitud, string sid, string huella, int? sesion)
        {
            lock (puertaResultados)
            {
                ResultadoPersistido previo = repositorio?.LeerResultado(solicitud);
                if (previo == null)
                    return null;
                if ((previo.Actor != sid && previo.Ejecutor != sid)
                    || (sesion != null && previo.Sesion != sesion))
                    throw new ErrorConfiguracion("acceso_denegado",
                        "El resultado no pertenece al actor o sesión autenticados.");
                if (huella != null && previo.HuellaContenido != huella)
                    throw new ErrorConfiguracion("request_id_conflict",
                        "Ese ID corresponde a otro contenido.");
                return new ConfirmacionCambio(previo, true, false);
            }
        }

        /// <summary>
        /// Runs the rebuild under `puertaRecuperacion`, so periodic passes skip meanwhile.
        /// `validar` re-authorizes and checks that instance, failure code, epoch and revision are
        /// still those seen by Preparar. `mutar` stops and drops every component, the coordinator
        /// and the repository, runs recovery, and in its finally calls Inicializar again even after
        /// a failure. With a coordinator, both steps run inside its EjecutarReconstruccion;
        /// otherwise directly, in order.
        /// </summary>
        ConfirmacionCambio IReconstruccionAdministrativa.Confirmar(
            SolicitudReconstruccion solicitud, ActorCambio actor,
            Action autorizar)
        {
                lock (puertaRecuperacion)
                {
                    Exception fallo = null;
                    bool reemplazoPosible = false;
                    Action validar = () =>
                    {
                        autorizar();
                        SaludServicio estadoActual = ConsultarSalud();
                        ConfiguracionPersistida actual =
                            ConsultarAutoridadRecuperacion();
                        if (estadoActual.Deteniendo
                            || solicitud.Instancia != instancia
                            || solicitud.Fallo != estadoActual.CodigoConfiguracion
                            || solicitud.Epoca != actual?.Epoca
                            || solicitud.Revision != actual?.Revision)
                            throw new ErrorConfiguracion("revision_conflictiva",
                                "Cambió el diagnóstico o la configuración; prepare de nuevo.");
                    };
                    Action mutar = () =>
                    {
                        reconstruyendo = true;
                        try
                        {
                            accionesConexion?.SolicitarParadaAsincrona().GetAwaiter().GetResult();
                            CerrarDescubrimiento();
                            direccionesDdns?.Cerrar();
                            destinos?.CerrarAsincrono().GetAwaiter().GetResult();
                            trabajadorDdns?.Finalizar();
                            lock (puertaResultados)
                            {
                                lock (puerta)
                                {
                                    coordinador = null;
                                    destinos = null;
                                }
                                repositorio?.Dispose();
                                repositorio = null;
                            }
                            operaciones.ActualizarCoordinador(null);
                            propietarioOperaciones = null;
                            accionesConexion = null;
                            // Recovery calls back when a replacement configuration may have been
                            // published. A failed rebuild in that case is not stored as a plain
                            // failure.
                            recuperacion.Ejecutar(
                                solicitud.Solicitud, solicitud.Huella, actor,
                                () => reemplazoPosible = true);
                        }
                        catch (Exception exc) { fallo = exc; }
                        finally
                        {
                            Inicializar(new AgregadorEventos());
                            reconstruyendo = false;
                        }
                    };
                    var coordinadorActual = coordinador;
                    if (coordinadorActual != null)
                        coordinadorActual.EjecutarReconstruccion(validar, mutar);
                    else
                    {
                        validar();
                        mutar();
                    }
                    // The result is read from the repository that Inicializar reopened. If it is
                    // missing after a failure with no possible replacement, a "failed" record is
                    // written. If nothing can be stored, the original exception is thrown, or
                    // "recuperacion_pendiente" when there was none.
                    ResultadoPersistido resultado = repositorio?.LeerResultado(
                        solicitud.Solicitud);
                    if (resultado == null && fallo != null && !reemplazoPosible)
                        try { resultado = GuardarFalloReconstruccion(
                            solicitud, actor, fallo); }
                        catch (Exception) { Publicar(CodigoEvento.FalloInterno); }
                    if (resultado == null)
                    {
                        if (fallo != null) throw fallo;
                        throw new ErrorPersistencia("recuperacion_pendiente",
                            "No se pudo publicar una configuración recuperada; consulte diagnóstico.");
                    }
                    // The last flag is true when a failure occurred but the stored result is not
                    // "failed".
                    return new ConfirmacionCambio(
                        resultado, false,
                        fallo != null && resultado.Resultado != "failed");
                }
            }

        /// <summary>
        /// Stores a "failed" result and an audit entry only when the authority still has the epoch
        /// and revision the request was prepared for, and health agrees. Otherwise it returns null.
        /// The code comes from the exception and must match ^[a-z_]{1,80}$. For example, "Disk
        /// Full" becomes "reconstruccion_fallida".
        /// </summary>
        private ResultadoPersistido GuardarFalloReconstruccion(
            SolicitudReconstruccion solicitud, ActorCambio actor,
            Exception fallo)
        {
            lock (puertaResultados)
            {
                ConfiguracionPersistida actual = ConsultarAutoridadRecuperacion();
                if (actual == null || !actual.Epoca.Equals(solicitud.Epoca)
                    || actual.Revision != solicitud.Revision
                    || repositorio == null)
                    return null;
                SaludServicio estado = ConsultarSalud();
                if (estado.Epoca != actual.Epoca
                    || estado.Revision != actual.RevisionTexto)
                    return null;
                string codigo = (fallo as ErrorPersistencia)?.Codigo
                    ?? (fallo as ErrorConfiguracion)?.Codigo
                    ?? "reconstruccion_fallida";
                if (!System.Text.RegularExpressions.Regex.IsMatch(
                    codigo, "^[a-z_]{1,80}$"))
                    codigo = "reconstruccion_fallida";
                var resultado = new ResultadoPersistido(
                    solicitud.Solicitud, solicitud.Huella,
                    actor.Iniciador, "failed", actual.Epoca,
                    actual.Revision, DateTimeOffset.UtcNow, actor.Ejecutor,
                    actor.Sesion, null, codigo);
                // Epoch and revision are checked again inside the write, so a change between the
                // checks above and the write aborts it.
                repositorio.Escribir(escritura =>
                {
                    if (escritura.LeerEpoca() != actual.Epoca
                        || escritura.LeerRevision() != actual.Revision)
                        throw new ErrorConfiguracion("revision_conflictiva",
                            "Cambió la autoridad durante la retención del fallo.");
                    escritura.GuardarResultado(resultado);
                    escritura.AgregarAuditoria(
                        actor.Iniciador, actor.Ejecutor, actor.Sesion,
                        "RebuildConfiguration", actual.Revision,
                        Array.Empty<string>(), "failed", codigo);
                });
                return resultado;
            }
        }

        /// <summary>
        /// Returns the committed configuration. It returns null when there is no coordinator or the
        /// coordinator reports that it is recovering.
        /// </summary>
        private ConfiguracionPersistida ConsultarAutoridadRecuperacion()
        {
            var actual = coordinador;
            return actual != null && !actual.Recuperando
                ? actual.ConsultarConfiguracion() : null;
        }
        /// <summary>
        /// Crea el acceso exclusivo de telemetría.
        /// </summary>
        internal Renvedor.Comunicacion.IOperacionesLocales ReceptorTelemetria()
            => new ReceptorExterno(this);

        /// <summary>
        /// Telemetry-only channel. It accepts only SubmitSignal and handles it under
        /// `puertaRecuperacion`, so a submission does not run during a periodic pass or a rebuild.
        /// </summary>
        private sealed class ReceptorExterno : Renvedor.Comunicacion.IOperacionesLocales
        {
            private readonly AnfitrionServicio anfitrion;
            internal ReceptorExterno(AnfitrionServicio anfitrion)
                => this.anfitrion = anfitrion;
            public Renvedor.Comunicacion.RespuestaOperacion Atender(
                string operacion, Dictionary<string, object> carga,
                Renvedor.Comunicacion.ActorCanal actor)
            {
                if (operacion != "SubmitSignal")
                    return new Renvedor.Comunicacion.RespuestaOperacion(
                        "forbidden", null, "operacion_no_permitida",
                        "Canal exclusivo de telemetría.");
                lock (anfitrion.puertaRecuperacion)
                    return anfitrion.AtenderExterna(operacion, carga, actor);
            }
        }

        /// <summary>
        /// Handles external-signal submission, listing and detail. It needs an authenticated actor
        /// and refuses while stopping or rebuilding. All table access is under `puertaExternas`.
        /// Configuration and persistence errors become "unavailable" with their code, argument
        /// errors "senal_invalida", overflow "valor_fuera_rango". Anything else becomes
        /// "admision_indeterminada", so the client checks status before retrying.
        /// </summary>
        private Renvedor.Comunicacion.RespuestaOperacion AtenderExterna(
            string operacion, Dictionary<string, object> carga,
            Renvedor.Comunicacion.ActorCanal actor)
        {
            if (actor == null)
                return new Renvedor.Comunicacion.RespuestaOperacion(
                    "forbidden", null, "acceso_denegado",
                    "Se requiere una identidad Windows autenticada.");
            if (cancelacion.IsCancellationRequested || reconstruyendo)
                return new Renvedor.Comunicacion.RespuestaOperacion(
                    "unavailable", null, "servicio_no_disponible",
                    "El servicio no admite telemetría ahora.");
            try
            {
                lock (puertaExternas)
                {
                if (operacion == "SubmitSignal")
                {
                    // The payload must hold exactly "senal" and "valor"; anything else is a
                    // validation error.
                    if (carga.Count != 2 || !carga.ContainsKey("senal")
                        || !carga.ContainsKey("valor"))
                        throw new ArgumentException();
                    var senal = SenalExterna.Leer(
                        carga["senal"] as Dictionary<string, object>, false);
                    // Acceptance time is truncated to whole seconds, so the stored time and the
                    // reported time are the same.
                    var ahora = DateTimeOffset.FromUnixTimeSeconds(
                        reloj.AhoraUtc.ToUnixTimeSeconds());
                    // Built here only to validate the value, which throws on a bad type or range.
                    // The observation is discarded, and delivery builds it again later.
                    senal.Observacion(carga["valor"], ahora, actor.Sid, null);
                    var actual = coordinador;
                    if (actual == null)
                        return new Renvedor.Comunicacion.RespuestaOperacion(
                            "unavailable", null, "base_inaccesible",
                            "No está disponible la configuración.");
                    return actual.ConSenalesExternas(aprobadas =>
                    {
                        // Decision in order: unknown Id, different definition, disabled, then
                        // sender not authorized by SID or enabled group. The first that applies
                        // becomes the refusal code.
                        var definida = aprobadas.SingleOrDefault(a => a.Id == senal.Id);
                        string resultado = definida == null ? "pendiente_aprobacion"
                            : !definida.MismaDefinicion(senal) ? "definicion_conflictiva"
                            : !definida.Habilitada ? "senal_desactivada"
                            : !definida.Sids.Any(s => s == actor.Sid
                                || actor.GruposHabilitados.Contains(s))
                                ? "emisor_no_autorizado" : null;
                        if (resultado != null)
                        {
                            // Each refusal is recorded per Id and SID, with at most 256 entries.
                            // An unknown signal is also kept as a proposal that administrators can
                            // list.
                            RegistrarExterno(fallosExternos, senal.Id + "/" + actor.Sid,
                                256, senal, actor, ahora, resultado);
                            if (definida == null)
                                RegistrarExterno(propuestasExternas, senal.Id,
                                    CapacidadDiagnosticos, senal, actor, ahora, resultado);
                            return new Renvedor.Comunicacion.RespuestaOperacion(
                                "forbidden", new Dictionary<string, object>
                                {["id"] = senal.Id, ["aceptada"] = false}, resultado,
                                "Revise la definición y los permisos con un administrador.");
                        }
                        // The accepted submission is stored as a JSON envelope for
                        // ProcesarEntregaExternas. The reply confirms only local acceptance, with
                        // "confirmacion_remota" false.
                        var envelope = new Dictionary<string, object>
                        {
                            ["senal"] = senal.Campos(false),
                            ["valor"] = carga["valor"],
                            ["fecha"] = ahora.ToString("o"), ["sid"] = actor.Sid
                        };
                        string json = System.Text.Encoding.UTF8.GetString(
                            JsonEstricto.Escribir(envelope));
                        Guid entrega = actual.RegistrarEntregaExterna(json);
                        Interlocked.Exchange(ref pendientesEntregaExterna,
                            actual.PendientesExternas());
                        // Removes any proposal for this Id once the signal is accepted.
                        propuestasExternas.Remove(senal.Id);
                        return new Renvedor.Comunicacion.RespuestaOperacion("ok",
                            new Dictionary<string, object>
                            {["id"] = senal.Id, ["aceptada"] = true,
                                ["aceptada_en"] = ahora.ToString("o"),
                                ["entrega_id"] = entrega.ToString("D"),
                                ["confirmacion_remota"] = false});
                    });
                }
                // Lists approved signals in coordinator order, then unapproved proposals sorted by
                // Id. Paging uses offset 0 to 1024 and limit 1 to 10, default 10. For example,
                // offset 10 with limit 10 over 25 signals returns items 11 to 20 with total 25.
                if (operacion == "GetExternalSignals")
                {
                    if (carga.Keys.Any(k => k != "offset" && k != "limit"))
                        throw new ArgumentException();
                    int inicio = EnteroExterno(carga, "offset", 0, 0, 1024);
                    int limite = EnteroExterno(carga, "limit", 10, 1, 10);
                    var aprobadas = coordinador?.ConSenalesExternas(s => s.ToArray())
                        ?? Array.Empty<SenalExterna>();
                    var salida = aprobadas.Select(s => FilaExterna(s, true))
                        .Concat(propuestasExternas.Values.Where(p =>
                            !aprobadas.Any(a => a.Id == p.Senal.Id)).OrderBy(p => p.Senal.Id)
                            .Select(p => FilaExterna(p.Senal, false))).ToArray();
                    return new Renvedor.Comunicacion.RespuestaOperacion("ok",
                        new Dictionary<string, object>
                        {
                            ["items"] = salida.Skip(inicio).Take(limite).ToArray(),
                            ["total"] = salida.Length, ["descartes"] = descartesExternos,
                            ["pendientes_envio"] = Interlocked.Read(ref pendientesEntregaExterna),
                            ["codigo_entrega"] = codigoEntregaExterna
                        });
                }
                // Detail for one Id, approved or only proposed, with up to five refused attempts,
                // newest first.
                if (operacion == "GetExternalSignal")
                {
                    if (carga.Count != 1 || !carga.ContainsKey("id")
                        || !(carga["id"] is string id))
                        throw new ArgumentException();
                    var aprobada = coordinador?.ConSenalesExternas(
                        s => s.SingleOrDefault(a => a.Id == id));
                    propuestasExternas.TryGetValue(id, out EntradaExterna propuesta);
                    if (aprobada == null && propuesta == null)
                        return new Renvedor.Comunicacion.RespuestaOperacion(
                            "unavailable", null, "senal_desconocida",
                            "No existe esa señal.");
                    var intentos = fallosExternos.Values.Where(f => f.Senal.Id == id)
                        .OrderByDescending(f => f.VistaEn).Take(5).Select(f => f.Proyectar())
                        .ToArray();
                    return new Renvedor.Comunicacion.RespuestaOperacion("ok",
                        new Dictionary<string, object>
                        {
                            ["id"] = id, ["definicion"] =
                                (aprobada ?? propuesta.Senal).Campos(true),
                            ["aprobada"] = aprobada != null, ["intentos"] = intentos
                        });
                }
                // Any other operation name is treated as invalid input.
                throw new ArgumentException();
                }
            }
            catch (ErrorConfiguracion error)
            {
                return new Renvedor.Comunicacion.RespuestaOperacion(
                    "unavailable", null, error.Codigo,
                    "La configuración actual no permite aceptar la señal.");
            }
            catch (ErrorPersistencia error)
            {
                return new Renvedor.Comunicacion.RespuestaOperacion(
                    "unavailable", null, error.Codigo,
                    "Renvedor no ha podido confirmar el almacenamiento de la pareja.");
            }
            catch (ArgumentException)
            {
                return new Renvedor.Comunicacion.RespuestaOperacion(
                    "validation_error", null, "senal_invalida",
                    "Revise los campos, el tipo y los permisos de la señal.");
            }
            catch (OverflowException)
            {
                return new Renvedor.Comunicacion.RespuestaOperacion(
                    "validation_error", null, "valor_fuera_rango",
                    "El valor está fuera de rango.");
            }
            catch (Exception)
            {
                return new Renvedor.Comunicacion.RespuestaOperacion(
                    "unavailable", null, "admision_indeterminada",
                    "No se pudo confirmar la admisión; consulte el estado antes de repetirla.");
            }
        }

        /// <summary>
        /// Only a long within range is accepted; a missing field takes the default. For example, 5L
        /// passes, while 5.0, "5" or 0 for the limit are rejected.
        /// </summary>
        private static int EnteroExterno(Dictionary<string, object> campos,
            string nombre, int defecto, int minimo, int maximo)
        {
            if (!campos.TryGetValue(nombre, out object valor))
                return defecto;
            if (!(valor is long numero) || numero < minimo || numero > maximo)
                throw new ArgumentException();
            return (int)numero;
        }

        private static Dictionary<string, object> FilaExterna(
            SenalExterna senal, bool aprobada)
            => new Dictionary<string, object>
            {["id"] = senal.Id, ["definicion"] = senal.Campos(true), ["aprobada"] = aprobada};

        /// <summary>
        /// Delivers up to two stored external jobs per pass to the current SDK owner. A job with
        /// part 0 carries the signal value. Other parts carry a time moment under the key plus
        /// "_aceptada_en". A refusal or a missing owner stops the pass and waits 5 seconds, and so
        /// does an exception, which also sets "entrega_externa_indeterminada".
        /// </summary>
        internal void ProcesarEntregaExternas()
        {
                var actual = coordinador;
                if (actual == null)
                    return;
                if (reloj.TiempoMonotonico < proximaEntregaExterna)
                    return;
                try
                {
                    for (int n = 0; n < 2; n++)
                    {
                        bool admitido = actual.ProcesarEntregaExterna(trabajo =>
                        {
                            var propietario = destinos?.ConsultarPropietario();
                            if (propietario == null)
                            {
                                codigoEntregaExterna = "sdk_no_disponible";
                                return false;
                            }
                            var envelope = (Dictionary<string, object>)JsonEstricto.Leer(
                                System.Text.Encoding.UTF8.GetBytes(trabajo.Payload));
                            var senal = SenalExterna.Leer(
                                (Dictionary<string, object>)envelope["senal"], false);
                            var fecha = DateTimeOffset.Parse((string)envelope["fecha"],
                                System.Globalization.CultureInfo.InvariantCulture);
                            // The job Id is passed as an identifier for part 0 and placed in the
                            // metadata JSON for the other parts.
                            TelemetryObservation observacion = trabajo.Parte == 0
                                ? senal.Observacion(envelope["valor"], fecha,
                                    (string)envelope["sid"], trabajo.Id.ToString("D"))
                                : TelemetryObservation.UtcMoment(
                                    senal.Categoria, senal.Clave + "_aceptada_en", fecha, fecha,
                                    new TelemetryObservationOptions
                                    {
                                        Tag = senal.Tag, Origin = TelemetryOrigin.Direct,
                                        MetadataJson = "{\"entrega_renvedor\":\""
                                            + trabajo.Id.ToString("D") + "\"}"
                                    });
                            var resultado = propietario.Admitir(observacion, SignalPriority.Normal);
                            codigoEntregaExterna = resultado.Tipo == TipoAdmision.Admitida
                                ? null : resultado.Codigo;
                            return resultado.Tipo == TipoAdmision.Admitida;
                        });
                        Interlocked.Exchange(ref pendientesEntregaExterna,
                            actual.PendientesExternas());
                        if (!admitido)
                        {
                            // The delivery code is cleared when nothing is pending, so an empty
                            // queue does not keep showing an old problem.
                            if (actual.PendientesExternas() == 0)
                                codigoEntregaExterna = null;
                            proximaEntregaExterna = reloj.TiempoMonotonico
                                + TimeSpan.FromSeconds(5);
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    codigoEntregaExterna = "entrega_externa_indeterminada";
                    proximaEntregaExterna = reloj.TiempoMonotonico
                        + TimeSpan.FromSeconds(5);
                }
        }

        /// <summary>
        /// Adds or refreshes an entry by key. When a new key arrives and the table is at `maximo`,
        /// the entry seen longest ago is evicted and counted in `descartesExternos`. For example, a
        /// 129th proposal evicts the oldest of 128. The latest signal, actor, groups, time and
        /// result overwrite the entry, and its attempt count grows by one.
        /// </summary>
        private void RegistrarExterno(
            Dictionary<string, EntradaExterna> registros, string clave,
            int maximo, SenalExterna senal, Renvedor.Comunicacion.ActorCanal actor,
            DateTimeOffset ahora, string resultado)
        {
                if (!registros.TryGetValue(clave, out EntradaExterna registro))
                {
                    if (registros.Count >= maximo)
                    {
                        registros.Remove(registros.OrderBy(p => p.Value.VistaEn).First().Key);
                        descartesExternos++;
                    }
                    registro = new EntradaExterna();
                    registros.Add(clave, registro);
                }
                registro.Senal = senal;
                registro.Sid = actor.Sid;
                registro.Grupos = actor.GruposHabilitados.ToArray();
                registro.VistaEn = ahora;
                registro.Resultado = resultado;
                registro.Intentos++;
        }
        /// <summary>
        /// One queued notice: an event code and whether it marks the end of a condition.
        /// </summary>
        private sealed class Aviso
        {
            internal CodigoEvento Codigo { get; }
            internal bool Recuperado { get; }
            internal Aviso(CodigoEvento codigo, bool recuperado)
            {
                Codigo = codigo;
                Recuperado = recuperado;
            }
        }
    }
}

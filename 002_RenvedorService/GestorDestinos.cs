/*
 * Coordinates which local telemetry buffer generation the service writes to, and the SDK owner
 * that sits on top of it, across startup, destination changes and shutdown. A change runs in
 * order: DefinirGeneracion chooses or reuses a generation id and lists the generations to retire,
 * Preparar pauses admission and stages the candidate directory, and Finalizar either rolls back or
 * activates, then writes the manifest and removes retired generations. These steps, the retries
 * from Procesar and the final close all serialize on one lock. cambioTerminado stays reset from
 * Preparar until Finalizar, so shutdown waits for a change in flight. Status is reported through
 * codigo and a Win32 error number in codigoNativo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvedor.Contratos;
using Renvedor.IntegracionSdk;
using Renvedor.Persistencia;
using Jalnevex.SDK;namespace Renvedor.Servicio;
internal sealed class GestorDestinos : IPlanificadorDestinos, IIntervencionCambio
{
    private readonly object puerta = new();
    private readonly string raiz;
    private readonly RepositorioConfiguracion repositorio;
    private readonly IReloj reloj;
    private readonly Func<Guid, string, Guid, string, PropietarioSdk> abrir;
    private readonly Action<PropietarioSdk, PlanCambio> publicar;
    /// <summary>
    /// Starts set, meaning no change is in flight. Preparar resets it and Finalizar sets it again;
    /// CerrarAsincrono and Procesar both depend on that.
    /// </summary>
    private readonly ManualResetEventSlim cambioTerminado = new(true);
    private readonly EnrutadorAdmision admision = new();
    private readonly ArchivosDestino archivos;
    private readonly Action<EtapaDestino>? observar;
    /// <summary>
    /// Owner of the open generation, or null while a generation is closed or failed to open. It is
    /// volatile because ConsultarPropietario and Procesar read it without the lock.
    /// </summary>
    private volatile PropietarioSdk? propietario;
    /// <summary>
    /// Status of the last operation, where null means healthy. Procesar reads it outside the lock
    /// to decide whether a retry is needed.
    /// </summary>
    private volatile string? codigo;
    /// <summary>
    /// Win32 error number from the last manifest or cleanup failure, or 0 when there is none.
    /// </summary>
    private int codigoNativo;
    /// <summary>
    /// Generations the repository still lists for removal. While this list is non-empty, any
    /// destination change is refused.
    /// </summary>
    private IReadOnlyList<Guid> limpiezas;
    private ConfiguracionPersistida activa;
    /// <summary>
    /// Per-change state: the candidate buffer opened by Preparar, the directory it created so a
    /// rollback can delete it, whether the previous owner was closed, and the plan that Finalizar
    /// must match.
    /// </summary>
    private DurableTelemetryBuffer? candidato; private Guid? creada; private bool anteriorCerrado; private PlanCambio? preparado;
    /// <summary>
    /// Snapshots of codigo and codigoNativo taken in Preparar and restored when a change is not
    /// confirmed.
    /// </summary>
    private string? codigoAnterior;
    private int nativoAnterior; private int parando;
    /// <summary>
    /// Monotonic time before which Procesar will not retry a failed manifest write or cleanup.
    /// </summary>
    private TimeSpan proximaLimpieza;
    internal GestorDestinos(string raiz, RepositorioConfiguracion repositorio, IReloj reloj,
        Action<PropietarioSdk, PlanCambio> publicar,
        Func<Guid, string, Guid, string, PropietarioSdk>? abrir = null,
        Action<EtapaDestino>? observar = null)
    {
        this.raiz = raiz; this.repositorio = repositorio; this.reloj = reloj; this.publicar = publicar;
        this.observar = observar;
        // The default factory builds a PropietarioSdk rooted at raiz with a no-op callback; a
        // caller may pass a different factory instead.
        this.abrir = abrir ?? ((generacion, url, agente, secreto) => new PropietarioSdk(
            raiz, generacion, url, agente, secreto, reloj, _ => { }));
        archivos = new ArchivosDestino(raiz);
        // Pending cleanups are loaded here, so a destination change is already refused correctly
        // before Inicializar runs.
        limpiezas = repositorio.LeerLimpiezas();
    }
    internal EnrutadorAdmision Admision => admision;
    internal PropietarioSdk? ConsultarPropietario() => propietario;
    internal string? ConsultarCodigo() => codigo;
    /// <summary>
    /// 0 is the "no error" value, so it is reported as null.
    /// </summary>
    internal int? ConsultarCodigoNativo() => Volatile.Read(ref codigoNativo) is var c and not 0 ? c : null;
    internal void Inicializar(ConfiguracionPersistida configuracion)
    {
        lock (puerta)
        {
            activa = configuracion;
            // The startup plan has the same configuration on both sides and no affected signals,
            // so publishers see no transition.
            var plan = new PlanCambio(configuracion, configuracion, [], false, false);
            if (configuracion.GeneracionBuffer is null)
            {
                // Without a generation there is nothing to open. The plan is still published, with
                // a null owner, and admission stays inactive.
                codigo = "generacion_no_configurada";
                publicar(null!, plan);
                return;
            }

            try
            {
                archivos.ExigirExistente(configuracion.GeneracionBuffer.Value);
                AbrirActiva();
            }
            catch (Exception error)
            {
                // An opening failure still publishes the plan and keeps the persistence code when
                // there is one, but admission is not activated and control is not started.
                codigo = (error as ErrorPersistencia)?.Codigo ?? "buffer_no_disponible";
                publicar(propietario!, plan);
                return;
            }
            publicar(propietario!, plan);
            admision.Activar(propietario!);
            IniciarControl();
            // A manifest or cleanup failure here does not undo the successful start. The code it
            // leaves behind lets Procesar retry later.
            try { GuardarManifestYLimpiar(); }
            catch (Exception error) { codigo = (error as ErrorConfiguracion)?.Codigo ?? "aplicada_con_incidencia_limpieza"; }
        }
    }
    public PlanCambio DefinirGeneracion(PlanCambio plan)
    {
        lock (puerta)
        {
            // Once shutdown has begun, no new change can be planned.
            if (Volatile.Read(ref parando) != 0)
                throw new ErrorConfiguracion(
                    "operacion_no_disponible", "El servicio está parando.");
            // Old local data must be retired before the destination may move again.
            if (plan.CambiaDestino && limpiezas.Count > 0)
                throw new ErrorConfiguracion(
                    "limpieza_pendiente",
                    "Renvedor aún no ha podido retirar datos locales del servidor " +
                    "anterior y lo reintentará automáticamente. Si persiste, ejecuta " +
                    "Reparar desde el instalador y consulta Diagnóstico.");
            var generacion = plan.Candidata.GeneracionBuffer;
            var retiradas = new List<Guid>();
            // A generation is chosen when the destination changes, or when a URL and secret are
            // configured but no generation exists yet.
            if (plan.CambiaDestino || generacion is null &&
                plan.Candidata.Url is not null && plan.Candidata.SecretoConfigurado)
            {
                // The manifest's generation is reused only when there was no active generation and
                // the manifest's URL and agent match the candidate. For example, a first
                // configuration with the same URL and agent as the manifest resumes that buffer
                // instead of starting empty.
                var reutilizable = plan.Anterior.GeneracionBuffer is null &&
                    archivos.GeneracionManifest is { } manifestada &&
                    archivos.UrlManifest == plan.Candidata.Url &&
                    archivos.AgenteManifest == plan.Candidata.Agente;
                generacion = reutilizable
                    ? archivos.GeneracionManifest
                    : Guid.NewGuid();
                // Every other generation on disk, plus the previous active one if it is not
                // already listed, is marked for retirement; the final list is sorted by Guid.
                retiradas.AddRange(archivos.Generaciones.Where(g => g != generacion));
                if (plan.Anterior.GeneracionBuffer is { } anterior &&
                    anterior != generacion && !retiradas.Contains(anterior))
                    retiradas.Add(anterior);
            }
            // Without a URL the plan passes through unchanged, and any computed retirements are
            // dropped.
            return plan.Candidata.Url is null
                ? plan
                : new PlanCambio(
                    plan.Anterior, plan.Candidata.ConGeneracion(generacion),
                    [.. plan.SenalesAfectadas],
                    plan.CambiaDestino,
                    plan.SustituyeSecreto, [.. retiradas.OrderBy(g => g)]);
        }
    }
    public void Preparar(PlanCambio plan)
    {
        lock (puerta)
        {
            if (Volatile.Read(ref parando) != 0)
                throw new ErrorConfiguracion("operacion_no_disponible", "El servicio está parando.");
            // From here until Finalizar, shutdown and cleanup retries wait.
            cambioTerminado.Reset();
            preparado = plan; creada = null; anteriorCerrado = false;
            codigoAnterior = codigo;
            nativoAnterior = Volatile.Read(ref codigoNativo);
            // Same generation and same secret means there is nothing to stage, so admission keeps
            // running.
            if (plan.Candidata.GeneracionBuffer == plan.Anterior.GeneracionBuffer &&
                !plan.SustituyeSecreto) return;
            admision.Pausar();
            if (plan.Candidata.GeneracionBuffer != plan.Anterior.GeneracionBuffer)
            {
                CerrarPropietario(); anteriorCerrado = true;
                var nueva = plan.Candidata.GeneracionBuffer!.Value;
                var ruta = archivos.Ruta(nueva);
                var reutilizada = archivos.GeneracionManifest == nueva &&
                    archivos.UrlManifest == plan.Candidata.Url &&
                    archivos.AgenteManifest == plan.Candidata.Agente;
                // An existing directory is accepted only as the manifest's reusable generation,
                // and a reusable generation must already exist. Any other combination throws
                // before a buffer is created.
                if (Directory.Exists(ruta))
                {
                    if (!reutilizada) throw new ErrorPersistencia(
                        "generacion_ya_existente",
                        "El candidato no es un directorio nuevo o una reutilización atribuible.");
                    archivos.ExigirExistente(nueva);
                }
                else
                {
                    if (reutilizada) throw new ErrorPersistencia(
                        "buffer_ausente", "Falta el buffer atribuido por el manifest.");
                    // Recording creada lets an unconfirmed Finalizar delete this directory again.
                    Directory.CreateDirectory(ruta); creada = nueva;
                }
                // The candidate buffer is opened on the new directory with the candidate's URL and
                // agent.
                candidato = new DurableTelemetryBuffer(new()
                {
                    DirectoryPath=ruta, BaseUrl=plan.Candidata.Url!,
                    AgentGuid=plan.Candidata.Agente!.Value});
                observar?.Invoke(EtapaDestino.CandidatoPreparado);
            }
        }
    }
    public void Finalizar(PlanCambio plan, bool confirmada, bool publicada)
    {
        lock (puerta)
        {
            // Calls for any plan other than the one last prepared are ignored. This includes a
            // second Finalizar for the same plan, because preparado is cleared at the end.
            if (!ReferenceEquals(preparado, plan)) return;
            // The finally block at the end clears per-change state and signals completion on
            // rollback, on activation, on the recovery return and on any exception.
            try
            {
                candidato?.Dispose(); candidato = null;
                // Rollback: delete the directory Preparar made, restore the previous
                // configuration, reopen its owner only if Preparar had closed it, and restore the
                // earlier status codes.
                if (!confirmada)
                {
                    if (creada is { } nueva) archivos.Eliminar(nueva, plan.Anterior.GeneracionBuffer);
                    activa = plan.Anterior;
                    if (anteriorCerrado && activa.GeneracionBuffer is not null)
                    { AbrirActiva(); IniciarControl(); }
                    admision.Activar(propietario);
                    codigo = codigoAnterior;
                    Volatile.Write(ref codigoNativo, nativoAnterior);
                    archivos.Actualizar();
                }
                else
                {
                    limpiezas = repositorio.LeerLimpiezas();
                    // If the change was confirmed but not published, the owner stays closed and
                    // the status reports recovery.
                    if (!publicada)
                    {
                        CerrarPropietario();
                        codigo = "recuperando_configuracion";
                        return;
                    }
                    activa = plan.Candidata;
                    try
                    {
                        // A new generation, or a missing owner for an existing one, needs a full
                        // open. Otherwise only the secret is swapped on the live owner, waiting
                        // synchronously.
                        if (plan.Candidata.GeneracionBuffer != plan.Anterior.GeneracionBuffer ||
                            propietario is null && activa.GeneracionBuffer is not null) AbrirActiva();
                        else if (plan.SustituyeSecreto)
                        {
                            string? secreto = null;
                            try
                            {
                                secreto = repositorio.RecuperarSecretoParaServicio();
                                propietario.SustituirSecretoAsincrono(secreto)
                                    .GetAwaiter().GetResult();
                            }
                            finally { secreto = null; }
                        }
                        publicar(propietario!, plan);
                        admision.Activar(propietario!);
                        IniciarControl();
                    }
                    catch (Exception)
                    {
                        // Publication happens even on failure, so consumers see the confirmed
                        // plan; the thrown code tells the caller the SDK is not running.
                        publicar(propietario!, plan);
                        codigo = "aplicada_con_incidencia_sdk";
                        throw new ErrorConfiguracion(
                            codigo, "La configuración está confirmada; no pudo activarse el SDK.");
                    }
                    // Manifest and cleanup run only when the generation changed. Their errors
                    // propagate after activation has already succeeded.
                    if (plan.Candidata.GeneracionBuffer != plan.Anterior.GeneracionBuffer)
                    { GuardarManifestYLimpiar(); }
                }
            }
            finally { creada = null; preparado = null; cambioTerminado.Set(); }
        }
    }
    private void AbrirActiva()
    {
        if (activa.GeneracionBuffer is null) return;
        archivos.ExigirExistente(activa.GeneracionBuffer.Value);
        // The local reference to the secret is dropped once the owner has been built.
        string? secreto = null;
        try
        {
            secreto = repositorio.RecuperarSecretoParaServicio();
            propietario = abrir(activa.GeneracionBuffer.Value, activa.Url!, activa.Agente!.Value, secreto);
        }
        finally { secreto = null; }
        // A buffer that reports it is not open becomes a persistence error carrying its health
        // code; propietario stays set.
        if (!propietario.ConsultarSalud().Abierto)
            throw new ErrorPersistencia(propietario.ConsultarSalud().Codigo!, "No pudo abrirse el buffer de la generación activa.");
    }
    private void IniciarControl()
    {
        // The SDK is started only for an open owner whose connection is Detenido, so repeated
        // calls after activation or rollback do nothing.
        if (propietario is null ||
            !propietario.ConsultarSalud().Abierto ||
            propietario.ConsultarEstadoSdk().Conexion !=
                Renvedor.Contratos.EstadoConexion.Detenido)
            return;
        Task inicio;
        try
        {
            inicio = propietario.IniciarAsincrono(CancellationToken.None);
        }
        catch (InvalidOperationException)
        {
            // An owner that refuses to start is left as it is.
            return;
        }
        // The continuation runs only when the start task faults. Reading Exception marks the fault
        // observed, so it is not raised as an unobserved task exception.
        inicio.ContinueWith(
            t => _ = t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion |
                TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
    private void CerrarPropietario()
    {
        // Admission is paused before disposal, so callers are kept away from an owner that is
        // being torn down.
        admision.Pausar();
        var anterior = propietario; propietario = null; anterior?.Dispose();
    }
    private void GuardarManifestYLimpiar()
    {
        if (activa.GeneracionBuffer is null) return;
        // The manifest is written before any deletion, so the active generation is on record
        // first.
        try { observar?.Invoke(EtapaDestino.AntesDeManifest);
            archivos.Guardar(activa);
            observar?.Invoke(EtapaDestino.ManifestConfirmado); }
        catch (Exception error)
        {
            RegistrarCodigoNativo(error);
            codigo = "aplicada_con_incidencia_manifest";
            throw new ErrorConfiguracion(
                codigo, "La configuración está confirmada; no pudo actualizarse el manifest.");
        }
        try
        {
            limpiezas = repositorio.LeerLimpiezas();
            // Each generation is deleted and then confirmed to the repository, one at a time. A
            // failure between these two steps leaves the generation listed, and it is retried
            // later.
            foreach (var generacion in limpiezas)
            {
                observar?.Invoke(EtapaDestino.AntesDeEliminar);
                archivos.Eliminar(generacion, activa.GeneracionBuffer);
                observar?.Invoke(EtapaDestino.GeneracionEliminada);
                repositorio.ConfirmarLimpieza(generacion);
                observar?.Invoke(EtapaDestino.LimpiezaConfirmada);
            }
            // Success clears both status codes.
            limpiezas = repositorio.LeerLimpiezas(); archivos.Actualizar();
            codigo = null;
            Volatile.Write(ref codigoNativo, 0);
        }
        catch (Exception error)
        {
            // The list is reread, so it reflects any generations confirmed before the failure.
            RegistrarCodigoNativo(error);
            limpiezas = repositorio.LeerLimpiezas();
            codigo = "aplicada_con_incidencia_limpieza";
            throw new ErrorConfiguracion(
                codigo, "La nueva identidad está confirmada; queda limpieza anterior pendiente.");
        }
    }
    /// <summary>
    /// Only failure HRESULTs in the Win32 facility are kept, as their low 16 bits. For example,
    /// 0x80070005 yields 5, and any other HRESULT yields 0.
    /// </summary>
    private void RegistrarCodigoNativo(Exception error)
        => Volatile.Write(ref codigoNativo,
            error.HResult is var h && (h & unchecked((int)0xffff0000)) ==
                unchecked((int)0x80070000) ? h & 0xffff : 0);
    internal void Procesar()
    {
        propietario?.ProcesarAvisosSdk();
        // Only manifest or cleanup incidents are retried. This check runs without the lock because
        // codigo is volatile.
        if (codigo is not ("aplicada_con_incidencia_manifest" or
                "aplicada_con_incidencia_limpieza")) return;
        lock (puerta)
        {
            // The retry is skipped while stopping, while a change is in flight, or until five
            // seconds have passed since the last attempt.
            if (Volatile.Read(ref parando) != 0 || !cambioTerminado.IsSet ||
                reloj.TiempoMonotonico < proximaLimpieza) return;
            proximaLimpieza = reloj.TiempoMonotonico + TimeSpan.FromSeconds(5);
            // A failed retry leaves its code set, so the next tick tries again.
            try { GuardarManifestYLimpiar(); }
            catch (ErrorConfiguracion) { }
        }
    }
    internal Task CerrarAsincrono()
    {
        // Setting parando first makes new DefinirGeneracion and Preparar calls throw, while
        // Finalizar can still complete a change that is already prepared.
        Interlocked.Exchange(ref parando, 1);
        return Task.Run(() =>
        {
            // The wait happens outside the lock because Finalizar needs the lock before it can set
            // cambioTerminado.
            cambioTerminado.Wait();
            lock (puerta) CerrarPropietario();
        });
    }
}

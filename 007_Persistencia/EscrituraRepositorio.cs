/*
 * Groups the configuration writes of one SQLite connection and optional transaction into a single
 * write unit. The unit covers the service_meta row with id 1, signal settings and publication
 * state, operation results, audit, the external job queue and the DDNS tables. Every method first
 * calls ExigirActiva, so the unit fails after Invalidar, on a thread other than the one that built
 * it, or under impersonation. Methods that change configuration call IncrementarRevision, which
 * raises service_meta.revision at most once per unit, so all changes in one unit share one new
 * revision. Many updates check that exactly one row was affected and throw otherwise, treating any
 * other count as a concurrent change.
 */
namespace Renvedor.Persistencia;

using Renvedor.Contratos;
using Microsoft.Data.Sqlite;
using System;
using System.Globalization;
using System.Threading;
using System.Text.RegularExpressions;
using System.Linq;
using System.Security.Principal;

/// <summary>Escritura atómica del repositorio.</summary>
public sealed class EscrituraRepositorio
{
    /// <summary>
    /// activa starts true and only Invalidar clears it. revisionIncrementada records whether this
    /// unit has already raised the revision. ahora is the single clock for audit timestamps and
    /// result purging.
    /// </summary>
    SqliteConnection conexion; SqliteTransaction? transaccion; DateTimeOffset ahora; bool activa=true, revisionIncrementada;
    /// <summary>
    /// Managed thread id captured at construction; ExigirActiva compares every later call against
    /// it.
    /// </summary>
    int hiloPropietario;
    internal EscrituraRepositorio(SqliteConnection conexion, SqliteTransaction? transaccion, DateTimeOffset ahora)
    {
        // ahora is normalised to a zero offset; all stored times use UtcTicks.
        this.conexion=conexion; this.transaccion=transaccion; this.ahora=ahora.ToUniversalTime();
        hiloPropietario=Thread.CurrentThread.ManagedThreadId;
    }
    /// <summary>Lee la revisión vigente dentro de la transacción propietaria.</summary>
    public long LeerRevision()
    {
        ExigirActiva();
        // The revision is read through the same transaction, so it already reflects a bump made
        // earlier in this unit.
        return Convert.ToInt64(RepositorioConfiguracion.Escalar(conexion,transaccion,"SELECT revision FROM service_meta WHERE id=1;"),CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// A null generation clears buffer_generation. This does not raise the revision.
    /// </summary>
    public void GuardarGeneracion(Guid? generacion)
    {
        ExigirActiva();
        // A null Guid? is not equal to Guid.Empty, so null passes this check and only an explicit
        // empty GUID is rejected.
        if(generacion==Guid.Empty) throw new ArgumentException("Generación inválida.");
        RepositorioConfiguracion.EjecutarSql(conexion,transaccion,"UPDATE service_meta SET buffer_generation=@generacion WHERE id=1;","@generacion",generacion?.ToString("D")??(object)DBNull.Value);
    }
    /// <summary>
    /// Queues a cleanup for a generation. The ON CONFLICT DO NOTHING makes repeat calls idempotent
    /// and leaves an existing job's state unchanged.
    /// </summary>
    public void AgregarLimpieza(Guid generacion)
    {
        ExigirActiva();
        if(generacion==Guid.Empty) throw new ArgumentException("Generación inválida.");
        RepositorioConfiguracion.EjecutarSql(conexion,transaccion,"INSERT INTO cleanup_jobs(buffer_generation,state) VALUES(@generacion,'pendiente') ON CONFLICT(buffer_generation) DO NOTHING;","@generacion",generacion.ToString("D"));
    }
    /// <summary>
    /// Deletes the job without checking the row count, so confirming a generation that has no job
    /// is silently accepted.
    /// </summary>
    internal void ConfirmarLimpieza(Guid generacion)
    {
        ExigirActiva();
        RepositorioConfiguracion.EjecutarSql(conexion,transaccion,"DELETE FROM cleanup_jobs WHERE buffer_generation=@generacion;","@generacion",generacion.ToString("D"));
    }
    public Guid LeerEpoca()
    {
        ExigirActiva();
        // ParseExact with "D" needs the hyphenated 36-character form and throws on anything else
        // stored in config_epoch.
        return Guid.ParseExact((string)RepositorioConfiguracion.Escalar(conexion,transaccion,
            "SELECT config_epoch FROM service_meta WHERE id=1;")!,"D");
    }
    /// <summary>
    /// Changes the active destination and optionally the secret. All checks run before any write.
    /// </summary>
    public void GuardarConexion(string url,Guid agente,SecretoPreparado? sustitucion=null)
    {
        ExigirActiva();
        ValidadorConexion.ValidarDestino(url,agente);
        // Without a replacement the existing secret is kept, so one must already exist: the query
        // yields 1 when secret_blob is set and 0 when it is NULL.
        if(sustitucion is null && Convert.ToInt64(RepositorioConfiguracion.Escalar(conexion,transaccion,
            "SELECT secret_blob IS NOT NULL FROM service_meta WHERE id=1;"),CultureInfo.InvariantCulture)!=1)
            throw new ArgumentException("No puede conservarse un secreto que no está configurado.");
        IncrementarRevision();
        RepositorioConfiguracion.EjecutarSql(conexion,transaccion,
            "UPDATE service_meta SET active_url=@url,active_agent_guid=@agente WHERE id=1;",
            "@url",new Uri(url).AbsoluteUri.TrimEnd('/')+'/',"@agente",agente.ToString("D"));
        // The secret blob is replaced only when a substitution is given; otherwise the stored one
        // stays.
        if(sustitucion is not null)
            RepositorioConfiguracion.EjecutarSql(conexion,transaccion,
                "UPDATE service_meta SET secret_blob=@secreto WHERE id=1;",
                "@secreto",sustitucion.Cifrado);
    }
    /// <summary>
    /// Upserts a signal setting keyed by category, key and normalised tag, bumping the revision
    /// once for the unit.
    /// </summary>
    public void GuardarAjuste(AjustePersistido ajuste)
    {
        ExigirActiva();
        if(ajuste is null) throw new ArgumentNullException(nameof(ajuste));
        IncrementarRevision();
        RepositorioConfiguracion.EjecutarSql(conexion,transaccion,@"
INSERT INTO signal_settings(category,[key],tag_normalized,enabled,window_seconds,hysteresis_points,trace_seconds,original_resource_name,emit_without_valid)
VALUES(@categoria,@clave,@tag,@habilitada,@ventana,@histeresis,@trazabilidad,@nombre,@emitir)
ON CONFLICT(category,[key],tag_normalized) DO UPDATE SET enabled=excluded.enabled,window_seconds=excluded.window_seconds,
hysteresis_points=excluded.hysteresis_points,trace_seconds=excluded.trace_seconds,original_resource_name=excluded.original_resource_name,emit_without_valid=excluded.emit_without_valid;",
            "@categoria",ajuste.Identidad.Categoria,"@clave",ajuste.Identidad.Clave,"@tag",ajuste.Identidad.Tag??"",
            "@habilitada",ajuste.Configuracion.Habilitada!=false?1:0,"@ventana",ajuste.Configuracion.VentanaSegundos,
            "@histeresis",ajuste.Configuracion.HisteresisPuntos.ToString(CultureInfo.InvariantCulture),
            "@trazabilidad",ajuste.Configuracion.TrazabilidadSegundos,"@nombre",ajuste.NombreOriginal,
            "@emitir",ajuste.Configuracion.EmitirSinMedicionValida!=false?1:0);
        // Network settings also get a publication row the first time they are saved. DO NOTHING
        // keeps the publication state of an existing row when the setting is saved again.
        if(ajuste.Configuracion.EsRed)
        {
            // Reads the current global_json to learn whether MarcarAntecedenteRedDesconocido has
            // set its flag.
            string global=(string)RepositorioConfiguracion.Escalar(conexion,transaccion,"SELECT global_json FROM service_meta WHERE id=1;")!;
            System.Collections.Generic.Dictionary<string,object?> proyección=
                new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<
                    System.Collections.Generic.Dictionary<string,object?>>(global);
            // Equals(marca,true) matches only a JSON boolean true; a string "true" yields false
            // and the row starts as 'pendiente'.
            bool antecedenteDesconocido=proyección.TryGetValue(
                "publicacion_red_antecedente_desconocido",out object? marca) && Equals(marca,true);
            // The INSERT has no column list, so it relies on signal_publication having exactly
            // these four columns in this order.
            RepositorioConfiguracion.EjecutarSql(conexion,transaccion,
                "INSERT INTO signal_publication VALUES(@categoria,@clave,@tag,@estado) ON CONFLICT(category,[key],tag_normalized) DO NOTHING;",
                "@categoria",ajuste.Identidad.Categoria,"@clave",ajuste.Identidad.Clave,"@tag",ajuste.Identidad.Tag??"",
                "@estado",antecedenteDesconocido?"anterior_desconocida":"pendiente");
        }
    }
    /// <summary>
    /// Inserts a result by column position, in the order id, digest, actor, result, epoch,
    /// revision, creation ticks, and then applies the retention purge.
    /// </summary>
    public void GuardarResultado(ResultadoPersistido resultado)
    {
        ExigirActiva();
        if(resultado is null) throw new ArgumentNullException(nameof(resultado));
        RepositorioConfiguracion.EjecutarSql(conexion,transaccion,"INSERT INTO operation_results VALUES(@id,@digest,@actor,@resultado,@epoca,@revision,@fecha);",
            "@id",resultado.Solicitud.ToString("D"),"@digest",resultado.HuellaContenido,"@actor",resultado.CodificarActor(),
            "@resultado",resultado.CodificarResultado(),"@epoca",resultado.Epoca.ToString("D"),"@revision",resultado.Revision,
            "@fecha",resultado.CreadoUtc.UtcTicks);
        PurgarResultados();
    }
    /// <summary>
    /// Replaces a result whose stored value starts with the 'sdk1|' prefix, matched by request id
    /// and content digest. The new value must carry SDK detail and must not be 'in_progress'.
    /// </summary>
    public void FinalizarResultadoSdk(ResultadoPersistido resultado)
    {
        ExigirActiva();
        if(resultado is null||resultado.DetalleSdkJson is null||resultado.Resultado=="in_progress")
            throw new ArgumentException("Finalización SDK inválida.");
        // Any count other than one means the marker was replaced or purged, and the caller gets
        // resultado_no_disponible.
        if(RepositorioConfiguracion.EjecutarSql(conexion,transaccion,
            "UPDATE operation_results SET result=@resultado WHERE mutation_request_id=@id AND content_digest=@digest AND substr(result,1,5)='sdk1|';",
            "@resultado",resultado.CodificarResultado(),"@id",resultado.Solicitud.ToString("D"),"@digest",resultado.HuellaContenido)!=1)
            throw new ErrorConfiguracion("resultado_no_disponible","La marca SDK ya no está disponible.");
    }
    /// <summary>
    /// Advances an external job in two steps: part 0 sets next_part to 1, and any other part
    /// deletes a job whose next_part is 1.
    /// </summary>
    internal void ConfirmarParteExterna(TrabajoExterno trabajo)
    {
        ExigirActiva();
        // Each statement is guarded by the expected next_part, so a stale TrabajoExterno matches
        // no row and fails below instead of skipping or repeating a step.
        int filas=trabajo.Parte==0?RepositorioConfiguracion.EjecutarSql(conexion,transaccion,
            "UPDATE external_jobs SET next_part=1 WHERE id=@id AND next_part=0;","@id",trabajo.Id.ToString("D")):
            RepositorioConfiguracion.EjecutarSql(conexion,transaccion,"DELETE FROM external_jobs WHERE id=@id AND next_part=1;","@id",trabajo.Id.ToString("D"));
        if(filas!=1) throw new ErrorPersistencia("trabajo_externo_conflictivo","El trabajo cambió antes de confirmar su avance.");
    }
    /// <summary>
    /// Rewrites a committed result to 'committed_with_issue'. Only a stored 'ok' or a
    /// 'cfg1|'-prefixed result with the same request id and digest can change.
    /// </summary>
    public void RegistrarIncidenciaConfiguracion(ResultadoPersistido resultado)
    {
        ExigirActiva();
        if(resultado.CodigoIncidencia is null||resultado.Resultado!="committed_with_issue")
            throw new ArgumentException("Falta incidencia de un cambio confirmado.");
        if(RepositorioConfiguracion.EjecutarSql(conexion,transaccion,
            "UPDATE operation_results SET result=@resultado WHERE mutation_request_id=@id AND content_digest=@digest AND (result='ok' OR substr(result,1,5)='cfg1|');",
            "@resultado",resultado.CodificarResultado(),"@id",resultado.Solicitud.ToString("D"),"@digest",resultado.HuellaContenido)!=1)
            throw new ErrorConfiguracion("resultado_no_disponible","El resultado confirmado no está disponible.");
    }
    /// <summary>
    /// Upserts the native binding for a setting's identity, with the same "" tag rule as
    /// GuardarAjuste. It does not raise the revision.
    /// </summary>
    internal void GuardarEnlace(EnlaceRecurso enlace)
    {
        ExigirActiva();
        RepositorioConfiguracion.EjecutarSql(conexion,transaccion,@"INSERT INTO resource_bindings(category,[key],tag_normalized,native_identity,context_json)
VALUES(@categoria,@clave,@tag,@nativa,@contexto) ON CONFLICT(category,[key],tag_normalized) DO UPDATE SET native_identity=excluded.native_identity,context_json=excluded.context_json;",
            "@categoria",enlace.Ajuste.Identidad.Categoria,"@clave",enlace.Ajuste.Identidad.Clave,
            "@tag",enlace.Ajuste.Identidad.Tag??"","@nativa",enlace.IdentidadNativa,"@contexto",enlace.ContextoJson);
    }
    /// <summary>
    /// Appends one audit row and trims the table to the newest 1000 by id.
    /// </summary>
    public void AgregarAuditoria(string iniciador,string ejecutor,int sesion,string operacion,long revisionAnterior,string[] campos,string resultado,string? codigoFallo=null)
    {
        ExigirActiva();
        // These objects are built only so that a malformed SID string throws ArgumentException
        // before anything is written.
        new SecurityIdentifier(iniciador); new SecurityIdentifier(ejecutor);
        // Field names must match ^[a-z_]+$, so "active_url" passes and "url=x" fails; this keeps
        // values out of the log. An empty array is accepted and stored as "".
        if(sesion<0||revisionAnterior<0||string.IsNullOrWhiteSpace(operacion)||campos is null||campos.Any(campo=>string.IsNullOrEmpty(campo)||
            !Regex.IsMatch(campo,"^[a-z_]+$")))
            throw new ArgumentException("La auditoría requiere identidades y nombres de campo sin valores.");
        if(resultado!="ok"&&resultado!="failed"&&resultado!="committed_with_issue"&&resultado!="in_progress"&&resultado!="resultado_indeterminado")
            throw new ArgumentException("Resultado de auditoría inválido.");
        RepositorioConfiguracion.EjecutarSql(conexion,transaccion,
            "INSERT INTO audit(created_utc,initiator_sid,executor_sid,session_id,operation,previous_revision,new_revision,affected_fields,result,failure_code) VALUES(@fecha,@iniciador,@ejecutor,@sesion,@operacion,@anterior,@nueva,@campos,@resultado,@fallo);",
            "@fecha",ahora.UtcTicks,"@iniciador",iniciador,"@ejecutor",ejecutor,"@sesion",sesion,"@operacion",operacion,
            "@anterior",revisionAnterior,"@nueva",LeerRevision(),"@campos",string.Join(",",campos),"@resultado",resultado,"@fallo",codigoFallo);
        RepositorioConfiguracion.EjecutarSql(conexion,transaccion,
            "DELETE FROM audit WHERE id NOT IN(SELECT id FROM audit ORDER BY id DESC LIMIT 1000);");
    }
    /// <summary>
    /// Purges results in two passes: first by age, then by count.
    /// </summary>
    internal void PurgarResultados() {
        ExigirActiva();
        // Rows created at or before ahora minus 24 hours go. For example, with ahora at 12:00,
        // anything from 12:00 the previous day or earlier is deleted.
        RepositorioConfiguracion.EjecutarSql(conexion,transaccion,
            "DELETE FROM operation_results WHERE created_utc<=@limite;","@limite",ahora.AddHours(-24).UtcTicks);
        // Keeps the newest 1000 by creation time. rowid breaks ties between rows with the same
        // timestamp.
        RepositorioConfiguracion.EjecutarSql(conexion,transaccion,"DELETE FROM operation_results WHERE rowid NOT IN(SELECT rowid FROM operation_results ORDER BY created_utc DESC,rowid DESC LIMIT 1000);");
    }
    /// <summary>
    /// Runs the purge once more while the unit is still active.
    /// </summary>
    internal void Finalizar() { ExigirActiva(); PurgarResultados(); }
    /// <summary>
    /// Skips ExigirActiva, so any thread may call it, and calling it again has no further effect.
    /// </summary>
    internal void Invalidar() => activa=false;
    /// <summary>
    /// Bumps the revision only once per unit. For example, 41 becomes 42, and later calls in the
    /// same unit leave 42. The long.MaxValue guard stops actual+1 from overflowing.
    /// </summary>
    void IncrementarRevision() { if(revisionIncrementada) return; long actual=LeerRevision();
        if(actual==long.MaxValue) throw new ErrorPersistencia("revision_agotada","Se agotó el contador de revisión.");
        RepositorioConfiguracion.EjecutarSql(conexion,transaccion,"UPDATE service_meta SET revision=@revision WHERE id=1;","@revision",actual+1); revisionIncrementada=true; }
    /// <summary>
    /// Checks, in order, that the unit is active, that the caller is the owner thread, and that no
    /// impersonation is in effect.
    /// </summary>
    void ExigirActiva() {
        if(!activa) throw new InvalidOperationException("La unidad de escritura ya terminó.");
        if(Thread.CurrentThread.ManagedThreadId!=hiloPropietario)
            throw new InvalidOperationException("La unidad de escritura pertenece al hilo que abrió su transacción.");
        RutasRepositorio.ExigirSinImpersonacion();
    }
    /// <summary>
    /// Moves a NIC publication from 'pendiente' to 'iniciada'. Rows in any other state still match
    /// and stay unchanged, so only a missing row fails.
    /// </summary>
    internal void ReservarPublicacionRed(IdentidadSenal identidad) {
        ExigirActiva();
        if(CatalogoBasico.Obtener(identidad.Clave).TipoRecurso!=TipoRecursoSenal.Nic)
            throw new ArgumentException("La reserva solo corresponde a red.");
        if(RepositorioConfiguracion.EjecutarSql(conexion,transaccion,
            "UPDATE signal_publication SET state=CASE WHEN state='pendiente' THEN 'iniciada' ELSE state END WHERE category=@categoria AND [key]=@clave AND tag_normalized=@tag;",
            "@categoria",identidad.Categoria,"@clave",identidad.Clave,"@tag",identidad.Tag??"")!=1)
            throw new ErrorPersistencia("publicacion_no_persistida","No existe el antecedente NIC que se debe reservar.");
    }
    /// <summary>
    /// Sets the flag in global_json that makes GuardarAjuste seed new network publications as
    /// 'anterior_desconocida'. Unlike GuardarGlobalExterno, it does not raise the revision.
    /// </summary>
    internal void MarcarAntecedenteRedDesconocido() {
        ExigirActiva();
        var serializador=new System.Web.Script.Serialization.JavaScriptSerializer();
        System.Collections.Generic.Dictionary<string,object?> global=serializador.Deserialize<System.Collections.Generic.Dictionary<string,object?>>(
            (string)RepositorioConfiguracion.Escalar(conexion,transaccion,"SELECT global_json FROM service_meta WHERE id=1;")!);
        // This is a read-modify-write of the whole document, so the other keys survive but are
        // re-serialised.
        global["publicacion_red_antecedente_desconocido"]=true;
        RepositorioConfiguracion.EjecutarSql(conexion,transaccion,
            "UPDATE service_meta SET global_json=@global WHERE id=1;","@global",
            serializador.Serialize(global));
    }
    internal void GuardarControlDdns(Guid generacion,string concesion,string json) {
        // The result of Leer is discarded; it is called only so its checks run on the JSON before
        // it is stored.
        ExigirActiva(); ControlReconciliacionDdns.Leer(json);
        RepositorioConfiguracion.EjecutarSql(conexion,transaccion,
            "INSERT INTO ddns_reconciliation(generacion,concesion_id,decision_json) VALUES(@g,@c,@json) ON CONFLICT(generacion,concesion_id) DO UPDATE SET decision_json=excluded.decision_json;",
            "@g",generacion.ToString("D"),"@c",concesion,"@json",json);
    }
    /// <summary>
    /// Deletes the intention only when all four keys match, so an intention already replaced by
    /// another request or digest is not removed.
    /// </summary>
    internal void RetirarFichaDdns(FichaIntencionDdns ficha) {
        ExigirActiva();
        if(RepositorioConfiguracion.EjecutarSql(conexion,transaccion,
            "DELETE FROM ddns_intentions WHERE generacion=@g AND concesion_id=@c AND solicitud_id=@id AND huella_deseado=@huella;",
            "@g",ficha.Generacion.ToString("D"),"@c",ficha.Concesion,"@id",ficha.Solicitud,"@huella",ficha.HuellaDeseado)!=1)
            throw new ErrorConfiguracion("ddns_ficha_conflictiva","La ficha cambió antes de guardar su resolución.");
    }
    internal void MarcarFichaIndeterminadaDdns(FichaIntencionDdns ficha) {
        ExigirActiva();
        // Uses the same four-key match as RetirarFichaDdns, so only the exact intention read
        // earlier is marked.
        if(RepositorioConfiguracion.EjecutarSql(conexion,transaccion,
            "UPDATE ddns_intentions SET estado='indeterminada' WHERE generacion=@g AND concesion_id=@c AND solicitud_id=@id AND huella_deseado=@huella;",
            "@g",ficha.Generacion.ToString("D"),"@c",ficha.Concesion,"@id",ficha.Solicitud,"@huella",ficha.HuellaDeseado)!=1)
            throw new ErrorConfiguracion("ddns_ficha_conflictiva","La ficha indeterminada ya no coincide.");
    }
    /// <summary>
    /// No row-count check is made, so a missing policy is ignored.
    /// </summary>
    internal void RequerirConfirmacionDdns(Guid generacion,string concesion) {
        ExigirActiva(); RepositorioConfiguracion.EjecutarSql(conexion,transaccion,
            "UPDATE ddns_settings SET requiere_reconfirmacion=1 WHERE generacion=@g AND concesion_id=@c;","@g",generacion.ToString("D"),"@c",concesion);
    }
    /// <summary>
    /// Deactivates a policy and requires reconfirmation, then audits the removal.
    /// </summary>
    internal void InactivarPoliticaDdns(PoliticaDdns politica) {
        ExigirActiva();
        if(RepositorioConfiguracion.EjecutarSql(conexion,transaccion,
            "UPDATE ddns_settings SET activa=0,requiere_reconfirmacion=1 WHERE generacion=@g AND concesion_id=@c;",
            "@g",politica.Generacion.ToString("D"),"@c",politica.Concesion)!=1)
            throw new ErrorPersistencia("ddns_persistencia_no_disponible","No se pudo conservar la retirada de autoridad.");
        // Audits as the well-known LocalSystem SID in session 0. The previous and new revision
        // come from the same state, so they are equal unless this unit bumped the revision
        // earlier.
        AgregarAuditoria("S-1-5-18","S-1-5-18",0,"RetiradaConcesionDdns",LeerRevision(),
            new[]{"ddns"},"ok");
    }
    /// <summary>
    /// The policy limit applies only to new (generacion, concesion) pairs. If the table already
    /// holds PredeterminadosDdns.Politicas rows, a new pair is rejected while an existing pair can
    /// still be updated.
    /// </summary>
    internal void GuardarPoliticaDdns(PoliticaDdns politica) {
        ExigirActiva();
        if(Convert.ToInt64(RepositorioConfiguracion.Escalar(conexion,transaccion,
            "SELECT count(*) FROM ddns_settings WHERE generacion=@g AND concesion_id=@c;",
            "@g",politica.Generacion.ToString("D"),"@c",politica.Concesion),CultureInfo.InvariantCulture)==0 &&
            Convert.ToInt64(RepositorioConfiguracion.Escalar(conexion,transaccion,
                "SELECT count(*) FROM ddns_settings;"),CultureInfo.InvariantCulture)>=PredeterminadosDdns.Politicas)
            throw new ErrorConfiguracion("ddns_limite_politicas","Se alcanzó el límite local de políticas retenidas.");
        IncrementarRevision();
        // On conflict, url_destino and guid_agente are not in the update list, so they keep the
        // values from the first insert.
        RepositorioConfiguracion.EjecutarSql(conexion,transaccion,@"INSERT INTO ddns_settings(generacion,concesion_id,url_destino,guid_agente,revision_politica,modo,fuente_json,activa,requiere_reconfirmacion,alias_nativo)
VALUES(@g,@c,@url,@agente,@revision,@modo,@fuente,@activa,@reconfirmar,@alias)
ON CONFLICT(generacion,concesion_id) DO UPDATE SET revision_politica=excluded.revision_politica,modo=excluded.modo,fuente_json=excluded.fuente_json,activa=excluded.activa,requiere_reconfirmacion=excluded.requiere_reconfirmacion,alias_nativo=excluded.alias_nativo;",
            "@g",politica.Generacion.ToString("D"),"@c",politica.Concesion,"@url",politica.Url,"@agente",politica.Agente.ToString("D"),
            "@revision",politica.Revision,"@modo",politica.Modo,
            "@fuente",politica.Fuente is null?(object)DBNull.Value:new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(politica.Fuente.Proyectar()),
            "@activa",politica.Activa!=false?1:0,"@reconfirmar",politica.NecesitaReconfirmar!=false?1:0,
            "@alias",politica.AliasNativo??(object)DBNull.Value);
    }
    /// <summary>
    /// A null alias stores NULL. The policy row must exist exactly once.
    /// </summary>
    internal void GuardarAliasDdns(Guid generacion,string concesion,string? alias) {
        ExigirActiva(); if(RepositorioConfiguracion.EjecutarSql(conexion,transaccion,
            "UPDATE ddns_settings SET alias_nativo=@alias WHERE generacion=@g AND concesion_id=@c;","@alias",alias??(object)DBNull.Value,"@g",generacion.ToString("D"),"@c",concesion)!=1)
            throw new ErrorPersistencia("ddns_persistencia_no_disponible",
                "La política no coincide al conservar su alias.");
    }
    /// <summary>
    /// Allows one pending intention per (generacion, concesion) and applies a byte budget across
    /// all intentions.
    /// </summary>
    internal void GuardarFichaDdns(FichaIntencionDdns ficha) {
        ExigirActiva();
        int bytes=RepositorioConfiguracion.BytesFichaDdns(ficha);
        if(Convert.ToInt64(RepositorioConfiguracion.Escalar(conexion,transaccion,
            "SELECT count(*) FROM ddns_intentions WHERE generacion=@g AND concesion_id=@c;",
            "@g",ficha.Generacion.ToString("D"),"@c",ficha.Concesion),CultureInfo.InvariantCulture)!=0)
            throw new ErrorConfiguracion("ddns_intencion_pendiente","Debe resolver la ficha anterior antes de registrar otra.");
        // The new size is added to the stored total. For example, if the budget were 1000, a total
        // of 900 plus 200 would be rejected.
        if(Convert.ToInt64(RepositorioConfiguracion.Escalar(conexion,transaccion,
            "SELECT COALESCE(sum(bytes_serializados),0) FROM ddns_intentions;"),CultureInfo.InvariantCulture)+bytes>PredeterminadosDdns.BytesFichas)
            throw new ErrorConfiguracion("ddns_limite_pendientes","No hay capacidad para registrar otra intención durable.");
        // Inserts eleven values by column position, including the byte size, so later budget
        // checks can sum bytes_serializados.
        RepositorioConfiguracion.EjecutarSql(conexion,transaccion,"INSERT INTO ddns_intentions VALUES(@g,@c,@id,@version,@deseado,@huella,@epoca,@revision,@fuente,@estado,@bytes);",
            "@g",ficha.Generacion.ToString("D"),"@c",ficha.Concesion,"@id",ficha.Solicitud,"@version",ficha.VersionEsperada,
            "@deseado",ficha.DeseadoJson,"@huella",ficha.HuellaDeseado,"@epoca",ficha.Epoca.ToString("D"),"@revision",ficha.RevisionPolitica,
            "@fuente",ficha.ReferenciaFuente??(object)DBNull.Value,"@estado",ficha.Estado,"@bytes",bytes);
    }
    /// <summary>
    /// Drops the pending intention for a policy and records which request and digest were
    /// abandoned. If no intention exists, it does nothing.
    /// </summary>
    internal void AbandonarFichaDdns(Guid generacion,string concesion) {
        ExigirActiva();
        string? solicitud=null,huella=null;
        // The reader is disposed before the following writes run on the same connection. Only the
        // first row is read; GuardarFichaDdns allows at most one row per pair.
        using(SqliteCommand consulta=RepositorioConfiguracion.CrearComando(conexion,transaccion,
            "SELECT solicitud_id,huella_deseado FROM ddns_intentions WHERE generacion=@g AND concesion_id=@c;",
            "@g",generacion.ToString("D"),"@c",concesion))
        using(SqliteDataReader lector=consulta.ExecuteReader())
            if(lector.Read()) { solicitud=lector.GetString(0); huella=lector.GetString(1); }
        if(solicitud==null) return;
        // The upsert sets only the abandonment columns, so an existing decision_json for the pair
        // stays.
        RepositorioConfiguracion.EjecutarSql(conexion,transaccion,
            "INSERT INTO ddns_reconciliation(generacion,concesion_id,solicitud_abandonada,huella_abandonada) VALUES(@g,@c,@id,@huella) ON CONFLICT(generacion,concesion_id) DO UPDATE SET solicitud_abandonada=excluded.solicitud_abandonada,huella_abandonada=excluded.huella_abandonada;",
            "@g",generacion.ToString("D"),"@c",concesion,"@id",solicitud,"@huella",huella);
        RepositorioConfiguracion.EjecutarSql(conexion,transaccion,"DELETE FROM ddns_intentions WHERE generacion=@g AND concesion_id=@c;","@g",generacion.ToString("D"),"@c",concesion);
    }
    /// <summary>
    /// Replaces the whole global_json and raises the revision. A document without the network flag
    /// also removes what MarcarAntecedenteRedDesconocido set.
    /// </summary>
    public void GuardarGlobalExterno(string json) { ExigirActiva(); IncrementarRevision(); RepositorioConfiguracion.EjecutarSql(conexion,transaccion,"UPDATE service_meta SET global_json=@json WHERE id=1;","@json",json); }
    /// <summary>
    /// Queues a job at next_part 0, which ConfirmarParteExterna later advances. The queue allows at
    /// most 5000 jobs and 16777216 payload bytes.
    /// </summary>
    internal void EncolarExterna(Guid id,Guid generacion,string payload,int bytes) {
        // The byte check is written as sum > limit - bytes. For example, with a sum of 16000000
        // and 800000 new bytes, the right side is 15977216, so the job is rejected.
        ExigirActiva(); if(Convert.ToInt64(RepositorioConfiguracion.Escalar(conexion,transaccion,
            "SELECT count(*) FROM external_jobs;"),CultureInfo.InvariantCulture)>=5000 ||
            Convert.ToInt64(RepositorioConfiguracion.Escalar(conexion,transaccion,
                "SELECT coalesce(sum(payload_bytes),0) FROM external_jobs;"),
                CultureInfo.InvariantCulture)>16777216-bytes) throw new ErrorPersistencia("cola_externa_llena","La cola de Renvedor no admite otra pareja.");
        RepositorioConfiguracion.EjecutarSql(conexion,transaccion,"INSERT INTO external_jobs(id,generation,payload,payload_bytes,next_part) VALUES(@id,@generacion,@payload,@bytes,0);","@id",id.ToString("D"),"@generacion",generacion.ToString("D"),"@payload",payload,"@bytes",bytes);
    }
}
/// <summary>Trabajo pendiente de la cola externa de Renvedor.</summary>
public sealed class TrabajoExterno
{
    public Guid Id { get; }
    public Guid Generacion { get; }
    public string Payload { get; }
    /// <summary>
    /// Holds the job's next_part value at read time; ConfirmarParteExterna branches on it and uses
    /// it as the guard.
    /// </summary>
    public int Parte { get; }
    internal TrabajoExterno(Guid id,Guid generacion,string payload,int parte){Id=id;Generacion=generacion;Payload=payload;Parte=parte;}
}

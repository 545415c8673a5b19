/*
 * Keeps the service's durable configuration in one SQLite file under a given root, and guards it
 * with a companion lock file held exclusively for the life of the instance. Opening goes through
 * AbrirInterno: it checks the files, takes the lock, opens SQLite in WAL mode with full sync,
 * creates or validates the schema, runs the migrations in order from version 1 to 4, then reads
 * the configuration once and purges results. Every public operation takes the same monitor and
 * checks that the instance is still open. Writes run as one transaction around an
 * EscrituraRepositorio. Failures leave through Clasificar as ErrorPersistencia codes, and secrets
 * pass through the injected IProtectorSecreto.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Renvedor.Contratos;
using Microsoft.Data.Sqlite;
namespace Renvedor.Persistencia {
/// <summary>
/// Instances come only from Crear or Abrir, because the constructor is private. Each instance owns
/// its connection and lock-file stream until Dispose.
/// </summary>
public sealed class RepositorioConfiguracion : IDisposable {
internal const int IdentificadorAplicacion=1096045635;
/// <summary>
/// puerta serializes all access to the single connection; propiedad keeps the lock file open with
/// FileShare.None; ahoraUtc is the clock passed to each write; dispuesto makes Dispose run once and
/// makes later calls throw.
/// </summary>
private readonly object puerta = new object(); private readonly SqliteConnection conexion; private readonly FileStream propiedad; private readonly IProtectorSecreto protector; private readonly Func<DateTimeOffset> ahoraUtc; private bool dispuesto;
private RepositorioConfiguracion(SqliteConnection conexion, FileStream propiedad, IProtectorSecreto protector, Func<DateTimeOffset> ahoraUtc) { this.conexion=conexion; this.propiedad=propiedad; this.protector=protector; this.ahoraUtc=ahoraUtc; }
/// <summary>
/// Provisions a brand-new database and fails if the database or any of its -wal, -shm or -journal
/// sidecars already exist.
/// </summary>
public static RepositorioConfiguracion Crear(string raiz, IProtectorSecreto protector, Func<DateTimeOffset> ahoraUtc=null) { return AbrirInterno(raiz, protector, ahoraUtc, true); }
/// <summary>
/// Opens an existing database; a missing file surfaces as FileNotFoundException, which Clasificar
/// turns into base_ausente.
/// </summary>
public static RepositorioConfiguracion Abrir(string raiz, IProtectorSecreto protector, Func<DateTimeOffset> ahoraUtc=null) { return AbrirInterno(raiz, protector, ahoraUtc, false); }
private static RepositorioConfiguracion AbrirInterno(string raiz, IProtectorSecreto protector, Func<DateTimeOffset> reloj, bool crear) {
// Checked before any file is touched, so a null protector leaves the disk unchanged.
if(protector==null) throw new ArgumentNullException("protector");
FileStream propiedad=null; SqliteConnection conexion=null;
try {
RutasRepositorio.ExigirSinImpersonacion();
var ruta=RutasRepositorio.Resolver(raiz,"service.sqlite3"); var rutaLock=RutasRepositorio.Resolver(raiz,"service.lock");
// When opening, a zero-byte file is rejected as corrupt before SQLite sees it. When creating,
// leftover sidecars also block provisioning, so an old WAL is never applied to a new file.
if(!crear) {
using(var candidata=new FileStream(ruta,FileMode.Open,FileAccess.ReadWrite,FileShare.ReadWrite)) if(candidata.Length==0) throw new ErrorPersistencia("base_corrupta","La base propia está vacía.");
}
else if(new[]{ruta,ruta+"-wal",ruta+"-shm",ruta+"-journal"}.Any(File.Exists)) throw new ErrorPersistencia("base_existente","El aprovisionamiento no sobrescribe una base ni sidecars anteriores.");
// FileShare.None means a second opener on the same root fails with a sharing-violation
// IOException, which Clasificar reports as ocupado; the stream stays open until Dispose.
propiedad=new FileStream(rutaLock,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
// CreateNew makes an empty file, and fails if one has appeared since the check. The file must
// exist beforehand because the connection below opens in ReadWrite mode, which does not create
// files.
if(crear) using(var archivo=new FileStream(ruta,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None)) {}
// Pooling is off so disposing the connection really closes the file; DefaultTimeout bounds
// commands at two seconds.
var config=new SqliteConnectionStringBuilder{DataSource=ruta,Mode=SqliteOpenMode.ReadWrite,Pooling=false,DefaultTimeout=2};
conexion=new SqliteConnection(config.ToString()); conexion.Open();
// Only existing databases are validated; a new file has no schema yet.
if(!crear) ValidarFormato(conexion);
// foreign_keys is a per-connection setting, so it is set on every open; busy_timeout waits up to
// 2000 ms on a locked database.
EjecutarSql(conexion,null,"PRAGMA busy_timeout=2000; PRAGMA foreign_keys=ON;");
var modo=Convert.ToString(Escalar(conexion,null,"PRAGMA journal_mode=WAL;"),CultureInfo.InvariantCulture); if(!String.Equals(modo,"wal",StringComparison.OrdinalIgnoreCase)) throw new ErrorPersistencia("base_inaccesible","No se pudo activar WAL en la base propia.");
// Each migration reads user_version and returns at once when it is already high enough, so a new
// file goes 1→2→3→4 here and a version-4 file runs none. The reloj default is UtcNow.
EjecutarSql(conexion,null,"PRAGMA synchronous=FULL;"); if(crear) CrearEsquema(conexion); MigrarEsquema(conexion); MigrarEsquemaDdns(conexion); MigrarEsquemaExternas(conexion); var resultado=new RepositorioConfiguracion(conexion,propiedad,protector,reloj??(() => DateTimeOffset.UtcNow)); resultado.Leer(); resultado.PurgarResultados(); return resultado;
} catch(Exception error) { if(conexion!=null) conexion.Dispose(); if(propiedad!=null) propiedad.Dispose(); throw Clasificar(error); }
}
/// <summary>
/// Builds the version-1 schema and its seed rows in one transaction, so a failure leaves no
/// half-made schema behind; the migrations then raise it to version 4.
/// </summary>
private static void CrearEsquema(SqliteConnection conexion) {
using(var transaccion=conexion.BeginTransaction()) { EjecutarSql(conexion,transaccion,@"
CREATE TABLE service_meta(
 id INTEGER PRIMARY KEY CHECK(id=1), schema_version INTEGER NOT NULL CHECK(schema_version=1),
 config_epoch TEXT NOT NULL, revision INTEGER NOT NULL CHECK(typeof(revision)='integer' AND revision>=0),
 active_url TEXT, active_agent_guid TEXT, buffer_generation TEXT, global_json TEXT NOT NULL, secret_blob BLOB);
CREATE TABLE signal_settings(
 category TEXT NOT NULL CHECK(category='sistema'), [key] TEXT NOT NULL, tag_normalized TEXT NOT NULL,
 enabled INTEGER NOT NULL CHECK(enabled IN(0,1)), window_seconds INTEGER NOT NULL,
 hysteresis_points TEXT NOT NULL, trace_seconds INTEGER NOT NULL, original_resource_name TEXT,
 PRIMARY KEY(category,[key],tag_normalized));
CREATE TABLE resource_bindings(
 category TEXT NOT NULL, [key] TEXT NOT NULL, tag_normalized TEXT NOT NULL, native_identity TEXT NOT NULL,
 context_json TEXT NOT NULL, PRIMARY KEY(category,[key],tag_normalized),
 FOREIGN KEY(category,[key],tag_normalized) REFERENCES signal_settings(category,[key],tag_normalized));
CREATE TABLE audit(
 id INTEGER PRIMARY KEY, created_utc INTEGER NOT NULL, initiator_sid TEXT NOT NULL, executor_sid TEXT NOT NULL,
 session_id INTEGER NOT NULL, operation TEXT NOT NULL, previous_revision INTEGER NOT NULL,
 new_revision INTEGER NOT NULL, affected_fields TEXT NOT NULL, result TEXT NOT NULL, failure_code TEXT);
CREATE TABLE operation_results(
 mutation_request_id TEXT PRIMARY KEY, content_digest TEXT NOT NULL, actor_sid TEXT NOT NULL,
 result TEXT NOT NULL, config_epoch TEXT NOT NULL, revision INTEGER NOT NULL,
 created_utc INTEGER NOT NULL);
CREATE INDEX operation_results_created ON operation_results(created_utc);
CREATE TABLE cleanup_jobs(buffer_generation TEXT PRIMARY KEY, state TEXT NOT NULL);
PRAGMA application_id=1096045635; PRAGMA user_version=1;");
// Creates the single meta row: id 1, a fresh epoch GUID in "D" format, revision 0, and an empty
// JSON object as global configuration, with no URL, agent or secret.
EjecutarSql(conexion,transaccion,"INSERT INTO service_meta(id,schema_version,config_epoch,revision,global_json) VALUES(1,1,@epoca,0,'{}');","@epoca",Guid.NewGuid().ToString("D"));
// Seeds the two basic signals with an empty tag, enabled, and the catalogue defaults for window,
// hysteresis and trace.
foreach(var clave in new[] {"cpu_uso","ram_uso"}) {
var definicion=CatalogoBasico.Obtener(clave); var predeterminada=ConfiguracionSenal.Predeterminada(definicion);
// Hysteresis is stored as invariant-culture text, and Leer parses it back with Decimal.Parse under
// the same culture.
EjecutarSql(conexion,transaccion,"INSERT INTO signal_settings VALUES('sistema',@clave,'',1,@ventana,@histeresis,@trazabilidad,NULL);","@clave",clave,"@ventana",predeterminada.VentanaSegundos,"@histeresis",predeterminada.HisteresisPuntos.ToString(CultureInfo.InvariantCulture),"@trazabilidad",predeterminada.TrazabilidadSegundos);
}
transaccion.Commit(); }
}
/// <summary>
/// Accepts only files carrying the application id with user_version 1 to 4 that pass quick_check.
/// It then requires the tables each version adds and the base tables, a single meta row, and a
/// schema_version equal to user_version. For example, a version-3 file must have signal_publication
/// and the three DDNS tables but not external_jobs. It only reads and never repairs.
/// </summary>
internal static void ValidarFormato(SqliteConnection conexion) {
var app=Convert.ToInt64(Escalar(conexion,null,"PRAGMA application_id;"),CultureInfo.InvariantCulture); var version=Convert.ToInt64(Escalar(conexion,null,"PRAGMA user_version;"),CultureInfo.InvariantCulture);
if(app!=IdentificadorAplicacion || (version!=1L && version!=2L && version!=3L && version!=4L)) throw new ErrorPersistencia("formato_incompatible","La base no pertenece al formato propio compatible; no se modifica ni migra.");
// quick_check returns the single row "ok" when it finds no damage; any other first row fails the
// open.
var integridad=Convert.ToString(Escalar(conexion,null,"PRAGMA quick_check;"),CultureInfo.InvariantCulture); if(!String.Equals(integridad,"ok",StringComparison.Ordinal)) throw new ErrorPersistencia("base_corrupta","La integridad de la base propia no es válida.");
if(version>=2 && Convert.ToInt64(Escalar(conexion,null,"SELECT count(*) FROM sqlite_master WHERE type='table' AND name='signal_publication';"),CultureInfo.InvariantCulture)!=1) throw new ErrorPersistencia("base_corrupta","Falta la tabla de publicación NIC.");
if(version>=3) foreach(var tabla in new[] {"ddns_settings","ddns_intentions","ddns_reconciliation"}) if(Convert.ToInt64(Escalar(conexion,null,"SELECT count(*) FROM sqlite_master WHERE type='table' AND name=@tabla;","@tabla",tabla),CultureInfo.InvariantCulture)!=1) throw new ErrorPersistencia("base_corrupta","Falta una tabla DDNS propia.");
if(version>=4 && Convert.ToInt64(Escalar(conexion,null,"SELECT count(*) FROM sqlite_master WHERE type='table' AND name='external_jobs';"),CultureInfo.InvariantCulture)!=1) throw new ErrorPersistencia("base_corrupta","Falta la cola de señales externas.");
// These six tables exist from version 1 on, so every accepted file must have each of them exactly
// once.
foreach(var tabla in new[] {"service_meta","signal_settings","resource_bindings","audit","operation_results","cleanup_jobs"}) if(Convert.ToInt64(Escalar(conexion,null,"SELECT count(*) FROM sqlite_master WHERE type='table' AND name=@tabla;","@tabla",tabla),CultureInfo.InvariantCulture)!=1) throw new ErrorPersistencia("base_corrupta","Falta una tabla del esquema propio; no se reconstruye automáticamente.");
if(Convert.ToInt64(Escalar(conexion,null,"SELECT count(*) FROM service_meta;"),CultureInfo.InvariantCulture)!=1) throw new ErrorPersistencia("base_corrupta","Falta la configuración propia única.");
// The logical schema_version in the meta row must equal the physical user_version; a file whose
// two markers disagree is refused instead of migrated.
if(Convert.ToInt64(Escalar(conexion,null,"SELECT schema_version FROM service_meta WHERE id=1;"),CultureInfo.InvariantCulture)!=version) throw new ErrorPersistencia("formato_incompatible","Las versiones física y lógica no coinciden.");
}
/// <summary>
/// Loads the full configuration and checks it against the version-4 contract, so it only works
/// after the migrations have run. AbrirInterno calls it once to refuse bad data at open.
/// </summary>
public ConfiguracionPersistida Leer() {
lock(puerta) { ExigirAbierto(); try {
Guid epoca; long revision; string url,global; Guid? agente,generacion; bool tieneSecreto;
// secret_blob IS NOT NULL returns 0 or 1, so only the presence of the secret is read here and the
// encrypted bytes stay in the database.
using(var comando=CrearComando(conexion,null,"SELECT schema_version,config_epoch,revision,active_url,active_agent_guid,buffer_generation,global_json,secret_blob IS NOT NULL FROM service_meta WHERE id=1;")) using(var lector=comando.ExecuteReader()) {
if(!lector.Read()) throw new ErrorPersistencia("base_corrupta","Falta la configuración propia única."); if(lector.GetInt64(0)!=4) throw new ErrorPersistencia("formato_incompatible","Versión lógica de configuración incompatible.");
epoca=Guid.ParseExact(lector.GetString(1),"D"); revision=lector.GetInt64(2); url=lector.IsDBNull(3)?null:lector.GetString(3);
agente=lector.IsDBNull(4)?(Guid?)null:Guid.ParseExact(lector.GetString(4),"D"); generacion=lector.IsDBNull(5)?(Guid?)null:Guid.ParseExact(lector.GetString(5),"D");
global=lector.GetString(6); tieneSecreto=lector.GetInt64(7)==1;
}
// Invariants: the epoch is not empty, the revision is not negative, the URL and agent GUID are
// both set or both null, and a URL requires a stored secret. For example, a URL with a null agent
// gives false != true and throws.
if(epoca==Guid.Empty || revision<0 || (url==null)!=(!agente.HasValue) || (url!=null && !tieneSecreto)) throw new ErrorPersistencia("configuracion_invalida","La configuración durable no es coherente.");
if(url!=null) ValidadorConexion.ValidarDestino(url,agente.Value);
// The global JSON must deserialize to an object; an array, string or number is rejected.
if(!(new JavaScriptSerializer().DeserializeObject(global) is Dictionary<string,object>)) throw new ErrorPersistencia("configuracion_invalida","La configuración global no es un objeto.");
var ajustes=new List<AjustePersistido>();
// The LEFT JOIN gives a null publication state for signals that have no signal_publication row;
// the checks below rely on that.
using(var comando=CrearComando(conexion,null,"SELECT s.category,s.[key],s.tag_normalized,s.enabled,s.window_seconds,s.hysteresis_points,s.trace_seconds,s.original_resource_name,s.emit_without_valid,p.state FROM signal_settings s LEFT JOIN signal_publication p ON p.category=s.category AND p.[key]=s.[key] AND p.tag_normalized=s.tag_normalized ORDER BY s.category,s.[key],s.tag_normalized;")) using(var lector=comando.ExecuteReader()) while(lector.Read()) {
var clave=lector.GetString(1); var definicion=CatalogoBasico.Obtener(clave); var campos=new Dictionary<string,object> {
{"habilitada",lector.GetInt64(3)==1},{"ventana_segundos",lector.GetInt64(4)},{"histeresis_puntos",Decimal.Parse(lector.GetString(5),CultureInfo.InvariantCulture)},{"trazabilidad_segundos",lector.GetInt64(6)}
};
// Network (NIC) signals get the emit-without-valid flag and must have a publication row. Every
// other signal must have the flag at 0 and no publication row.
if(definicion.TipoRecurso==TipoRecursoSenal.Nic) { campos.Add("emitir_sin_medicion_valida",lector.GetInt64(8)==1); if(lector.IsDBNull(9)) throw new ErrorPersistencia("base_corrupta","Falta el antecedente de publicación de una NIC."); }
else if(lector.GetInt64(8)!=0 || !lector.IsDBNull(9)) throw new ErrorPersistencia("configuracion_invalida","Una señal ajena a red contiene estado de publicación NIC.");
var ajuste=new AjustePersistido(clave,lector.IsDBNull(7)?null:lector.GetString(7),ConfiguracionSenal.DesdeCampos(definicion,campos),lector.IsDBNull(9)?null:lector.GetString(9));
// The category and tag derived from the parsed setting must match the stored key columns; a null
// tag is compared as the empty string.
if(lector.GetString(0)!=ajuste.Identidad.Categoria || lector.GetString(2)!=(ajuste.Identidad.Tag??"")) throw new ErrorPersistencia("configuracion_invalida","La identidad durable de una señal no coincide con el recurso original.");
ajustes.Add(ajuste);
}
return new ConfiguracionPersistida(epoca,revision,url,agente,generacion,global,tieneSecreto,ajustes);
} catch(Exception error) { throw Clasificar(error); } }
}
/// <summary>
/// Validates and encrypts a new secret without taking the lock or touching the database; it only
/// prepares the value that a later write can store.
/// </summary>
public SecretoPreparado PrepararSecreto(string secreto) { RutasRepositorio.ExigirSinImpersonacion(); ValidadorConexion.ValidarSecreto(secreto); return new SecretoPreparado(protector.Proteger(secreto)); }
/// <summary>
/// Reads the encrypted blob under the lock but decrypts after releasing it, so errors from
/// protector.Recuperar are not passed through Clasificar.
/// </summary>
public string RecuperarSecretoParaServicio() {
byte[] cifrado; lock(puerta) { ExigirAbierto(); try {
var valor=Escalar(conexion,null,"SELECT secret_blob FROM service_meta WHERE id=1;"); if(valor==null || valor==DBNull.Value) throw new ErrorPersistencia("configuracion_invalida","No hay secreto configurado."); cifrado=(byte[])valor;
} catch(Exception error) { throw Clasificar(error); } }
return protector.Recuperar(cifrado);
}
/// <summary>
/// Runs the caller's work inside one transaction and commits only after trabajo and Finalizar both
/// succeed. If either throws, the transaction is disposed without Commit. Invalidar always runs, so
/// a kept EscrituraRepositorio cannot write after the transaction ends. The clock is read once per
/// write.
/// </summary>
public void Escribir(Action<EscrituraRepositorio> trabajo) {
if(trabajo==null) throw new ArgumentNullException("trabajo");
lock(puerta) { ExigirAbierto(); try {
using(var transaccion=conexion.BeginTransaction()) {
var escritura=new EscrituraRepositorio(conexion,transaccion,ahoraUtc());
try { trabajo(escritura); escritura.Finalizar(); transaccion.Commit(); }
finally { escritura.Invalidar(); }
}
} catch(Exception error) { throw Clasificar(error); } }
}
/// <summary>
/// Purges old results in their own committed transaction first, then looks up the request by its
/// "D"-format id. Returns null when no row remains.
/// </summary>
public ResultadoPersistido LeerResultado(Guid solicitud) {
lock(puerta) { ExigirAbierto(); PurgarResultados(); try {
// created_utc is read as a tick count with zero offset, so it must have been stored as UTC ticks.
using(var comando=CrearComando(conexion,null,"SELECT content_digest,actor_sid,result,config_epoch,revision,created_utc FROM operation_results WHERE mutation_request_id=@id;","@id",solicitud.ToString("D")))
using(var lector=comando.ExecuteReader()) if(lector.Read()) return ResultadoPersistido.DesdeActor(solicitud,lector.GetString(0),lector.GetString(1),lector.GetString(2),Guid.ParseExact(lector.GetString(3),"D"),lector.GetInt64(4),new DateTimeOffset(lector.GetInt64(5),TimeSpan.Zero));
return null;
} catch(Exception error) { throw Clasificar(error); } }
}
/// <summary>
/// Rejects an empty generation, a null payload, or one over 32768 UTF-8 bytes with a plain
/// ArgumentException that is not classified. Bytes are counted in UTF-8, not characters, so a
/// payload of 16385 two-byte characters (32770 bytes) is refused.
/// </summary>
public Guid EncolarExterna(Guid generacion,string payload) {
if(generacion==Guid.Empty || payload==null || Encoding.UTF8.GetByteCount(payload)>32768) throw new ArgumentException("Trabajo externo no válido.");
// The id is created here and returned after the write commits, so the caller learns it only on
// success.
var id=Guid.NewGuid(); var bytes=Encoding.UTF8.GetByteCount(payload);
Escribir(e => e.EncolarExterna(id,generacion,payload,bytes));
return id;
}
/// <summary>
/// Returns the job with the lowest seq for this generation, or null when there is none. Unlike most
/// reads, it does not pass exceptions through Clasificar.
/// </summary>
public TrabajoExterno LeerTrabajoExterno(Guid generacion) { lock(puerta) { ExigirAbierto(); using(var c=CrearComando(conexion,null,"SELECT id,generation,payload,next_part FROM external_jobs WHERE generation=@generacion ORDER BY seq LIMIT 1;","@generacion",generacion.ToString("D"))) using(var r=c.ExecuteReader()) return r.Read()?new TrabajoExterno(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),r.GetString(2),r.GetInt32(3)):null; } }
/// <summary>
/// Counts the queued jobs of every generation, not just the current one.
/// </summary>
public long ContarTrabajosExternos() { lock(puerta) { ExigirAbierto(); return Convert.ToInt64(Escalar(conexion,null,"SELECT count(*) FROM external_jobs;"),CultureInfo.InvariantCulture); } }
public void ConfirmarParteExterna(TrabajoExterno trabajo) { Escribir(e => e.ConfirmarParteExterna(trabajo)); }
/// <summary>
/// Deletes, in autocommit outside Escribir, every job whose generation differs. With null, the
/// comparison is against the empty string, so every row with a non-empty generation is removed.
/// </summary>
public void DescartarTrabajosExternosAjenos(Guid? generacion) { lock(puerta) { ExigirAbierto(); EjecutarSql(conexion,null,"DELETE FROM external_jobs WHERE generation<>@generacion;","@generacion",generacion.HasValue?generacion.Value.ToString("D"):""); } }
/// <summary>
/// Returns the pending buffer generations sorted by their text form. One row with a malformed or
/// empty GUID, or a state other than "pendiente", fails the whole read.
/// </summary>
public IReadOnlyList<Guid> LeerLimpiezas() { lock(puerta) { ExigirAbierto(); var generaciones=new List<Guid>(); using(var c=CrearComando(conexion,null,"SELECT buffer_generation,state FROM cleanup_jobs ORDER BY buffer_generation;"))
using(var r=c.ExecuteReader()) while(r.Read()) { Guid g; if(!Guid.TryParseExact(r.GetString(0),"D",out g) || g==Guid.Empty || r.GetString(1)!="pendiente") throw new ErrorPersistencia("limpieza_invalida","Un trabajo de limpieza no es válido."); generaciones.Add(g); }
return generaciones.AsReadOnly(); } }
public void ConfirmarLimpieza(Guid generacion) { Escribir(escritura => escritura.ConfirmarLimpieza(generacion)); }
/// <summary>
/// Attaches each binding row to the setting with the same category, key and tag, where a null tag
/// counts as the empty string. Leer is called while this thread already holds puerta; that works
/// because a C# lock can be re-entered by the same thread.
/// </summary>
public IReadOnlyList<EnlaceRecurso> LeerEnlaces() {
lock(puerta) { ExigirAbierto(); var ajustes=Leer().Ajustes; var enlaces=new List<EnlaceRecurso>();
try {
using(var comando=CrearComando(conexion,null,"SELECT category,[key],tag_normalized,native_identity,context_json FROM resource_bindings ORDER BY category,[key],tag_normalized;"))
using(var lector=comando.ExecuteReader()) while(lector.Read()) { var ajuste=ajustes.SingleOrDefault(a => a.Identidad.Categoria==lector.GetString(0) && a.Identidad.Clave==lector.GetString(1) && (a.Identidad.Tag??"")==lector.GetString(2)); if(ajuste==null) throw new ErrorPersistencia("configuracion_invalida","El enlace no tiene ajustes atribuibles."); enlaces.Add(new EnlaceRecurso(ajuste,lector.GetString(3),lector.GetString(4))); }
return enlaces.AsReadOnly();
} catch(Exception error) { throw Clasificar(error); } }
}
/// <summary>
/// Migrates version 3 to 4. SQLite cannot change a CHECK constraint in place, so service_meta is
/// rebuilt under the new schema_version=4 check and its row copied. Then the external_jobs queue is
/// added. The DDL and the new user_version commit together.
/// </summary>
private static void MigrarEsquemaExternas(SqliteConnection conexion) {
if(Convert.ToInt64(Escalar(conexion,null,"PRAGMA user_version;"),CultureInfo.InvariantCulture)>=4) return;
using(var transaccion=conexion.BeginTransaction()) { EjecutarSql(conexion,transaccion,@"
ALTER TABLE service_meta RENAME TO service_meta_v3;
CREATE TABLE service_meta(
 id INTEGER PRIMARY KEY CHECK(id=1), schema_version INTEGER NOT NULL CHECK(schema_version=4),
 config_epoch TEXT NOT NULL, revision INTEGER NOT NULL CHECK(typeof(revision)='integer' AND revision>=0),
 active_url TEXT, active_agent_guid TEXT, buffer_generation TEXT, global_json TEXT NOT NULL, secret_blob BLOB);
INSERT INTO service_meta SELECT id,4,config_epoch,revision,active_url,active_agent_guid,buffer_generation,global_json,secret_blob FROM service_meta_v3;
DROP TABLE service_meta_v3;
CREATE TABLE external_jobs(
 seq INTEGER PRIMARY KEY, id TEXT NOT NULL UNIQUE, generation TEXT NOT NULL,
 payload TEXT NOT NULL, payload_bytes INTEGER NOT NULL CHECK(payload_bytes>0),
 next_part INTEGER NOT NULL CHECK(next_part IN(0,1)));
PRAGMA user_version=4;"); transaccion.Commit(); }
}
/// <summary>
/// Merges the WAL into the main file, then switches the journal to DELETE so the database is
/// complete in a single file.
/// </summary>
internal void HacerAutocontenida() {
lock(puerta) { ExigirAbierto();
// The first column of wal_checkpoint is the busy flag; any nonzero value means the checkpoint was
// blocked, so the step fails as ocupado.
using(var c=CrearComando(conexion,null,"PRAGMA wal_checkpoint(TRUNCATE);")) using(var r=c.ExecuteReader()) if(!r.Read() || r.GetInt64(0)!=0) throw new ErrorPersistencia("ocupado","No pudo autocontenerse la candidata.");
if(!String.Equals(Convert.ToString(Escalar(conexion,null,"PRAGMA journal_mode=DELETE;"),CultureInfo.InvariantCulture),"delete",StringComparison.OrdinalIgnoreCase)) throw new ErrorPersistencia("ocupado","No pudo cerrarse WAL de la candidata."); }
}
/// <summary>
/// Migrates version 1 to 2. It rebuilds service_meta for the new schema_version check and adds
/// emit_without_valid, which only the two network keys may set to 1. It also creates
/// signal_publication and fills it with 'anterior_desconocida' for existing network signals,
/// because Leer requires a publication row for each of them.
/// </summary>
private static void MigrarEsquema(SqliteConnection conexion) {
if(Convert.ToInt64(Escalar(conexion,null,"PRAGMA user_version;"),CultureInfo.InvariantCulture)>=2) return;
using(var transaccion=conexion.BeginTransaction()) { EjecutarSql(conexion,transaccion,@"
ALTER TABLE service_meta RENAME TO service_meta_v1;
CREATE TABLE service_meta(
 id INTEGER PRIMARY KEY CHECK(id=1), schema_version INTEGER NOT NULL CHECK(schema_version=2),
 config_epoch TEXT NOT NULL, revision INTEGER NOT NULL CHECK(typeof(revision)='integer' AND revision>=0),
 active_url TEXT, active_agent_guid TEXT, buffer_generation TEXT, global_json TEXT NOT NULL, secret_blob BLOB);
INSERT INTO service_meta SELECT id,2,config_epoch,revision,active_url,active_agent_guid,buffer_generation,global_json,secret_blob FROM service_meta_v1;
DROP TABLE service_meta_v1;
ALTER TABLE signal_settings ADD COLUMN emit_without_valid INTEGER NOT NULL DEFAULT 0
 CHECK(emit_without_valid IN(0,1) AND (emit_without_valid=0 OR [key] IN('red_recepcion','red_transmision')));
CREATE TABLE signal_publication(
 category TEXT NOT NULL CHECK(category='sistema'), [key] TEXT NOT NULL CHECK([key] IN('red_recepcion','red_transmision')),
 tag_normalized TEXT NOT NULL, state TEXT NOT NULL CHECK(state IN('pendiente','iniciada','anterior_desconocida')),
 PRIMARY KEY(category,[key],tag_normalized),
 FOREIGN KEY(category,[key],tag_normalized) REFERENCES signal_settings(category,[key],tag_normalized));
INSERT INTO signal_publication SELECT category,[key],tag_normalized,'anterior_desconocida'
 FROM signal_settings WHERE [key] IN('red_recepcion','red_transmision');
PRAGMA user_version=2;"); transaccion.Commit(); }
}
/// <summary>
/// Purging runs through Escribir, so it is a full transaction and its errors are already
/// classified.
/// </summary>
private void PurgarResultados() { Escribir(escritura => escritura.PurgarResultados()); }
/// <summary>
/// Runs only once, under the lock. The connection is closed before the lock file is released, and
/// the finally block releases the lock file even if closing the connection throws.
/// </summary>
public void Dispose() { lock(puerta) { if(dispuesto) return; dispuesto=true; try { conexion.Dispose(); } finally { propiedad.Dispose(); } } }
/// <summary>
/// Runs at the start of each public operation, and repeats the impersonation check on every call,
/// not just at open.
/// </summary>
private void ExigirAbierto() { if(dispuesto) throw new ObjectDisposedException("RepositorioConfiguracion"); RutasRepositorio.ExigirSinImpersonacion(); }
internal static SqliteCommand CrearComando(SqliteConnection conexion,SqliteTransaction transaccion,string sql,params object[] parametros) {
var comando=conexion.CreateCommand(); comando.Transaction=transaccion; comando.CommandText=sql; comando.CommandTimeout=2;
for(int i=0;i<parametros.Length;i+=2) comando.Parameters.AddWithValue((string)parametros[i],parametros[i+1]??DBNull.Value);
return comando;
}
internal static int EjecutarSql(SqliteConnection conexion,SqliteTransaction transaccion,string sql,params object[] parametros) { using(var comando=CrearComando(conexion,transaccion,sql,parametros)) return comando.ExecuteNonQuery(); }
internal static object Escalar(SqliteConnection conexion,SqliteTransaction transaccion,string sql,params object[] parametros) { using(var comando=CrearComando(conexion,transaccion,sql,parametros)) return comando.ExecuteScalar(); }
/// <summary>
/// The order matters: FileNotFoundException and DirectoryNotFoundException derive from IOException,
/// so they must be tested before the generic IOException branch. Exceptions that match no branch
/// pass through unchanged.
/// </summary>
internal static Exception Clasificar(Exception error) {
if(error is ErrorPersistencia) return error;
if(error is FileNotFoundException || error is DirectoryNotFoundException) return new ErrorPersistencia("base_ausente","No existe la base propia o su directorio; no se recrea automáticamente.",error);
if(error is UnauthorizedAccessException) return new ErrorPersistencia("acceso_denegado","Windows deniega el acceso al repositorio propio.",error);
// Standard SQLite result codes: 13 FULL, 5 BUSY and 6 LOCKED, 11 CORRUPT and 26 NOTADB, 8 READONLY
// and 23 AUTH, and 19 CONSTRAINT, so a violated CHECK comes out as configuracion_invalida.
var sqlite=error as SqliteException; if(sqlite!=null) return new ErrorPersistencia(sqlite.SqliteErrorCode==13?"espacio_insuficiente":sqlite.SqliteErrorCode==5 || sqlite.SqliteErrorCode==6?"ocupado":sqlite.SqliteErrorCode==11 || sqlite.SqliteErrorCode==26?"base_corrupta":sqlite.SqliteErrorCode==8 || sqlite.SqliteErrorCode==23?"acceso_denegado":sqlite.SqliteErrorCode==19?"configuracion_invalida":"base_inaccesible","Falló una operación de la base propia (SQLite "+sqlite.SqliteErrorCode+").",error);
// The low 16 bits of HResult hold the Win32 error: 32 and 33 are sharing and lock violations, and
// 112 and 39 mean the disk is full.
var io=error as IOException; if(io!=null) return new ErrorPersistencia((io.HResult&0xffff)==32 || (io.HResult&0xffff)==33?"ocupado":(io.HResult&0xffff)==112 || (io.HResult&0xffff)==39?"espacio_insuficiente":"base_inaccesible","No se pudo acceder al archivo de persistencia.",error);
// Parse and cast failures from reading stored values all map to configuracion_invalida;
// ArgumentNullException is included because it derives from ArgumentException.
if(error is FormatException || error is InvalidCastException || error is ArgumentException || error is OverflowException) return new ErrorPersistencia("configuracion_invalida","La configuración almacenada no cumple el contrato.",error);
return error;
}
/// <summary>
/// Migrates version 2 to 3. It rebuilds service_meta for schema_version=3 and adds the policy,
/// intention and reconciliation tables, each keyed by generation and lease id. The intention and
/// reconciliation rows reference a policy through a foreign key.
/// </summary>
private static void MigrarEsquemaDdns(SqliteConnection conexion) {
if(Convert.ToInt64(Escalar(conexion,null,"PRAGMA user_version;"),CultureInfo.InvariantCulture)>=3) return;
using(var transaccion=conexion.BeginTransaction()) { EjecutarSql(conexion,transaccion,@"
ALTER TABLE service_meta RENAME TO service_meta_v2;
CREATE TABLE service_meta(
 id INTEGER PRIMARY KEY CHECK(id=1), schema_version INTEGER NOT NULL CHECK(schema_version=3),
 config_epoch TEXT NOT NULL, revision INTEGER NOT NULL CHECK(typeof(revision)='integer' AND revision>=0),
 active_url TEXT, active_agent_guid TEXT, buffer_generation TEXT, global_json TEXT NOT NULL, secret_blob BLOB);
INSERT INTO service_meta SELECT id,3,config_epoch,revision,active_url,active_agent_guid,buffer_generation,global_json,secret_blob FROM service_meta_v2;
DROP TABLE service_meta_v2;
CREATE TABLE ddns_settings(
 generacion TEXT NOT NULL, concesion_id TEXT NOT NULL, url_destino TEXT NOT NULL, guid_agente TEXT NOT NULL,
 revision_politica INTEGER NOT NULL CHECK(typeof(revision_politica)='integer' AND revision_politica>0),
 modo TEXT NOT NULL CHECK(modo IN('observada','declarada')), fuente_json TEXT,
 activa INTEGER NOT NULL CHECK(activa IN(0,1)), requiere_reconfirmacion INTEGER NOT NULL CHECK(requiere_reconfirmacion IN(0,1)),
 alias_nativo TEXT, PRIMARY KEY(generacion,concesion_id));
CREATE TABLE ddns_intentions(
 generacion TEXT NOT NULL, concesion_id TEXT NOT NULL, solicitud_id TEXT NOT NULL UNIQUE,
 version_esperada TEXT NOT NULL, deseado_json TEXT NOT NULL, huella_deseado TEXT NOT NULL,
 epoca_configuracion TEXT NOT NULL, revision_politica INTEGER NOT NULL, referencia_fuente TEXT,
 estado TEXT NOT NULL CHECK(estado IN('registrada','indeterminada')),
 bytes_serializados INTEGER NOT NULL CHECK(bytes_serializados>0), PRIMARY KEY(generacion,concesion_id),
 FOREIGN KEY(generacion,concesion_id) REFERENCES ddns_settings(generacion,concesion_id));
CREATE TABLE ddns_reconciliation(
 generacion TEXT NOT NULL, concesion_id TEXT NOT NULL, decision_json TEXT, solicitud_abandonada TEXT, huella_abandonada TEXT,
 PRIMARY KEY(generacion,concesion_id), FOREIGN KEY(generacion,concesion_id) REFERENCES ddns_settings(generacion,concesion_id));
PRAGMA user_version=3;
"); transaccion.Commit(); }
}
/// <summary>
/// Loads all DDNS state in key order and stops at the first row past a limit. Policy and
/// reconciliation rows may number at most PredeterminadosDdns.Politicas, because the count is
/// checked before each add.
/// </summary>
public EstadoPersistidoDdns LeerDdns() { lock(puerta) { ExigirAbierto();
try {
var politicas=new List<PoliticaDdns>(); var fichas=new List<FichaIntencionDdns>(); var decisiones=new List<ReconciliacionDdns>();
using(var c=CrearComando(conexion,null,"SELECT generacion,concesion_id,url_destino,guid_agente,revision_politica,modo,fuente_json,activa,requiere_reconfirmacion,alias_nativo FROM ddns_settings ORDER BY generacion,concesion_id;")) using(var r=c.ExecuteReader()) while(r.Read()) {
if(politicas.Count>=PredeterminadosDdns.Politicas) throw new ErrorPersistencia("ddns_limite_politicas","El catálogo de políticas excede el límite propio.");
var fuente=r.IsDBNull(6)?null:LeerFuenteDdns(r.GetString(6));
politicas.Add(new PoliticaDdns(Guid.ParseExact(r.GetString(0),"D"),r.GetString(2),Guid.ParseExact(r.GetString(3),"D"),r.GetString(1),r.GetString(5),fuente,r.GetInt64(4),r.GetInt64(7)==1,r.GetInt64(8)==1,r.IsDBNull(9)?null:r.GetString(9)));
}
long total=0;
using(var c=CrearComando(conexion,null,"SELECT generacion,concesion_id,solicitud_id,version_esperada,deseado_json,huella_deseado,epoca_configuracion,revision_politica,referencia_fuente,estado,bytes_serializados FROM ddns_intentions ORDER BY generacion,concesion_id;")) using(var r=c.ExecuteReader()) while(r.Read()) {
var f=new FichaIntencionDdns(Guid.ParseExact(r.GetString(0),"D"),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5),Guid.ParseExact(r.GetString(6),"D"),r.GetInt64(7),r.IsDBNull(8)?null:r.GetString(8),r.GetString(9));
// Each intention's size is recomputed and must equal its stored bytes_serializados. The running
// total must stay within PredeterminadosDdns.BytesFichas, so the limit is enforced on the sum, not
// per row.
var bytes=BytesFichaDdns(f); if(bytes!=r.GetInt64(10)) throw new ErrorPersistencia("ddns_ficha_inconsistente","La ficha DDNS no coincide con su tamaño registrado."); total+=bytes; if(total>PredeterminadosDdns.BytesFichas) throw new ErrorPersistencia("ddns_limite_pendientes","Las fichas DDNS exceden el límite propio."); fichas.Add(f);
}
using(var c=CrearComando(conexion,null,"SELECT generacion,concesion_id,decision_json,solicitud_abandonada,huella_abandonada FROM ddns_reconciliation ORDER BY generacion,concesion_id;")) using(var r=c.ExecuteReader()) while(r.Read()) { if(decisiones.Count>=PredeterminadosDdns.Politicas) throw new ErrorPersistencia("ddns_limite_politicas","La reconciliación DDNS excede el catálogo propio."); decisiones.Add(new ReconciliacionDdns(Guid.ParseExact(r.GetString(0),"D"),r.GetString(1),r.IsDBNull(2)?null:r.GetString(2),r.IsDBNull(3)?null:r.GetString(3),r.IsDBNull(4)?null:r.GetString(4))); }
return new EstadoPersistidoDdns(politicas,fichas,decisiones);
} catch(Exception error) { throw Clasificar(error); } }
}
/// <summary>
/// The source must be a JSON object with nic_guid, familia and seleccion. It has exactly 3 keys, or
/// 4 when seleccion is "direccion_fijada". Casts of non-string values throw and are classified as
/// configuracion_invalida.
/// </summary>
internal static FuentePoliticaDdns LeerFuenteDdns(string json) {
var datos=new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string,object>;
if(datos==null || !datos.ContainsKey("nic_guid") || !datos.ContainsKey("familia") || !datos.ContainsKey("seleccion") || datos.Count!=(Object.Equals(datos["seleccion"],"direccion_fijada")?4:3)) throw new ArgumentException("Fuente DDNS durable no válida.");
return new FuentePoliticaDdns(FormatoDdns.Identificador((string)datos["nic_guid"],false),(string)datos["familia"],(string)datos["seleccion"],datos.ContainsKey("direccion")?(string)datos["direccion"]:null);
}
/// <summary>
/// Measures the UTF-8 size of the intention's JSON form. estado is always written as
/// "indeterminada", whatever the intention's real state, so a registered and an indeterminate
/// intention give the same count.
/// </summary>
internal static int BytesFichaDdns(FichaIntencionDdns ficha) {
return Encoding.UTF8.GetByteCount(new JavaScriptSerializer().Serialize(new Dictionary<string,object>{{"generacion",ficha.Generacion.ToString("D")},{"concesion",ficha.Concesion},{"solicitud",ficha.Solicitud},{"version",ficha.VersionEsperada},{"deseado",ficha.DeseadoJson},{"huella",ficha.HuellaDeseado},{"epoca",ficha.Epoca.ToString("D")},{"revision",ficha.RevisionPolitica.ToString(CultureInfo.InvariantCulture)},{"fuente",ficha.ReferenciaFuente},{"estado","indeterminada"}}));
}
}
}

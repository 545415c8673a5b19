/*
 * Reads one consistent picture of a service's status, configuration and paged signal inventory
 * through a query source, and turns it into view objects, diagnostic text and validated request
 * bodies for a WPF interface. ConsultorWpf calls GetStatus, then GetConfiguration, then GetSignals
 * page by page. It checks that each reply carries the same instance, epoch and revision as the
 * status reply, and it starts the whole read over once if they differ. ActualizadorWpf spaces out
 * and serializes those reads and hands each resulting view to a publish callback. DiagnosticoWpf
 * renders a view and gates control operations on it, while BorradorDdnsWpf and EdicionDdnsWpf turn
 * concesion rows into editable drafts and then into one batch body.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvedor.Comunicacion;

namespace Renvedor.InterfazWpf
{
    internal sealed class ConsultorWpf
    {
        /// <summary>
        /// Every service call goes through this source as an operation name plus an argument
        /// dictionary; the class keeps no other state.
        /// </summary>
        private readonly IFuenteConsultaWpf fuente;

        internal ConsultorWpf(IFuenteConsultaWpf fuente) => this.fuente = fuente;

        /// <summary>
        /// Makes at most two passes. A snapshot_caducado error on the first pass restarts the whole
        /// read, so the result never mixes two revisions. Other listed errors become an unavailable
        /// VistaWpf holding a code and message. Exceptions not listed here, such as cancellation or
        /// IOException, reach the caller.
        /// </summary>
        internal async Task<VistaWpf> Leer(CancellationToken cancelacion)
        {
            for (var intento = 0; intento < 2; intento++)
            {
                try { return await LeerCompleto(cancelacion).ConfigureAwait(false); }
                catch (ErrorConsultaWpf error) when (error.Codigo == "snapshot_caducado" && intento == 0) { continue; }
                catch (ErrorConsultaWpf error) { return new VistaWpf(false, error.Codigo, error.Message, null, null, null, null, null, null); }
                catch (ErrorProtocolo error) { return new VistaWpf(false, error.Codigo, error.Message, null, null, null, null, null, null); }
                catch (Win32Exception error) { return new VistaWpf(false, error.NativeErrorCode == 5 ? "acceso_denegado" : "servicio_no_disponible", "No se pudo consultar RenvedorAgent. Windows: " + error.NativeErrorCode.ToString(CultureInfo.InvariantCulture) + ".", null, null, null, null, null, null); }
                catch (Exception error) when (error is KeyNotFoundException || error is InvalidCastException || error is FormatException || error is OverflowException) { return new VistaWpf(false, "mensaje_invalido", "El servicio devolvió datos que esta versión no puede representar.", null, null, null, null, null, null); }
                catch (Exception error) when (error is UnauthorizedAccessException || error is System.Security.SecurityException) { return new VistaWpf(false, "acceso_denegado", "Windows denegó el acceso al servicio o la comprobación de su identidad.", null, null, null, null, null, null); }
            }
            return new VistaWpf(false, "snapshot_caducado", "El inventario cambió durante la lectura; se reintentará en la próxima actualización.", null, null, null, null, null, null);
        }

        private async Task<VistaWpf> LeerCompleto(CancellationToken cancelacion)
        {
            // The status reply is the header: every later reply is compared against its identity
            // fields, and if its result is not ok, Datos throws and ends this pass.
            var cabecera = await fuente.Consultar("GetStatus", new Dictionary<string, object?>(), cancelacion).ConfigureAwait(false);
            var estado = Datos(cabecera);
            var configuracion = await fuente.Consultar("GetConfiguration", new Dictionary<string, object?>(), cancelacion).ConfigureAwait(false);
            Dictionary<string, object?>? publica = null;
            string? codigo = null, mensaje = null;
            // The revision check runs before Datos, so a configuration reply from another revision
            // forces a retry even if that reply is also an error. Any other configuration error
            // keeps the view available but records the code and message and skips the signals.
            try { MismaRevision(cabecera, configuracion); publica = Datos(configuracion); }
            catch (ErrorConsultaWpf error) when (error.Codigo != "snapshot_caducado") { codigo = error.Codigo; mensaje = error.Message; }
            // Stays empty when the configuration could not be read.
            var filas = new List<IReadOnlyDictionary<string, object?>>();
            if (publica != null)
            {
                string? cursor = null;
                // Seen cursors are tracked so that a server repeating a cursor raises an error
                // instead of looping forever.
                var cursores = new HashSet<string>(StringComparer.Ordinal);
                // Identity joins categoria, clave and tag with NUL separators, so ("a","bc") and
                // ("ab","c") cannot collide.
                var identidades = new HashSet<string>(StringComparer.Ordinal);
                do
                {
                    // Requests pages of 100; the first request has no cursor.
                    var argumentos = new Dictionary<string, object?> { ["limit"] = 100L };
                    if (cursor != null) argumentos.Add("cursor", cursor);
                    var pagina = await fuente.Consultar("GetSignals", argumentos, cancelacion).ConfigureAwait(false);
                    // A page from another revision throws snapshot_caducado, which reaches Leer
                    // and triggers its single retry.
                    MismaRevision(cabecera, pagina);
                    var datos = Datos(pagina);
                    var items = datos["items"] as IList<object?> ?? throw new ErrorConsultaWpf("mensaje_invalido", "La página de señales no tiene el formato esperado.");
                    foreach (var item in items)
                    {
                        if (!(item is Dictionary<string, object?> fila)) throw new ErrorConsultaWpf("mensaje_invalido", "La señal no tiene el formato esperado.");
                        var identidad = Texto(fila, "categoria") + "\0" + Texto(fila, "clave") + "\0" + Texto(fila, "tag");
                        if (!identidades.Add(identidad)) throw new ErrorConsultaWpf("mensaje_invalido", "El inventario devolvió una identidad duplicada.");
                        filas.Add(new ReadOnlyDictionary<string, object?>(fila));
                    }
                    // A null or non-string cursor ends paging; a missing cursor key throws and
                    // becomes mensaje_invalido.
                    cursor = datos["cursor"] as string;
                    if (cursor != null && !cursores.Add(cursor)) throw new ErrorConsultaWpf("mensaje_invalido", "El inventario repitió un cursor de paginación.");
                } while (cursor != null);
            }
            // Instance, epoch and revision come from the status header; Permite, Cuerpo and
            // Rechazados later rely on them.
            return new VistaWpf(true, codigo, mensaje, estado, publica, filas,
                Texto(cabecera, "serviceInstanceId"), Texto(cabecera, "configEpoch"), Texto(cabecera, "configRevision"));
        }

        /// <summary>
        /// A missing key or null value gives ""; anything else is formatted with the invariant
        /// culture, e.g. 100L gives "100" and true gives "True".
        /// </summary>
        internal static string Texto(IReadOnlyDictionary<string, object?> datos, string campo) =>
            datos.TryGetValue(campo, out var valor) && valor != null ? Convert.ToString(valor, CultureInfo.InvariantCulture) ?? "" : "";

        /// <summary>
        /// Unwraps a reply envelope. result must equal the string "ok". Otherwise the error
        /// object's code and message are thrown, or a generic consulta_no_disponible if error is
        /// not a dictionary. A missing result or error key throws KeyNotFoundException.
        /// </summary>
        private static Dictionary<string, object?> Datos(Dictionary<string, object?> sobre)
        {
            if (!Equals(sobre["result"], "ok"))
            {
                var error = sobre["error"] as Dictionary<string, object?>;
                throw new ErrorConsultaWpf(error == null ? "consulta_no_disponible" : Texto(error, "code"),
                    error == null ? "El servicio no pudo completar la consulta." : Texto(error, "message"));
            }
            return sobre["data"] as Dictionary<string, object?> ?? throw new ErrorConsultaWpf("mensaje_invalido", "La respuesta no contiene los datos esperados.");
        }

        /// <summary>
        /// Compares with object.Equals, so both values must have the same type and value; a missing
        /// field throws KeyNotFoundException.
        /// </summary>
        private static void MismaRevision(Dictionary<string, object?> primera, Dictionary<string, object?> otra)
        {
            foreach (var campo in new[] { "serviceInstanceId", "configEpoch", "configRevision" })
            {
                if (!Equals(primera[campo], otra[campo])) throw new ErrorConsultaWpf("snapshot_caducado", "El servicio o su configuración cambió durante la consulta.");
            }
        }
    }

    /// <summary>
    /// Wraps ConsultorWpf with a minimum interval between reads and a single-reader guard.
    /// </summary>
    internal sealed class ActualizadorWpf
    {
        private readonly ConsultorWpf consultor;
        /// <summary>
        /// Injected clock that returns elapsed time, compared only against itself for the interval.
        /// </summary>
        private readonly Func<TimeSpan> ahora;
        private readonly Action<VistaWpf> publicar;
        /// <summary>
        /// Set when a read starts, not when it finishes, so the interval counts from the start of
        /// the previous read.
        /// </summary>
        private TimeSpan? ultimaConsulta;
        /// <summary>
        /// 0 means idle and 1 means a read is running; it is changed only through Interlocked, so
        /// overlapping calls return false instead of reading in parallel.
        /// </summary>
        private int leyendo;

        internal ActualizadorWpf(ConsultorWpf consultor, Func<TimeSpan> ahora, Action<VistaWpf> publicar)
        {
            this.consultor = consultor; this.ahora = ahora; this.publicar = publicar;
        }

        /// <summary>
        /// Returns false when spaced out, busy, or cancelled during the read, and true once a view
        /// was obtained. The interval is 5 seconds, or 30 in the tray. Example: last read at 12 s,
        /// now 15 s, not forced: 15 &lt; 17, so it returns false. forzar skips only the interval,
        /// not the busy guard.
        /// </summary>
        internal async Task<bool> Actualizar(bool forzar, CancellationToken cancelacion, bool enBandeja = false)
        {
            if (!forzar && ultimaConsulta.HasValue && ahora() < ultimaConsulta.Value + TimeSpan.FromSeconds(enBandeja ? 30 : 5)) return false;
            if (Interlocked.CompareExchange(ref leyendo, 1, 0) != 0) return false;
            try
            {
                ultimaConsulta = ahora();
                VistaWpf vista;
                // Awaited without ConfigureAwait(false), so when called from the UI thread,
                // publicar runs back on that thread.
                try { vista = await consultor.Leer(cancelacion); }
                catch (OperationCanceledException) when (cancelacion.IsCancellationRequested) { return false; }
                catch (Exception error) when (error is IOException || error is ObjectDisposedException || error is TimeoutException) { vista = new VistaWpf(false, "timeout", "RenvedorAgent no respondió; se reintentará en la próxima actualización.", null, null, null, null, null, null); }
                // A read that finishes after cancellation still returns true but publishes
                // nothing.
                if (!cancelacion.IsCancellationRequested) publicar(vista);
                return true;
            }
            finally { Interlocked.Exchange(ref leyendo, 0); }
        }
    }

    internal static class DatosWpf
    {
        /// <summary>
        /// Returns an empty read-only dictionary when the field is missing or not an object, so
        /// lookups can be chained without null checks.
        /// </summary>
        internal static IReadOnlyDictionary<string, object?> Objeto(IReadOnlyDictionary<string, object?> datos, string campo) =>
            datos.TryGetValue(campo, out var valor) && valor is IReadOnlyDictionary<string, object?> dict ? dict : new ReadOnlyDictionary<string, object?>(new Dictionary<string, object?>());

        /// <summary>
        /// Only a real bool gives Sí or No; strings such as "true" give Sin información.
        /// </summary>
        internal static string Booleano(IReadOnlyDictionary<string, object?> datos, string campo) =>
            datos.TryGetValue(campo, out var valor) && valor is bool b ? (b ? "Sí" : "No") : "Sin información";
    }

    internal static class DiagnosticoWpf
    {
        /// <summary>
        /// A null or unavailable view gives one line with code and message. Otherwise it builds
        /// sections in a fixed order, and each Agregar section lists every named field even when
        /// the service omitted it.
        /// </summary>
        internal static string Describir(VistaWpf vista)
        {
            if (vista?.Disponible != true) return "RenvedorAgent no disponible. " + vista?.Codigo + " · " + vista?.Mensaje + "\nLa GUI puede reintentar la consulta; no inicia o repara el servicio.";
            var texto = new StringBuilder();
            // LeerCompleto always sets Estado on available views, so the null-forgiving access
            // depends on views coming from there.
            var estado = vista!.Estado!;
            texto.AppendLine("Funcionamiento: " + ModeloInicioWpf.Humanizar(ConsultorWpf.Texto(estado, "state")));
            texto.AppendLine("Conexión: " + ModeloInicioWpf.Humanizar(ConsultorWpf.Texto(estado, "connectionState")));
            texto.AppendLine("Entrega: " + ModeloInicioWpf.Humanizar(ConsultorWpf.Texto(estado, "deliveryState")));
            texto.AppendLine("Última incidencia comunicada: " + Escalar(estado, "lastIssue"));
            // On an available view, Codigo holds only the configuration query failure, if any.
            texto.AppendLine("Consulta de configuración: " + (vista.Codigo == null ? "Disponible" : vista.Codigo + " · " + vista.Mensaje));
            Agregar(texto, "Base de configuración", estado, "database", "available", "code", "sqliteCode", "sqliteExtendedCode");
            var health = DatosWpf.Objeto(estado, "health");
            texto.AppendLine("\nCausas actuales de degradación: " + Codigos(health, "degradationCodes"));
            var condiciones = AdvertenciasInicioWpf.Crear(vista);
            texto.AppendLine("\nCondiciones locales: " + condiciones.Resumen);
            foreach (var grupo in condiciones.Grupos)
                texto.AppendLine(grupo.Titulo + ":\n" + grupo.Descripcion);
            if (condiciones.Recursos.Count > 0)
            {
                texto.AppendLine("\nRecursos con motivos actuales:");
                foreach (var grupo in condiciones.Recursos)
                    texto.AppendLine(grupo.Titulo + ":\n" + grupo.Descripcion);
            }
            texto.AppendLine("Contexto: " + condiciones.Limitacion);
            texto.AppendLine("Códigos originales de advertencias para soporte: " + Codigos(health, "warningCodes"));
            // Printed only when truncated is the boolean true.
            if (Equals(Valor(health, "truncated"), true)) texto.AppendLine("Resumen acotado; consulte también cada señal.");
            Agregar(texto, "Datos pendientes de envío; cantidades de la última consulta", estado, "buffer", "available", "code", "pending", "batched", "rejected", "statisticsAtUtc", "admissionIndeterminate");
            Agregar(texto, "Comunicación con Jalnevex", estado, "sdk", "controlFault", "deliveryPaused", "hasRejected", "controlCode", "deliveryCode", "lastControlOperation", "lastControlFailure", "lastControlHttpStatus", "sessionConfigurationObserved", "heartbeatsAccepted");
            texto.AppendLine("Incidencia de destino: " + Escalar(estado, "destinationIssue") + " · Windows: " + Escalar(estado, "destinationNativeCode"));
            Agregar(texto, "Inventario", estado, "discovery", "available", "code", "unitsCode", "nicsCode", "scans", "notificationCode", "deviceEvents");
            Agregar(texto, "Recopilación", estado, "counters", "configuredSignals", "collectionAvailable");
            Agregar(texto, "Energía", estado, "energy", "available", "code", "nativeCode", "received", "asynchronousAdmissionLimit", "previousAdmissionsMayBeAffected");
            // Reads lastEvent nested inside the energy object, not at the top level of the status.
            Agregar(texto, "Último aviso de energía", DatosWpf.Objeto(estado, "energy"), "lastEvent", "suspended", "recordId", "eventAtUtc", "receivedAtUtc", "pendingReferenceEstimated", "uncertainPendingReference");
            texto.AppendLine("Los avisos S0 pueden llegar de forma asíncrona y afectar admisiones anteriores; disponible no garantiza recepción inmediata.");
            texto.AppendLine("Los reintentos aceptan una orden local; no confirman autenticación, recepción o publicación remotas.");
            return texto.ToString();
        }

        internal static bool Permite(VistaWpf vista, string tipo)
        {
            // Every operation needs an available view, a non-empty instance and stopping not set
            // to true.
            if (vista?.Disponible != true || string.IsNullOrEmpty(vista.Instancia) ||
                Equals(Valor(vista.Estado, "stopping"), true)) return false;
            // RebuildConfiguration does not need configuration or sdk data, so it stays allowed
            // when reading the configuration failed.
            if (tipo == "RebuildConfiguration") return true;
            if (vista.Configuracion.Count == 0 || DatosWpf.Objeto(vista.Estado!, "sdk").Count == 0)
                return false;
            var sdk = DatosWpf.Objeto(vista.Estado!, "sdk");
            switch (tipo)
            {
                // The retry operations are offered only when the matching flag holds: a suspended
                // authentication state, or an sdk field that is exactly true.
                case "RetryAuthentication": return ConsultorWpf.Texto(vista.Estado!, "connectionState") == "autenticacion_suspendida";
                case "RetryDelivery": return Equals(Valor(sdk, "deliveryPaused"), true);
                case "RestartSdk": return Equals(Valor(sdk, "controlFault"), true);
                case "DiscardRejected": return Equals(Valor(sdk, "hasRejected"), true);
                default: return false;
            }
        }

        /// <summary>
        /// Builds the argument body for an operation that Permite allows and throws
        /// ArgumentException otherwise, so a stale view cannot request it.
        /// </summary>
        internal static Dictionary<string, object?> Cuerpo(VistaWpf vista, string tipo)
        {
            if (!Permite(vista, tipo)) throw new ArgumentException("La operación no corresponde al estado consultado; actualice el diagnóstico.");
            // The rebuild body names the instance it was checked against and lists the losses the
            // request accepts.
            if (tipo == "RebuildConfiguration") return new Dictionary<string, object?> { ["serviceInstanceId"] = vista.Instancia!, ["losses"] = new[] { "conexion", "ajustes", "auditoria" } };
            // DiscardRejected always throws here; it needs IDs chosen from a list that Rechazados
            // has validated.
            if (tipo == "DiscardRejected") throw new ArgumentException("Seleccione primero los IDs rechazados consultados.");
            return new Dictionary<string, object?>();
        }

        /// <summary>
        /// Checks a rejected-items reply against the view it was requested under, then returns the
        /// items unchanged.
        /// </summary>
        internal static IReadOnlyList<IReadOnlyDictionary<string, object?>> Rechazados(Dictionary<string, object?> respuesta, VistaWpf autoridad)
        {
            MutacionesWpf.ExigirCorrecta(respuesta);
            foreach (var campo in new[] { "serviceInstanceId", "configEpoch", "configRevision" })
            {
                var esperado = campo == "serviceInstanceId" ? autoridad.Instancia : campo == "configEpoch" ? autoridad.Epoca : autoridad.Revision;
                // Each identity field in the reply must Equals the view's value; any difference
                // means the authority changed and the list must be fetched again.
                if (!Equals(Valor(respuesta, campo), esperado)) throw new ErrorConsultaWpf("revision_conflictiva", "Cambió la autoridad; consulte otra vez los rechazados.");
            }
            // items must be a list of at most 100 entries; an empty list is accepted.
            if (!(Valor(DatosWpf.Objeto(respuesta, "data"), "items") is IList items) || items.Count > 100)
                throw new ArgumentException("Lista de rechazados no válida.");
            var salida = new List<IReadOnlyDictionary<string, object?>>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var objeto in items)
            {
                if (!(objeto is IReadOnlyDictionary<string, object?> item)) throw new ArgumentException("Rechazado no válido.");
                var rechazadoId = ConsultorWpf.Texto(item, "id");
                // IDs must be canonical lowercase D-format GUIDs: TryParseExact accepts uppercase,
                // but ToString("D") gives lowercase, so the round trip rejects it. The nil GUID
                // and repeated IDs are rejected too.
                if (!Guid.TryParseExact(rechazadoId, "D", out var id) || id == Guid.Empty ||
                    id.ToString("D") != rechazadoId || !ids.Add(rechazadoId))
                    throw new ArgumentException("ID rechazado no válido o duplicado.");
                salida.Add(item);
            }
            return salida;
        }

        /// <summary>
        /// A value that is not a list, or is a string, gives Clasificación no disponible. Only
        /// string entries count, at most the first 32. Example: ["a", 5, "b"] gives "a, b", and []
        /// gives Ninguna comunicada.
        /// </summary>
        private static string Codigos(IReadOnlyDictionary<string, object?> datos, string campo)
        {
            var valor = Valor(datos, campo);
            if (!(valor is IEnumerable codigos) || valor is string) return "Clasificación no disponible";
            var lista = codigos.Cast<object?>().OfType<string>().Take(32).ToArray();
            return lista.Length == 0 ? "Ninguna comunicada" : string.Join(", ", lista);
        }

        /// <summary>
        /// Writes a blank line, the title, then one indented line per field of the nested object;
        /// if the object is missing, every field shows Sin información.
        /// </summary>
        private static void Agregar(StringBuilder texto, string titulo, IReadOnlyDictionary<string, object?> padre, string nombre, params string[] campos)
        {
            texto.AppendLine("\n" + titulo);
            var datos = DatosWpf.Objeto(padre, nombre);
            foreach (var campo in campos) texto.AppendLine("  " + campo + ": " + Escalar(datos, campo));
        }

        private static string Escalar(IReadOnlyDictionary<string, object?> datos, string campo)
        {
            var valor = Valor(datos, campo);
            // Unlike Texto, this formats with the current culture, so numbers and dates follow the
            // user's locale; nested objects and lists give Formato no representable.
            return valor == null ? "Sin información" : valor is bool b ? (b ? "Sí" : "No") :
                valor is string || valor is ValueType ? Convert.ToString(valor, CultureInfo.CurrentCulture) ?? "" : "Formato no representable";
        }

        /// <summary>
        /// A missing key and a stored null both give null.
        /// </summary>
        private static object? Valor(IReadOnlyDictionary<string, object?> datos, string campo) => datos.TryGetValue(campo, out var valor) ? valor : null;
    }

    /// <summary>
    /// Editable draft of one concesion row. The constructor rejects rows that cannot be configured.
    /// Modo, Nic, Seleccion, Direccion and Reconfirmar stay writable for editing and are checked
    /// only by EdicionDdnsWpf.Preparar.
    /// </summary>
    internal sealed class BorradorDdnsWpf
    {
        internal string Identificador { get; }
        internal string Version { get; }
        internal string Tipo { get; }
        public string Nombre { get; }
        public string NombreAmigable { get; }
        public string IdentidadVisible => Identificador;
        public string VersionVisible => "Versión remota: " + Version;
        internal string[] Modos { get; }
        internal string? Modo;
        internal string? Nic;
        internal string? Seleccion;
        internal string? Direccion;
        internal bool Reconfirmar;
        internal bool ReconfirmacionNecesaria { get; }

        internal BorradorDdnsWpf(IReadOnlyDictionary<string, object?> fila)
        {
            var remoto = DatosWpf.Objeto(fila, "remoto");
            var registro = DatosWpf.Objeto(remoto, "registro");
            var local = DatosWpf.Objeto(fila, "local");
            var fuente = DatosWpf.Objeto(local, "fuente");
            Identificador = ConsultorWpf.Texto(fila, "concesion_id");
            Version = ConsultorWpf.Texto(remoto, "version");
            Tipo = ConsultorWpf.Texto(registro, "tipo");
            // Here the version only has to be a string; Preparar later requires it to be a
            // canonical unsigned decimal.
            if (!remoto.ContainsKey("version") || !(remoto["version"] is string))
                throw new ArgumentException("La versión remota debe ser un texto decimal; recargue la concesión.");
            // vigente must be the boolean true, and the record type must be exactly A or AAAA.
            if (!Equals(remoto.ContainsKey("vigente") ? remoto["vigente"] : null, true) ||
                (Tipo != "A" && Tipo != "AAAA"))
                throw new ArgumentException("Solo se configuran concesiones A/AAAA de un catálogo vigente.");
            NombreAmigable = Tipo + " · " + ConsultorWpf.Texto(registro, "nombre");
            Nombre = NombreAmigable + " · " + Identificador;
            // Keeps only the string modes observada and declarada, once each, in their first
            // order: ["declarada","x","declarada"] gives ["declarada"].
            Modos = remoto.TryGetValue("modos", out var modos) && modos is IList lista
                ? lista.Cast<object?>().OfType<string>().Where(valor => valor == "observada" || valor == "declarada")
                    .Distinct(StringComparer.Ordinal).ToArray() : Array.Empty<string>();
            if (Modos.Length == 0) throw new ArgumentException("La concesión no ofrece modos configurables.");
            var modoLocal = ConsultorWpf.Texto(local, "modo");
            // A local mode that is not offered becomes null, and Preparar rejects it until the
            // user chooses one.
            Modo = Modos.Contains(modoLocal, StringComparer.Ordinal) ? modoLocal : null;
            Nic = ConsultorWpf.Texto(fuente, "nic_guid");
            Seleccion = ConsultorWpf.Texto(fuente, "seleccion");
            Direccion = ConsultorWpf.Texto(fuente, "direccion");
            // An empty selection defaults to unica; a missing Nic or Direccion is "", not null.
            if (Seleccion.Length == 0) Seleccion = "unica";
            // Reconfirmation is needed when the flag is true or the local state is
            // inactiva_sin_autoridad.
            ReconfirmacionNecesaria = Equals(local.ContainsKey("necesita_reconfirmar") ? local["necesita_reconfirmar"] : null, true) ||
                ConsultorWpf.Texto(local, "estado") == "inactiva_sin_autoridad";
        }
    }

    internal static class EdicionDdnsWpf
    {
        /// <summary>
        /// Checks every draft and builds one body for the whole batch; the first invalid row throws
        /// ArgumentException, so nothing is sent in part.
        /// </summary>
        internal static Dictionary<string, object?> Preparar(IReadOnlyList<BorradorDdnsWpf> filas,
            IReadOnlyList<IReadOnlyDictionary<string, object?>> interfaces, IReadOnlyDictionary<string, object?> direcciones)
        {
            // Allows 1 to 200 drafts with distinct identifiers (ordinal comparison).
            if (filas.Count < 1 || filas.Count > 200 || filas.Select(f => f.Identificador).Distinct(StringComparer.Ordinal).Count() != filas.Count)
                throw new ArgumentException("Seleccione entre1 y200 concesiones distintas; el lote no se divide.");
            var aplicaciones = new List<object?>();
            foreach (var fila in filas)
            {
                // The identifier must be a canonical lowercase GUID with version digit 7 at index
                // 14 and variant digit 8, 9, a or b at index 19. The version must be a plain ulong
                // with no sign, spaces or leading zeros: "007" parses but fails the round trip.
                if (!Guid.TryParseExact(fila.Identificador, "D", out var id) || id == Guid.Empty ||
                    id.ToString("D") != fila.Identificador || fila.Identificador[14] != '7' || "89ab".IndexOf(fila.Identificador[19]) < 0 ||
                    !ulong.TryParse(fila.Version, NumberStyles.None, CultureInfo.InvariantCulture, out var remota) ||
                    remota.ToString(CultureInfo.InvariantCulture) != fila.Version)
                    throw new ArgumentException("Identidad o versión remota no válida; recargue la concesión.");
                if (fila.Modo == null || !fila.Modos.Contains(fila.Modo, StringComparer.Ordinal))
                    throw new ArgumentException("Elija un modo admitido para cada concesión.");
                if (fila.ReconfirmacionNecesaria && !fila.Reconfirmar)
                    throw new ArgumentException("Es necesario confirmar de nuevo esta configuración antes de continuar.");
                // Stays null for observada mode, so no source is sent.
                object? fuente = null;
                if (fila.Modo == "declarada")
                {
                    // Nic must be a canonical non-nil GUID that exactly matches an interface's
                    // nic_guid.
                    if (!Guid.TryParseExact(fila.Nic, "D", out var nic) || nic == Guid.Empty || nic.ToString("D") != fila.Nic ||
                        interfaces.All(i => ConsultorWpf.Texto(i, "nic_guid") != fila.Nic))
                        throw new ArgumentException("Elija una interfaz conocida por su GUID; el alias no identifica la fuente.");
                    // The record type fixes the family: A uses ipv4 and AAAA uses ipv6.
                    var familia = fila.Tipo == "A" ? "ipv4" : "ipv6";
                    var origen = new Dictionary<string, object?> { ["nic_guid"] = fila.Nic, ["familia"] = familia, ["seleccion"] = fila.Seleccion };
                    if (fila.Seleccion == "direccion_fijada")
                    {
                        // Rejects zone suffixes. IPv4 must be a four-part dotted form without
                        // leading zeros, since TryParse alone would accept short forms such as
                        // "10". IPv6 must not be IPv4-mapped.
                        if (fila.Direccion == null || fila.Direccion.Contains("%") || !System.Net.IPAddress.TryParse(fila.Direccion, out var ip) ||
                            (familia == "ipv4" && (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || !System.Text.RegularExpressions.Regex.IsMatch(fila.Direccion, @"^(0|[1-9]\d{0,2})(\.(0|[1-9]\d{0,2})){3}$"))) ||
                            (familia == "ipv6" && (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6 || ip.IsIPv4MappedToIPv6)))
                            throw new ArgumentException("Elija una dirección de la familia del registro.");
                        // Offers are keyed by "nic|familia". An entry must match the normalized
                        // text of ip.ToString(), so "2001:DB8::1" is compared as "2001:db8::1",
                        // and elegible_explicita must be true.
                        if (!direcciones.TryGetValue(fila.Nic + "|" + familia, out var posibles) || !(posibles is IEnumerable<IReadOnlyDictionary<string, object?>> ofertadas) ||
                            !ofertadas.Any(d => ConsultorWpf.Texto(d, "direccion") == ip.ToString() && Equals(d.ContainsKey("elegible_explicita") ? d["elegible_explicita"] : null, true)))
                            throw new ArgumentException("La dirección fijada no figura como elegible en la fotografía; actualice las direcciones.");
                        // The normalized address is sent, not the text the user typed.
                        origen.Add("direccion", ip.ToString());
                    }
                    else if (fila.Seleccion != "unica") throw new ArgumentException("Elija selección única o dirección fijada.");
                    fuente = origen;
                }
                // reconfirmar is sent as entered, even for rows that did not require it.
                aplicaciones.Add(new Dictionary<string, object?> { ["concesion_id"] = fila.Identificador, ["version_remota"] = fila.Version, ["modo"] = fila.Modo, ["fuente"] = fuente, ["reconfirmar"] = fila.Reconfirmar });
            }
            return new Dictionary<string, object?> { ["concesiones"] = aplicaciones.ToArray() };
        }
    }
}

// Stand-in for the Jalnevex cloud (see Program.cs): the HTTP server and its state, all kept in memory.
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Jalnevex.Nube
{
    internal sealed class NubeJalnevex : IDisposable
    {
        private const string Prefijo = "/api/agentes/v1/", RevisionConfiguracion = "cfg-1", RevisionPolitica = "pol-1";
        private static readonly string[] Rutas = { "GET configuracion", "POST heartbeat", "POST session/refresh", "POST telemetria", "GET ddns", "POST ddns/{id}/intenciones", "GET me" };
        private static readonly string[] Tipos = { "numero", "booleano", "texto", "estado", "json", "duracion", "momento_utc" };
        private const string Uuid7 = "^[0-9a-f]{8}-[0-9a-f]{4}-7[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$";

        private sealed class Sesion { internal string Id, Token, BootId; internal DateTime Expira; }
        private sealed class Fallo : Exception
        {
            internal readonly int Estado; internal readonly string Codigo, Accion, VersionActual; internal readonly object[] Validacion;
            internal Fallo(int estado, string codigo, string mensaje, string accion = null, string campo = null, string versionActual = null) : base(mensaje)
            {
                Estado = estado; Codigo = codigo; Accion = accion; VersionActual = versionActual;
                if (campo != null) Validacion = new object[] { new Dictionary<string, object> { { "field", campo }, { "message", mensaje } } };
            }
        }

        private readonly object gate = new object();
        private readonly OpcionesNube opciones;
        private readonly HttpListener listener = new HttpListener();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly Dictionary<string, Sesion> sesiones = new Dictionary<string, Sesion>(StringComparer.Ordinal);
        private readonly List<Dictionary<string, object>> concesiones = new List<Dictionary<string, object>>();
        private readonly Dictionary<string, KeyValuePair<string, Dictionary<string, object>>> intenciones = new Dictionary<string, KeyValuePair<string, Dictionary<string, object>>>();
        private readonly Dictionary<string, Dictionary<string, object>> lotes = new Dictionary<string, Dictionary<string, object>>();
        private readonly Dictionary<string, string> senales = new Dictionary<string, string>();
        private readonly DateTime inicio = DateTime.UtcNow;
        private long periodo, latidos;
        private long? ultimoSeq;
        private string ultimoBoot;
        private DateTime? ultimoLatido;

        internal TextWriter Salida { get; set; } = Console.Out;
        private int RenovarAntes { get { return Math.Max(1, opciones.TtlSesion / 4); } }

        internal NubeJalnevex(OpcionesNube opciones)
        {
            this.opciones = opciones;
            if (opciones.ArchivoDdns == null) return;
            foreach (object item in json.DeserializeObject(File.ReadAllText(opciones.ArchivoDdns)) as object[] ?? throw new InvalidDataException("El archivo DDNS debe ser una lista JSON."))
            {
                var d = item as Dictionary<string, object> ?? throw new InvalidDataException("Cada concesión DDNS debe ser un objeto.");
                string id = Texto(d, "concesionId"), tipo = Texto(d, "tipo"), version = d.ContainsKey("version") ? Texto(d, "version") : "1";
                object[] modos = d.TryGetValue("modos", out object m) ? m as object[] : null;
                if (id == null || !Regex.IsMatch(id, Uuid7) || Array.IndexOf(new[] { "A", "AAAA", "CNAME", "MX" }, tipo) < 0 || Texto(d, "nombre") == null || version == null || !ulong.TryParse(version, NumberStyles.None, CultureInfo.InvariantCulture, out _)
                    || modos == null || modos.Length == 0 || modos.Any(x => x as string != "declarada" && (x as string != "observada" || tipo != "A" && tipo != "AAAA")) || modos.Distinct().Count() != modos.Length)
                    throw new InvalidDataException("Concesión DDNS no válida: " + json.Serialize(d));
                string ahora = Hora(inicio);
                concesiones.Add(new Dictionary<string, object> {
                    { "concesionId", id }, { "version", version }, { "registro", new Dictionary<string, object> { { "nombre", d["nombre"] }, { "tipo", tipo } } },
                    { "capacidades", new Dictionary<string, object> { { "modos", modos } } }, { "decision", "pendiente_decision_agente" }, { "modo", null },
                    { "condicion", "pendiente_decision_agente" }, { "diagnostico", null }, { "estadoDeseado", null }, { "estadoPublicado", null },
                    { "progreso", new Dictionary<string, object> { { "hito", null }, { "terminal", null } } },
                    { "intentos", new Dictionary<string, object> { { "consumidos", 0 }, { "restantes", 3 } } },
                    { "timestamps", new Dictionary<string, object> { { "concesionCreadaEnUtc", ahora }, { "actualizadaEnUtc", ahora }, { "intencionAceptadaEnUtc", null },
                        { "contenidoPersistidoEnUtc", null }, { "contenidoPublicadoEnUtc", null }, { "terminadaEnUtc", null } } } });
            }
        }

        internal void Iniciar()
        {
            listener.Prefixes.Add("http://127.0.0.1:" + opciones.Puerto.ToString(CultureInfo.InvariantCulture) + "/");
            listener.Start();
            Task.Run(EscucharAsync);
        }

        public void Dispose() { if (listener.IsListening) listener.Stop(); listener.Close(); }

        private async Task EscucharAsync()
        {
            while (true)
            {
                HttpListenerContext contexto;
                try { contexto = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException) { return; }
                _ = Task.Run(() => Atender(contexto));
            }
        }

        private void Atender(HttpListenerContext contexto)
        {
            int estado = 200; string texto;
            try
            {
                var peticion = contexto.Request;
                string ruta = peticion.Url.AbsolutePath;
                if (!ruta.StartsWith(Prefijo, StringComparison.Ordinal)) throw new Fallo(404, "ruta_desconocida", "Ruta desconocida.");
                Dictionary<string, object> datos = null;
                if (peticion.HttpMethod == "POST")
                {
                    string cuerpo; using (var lector = new StreamReader(peticion.InputStream, Encoding.UTF8)) cuerpo = lector.ReadToEnd();
                    try { datos = json.DeserializeObject(cuerpo) as Dictionary<string, object>; } catch (ArgumentException) { }
                    if (datos == null) throw new Fallo(400, "json_invalido", "El cuerpo debe ser un objeto JSON.");
                }
                lock (gate) texto = json.Serialize(Despachar(peticion.HttpMethod, ruta.Substring(Prefijo.Length), datos, peticion.QueryString, peticion.Headers["Authorization"], peticion.RemoteEndPoint.Address, ref estado));
            }
            catch (Exception ex)
            {
                var fallo = ex as Fallo ?? new Fallo(500, "error_interno", "Error interno del stand-in.");
                estado = fallo.Estado;
                var cuerpo = new Dictionary<string, object> { { "ok", false }, { "requestId", Guid.NewGuid().ToString("D") }, { "code", fallo.Codigo }, { "message", fallo.Message } };
                if (fallo.Accion != null) cuerpo["action"] = fallo.Accion;
                if (fallo.Validacion != null) cuerpo["validation"] = fallo.Validacion;
                if (fallo.VersionActual != null) cuerpo["currentVersion"] = fallo.VersionActual;
                texto = json.Serialize(cuerpo);
                if (fallo.Estado == 500) Console.Error.WriteLine(ex);
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(texto);
                contexto.Response.StatusCode = estado;
                contexto.Response.ContentType = "application/json; charset=utf-8";
                contexto.Response.ContentLength64 = bytes.Length;
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is IOException || ex is ObjectDisposedException) { }
        }

        private Dictionary<string, object> Despachar(string metodo, string ruta, Dictionary<string, object> datos, NameValueCollection consulta, string autorizacion, IPAddress origen, ref int estado)
        {
            Match intencion = Regex.Match(ruta, "^ddns/([^/]+)/intenciones$");
            string clave = metodo + " " + (intencion.Success ? "ddns/{id}/intenciones" : ruta);
            if (clave == "POST login") return Login(datos);
            if (Array.IndexOf(Rutas, clave) < 0) throw new Fallo(404, "ruta_desconocida", "Ruta desconocida.");
            if (autorizacion == null || !autorizacion.StartsWith("Bearer ", StringComparison.Ordinal)) throw new Fallo(401, "bearer_requerido", "Se requiere un token Bearer.");
            if (!sesiones.TryGetValue(autorizacion.Substring(7), out Sesion sesion) || sesion.Expira <= DateTime.UtcNow)
                throw new Fallo(403, "sesion_no_vigente", "La sesión no existe o ha caducado.");
            switch (clave)
            {
                case "GET configuracion": return Configuracion(sesion);
                case "POST heartbeat": return Latido(sesion, datos);
                case "POST session/refresh": return Refrescar(sesion, datos);
                case "POST telemetria": return Telemetria(datos);
                case "GET ddns": return PaginaDdns(consulta);
                case "GET me":
                    var yo = Base(Guid.NewGuid().ToString("D"), sesion);
                    yo["pol"] = new Dictionary<string, object> { { "estadoVidaPol", EstadoVida() }, { "ultimoHeartbeatUtc", ultimoLatido.HasValue ? Hora(ultimoLatido.Value) : null }, { "ultimoBootId", ultimoBoot }, { "ultimoSeq", ultimoSeq } };
                    return yo;
                default: return Intencion(intencion.Groups[1].Value, datos, origen, ref estado);
            }
        }

        private Dictionary<string, object> Login(Dictionary<string, object> datos)
        {
            Requeridos(datos, "guid", "secreto", "loginRequestId", "bootId", "timestampClienteUtc");
            if (!Guid.TryParseExact(Texto(datos, "guid"), "D", out Guid guid) || guid != opciones.Agente || Texto(datos, "secreto") != opciones.Secreto)
                throw new Fallo(401, "credenciales_invalidas", "GUID o secreto de agente no válidos.");
            sesiones.Clear();
            var sesion = NuevaSesion(Texto(datos, "bootId"));
            periodo++;
            var r = Base(Texto(datos, "loginRequestId"), sesion, true);
            r["pol"] = new Dictionary<string, object> { { "estadoVidaPol", EstadoVida() }, { "periodoId", periodo } };
            return r;
        }

        private Dictionary<string, object> Configuracion(Sesion sesion)
        {
            var r = Base(Guid.NewGuid().ToString("D"), sesion);
            r["configuracion"] = new Dictionary<string, object> {
                { "revisionConfiguracion", RevisionConfiguracion }, { "revisionPolitica", RevisionPolitica }, { "generadaEnUtc", Hora(inicio) },
                { "politicaVida", new Dictionary<string, object> { { "heartbeatIntervalSeconds", opciones.IntervaloLatido }, { "heartbeatGraceSeconds", opciones.IntervaloLatido * 2 },
                    { "sessionTtlSeconds", opciones.TtlSesion }, { "refreshBeforeSeconds", RenovarAntes } } },
                { "capacidades", new[] { "heartbeat", "session_refresh", "effective_configuration", "telemetry", "dynamic_dns" }
                    .Select(c => new Dictionary<string, object> { { "codigo", c }, { "habilitada", true }, { "descripcion", null } }).ToArray() } };
            return r;
        }

        private Dictionary<string, object> Latido(Sesion sesion, Dictionary<string, object> datos)
        {
            Requeridos(datos, "bootId", "timestampClienteUtc", "seq", "uptimeSeconds");
            long seq = Entero(datos, "seq");
            if (Texto(datos, "bootId") != sesion.BootId) throw new Fallo(409, "boot_id_incoherente", "El bootId no es el de la sesión.");
            if (ultimoBoot == sesion.BootId && seq <= ultimoSeq) throw new Fallo(409, "heartbeat_seq_antiguo", "Secuencia ya recibida.", "continue");
            DateTime ahora = DateTime.UtcNow;
            latidos++; ultimoSeq = seq; ultimoBoot = sesion.BootId; ultimoLatido = ahora;
            DateTime? cliente = Momento(datos["timestampClienteUtc"]);
            var r = Base(Guid.NewGuid().ToString("D"), sesion);
            r["pol"] = new Dictionary<string, object> { { "estadoVidaPol", EstadoVida() }, { "periodoId", periodo }, { "heartbeatsRecibidos", latidos }, { "ultimoSeq", seq } };
            r["heartbeat"] = new Dictionary<string, object> { { "seqAceptado", seq }, { "recibidoEnUtc", Hora(ahora) }, { "desfaseClienteMs", cliente.HasValue ? (long?)(ahora - cliente.Value).TotalMilliseconds : null } };
            r["coordinacion"] = Coordinacion(datos, sesion);
            return r;
        }

        private Dictionary<string, object> Refrescar(Sesion sesion, Dictionary<string, object> datos)
        {
            Requeridos(datos, "bootId", "timestampClienteUtc", "refreshRequestId", "sessionIdActual");
            if (Texto(datos, "sessionIdActual") != sesion.Id) throw new Fallo(409, "session_id_actual_no_coincide", "sessionIdActual no es la sesión del token.");
            if (Texto(datos, "bootId") != sesion.BootId) throw new Fallo(409, "boot_id_incoherente", "El bootId no es el de la sesión.");
            sesiones.Remove(sesion.Token);
            var r = Base(Texto(datos, "refreshRequestId"), NuevaSesion(sesion.BootId), true);
            ((Dictionary<string, object>)r["sesion"])["previousSessionId"] = sesion.Id;
            r["pol"] = new Dictionary<string, object> { { "estadoVidaPol", EstadoVida() }, { "periodoId", periodo } };
            r["coordinacion"] = Coordinacion(datos, null);
            return r;
        }

        private Dictionary<string, object> Telemetria(Dictionary<string, object> datos)
        {
            string id = Texto(datos, "telemetriaRequestId");
            if (id == null || !Regex.IsMatch(id, Uuid7)) throw new Fallo(422, "solicitud_invalida", "telemetriaRequestId debe ser un UUIDv7.", campo: "telemetriaRequestId");
            if (lotes.TryGetValue(id, out var repetido)) return repetido;
            var observaciones = datos.TryGetValue("observaciones", out object o) ? o as object[] : null;
            if (observaciones == null || observaciones.Length == 0) throw new Fallo(422, "solicitud_invalida", "observaciones debe ser una lista no vacía.", campo: "observaciones");
            if (observaciones.Length > opciones.MaxLote) throw new Fallo(422, "lote_demasiado_grande", "El lote supera " + opciones.MaxLote + " observaciones.", campo: "observaciones");
            var errores = new List<object>();
            for (int i = 0; i < observaciones.Length; i++)
            {
                var obs = observaciones[i] as Dictionary<string, object>;
                string motivo = obs == null ? "observacion_invalida" : Observacion(obs);
                if (motivo != null) { errores.Add(new Dictionary<string, object> { { "indice", i }, { "code", motivo }, { "message", "Observación rechazada: " + motivo + "." } }); continue; }
                Salida.WriteLine("telemetria: {0}/{1} tag={2} valor={3} en {4}", obs["categoria"], obs["clave"], Texto(obs, "tag") ?? "-", json.Serialize(obs[ClaveValor((string)obs["tipoDato"])]), obs["observadoEnUtc"]);
            }
            var r = new Dictionary<string, object> { { "ok", true }, { "requestId", Guid.NewGuid().ToString("D") }, { "telemetriaRequestId", id }, { "recibidoEnUtc", Hora(DateTime.UtcNow) },
                { "aceptadas", observaciones.Length - errores.Count }, { "rechazadas", errores.Count }, { "errores", errores.ToArray() } };
            lotes[id] = r;
            return r;
        }

        private string Observacion(Dictionary<string, object> obs)
        {
            string categoria = Texto(obs, "categoria"), clave = Texto(obs, "clave"), tipo = Texto(obs, "tipoDato");
            if (string.IsNullOrEmpty(categoria) || string.IsNullOrEmpty(clave) || (obs.ContainsKey("tag") && !(obs["tag"] is string))) return "identidad_invalida";
            if (Array.IndexOf(Tipos, tipo) < 0) return "tipo_dato_desconocido";
            if (!obs.TryGetValue("observadoEnUtc", out object cuando) || !Momento(cuando).HasValue) return "momento_invalido";
            if (Momento(cuando).Value > DateTime.UtcNow.AddMinutes(5)) return "observacion_futura";
            if (!obs.TryGetValue(ClaveValor(tipo), out object valor) || !ValorDeTipo(tipo, valor)) return "valor_no_corresponde_al_tipo";
            string identidad = json.Serialize(new[] { categoria, clave, Texto(obs, "tag") }), definicion = tipo + "|" + Texto(obs, "unidad");
            if (senales.TryGetValue(identidad, out string conocida) && conocida != definicion) return "definicion_conflictiva";
            senales[identidad] = definicion;
            return null;
        }

        private static string ClaveValor(string tipo) { return "valor" + string.Concat(tipo.Split('_').Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1))); }

        private static bool ValorDeTipo(string tipo, object valor)
        {
            switch (tipo)
            {
                case "numero": case "duracion": return valor is int || valor is long || valor is decimal || valor is double;
                case "booleano": return valor is bool;
                case "momento_utc": return Momento(valor).HasValue;
                case "json": return valor != null;
                default: return valor is string t && (tipo == "texto" || t.Length > 0);
            }
        }

        private Dictionary<string, object> PaginaDdns(NameValueCollection consulta)
        {
            if (!int.TryParse(consulta["limit"], NumberStyles.None, CultureInfo.InvariantCulture, out int limite) || limite < 1 || limite > 500)
                throw new Fallo(400, "limite_invalido", "limit debe estar entre 1 y 500.");
            int desde = 0; string cursor = consulta["cursor"];
            if (cursor != null && (!cursor.StartsWith("pos-", StringComparison.Ordinal) || !int.TryParse(cursor.Substring(4), NumberStyles.None, CultureInfo.InvariantCulture, out desde) || desde < 1 || desde >= concesiones.Count))
                throw new Fallo(400, "cursor_invalido", "Cursor no válido.");
            var r = Base(Guid.NewGuid().ToString("D"), null);
            r["concesiones"] = concesiones.Skip(desde).Take(limite).ToArray();
            r["paginacion"] = new Dictionary<string, object> { { "limite", limite }, { "siguienteCursor", desde + limite < concesiones.Count ? "pos-" + (desde + limite) : null } };
            return r;
        }

        private Dictionary<string, object> Intencion(string id, Dictionary<string, object> datos, IPAddress origen, ref int estado)
        {
            var c = concesiones.FirstOrDefault(x => (string)x["concesionId"] == id) ?? throw new Fallo(404, "sin_autoridad", "Concesión desconocida para este agente.");
            Requeridos(datos, "solicitudId", "versionEsperada", "estadoDeseado");
            string solicitud = Texto(datos, "solicitudId"), huella = json.Serialize(new[] { id, datos["versionEsperada"], datos["estadoDeseado"] });
            if (solicitud == null || !Regex.IsMatch(solicitud, Uuid7)) throw new Fallo(422, "solicitud_invalida", "solicitudId debe ser un UUIDv7.", campo: "solicitudId");
            if (intenciones.TryGetValue(solicitud, out var previa))
            {
                if (previa.Key != huella) throw new Fallo(409, "idempotencia_conflictiva", "solicitudId ya usado con otro contenido.");
                var repetida = new Dictionary<string, object>(previa.Value) { ["serverTimeUtc"] = Hora(DateTime.UtcNow), ["resultado"] = "repetida" };
                return repetida;
            }
            if (Texto(datos, "versionEsperada") != (string)c["version"]) throw new Fallo(409, "version_conflictiva", "La concesión cambió desde la versión esperada.", versionActual: (string)c["version"]);
            string tipo = (string)((Dictionary<string, object>)c["registro"])["tipo"];
            var deseado = EstadoDeseado(tipo, (object[])((Dictionary<string, object>)c["capacidades"])["modos"], datos["estadoDeseado"] as Dictionary<string, object>);
            bool igual = json.Serialize(deseado) == json.Serialize(c["estadoDeseado"]);
            if (!igual) Aplicar(c, tipo, deseado, origen);
            var progreso = (Dictionary<string, object>)c["progreso"];
            var r = Base(solicitud, null);
            r["perfil"] = "ddns_agentes@1/resultado"; r["versionContrato"] = 1; r["resultado"] = igual ? "sin_cambios" : "aceptada"; r["version"] = c["version"];
            r["hito"] = progreso["hito"]; r["condicion"] = c["condicion"]; r["terminal"] = progreso["terminal"]; r["error"] = null; r["estadoDeseado"] = deseado;
            intenciones[solicitud] = new KeyValuePair<string, Dictionary<string, object>>(huella, r);
            estado = igual ? 200 : 202;
            return r;
        }

        private static Dictionary<string, object> EstadoDeseado(string tipo, object[] modos, Dictionary<string, object> e)
        {
            string modo = e == null ? null : Texto(e, "modo");
            if (modo == null || Array.IndexOf(modos, modo) < 0) throw new Fallo(422, "modo_no_permitido", "Modo no permitido por la concesión.", campo: "estadoDeseado.modo");
            var estado = new Dictionary<string, object> { { "tipo", tipo }, { "modo", modo }, { "valor", null } };
            if (modo == "observada") return e.ContainsKey("valor") ? throw new Fallo(422, "valor_no_permitido", "El modo observada no lleva valor.", campo: "estadoDeseado.valor") : estado;
            var v = (e.TryGetValue("valor", out object raw) ? raw : null) as Dictionary<string, object>;
            string clave = tipo == "A" ? "direccionIpv4" : tipo == "AAAA" ? "direccionIpv6" : "destino", texto = v == null ? null : Texto(v, clave);
            bool valido = texto != null && v.Count == (tipo == "MX" ? 2 : 1);
            if (valido && (tipo == "A" || tipo == "AAAA"))
                valido = IPAddress.TryParse(texto, out IPAddress ip) && !texto.Contains("%") && ip.AddressFamily == (tipo == "A" ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6)
                    && (tipo == "AAAA" || Regex.IsMatch(texto, @"^(0|[1-9]\d{0,2})(\.(0|[1-9]\d{0,2})){3}$"));
            else if (valido)
            {
                long prioridad = tipo == "MX" && v.TryGetValue("prioridad", out object p) && (p is int || p is long) ? Convert.ToInt64(p) : tipo == "MX" ? -1 : 0;
                valido = prioridad >= 0 && prioridad <= 65535 && (texto == "." ? tipo == "MX" && prioridad == 0 : texto.Length <= 254 && Regex.IsMatch(texto, @"^([a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?\.)+$"));
            }
            if (!valido) throw new Fallo(422, "valor_invalido", "Valor no válido para un registro " + tipo + ".", campo: "estadoDeseado.valor");
            estado["valor"] = v;
            return estado;
        }

        private void Aplicar(Dictionary<string, object> c, string tipo, Dictionary<string, object> deseado, IPAddress origen)
        {
            string ahora = Hora(DateTime.UtcNow);
            Dictionary<string, object> publicado = deseado;
            if ((string)deseado["modo"] == "observada")
                publicado = origen.AddressFamily != (tipo == "A" ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6) ? null : new Dictionary<string, object> {
                    { "tipo", tipo }, { "modo", "observada" }, { "valor", new Dictionary<string, object> { { tipo == "A" ? "direccionIpv4" : "direccionIpv6", origen.ToString() } } } };
            c["version"] = (ulong.Parse((string)c["version"], CultureInfo.InvariantCulture) + 1).ToString(CultureInfo.InvariantCulture);
            c["decision"] = "operativa"; c["modo"] = deseado["modo"]; c["estadoDeseado"] = deseado;
            c["condicion"] = publicado == null ? "esperando_observacion" : "operativa"; c["diagnostico"] = publicado == null ? "esperando_observacion" : null;
            if (publicado != null) c["estadoPublicado"] = publicado;
            c["progreso"] = new Dictionary<string, object> { { "hito", publicado == null ? "contenido_deseado_persistido" : "contenido_publicado" }, { "terminal", publicado == null ? null : "publicada" } };
            var t = (Dictionary<string, object>)c["timestamps"];
            t["actualizadaEnUtc"] = t["intencionAceptadaEnUtc"] = t["contenidoPersistidoEnUtc"] = ahora;
            t["contenidoPublicadoEnUtc"] = t["terminadaEnUtc"] = publicado == null ? null : ahora;
            Salida.WriteLine("ddns: {0} {1} versión {2} -> {3}", ((Dictionary<string, object>)c["registro"])["nombre"], tipo, c["version"], json.Serialize(deseado));
        }

        private Dictionary<string, object> Coordinacion(Dictionary<string, object> datos, Sesion latido)
        {
            bool configuracion = Texto(datos, "revisionConfiguracionConocida") != RevisionConfiguracion, politica = Texto(datos, "revisionPoliticaConocida") != RevisionPolitica;
            var c = new Dictionary<string, object> { { "requiereConfiguracion", configuracion }, { "requierePolitica", politica }, { "revisionConfiguracionActual", RevisionConfiguracion }, { "revisionPoliticaActual", RevisionPolitica } };
            if (latido == null) return c;
            bool renovar = (latido.Expira - DateTime.UtcNow).TotalSeconds <= RenovarAntes;
            c["accion"] = renovar ? "refresh_session" : configuracion || politica ? "refresh_config" : "continue";
            c["requiereRefreshSesion"] = renovar;
            return c;
        }

        private Dictionary<string, object> Base(string requestId, Sesion sesion, bool conToken = false)
        {
            var r = new Dictionary<string, object> { { "ok", true }, { "requestId", requestId }, { "serverTimeUtc", Hora(DateTime.UtcNow) } };
            if (sesion == null) return r;
            r["agente"] = new Dictionary<string, object> { { "id", 1 }, { "guid", opciones.Agente.ToString("D") }, { "nombre", "agente-" + opciones.Agente.ToString("N").Substring(0, 8) },
                { "tenantId", 1 }, { "empresaId", 1 }, { "sitioId", 1 }, { "estadoAdministrativo", "activo" }, { "estadoAcceso", "normal" } };
            var s = new Dictionary<string, object> { { "sessionId", sesion.Id } };
            if (conToken) s["sessionToken"] = sesion.Token;
            s["expiresInSeconds"] = conToken ? opciones.TtlSesion : Math.Max(0, (long)(sesion.Expira - DateTime.UtcNow).TotalSeconds);
            s["renewBeforeSeconds"] = RenovarAntes;
            r["sesion"] = s;
            return r;
        }

        private Sesion NuevaSesion(string bootId)
        {
            var bytes = new byte[32];
            using (var aleatorio = RandomNumberGenerator.Create()) aleatorio.GetBytes(bytes);
            var s = new Sesion { Id = "ses_" + Guid.NewGuid().ToString("N"), Token = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'), BootId = bootId, Expira = DateTime.UtcNow.AddSeconds(opciones.TtlSesion) };
            sesiones[s.Token] = s;
            return s;
        }

        private string EstadoVida()
        {
            if (!ultimoLatido.HasValue) return "nunca_conectado";
            return (DateTime.UtcNow - ultimoLatido.Value).TotalSeconds > opciones.IntervaloLatido * 2 ? "silencioso" : "vivo";
        }

        private static void Requeridos(Dictionary<string, object> datos, params string[] claves)
        {
            foreach (string clave in claves)
                if (!datos.ContainsKey(clave) || datos[clave] == null) throw new Fallo(422, "solicitud_invalida", "Falta " + clave + ".", campo: clave);
        }

        private static long Entero(Dictionary<string, object> datos, string clave)
        {
            object v = datos[clave];
            if ((v is int || v is long) && Convert.ToInt64(v) >= 0) return Convert.ToInt64(v);
            throw new Fallo(422, "solicitud_invalida", clave + " debe ser un entero no negativo.", campo: clave);
        }

        private static string Texto(Dictionary<string, object> datos, string clave) { return datos.TryGetValue(clave, out object v) ? v as string : null; }

        private static DateTime? Momento(object valor)
        {
            return valor is string t && Regex.IsMatch(t, @"^\d{4}-\d{2}-\d{2}[Tt]\d{2}:\d{2}:\d{2}(\.\d+)?([Zz]|[+-]\d{2}:\d{2})$")
                && DateTimeOffset.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset m) ? m.UtcDateTime : (DateTime?)null;
        }

        private static string Hora(DateTime utc) { return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture); }
    }
}

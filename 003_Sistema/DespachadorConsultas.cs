using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Renvedor.Comunicacion
{
    /// <summary>
    /// Núcleo del protocolo local: valida el sobre de la solicitud, responde las consultas de la vista
    /// y entrega las demás operaciones a <see cref="IOperacionesLocales"/>, siempre con el sobre de respuesta.
    /// </summary>
    internal sealed class DespachadorConsultas : IDisposable
    {
        /// <summary>
        /// Serialises every use of firma, including Dispose, because one HMAC instance is shared by
        /// all callers.
        /// </summary>
        private readonly Object puerta = new Object();
        private readonly HMACSHA256 firma;

        /// <summary>
        /// Uses a random key per instance, so cursors signed with it are valid only for this
        /// dispatcher. The local buffer is zeroed afterwards.
        /// </summary>
        internal DespachadorConsultas()
        {
            Byte[] clave = new Byte[32];
            using (RandomNumberGenerator azar = RandomNumberGenerator.Create()) { azar.GetBytes(clave); }
            firma = new HMACSHA256(clave);
            Array.Clear(clave, 0, clave.Length);
        }

        /// <summary>
        /// Never throws: every path returns a response envelope. The requestId is echoed once it
        /// could be read, even when the rest of the envelope is invalid; otherwise it is null.
        /// </summary>
        internal Byte[] Resolver(Byte[] mensaje, VistaConsultas vista, ActorCanal actor, IOperacionesLocales operaciones)
        {
            String solicitud = null;
            try
            {
                Dictionary<String, Object> sobre = Objeto(JsonEstricto.Leer(mensaje));
                solicitud = sobre.TryGetValue("requestId", out Object identificador) ? identificador as String : null;
                // The envelope must hold exactly protocol, requestId, operation and payload, with
                // protocol the integer 1.
                if (sobre.Count != 4 || solicitud == null || !sobre.ContainsKey("operation") || !sobre.ContainsKey("payload") ||
                    !(sobre.TryGetValue("protocol", out Object protocolo) && protocolo is Int64 && (Int64)protocolo == 1) ||
                    !(sobre["operation"] is String))
                {
                    throw JsonEstricto.Invalido();
                }
                String operacion = (String)sobre["operation"];
                Dictionary<String, Object> carga = Objeto(sobre["payload"]);
                Object datos;
                switch (operacion)
                {
                    case "GetStatus": Exactas(carga); datos = vista.Estado(); break;
                    case "GetConfiguration": Exactas(carga); datos = vista.Configuracion(); break;
                    case "GetSignals":
                        Exactas(carga, "limit");
                        // Inventory, epoch and revision all enter the cursor version, so a change
                        // to any of them invalidates cursors already handed out.
                        datos = Pagina(operacion, vista.Inventario + "|" + vista.Epoca + "|" + vista.Revision, vista.Filas, carga);
                        break;
                    case "GetLatestReading":
                        Exactas(carga, "categoria", "clave", "tag");
                        datos = Lectura(vista, vista.LecturasRecientes, carga);
                        break;
                    case "GetSignalReadings":
                        Exactas(carga, "identity");
                        Dictionary<String, Object> identidad = Objeto(carga["identity"]);
                        Exactas(identidad, "categoria", "clave", "tag");
                        datos = Lectura(vista, vista.LecturasSenal, identidad);
                        break;
                    case "GetDdnsStatus":
                        Exactas(carga);
                        datos = (vista.Ddns ?? throw DdnsNoDisponible()).Estado();
                        break;
                    case "GetDdnsConcessions":
                        Exactas(carga, "limit");
                        VistaDdnsConsulta ddns = vista.Ddns ?? throw DdnsNoDisponible();
                        // A configuration error is reported under its own code, which the catch
                        // below maps to unavailable.
                        if (ddns.Error != null) { throw new ErrorProtocolo(ddns.Error, "La configuración DDNS local no está disponible."); }
                        if (!ddns.Disponible) { throw DdnsNoDisponible(); }
                        datos = Pagina(operacion, ddns.Version, ddns.Filas, carga);
                        break;
                    case "GetDdnsInterfaces":
                        Exactas(carga, "limit");
                        VistaFuentesDdns fuentes = Fuentes(vista);
                        datos = Pagina(operacion, fuentes.Version, fuentes.Interfaces, carga);
                        break;
                    case "GetDdnsAddresses":
                        Exactas(carga, "nic_guid", "familia", "limit");
                        VistaFuentesDdns origen = Fuentes(vista);
                        IReadOnlyList<FilaConsulta> direcciones = origen.Direcciones(Texto(carga["nic_guid"]), Texto(carga["familia"]))
                            ?? throw new ErrorProtocolo("ddns_nic_desconocida", "La interfaz o la familia no figura en la fotografía de direcciones.");
                        // Interface and family join the version, so a cursor from one address list
                        // cannot be replayed on another.
                        datos = Pagina(operacion, origen.Version + "|" + carga["nic_guid"] + "|" + carga["familia"], direcciones, carga);
                        break;
                    default:
                        if (operaciones == null)
                        {
                            return Sobre(solicitud, vista, "unavailable", null, "operacion_no_disponible", "Este canal no atiende esa operación.", null);
                        }
                        RespuestaOperacion respuesta = operaciones.Atender(operacion, carga, actor);
                        return Sobre(solicitud, vista, respuesta.Resultado, respuesta.Datos, respuesta.Codigo, respuesta.Mensaje,
                            respuesta.Campos, respuesta.Epoca, respuesta.Revision);
                }
                return Sobre(solicitud, vista, "ok", datos, null, null, null);
            }
            catch (ErrorProtocolo error)
            {
                // Only these codes count as client errors. mensaje_invalido and
                // ddns_nic_desconocida become validation_error, snapshot_caducado becomes
                // conflict, and any other code becomes unavailable. Other exceptions give failed
                // with a generic message.
                String resultado = error.Codigo == "mensaje_invalido" || error.Codigo == "ddns_nic_desconocida" ? "validation_error"
                    : error.Codigo == "snapshot_caducado" ? "conflict" : "unavailable";
                return Sobre(solicitud, vista, resultado, null, error.Codigo, error.Message, null);
            }
            catch (Exception)
            {
                return Sobre(solicitud, vista, "failed", null, "operacion_fallida", "No se pudo completar la consulta.", null);
            }
        }

        internal static Byte[] Error(String solicitud, VistaConsultas cabecera, String resultado, String codigo, String mensaje)
        {
            return Sobre(solicitud, cabecera, resultado, null, codigo, mensaje, null);
        }

        /// <summary>
        /// Parse failures yield false, so a malformed message is never classed as a mutation.
        /// </summary>
        internal static Boolean EsMutacion(Byte[] mensaje)
        {
            try
            {
                Dictionary<String, Object> sobre = JsonEstricto.Leer(mensaje) as Dictionary<String, Object>;
                return sobre != null && sobre.TryGetValue("operation", out Object operacion) && Object.Equals(operacion, "CommitMutation");
            }
            catch (Exception) { return false; }
        }

        internal static Dictionary<String, Object> Objeto(Object valor)
        {
            return valor as Dictionary<String, Object> ?? throw JsonEstricto.Invalido();
        }

        public void Dispose()
        {
            lock (puerta) { firma.Dispose(); }
        }

        private static Byte[] Sobre(String solicitud, VistaConsultas vista, String resultado, Object datos, String codigo,
            String mensaje, Object campos, String epoca = null, String revision = null)
        {
            Dictionary<String, Object> error = null;
            // An error object is built only for a non-ok result that has a code. The message falls
            // back to the code.
            if (resultado != "ok" && codigo != null)
            {
                error = new Dictionary<String, Object> { { "code", codigo }, { "message", mensaje ?? codigo } };
                if (campos != null) { error.Add("details", campos); }
            }
            // When the operation supplies an epoch, the revision comes from the operation too,
            // even if null. Otherwise both come from the view.
            return JsonEstricto.Escribir(new Dictionary<String, Object>
            {
                { "protocol", 1 }, { "requestId", solicitud }, { "result", resultado },
                { "serviceInstanceId", vista.Instancia.ToString("D") },
                { "configEpoch", epoca ?? vista.Epoca }, { "configRevision", epoca != null ? revision : vista.Revision },
                { "data", datos }, { "error", error }
            });
        }

        /// <summary>
        /// Cursors take the form position.signature and are bound to operation, version and
        /// position. With 250 rows and limit 100, pages start at 0, 100 and 200. The third page
        /// returns 50 items and a null cursor.
        /// </summary>
        private Object Pagina(String operacion, String version, IReadOnlyList<FilaConsulta> filas, Dictionary<String, Object> carga)
        {
            if (!(carga["limit"] is Int64) || (Int64)carga["limit"] < 1 || (Int64)carga["limit"] > 100) { throw JsonEstricto.Invalido(); }
            Int32 limite = (Int32)(Int64)carga["limit"], inicio = 0;
            if (carga.TryGetValue("cursor", out Object cursor))
            {
                String texto = Texto(cursor);
                Int32 punto = texto.IndexOf('.');
                // NumberStyles.None rejects signs and spaces, and punto < 1 rejects an empty
                // position. A leading zero parses but fails the signature comparison, so it
                // surfaces as conflict.
                if (punto < 1 || !Int32.TryParse(texto.Substring(0, punto), NumberStyles.None, CultureInfo.InvariantCulture, out inicio))
                {
                    throw JsonEstricto.Invalido();
                }
                if (inicio > filas.Count || Cursor(operacion, version, inicio) != texto)
                {
                    throw new ErrorProtocolo("snapshot_caducado", "La fotografía cambió entre páginas; vuelva a empezar.");
                }
            }
            List<Object> items = filas.Skip(inicio).Take(limite).Select(f => f.Proyectar()).ToList();
            Int32 siguiente = inicio + items.Count;
            return new Dictionary<String, Object>
            {
                { "items", items }, { "cursor", siguiente < filas.Count ? Cursor(operacion, version, siguiente) : null }
            };
        }

        private String Cursor(String operacion, String version, Int32 posicion)
        {
            String posicionTexto = posicion.ToString(CultureInfo.InvariantCulture);
            Byte[] sello;
            lock (puerta) { sello = firma.ComputeHash(JsonEstricto.Utf8.GetBytes(operacion + "\n" + version + "\n" + posicionTexto)); }
            // Takes the first 16 of the 32 HMAC bytes as base64url without padding: 24 characters
            // minus "==" gives 22.
            return posicionTexto + "." + Convert.ToBase64String(sello, 0, 16).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static Object Lectura(VistaConsultas vista, Func<String, String, String, Object> consultar, Dictionary<String, Object> identidad)
        {
            String categoria = Texto(identidad["categoria"]), clave = Texto(identidad["clave"]);
            String tag = identidad["tag"] == null ? null : Texto(identidad["tag"]);
            // The key is joined with NUL separators, and a null tag adds an empty last segment.
            // The signal is checked before availability, so an unknown signal is reported even
            // when readings are unavailable.
            if (!vista.Filas.Any(f => f.Orden == categoria + "\0" + clave + "\0" + tag))
            {
                throw new ErrorProtocolo("senal_desconocida", "La señal no figura en la configuración vigente.");
            }
            if (consultar == null) { throw new ErrorProtocolo("lectura_reciente_no_disponible", "La recopilación de lecturas no está disponible."); }
            return consultar(categoria, clave, tag);
        }

        private static VistaFuentesDdns Fuentes(VistaConsultas vista)
        {
            VistaFuentesDdns fuentes = vista.FuentesDdns ?? throw new ErrorProtocolo("ddns_fuente_no_disponible", "La fuente de direcciones todavía no está disponible.");
            if (fuentes.Error != null) { throw new ErrorProtocolo(fuentes.Error, "La fuente de direcciones no está disponible."); }
            return fuentes;
        }

        private static ErrorProtocolo DdnsNoDisponible()
        {
            return new ErrorProtocolo("ddns_catalogo_no_disponible", "El catálogo DDNS todavía no está disponible.");
        }

        private static void Exactas(Dictionary<String, Object> carga, params String[] campos)
        {
            // The key set must match exactly. cursor is the only optional key, and only where
            // limit is expected, so GetSignals takes {limit} or {limit, cursor}.
            Int32 opcionales = carga.ContainsKey("cursor") && campos.Contains("limit") ? 1 : 0;
            if (carga.Count != campos.Length + opcionales || campos.Any(c => !carga.ContainsKey(c))) { throw JsonEstricto.Invalido(); }
        }

        private static String Texto(Object valor)
        {
            return valor as String ?? throw JsonEstricto.Invalido();
        }
    }
}

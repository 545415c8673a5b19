/*
 * Checks an untyped request body made of nested dictionaries and lists against the persisted
 * configuration, and turns it into a SolicitudConfiguracion that carries a connection change,
 * signal patches and a content hash. Validar walks the optional conexion and senales blocks and
 * throws ArgumentException on unknown keys, wrong types, or unknown or repeated signal identities.
 * As it goes, it builds a normalized copy of what it accepted. EscribirCanonico writes that copy,
 * with the expected epoch and revision, as deterministic JSON-like text, and CalcularHuella hashes
 * the text with SHA-256. Requests that differ only in key order or trailing URL slashes therefore
 * get the same hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Renvedor.Contratos;

namespace Renvedor.Persistencia
{
    internal static class ValidadorCambio
    {
        /// <summary>
        /// Needs non-empty request and epoch GUIDs, a revision of zero or more, and a body. Both
        /// blocks are optional, so an empty body passes and is hashed as an empty body object.
        /// </summary>
        internal static SolicitudConfiguracion Validar(Guid solicitud, Guid epoca, long revision, IDictionary<string, object> cuerpo, ConfiguracionPersistida actual)
        {
            if (solicitud == Guid.Empty || epoca == Guid.Empty || revision < 0 || cuerpo == null) throw new ArgumentException("Solicitud, época, revisión o body inválidos.");
            ExigirCampos(cuerpo, new[] { "conexion", "senales" });
            CambioConexion cambioConexion = null;
            var parches = new List<ParcheSenal>();
            var huellaCuerpo = new Dictionary<string, object>();
            object bloque;
            if (cuerpo.TryGetValue("conexion", out bloque))
            {
                var conexion = Objeto(bloque);
                ExigirCampos(conexion, new[] { "url", "guid", "secreto" }, true);
                var urlTexto = Texto(conexion["url"]);
                Guid guid;
                if (!Guid.TryParseExact(Texto(conexion["guid"]), "D", out guid)) throw new ArgumentException("GUID de conexión inválido.");
                ValidadorConexion.ValidarDestino(urlTexto, guid);
                urlTexto = new Uri(urlTexto).AbsoluteUri.TrimEnd('/') + "/";
                var secreto = Objeto(conexion["secreto"]);
                ExigirCampos(secreto, new[] { "accion", "valor" });
                // ExigirCampos is called here without exigirTodos, so it only forbids extra keys.
                // Presence is therefore checked by hand: sustituir needs valor, conservar must not
                // have valor, and any other action is rejected.
                if (!secreto.ContainsKey("accion")) throw new ArgumentException("Falta la acción explícita del secreto.");
                var accion = Texto(secreto["accion"]);
                string nuevoSecreto = null;
                if (accion == "sustituir")
                {
                    if (!secreto.ContainsKey("valor")) throw new ArgumentException("Falta el nuevo secreto.");
                    nuevoSecreto = Texto(secreto["valor"]);
                    ValidadorConexion.ValidarSecreto(nuevoSecreto);
                }
                else if (accion != "conservar" || secreto.ContainsKey("valor")) throw new ArgumentException("Acción o valor de secreto inválidos.");
                cambioConexion = new CambioConexion(urlTexto, guid, accion == "sustituir", nuevoSecreto);
                var secretoCanonico = new Dictionary<string, object> { { "accion", accion } };
                // Only a replacement puts its value into the hash. Two sustituir requests with
                // different secrets hash differently, while conservar always contributes just its
                // action.
                if (cambioConexion.SustituirSecreto) secretoCanonico.Add("valor", nuevoSecreto);
                huellaCuerpo.Add("conexion", new Dictionary<string, object>
                {
                    { "url", urlTexto },
                    { "guid", guid.ToString("D") },
                    { "secreto", secretoCanonico }
                });
            }
            if (cuerpo.TryGetValue("senales", out bloque))
            {
                var lista = bloque as System.Collections.IList;
                // Rejects a missing list or one longer than 200 items. An empty list is accepted
                // and hashes as an empty senales array.
                if (lista == null || lista.Count > 200) throw new ArgumentException("Se requiere una lista de como máximo 200 parches.");
                var senalesCanonicas = new List<object>();
                var identidades = new HashSet<IdentidadSenal>();
                foreach (var itemBase in lista)
                {
                    var item = Objeto(itemBase);
                    ExigirCampos(item, new[] { "categoria", "clave", "tag", "habilitada", "ventana_segundos", "histeresis_puntos", "trazabilidad_segundos", "emitir_sin_medicion_valida" });
                    // ExigirCampos has already limited keys to the allowed eight. With the three
                    // identity keys present, a Count of at least 4 means at least one setting is
                    // being changed.
                    if (!item.ContainsKey("categoria") || !item.ContainsKey("clave") || !item.ContainsKey("tag") || item.Count < 4)
                        throw new ArgumentException("Cada parche requiere identidad completa y al menos un ajuste.");
                    var categoria = Texto(item["categoria"]); var clave = Texto(item["clave"]);
                    // A JSON null tag is kept as null and must match a stored identity whose Tag
                    // is null.
                    string tag = item["tag"] == null ? null : Texto(item["tag"]);
                    // SingleOrDefault throws InvalidOperationException if the stored configuration
                    // holds more than one setting with this identity.
                    var objetivo = actual.Ajustes.SingleOrDefault(a => a.Identidad.Categoria == categoria && a.Identidad.Clave == clave && a.Identidad.Tag == tag);
                    // Rejects a second patch for the same setting within one request, using
                    // IdentidadSenal's equality.
                    if (objetivo == null || !identidades.Add(objetivo.Identidad)) throw new ArgumentException("Identidad no conocida o repetida en el parche.");
                    var entrada = item.Where(p => p.Key != "categoria" && p.Key != "clave" && p.Key != "tag").ToDictionary(p => p.Key, p => p.Value);
                    var canonica = ConfiguracionSenal.DesdeCampos(CatalogoBasico.Obtener(clave), entrada);
                    var huellaItem = new Dictionary<string, object>();
                    // Each submitted field is replaced by its canonical value from DesdeCampos.
                    // The last branch can only be trazabilidad_segundos, because ExigirCampos
                    // allowed no other key to get this far.
                    foreach (var campo in entrada.Keys) huellaItem.Add(campo, campo == "habilitada" ? (object)canonica.Habilitada : campo == "ventana_segundos" ? (object)canonica.VentanaSegundos : campo == "histeresis_puntos" ? (object)canonica.HisteresisPuntos : campo == "emitir_sin_medicion_valida" ? (object)canonica.EmitirSinMedicionValida : (object)canonica.TrazabilidadSegundos);
                    parches.Add(new ParcheSenal(objetivo.Identidad, huellaItem));
                    // Adds the identity back for the hash, so a null tag is written as "tag":null.
                    var parcheCanonico = new Dictionary<string, object>(huellaItem) { { "categoria", categoria }, { "clave", clave }, { "tag", tag } };
                    senalesCanonicas.Add(parcheCanonico);
                }
                huellaCuerpo.Add("senales", senalesCanonicas);
            }
            // La huella queda estabilizada dentro del propio dominio de persistencia: dependencias
            // URL, GUID, acción/valor secreto (antes de cifrar) e identidades de cada parche.
            var huella = CalcularHuella(new Dictionary<string, object>
            {
                { "kind", "ApplyConfiguration" },
                { "expectedEpoch", epoca.ToString("D") },
                { "expectedRevision", revision.ToString(CultureInfo.InvariantCulture) },
                { "body", huellaCuerpo }
            });
            // The hash covers epoch and revision as well as the body, so the same body sent
            // against a different revision gets a different hash. cambioConexion stays null when
            // no conexion block was sent.
            return new SolicitudConfiguracion(solicitud, epoca, revision, huella, cambioConexion, parches);
        }
        private static void ExigirCampos(IDictionary<string, object> bloque, string[] admitidos, bool exigirTodos = false)
        {
            // With exigirTodos, both extra and missing keys fail. For example, {"url":…, "guid":…}
            // without secreto is rejected.
            if (bloque.Keys.Any(c => !admitidos.Contains(c)) || (exigirTodos && admitidos.Any(c => !bloque.ContainsKey(c))))
                throw new ArgumentException("Propiedades desconocidas o requeridas ausentes.");
        }
        private static IDictionary<string, object> Objeto(object valor)
        {
            // Only dictionary nodes count as objects. A string, a list or null here throws
            // ArgumentException.
            return valor as IDictionary<string, object> ?? throw new ArgumentException("Se requiere un objeto estructurado.");
        }
        private static string Texto(object valor)
        {
            var texto = valor as string ?? throw new ArgumentException("Se requiere texto.");
            // The encoder is set to throw on invalid input, so a string with an unpaired surrogate
            // fails here as an ArgumentException. The byte count itself is discarded.
            new UTF8Encoding(false, true).GetByteCount(texto); return texto;
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, the SHA-256 of the canonical text encoded as UTF-8
        /// without a BOM.
        /// </summary>
        internal static string CalcularHuella(object valor)
        {
            var texto = new StringBuilder();
            EscribirCanonico(texto, valor);
            var bytes = new UTF8Encoding(false, true).GetBytes(texto.ToString());
            // The byte buffer holds the canonical text, which can include a replacement secret, so
            // the finally block zeroes it after hashing.
            try
            {
                using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        /// <summary>
        /// The order of the type tests matters. A string is also IEnumerable, and a dictionary
        /// enumerates key/value pairs, so both must be handled before the generic list branch.
        /// </summary>
        private static void EscribirCanonico(StringBuilder texto, object valor)
        {
            if (valor == null) { texto.Append("null"); return; }
            if (valor is string)
            {
                texto.Append('"');
                foreach (var c in (string)valor)
                {
                    if (c == '"' || c == '\\') texto.Append('\\').Append(c);
                    else if (c < 0x20) texto.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else texto.Append(c);
                }
                texto.Append('"');
                return;
            }
            var diccionario = valor as IDictionary<string, object>;
            if (diccionario != null)
            {
                // Orden ordinal y sin cultura.
                texto.Append('{');
                var primero = true;
                // Input key order does not affect the output: {"b":1,"a":2} is always written as
                // {"a":2,"b":1}.
                foreach (var k in diccionario.Keys.OrderBy(c => c, StringComparer.Ordinal))
                {
                    if (!primero) texto.Append(','); primero = false;
                    EscribirCanonico(texto, k); texto.Append(':'); EscribirCanonico(texto, diccionario[k]);
                }
                texto.Append('}');
                return;
            }
            var lista = valor as System.Collections.IEnumerable;
            if (lista != null)
            {
                texto.Append('[');
                var primero = true;
                // Lists keep their item order, so reordering the patches changes the hash.
                foreach (var item in lista)
                {
                    if (!primero) texto.Append(','); primero = false;
                    EscribirCanonico(texto, item);
                }
                texto.Append(']');
                return;
            }
            if (valor is bool) { texto.Append((bool)valor ? "true" : "false"); return; }
            // Every other value goes through decimal, so an int 30 and a double 30.0 are both
            // written as "30". A value that Convert cannot turn into a decimal throws.
            texto.Append(Convert.ToDecimal(valor, CultureInfo.InvariantCulture).ToString("G29", CultureInfo.InvariantCulture));
        }
    }

}

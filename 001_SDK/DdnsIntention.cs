/*
 * Builds Dynamic DNS publication intentions and checks the shape of the server's JSON answers
 * about concessions and intention results. DdnsIntention holds a concession id, the version the
 * caller last saw and a desired state, and Body turns these into the request dictionary with the
 * idempotency key. DdnsJson holds the shared id and version checks and a dictionary-to-type
 * converter. DdnsResponseValidation walks a concession page or an intention result field by field
 * and throws StateJson.Invalid at the first field that fails. It returns nothing, so a caller can
 * go on only if no exception was thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Jalnevex.SDK
{
    /// <summary>Agent-authored intention requesting standard Dynamic DNS publication; it never approves or decides state.</summary>
    public sealed class DdnsIntention
    {
        /// <summary>Canonical lower-case UUIDv7 identifier of the target concession.</summary>
        public string ConcessionId { get; private set; }

        /// <summary>Lower-case UUIDv7 idempotency identifier for this semantic request; same key plus same body replays.</summary>
        public string RequestId { get; private set; }

        /// <summary>Canonical decimal version observed immediately before issuing this intention.</summary>
        public string ExpectedVersion { get; private set; }

        /// <summary>Complete observed or declared desired-state body accepted by the server schema.</summary>
        public DdnsDesiredState DesiredState { get; private set; }

        /// <summary>Creates an intention without network access; generates a v7 key when omitted.</summary>
        public DdnsIntention(string concessionId, string expectedVersion, DdnsDesiredState state, string requestId = null)
        {
            // The id and version are checked before state, so a malformed id throws
            // ArgumentException even when state is also null.
            DdnsJson.ValidateId(concessionId);
            DdnsJson.ValidateVersion(expectedVersion);
            if (state == null) throw new ArgumentNullException("state");
            // A generated key goes through the same UUIDv7 check as a supplied one, so both kinds
            // of key must pass it.
            requestId = requestId ?? JalnevexClient.NewRequestId();
            DdnsJson.ValidateId(requestId);
            ConcessionId = concessionId;
            RequestId = requestId;
            ExpectedVersion = expectedVersion;
            DesiredState = state;
        }

        /// <summary>Builds an intention from the authoritative concession and mode/type visible in the latest reconciliation.</summary>
        public static DdnsIntention For(DdnsConcession concession, DdnsDesiredState state)
        {
            if (concession == null) throw new ArgumentNullException("concession");
            if (state == null) throw new ArgumentNullException("state");
            // Rejects a mode the concession does not list, a record type that differs from the
            // concession's, and observed mode on a record that is not A or AAAA. A null RecordType
            // skips the type comparison. For example, a CNAME concession rejects "observada" even
            // if its modes list that value.
            if (!concession.Capabilities.Modes.Contains(state.Mode) ||
                (state.RecordType != null && state.RecordType != concession.Record.Type) ||
                (state.Mode == "observada" && concession.Record.Type != "A" && concession.Record.Type != "AAAA"))
                throw new ArgumentException("Desired state is incompatible with the concession.");
            // The expected version is taken from the concession object itself, so a stale
            // concession yields an intention carrying the stale version; the request key is always
            // freshly generated here.
            return new DdnsIntention(concession.Id, concession.Version, state);
        }

        /// <summary>
        /// The concession id is not part of this dictionary; only the key, the expected version and
        /// the state's own body are included.
        /// </summary>
        internal System.Collections.Generic.Dictionary<string, object> Body()
        {
            return new System.Collections.Generic.Dictionary<string, object>
            {
                { "solicitudId", RequestId },
                { "versionEsperada", ExpectedVersion },
                { "estadoDeseado", DesiredState.Body() }
            };
        }
    }

    internal static class DdnsJson
    {
        internal static T Read<T>(System.Collections.Generic.Dictionary<string, object> value)
        {
            // The dictionary is written back to JSON text and read again with
            // DataContractJsonSerializer, so T's data-contract member names must match the JSON
            // keys.
            var json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value);
            using(var ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
                return (T)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }
        /// <summary>
        /// Only lowercase canonical UUIDs pass, with version nibble 7 and variant nibble 8, 9, a or
        /// b; uppercase or braced forms fail.
        /// </summary>
        internal static void ValidateId(string value) { if (value == null || !System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9a-f]{8}-[0-9a-f]{4}-7[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$")) throw new ArgumentException("A lowercase UUIDv7 is required."); }
        /// <summary>
        /// The regex forbids signs, blanks and leading zeros, and the ulong parse rejects overflow.
        /// So "0" passes, while "007" and "18446744073709551616" both fail.
        /// </summary>
        internal static void ValidateVersion(string value) { ulong n; if (value == null || !Regex.IsMatch(value, "^(0|[1-9][0-9]*)$") || !ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out n)) throw new ArgumentException("Version must be a canonical unsigned 64-bit decimal string."); }
    }

    internal static class DdnsResponseValidation
    {
        /// <summary>
        /// These arrays are the closed vocabularies for progress milestones, terminal outcomes and
        /// conditions, shared by Page and Intention.
        /// </summary>
        private static readonly string[] milestones = new[] { "intencion_aceptada", "contenido_deseado_persistido", "contenido_publicado" };
        private static readonly string[] terminals = new[] { "publicada", "sustituida", "publicacion_fallida", "objetivo_incompatible", "objetivo_eliminado" };
        private static readonly string[] conditions = new[] { "pendiente_decision_agente", "operativa", "esperando_observacion", "publicacion_previa_desconocida", "registro_no_operable", "publicacion_bloqueada", "publicacion_fallida" };
        private static void Envelope(System.Collections.Generic.Dictionary<string, object> value)
        {
            // A response with ok false is rejected even if every other field is well formed.
            if (!StateJson.Boolean(value, "ok")) throw StateJson.Invalid("ok");
            StateJson.Text(value, "requestId");
            StateJson.Time(value, "serverTimeUtc");
        }
        internal static void Page(System.Collections.Generic.Dictionary<string, object> value)
        {
            Envelope(value);
            StateJson.Fields(value, new[] { "ok", "requestId", "serverTimeUtc", "concesiones", "paginacion" });
            var page = StateJson.Object(value, "paginacion");
            StateJson.Fields(page, new[] { "limite", "siguienteCursor" });
            // The page limit must lie between the lower bound given to Integer, 1, and 500.
            if (StateJson.Integer(page, "limite", 1) > 500) throw StateJson.Invalid("limite");
            // A null next cursor is accepted, but the key must still be present.
            NullableString(page, "siguienteCursor");
            object itemsObj; if (!value.TryGetValue("concesiones", out itemsObj) || !(itemsObj is object[])) throw StateJson.Invalid("concesiones");
            foreach (var raw in (object[])itemsObj)
            {
                var c = raw as System.Collections.Generic.Dictionary<string,object>; if (c == null) throw StateJson.Invalid("concesiones");
                StateJson.Fields(c, new[] { "concesionId", "registro", "capacidades", "version", "decision", "modo", "condicion", "estadoDeseado", "estadoPublicado", "progreso", "intentos", "diagnostico", "timestamps" });
                DdnsJson.ValidateId(StateJson.Text(c, "concesionId")); DdnsJson.ValidateVersion(StateJson.Text(c, "version"));
                var record = StateJson.Object(c, "registro"); StateJson.Fields(record, new[] { "nombre", "tipo" }); StateJson.Text(record, "nombre"); StateJson.Choice(record, "tipo", "A", "AAAA", "CNAME", "MX");
                // Modes must be a non-empty array of distinct strings, each "observada" or
                // "declarada". HashSet.Add runs only for an allowed value and returns false on a
                // repeat, so ["declarada","declarada"] fails.
                var caps = StateJson.Object(c, "capacidades"); StateJson.Fields(caps, new[] { "modos" }); object modesObj; if (!caps.TryGetValue("modos", out modesObj) || !(modesObj is object[]) || ((object[])modesObj).Length == 0) throw StateJson.Invalid("modos"); var modes = new System.Collections.Generic.HashSet<string>(); foreach (var modeObj in (object[])modesObj) if (!(modeObj is string) || ((string)modeObj != "observada" && (string)modeObj != "declarada" || !modes.Add((string)modeObj))) throw StateJson.Invalid("modos");
                StateJson.Choice(c, "decision", "pendiente_decision_agente", "operativa"); NullableChoice(c, "modo", "observada", "declarada"); StateJson.Choice(c, "condicion", conditions); NullableChoice(c, "diagnostico", "esperando_observacion", "publicacion_pendiente", "publicacion_previa_desconocida", "publicacion_bloqueada", "publicacion_fallida", "registro_no_operable");
                // Both desired and published states may be null on a page entry; when present they
                // must pass the full state check.
                State(c, "estadoDeseado", true); State(c, "estadoPublicado", true);
                var progress = StateJson.Object(c, "progreso"); StateJson.Fields(progress, new[] { "hito", "terminal" }); NullableChoice(progress, "hito", milestones); NullableChoice(progress, "terminal", terminals);
                // Consumed and remaining attempts must each be between 0, the lower bound given to
                // Integer, and 3.
                var attempts = StateJson.Object(c, "intentos"); StateJson.Fields(attempts, new[] { "consumidos", "restantes" }); if (StateJson.Integer(attempts, "consumidos", 0) > 3 || StateJson.Integer(attempts, "restantes", 0) > 3) throw StateJson.Invalid("intentos");
                // Creation and update times are required. Each of the four milestone times may be
                // null and is parsed as a time only when it is not.
                var times = StateJson.Object(c, "timestamps"); StateJson.Fields(times, new[] { "concesionCreadaEnUtc", "actualizadaEnUtc", "intencionAceptadaEnUtc", "contenidoPersistidoEnUtc", "contenidoPublicadoEnUtc", "terminadaEnUtc" }); StateJson.Time(times, "concesionCreadaEnUtc"); StateJson.Time(times, "actualizadaEnUtc"); foreach (var key in new[] { "intencionAceptadaEnUtc", "contenidoPersistidoEnUtc", "contenidoPublicadoEnUtc", "terminadaEnUtc" }) if (NullableString(times, key) != null) StateJson.Time(times, key);
            }
        }
        internal static void Intention(System.Collections.Generic.Dictionary<string, object> value)
        {
            Envelope(value);
            StateJson.Fields(value, new[] { "ok", "requestId", "serverTimeUtc", "perfil", "versionContrato", "resultado", "version", "hito", "condicion", "terminal", "error", "estadoDeseado" });
            // The profile string and contract version 1 are fixed, so a response for any other
            // contract is rejected.
            StateJson.Choice(value, "perfil", "ddns_agentes@1/resultado"); if (StateJson.Integer(value, "versionContrato", 1) != 1) throw StateJson.Invalid("versionContrato");
            StateJson.Choice(value, "resultado", "aceptada", "repetida", "convergente", "sin_cambios"); DdnsJson.ValidateVersion(StateJson.Text(value, "version"));
            // The error key must exist and be null, so any error value fails. Unlike a page entry,
            // the desired state here may not be null.
            NullableChoice(value, "hito", milestones); NullableChoice(value, "condicion", conditions); NullableChoice(value, "terminal", terminals); object error; if (!value.TryGetValue("error", out error) || error != null) throw StateJson.Invalid("error"); State(value, "estadoDeseado", false);
        }
        /// <summary>
        /// A missing key throws, while an explicit null returns null; callers use this to require a
        /// key but allow it to be empty.
        /// </summary>
        private static string NullableString(System.Collections.Generic.Dictionary<string, object> value, string key) { object item; if (!value.TryGetValue(key, out item)) throw StateJson.Invalid(key); return item == null ? null : StateJson.Text(value, key); }
        private static void NullableChoice(System.Collections.Generic.Dictionary<string, object> value, string key, params string[] choices) { if (NullableString(value, key) != null) StateJson.Choice(value, key, choices); }
        /// <summary>
        /// The nullable flag only allows the whole state to be null. The inner type, mode and value
        /// keys are always required.
        /// </summary>
        private static void State(System.Collections.Generic.Dictionary<string, object> parent, string key, bool nullable)
        {
            // The key must exist; a null value is accepted only when nullable is true.
            object obj; if (!parent.TryGetValue(key, out obj)) throw StateJson.Invalid(key); if (obj == null && nullable) return;
            var v = StateJson.Object(parent, key); StateJson.Fields(v, new[] { "tipo", "modo", "valor" }); var type = StateJson.Choice(v, "tipo", "A", "AAAA", "CNAME", "MX"); var mode = StateJson.Choice(v, "modo", "observada", "declarada"); object value; if (!v.TryGetValue("valor", out value)) throw StateJson.Invalid("valor");
            // Observed mode is allowed only for A and AAAA records. An observed state may carry a
            // null value, which ends the check, while a declared state always needs a value
            // object.
            if (mode == "observada") { if (type != "A" && type != "AAAA") throw StateJson.Invalid("modo"); if (value == null) return; }
            // For CNAME and MX, the target must already equal what DdnsDesiredState.DnsName
            // returns for it. An MX priority must not exceed 65535, and a "." target requires
            // priority 0.
            var d = StateJson.Object(v, "valor");
            if (type == "A" || type == "AAAA") { var k = type == "A" ? "direccionIpv4" : "direccionIpv6"; StateJson.Fields(d, new[] { k }); var a = StateJson.Text(d, k); System.Net.IPAddress ip; if (!System.Net.IPAddress.TryParse(a, out ip) || ip.AddressFamily != (type == "A" ? System.Net.Sockets.AddressFamily.InterNetwork : System.Net.Sockets.AddressFamily.InterNetworkV6) || (type == "A" && !System.Text.RegularExpressions.Regex.IsMatch(a, "^(0|[1-9]\\d{0,2})(\\.(0|[1-9]\\d{0,2})){3}$")) || a.Contains("%")) throw StateJson.Invalid(k); }
            else { StateJson.Fields(d, type == "MX" ? new[] { "prioridad", "destino" } : new[] { "destino" }); var target = StateJson.Text(d, "destino"); if (type == "CNAME") { if (DdnsDesiredState.DnsName(target, false) != target) throw StateJson.Invalid("destino"); } else { var priority = StateJson.Integer(d, "prioridad", 0); if (priority > 65535 || (target == "." && priority != 0) || DdnsDesiredState.DnsName(target, true) != target) throw StateJson.Invalid("MX"); } }
        }
    }
}

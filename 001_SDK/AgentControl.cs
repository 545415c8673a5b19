/*
 * Turns JSON responses that are already decoded into string-keyed dictionaries into immutable
 * agent read models, and rejects any response that does not match the expected shape exactly.
 * AgentState.Parse and AgentControlState.Parse are the entry points. Each first requires "ok" to
 * be true and whitelists the top-level keys, then hands nested objects to the constructors below.
 * Every value is pulled through StateJson, which throws InvalidOperationException naming the field
 * when a key is missing, has the wrong type, is out of range, is outside an allowed set or is not
 * expected. AgentControlState.Parse changes which keys are allowed or required according to the
 * route string it is given. ContractText supplies the code-point length used by every text limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Jalnevex.SDK
{
    /// <summary>Strict configured-agent identity and live Session facts.</summary>
    public sealed class AgentState
    {
        public string RequestId { get; private set; }
        public DateTimeOffset ServerTimeUtc { get; private set; }
        public AgentIdentity Agent { get; private set; }
        public AgentLiveSession Session { get; private set; }
        public AgentPolState Pol { get; private set; }

        /// <summary>
        /// Builds an AgentState from one decoded response, failing on the first field that breaks
        /// the contract.
        /// </summary>
        internal static AgentState Parse(Dictionary<string, object> response)
        {
            // A present "ok" of false is rejected just like a missing or non-boolean one, so an
            // error response never reaches the model.
            if (!StateJson.Boolean(response, "ok")) throw StateJson.Invalid("ok");
            // Fields only rejects unexpected keys and does not demand that any are present;
            // presence is enforced by the typed readers used below.
            StateJson.Fields(response, "ok", "requestId", "serverTimeUtc", "agente", "sesion", "pol");
            // The session whitelist here leaves out previousSessionId, so a response carrying it
            // fails at this point even though AgentLiveSession could read it.
            StateJson.Fields(StateJson.Object(response, "sesion"), "sessionId", "expiresInSeconds", "renewBeforeSeconds");
            return new AgentState
            {
                RequestId = StateJson.Text(response, "requestId"),
                ServerTimeUtc = StateJson.Time(response, "serverTimeUtc"),
                Agent = new AgentIdentity(StateJson.Object(response, "agente")),
                Session = new AgentLiveSession(StateJson.Object(response, "sesion")),
                Pol = new AgentPolState(StateJson.Object(response, "pol"))
            };
        }
    }

    /// <summary>
    /// Agent identity; the three ids must be at least 1 and the two state fields must be one of
    /// their listed literals.
    /// </summary>
    public sealed class AgentIdentity
    {
        public long Id { get; private set; }
        public Guid Guid { get; private set; }
        public string Name { get; private set; }
        public long TenantId { get; private set; }
        public long CompanyId { get; private set; }
        public long SiteId { get; private set; }
        public string AdministrativeState { get; private set; }
        public string AccessState { get; private set; }

        internal AgentIdentity(Dictionary<string, object> value)
        {
            StateJson.Fields(value, "id", "guid", "nombre", "tenantId", "empresaId", "sitioId", "estadoAdministrativo", "estadoAcceso");
            Id = StateJson.Integer(value, "id", 1);
            Guid identity;
            // Format "D" accepts only 32 hex digits in hyphenated groups, so braced or
            // unhyphenated GUID text is rejected.
            if (!Guid.TryParseExact(StateJson.Text(value, "guid"), "D", out identity)) throw StateJson.Invalid("guid");
            Guid = identity;
            Name = StateJson.Text(value, "nombre");
            TenantId = StateJson.Integer(value, "tenantId", 1);
            CompanyId = StateJson.Integer(value, "empresaId", 1);
            SiteId = StateJson.Integer(value, "sitioId", 1);
            AdministrativeState = StateJson.Choice(value, "estadoAdministrativo", "activo", "deshabilitado");
            AccessState = StateJson.Choice(value, "estadoAcceso", "normal", "cuarentena");
        }
    }

    /// <summary>
    /// Checks no key whitelist itself, because each caller applies its own whitelist for the
    /// session object.
    /// </summary>
    public sealed class AgentLiveSession
    {
        public string SessionId { get; private set; }
        public long ExpiresInSeconds { get; private set; }
        public long RenewBeforeSeconds { get; private set; }
        public string PreviousSessionId { get; private set; }

        internal AgentLiveSession(Dictionary<string, object> value)
        {
            SessionId = StateJson.Text(value, "sessionId");
            // The limit counts code points, so a surrogate pair uses one of the 96.
            if (ContractText.Length(SessionId) < 1 || ContractText.Length(SessionId) > 96) throw StateJson.Invalid("sessionId");
            // Zero is accepted here; the login and session/refresh routes in
            // AgentControlState.Parse raise the minimum to 1.
            ExpiresInSeconds = StateJson.Integer(value, "expiresInSeconds", 0);
            RenewBeforeSeconds = StateJson.Integer(value, "renewBeforeSeconds", 1);
            object previous;
            // The key is optional, but when it is present Text requires a string, so a JSON null
            // throws rather than leaving the property null.
            if (value.TryGetValue("previousSessionId", out previous))
                PreviousSessionId = StateJson.Text(value, "previousSessionId");
        }
    }

    /// <summary>
    /// The life state is required; the other three facts stay null when their key is absent or
    /// explicitly null.
    /// </summary>
    public sealed class AgentPolState
    {
        public string LifeState { get; private set; }
        public DateTimeOffset? LastHeartbeatUtc { get; private set; }
        public string LastBootId { get; private set; }
        public long? LastSequence { get; private set; }

        internal AgentPolState(Dictionary<string, object> value)
        {
            StateJson.Fields(value, "estadoVidaPol", "ultimoHeartbeatUtc", "ultimoBootId", "ultimoSeq");
            LifeState = StateJson.Choice(value, "estadoVidaPol", "nunca_conectado", "vivo", "silencioso", "inconsistente_relogin_requerido");
            object heartbeat, boot, sequence;
            if (value.TryGetValue("ultimoHeartbeatUtc", out heartbeat) && heartbeat != null)
                LastHeartbeatUtc = StateJson.Time(value, "ultimoHeartbeatUtc");
            if (value.TryGetValue("ultimoBootId", out boot) && boot != null)
                LastBootId = StateJson.Text(value, "ultimoBootId");
            if (value.TryGetValue("ultimoSeq", out sequence) && sequence != null)
                LastSequence = StateJson.Integer(value, "ultimoSeq", 0);
        }
    }

    /// <summary>
    /// Strict typed readers shared by all the parsers; each failure is an InvalidOperationException
    /// whose message ends with the offending key.
    /// </summary>
    internal static class StateJson
    {
        internal static InvalidOperationException Invalid(string field) { return new InvalidOperationException("Invalid agent state field: " + field); }
        internal static Dictionary<string, object> Object(Dictionary<string, object> value, string key)
        { object raw; Dictionary<string, object> result = value.TryGetValue(key, out raw) ? raw as Dictionary<string, object> : null; if (result == null) throw Invalid(key); return result; }
        internal static string Text(Dictionary<string, object> value, string key)
        { object raw; if (!value.TryGetValue(key, out raw) || !(raw is string)) throw Invalid(key); return (string)raw; }
        /// <summary>
        /// Accepts int or long, and a decimal only when it is whole and fits a long: 7 and 7.0 both
        /// give 7, while 7.5 throws. Any other type, including double, throws, and the result is
        /// then checked against the minimum.
        /// </summary>
        internal static long Integer(Dictionary<string, object> value, string key, long minimum)
        { object raw; long result; if (!value.TryGetValue(key, out raw)) throw Invalid(key);
            if (raw is int || raw is long) result = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
            else if (raw is decimal && (decimal)raw >= long.MinValue && (decimal)raw <= long.MaxValue && decimal.Truncate((decimal)raw) == (decimal)raw) result = (long)(decimal)raw;
            else throw Invalid(key); if (result < minimum) throw Invalid(key); return result; }
        internal static DateTimeOffset Time(Dictionary<string, object> value, string key)
        { string text = Text(value, key); DateTimeOffset result;
            // The pattern demands a full date and time with T, optional fractional seconds and an
            // explicit Z or ±hh:mm offset, so a text without an offset or with a space separator
            // fails before parsing; the parsed value is then shifted to UTC.
            if (!Regex.IsMatch(text, @"^\d{4}-\d{2}-\d{2}[Tt]\d{2}:\d{2}:\d{2}(\.\d+)?([Zz]|[+-]\d{2}:\d{2})$") || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out result)) throw Invalid(key);
            return result.ToUniversalTime(); }
        /// <summary>
        /// Matching is exact and case-sensitive, so a value differing only in case throws.
        /// </summary>
        internal static string Choice(Dictionary<string, object> value, string key, params string[] choices)
        { string text = Text(value, key); if (Array.IndexOf(choices, text) < 0) throw Invalid(key); return text; }
        internal static bool Boolean(Dictionary<string, object> value, string key)
        { object raw; if (!value.TryGetValue(key, out raw) || !(raw is bool)) throw Invalid(key); return (bool)raw; }
        /// <summary>
        /// Throws naming the first key found outside the allowed list; an empty object always
        /// passes.
        /// </summary>
        internal static void Fields(Dictionary<string, object> value, params string[] allowed)
        { foreach (string key in value.Keys) if (Array.IndexOf(allowed, key) < 0) throw Invalid(key); }
        /// <summary>
        /// Unlike the nullable readers in the constructors, this one requires the key to exist,
        /// allows a null value, and limits a string to the maximum in code points.
        /// </summary>
        internal static string NullableText(Dictionary<string, object> value, string key, int maximum)
        { object raw; if (!value.TryGetValue(key, out raw)) throw Invalid(key); if (raw == null) return null; string text = Text(value, key); if (ContractText.Length(text) > maximum) throw Invalid(key); return text; }
    }
    /// <summary>Strict read models for the secret-free agent control surface.</summary>
    public sealed class AgentControlState
    {
        public string Operation { get; private set; }
        public string RequestId { get; private set; }
        public DateTimeOffset ServerTimeUtc { get; private set; }
        public AgentIdentity Agent { get; private set; }
        public AgentLiveSession Session { get; private set; }
        public AgentControlPolState Pol { get; private set; }
        public AgentHeartbeatReceipt Heartbeat { get; private set; }
        public AgentControlCoordination Coordination { get; private set; }

        /// <summary>
        /// The route selects the allowed top-level keys, the session keys, and which of pol,
        /// heartbeat and coordinacion are read. Routes other than configuracion, heartbeat and
        /// session/refresh, login included, fall to the base key set.
        /// </summary>
        internal static AgentControlState Parse(string route, Dictionary<string, object> response)
        {
            if (!StateJson.Boolean(response, "ok")) throw StateJson.Invalid("ok");
            // configuracion has no pol, heartbeat adds heartbeat and coordinacion, session/refresh
            // adds only coordinacion.
            if (route == "configuracion") StateJson.Fields(response, "ok","requestId","serverTimeUtc","agente","sesion","configuracion");
            else if (route == "heartbeat") StateJson.Fields(response, "ok","requestId","serverTimeUtc","agente","sesion","pol","heartbeat","coordinacion");
            else if (route == "session/refresh") StateJson.Fields(response, "ok","requestId","serverTimeUtc","agente","sesion","pol","coordinacion");
            else StateJson.Fields(response, "ok","requestId","serverTimeUtc","agente","sesion","pol");
            var result = new AgentControlState {
                Operation = route,
                RequestId = StateJson.Text(response, "requestId"),
                ServerTimeUtc = StateJson.Time(response, "serverTimeUtc"),
                Agent = new AgentIdentity(StateJson.Object(response, "agente")),
                Session = new AgentLiveSession(StateJson.Object(response, "sesion")) };
            var session = StateJson.Object(response, "sesion");
            // Only login and session/refresh may carry sessionToken, and only session/refresh may
            // carry previousSessionId.
            if (route == "login") StateJson.Fields(session, "sessionId","sessionToken","expiresInSeconds","renewBeforeSeconds");
            else if (route == "session/refresh") StateJson.Fields(session, "sessionId","sessionToken","expiresInSeconds","renewBeforeSeconds","previousSessionId");
            else StateJson.Fields(session, "sessionId","expiresInSeconds","renewBeforeSeconds");
            if (route == "login" || route == "session/refresh")
            {
                // For these two routes the session must have a TTL of at least 1 second and a
                // token of at least 32 code points; the token is checked but not kept on any
                // property of the result.
                if (result.Session.ExpiresInSeconds < 1L || ContractText.Length(StateJson.Text(session, "sessionToken")) < 32) throw StateJson.Invalid("sessionToken/TTL");
                // On refresh the previous session id is mandatory and has the same 1–96 code-point
                // limit as sessionId.
                if (route == "session/refresh") { string previous = StateJson.Text(session, "previousSessionId"); if (ContractText.Length(previous) < 1 || ContractText.Length(previous) > 96) throw StateJson.Invalid("previousSessionId"); }
            }
            // The heartbeat flag makes AgentControlPolState require the sequence fields.
            if (route != "configuracion") result.Pol = new AgentControlPolState(StateJson.Object(response, "pol"), route == "heartbeat");
            // The result of AgentConfiguration.Parse is not kept on the returned state.
            if (route == "configuracion") AgentConfiguration.Parse(StateJson.Object(response, "configuracion"));
            if (route == "heartbeat") result.Heartbeat = new AgentHeartbeatReceipt(StateJson.Object(response, "heartbeat"));
            // Coordination is required for heartbeat and session/refresh; only heartbeat adds the
            // action and session-refresh flag.
            if (route == "heartbeat" || route == "session/refresh")
            {
                var coordination = StateJson.Object(response, "coordinacion");
                result.Coordination = new AgentControlCoordination(coordination, route == "heartbeat");
                StateJson.Boolean(coordination, "requiereConfiguracion"); StateJson.Boolean(coordination, "requierePolitica");
                StateJson.NullableText(coordination, "revisionConfiguracionActual", 120); StateJson.NullableText(coordination, "revisionPoliticaActual", 120);
                if (route == "heartbeat") { StateJson.Choice(coordination, "accion", "continue", "refresh_session", "refresh_config", "login_required"); StateJson.Boolean(coordination, "requiereRefreshSesion"); }
            }
            return result;
        }
    }

    public sealed class AgentControlCoordination
    {
        public string Action { get; private set; }
        public bool? RequiresSessionRefresh { get; private set; }
        public bool RequiresConfiguration { get; private set; }
        public bool RequiresPolicy { get; private set; }
        public string ConfigurationRevision { get; private set; }
        public string PolicyRevision { get; private set; }

        /// <summary>
        /// Both revisions must be present but may be null, each at most 120 code points. Action and
        /// RequiresSessionRefresh remain null unless the heartbeat flag is set.
        /// </summary>
        internal AgentControlCoordination(Dictionary<string, object> value, bool heartbeat)
        {
            if (heartbeat) StateJson.Fields(value, "accion","requiereRefreshSesion","requiereConfiguracion","requierePolitica","revisionConfiguracionActual","revisionPoliticaActual");
            else StateJson.Fields(value, "requiereConfiguracion","requierePolitica","revisionConfiguracionActual","revisionPoliticaActual");
            RequiresConfiguration = StateJson.Boolean(value, "requiereConfiguracion"); RequiresPolicy = StateJson.Boolean(value, "requierePolitica");
            ConfigurationRevision = StateJson.NullableText(value, "revisionConfiguracionActual", 120);
            PolicyRevision = StateJson.NullableText(value, "revisionPoliticaActual", 120);
            if (heartbeat) { Action = StateJson.Choice(value, "accion", "continue", "refresh_session", "refresh_config", "login_required"); RequiresSessionRefresh = StateJson.Boolean(value, "requiereRefreshSesion"); }
        }
    }

    public sealed class AgentControlPolState
    {
        public string LifeState { get; private set; }
        public long? PeriodId { get; private set; }
        public long? HeartbeatsReceived { get; private set; }
        public long? LastSequence { get; private set; }

        /// <summary>
        /// periodoId may be absent or null outside heartbeat; when it has a value it must be at
        /// least 1.
        /// </summary>
        internal AgentControlPolState(Dictionary<string, object> value, bool heartbeat)
        {
            if (heartbeat) StateJson.Fields(value, "estadoVidaPol", "periodoId", "heartbeatsRecibidos", "ultimoSeq");
            else StateJson.Fields(value, "estadoVidaPol", "periodoId");
            LifeState = StateJson.Choice(value, "estadoVidaPol", "nunca_conectado", "vivo", "silencioso", "inconsistente_relogin_requerido");
            object periodId;
            if (value.TryGetValue("periodoId", out periodId) && periodId != null)
                PeriodId = StateJson.Integer(value, "periodoId", 1);
            if (heartbeat)
            {
                // On heartbeat, periodoId and ultimoSeq must appear as keys even if their value is
                // null; heartbeatsRecibidos must be a non-negative integer.
                if (!value.ContainsKey("periodoId") || !value.ContainsKey("ultimoSeq")) throw StateJson.Invalid("pol");
                HeartbeatsReceived = StateJson.Integer(value, "heartbeatsRecibidos", 0);
                if (value["ultimoSeq"] != null) LastSequence = StateJson.Integer(value, "ultimoSeq", 0);
            }
        }
    }

    public sealed class AgentHeartbeatReceipt
    {
        public long AcceptedSequence { get; private set; }
        public DateTimeOffset ReceivedAtUtc { get; private set; }
        public long? ClientClockOffsetMs { get; private set; }

        /// <summary>
        /// The clock offset key must be present but may be null; using long.MinValue as the minimum
        /// lets a negative offset through.
        /// </summary>
        internal AgentHeartbeatReceipt(Dictionary<string, object> value)
        {
            StateJson.Fields(value, "seqAceptado", "recibidoEnUtc", "desfaseClienteMs");
            AcceptedSequence = StateJson.Integer(value, "seqAceptado", 0);
            ReceivedAtUtc = StateJson.Time(value, "recibidoEnUtc");
            object offset; if (!value.TryGetValue("desfaseClienteMs", out offset)) throw StateJson.Invalid("desfaseClienteMs");
            if (offset != null) ClientClockOffsetMs = StateJson.Integer(value, "desfaseClienteMs", long.MinValue);
        }
    }
    /// <summary>
    /// Counts a valid surrogate pair as one character and a lone surrogate as one, so "a" followed
    /// by one emoji is 3 UTF-16 chars but length 2.
    /// </summary>
    internal static class ContractText
    {
        internal static int Length(string value)
        { int length = 0; for (int index = 0; index < value.Length; index++) { if (char.IsHighSurrogate(value[index]) && index + 1 < value.Length && char.IsLowSurrogate(value[index + 1])) index++; length++; } return length; }
    }
}

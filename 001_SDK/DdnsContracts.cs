/*
 * Defines the DDNS wire contracts: DataContract classes for a page of concessions, each
 * concession's record, states, progress, attempt budget and timestamps, and the result of
 * submitting an intention. Members marked IsRequired must appear in the JSON for deserialization
 * to succeed, and every setter is private, so instances are filled only by the serializer. Arrays
 * are held privately and exposed as read-only lists that throw when the array was not filled.
 * DdnsDesiredState goes the other way: its factories check and normalise addresses and DNS names,
 * and Body produces the request fragment with "modo" and an optional "valor".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Jalnevex.SDK
{
    /// <summary>
    /// One page of concessions plus the cursor data needed to ask for the next page.
    /// </summary>
    [DataContract]
    public sealed class DdnsPage
    {
        [DataMember(Name = "concesiones", IsRequired = true)] private DdnsConcession[] Items { get; set; }
        [DataMember(Name = "requestId", IsRequired = true)] public string RequestId { get; private set; }
        [DataMember(Name = "serverTimeUtc", IsRequired = true)] public string ServerTimeUtc { get; private set; }
        [DataMember(Name = "paginacion", IsRequired = true)] public DdnsPagination Pagination { get; private set; }

        /// <summary>
        /// Throws rather than returning an empty list when the array was not filled, for example
        /// when the JSON gave null; callers receive a read-only wrapper and cannot change the
        /// array.
        /// </summary>
        public IReadOnlyList<DdnsConcession> Concessions
        {
            get { if (Items == null) throw new InvalidOperationException("Missing DDNS concession list."); return Array.AsReadOnly(Items); }
        }
    }

    [DataContract]
    public sealed class DdnsPagination
    {
        [DataMember(Name = "limite", IsRequired = true)] public int Limit { get; private set; }
        [DataMember(Name = "siguienteCursor", IsRequired = true)] public string NextCursor { get; private set; }
    }

    [DataContract]
    public sealed class DdnsConcession
    {
        [DataMember(Name = "concesionId", IsRequired = true)] public string Id { get; private set; }
        [DataMember(Name = "version", IsRequired = true)] public string Version { get; private set; }
        [DataMember(Name = "registro", IsRequired = true)] public DdnsRecord Record { get; private set; }
        [DataMember(Name = "capacidades", IsRequired = true)] public DdnsCapabilities Capabilities { get; private set; }
        [DataMember(Name = "decision", IsRequired = true)] public string Decision { get; private set; }
        [DataMember(Name = "modo", IsRequired = true)] public string Mode { get; private set; }
        [DataMember(Name = "condicion", IsRequired = true)] public string Condition { get; private set; }
        [DataMember(Name = "estadoDeseado", IsRequired = true)] public DdnsState DesiredState { get; private set; }
        [DataMember(Name = "estadoPublicado", IsRequired = true)] public DdnsState PublishedState { get; private set; }
        [DataMember(Name = "progreso", IsRequired = true)] public DdnsProgress Progress { get; private set; }
        [DataMember(Name = "intentos", IsRequired = true)] public DdnsAttemptBudget Attempts { get; private set; }
        [DataMember(Name = "diagnostico", IsRequired = true)] public string Diagnostic { get; private set; }
        [DataMember(Name = "timestamps", IsRequired = true)] public DdnsTimestamps Timestamps { get; private set; }
    }

    [DataContract]
    public sealed class DdnsRecord
    {
        [DataMember(Name = "nombre", IsRequired = true)] public string Name { get; private set; }
        [DataMember(Name = "tipo", IsRequired = true)] public string Type { get; private set; }
    }

    [DataContract]
    public sealed class DdnsCapabilities
    {
        /// <summary>
        /// Raw array set by the serializer and exposed only through the read-only Modes view.
        /// </summary>
        [DataMember(Name = "modos", IsRequired = true)] private string[] ModeValues { get; set; }
        public IReadOnlyList<string> Modes
        {
            get { if (ModeValues == null) throw new InvalidOperationException("Missing DDNS modes."); return Array.AsReadOnly(ModeValues); }
        }
    }

    [DataContract]
    public sealed class DdnsState
    {
        [DataMember(Name = "tipo", IsRequired = true)] public string Type { get; private set; }
        [DataMember(Name = "modo", IsRequired = true)] public string Mode { get; private set; }
        [DataMember(Name = "valor", IsRequired = true)] public DdnsValue Value { get; private set; }
    }

    /// <summary>
    /// None of these members is required, so any that are absent stay null.
    /// </summary>
    [DataContract]
    public sealed class DdnsValue
    {
        [DataMember(Name = "direccionIpv4")] public string Ipv4 { get; private set; }
        [DataMember(Name = "direccionIpv6")] public string Ipv6 { get; private set; }
        [DataMember(Name = "destino")] public string Target { get; private set; }
        [DataMember(Name = "prioridad")] public int? Priority { get; private set; }
    }

    [DataContract]
    public sealed class DdnsProgress
    {
        [DataMember(Name = "hito", IsRequired = true)] public string Milestone { get; private set; }
        [DataMember(Name = "terminal", IsRequired = true)] public string Terminal { get; private set; }
    }

    [DataContract]
    public sealed class DdnsAttemptBudget
    {
        [DataMember(Name = "consumidos", IsRequired = true)] public int Used { get; private set; }
        [DataMember(Name = "restantes", IsRequired = true)] public int Remaining { get; private set; }
    }

    [DataContract]
    public sealed class DdnsTimestamps
    {
        /// <summary>
        /// All timestamps stay as the strings received; nothing here parses or checks them.
        /// </summary>
        [DataMember(Name = "concesionCreadaEnUtc", IsRequired = true)] public string CreatedAtUtc { get; private set; }
        [DataMember(Name = "actualizadaEnUtc", IsRequired = true)] public string UpdatedAtUtc { get; private set; }
        [DataMember(Name = "intencionAceptadaEnUtc", IsRequired = true)] public string IntentionAcceptedAtUtc { get; private set; }
        [DataMember(Name = "contenidoPersistidoEnUtc", IsRequired = true)] public string ContentPersistedAtUtc { get; private set; }
        [DataMember(Name = "contenidoPublicadoEnUtc", IsRequired = true)] public string ContentPublishedAtUtc { get; private set; }
        [DataMember(Name = "terminadaEnUtc", IsRequired = true)] public string CompletedAtUtc { get; private set; }
    }

    [DataContract]
    public sealed class DdnsIntentionResult
    {
        /// <summary>
        /// Must be present in the JSON, but its content is left untyped.
        /// </summary>
        [DataMember(Name = "error", IsRequired = true)] public object Error { get; private set; }
        [DataMember(Name = "perfil", IsRequired = true)] public string Profile { get; private set; }
        [DataMember(Name = "versionContrato", IsRequired = true)] public int ContractVersion { get; private set; }
        [DataMember(Name = "serverTimeUtc", IsRequired = true)] public string ServerTimeUtc { get; private set; }
        [DataMember(Name = "requestId", IsRequired = true)] public string RequestId { get; private set; }
        [DataMember(Name = "resultado", IsRequired = true)] public string Outcome { get; private set; }
        [DataMember(Name = "version", IsRequired = true)] public string Version { get; private set; }
        [DataMember(Name = "hito", IsRequired = true)] public string Milestone { get; private set; }
        [DataMember(Name = "condicion", IsRequired = true)] public string Condition { get; private set; }
        [DataMember(Name = "terminal", IsRequired = true)] public string Terminal { get; private set; }
        [DataMember(Name = "estadoDeseado", IsRequired = true)] public DdnsState DesiredState { get; private set; }

        /// <summary>
        /// True only when Terminal is exactly "publicada", using an ordinal, case-sensitive
        /// comparison.
        /// </summary>
        public bool IsPublished { get { return Terminal == "publicada"; } }
    }

    /// <summary>
    /// Request-side desired state for a concession, built only through the static factories so
    /// every address or target is checked first. RecordType is internal and is not written by Body.
    /// </summary>
    public sealed class DdnsDesiredState
    {
        private readonly Dictionary<string, object> value;
        internal string RecordType { get; private set; }
        public string Mode { get; private set; }

        private DdnsDesiredState(string type, string mode, Dictionary<string, object> value)
        { RecordType = type; Mode = mode; this.value = value; }
        /// <summary>
        /// Observed mode has no record type and no value, so Body yields only {"modo":"observada"}.
        /// </summary>
        public static DdnsDesiredState Observed() { return new DdnsDesiredState(null, "observada", null); }
        public static DdnsDesiredState Ipv4(string address)
        { return new DdnsDesiredState("A", "declarada", new Dictionary<string, object> { { "direccionIpv4", Ip(address, AddressFamily.InterNetwork) } }); }
        public static DdnsDesiredState Ipv6(string address)
        { return new DdnsDesiredState("AAAA", "declarada", new Dictionary<string, object> { { "direccionIpv6", Ip(address, AddressFamily.InterNetworkV6) } }); }
        public static DdnsDesiredState Cname(string target)
        { return new DdnsDesiredState("CNAME", "declarada", new Dictionary<string, object> { { "destino", DnsName(target, false) } }); }
        /// <summary>
        /// Priority must lie in 0–65535, and the null target "." is allowed only with priority 0;
        /// priority 10 with "." throws.
        /// </summary>
        public static DdnsDesiredState Mx(string target, int priority)
        { if (priority < 0 || priority > 65535 || target == "." && priority != 0) throw new ArgumentOutOfRangeException("priority"); return new DdnsDesiredState("MX", "declarada", new Dictionary<string, object> { { "destino", DnsName(target, true) }, { "prioridad", priority } }); }
        /// <summary>
        /// Copies the stored value into a new dictionary so changes made by the caller to the
        /// returned body cannot reach this instance.
        /// </summary>
        internal Dictionary<string, object> Body()
        {
            var result = new Dictionary<string, object> { { "modo", Mode } };
            if (value != null) result["valor"] = new Dictionary<string, object>(value);
            return result;
        }
        /// <summary>
        /// Returns the parsed address in its canonical text, so "0:0:0:0:0:0:0:1" becomes "::1".
        /// </summary>
        private static string Ip(string input, AddressFamily family)
        {
            IPAddress address;
            // Rejects null, scoped addresses with '%', text that fails to parse and addresses of
            // the wrong family. IPv4 must also be four decimal parts without leading zeros, which
            // shuts out shorter forms such as "1" that the parser would otherwise take.
            if (input == null || input.Contains("%") || !IPAddress.TryParse(input, out address) || address.AddressFamily != family || family == AddressFamily.InterNetwork && !Regex.IsMatch(input, @"^(0|[1-9][0-9]{0,2})(\.(0|[1-9][0-9]{0,2})){3}$")) throw new ArgumentException("Invalid IP address.", "input");
            return address.ToString();
        }
        /// <summary>
        /// Normalises a target to lowercase ASCII with one trailing dot, so "Example.COM" or
        /// "example.com." both become "example.com.". Only when rootAllowed is set may "." pass
        /// through unchanged.
        /// </summary>
        internal static string DnsName(string input, bool rootAllowed)
        {
            if (rootAllowed && input == ".") return input;
            if (string.IsNullOrWhiteSpace(input)) throw new ArgumentException("A DNS target is required.", "input");
            // Drops at most one trailing dot before IDN conversion, and one dot is added back
            // after lowercasing.
            string unrooted = input.EndsWith(".", StringComparison.Ordinal) ? input.Substring(0, input.Length - 1) : input;
            string ascii = new IdnMapping().GetAscii(unrooted).ToLowerInvariant() + ".";
            // The 254 limit includes the final dot. Each label must be 1–63 letters, digits or
            // hyphens, neither starting nor ending with a hyphen, so underscores or empty labels
            // throw.
            if (ascii.Length > 254 || ascii.Substring(0, ascii.Length - 1).Split('.').Any(label => label.Length < 1 || label.Length > 63 || !Regex.IsMatch(label, @"^[a-z0-9](?:[a-z0-9-]*[a-z0-9])?$"))) throw new ArgumentException("Invalid absolute DNS target.", "input");
            return ascii;
        }
    }
}

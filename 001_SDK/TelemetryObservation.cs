using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalnevex.SDK
{
    /// <summary>Optional context of one telemetry reading.</summary>
    public sealed class TelemetryObservationOptions
    {
        public string Tag { get; set; }
        public string Unit { get; set; }
        public TelemetryOrigin Origin { get; set; }
        public TelemetryQuality Quality { get; set; }
        public TelemetrySeverity Severity { get; set; }
        /// <summary>Optional JSON object, at most 2048 characters.</summary>
        public string MetadataJson { get; set; }
        /// <summary>Optional human-readable detail, at most 256 characters.</summary>
        public string HumanDetail { get; set; }
        /// <summary>Optional declared definition; it must match the reading's signal identity, type and unit.</summary>
        public TelemetrySignalDefinition SignalDefinition { get; set; }
    }

    /// <summary>One immutable telemetry reading; its payload is the JSON object sent in "observaciones".</summary>
    public sealed class TelemetryObservation
    {
        /// <summary>
        /// Each position is the wire token for the enum value with that integer. These lists must
        /// stay aligned with the integer values of TelemetryQuality, TelemetryOrigin and
        /// TelemetrySeverity.
        /// </summary>
        private static readonly string[] qualities = { "valida", "parcial", "estimada", "obsoleta", "error_lectura", "desconocida" };
        private static readonly string[] origins = { "directo", "calculado", "reenviado", "manual", "desconocido" };
        private static readonly string[] severities = { "info", "advertencia", "critica", "desconocida" };

        public string Payload { get; private set; }

        private TelemetryObservation(string payload) { Payload = payload; }

        public static TelemetryObservation Number(string category, string key, decimal value, DateTimeOffset observedAt, TelemetryObservationOptions options = null)
        { return Create(category, key, TelemetryDataType.Number, value, observedAt, options); }

        public static TelemetryObservation Duration(string category, string key, decimal value, DateTimeOffset observedAt, TelemetryObservationOptions options = null)
        { return Create(category, key, TelemetryDataType.Duration, value, observedAt, options); }

        public static TelemetryObservation Boolean(string category, string key, bool value, DateTimeOffset observedAt, TelemetryObservationOptions options = null)
        { return Create(category, key, TelemetryDataType.Boolean, value, observedAt, options); }

        public static TelemetryObservation Text(string category, string key, string value, DateTimeOffset observedAt, TelemetryObservationOptions options = null)
        { return Create(category, key, TelemetryDataType.Text, TelemetryJson.Text(value, 0, 4096, "value"), observedAt, options); }

        public static TelemetryObservation State(string category, string key, string value, DateTimeOffset observedAt, TelemetryObservationOptions options = null)
        { return Create(category, key, TelemetryDataType.State, TelemetryJson.Text(value, 1, 4096, "value"), observedAt, options); }

        public static TelemetryObservation Json(string category, string key, string value, DateTimeOffset observedAt, TelemetryObservationOptions options = null)
        { return Create(category, key, TelemetryDataType.Json, TelemetryJson.Parse(TelemetryJson.Text(value, 1, 4096, "value"), "value"), observedAt, options); }

        public static TelemetryObservation UtcMoment(string category, string key, DateTimeOffset value, DateTimeOffset observedAt, TelemetryObservationOptions options = null)
        { return Create(category, key, TelemetryDataType.UtcMoment, TelemetryJson.Utc(value), observedAt, options); }

        private static TelemetryObservation Create(string category, string key, TelemetryDataType type, object value, DateTimeOffset observedAt, TelemetryObservationOptions options)
        {
            // With default options all three enum properties are 0, so the first token of each
            // list is sent: valida, directo and info.
            options = options ?? new TelemetryObservationOptions();
            // This definition is built even when none is declared. It validates category, key, tag
            // and unit, and it supplies the identity fields of the payload.
            var definition = new TelemetrySignalDefinition(category, key, type, options.Tag, options.Unit);
            // Only identity, type and unit are compared. The declared definition's name,
            // description and metadata never reach the payload.
            if (options.SignalDefinition != null && !options.SignalDefinition.SameSignal(definition))
                throw new ArgumentException("The signal definition does not match the reading.", "options");
            var payload = definition.Body();
            // For example, Number writes "valorNumero" and UtcMoment writes "valorMomentoUtc".
            payload["valor" + TelemetrySignalDefinition.ValueSuffix(type)] = value;
            payload["observadoEnUtc"] = TelemetryJson.Utc(observedAt);
            payload["calidad"] = Token(qualities, (int)options.Quality, "Quality");
            payload["origen"] = Token(origins, (int)options.Origin, "Origin");
            payload["severidad"] = Token(severities, (int)options.Severity, "Severity");
            if (options.MetadataJson != null)
            {
                // A minimum of 2 admits "{}", the shortest object. Arrays and scalars parse but
                // are refused on the next line.
                var metadata = TelemetryJson.Parse(TelemetryJson.Text(options.MetadataJson, 2, 2048, "MetadataJson"), "MetadataJson") as Dictionary<string, object>;
                if (metadata == null) throw new ArgumentException("MetadataJson must be a JSON object.", "options");
                payload["metadatos"] = metadata;
            }
            TelemetryJson.Optional(payload, "detalle", options.HumanDetail, 256);
            // The payload is serialized once here, and the observation does not change afterwards.
            return new TelemetryObservation(TelemetryJson.Serialize(payload));
        }

        private static string Token(string[] tokens, int index, string name)
        {
            // This catches enum casts of undefined integers.
            if (index < 0 || index >= tokens.Length) throw new ArgumentOutOfRangeException(name);
            return tokens[index];
        }
    }

    /// <summary>Identity (category, key, tag) and definition (type, unit) of one signal.</summary>
    public sealed class TelemetrySignalDefinition
    {
        /// <summary>
        /// The array is indexed by (int)TelemetryDataType in Body and ValueSuffix, so its order
        /// must follow the enum's values.
        /// </summary>
        private static readonly string[] types = { "numero", "booleano", "texto", "estado", "json", "duracion", "momento_utc" };
        private readonly string category, key, tag, name, description, metadataJson;

        public TelemetryDataType DataType { get; private set; }
        public string Unit { get; private set; }

        public TelemetrySignalDefinition(string category, string key, TelemetryDataType dataType, string tag = null, string unit = null,
            string name = null, string description = null, string metadataJson = null)
        {
            // The type is checked first because both the unit rule and the types lookup depend on
            // a defined type.
            if (!Enum.IsDefined(typeof(TelemetryDataType), dataType)) throw new ArgumentOutOfRangeException("dataType");
            // A unit is allowed only for Number and Duration.
            if (unit != null && dataType != TelemetryDataType.Number && dataType != TelemetryDataType.Duration)
                throw new ArgumentException("Only numeric signals carry a unit.", "unit");
            this.category = TelemetryJson.Text(category, 1, 64, "category");
            this.key = TelemetryJson.Text(key, 1, 128, "key");
            this.tag = tag == null ? null : TelemetryJson.Text(tag, 1, 128, "tag");
            Unit = unit == null ? null : TelemetryJson.Text(unit, 1, 32, "unit");
            this.name = name == null ? null : TelemetryJson.Text(name, 1, 128, "name");
            this.description = description == null ? null : TelemetryJson.Text(description, 1, 512, "description");
            if (metadataJson != null && !(TelemetryJson.Parse(TelemetryJson.Text(metadataJson, 2, 2048, "metadataJson"), "metadataJson") is Dictionary<string, object>))
                throw new ArgumentException("metadataJson must be a JSON object.", "metadataJson");
            // The original string is kept and re-parsed on every Body call.
            this.metadataJson = metadataJson;
            DataType = dataType;
        }

        internal static string ValueSuffix(TelemetryDataType type)
        {
            // Splits on '_' and capitalises each part. "momento_utc" becomes "MomentoUtc" and
            // "numero" becomes "Numero".
            return string.Concat(types[(int)type].Split('_').Select(part => char.ToUpperInvariant(part[0]) + part.Substring(1)));
        }

        internal bool SameSignal(TelemetrySignalDefinition other)
        {
            // Strings are compared ordinally, and a null tag or unit matches only null. Name,
            // description and metadata are ignored.
            return category == other.category && key == other.key && tag == other.tag && DataType == other.DataType && Unit == other.Unit;
        }

        internal Dictionary<string, object> Body()
        {
            var body = new Dictionary<string, object> { { "categoria", category }, { "clave", key } };
            if (tag != null) body["tag"] = tag;
            body["tipoDato"] = types[(int)DataType];
            if (Unit != null) body["unidad"] = Unit;
            if (name != null) body["nombre"] = name;
            if (description != null) body["descripcion"] = description;
            if (metadataJson != null) body["metadatos"] = TelemetryJson.Object(metadataJson);
            return body;
        }
    }

    /// <summary>Signal definitions declared to the server with each telemetry batch.</summary>
    public sealed class TelemetrySignalCatalog
    {
        private readonly TelemetrySignalDefinition[] signals;

        public TelemetrySignalCatalog(IEnumerable<TelemetrySignalDefinition> signals)
        {
            if (signals == null) throw new ArgumentNullException("signals");
            // The sequence is copied once, so later changes to the source do not reach the
            // catalog.
            this.signals = signals.ToArray();
            // The catalog needs between 1 and 500 definitions, none of them null. Duplicates are
            // not checked.
            if (this.signals.Length < 1 || this.signals.Length > 500 || this.signals.Contains(null))
                throw new ArgumentException("A catalog holds between 1 and 500 signal definitions.", "signals");
        }

        internal Dictionary<string, object> Body()
        {
            // Each definition's body is rebuilt on every call.
            return new Dictionary<string, object> { { "senales", signals.Select(s => (object)s.Body()).ToArray() } };
        }
    }
}

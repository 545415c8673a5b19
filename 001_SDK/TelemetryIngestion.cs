using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace Jalnevex.SDK
{
    /// <summary>A leased batch: the persisted request body and the observations it carries, in order.</summary>
    public sealed class TelemetryBatch
    {
        public string RequestId { get; internal set; }
        public string Payload { get; internal set; }
        public IReadOnlyList<string> ObservationIds { get; internal set; }
        public int Count { get { return ObservationIds.Count; } }
    }

    /// <summary>Server answer to POST telemetria.</summary>
    public sealed class TelemetryIngestionResult
    {
        public string TelemetryRequestId { get; private set; }
        public string RequestId { get; private set; }
        public DateTimeOffset ReceivedAtUtc { get; private set; }
        public int Accepted { get; private set; }
        public int Rejected { get; private set; }
        public IReadOnlyList<TelemetryObservationError> Errors { get; private set; }

        public static TelemetryIngestionResult Parse(string json)
        {
            var body = TelemetryJson.Object(json);
            var result = new TelemetryIngestionResult
            {
                TelemetryRequestId = StateJson.Text(body, "telemetriaRequestId"),
                RequestId = StateJson.Text(body, "requestId"),
                ReceivedAtUtc = StateJson.Time(body, "recibidoEnUtc"),
                Accepted = Count(body, "aceptadas"),
                Rejected = Count(body, "rechazadas")
            };
            object raw;
            var errors = new List<TelemetryObservationError>();
            if (body.TryGetValue("errores", out raw) && raw != null)
            {
                // A JSON string is also IEnumerable, so it is excluded explicitly. Any other shape
                // that is not an array fails as well.
                if (!(raw is IEnumerable) || raw is string) throw StateJson.Invalid("errores");
                foreach (object item in (IEnumerable)raw)
                {
                    var error = item as Dictionary<string, object>;
                    if (error == null) throw StateJson.Invalid("errores");
                    errors.Add(new TelemetryObservationError(error));
                }
            }
            // An absent or null "errores" gives an empty list, so a response that reports
            // rejections without listing them is refused. The list must hold exactly one entry per
            // rejected observation.
            if (errors.Count != result.Rejected) throw StateJson.Invalid("errores");
            result.Errors = errors.AsReadOnly();
            return result;
        }

        private static int Count(Dictionary<string, object> body, string key)
        {
            long value = StateJson.Integer(body, key, 0);
            // Counts above 500 are refused, which also keeps the cast to int in range.
            if (value > 500) throw StateJson.Invalid(key);
            return (int)value;
        }
    }

    /// <summary>Server rejection of one observation of a batch, by its position in "observaciones".</summary>
    public sealed class TelemetryObservationError
    {
        private readonly Dictionary<string, object> body = new Dictionary<string, object>();

        public int Index { get; private set; }

        internal TelemetryObservationError(Dictionary<string, object> value)
        {
            long index = StateJson.Integer(value, "indice", 0);
            // Indices must stay below 500, which also keeps the cast to int in range.
            if (index >= 500) throw StateJson.Invalid("indice");
            Index = (int)index;
            // Only indice, code and message are kept. Any other field of the server object is
            // dropped.
            body["indice"] = Index;
            body["code"] = TelemetryJson.Text(StateJson.Text(value, "code"), 1, 80, "code");
            object message;
            // The message is optional and may be empty. A null message is left out rather than
            // stored.
            if (value.TryGetValue("message", out message) && message != null)
                body["message"] = TelemetryJson.Text(StateJson.Text(value, "message"), 0, 512, "message");
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the stored error.
        /// </summary>
        internal Dictionary<string, object> Body() { return new Dictionary<string, object>(body); }
    }

    internal static class TelemetryJson
    {
        /// <summary>
        /// A fresh serializer is made per call. The maximum length lifts the library's default size
        /// limit for both reading and writing JSON.
        /// </summary>
        private static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        internal static string Serialize(object value) { return Serializer().Serialize(value); }

        internal static object Parse(string json, string name)
        {
            // Parse failures come back as an ArgumentException named after the caller's argument,
            // so bad input reads as a bad parameter.
            try { return Serializer().DeserializeObject(json); }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { throw new ArgumentException("Invalid JSON.", name, ex); }
        }

        internal static Dictionary<string, object> Object(string json)
        {
            Dictionary<string, object> value = null;
            // Malformed JSON and well-formed non-objects such as arrays, scalars or null all end
            // in the same InvalidDataException.
            try { value = Serializer().DeserializeObject(json) as Dictionary<string, object>; }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { }
            if (value == null) throw new InvalidDataException("A JSON object is required.");
            return value;
        }

        internal static string RequiredString(Dictionary<string, object> body, string key)
        {
            object value;
            // A present null or a value of another type counts as missing.
            if (!body.TryGetValue(key, out value) || !(value is string)) throw new InvalidDataException("Missing telemetry field: " + key);
            return (string)value;
        }

        internal static void Optional(Dictionary<string, object> body, string key, string value, int maximum)
        {
            // Null means the key is omitted. An empty string is rejected rather than omitted.
            if (value != null) body[key] = Text(value, 1, maximum, key);
        }

        internal static string Utc(DateTimeOffset value)
        {
            // The value is converted to UTC first and always printed with seven fractional digits.
            // For example, 10:00 at offset +02:00 becomes 08:00:00.0000000Z.
            return value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
        }

        internal static string Text(string value, int minimum, int maximum, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            // The ++i inside the condition consumes the low half of a valid pair. A lone low
            // surrogate throws, and so does a high one at the end or before a character that is
            // not a low surrogate.
            for (int i = 0; i < value.Length; i++)
                if (char.IsSurrogate(value[i]) && !(char.IsHighSurrogate(value[i]) && i + 1 < value.Length && char.IsLowSurrogate(value[++i])))
                    throw new ArgumentException("Text contains an unpaired surrogate.", name);
            // The bounds apply to ContractText.Length, not to the UTF-16 string length.
            int length = ContractText.Length(value);
            if (length < minimum || length > maximum)
                throw new ArgumentException("Text must contain between " + minimum + " and " + maximum + " characters.", name);
            return value;
        }
    }
}

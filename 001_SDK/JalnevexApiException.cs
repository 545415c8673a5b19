/*
 * Turns an HTTP error status and its parsed JSON body into a JalnevexApiException, so that a bad
 * body never escapes as a different error. FromResponse first copies the text fields it can read
 * loosely, then checks the body strictly. When a check throws InvalidOperationException or
 * ArgumentException, the exception is kept but flagged as malformed, and its action and version
 * are cut back to values that pass. Validation stays an empty read-only list unless the strict
 * pass accepts the details.
 */
namespace Jalnevex.SDK {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>Error returned by the Jalnevex API.</summary>
    public sealed class JalnevexApiException : Exception {
        /// <summary>HTTP response status code.</summary>
        public int StatusCode { get; private set; }
        /// <summary>Stable backend error code, when available.</summary>
        public string Code { get; private set; }
        /// <summary>Stable backend recovery action, when available.</summary>
        public string Action { get; private set; }
        /// <summary>Semantic version reported by the backend, when applicable.</summary>
        public string CurrentVersion { get; private set; }
        /// <summary>Safe API diagnostic correlation identifier, when available.</summary>
        public string RequestId { get; private set; }
        /// <summary>Safe API message. Server details are intentionally excluded from ToString.</summary>
        public string ServerMessage { get; private set; }
        /// <summary>UTC expiry reported for a quarantined device.</summary>
        public DateTimeOffset? QuarantineUntilUtc { get; private set; }
        /// <summary>Field-level validation errors returned by the API.</summary>
        public IReadOnlyList<JalnevexValidationError> Validation { get; private set; }
        /// <summary>True when the API error response did not match the expected format.</summary>
        public bool HasMalformedResponse { get; private set; }

        /// <summary>
        /// The message holds only the numeric status, so server text never reaches it. Validation
        /// starts as an empty read-only list, so callers never see null.
        /// </summary>
        internal JalnevexApiException(int status, string code, string action, string currentVersion = null)
            : base("Jalnevex API returned HTTP " + status + ".") {
            StatusCode = status; Code = code; Action = action; CurrentVersion = currentVersion;
            Validation = new ReadOnlyCollection<JalnevexValidationError>(new List<JalnevexValidationError>());
        }

        /// <summary>
        /// When requireValidation is set, a body without a validation member counts as malformed.
        /// The method returns the exception and does not throw it.
        /// </summary>
        internal static JalnevexApiException FromResponse(int status, Dictionary<string, object> response, bool requireValidation = false) {
            // These loose reads run before any check, so the code, action, version, request id and
            // message survive even when the strict pass below fails.
            var error = new JalnevexApiException(status, OptionalText(response, "code"), OptionalText(response, "action"), OptionalText(response, "currentVersion"));
            error.RequestId = OptionalText(response, "requestId"); error.ServerMessage = OptionalText(response, "message");
            try {
                // A null body goes down the same malformed path and does not fail as a null
                // reference.
                if (response == null) throw StateJson.Invalid("error");
                StateJson.Fields(response, "ok", "requestId", "code", "message", "action", "cuarentenaHastaUtc", "validation", "currentVersion");
                // An error body that claims ok is true contradicts itself and is treated as
                // malformed.
                if (StateJson.Boolean(response, "ok")) throw StateJson.Invalid("ok");
                StateJson.Text(response, "requestId"); StateJson.Text(response, "code"); StateJson.Text(response, "message");
                object action;
                // Action may be absent or null; only a present, non-null value must be one of the
                // three listed values.
                if (response.TryGetValue("action", out action) && action != null)
                    StateJson.Choice(response, "action", "continue", "login_required", "login_again");
                object version;
                if (response.TryGetValue("currentVersion", out version)) DdnsJson.ValidateVersion(StateJson.Text(response, "currentVersion"));
                if (requireValidation && !response.ContainsKey("validation")) throw StateJson.Invalid("validation");
                object quarantine;
                // QuarantineUntilUtc is filled from cuarentenaHastaUtc only when that member is
                // present and not null.
                if (response != null && response.TryGetValue("cuarentenaHastaUtc", out quarantine) && quarantine != null)
                    error.QuarantineUntilUtc = StateJson.Time(response, "cuarentenaHastaUtc");
                object validation;
                if (response.TryGetValue("validation", out validation)) {
                    // Validation must be an array of objects, each with field and message.
                    // Anything else marks the body malformed. Validation is replaced only after
                    // the whole array passes, so a failure part way leaves the empty list.
                    var details = validation as object[];
                    if (details == null) throw new InvalidOperationException("Invalid API validation details.");
                    var errors = new List<JalnevexValidationError>();
                    foreach (var item in details) {
                        var detail = item as Dictionary<string, object>; if (detail == null) throw new InvalidOperationException("Invalid API validation detail.");
                        StateJson.Fields(detail, "field", "message");
                        errors.Add(new JalnevexValidationError(StateJson.Text(detail, "field"), StateJson.Text(detail, "message")));
                    }
                    error.Validation = errors.AsReadOnly();
                }
            } catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException) {
                error.HasMalformedResponse = true;
                // On a malformed body, the action kept from the loose read is dropped unless it is
                // a known value; for example "retry" becomes null.
                if (error.Action != "continue" && error.Action != "login_required" && error.Action != "login_again") error.Action = null;
                try {
                    // The version is handled the same way: a value that fails
                    // DdnsJson.ValidateVersion is cleared instead of being passed to callers.
                    if (error.CurrentVersion != null)
                        DdnsJson.ValidateVersion(error.CurrentVersion);
                } catch (ArgumentException) {
                    error.CurrentVersion = null;
                }
            }
            return error;
        }
        private static string OptionalText(Dictionary<string, object> response, string field) {
            // A value that is not a string reads as null, so a numeric code of 5 gives a null
            // Code.
            object value; return response != null && response.TryGetValue(field, out value) ? value as string : null;
        }
    }

    /// <summary>Field-level API validation error.</summary>
    public sealed class JalnevexValidationError {
        /// <summary>Invalid request field name.</summary>
        public string Field { get; private set; }
        /// <summary>Validation message, safe for logs.</summary>
        public string Message { get; private set; }
        internal JalnevexValidationError(string field, string message) { Field = field; Message = message; }
    }
}

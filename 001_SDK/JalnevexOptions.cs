/*
 * Holds the settings a device is provisioned with and turns them into a checked, normalized copy
 * for the SDK. CopyAndValidate tests each setting against its allowed range and throws
 * ArgumentException or ArgumentOutOfRangeException at the first failure. It then returns a new
 * instance whose BaseUrl ends in a single slash. The telemetry buffer is checked against that
 * normalized URL and the agent Guid, and the buffer and catalog objects are placed in the copy as
 * they are.
 */
namespace Jalnevex.SDK {
    using System;

    /// <summary>Provisioned device configuration.</summary>
    public sealed class JalnevexOptions {
        /// <summary>HTTP(S) service URL, with or without trailing slash.</summary>
        public string BaseUrl { get; set; }
        /// <summary>Non-empty Guid assigned during provisioning.</summary>
        public Guid AgentGuid { get; set; }
        /// <summary>Persistent secret between 32 and 256 characters.</summary>
        public string AgentSecret { get; set; }
        /// <summary>Optional hostname, at most 255 characters.</summary>
        public string Hostname { get; set; } = Environment.MachineName;
        /// <summary>Optional visible SDK/runtime version.</summary>
        public string AgentVersion { get; set; } = "SDK C# 1.0.2";
        /// <summary>Optional heartbeat cadence; null uses the server recommendation.</summary>
        public TimeSpan? HeartbeatInterval { get; set; }
        /// <summary>Per-request cancellation timeout.</summary>
        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(30);
        /// <summary>Upper wait for optional heartbeat state.</summary>
        public TimeSpan HeartbeatFamilyProbeTimeout { get; set; } = TimeSpan.FromSeconds(2);
        /// <summary>Optional durable telemetry ownership.</summary>
        public DurableTelemetryBuffer TelemetryBuffer { get; set; }
        /// <summary>1-500 readings per HTTP request.</summary>
        public int TelemetryBatchSize { get; set; } = 100;
        /// <summary>Telemetry send interval, at least 100 ms.</summary>
        public TimeSpan TelemetrySendInterval { get; set; } = TimeSpan.FromSeconds(1);
        /// <summary>Optional notifications emitted after committed structured reading.</summary>
        public TelemetrySignalCatalog TelemetryCatalog { get; set; }

        /// <summary>
        /// Later changes to this instance do not reach the returned copy, except through the buffer
        /// and catalog objects the two share.
        /// </summary>
        internal JalnevexOptions CopyAndValidate() {
            Uri uri;
            // Query, fragment and user info are rejected so that the URL works as a plain base;
            // both http and https are accepted.
            if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out uri) || (uri.Scheme != "https" && uri.Scheme != "http") ||
                uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.UserInfo.Length != 0)
                throw new ArgumentException("BaseUrl must be an absolute HTTP(S) URL without credentials, query or fragment.");
            if (AgentGuid == Guid.Empty) throw new ArgumentException("AgentGuid is required.");
            // Lengths are measured through ContractText.Length. The secret is checked for null
            // first, while a null Hostname or AgentVersion simply skips its limit.
            if (AgentSecret == null || ContractText.Length(AgentSecret) < 32 || ContractText.Length(AgentSecret) > 256)
                throw new ArgumentException("AgentSecret must contain between 32 and 256 characters.");
            if (Hostname != null && ContractText.Length(Hostname) > 255) throw new ArgumentException("Hostname is too long.");
            if (AgentVersion != null && ContractText.Length(AgentVersion) > 80) throw new ArgumentException("AgentVersion is too long.");
            // The upper bound is int.MaxValue milliseconds, about 24.8 days. A heartbeat of 500 ms
            // fails the one-second floor.
            if (HeartbeatInterval != null && (HeartbeatInterval.Value.TotalSeconds < 1 || HeartbeatInterval.Value.TotalMilliseconds > int.MaxValue))
                throw new ArgumentOutOfRangeException("HeartbeatInterval");
            if (RequestTimeout.TotalMilliseconds < 1 || RequestTimeout.TotalMilliseconds > int.MaxValue) throw new ArgumentOutOfRangeException("RequestTimeout");
            if (HeartbeatFamilyProbeTimeout.TotalMilliseconds < 1 || HeartbeatFamilyProbeTimeout.TotalMilliseconds > int.MaxValue) throw new ArgumentOutOfRangeException("HeartbeatFamilyProbeTimeout");
            if (TelemetryBatchSize < 1 || TelemetryBatchSize > 500) throw new ArgumentOutOfRangeException("TelemetryBatchSize");
            if (TelemetrySendInterval.TotalMilliseconds < 100 || TelemetrySendInterval.TotalMilliseconds > int.MaxValue) throw new ArgumentOutOfRangeException("TelemetrySendInterval");
            if (TelemetryBuffer != null) TelemetryBuffer.ValidateIdentity(uri.AbsoluteUri.TrimEnd('/') + "/", AgentGuid);
            return new JalnevexOptions { BaseUrl = uri.AbsoluteUri.TrimEnd('/') + "/", AgentGuid = AgentGuid, AgentSecret = AgentSecret, Hostname = Hostname,
                AgentVersion = AgentVersion, HeartbeatFamilyProbeTimeout = HeartbeatFamilyProbeTimeout, HeartbeatInterval = HeartbeatInterval, RequestTimeout = RequestTimeout, TelemetryBuffer = TelemetryBuffer,
                TelemetryBatchSize = TelemetryBatchSize, TelemetrySendInterval = TelemetrySendInterval, TelemetryCatalog = TelemetryCatalog };
        }
    }
}

namespace Jalnevex.SDK {
    /// <summary>Queue capacity behavior when accepting a new signal.</summary>
#pragma warning disable 1591
    public enum QueueOverflowPolicy { RejectIncoming, DropOldestLowerPriority }
    /// <summary>Connection status reported by the SDK.</summary>
    public enum JalnevexStatus { Connecting, Connected, HeartbeatAccepted, Retrying, Stopped, Faulted,
        /// <summary>
        /// Values take implicit integers from zero in declaration order, so new statuses belong at
        /// the end. Reordering would change the numbers behind existing members. The same holds for
        /// SignalPriority, whose order the queue compares numerically, with Low lowest.
        /// </summary>
        ConfigurationApplied, SessionRenewed, RequestRejected, HeartbeatRejected, SessionLost, AuthenticationSuspended }
    /// <summary>Non-secret status failure category.</summary>
    public enum JalnevexFailureReason { NetworkUnavailable, RequestTimeout, ServerUnavailable, RateLimited, RequestRejected, SessionRejected, SessionExpired }
    /// <summary>Queued signal delivery priority.</summary>
    public enum SignalPriority { Low, Normal, High }
    /// <summary>Native telemetry data type.</summary>
    public enum TelemetryDataType { Number, Boolean, Text, State, Json, Duration, UtcMoment }
    /// <summary>Incremental or full delivery outcome.</summary>
    public enum TelemetryDeliveryStatus { Confirmed, PartiallyRejected, Rejected, Retrying, Paused, Resumed }
    /// <summary>Origin of a telemetry reading.</summary>
    public enum TelemetryOrigin { Direct, Calculated, Forwarded, Manual, Unknown }
    /// <summary>Telemetry reading quality.</summary>
    public enum TelemetryQuality { Valid, Partial, Estimated, Stale, ReadError, Unknown }
    /// <summary>Operational severity under the reading context.</summary>
    public enum TelemetrySeverity { Info, Warning, Critical, Unknown }
#pragma warning restore 1591
}

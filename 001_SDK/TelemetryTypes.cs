/*
 * Defines result types with internal setters, so only this assembly fills them: a rejected
 * observation with payload, priority and rejection JSON, and a local signal with its definition
 * and server-confirmation flag.
 */
namespace Jalnevex.SDK
{
    public sealed class RejectedTelemetryObservation
    {
        public string ObservationId { get; internal set; }
        public string Payload { get; internal set; }
        public SignalPriority Priority { get; internal set; }
        public string RejectionJson { get; internal set; }
    }

    public sealed class LocalTelemetrySignal
    {
        public TelemetrySignalDefinition Definition { get; internal set; }
        public bool ConfirmedByServer { get; internal set; }
    }
}

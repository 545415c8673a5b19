/*
 * Event data for one telemetry batch delivery: status, batch request id, accepted and rejected
 * counts and any error, set only within the SDK assembly.
 */
using System;
using System.Net.Http;

namespace Jalnevex.SDK
{
    public sealed class TelemetryDeliveryEventArgs : EventArgs
    {
        public TelemetryDeliveryStatus Status { get; internal set; }
        public string BatchRequestId { get; internal set; }
        public int Accepted { get; internal set; }
        public int Rejected { get; internal set; }
        public Exception Error { get; internal set; }
    }
}

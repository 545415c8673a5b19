/*
 * Holds the settings and result types for a telemetry buffer. The options give a storage
 * directory, server base URL and agent GUID, with default caps of 10,000 observations and 16 MiB
 * of payload.
 */
using System;
using Microsoft.Data.Sqlite;

namespace Jalnevex.SDK
{
    public sealed class TelemetryBufferOptions
    {
        public string DirectoryPath { get; set; }

        public int MaxObservations { get; set; } = 10000;
        public long MaxPayloadBytes { get; set; } = 16L * 1024 * 1024;

        public string BaseUrl { get; set; }
        public Guid AgentGuid { get; set; }
    }

    public sealed class TelemetryEnqueueResult
    {
        public bool Accepted { get; internal set; }
        public string ObservationId { get; internal set; }
        public string RejectionReason { get; internal set; }
    }

    public sealed class TelemetryBufferStatistics
    {
        public long Pending { get; internal set; }
        public long Batched { get; internal set; }
        public long Rejected { get; internal set; }
        public long PayloadBytes { get; internal set; }
        /// <summary>
        /// Total is recomputed on each read as Pending plus Batched plus Rejected.
        /// </summary>
        public long Total { get { return Pending + Batched + Rejected; } }
    }
}

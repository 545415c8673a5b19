using System;

namespace Jalnevex.SDK {
    /// <summary>Non-secret status emitted by the SDK.</summary>
    public sealed class JalnevexStatusEventArgs : EventArgs {
        /// <summary>Status category.</summary>
        public JalnevexStatus Status { get; private set; }
        /// <summary>Monotonic heartbeat sequence when applicable.</summary>
        public long? HeartbeatSequence { get; private set; }
        /// <summary>Last HTTP status code when applicable.</summary>
        public int? HttpStatusCode { get; private set; }
        /// <summary>Server recommendation when present.</summary>
        public TimeSpan? RecommendedHeartbeatInterval { get; private set; }
        /// <summary>Actual loop interval when present.</summary>
        public TimeSpan? HeartbeatInterval { get; private set; }
        /// <summary>Next implicit session renewal when present.</summary>
        public TimeSpan? NextSessionRenewalIn { get; private set; }
        /// <summary>Stable non-secret failure category when present.</summary>
        public JalnevexFailureReason? FailureReason { get; private set; }
        /// <summary>Non-secret operation name when applicable.</summary>
        public string Operation { get; private set; }

        /// <summary>
        /// Every detail except status defaults to null, so each status sets only the fields that
        /// apply. Private setters make instances immutable after construction.
        /// </summary>
        internal JalnevexStatusEventArgs(JalnevexStatus status, long? sequence = null, int? httpStatus = null, TimeSpan? recommendedHeartbeat = null,
            TimeSpan? heartbeat = null, TimeSpan? renewal = null, JalnevexFailureReason? failureReason = null,
            string operation = null) {
            Status = status; HeartbeatSequence = sequence; HttpStatusCode = httpStatus; RecommendedHeartbeatInterval = recommendedHeartbeat;
            HeartbeatInterval = heartbeat; NextSessionRenewalIn = renewal; FailureReason = failureReason; Operation = operation;
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
#pragma warning disable 1591

namespace Jalnevex.SDK
{
    /// <summary>One active agent declaration resolved from a closed server-defined code; unknown codes are rejected.</summary>
    public sealed class AgentDeclaredCapability
    {
        /// <summary>Canonical capability code copied from the server response.</summary>
        public string Code { get; private set; }

        /// <summary>True only when the server currently authorizes exercising this capability.</summary>
        public bool Enabled { get; private set; }

        /// <summary>Bounded server description copied exactly; null when the server returned null.</summary>
        public string Description { get; private set; }

        /// <summary>
        /// Accepted codes are exactly the seven values passed to Choice; the description is read
        /// with a 255 limit and may be null.
        /// </summary>
        internal AgentDeclaredCapability(Dictionary<string, object> value)
        {
            StateJson.Fields(value, "codigo", "habilitada", "descripcion");
            Code = StateJson.Choice(value, "codigo", "heartbeat", "session_refresh", "effective_configuration", "telemetry", "logs", "commands", "dynamic_dns");
            Enabled = StateJson.Boolean(value, "habilitada");
            Description = StateJson.NullableText(value, "descripcion", 255);
        }
    }
    /// <summary>Server-declared heartbeat, grace, session and refresh lifetimes for one agent.</summary>
    public sealed class AgentLifePolicy
    {
        /// <summary>Official heartbeat period in seconds; no SDK-side override or shortening is performed.</summary>
        public long HeartbeatIntervalSeconds { get; private set; }

        /// <summary>Grace accepted by the server before missed heartbeats degrade; copied without modification.</summary>
        public long HeartbeatGraceSeconds { get; private set; }

        /// <summary>Session lifetime in seconds declared by the server for agent operations.</summary>
        public long SessionTtlSeconds { get; private set; }

        /// <summary>Server-declared lookahead in seconds for proactive refresh; the caller decides when to invoke it.</summary>
        public long RefreshBeforeSeconds { get; private set; }

        internal AgentLifePolicy(Dictionary<string,object> value)
        {
            StateJson.Fields(value, "heartbeatIntervalSeconds", "heartbeatGraceSeconds", "sessionTtlSeconds", "refreshBeforeSeconds");
            // All four lifetimes are read with the same bound argument of 1 and are not compared
            // with each other. A refresh lookahead longer than the session TTL, or a grace longer
            // than the interval, passes unchanged.
            HeartbeatIntervalSeconds = StateJson.Integer(value, "heartbeatIntervalSeconds", 1);
            HeartbeatGraceSeconds = StateJson.Integer(value, "heartbeatGraceSeconds", 1);
            SessionTtlSeconds = StateJson.Integer(value, "sessionTtlSeconds", 1);
            RefreshBeforeSeconds = StateJson.Integer(value, "refreshBeforeSeconds", 1);
        }
    }
    /// <summary>Current agent session and server capability declaration; capabilities remain ready to authorize later calls.</summary>
    public sealed class AgentConfiguration
    {
        /// <summary>Opaque current configuration revision; a new value means supported fields may have changed.</summary>
        public string Revision { get; private set; }

        /// <summary>Opaque policy revision; compare separately from session refresh to detect effective policy drift.</summary>
        public string PolicyRevision { get; private set; }

        /// <summary>Case-sensitive map from each declared capability code to its enabled flag.</summary>
        public IReadOnlyDictionary<string,bool> Capabilities { get; private set; }

        /// <summary>UTC generation time reported by the server for this snapshot.</summary>
        public DateTimeOffset GeneratedAtUtc { get; private set; }

        /// <summary>Server-defined heartbeat, grace, session and refresh lifetimes copied without SDK policy invention.</summary>
        public AgentLifePolicy LifePolicy { get; private set; }

        /// <summary>Complete ordered declarations with their descriptions, as returned by the server.</summary>
        public IReadOnlyList<AgentDeclaredCapability> DeclaredCapabilities { get; private set; }

        /// <summary>
        /// ReadOnlyDictionary wraps the given dictionary without copying it, so the caller must not
        /// keep mutating it afterwards.
        /// </summary>
        internal AgentConfiguration(string revision, string policyRevision, Dictionary<string,bool> capabilities) { Revision = revision; PolicyRevision = policyRevision; Capabilities = new System.Collections.ObjectModel.ReadOnlyDictionary<string,bool>(capabilities); }
        /// <summary>
        /// Unknown codes and declared-but-disabled codes both return false. Matching is ordinal and
        /// case-sensitive, and a null code throws from TryGetValue.
        /// </summary>
        public bool IsEnabled(string capability) { bool enabled; return Capabilities.TryGetValue(capability, out enabled) && enabled; }
        internal static AgentConfiguration Parse(Dictionary<string, object> value)
        {
            StateJson.Fields(value, "revisionConfiguracion", "revisionPolitica", "generadaEnUtc", "politicaVida", "capacidades");
            // The empty map is a placeholder that is replaced below; if any later read throws, no
            // partly built configuration is returned.
            var parsed = new AgentConfiguration(StateJson.NullableText(value, "revisionConfiguracion", 120), StateJson.NullableText(value, "revisionPolitica", 120), new Dictionary<string,bool>(StringComparer.Ordinal));
            parsed.GeneratedAtUtc = StateJson.Time(value, "generadaEnUtc");
            parsed.LifePolicy = new AgentLifePolicy(StateJson.Object(value, "politicaVida"));
            // capacidades must be present and be a JSON array. An empty array yields a
            // configuration where every IsEnabled call returns false.
            object itemsObj; if (!value.TryGetValue("capacidades", out itemsObj) || !(itemsObj is object[])) throw StateJson.Invalid("capacidades");
            var capabilities = new Dictionary<string,bool>(StringComparer.Ordinal); var items = new List<AgentDeclaredCapability>();
            // A repeated code keeps both entries in DeclaredCapabilities, but the map holds the
            // enabled flag of the last one.
            foreach (var raw in (object[])itemsObj) { var item=raw as Dictionary<string,object>; if (item==null) throw StateJson.Invalid("capacidades"); var c=new AgentDeclaredCapability(item); items.Add(c); capabilities[c.Code]=c.Enabled; }
            parsed.Capabilities = new System.Collections.ObjectModel.ReadOnlyDictionary<string,bool>(capabilities);
            parsed.DeclaredCapabilities = items.AsReadOnly();
            return parsed;
        }
    }
    /// <summary>
    /// Keeps one local owner per server URL and agent. The returned stream holds the lock until the
    /// caller disposes it, and the lock file stays on disk afterwards.
    /// </summary>
    internal static class AgentInstanceLock
    {
        internal static FileStream Acquire(string baseUrl, Guid guid)
        {
            // The newline separator keeps URL and GUID from running together. Any URL length maps
            // to a 64-character upper-case hex file name. URL text is not normalized, so
            // differently written URLs get different locks.
            string digest; using(var sha=SHA256.Create()) digest=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(baseUrl+"\n"+guid.ToString("D")))).Replace("-","");
            var directory=Path.Combine(Path.GetTempPath(),"JalnevexSDK","agents"); Directory.CreateDirectory(directory);
            // FileShare.None is the lock itself. Win32 errors 32 (sharing violation) and 33 (lock
            // violation) mean another handle is open; other IO errors propagate unchanged.
            try { return new FileStream(Path.Combine(directory,digest+".lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); }
            catch (IOException exception) { var error=exception.HResult&0xFFFF; if (error==32 || error==33) throw new InvalidOperationException("Another local client already owns this agent and server URL.",exception); throw; }
        }
    }
    internal sealed class AgentRunIdentity
    {
        /// <summary>
        /// Process-wide and never pruned. Every client in this process for the same URL and agent
        /// shares one BootId, clock and heartbeat sequence.
        /// </summary>
        private static readonly ConcurrentDictionary<string,AgentRunIdentity> runs=new ConcurrentDictionary<string,AgentRunIdentity>();
        internal readonly string BootId=Guid.NewGuid().ToString("D");
        internal readonly Stopwatch Clock=Stopwatch.StartNew();
        private long lastSequence=-1;
        /// <summary>
        /// The compare-and-swap loop gives each caller a distinct, increasing value across threads,
        /// starting at 0. At long.MaxValue it throws rather than wrap to a negative number.
        /// </summary>
        internal long NextSequence()
        {
            long seen;
            do {
                seen=Interlocked.Read(ref lastSequence);
                if (seen==long.MaxValue) throw new InvalidOperationException("Heartbeat sequence exhausted Int64; refusing to wrap the sequence.");
            } while (Interlocked.CompareExchange(ref lastSequence,seen+1,seen)!=seen);
            return seen+1;
        }
        internal static AgentRunIdentity For(string url, Guid guid)
        {
            // Under contention GetOrAdd may run the factory more than once, but only one instance
            // is stored and returned to every caller.
            return runs.GetOrAdd(url+"\n"+guid.ToString("D"), delegate(string _) { return new AgentRunIdentity(); });
        }
    }
    internal static class RetryPolicy
    {
        /// <summary>
        /// baseDelay is scaled by a factor in [0.8, 1.2] and capped at 30 s. A retry-after, clamped
        /// to 0..86400, acts as a floor and may exceed that cap. Example: base 10 with jitter 0.5
        /// gives 10; base 40 gives 30; retry-after 45 gives 45.
        /// </summary>
        internal static double DelaySeconds(double baseDelay, double retryAfterSeconds=0)
        {
            var random=new byte[4]; double jitter;
            using(var generator=RandomNumberGenerator.Create()) generator.GetBytes(random);
            // Dividing by UInt32.MaxValue maps the random word onto [0, 1] inclusive.
            jitter=BitConverter.ToUInt32(random,0)/4294967295.0;
            return Math.Max(Math.Min(30,baseDelay*(0.8+0.4*jitter)),Math.Max(0,Math.Min(86400,retryAfterSeconds)));
        }
    }
    /// <summary>Options for the local durable signal queue; the directory must be local trusted storage.</summary>
    public sealed class SignalQueueOptions
    {
        /// <summary>Maximum admitted items; capacity is checked before persistence; defaults to 10000.</summary>
        public int MaxItems { get; set; } = 10000;

        /// <summary>Maximum sum of admitted UTF-8 payload bytes; defaults to 16777216.</summary>
        public long MaxPayloadBytes { get; set; } = 16777216L;

        /// <summary>Local directory containing the queue database; no remote credential or account lock is needed.</summary>
        public string DirectoryPath { get; set; }

        /// <summary>Behavior when capacity is exhausted: reject or evict lower priority/oldest lower-priority signals.</summary>
        public QueueOverflowPolicy OverflowPolicy { get; set; }
    }

    /// <summary>Result of local enqueue admission; capacity checking precedes any partial transaction.</summary>
    public sealed class SignalEnqueueResult
    {
        /// <summary>True when this signal was persisted; otherwise Payload/Priority were not modified and no item was stored.</summary>
        public bool Accepted { get; internal set; }

        /// <summary>Stable lower-case local identifier; null when admission was rejected before persistence.</summary>
        public string Id { get; internal set; }

        /// <summary>Previously queued identifiers displaced to admit this item; this does not report external delivery.</summary>
        public IReadOnlyList<string> DroppedIds { get; internal set; }
    }

    /// <summary>Immutable local queue head; FIFO order within a priority is signal arrival sequence.</summary>
    public sealed class QueuedSignal
    {
        /// <summary>Stable lower-case local identifier of the peeked item.</summary>
        public string Id { get; internal set; }

        /// <summary>UTF-8 text supplied at admission; peeking does not dequeue or deliver it.</summary>
        public string Payload { get; internal set; }

        /// <summary>Popping selects the highest valid priority; do not represent operating modes as priorities.</summary>
        public SignalPriority Priority { get; internal set; }
    }
}

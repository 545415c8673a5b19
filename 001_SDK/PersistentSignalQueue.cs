/*
 * Keeps signal payloads in a JSON journal, signals.json, that survives restarts. A queue.lock file
 * stays open without sharing for the queue's lifetime, so a second opener of the same directory
 * fails. Every change runs under gate: it builds a new list, writes it through Save, and only then
 * replaces the list in memory, so a failed write leaves memory matching the file. Callers enqueue
 * signals, take the next one with TryLease, then finish it with Acknowledge to remove it or
 * Release to return it; only one lease exists at a time.
 */
namespace Jalnevex.SDK {
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Collections.Generic;
    using System.Web.Script.Serialization;

    /// <summary>Restart-safe bounded queue with cross-process ownership and single active leases.</summary>
    public sealed class PersistentSignalQueue : IDisposable {
        private readonly FileStream ownership; private readonly object gate = new object(); private readonly string path;
        private readonly int maxItems; private readonly long maxBytes; private readonly QueueOverflowPolicy overflow;
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private List<Entry> entries; private bool disposed;
        /// <summary>Creates/opens the queue and requeues any abandoned lease.</summary>
        public PersistentSignalQueue(SignalQueueOptions options) {
            if (options == null) throw new ArgumentNullException("options");
            if (string.IsNullOrWhiteSpace(options.DirectoryPath)) throw new ArgumentException("A queue directory is required.");
            if (options.MaxItems < 1 || options.MaxPayloadBytes < 1) throw new ArgumentOutOfRangeException("options");
            if (!Enum.IsDefined(typeof(QueueOverflowPolicy), options.OverflowPolicy)) throw new ArgumentOutOfRangeException("options");
            maxItems = options.MaxItems; maxBytes = options.MaxPayloadBytes; overflow = options.OverflowPolicy;
            var directory = Path.GetFullPath(options.DirectoryPath); Directory.CreateDirectory(directory);
            path = Path.Combine(directory, "signals.json");
            ownership = new FileStream(Path.Combine(directory, "queue.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // If loading or saving fails, the lock file is closed before the exception is
            // rethrown, so the directory is not left locked.
            try {
                // The journal is refused with InvalidDataException if it is null, has an entry
                // missing its id or payload, has an undefined priority or a negative sequence, or
                // repeats an id or a sequence. The file itself is left untouched.
                entries = File.Exists(path) ? serializer.Deserialize<List<Entry>>(File.ReadAllText(path, Encoding.UTF8)) : new List<Entry>();
                if (entries == null || entries.Any(e => e == null || string.IsNullOrEmpty(e.Id) || e.Payload == null ||
                    !Enum.IsDefined(typeof(SignalPriority), e.Priority) || e.Sequence < 0) || entries.Select(e => e.Id).Distinct().Count() != entries.Count ||
                    entries.Select(e => e.Sequence).Distinct().Count() != entries.Count)
                    throw new InvalidDataException("Invalid queue journal; existing data was preserved.");
                // Any lease left over from an earlier run is set back to waiting and written out,
                // so that signal can be leased again.
                foreach (var entry in entries) entry.Leased = false;
                Save(entries);
            } catch { ownership.Dispose(); throw; }
        }
        /// <summary>Number of stored signals.</summary>
        public int Count { get { lock (gate) { EnsureOpen(); return entries.Count; } } }
        /// <summary>Adds backend-stamped JSON. Signals of equal priority are kept in FIFO order.</summary>
#pragma warning disable 1591
        public SignalEnqueueResult Enqueue(string payload, SignalPriority priority = SignalPriority.Normal) {
            if (payload == null) throw new ArgumentNullException("payload");
            if (!Enum.IsDefined(typeof(SignalPriority), priority)) throw new ArgumentOutOfRangeException("priority");
            lock (gate) {
                EnsureOpen();
                var size = Encoding.UTF8.GetByteCount(payload);
                var dropped = new List<string>();
                var result = new SignalEnqueueResult { DroppedIds = dropped.AsReadOnly() };
                // A payload larger than the whole byte budget is refused at once, with nothing
                // dropped; Accepted is set only on the success path.
                if (size > maxBytes) return result;
                var updated = new List<Entry>(entries);
                var total = updated.Sum(e => (long)Encoding.UTF8.GetByteCount(e.Payload));
                if (overflow == QueueOverflowPolicy.DropOldestLowerPriority) {
                    // Only unleased entries of strictly lower priority may be dropped, lowest
                    // priority first and then oldest. Example: with maxItems 3 holding Low seq 0,
                    // Normal seq 1 and Low seq 2, enqueuing a High signal removes Low seq 0; the
                    // count is then 2 and the loop stops.
                    foreach (var candidate in entries.Where(e => !e.Leased && e.Priority < priority).OrderBy(e => e.Priority).ThenBy(e => e.Sequence)) {
                        if (updated.Count < maxItems && total + size <= maxBytes) break;
                        updated.Remove(candidate); total -= Encoding.UTF8.GetByteCount(candidate.Payload); dropped.Add(candidate.Id);
                    }
                }
                // If dropping did not make room, the drop list is emptied and nothing is saved, so
                // no entry is lost for a signal that is refused anyway.
                if (updated.Count >= maxItems || total + size > maxBytes) { dropped.Clear(); return result; }
                var entry = new Entry { Id = Guid.NewGuid().ToString("D"), Payload = payload, Priority = priority,
                    Sequence = entries.Count == 0 ? 0 : checked(entries.Max(e => e.Sequence) + 1) };
                updated.Add(entry); Save(updated); entries = updated; result.Accepted = true; result.Id = entry.Id; return result;
            }
        }
        /// <summary>Leases the highest priority, oldest signal. False while another lease is active.</summary>
        public bool TryLease(out QueuedSignal signal) {
            lock (gate) {
                // While any lease is active, this returns false even if other signals are waiting,
                // so signals go out strictly one at a time.
                EnsureOpen(); signal = null; if (entries.Any(e => e.Leased)) return false;
                var next = entries.OrderByDescending(e => e.Priority).ThenBy(e => e.Sequence).FirstOrDefault(); if (next == null) return false;
                // Copy builds new Entry objects, so setting Leased here leaves the live list
                // unchanged if Save throws.
                var updated = Copy(); updated.Single(e => e.Id == next.Id).Leased = true; Save(updated); entries = updated;
                signal = new QueuedSignal { Id = next.Id, Payload = next.Payload, Priority = next.Priority }; return true;
            }
        }
        /// <summary>Removes a leased signal only after successful delivery.</summary>
        public void Acknowledge(string id) { CompleteLease(id, true); }
        /// <summary>Returns a leased signal to the waiting state.</summary>
        public void Release(string id) { CompleteLease(id, false); }
        private void CompleteLease(string id, bool remove) {
            lock (gate) {
                // An id that is unknown, not leased or already acknowledged throws
                // InvalidOperationException.
                EnsureOpen(); if (!entries.Any(e => e.Id == id && e.Leased)) throw new InvalidOperationException("No matching active lease.");
                var updated = Copy(); if (remove) updated.RemoveAll(e => e.Id == id); else updated.Single(e => e.Id == id).Leased = false;
                Save(updated); entries = updated;
            }
        }
        private List<Entry> Copy() { return entries.Select(e => new Entry {Id=e.Id,Payload=e.Payload,Priority=e.Priority,Sequence=e.Sequence,Leased=e.Leased}).ToList(); }
        private void Save(List<Entry> snapshot) {
            var temporary = path+".tmp"; var bytes = Encoding.UTF8.GetBytes(serializer.Serialize(snapshot));
            // Flush(true) writes the bytes to disk before the temporary file takes the journal's
            // place. FileMode.Create overwrites any temporary file left by an earlier failed save.
            // File.Replace swaps out an existing journal, and the first save moves the file into
            // place.
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes,0,bytes.Length); stream.Flush(true); }
            if (File.Exists(path)) File.Replace(temporary,path,null); else File.Move(temporary,path);
        }
        /// <summary>
        /// Count, Enqueue, TryLease, Acknowledge and Release call this under gate, once past their
        /// argument checks, so after Dispose they throw ObjectDisposedException. Disposing leaves
        /// the journal files on disk.
        /// </summary>
        private void EnsureOpen() { if (disposed) throw new ObjectDisposedException("PersistentSignalQueue"); }
        /// <summary>Releases the cross-process queue lock.</summary>
        public void Dispose() { lock (gate) { if (!disposed) { disposed = true; ownership.Dispose(); } } }
#pragma warning restore 1591
        /// <summary>Persistent FIFO/priority journal item; Leased marks an active delivery lease.</summary>
#pragma warning disable 1591
        public sealed class Entry { public string Id {get;set;} public string Payload {get;set;} public SignalPriority Priority {get;set;} public long Sequence {get;set;} public bool Leased {get;set;} }
#pragma warning restore 1591
    }
}

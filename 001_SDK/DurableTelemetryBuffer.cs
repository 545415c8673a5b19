/*
 * Keeps telemetry observations in a local SQLite file so they survive restarts, and hands them out
 * for upload in batches. Enqueue checks each observation's signal type and unit against the
 * signals table, then checks the count and byte limits. TryLeaseBatch saves one batch row and its
 * payload, so after a restart the same request id and body are sent again. CompleteBatch or
 * RejectBatch then removes accepted rows or archives failed ones, and deletes the batch.
 * ReleaseBatch only drops the in-memory lease. Every public call works under one lock, and at most
 * one lease exists at a time.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;

namespace Jalnevex.SDK
{
    public sealed class DurableTelemetryBuffer : IDisposable
    {
        private const long ApplicationId = 0x534E544CL; // SNTL

        /// <summary>
        /// Lock shared by every public member, so SQLite access and the in-memory lease never
        /// interleave between threads.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Lock file opened with FileShare.None and held until Dispose, so a second buffer on the
        /// same directory fails in the constructor instead of sharing the database.
        /// </summary>
        private readonly FileStream ownership;
        private readonly SqliteConnection database;
        /// <summary>
        /// Upper limit on stored observations, counted over pending, batched and rejected rows
        /// together.
        /// </summary>
        private readonly int maxObservations;
        /// <summary>
        /// Byte limit compared with SUM(bytes) over every stored row, rejected rows included, so
        /// archived failures keep using quota until RemoveRejected deletes them.
        /// </summary>
        private readonly long maxBytes;
        /// <summary>
        /// Normalised with exactly one trailing slash, in the same form written to metadata and
        /// compared in ValidateIdentity.
        /// </summary>
        private readonly string baseUrl;
        private readonly Guid agentGuid;
        /// <summary>
        /// Request id of the batch handed to the caller in this process, or null. The batch row in
        /// the database outlives this field, which a restart clears.
        /// </summary>
        private string leasedBatch;
        private bool disposed;

        public string DatabasePath { get; private set; }

        public DurableTelemetryBuffer(TelemetryBufferOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");
            if (string.IsNullOrWhiteSpace(options.DirectoryPath))
                throw new ArgumentException("A buffer directory is required.");
            if (options.MaxObservations < 1 || options.MaxPayloadBytes < 1)
                throw new ArgumentOutOfRangeException("options");
            Uri uri;
            // Accepts only absolute http or https URLs with no user info, query or fragment,
            // because the stored identity compares whole URL strings.
            if (!Uri.TryCreate(options.BaseUrl, UriKind.Absolute, out uri) ||
                (uri.Scheme != "https" && uri.Scheme != "http") ||
                !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
                throw new ArgumentException("A base HTTP(S) URL without credentials, query or fragment is required.");
            if (options.AgentGuid == Guid.Empty)
                throw new ArgumentException("An agent GUID is required.");
            baseUrl = uri.AbsoluteUri.TrimEnd('/') + "/";
            agentGuid = options.AgentGuid;
            maxObservations = options.MaxObservations;
            maxBytes = options.MaxPayloadBytes;

            // A relative path becomes a full path here, so the lock file and database always sit
            // in the same folder.
            string directory = Path.GetFullPath(options.DirectoryPath);
            Directory.CreateDirectory(directory);
            DatabasePath = Path.Combine(directory, "telemetry.sqlite3");
            // Taken before the database is opened, so two processes never touch the file at once.
            // If it is already held, the FileStream constructor throws before any SQLite work.
            ownership = new FileStream(Path.Combine(directory, "telemetry.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try
            {
                // Pooling is off so that Dispose really closes the file handle. DefaultTimeout is
                // 5 seconds for lock waits.
                var builder = new SqliteConnectionStringBuilder
                {
                    DataSource = DatabasePath,
                    Mode = SqliteOpenMode.ReadWriteCreate,
                    Pooling = false,
                    DefaultTimeout = 5
                };
                database = new SqliteConnection(builder.ToString());
                database.Open();
                long version = ScalarLong("PRAGMA user_version");
                long app = ScalarLong("PRAGMA application_id");
                bool fresh = version == 0 && app == 0 && ScalarLong("SELECT COUNT(*) FROM sqlite_master WHERE name NOT LIKE 'sqlite_%'") == 0;
                if (!fresh && ((version != 1 && version != 2) || app != ApplicationId))
                    throw new InvalidDataException("Unknown telemetry database format; existing data was preserved.");
                using (var check = Command("PRAGMA quick_check"))
                    if (!string.Equals(check.ExecuteScalar() as string, "ok", StringComparison.Ordinal))
                        throw new InvalidDataException("Telemetry database integrity check failed; existing data was preserved.");
                // Foreign keys are set per connection. They make a batch row impossible to delete
                // while any observation still refers to it.
                Execute("PRAGMA foreign_keys=ON");
                // Journal mode and sync level are set outside the transaction. With WAL and FULL
                // sync, a commit is on disk once the call returns.
                Execute("PRAGMA journal_mode=WAL");
                Execute("PRAGMA synchronous=FULL");
                using (var transaction = database.BeginTransaction())
                {
                    if (fresh)
                    {
                        // The singleton column with CHECK(singleton=1) and UNIQUE allows at most
                        // one batch row. The CHECK constraints make batch_id and batch_index set
                        // or cleared together, and keep a batched row from also being rejected.
                        // The partial index matches the pending query in TryLeaseBatch.
                        Execute(@"CREATE TABLE metadata (key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE batches (id TEXT PRIMARY KEY, singleton INTEGER NOT NULL UNIQUE CHECK(singleton=1), payload TEXT NOT NULL);
CREATE TABLE observations (
    seq INTEGER PRIMARY KEY AUTOINCREMENT, id TEXT NOT NULL UNIQUE, payload TEXT NOT NULL,
    bytes INTEGER NOT NULL CHECK(bytes>=0), priority INTEGER NOT NULL CHECK(priority BETWEEN 0 AND 2),
    batch_id TEXT REFERENCES batches(id), batch_index INTEGER, rejection_json TEXT,
    CHECK ((batch_id IS NULL) = (batch_index IS NULL)), CHECK(batch_id IS NULL OR rejection_json IS NULL));
CREATE INDEX pending_priority ON observations(priority DESC, seq) WHERE batch_id IS NULL AND rejection_json IS NULL;
CREATE UNIQUE INDEX batch_positions ON observations(batch_id, batch_index) WHERE batch_id IS NOT NULL;
PRAGMA application_id=" + ApplicationId + @";
PRAGMA user_version=1;", transaction);
                        // Stores the same normalised URL and the "D" format GUID that the else
                        // branch compares on later opens.
                        Execute("INSERT INTO metadata(key,value) VALUES('base_url',$url),('agent_guid',$guid)",
                            transaction, "$url", uri.AbsoluteUri.TrimEnd('/') + "/", "$guid", options.AgentGuid.ToString("D"));
                    }
                    else
                    {
                        // Reopening with a different base URL or agent GUID throws, so one agent's
                        // buffered data is never sent as another's.
                        using (var identity = Command("SELECT key,value FROM metadata", transaction))
                        using (var reader = identity.ExecuteReader())
                        {
                            var values = new Dictionary<string, string>();
                            while (reader.Read()) values.Add(reader.GetString(0), reader.GetString(1));
                            string storedUrl, storedGuid;
                            if (!values.TryGetValue("base_url", out storedUrl) || !values.TryGetValue("agent_guid", out storedGuid) ||
                                storedUrl != uri.AbsoluteUri.TrimEnd('/') + "/" || storedGuid != options.AgentGuid.ToString("D"))
                                throw new InvalidOperationException("Telemetry buffer belongs to a different installation or agent.");
                        }
                    }
                    // Runs on a fresh file and as the upgrade from version 1. It adds the signals
                    // table and registers a signal for every existing observation, in seq order,
                    // so the first definition seen wins.
                    if (fresh || version == 1)
                    {
                        Execute(@"CREATE TABLE signals (identity TEXT PRIMARY KEY, definition TEXT NOT NULL,
confirmed INTEGER NOT NULL DEFAULT 0 CHECK(confirmed IN (0,1)));", transaction);
                        var bodies = new List<string>();
                        using (var observations = Command("SELECT payload FROM observations ORDER BY seq", transaction))
                        using (var reader = observations.ExecuteReader())
                            while (reader.Read()) bodies.Add(reader.GetString(0));
                        foreach (string body in bodies)
                            RegisterSignal(TelemetryJson.Object(body), transaction);
                        Execute("PRAGMA user_version=2", transaction);
                    }
                    // Schema creation, metadata and the version upgrade commit together. If
                    // anything throws first, the transaction is rolled back and the version stays
                    // the same.
                    transaction.Commit();
                }
            }
            catch
            {
                // The null check covers a failure before the connection was assigned. The lock
                // file is released in every failure path.
                database?.Dispose();
                ownership.Dispose();
                throw;
            }
        }

        public TelemetryBufferStatistics GetStatistics()
        {
            lock (gate) { EnsureOpen(); return Statistics(); }
        }

        public IReadOnlyList<LocalTelemetrySignal> ReadSignals(int limit = 100, int offset = 0)
        {
            // At most 500 definitions per page. Ordering by the serialised identity keeps paging
            // by offset stable.
            if (limit < 1 || limit > 500 || offset < 0) throw new ArgumentOutOfRangeException("limit");
            lock (gate)
            {
                EnsureOpen();
                var result = new List<LocalTelemetrySignal>();
                using (var command = Command("SELECT definition,confirmed FROM signals ORDER BY identity LIMIT $limit OFFSET $offset",
                    parameters: new object[] { "$limit", limit, "$offset", offset }))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        result.Add(new LocalTelemetrySignal
                        {
                            Definition = SignalDefinition(TelemetryJson.Object(reader.GetString(0))),
                            ConfirmedByServer = reader.GetInt32(1) != 0
                        });
                return result.AsReadOnly();
            }
        }

        internal void ValidateIdentity(string url, Guid guid)
        {
            lock (gate)
            {
                EnsureOpen();
                // Compares exact strings, so the caller must pass the URL in the same
                // trailing-slash form used in the constructor.
                if (baseUrl != url || agentGuid != guid)
                    throw new InvalidOperationException("Telemetry buffer belongs to a different installation or agent.");
            }
        }

        public TelemetryEnqueueResult Enqueue(TelemetryObservation observation, SignalPriority priority = SignalPriority.Normal)
        {
            if (observation == null) throw new ArgumentNullException("observation");
            if (!Enum.IsDefined(typeof(SignalPriority), priority)) throw new ArgumentOutOfRangeException("priority");
            lock (gate)
            {
                EnsureOpen();
                using (var transaction = database.BeginTransaction())
                {
                    // A conflicting type or unit returns before Commit. Disposing the transaction
                    // then rolls back anything written so far. A new identity is inserted here,
                    // and that insert is also undone if the buffer turns out to be full.
                    if (!RegisterSignal(TelemetryJson.Object(observation.Payload), transaction))
                        return new TelemetryEnqueueResult { RejectionReason = "signal_definition_conflict" };
                    var stats = Statistics(transaction);
                    long size = Encoding.UTF8.GetByteCount(observation.Payload);
                    // The subtraction avoids overflow in PayloadBytes + size. For example, with
                    // maxBytes 1000, 900 bytes stored and a payload of 150 bytes, 900 > 850, so
                    // the result is buffer_full. Size is counted in UTF-8 bytes, not characters.
                    if (stats.Total >= maxObservations || size > maxBytes || stats.PayloadBytes > maxBytes - size)
                        return new TelemetryEnqueueResult { RejectionReason = "buffer_full" };
                    // The observation id is a new GUID per call, so the same payload sent twice is
                    // stored twice.
                    string id = Guid.NewGuid().ToString("D");
                    Execute("INSERT INTO observations(id,payload,bytes,priority) VALUES($id,$payload,$bytes,$priority)",
                        transaction, "$id", id, "$payload", observation.Payload, "$bytes", size, "$priority", (int)priority);
                    transaction.Commit();
                    return new TelemetryEnqueueResult { Accepted = true, ObservationId = id };
                }
            }
        }

        /// <summary>
        /// Returns false when a lease is already held in this process or nothing is pending. If a
        /// batch row already exists, its saved payload is returned unchanged and this call's limit,
        /// revisions and catalog are not used.
        /// </summary>
        public bool TryLeaseBatch(out TelemetryBatch batch, int maxObservations = 500,
            string configurationRevision = null, string policyRevision = null, TelemetrySignalCatalog catalog = null)
        {
            if (maxObservations < 1 || maxObservations > 500)
                throw new ArgumentOutOfRangeException("maxObservations");
            // The context is built before the lock is taken. Revision strings are passed to
            // TelemetryJson.Optional with a limit of 120.
            var context = new Dictionary<string, object>();
            TelemetryJson.Optional(context, "revisionConfiguracionConocida", configurationRevision, 120);
            TelemetryJson.Optional(context, "revisionPoliticaConocida", policyRevision, 120);
            if (catalog != null) context["catalogo"] = catalog.Body();
            lock (gate)
            {
                EnsureOpen();
                batch = null;
                if (leasedBatch != null) return false;
                using (var transaction = database.BeginTransaction())
                {
                    string requestId = null;
                    string payload = null;
                    List<StoredObservation> items;
                    using (var current = Command("SELECT id,payload FROM batches", transaction))
                    using (var reader = current.ExecuteReader())
                        if (reader.Read()) { requestId = reader.GetString(0); payload = reader.GetString(1); }

                    // A batch row that survived a restart or a ReleaseBatch is resent with its
                    // original request id. Its items are read back in batch_index order.
                    if (requestId != null)
                    {
                        items = ReadBatchItems(requestId, transaction);
                    }
                    else
                    {
                        items = new List<StoredObservation>();
                        // Picks the highest priority first, then the oldest seq within a priority.
                        // This matches the pending_priority partial index.
                        using (var select = Command(@"SELECT id,payload FROM observations
WHERE batch_id IS NULL AND rejection_json IS NULL ORDER BY priority DESC,seq LIMIT $limit",
                            transaction, "$limit", maxObservations))
                        using (var reader = select.ExecuteReader())
                            while (reader.Read())
                                items.Add(new StoredObservation { Id = reader.GetString(0), Payload = reader.GetString(1), Index = items.Count });
                        // Nothing has been written yet, so returning without Commit leaves the
                        // database as it was.
                        if (items.Count == 0) return false;
                        // Catalog signals are registered in the same transaction. A conflict
                        // throws, which rolls back the whole lease, including the new signal rows.
                        if (catalog != null)
                            foreach (var signal in (object[])catalog.Body()["senales"])
                                if (!RegisterSignal((Dictionary<string, object>)signal, transaction))
                                    throw new ArgumentException("Catalog conflicts with a locally registered signal type or unit.", "catalog");
                        requestId = JalnevexClient.NewRequestId();
                        context["telemetriaRequestId"] = requestId;
                        context["emitidoEnUtc"] = TelemetryJson.Utc(DateTimeOffset.UtcNow);
                        // Each payload is parsed back into an object, so it is nested in the batch
                        // JSON and not embedded as a quoted string.
                        context["observaciones"] = items.Select(i => TelemetryJson.Object(i.Payload)).ToArray();
                        payload = TelemetryJson.Serialize(context);
                        // The payload is stored before it is sent, so a retry after a crash sends
                        // byte-identical content under the same request id.
                        Execute("INSERT INTO batches(id,singleton,payload) VALUES($id,1,$payload)",
                            transaction, "$id", requestId, "$payload", payload);
                        foreach (var item in items)
                            Execute("UPDATE observations SET batch_id=$batch,batch_index=$index WHERE id=$id",
                                transaction, "$batch", requestId, "$index", item.Index, "$id", item.Id);
                    }
                    // Guards the batch row read back from disk. An empty or oversized batch throws
                    // before the lease is recorded.
                    if (items.Count < 1 || items.Count > 500) throw new InvalidDataException("Invalid persisted telemetry batch.");
                    transaction.Commit();
                    // The lease is set only after Commit succeeds, so a failed commit never leaves
                    // a lease that points at a missing row.
                    leasedBatch = requestId;
                    batch = new TelemetryBatch
                    {
                        RequestId = requestId,
                        Payload = payload,
                        ObservationIds = Array.AsReadOnly(items.Select(i => i.Id).ToArray())
                    };
                    return true;
                }
            }
        }

        public void ReleaseBatch(string requestId)
        {
            // Frees only the in-memory lease. The batch row and its assignments remain, so the
            // next TryLeaseBatch returns the same batch.
            lock (gate) { EnsureLease(requestId); leasedBatch = null; }
        }

        public void CompleteBatch(TelemetryIngestionResult result)
        {
            if (result == null) throw new ArgumentNullException("result");
            lock (gate)
            {
                EnsureLease(result.TelemetryRequestId);
                using (var transaction = database.BeginTransaction())
                {
                    var items = ReadBatchItems(leasedBatch, transaction);
                    // The cast to long keeps the sum from overflowing int. For example, a 3-item
                    // batch accepts 2 accepted plus 1 rejected and refuses 3 plus 1.
                    if ((long)result.Accepted + result.Rejected != items.Count)
                        throw new ArgumentException("Response counts do not match the leased batch.");
                    // ToDictionary throws on a duplicate index. Items without a matching error
                    // entry are treated as accepted.
                    var errors = result.Errors.ToDictionary(e => e.Index);
                    foreach (var item in items)
                    {
                        TelemetryObservationError error;
                        if (errors.TryGetValue(item.Index, out error))
                        {
                            // The server's error body is extended with request ids and the receive
                            // time, and the result becomes the row's rejection_json.
                            var diagnostic = error.Body();
                            diagnostic["telemetriaRequestId"] = result.TelemetryRequestId;
                            diagnostic["requestId"] = result.RequestId;
                            diagnostic["recibidoEnUtc"] = TelemetryJson.Utc(result.ReceivedAtUtc);
                            Archive(item.Id, diagnostic, transaction);
                        }
                        else
                        {
                            var body = TelemetryJson.Object(item.Payload);
                            // An accepted observation's signal is marked confirmed only when its
                            // definition still matches the stored one.
                            if (RegisterSignal(body, transaction))
                                Execute("UPDATE signals SET confirmed=1 WHERE identity=$identity",
                                    transaction, "$identity", SignalIdentity(body));
                            Execute("DELETE FROM observations WHERE id=$id", transaction, "$id", item.Id);
                        }
                    }
                    // Runs after every item has been deleted or archived with batch_id cleared.
                    // With foreign keys on, this order is needed for the delete to succeed.
                    Execute("DELETE FROM batches WHERE id=$id", transaction, "$id", leasedBatch);
                    transaction.Commit();
                    // The lease is cleared only after a successful commit. If anything throws, the
                    // lease stays, so the same result can be applied again.
                    leasedBatch = null;
                }
            }
        }

        public void RejectBatch(string requestId, string code, string message)
        {
            // Code and message are checked with lengths 1 to 80 and 1 to 512 before the lock is
            // taken.
            TelemetryJson.Text(code, 1, 80, "code");
            TelemetryJson.Text(message, 1, 512, "message");
            lock (gate)
            {
                EnsureLease(requestId);
                using (var transaction = database.BeginTransaction())
                {
                    // Every item in the batch is archived with the same code and message plus its
                    // own index.
                    foreach (StoredObservation item in ReadBatchItems(requestId, transaction))
                        Archive(item.Id, new Dictionary<string, object>
                        {
                            ["telemetriaRequestId"] = requestId,
                            ["indice"] = item.Index,
                            ["code"] = code,
                            ["message"] = message
                        }, transaction);
                    Execute("DELETE FROM batches WHERE id=$id", transaction, "$id", requestId);
                    transaction.Commit();
                    leasedBatch = null;
                }
            }
        }

        public IReadOnlyList<RejectedTelemetryObservation> ReadRejected(int limit = 100)
        {
            // Returns the oldest rejected rows first, by insertion seq, at most 500 per call.
            if (limit < 1 || limit > 500) throw new ArgumentOutOfRangeException("limit");
            lock (gate)
            {
                EnsureOpen();
                var result = new List<RejectedTelemetryObservation>();
                using (var command = Command("SELECT id,payload,priority,rejection_json FROM observations WHERE rejection_json IS NOT NULL ORDER BY seq LIMIT $limit",
                    parameters: new object[] { "$limit", limit }))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        result.Add(new RejectedTelemetryObservation
                        {
                            ObservationId = reader.GetString(0),
                            Payload = reader.GetString(1),
                            Priority = (SignalPriority)reader.GetInt32(2),
                            RejectionJson = reader.GetString(3)
                        });
                return result.AsReadOnly();
            }
        }

        public bool RemoveRejected(string observationId)
        {
            if (observationId == null) throw new ArgumentNullException("observationId");
            lock (gate)
            {
                EnsureOpen();
                // The rejection_json condition means pending or batched rows are never removed
                // here. The method returns false for an unknown id or a non-rejected row.
                using (var command = Command("DELETE FROM observations WHERE id=$id AND rejection_json IS NOT NULL", parameters: new object[] { "$id", observationId }))
                    return command.ExecuteNonQuery() == 1;
            }
        }

        private static string OptionalSignalString(Dictionary<string, object> body, string name)
        {
            object value;
            if (!body.TryGetValue(name, out value)) return null;
            // A missing key and a non-string value both give null.
            return value as string;
        }

        private static string SignalIdentity(Dictionary<string, object> body)
        {
            // Serialising the three parts as a JSON array keeps fields that contain separators
            // distinct. A missing tag is written as null.
            return TelemetryJson.Serialize(new[] {
                TelemetryJson.RequiredString(body, "categoria"),
                TelemetryJson.RequiredString(body, "clave"),
                OptionalSignalString(body, "tag")
            });
        }

        private static TelemetrySignalDefinition SignalDefinition(Dictionary<string, object> body)
        {
            string type = TelemetryJson.RequiredString(body, "tipoDato");
            // The position in this array is the TelemetryDataType value, so "numero" maps to 0 and
            // "momento_utc" to 6. The array order must match the enum.
            int dataType = Array.IndexOf(new[] { "numero", "booleano", "texto", "estado", "json", "duracion", "momento_utc" }, type);
            if (dataType < 0) throw new InvalidDataException("Unknown persisted signal type.");
            string unit = OptionalSignalString(body, "unidad");
            return new TelemetrySignalDefinition(
                TelemetryJson.RequiredString(body, "categoria"),
                TelemetryJson.RequiredString(body, "clave"),
                (TelemetryDataType)dataType,
                OptionalSignalString(body, "tag"),
                string.IsNullOrEmpty(unit) ? null : unit);
        }

        /// <summary>
        /// Returns true when the identity is new, in which case it inserts an unconfirmed
        /// definition, or when the stored data type and unit match. It returns false on a mismatch
        /// and writes nothing.
        /// </summary>
        private bool RegisterSignal(Dictionary<string, object> body, SqliteTransaction transaction)
        {
            string identity = SignalIdentity(body);
            var definition = SignalDefinition(body);
            using (var command = Command("SELECT definition FROM signals WHERE identity=$identity",
                transaction, "$identity", identity))
            {
                string stored = command.ExecuteScalar() as string;
                if (stored != null)
                {
                    var current = SignalDefinition(TelemetryJson.Object(stored));
                    // Only data type and unit are compared. Identity already covers categoria,
                    // clave and tag.
                    return current.DataType == definition.DataType && current.Unit == definition.Unit;
                }
            }
            Execute("INSERT INTO signals(identity,definition) VALUES($identity,$definition)", transaction,
                "$identity", identity, "$definition", TelemetryJson.Serialize(definition.Body()));
            return true;
        }

        private void Archive(string id, Dictionary<string, object> diagnostic, SqliteTransaction transaction)
        {
            // Clearing the batch columns in the same statement keeps the CHECK that forbids a row
            // being both batched and rejected.
            Execute("UPDATE observations SET batch_id=NULL,batch_index=NULL,rejection_json=$error WHERE id=$id",
                transaction, "$error", TelemetryJson.Serialize(diagnostic), "$id", id);
        }

        private List<StoredObservation> ReadBatchItems(string id, SqliteTransaction transaction)
        {
            var items = new List<StoredObservation>();
            // Ordering by batch_index gives items in the same order as the payload's observaciones
            // array.
            using (var command = Command("SELECT id,payload,batch_index FROM observations WHERE batch_id=$id ORDER BY batch_index",
                transaction, "$id", id))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    items.Add(new StoredObservation
                    {
                        Id = reader.GetString(0),
                        Payload = reader.GetString(1),
                        Index = reader.GetInt32(2)
                    });
            return items;
        }

        /// <summary>
        /// One scan of observations with per-state sums. COALESCE turns the NULL from an empty
        /// table into zeros.
        /// </summary>
        private TelemetryBufferStatistics Statistics(SqliteTransaction transaction = null)
        {
            using (var command = Command(@"SELECT
COALESCE(SUM(CASE WHEN batch_id IS NULL AND rejection_json IS NULL THEN 1 ELSE 0 END),0),
COALESCE(SUM(CASE WHEN batch_id IS NOT NULL THEN 1 ELSE 0 END),0),
COALESCE(SUM(CASE WHEN rejection_json IS NOT NULL THEN 1 ELSE 0 END),0),COALESCE(SUM(bytes),0) FROM observations",
                transaction))
            using (var reader = command.ExecuteReader())
            {
                reader.Read();
                return new TelemetryBufferStatistics
                {
                    Pending = reader.GetInt64(0),
                    Batched = reader.GetInt64(1),
                    Rejected = reader.GetInt64(2),
                    PayloadBytes = reader.GetInt64(3)
                };
            }
        }

        /// <summary>
        /// Parameters are pairs of name and value, so the array length must be even. With an odd
        /// length, the last name has no value and the read past the end throws.
        /// </summary>
        private SqliteCommand Command(string sql, SqliteTransaction transaction = null, params object[] parameters)
        {
            var command = database.CreateCommand();
            command.CommandText = sql;
            command.Transaction = transaction;
            for (int i = 0; i < parameters.Length; i += 2)
                command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
            return command;
        }

        private void Execute(string sql, SqliteTransaction transaction = null, params object[] parameters)
        {
            using (var command = Command(sql, transaction, parameters)) command.ExecuteNonQuery();
        }

        private long ScalarLong(string sql)
        {
            using (var command = Command(sql)) return Convert.ToInt64(command.ExecuteScalar());
        }

        private void EnsureOpen()
        {
            if (disposed) throw new ObjectDisposedException("DurableTelemetryBuffer");
        }

        private void EnsureLease(string id)
        {
            EnsureOpen();
            // The id must match the current lease exactly. A null id or no lease throws.
            if (id == null || leasedBatch == null || leasedBatch != id)
                throw new InvalidOperationException("No matching telemetry batch lease.");
        }

        public void Dispose()
        {
            lock (gate)
            {
                // Repeated calls do nothing. The finally block releases the lock file even if
                // closing the database throws.
                if (disposed) return;
                disposed = true;
                try { database.Dispose(); } finally { ownership.Dispose(); }
            }
        }

        /// <summary>
        /// A row as it was read for batching. Index is its zero-based position in the batch
        /// payload.
        /// </summary>
        private sealed class StoredObservation
        {
            internal string Id;
            internal string Payload;
            internal int Index;
        }
    }
}

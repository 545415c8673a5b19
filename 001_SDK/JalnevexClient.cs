/*
 * Keeps one agent session alive against the Jalnevex agent API. StartAsync logs in, loads
 * configuration and makes a first heartbeat attempt, then hands off to RunAsync, whose task is
 * exposed as Completion. RunAsync is a single background loop that schedules refreshes,
 * heartbeats, configuration reloads, queued application requests and telemetry batches, all
 * through SendAsync, which applies per-attempt budgets and sorts failures into retry, defer or
 * throw. All due times are seconds on the identity's monotonic stopwatch. Callers feed the loop
 * through a bounded work queue and a telemetry buffer, and both wake it through the controlWake
 * semaphore.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Jalnevex.SDK {
    public sealed class JalnevexClient : IDisposable {
        private readonly JalnevexOptions options;
        private readonly HttpClient http;
        /// <summary>
        /// Serializes the bodies of StartAsync and StopAsync. StopAsync cancels the current
        /// lifetime before waiting here, so a start stuck in its login loop gives up the semaphore
        /// instead of blocking the stop forever.
        /// </summary>
        private readonly SemaphoreSlim lifecycle = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards stopGeneration and stopsInProgress. StartAsync records the generation before it
        /// waits and refuses to create a lifetime if any StopAsync began in the meantime, so a stop
        /// issued during a pending start wins.
        /// </summary>
        private readonly object startupGate = new object();
        private long stopGeneration;
        private int stopsInProgress;
        private readonly Stopwatch clock;
        private readonly AgentRunIdentity identity;
        /// <summary>
        /// Set during StartAsync and cleared by its failure path or by StopAsync. It is linked to
        /// the token passed to StartAsync, so cancelling that token later also ends the background
        /// loop, not only the start call.
        /// </summary>
        private CancellationTokenSource lifetime;
        private System.IO.FileStream instanceLock;
        private bool disposed;
        /// <summary>
        /// Used only for timestamps sent to the server and for turning Retry-After dates into
        /// delays. Scheduling uses the stopwatch, so wall clock jumps do not move due times.
        /// </summary>
        private Func<DateTimeOffset> wallClockUtc = () => DateTimeOffset.UtcNow;
        private Task completion = Task.CompletedTask;

        private string sessionId, token, configurationRevision, policyRevision;
        private volatile AgentControlState controlState;
        /// <summary>
        /// refreshAt, expiresAt and heartbeatAt are absolute stopwatch seconds. intervalSeconds is
        /// the heartbeat period in use, and recommendedIntervalSeconds is the server's value; both
        /// are reported through StatusChanged.
        /// </summary>
        private double refreshAt, expiresAt, heartbeatAt, intervalSeconds, recommendedIntervalSeconds;
        /// <summary>
        /// Each backoff starts at 1 second and doubles after every deferral, capped at 30: 1, 2, 4,
        /// 8, 16, 30.
        /// </summary>
        private double heartbeatRetrySeconds = 1, refreshRetryAt, refreshBackoff = 1;
        /// <summary>
        /// Positive infinity means no configuration reload is pending; CoordinateAsync sets a real
        /// time when the server asks for one.
        /// </summary>
        private double configurationDue = double.PositiveInfinity, configurationBackoff = 1;
        /// <summary>
        /// Holds the refresh request, with its request id, across deferred retries, so a retried
        /// refresh resends the same identity and keeps its first start time. A new login discards
        /// it.
        /// </summary>
        private Dictionary<string, object> pendingRefreshBody;
        private double pendingRefreshStarted;
        private readonly object authenticationGate = new object();
        private readonly object applicationWorkGate = new object();
        private readonly List<ApplicationWork> applicationWork = new List<ApplicationWork>();
        /// <summary>
        /// The loop waits on this between passes. Every Release cuts the wait short; surplus
        /// releases only cause extra passes.
        /// </summary>
        private readonly SemaphoreSlim controlWake = new SemaphoreSlim(0);
        /// <summary>
        /// Non-null while the loop is parked in SuspendAuthenticationAsync; completing it resumes
        /// the loop.
        /// </summary>
        private TaskCompletionSource<bool> authenticationResume;
        private JalnevexApiException authenticationFailure;
        private volatile AgentConfiguration configuration;
        /// <summary>
        /// Read by EnqueueApplicationWork under applicationWorkGate. It becomes true after a login
        /// without a refusal and false whenever queued work is closed.
        /// </summary>
        private bool applicationWorkAccepting;
        /// <summary>
        /// A batch leased from the buffer and not yet completed, rejected or released. It survives
        /// deferrals, re-logins and pauses, so the same payload and request id are sent again.
        /// </summary>
        private TelemetryBatch telemetryBatch;
        private double telemetryDue, telemetryBackoff = 1;
        /// <summary>
        /// When telemetry and application work are due together, this decides which goes first, and
        /// it flips after each one so neither starves.
        /// </summary>
        private bool telemetryTurn = true;
        /// <summary>
        /// A non-null value pauses telemetry until RetryTelemetryDelivery. telemetryRetryRequested
        /// is set from caller threads and consumed by the loop with Interlocked.Exchange.
        /// </summary>
        private volatile Exception telemetryDeliveryFailure;
        private int telemetryRetryRequested;
        /// <summary>
        /// The later of the scheduled refresh and the backoff retry time. For example, refreshAt
        /// 100 and refreshRetryAt 104 give 104, so a server request to refresh now still waits out
        /// a running backoff.
        /// </summary>
        private double NextRefreshDue { get { return Math.Max(refreshAt, refreshRetryAt); } }
        public AgentControlState CurrentControlState { get { return controlState; } }
        public event EventHandler<JalnevexStatusEventArgs> StatusChanged;
        public Task Completion { get { return completion; } }
        public bool IsAuthenticationSuspended { get { lock (authenticationGate) return authenticationResume != null; } }
        public JalnevexApiException AuthenticationFailure { get { lock (authenticationGate) return authenticationFailure; } }

        /// <summary>
        /// Resumes a loop parked by an authorization refusal; it throws unless the client is
        /// running and suspended. It runs under authenticationGate, so it cannot race the loop's
        /// own clean-up of the same fields.
        /// </summary>
        public void RetryAuthentication(string agentSecret = null) {
            lock (authenticationGate) {
                if (disposed) throw new ObjectDisposedException("JalnevexClient");
                if (authenticationResume == null || lifetime == null || lifetime.IsCancellationRequested) throw new InvalidOperationException("Authentication is not suspended in a running client.");
                if (agentSecret != null) {
                    // The new secret is checked on a copy that carries every other current
                    // setting, so options.AgentSecret changes only if the whole set still
                    // validates.
                    JalnevexOptions checkedOptions = options.CopyAndValidate();
                    checkedOptions.AgentSecret = agentSecret;
                    options.AgentSecret = checkedOptions.CopyAndValidate().AgentSecret;
                }
                // The fields are cleared before the task completes, so the finally block in
                // SuspendAuthenticationAsync sees a different resume and leaves them alone.
                var resume = authenticationResume;
                authenticationResume = null;
                authenticationFailure = null;
                resume.TrySetResult(true);
            }
        }

        public JalnevexClient(JalnevexOptions options) : this(options, new DualStackHeartbeatHandler()) { }

        public JalnevexClient(JalnevexOptions options, HttpMessageHandler handler) {
            if (options == null) throw new ArgumentNullException("options");
            if (handler == null) throw new ArgumentNullException("handler");
            // Options are copied and validated once, so later edits to the caller's instance do
            // not reach the client; only RetryAuthentication changes the copy's secret.
            this.options = options.CopyAndValidate();
            identity = AgentRunIdentity.For(this.options.BaseUrl, this.options.AgentGuid);
            clock = identity.Clock;
            // The timeout is infinite because every attempt gets its own budget in SendAsync
            // through a linked CancellationTokenSource.
            http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        /// <summary>
        /// Returns once login, configuration and one heartbeat attempt are done, or once
        /// authorization is refused, in which case the run starts suspended. It throws if the
        /// client is disposed or already started, or if a stop overlaps the start.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken = default(CancellationToken)) {
            long startGeneration;
            lock (startupGate) {
                if (stopsInProgress != 0) throw new OperationCanceledException("Stop is in progress.");
                startGeneration = stopGeneration;
            }
            await lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
            try {
            if (disposed) throw new ObjectDisposedException("JalnevexClient");
            if (lifetime != null) throw new InvalidOperationException("Call StopAsync before starting again.");
            // Taken before any network work. It is held until StopAsync or until the start fails.
            instanceLock = AgentInstanceLock.Acquire(options.BaseUrl, options.AgentGuid);
            try {
                lock (startupGate) {
                    // A StopAsync that ran after the generation was read bumped it, so this start
                    // aborts and the catch below undoes the instance lock.
                    if (startGeneration != stopGeneration || stopsInProgress != 0) throw new OperationCanceledException("Start was cancelled by a concurrent StopAsync.");
                    lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                }
                // Per-run state is reset, but sessionId is kept so the login can report the
                // previous session.
                heartbeatRetrySeconds = 1; ResetTelemetryDelivery(); token = null; configurationRevision = policyRevision = null; intervalSeconds = recommendedIntervalSeconds = 0;
                JalnevexApiException refusal = null;
                try {
                    // Repeats login plus heartbeat until HeartbeatAsync returns. A deferred or
                    // stale-sequence heartbeat also returns normally; only a rejection that needs
                    // a fresh login goes round again after a delay.
                    while (true) {
                        await ConnectAsync(lifetime.Token).ConfigureAwait(false);
                        try { await HeartbeatAsync(lifetime.Token).ConfigureAwait(false); break; }
                        catch(JalnevexApiException ex) when(NeedsLogin(ex)){token=null;await Task.Delay(TimeSpan.FromSeconds(RetryPolicy.DelaySeconds(1,0)),lifetime.Token).ConfigureAwait(false);} }
                }
                catch(JalnevexApiException ex) when(AuthorizationRefused(ex)){refusal=ex;}
                if(refusal==null) lock(applicationWorkGate) applicationWorkAccepting=true;
                // The start task is not awaited here; callers observe it through Completion, and
                // StopAsync awaits it.
                completion = RunAsync(lifetime.Token, refusal);
            } catch {
                // Any failure or cancellation, including one caused by a concurrent StopAsync,
                // undoes the start. StopAsync then finds lifetime null and returns.
                CloseApplicationWork(); instanceLock.Dispose(); instanceLock = null; lifetime?.Dispose(); lifetime = null; token = null; throw;
            }
            } finally { lifecycle.Release(); }
        }

        /// <summary>
        /// Stops the loop, waits for it to finish, then releases the instance lock and publishes
        /// Stopped. It can run concurrently with StartAsync and with other stops.
        /// </summary>
        public async Task StopAsync() {
            CancellationTokenSource source;
            lock (startupGate) {
                stopGeneration++;
                stopsInProgress++;
                source = lifetime;
            }
            try {
                if (source == null) return;
                // The source is cancelled outside the semaphore to break a pending start. The
                // start's failure path may already have disposed it, which is why
                // ObjectDisposedException is ignored.
                try { source.Cancel(); } catch(ObjectDisposedException){}
            await lifecycle.WaitAsync().ConfigureAwait(false);
            try {
                // The start's failure path or an earlier stop may already have cleared the run.
                if (lifetime == null) return;
                lifetime.Cancel();
                // RunAsync returns normally on cancellation. If it faulted, the exception surfaces
                // here, but the clean-up and Stopped still happen.
                try { await completion.ConfigureAwait(false); }
                finally { lifetime.Dispose(); lifetime = null; token = null; instanceLock.Dispose(); instanceLock = null; Publish(JalnevexStatus.Stopped); }
            } finally { lifecycle.Release(); }
            } finally { lock (startupGate) stopsInProgress--; }
        }

        /// <summary>
        /// Parks the loop after a refusal. It drops the token, fails queued application work with
        /// the error, which also stops new requests, and waits until RetryAuthentication completes
        /// the task. Run cancellation cancels that task, so the loop ends with
        /// OperationCanceledException.
        /// </summary>
        private async Task SuspendAuthenticationAsync(JalnevexApiException error, CancellationToken ct) {
            token = null;
            CloseApplicationWork(error);
            var resume = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (authenticationGate) { authenticationFailure=error; authenticationResume=resume; }
            try {
                using(ct.Register(()=>resume.TrySetCanceled())) { Publish(JalnevexStatus.AuthenticationSuspended,httpStatus:error.StatusCode,failureReason:JalnevexFailureReason.SessionRejected); await resume.Task.ConfigureAwait(false); }
            } finally { lock(authenticationGate) if(authenticationResume==resume){authenticationResume=null;authenticationFailure=null;} }
        }

        /// <summary>
        /// Each pass does these steps in order: reconnect if needed, local expiry check, refresh,
        /// heartbeat, configuration reload, then one application or telemetry unit, and finally a
        /// sleep until the earliest due time or a wake. Any step may drop the token, so each one is
        /// followed by a check that restarts the pass.
        /// </summary>
        private async Task RunAsync(CancellationToken ct, JalnevexApiException initialRefusal = null) {
            // On cancellation this stays null, so queued requests are cancelled and Completion
            // finishes normally. Any other exception publishes Faulted, is handed to queued
            // requests, and faults Completion.
            Exception failure = null;
            try {
            if(initialRefusal!=null) await SuspendAuthenticationAsync(initialRefusal,ct).ConfigureAwait(false);
            while (true) {
                ct.ThrowIfCancellationRequested();
                try {
                    // After any reconnect, including one after suspension, application requests
                    // are accepted again.
                    if (token == null) { await ConnectAsync(ct).ConfigureAwait(false); lock(applicationWorkGate) applicationWorkAccepting=true; }
                    // The session is treated as lost once the local estimate passes, without
                    // waiting for the server to reject it.
                    if (clock.Elapsed.TotalSeconds >= expiresAt) { token = null; Publish(JalnevexStatus.SessionLost, failureReason: JalnevexFailureReason.SessionExpired); continue; }
                    // A refresh only starts when the heartbeat is at least 50 ms away, because the
                    // refresh is bounded by heartbeatAt, and a heartbeat that is due goes first.
                    if(clock.Elapsed.TotalSeconds >= NextRefreshDue && heartbeatAt - clock.Elapsed.TotalSeconds >= 0.05) {
                        // On a transient failure the retry is set to now plus the RetryPolicy
                        // delay from the backoff and the server's Retry-After, and the backoff
                        // doubles up to 30.
                        try { await RefreshAsync(ct).ConfigureAwait(false); }
                        catch(DeferredWorkException ex){ refreshRetryAt=clock.Elapsed.TotalSeconds+RetryPolicy.DelaySeconds(refreshBackoff, ex.RetryAfterSeconds); refreshBackoff=Math.Min(30, refreshBackoff*2); }
                    }
                    if (token == null) continue;
                    if (clock.Elapsed.TotalSeconds >= heartbeatAt) await HeartbeatAsync(ct).ConfigureAwait(false);
                    if (token == null) continue;
                    // A reload needs the same 50 ms slack before the next heartbeat or refresh,
                    // since that is its deadline.
                    if (clock.Elapsed.TotalSeconds >= configurationDue && Math.Min(heartbeatAt,NextRefreshDue)-clock.Elapsed.TotalSeconds >= 0.05) {
                        try { await ConfigurationAsync(ct, true, Math.Min(heartbeatAt,NextRefreshDue)).ConfigureAwait(false); configurationDue=double.PositiveInfinity; configurationBackoff=1; }
                        catch(DeferredWorkException ex){configurationDue=clock.Elapsed.TotalSeconds+RetryPolicy.DelaySeconds(configurationBackoff,ex.RetryAfterSeconds);configurationBackoff=Math.Min(30,configurationBackoff*2);}
                    }
                    if(token==null) continue;
                    // Does at most one application request or one telemetry batch per pass, so
                    // control traffic is rechecked between them.
                    await ProcessApplicationWorkAsync(ct).ConfigureAwait(false);
                    if(token==null) continue;
                    // Sleeps until the earliest due time, with a floor of 10 ms. For example, at
                    // now 100 with heartbeat 110, refresh 130, expiry 400 and telemetry 105, the
                    // delay is 5 seconds.
                    double delay=Math.Max(.01,Math.Min(expiresAt,Math.Min(configurationDue,Math.Min(Math.Min(NextRefreshDue,heartbeatAt),Math.Min(NextApplicationRequestDue(),NextTelemetryDue()))))-clock.Elapsed.TotalSeconds);
                    // Waits at most one day. Enqueued work, recorded telemetry or a cancellation
                    // registration releases controlWake and ends the wait early.
                    await controlWake.WaitAsync(TimeSpan.FromSeconds(Math.Min(delay,86400)),ct).ConfigureAwait(false);
                } catch (JalnevexApiException ex) when (NeedsLogin(ex)) {
                    // The session must be replaced. Dropping the token makes the next pass log in
                    // again after a short RetryPolicy delay.
                    token = null;
                    Publish(JalnevexStatus.SessionLost, httpStatus: ex.StatusCode);
                    await Task.Delay(TimeSpan.FromSeconds(RetryPolicy.DelaySeconds(1, 0)), ct).ConfigureAwait(false);
                } catch (JalnevexApiException ex) when (AuthorizationRefused(ex)) {
                    // After resumption the token is null, so the next pass logs in again, possibly
                    // with the new secret.
                    await SuspendAuthenticationAsync(ex,ct).ConfigureAwait(false);
                }
            }
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; } catch(Exception ex){failure=ex;Publish(JalnevexStatus.Faulted); throw;} finally{ ReleaseTelemetryLease(); CloseApplicationWork(failure); }
        }

        /// <summary>
        /// Repeats login until the login and the configuration load both succeed, with a fresh
        /// request id on each attempt. Transient HTTP failures are retried inside SendAsync.
        /// Rejections that call for login are retried here after a delay, and other API errors,
        /// such as refusals, propagate.
        /// </summary>
        private async Task ConnectAsync(CancellationToken ct) {
            Publish(JalnevexStatus.Connecting);
            while (true) {
            var body = new Dictionary<string, object> {
                {"guid", options.AgentGuid.ToString("D")}, {"secreto", options.AgentSecret}, {"loginRequestId", NewRequestId()},
                {"bootId", identity.BootId}, {"hostname", options.Hostname}, {"versionAgente", options.AgentVersion},
                {"timestampClienteUtc", UtcNow()}
            };
            // Tells the server which session this login replaces.
            if (sessionId != null) body["sessionIdAnterior"] = sessionId;
            try {
                    // Taken before the send, so expiresAt counts from the send time and is never
                    // later than the server's.
                    double started = clock.Elapsed.TotalSeconds;
                    var response = await SendAsync("login", body, false, ct).ConfigureAwait(false);
                    // The response must echo this attempt's request id.
                    ValidateSessionOperation(response, (string)body["loginRequestId"]);
                    SetSession(response, started, true);
                    // A new session makes any pending refresh and its backoff meaningless.
                    pendingRefreshBody = null;
                    refreshRetryAt = 0; refreshBackoff = 1;
                    configurationDue = double.PositiveInfinity; configurationBackoff = 1;
                    // Loaded without yielding, so SendAsync keeps retrying transient failures.
                    // Making the heartbeat due now has the loop report right after the connect.
                    await ConfigurationAsync(ct).ConfigureAwait(false);
                    heartbeatAt = clock.Elapsed.TotalSeconds;
                    Publish(JalnevexStatus.Connected);
                    break;
                } catch (JalnevexApiException ex) when (NeedsLogin(ex) || ex.Action == "login_again") {
                    token = null;
                    Publish(JalnevexStatus.Retrying, httpStatus: ex.StatusCode);
                    await Task.Delay(TimeSpan.FromSeconds(RetryPolicy.DelaySeconds(1, 0)), ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Fetches configuration with a GET, since the body is null. The loop passes
        /// yieldOnTransient and a deadline; the login path waits through retries instead.
        /// </summary>
        private async Task ConfigurationAsync(CancellationToken ct, bool yieldOnTransient=false, double? deadline=null) {
            double started = clock.Elapsed.TotalSeconds;
            var response=await SendAsync("configuracion",null,true,ct,yieldOnTransient,deadline).ConfigureAwait(false);
            var remote = AgentConfiguration.Parse(Object(response, "configuracion"));
            double recommended = remote.LifePolicy.HeartbeatIntervalSeconds;
            // Requires the response to carry the current session id. If it does not, nothing from
            // this configuration is applied.
            SetSession(response, started, false);
            recommendedIntervalSeconds=recommended;
            // The heartbeat period stays under half the recommended one and is at least 1 second.
            // For recommended 60 the limit is 29, so an option of 45 gives 29 and an option of 10
            // gives 10. For recommended 2 the result is 1.
            double belowHalf=Math.Max(1,recommended/2-1);
            intervalSeconds = Math.Min(belowHalf,options.HeartbeatInterval?.TotalSeconds??belowHalf);
            configurationRevision = remote.Revision;
            policyRevision = remote.PolicyRevision;
            configuration = remote;
            // Only pulls the next heartbeat earlier when the new period is shorter; it never
            // postpones one already due.
            heartbeatAt = Math.Min(heartbeatAt,clock.Elapsed.TotalSeconds+intervalSeconds);
            Publish(JalnevexStatus.ConfigurationApplied);
        }

        /// <summary>
        /// Renews the session token. Transient failures throw DeferredWorkException back to
        /// RunAsync, and the pending body is kept for the next try. The request must finish before
        /// the next heartbeat or the session expiry.
        /// </summary>
        private async Task RefreshAsync(CancellationToken ct) {
            // Built only on the first attempt of a refresh. Retries reuse the request id, the
            // current session id and the start time.
            if (pendingRefreshBody == null) { pendingRefreshBody=Context();pendingRefreshBody["refreshRequestId"]=NewRequestId();pendingRefreshBody["sessionIdActual"]=sessionId;pendingRefreshStarted=clock.Elapsed.TotalSeconds; }
            var body = pendingRefreshBody;
            var response=await SendAsync("session/refresh",body,true,ct,true,Math.Min(heartbeatAt,expiresAt)).ConfigureAwait(false);
            ValidateSessionOperation(response, (string)body["refreshRequestId"], (string)body["sessionIdActual"]);
            // Expiry counts from the first attempt's start, which keeps the estimate conservative
            // across retries.
            SetSession(response, pendingRefreshStarted, true);
            pendingRefreshBody=null;
            refreshRetryAt=0; refreshBackoff=1;
            Publish(JalnevexStatus.SessionRenewed);
            await CoordinateAsync(response,ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends one sequenced heartbeat. It never throws for transient failures or a stale
        /// sequence; those only reschedule it. An acknowledgement for a different sequence faults
        /// the run.
        /// </summary>
        private async Task HeartbeatAsync(CancellationToken ct) {
            var body=Context();
            long sentSequence=identity.NextSequence();
            body["seq"]=sentSequence;
            body["uptimeSeconds"]=(long)clock.Elapsed.TotalSeconds;
            double started = clock.Elapsed.TotalSeconds;
            Dictionary<string, object> response;
            // A transient failure reschedules with a backoff of 1 to 30 seconds combined with
            // Retry-After, and returns without touching the session.
            try{response=await SendAsync("heartbeat",body,true,ct).ConfigureAwait(false);}
            catch(DeferredHeartbeatException ex){heartbeatAt=clock.Elapsed.TotalSeconds+RetryPolicy.DelaySeconds(heartbeatRetrySeconds,ex.RetryAfterSeconds);heartbeatRetrySeconds=Math.Min(30,heartbeatRetrySeconds*2);return;}
            catch(JalnevexApiException ex) when(ex.StatusCode==409 && ex.Code=="heartbeat_seq_antiguo" && ex.Action=="continue") {
                // The server reports a stale sequence but says to continue, so the next heartbeat
                // is scheduled at the normal period.
                heartbeatAt=clock.Elapsed.TotalSeconds+intervalSeconds; return;
            }
            var heartbeat=Object(response,"heartbeat");
            if (HeartbeatSequence(heartbeat) != sentSequence) throw new InvalidOperationException("Server acknowledged an unexpected heartbeat sequence.");
            // A heartbeat issues no token; it can only move the refresh time earlier and update
            // the control state.
            SetSession(response, started, false);
            heartbeatRetrySeconds=1;
            heartbeatAt=clock.Elapsed.TotalSeconds+intervalSeconds;
            Publish(JalnevexStatus.HeartbeatAccepted, sentSequence);
            await CoordinateAsync(response,ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Turns the server's coordination block into scheduling changes. A response without that
        /// block throws InvalidOperationException.
        /// </summary>
        private Task CoordinateAsync(Dictionary<string, object> response, CancellationToken ct) {
            var coordination=Object(response,"coordinacion"); var action=String(coordination,"accion");
            // The next loop pass sees the null token and logs in again.
            if (action == "login_required") { token = null; return Task.CompletedTask; }
            // Scheduled only when nothing is pending, so a reload that is already backing off
            // keeps its retry time.
            if (Flag(coordination, "requiereConfiguracion") || Flag(coordination, "requierePolitica") || action == "refresh_config") { if(double.IsPositiveInfinity(configurationDue)) configurationDue=clock.Elapsed.TotalSeconds; }
            // Makes the refresh due now, but NextRefreshDue still honours any backoff in
            // refreshRetryAt.
            if (Flag(coordination, "requiereRefreshSesion") || action == "refresh_session") refreshAt = clock.Elapsed.TotalSeconds;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Fields shared by refresh and heartbeat bodies. Sending the known revisions lets the
        /// server judge whether a reload is needed.
        /// </summary>
        private Dictionary<string, object> Context() { return new Dictionary<string, object> { {"bootId", identity.BootId}, {"timestampClienteUtc", UtcNow()}, {"revisionConfiguracionConocida",configurationRevision}, {"revisionPoliticaConocida",policyRevision} }; }
        /// <summary>
        /// Matches the response to its request through the echoed request id and, for a refresh,
        /// the session it replaced. A mismatch faults the caller's operation rather than being
        /// retried.
        /// </summary>
        private static void ValidateSessionOperation(Dictionary<string, object> response, string requestId, string previousSessionId = null) {
            if (String(response, "requestId") != requestId) throw new InvalidOperationException("Session response does not match the request identity.");
            if (previousSessionId != null && String(Object(response, "sesion"), "previousSessionId") != previousSessionId)
                throw new InvalidOperationException("Refresh response does not match the previous session identity.");
        }
        /// <summary>
        /// Fails unless the response names the configured agent guid.
        /// </summary>
        private void ValidateAgentIdentity(Dictionary<string, object> response) {
            Guid guid;
            if (!Guid.TryParse(String(Object(response, "agente"), "guid"), out guid) || guid != options.AgentGuid)
                throw new InvalidOperationException("Response does not match the configured agent identity.");
        }
        /// <summary>
        /// Applies a session block. A new token resets the token and expiry. Otherwise the session
        /// id must be unchanged, and only the refresh time may move earlier.
        /// </summary>
        private void SetSession(Dictionary<string, object> response, double started, bool newToken) {
            // The route passed to the parser is inferred from which keys the response carries. A
            // refresh is recognised by the session block's previousSessionId.
            var control=AgentControlState.Parse(response.ContainsKey("configuracion")?"configuracion":response.ContainsKey("heartbeat")?"heartbeat":Object(response,"sesion").ContainsKey("previousSessionId")?"session/refresh":"login",response);
            var session = Object(response, "sesion"); string id=String(session,"sessionId"); double expiresIn=Number(session,"expiresInSeconds"), renewBefore=Number(session,"renewBeforeSeconds");
            // An empty id, a negative lifetime or a renew margin under 1 second is rejected before
            // any field changes.
            if (string.IsNullOrEmpty(id) || expiresIn < 0 || renewBefore < 1) throw new InvalidOperationException("Invalid session response.");
            if (newToken) { string value=String(session,"sessionToken"); if(string.IsNullOrEmpty(value)) throw new InvalidOperationException("Missing session token."); token=value; expiresAt=started+expiresIn; }
            else if (sessionId != id) throw new InvalidOperationException("Unexpected session identity.");
            sessionId = id;
            // With expiresIn 600 and renewBefore 120, a new token refreshes after min(299, 480) =
            // 299 seconds, and a heartbeat or configuration response suggests 480. A result at or
            // below zero becomes 0.1.
            double refreshIn=newToken?Math.Min(expiresIn/2-1,expiresIn-renewBefore):expiresIn-renewBefore;
            double schedule=started+Math.Max(.1,refreshIn);
            refreshAt=newToken?schedule:Math.Min(refreshAt,schedule);
            controlState=control;
        }

        /// <summary>
        /// Sends one API call and retries transient failures. The yield flag turns a transient
        /// failure into DeferredWorkException, and the heartbeat route turns it into
        /// DeferredHeartbeatException. Other callers back off and loop. Error responses throw
        /// JalnevexApiException, and malformed success responses throw InvalidOperationException;
        /// neither is retried.
        /// </summary>
        private async Task<Dictionary<string, object>> SendAsync(string route, object body, bool authenticated, CancellationToken ct,bool yieldOnTransient=false,double? deadline=null,string rawJson=null) {
            // Telemetry passes its payload already serialized in rawJson. With neither a body nor
            // rawJson the request is a GET.
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; string json=rawJson??(body == null ? null : serializer.Serialize(body)); int attempt = 0;
            while (true) {
                ct.ThrowIfCancellationRequested();
                // Reported as a login_required rejection, so NeedsLogin routes it to a reconnect.
                if (authenticated && clock.Elapsed.TotalSeconds >= expiresAt) { Publish(JalnevexStatus.SessionLost,failureReason:JalnevexFailureReason.SessionExpired,operation:route); throw new JalnevexApiException(403,"session_expired_locally","login_required",null); }
                int? statusCode=null; JalnevexFailureReason? reason=null; TimeSpan? deferredRetryAfter=null;
                try {
                    using (var attemptTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
                    using (var request = new HttpRequestMessage(json == null ? HttpMethod.Get : HttpMethod.Post, new Uri(new Uri(options.BaseUrl), "api/agentes/v1/" + route))) {
                        // The attempt budget is the configured timeout, cut to the session's
                        // remaining life, to the time left before a refresh for heartbeats, and to
                        // any deadline the caller gives.
                        double requestBudget=options.RequestTimeout.TotalSeconds;
                        if(authenticated) requestBudget=Math.Min(requestBudget,expiresAt-clock.Elapsed.TotalSeconds);
                        if(route=="heartbeat") requestBudget=Math.Min(requestBudget,NextRefreshDue-clock.Elapsed.TotalSeconds);
                        if(deadline.HasValue) requestBudget=Math.Min(requestBudget,deadline.Value-clock.Elapsed.TotalSeconds);
                        // The 10 ms floor keeps an exhausted budget from reaching CancelAfter as
                        // zero or negative.
                        attemptTimeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(.01,requestBudget)));
                        // Passes the handler a per-request budget of a third of the attempt
                        // budget, capped by HeartbeatFamilyProbeTimeout.
                        if(route=="heartbeat") request.Properties["Jalnevex.HeartbeatFamilyBudgetSeconds"]=Math.Max(.01,Math.Min(options.HeartbeatFamilyProbeTimeout.TotalSeconds,requestBudget/3));
                        if (authenticated) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        // Headers are read first; the body is then read under the same attempt
                        // token by ReadResponseBodyAsync.
                        using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attemptTimeout.Token).ConfigureAwait(false)) {
                            statusCode = (int)response.StatusCode;
                            // 408, 429 and any 5xx are treated as transient, and their body is not
                            // read.
                            if (statusCode == 408 || statusCode == 429 || statusCode >= 500) {
                                reason = statusCode == 429 ? JalnevexFailureReason.RateLimited : statusCode == 408 ? JalnevexFailureReason.RequestTimeout : JalnevexFailureReason.NetworkUnavailable;
                                deferredRetryAfter = response.Headers.RetryAfter?.Delta;
                                // A date form is converted with the wall clock and can come out
                                // negative when that date has already passed.
                                if (deferredRetryAfter == null && response.Headers.RetryAfter?.Date != null) deferredRetryAfter = response.Headers.RetryAfter.Date.Value - wallClockUtc();
                            } else {
                            string text = await ReadResponseBodyAsync(response, attemptTimeout.Token).ConfigureAwait(false);
                            // A non-JSON or non-object body leaves data null; for a success status
                            // that is rejected below.
                            Dictionary<string, object> data = null; try { data = serializer.DeserializeObject(text) as Dictionary<string, object>; } catch (ArgumentException) { }
                            // 422 responses are flagged specially for the session, heartbeat and
                            // telemetry routes. Rejections are published and thrown, not retried.
                            if (!response.IsSuccessStatusCode) { var apiError = JalnevexApiException.FromResponse(statusCode.Value, data,statusCode==422&&(route=="login"||route=="session/refresh"||route=="heartbeat"||route=="telemetria")); Publish(route=="heartbeat"?JalnevexStatus.HeartbeatRejected:JalnevexStatus.RequestRejected,httpStatus:statusCode,failureReason:NeedsLogin(apiError)?JalnevexFailureReason.SessionRejected:JalnevexFailureReason.RequestRejected,operation:route); throw apiError; }
                            bool ddnsIntentionSuccess = route.StartsWith("ddns/", StringComparison.Ordinal) && route.EndsWith("/intenciones", StringComparison.Ordinal);
                            // 202 is accepted only for DDNS intention routes; every other success
                            // must be 200.
                            if (statusCode != 200 && (!ddnsIntentionSuccess || statusCode != 202)) throw new InvalidOperationException("Unexpected Jalnevex response status for " + route + ".");
                            // Every route except telemetria must also carry ok set to true.
                            if (data == null || (route != "telemetria" && !Flag(data, "ok"))) throw new InvalidOperationException("Invalid Jalnevex response.");
                            // Session and control routes must name this agent. Heartbeat and
                            // configuration responses must also belong to the current session.
                            if (route=="login"||route=="session/refresh"||route=="heartbeat"||route=="configuracion"||route=="me") { ValidateAgentIdentity(data); if(route=="me") AgentState.Parse(data); else { var control=AgentControlState.Parse(route,data); if((route=="heartbeat"||route=="configuracion") && control.Session.SessionId!=sessionId) throw new InvalidOperationException("Control response does not match the current session."); } }
                            return data; } } } } }
                catch (HttpRequestException) { reason = JalnevexFailureReason.NetworkUnavailable; }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { reason = JalnevexFailureReason.RequestTimeout; }
                // Reached after a transient status, a network error or an attempt timeout. The
                // filter above separates a timeout from caller cancellation, which propagates.
                Publish(JalnevexStatus.Retrying,httpStatus:statusCode,failureReason:reason,operation:route);
                if (yieldOnTransient) throw new DeferredWorkException(deferredRetryAfter?.TotalSeconds ?? 0);
                if(route=="heartbeat") throw new DeferredHeartbeatException(deferredRetryAfter?.TotalSeconds ?? 0);
                // Attempts wait 1, 2, 4, 8, 16 and then 30 seconds, combined with Retry-After by
                // RetryPolicy.
                double boundedBackoff=Math.Min(30,Math.Pow(2,Math.Min(attempt++,5)));
                double delay=RetryPolicy.DelaySeconds(boundedBackoff,deferredRetryAfter?.TotalSeconds ?? 0);
                // Never sleeps past the local session expiry, so the next attempt can report the
                // loss promptly.
                if(authenticated) delay=Math.Min(delay,Math.Max(.01,expiresAt-clock.Elapsed.TotalSeconds));
                await Task.Delay(TimeSpan.FromSeconds(delay),ct).ConfigureAwait(false);
            }
        }
        private static async Task<string> ReadResponseBodyAsync(HttpResponseMessage response, CancellationToken ct) {
            // HttpClient's async body APIs are not promised to observe their cancellation token.
            // If the body is larger than its buffer, ReadAsStringAsync can continue asynchronously
            // after the request CTS is disposed. Consume any eventual exception in the detached
            // continuation and let Dispose abort the response without waiting unbounded.
            ct.ThrowIfCancellationRequested();
            Task<string> read = response.Content.ReadAsStringAsync();
            read.ContinueWith(task => { var observed = task.Exception; }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            var cancelled=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using(ct.Register(()=>cancelled.TrySetResult(true))) {
            if(await Task.WhenAny(read,cancelled.Task).ConfigureAwait(false)!=read) { response.Dispose(); ct.ThrowIfCancellationRequested(); }
            // Checked again after the read, so a cancellation that arrives just as the body
            // completes still wins.
            ct.ThrowIfCancellationRequested(); return await read.ConfigureAwait(false); }
        }

        /// <summary>
        /// Retry-After is clamped to between 0 and one day, which also absorbs negative values from
        /// past dates.
        /// </summary>
        private sealed class DeferredHeartbeatException:Exception { internal double RetryAfterSeconds{get;private set;} internal DeferredHeartbeatException(double seconds){RetryAfterSeconds=Math.Max(0,Math.Min(86400,seconds));} }
        /// <summary>
        /// A queued application request. Due starts at 0, so new work is due at once. Its result
        /// runs continuations asynchronously, so caller code does not run inside the loop when the
        /// loop settles it.
        /// </summary>
        private sealed class ApplicationWork { internal string Route; internal object Body; internal CancellationToken Cancellation; internal CancellationTokenRegistration Registration; internal double Due; internal double Backoff=1; internal readonly TaskCompletionSource<Dictionary<string,object>> Result=new TaskCompletionSource<Dictionary<string,object>>(TaskCreationOptions.RunContinuationsAsynchronously); }
        /// <summary>
        /// Unlike the heartbeat variant, this does not clamp the retry delay.
        /// </summary>
        private sealed class DeferredWorkException:Exception{internal readonly double RetryAfterSeconds;internal DeferredWorkException(double seconds){RetryAfterSeconds=seconds;}}
        /// <summary>
        /// An explicit login_required action always means log in again, and any other non-empty
        /// action never does. Without an action, only the listed status and code pairs count.
        /// </summary>
        private static bool NeedsLogin(JalnevexApiException ex) {
            if (ex.Action == "login_required") return true;
            if (!string.IsNullOrEmpty(ex.Action)) return false;
            switch (ex.StatusCode) {
                case 401: return ex.Code == "bearer_requerido";
                case 403: return ex.Code == "sesion_no_vigente";
                case 409: return ex.Code == "estado_inconsistente_relogin_requerido" || ex.Code == "session_id_actual_no_coincide" || ex.Code == "boot_id_incoherente" || ex.Code == "refresh_concurrente";
                case 410: return ex.Code == "RESPUESTA_SESION_NO_RECUPERABLE";
                default: return false;
            }
        }
        /// <summary>
        /// 401 or 403 that neither needs a login nor asks for one; these suspend the run until
        /// RetryAuthentication.
        /// </summary>
        private static bool AuthorizationRefused(JalnevexApiException ex){return (ex.StatusCode==401||ex.StatusCode==403)&&!NeedsLogin(ex)&&ex.Action!="login_again";}

        /// <summary>
        /// Builds a UUID in the version 7 layout: a 48-bit millisecond timestamp, then random bits,
        /// with the version and variant bits forced.
        /// </summary>
        internal static string NewRequestId() {
            byte[] value = new byte[16];
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(value);
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Writes the low 48 bits of the timestamp big-endian into bytes 0 to 5, so ids sort by
            // creation time.
            for (int index = 5; index >= 0; index--) { value[index] = (byte)timestamp; timestamp >>= 8; }
            value[6] = (byte)((value[6] & 0x0F) | 0x70);
            value[8] = (byte)((value[8] & 0x3F) | 0x80);
            string hex = BitConverter.ToString(value).Replace("-", "").ToLowerInvariant();
            return hex.Substring(0, 8) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4) + "-" + hex.Substring(16, 4) + "-" + hex.Substring(20);
        }
        /// <summary>
        /// Round-trip format, with the offset, in UTC.
        /// </summary>
        private string UtcNow() { return wallClockUtc().ToUniversalTime().ToString("o", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Object throws when the key is missing or not a JSON object, while String returns null
        /// when the key is missing or not a string.
        /// </summary>
        private static Dictionary<string, object> Object(Dictionary<string, object> data, string key) { object value; if (data == null || !data.TryGetValue(key, out value) || !(value is Dictionary<string, object>)) throw new InvalidOperationException("Missing response object: " + key); return (Dictionary<string, object>)value; }
        private static string String(Dictionary<string, object> data, string key) { object value; if (data == null || !data.TryGetValue(key, out value)) return null; return value as string; }
        /// <summary>
        /// JavaScriptSerializer yields int, long or decimal for numbers. Only non-negative whole
        /// values are accepted.
        /// </summary>
        private static long HeartbeatSequence(Dictionary<string, object> heartbeat) {
            object value;
            if (heartbeat.TryGetValue("seqAceptado", out value)) {
                if (value is int && (int)value >= 0) return (int)value;
                if (value is long && (long)value >= 0) return (long)value;
                if (value is decimal) { decimal d = (decimal)value; if (d >= 0 && d <= long.MaxValue && decimal.Truncate(d) == d) return (long)d; }
            }
            throw new InvalidOperationException("Invalid acknowledged heartbeat sequence.");
        }
        private static double Number(Dictionary<string, object> data, string key) { object value; if (!data.TryGetValue(key, out value) || value == null) throw new InvalidOperationException("Missing response number: " + key); return Convert.ToDouble(value,CultureInfo.InvariantCulture); }
        /// <summary>
        /// Only a real boolean true counts; strings, numbers and a missing key are false.
        /// </summary>
        private static bool Flag(Dictionary<string, object> data, string key) { object value; return data != null && data.TryGetValue(key, out value) && value is bool && (bool)value; }
        /// <summary>
        /// Calls each subscriber separately and swallows its exceptions, so a failing handler
        /// cannot stop the loop or hide the event from the others.
        /// </summary>
        private void Publish(JalnevexStatus status, long? sequence = null, int? httpStatus = null, JalnevexFailureReason? failureReason = null, string operation=null) {
            var handler = StatusChanged;
            if (handler == null) return;
            foreach (EventHandler<JalnevexStatusEventArgs> subscriber in handler.GetInvocationList()) {
                // The next refresh interval is null without a token, and each subscriber gets its
                // own event args.
                try { subscriber(this, new JalnevexStatusEventArgs(status, sequence, httpStatus, recommendedIntervalSeconds>0?(TimeSpan?)DiagnosticInterval(recommendedIntervalSeconds):null, intervalSeconds>0?(TimeSpan?)DiagnosticInterval(intervalSeconds):null, token==null?(TimeSpan?)null:DiagnosticInterval(Math.Max(0,NextRefreshDue-clock.Elapsed.TotalSeconds)),failureReason,operation)); } catch { }
            }
        }
        /// <summary>
        /// Very large or infinite values map to TimeSpan.MaxValue, where TimeSpan.FromSeconds would
        /// throw.
        /// </summary>
        private static TimeSpan DiagnosticInterval(double seconds) { return seconds >= TimeSpan.MaxValue.TotalSeconds - 1 ? TimeSpan.MaxValue : TimeSpan.FromSeconds(seconds); }
        /// <summary>
        /// Runs once. It blocks on StopAsync, and the HttpClient is disposed even if the stop
        /// throws.
        /// </summary>
        public void Dispose() {
            if (disposed) return; disposed = true;
            try { StopAsync().GetAwaiter().GetResult(); } finally { http.Dispose(); }
        }

        public AgentConfiguration CurrentConfiguration{get{return configuration;}}
        /// <summary>
        /// Fetches one page through the loop's work queue and validates the limit, every
        /// concession's id and version, and the required sub-objects before returning.
        /// </summary>
        public async Task<DdnsPage> GetDdnsPageAsync(int limit=100,string cursor=null,CancellationToken cancellationToken=default(CancellationToken)) {
            if(limit<1||limit>500)throw new ArgumentOutOfRangeException("limit");
            if(cursor!=null&&cursor.Length==0)throw new ArgumentException("Cursor cannot be empty.","cursor");
            string route="ddns?limit="+limit.ToString(CultureInfo.InvariantCulture);
            // The cursor is escaped because it is server-supplied and placed in the query string.
            if(cursor!=null)route+="&cursor="+Uri.EscapeDataString(cursor);
            Dictionary<string,object> response=await EnqueueApplicationWork(route,null,cancellationToken).ConfigureAwait(false);
            DdnsResponseValidation.Page(response);
            DdnsPage page=DdnsJson.Read<DdnsPage>(response);
            if(page.Pagination==null||page.Pagination.Limit<1||page.Pagination.Limit>500)throw new InvalidOperationException("Invalid DDNS pagination.");
            foreach(DdnsConcession concession in page.Concessions){if(concession==null||concession.Record==null||concession.Capabilities==null)throw new InvalidOperationException("Invalid DDNS concession.");DdnsJson.ValidateId(concession.Id);DdnsJson.ValidateVersion(concession.Version);}
            return page;
        }
        /// <summary>
        /// Follows cursors until none is returned. An empty or repeated cursor throws, so a server
        /// loop cannot make this run forever.
        /// </summary>
        public async Task<IReadOnlyList<DdnsConcession>> GetDdnsConcessionsAsync(CancellationToken cancellationToken=default(CancellationToken)) {
            List<DdnsConcession> result=new List<DdnsConcession>();HashSet<string> cursors=new HashSet<string>();string cursor=null;
            do{DdnsPage page=await GetDdnsPageAsync(100,cursor,cancellationToken).ConfigureAwait(false);result.AddRange(page.Concessions);cursor=page.Pagination.NextCursor;if(cursor!=null&&(cursor.Length==0||!cursors.Add(cursor)))throw new InvalidOperationException("The server returned a repeated or empty DDNS cursor.");}while(cursor!=null);
            return result.AsReadOnly();
        }
        /// <summary>
        /// Posts the intention to the concession's route, where SendAsync also accepts 202. It then
        /// checks the result's version and requires contract version 1 with the expected profile.
        /// </summary>
        public async Task<DdnsIntentionResult> SendDdnsIntentionAsync(DdnsIntention intention,CancellationToken cancellationToken=default(CancellationToken)) {
            if(intention==null)throw new ArgumentNullException("intention");
            Dictionary<string,object> response=await EnqueueApplicationWork("ddns/"+intention.ConcessionId+"/intenciones",intention.Body(),cancellationToken).ConfigureAwait(false); DdnsResponseValidation.Intention(response);DdnsIntentionResult result=DdnsJson.Read<DdnsIntentionResult>(response);DdnsJson.ValidateVersion(result.Version);if(result.ContractVersion!=1||result.Profile!="ddns_agentes@1/resultado")throw new InvalidOperationException("Unsupported DDNS contract version.");return result;
        }

        /// <summary>
        /// Queues a request for the loop and returns its task. It throws when the client is
        /// disposed, not accepting, or already holding 64 requests. The cancellation callback takes
        /// no lock, so it can run inside Register without deadlocking. It settles the task and
        /// wakes the loop, which then purges the entry.
        /// </summary>
        private Task<Dictionary<string,object>> EnqueueApplicationWork(string route,object body,CancellationToken ct) {
            ct.ThrowIfCancellationRequested(); ApplicationWork work;
            lock(applicationWorkGate){if(disposed)throw new ObjectDisposedException("JalnevexClient");if(!applicationWorkAccepting)throw new InvalidOperationException("Application requests require a started agent with authorized access.");if(applicationWork.Count>=64)throw new InvalidOperationException("Too many pending application requests (maximum 64).");work=new ApplicationWork{Route=route,Body=body,Cancellation=ct};work.Registration=ct.Register(()=>{work.Result.TrySetCanceled();controlWake.Release();});applicationWork.Add(work);controlWake.Release();return work.Result.Task;}
        }
        /// <summary>
        /// Sends the first due request. A transient failure pushes only that request back with its
        /// own backoff. A login rejection drops the token and retries the request after
        /// reconnecting. A refusal on me fails the request and is rethrown to suspend the run.
        /// Other errors, including refusals on other routes, fail just that request.
        /// </summary>
        private async Task ProcessApplicationRequestAsync(CancellationToken ct) {
            ApplicationWork work;
            // Settled entries, such as those cancelled by callers, are removed first. Among due
            // entries, the oldest one queued is taken.
            lock(applicationWorkGate){foreach(ApplicationWork settled in applicationWork.Where(w=>w.Result.Task.IsCompleted).ToArray()){applicationWork.Remove(settled);settled.Registration.Dispose();}work=applicationWork.FirstOrDefault(w=>w.Due<=clock.Elapsed.TotalSeconds);} if(work==null)return; double deadline=Math.Min(heartbeatAt,NextRefreshDue);
            // Like the other queued work, it is skipped when less than 50 ms remain before the
            // next heartbeat or refresh.
            if(deadline-clock.Elapsed.TotalSeconds<.05)return;
            // The linked token lets either the run or the caller cancel the attempt.
            try{using(var linked=CancellationTokenSource.CreateLinkedTokenSource(ct,work.Cancellation)){var response=await SendAsync(work.Route,work.Body,true,linked.Token,true,deadline).ConfigureAwait(false);if(work.Route=="me"&&AgentState.Parse(response).Session.SessionId!=sessionId)throw new InvalidOperationException("Agent state does not match the current session.");work.Result.TrySetResult(response);}}
            catch(DeferredWorkException ex){work.Due=clock.Elapsed.TotalSeconds+RetryPolicy.DelaySeconds(work.Backoff,ex.RetryAfterSeconds);work.Backoff=Math.Min(30,work.Backoff*2);}
            catch(JalnevexApiException ex) when(NeedsLogin(ex)){token=null;work.Due=clock.Elapsed.TotalSeconds+RetryPolicy.DelaySeconds(1,0);}
            catch(JalnevexApiException ex) when(work.Route=="me"&&AuthorizationRefused(ex)){work.Result.TrySetException(ex);throw;}
            catch(OperationCanceledException) when(ct.IsCancellationRequested||work.Cancellation.IsCancellationRequested){work.Result.TrySetCanceled();}
            catch(Exception ex){work.Result.TrySetException(ex);}
        }
        /// <summary>
        /// Settled entries count as due now, so the loop comes back promptly to purge them.
        /// </summary>
        private double NextApplicationRequestDue(){lock(applicationWorkGate)return applicationWork.Count==0?double.PositiveInfinity:applicationWork.Min(w=>w.Result.Task.IsCompleted?0:w.Due);}
        /// <summary>
        /// With no error the pending requests are cancelled; otherwise they fail with that error.
        /// New requests are refused until the next connect.
        /// </summary>
        private void CloseApplicationWork(Exception error=null){lock(applicationWorkGate){applicationWorkAccepting=false;foreach(ApplicationWork work in applicationWork){if(error==null)work.Result.TrySetCanceled();else work.Result.TrySetException(error);work.Registration.Dispose();}applicationWork.Clear();}}
        public async Task<AgentState> GetAgentStateAsync(CancellationToken cancellationToken=default(CancellationToken)){return AgentState.Parse(await EnqueueApplicationWork("me",null,cancellationToken).ConfigureAwait(false));}

        public event EventHandler<TelemetryDeliveryEventArgs> TelemetryDeliveryChanged;
        public Exception TelemetryDeliveryFailure { get { return telemetryDeliveryFailure; } }
        /// <summary>
        /// Buffers one observation for the loop. Only an accepted observation wakes it, and
        /// rejection is reported through the result rather than an exception.
        /// </summary>
        public TelemetryEnqueueResult RecordTelemetry(TelemetryObservation observation, SignalPriority priority = SignalPriority.Normal) {
            if (disposed) throw new ObjectDisposedException("JalnevexClient");
            if (options.TelemetryBuffer == null) throw new InvalidOperationException("No telemetry buffer configured.");
            var result = options.TelemetryBuffer.Enqueue(observation, priority);
            if (result.Accepted) controlWake.Release();
            return result;
        }
        /// <summary>
        /// Only valid while telemetry is paused in a running client. The flag makes telemetry due
        /// at once on the next pass.
        /// </summary>
        public void RetryTelemetryDelivery() {
            if (disposed) throw new ObjectDisposedException("JalnevexClient");
            if (lifetime == null || lifetime.IsCancellationRequested || telemetryDeliveryFailure == null) throw new InvalidOperationException("Telemetry delivery is not paused in a running client.");
            Interlocked.Exchange(ref telemetryRetryRequested, 1);
            controlWake.Release();
        }
        private void ResetTelemetryDelivery() { telemetryDue=0;telemetryBackoff=1;telemetryTurn=true;telemetryDeliveryFailure=null;Interlocked.Exchange(ref telemetryRetryRequested,0); }
        /// <summary>
        /// A pending retry makes telemetry due now, a pause makes it never due, and otherwise the
        /// scheduled time applies. It starts at 0, so the first pass sends at once.
        /// </summary>
        private double NextTelemetryDue() { if(options.TelemetryBuffer==null)return double.PositiveInfinity;if(Volatile.Read(ref telemetryRetryRequested)!=0)return 0;if(telemetryDeliveryFailure!=null)return double.PositiveInfinity;return telemetryDue; }
        /// <summary>
        /// When both are due and telemetryTurn is true, telemetry runs and the flag turns false, so
        /// the next pass runs the application request and sets it back.
        /// </summary>
        private async Task ProcessApplicationWorkAsync(CancellationToken ct){bool telemetry=NextTelemetryDue()<=clock.Elapsed.TotalSeconds;bool application=NextApplicationRequestDue()<=clock.Elapsed.TotalSeconds;if(telemetry&&(!application||telemetryTurn)){telemetryTurn=false;await ProcessTelemetryAsync(ct).ConfigureAwait(false);}else if(application){telemetryTurn=true;await ProcessApplicationRequestAsync(ct).ConfigureAwait(false);}}
        /// <summary>
        /// Sends one telemetry batch, keeping the lease across transient failures. Cancellation,
        /// login rejections and refusals are rethrown to RunAsync with the batch still leased. A
        /// 400 or 422 rejects the batch in the buffer, and any other failure pauses delivery.
        /// </summary>
        private async Task ProcessTelemetryAsync(CancellationToken ct){
            // A requested retry clears the pause and the backoff before anything else.
            if(Interlocked.Exchange(ref telemetryRetryRequested,0)!=0){telemetryDeliveryFailure=null;telemetryDue=0;telemetryBackoff=1;PublishTelemetry(TelemetryDeliveryStatus.Resumed);}
            if (options.TelemetryBuffer == null || telemetryDeliveryFailure != null) return; double deadline=Math.Min(heartbeatAt,NextRefreshDue); if(deadline-clock.Elapsed.TotalSeconds<.05)return; Dictionary<string,object> coordinationResponse=null;
            try {
                ct.ThrowIfCancellationRequested();
                // Leases only when no batch is held. When nothing is leased, the next try waits
                // one send interval.
                if(telemetryBatch==null&&!options.TelemetryBuffer.TryLeaseBatch(out telemetryBatch,options.TelemetryBatchSize,configurationRevision,policyRevision,options.TelemetryCatalog)){telemetryDue=clock.Elapsed.TotalSeconds+options.TelemetrySendInterval.TotalSeconds;return;}
                // Leasing may take time, so the deadline slack is checked again.
                if(deadline-clock.Elapsed.TotalSeconds<.05)return;
                // Sent as the raw payload in a POST. The parsed dictionary is serialized again so
                // TelemetryIngestionResult can read it.
                var raw=await SendAsync("telemetria",null,true,ct,true,deadline,telemetryBatch.Payload).ConfigureAwait(false);var response=TelemetryIngestionResult.Parse(TelemetryJson.Serialize(raw));
                options.TelemetryBuffer.CompleteBatch(response); string id=telemetryBatch.RequestId; telemetryBatch=null;
                telemetryDue=clock.Elapsed.TotalSeconds+options.TelemetrySendInterval.TotalSeconds;
                // Confirmed when nothing was rejected, Rejected when nothing was accepted,
                // otherwise PartiallyRejected.
                telemetryBackoff=1; PublishTelemetry(response.Rejected==0?TelemetryDeliveryStatus.Confirmed:response.Accepted==0?TelemetryDeliveryStatus.Rejected:TelemetryDeliveryStatus.PartiallyRejected,id,response.Accepted,response.Rejected);
                // Coordination is applied after the try, so a failure there is not mistaken for a
                // delivery failure.
                if(raw.ContainsKey("coordinacion")) coordinationResponse=raw;
            } catch(DeferredWorkException ex) {
                // The batch stays leased, so the retry resends the same request id.
                telemetryDue=clock.Elapsed.TotalSeconds+RetryPolicy.DelaySeconds(telemetryBackoff,ex.RetryAfterSeconds);telemetryBackoff=Math.Min(30,telemetryBackoff*2);PublishTelemetry(TelemetryDeliveryStatus.Retrying,telemetryBatch==null?null:telemetryBatch.RequestId);
            } catch(OperationCanceledException) when(ct.IsCancellationRequested) {throw;} catch(JalnevexApiException ex) when(NeedsLogin(ex)||AuthorizationRefused(ex)) {throw;}
            catch(JalnevexApiException ex) when(ex.StatusCode==400||ex.StatusCode==422) {
                try {
                    // The reason stored with the rejection is the server's code, or http_ plus the
                    // status, cut to 80 characters.
                    string id=telemetryBatch.RequestId;int count=telemetryBatch.Count;string statusClass=string.IsNullOrEmpty(ex.Code)?"http_"+ex.StatusCode:ex.Code;if(statusClass.Length>80)statusClass=statusClass.Substring(0,80);
                    options.TelemetryBuffer.RejectBatch(id,statusClass,"Jalnevex rejected this batch with HTTP "+ex.StatusCode+".");telemetryBatch=null;telemetryBackoff=1;
                    telemetryDue=clock.Elapsed.TotalSeconds+options.TelemetrySendInterval.TotalSeconds;PublishTelemetry(TelemetryDeliveryStatus.Rejected,id,0,count,ex);
                } catch(Exception storageError) {PauseTelemetry(storageError);}
            } catch(Exception ex) {PauseTelemetry(ex);}
            // Applies any coordination the telemetry response carried, in the same way as refresh
            // and heartbeat responses.
            if(coordinationResponse!=null) await CoordinateAsync(coordinationResponse,ct).ConfigureAwait(false);
        }
        /// <summary>
        /// Keeps any leased batch for when delivery resumes, and reports its id with the pause.
        /// </summary>
        private void PauseTelemetry(Exception error){telemetryDeliveryFailure=error;PublishTelemetry(TelemetryDeliveryStatus.Paused,telemetryBatch==null?null:telemetryBatch.RequestId,error:error);}
        /// <summary>
        /// Called when the run ends, to hand a held batch back to the buffer. A failure to release
        /// pauses telemetry, and the reference is dropped either way.
        /// </summary>
        private void ReleaseTelemetryLease(){if(telemetryBatch==null)return;try{options.TelemetryBuffer.ReleaseBatch(telemetryBatch.RequestId);}catch(Exception ex){PauseTelemetry(ex);}finally{telemetryBatch=null;}}
        /// <summary>
        /// Isolates subscribers in the same way as Publish.
        /// </summary>
        private void PublishTelemetry(TelemetryDeliveryStatus status,string id=null,int accepted=0,int rejected=0,Exception error=null){var handler=TelemetryDeliveryChanged;if(handler==null)return;foreach(EventHandler<TelemetryDeliveryEventArgs> subscriber in handler.GetInvocationList()){try{subscriber(this,new TelemetryDeliveryEventArgs{Status=status,BatchRequestId=id,Accepted=accepted,Rejected=rejected,Error=error});}catch{}}}
    }
}

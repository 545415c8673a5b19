/*
 * Sends heartbeat requests over both IPv4 and IPv6 and passes every other request to the inner
 * handler unchanged. For a heartbeat, it resolves the host once per address family through
 * ExplicitFamilyDns and alternates which family goes first on each call. It tries each resolved
 * address in rotated order, sending a rebuilt copy of the request straight to that IP with the
 * original Host header. A per-family time budget lets a slow first family give way to the second.
 * The two instance counters are the only shared state and are updated with Interlocked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Jalnevex.SDK
{
    public sealed class DualStackHeartbeatHandler : DelegatingHandler
    {
        /// <summary>
        /// Takes a host and a family; the default, ExplicitFamilyDns.QueryAsync, shares in-flight
        /// lookups across callers.
        /// </summary>
        private readonly Func<string, AddressFamily, Task<IPAddress[]>> resolve;
        private readonly Func<HttpRequestMessage, IPAddress, CancellationToken, Task<HttpResponseMessage>> send;
        /// <summary>
        /// Incremented once per heartbeat; its low bit picks which family is tried first.
        /// </summary>
        private int nextFamily;
        /// <summary>
        /// Incremented once per family that yields addresses; picks the starting address so
        /// successive heartbeats spread over the addresses.
        /// </summary>
        private int addressCursor;

        /// <summary>
        /// Redirects are disabled on the inner handler, which serves every non-heartbeat request.
        /// </summary>
        public DualStackHeartbeatHandler() : this(new HttpClientHandler { AllowAutoRedirect = false }) { }

        public DualStackHeartbeatHandler(HttpMessageHandler innerHandler)
            : this(innerHandler, ExplicitFamilyDns.QueryAsync, SendDirectAsync) { }

        /// <summary>
        /// Adapts a resolver that takes no family: it is called once per family, and the per-family
        /// filter in SendAsync keeps only the addresses that match.
        /// </summary>
        internal DualStackHeartbeatHandler(
            HttpMessageHandler innerHandler,
            Func<string, Task<IPAddress[]>> resolve,
            Func<HttpRequestMessage, IPAddress, CancellationToken, Task<HttpResponseMessage>> send)
            : this(innerHandler, (host, family) => resolve(host), send) { }

        internal DualStackHeartbeatHandler(
            HttpMessageHandler innerHandler,
            Func<string, AddressFamily, Task<IPAddress[]>> resolve,
            Func<HttpRequestMessage, IPAddress, CancellationToken, Task<HttpResponseMessage>> send)
            : base(innerHandler)
        {
            this.resolve = resolve;
            this.send = send;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only paths ending in the heartbeat route take the dual-stack path; the match is
            // ordinal and case-sensitive.
            if (!request.RequestUri.AbsolutePath.EndsWith("/api/agentes/v1/heartbeat", StringComparison.Ordinal))
                return await base.SendAsync(request, ct).ConfigureAwait(false);

            // Brackets are trimmed so an IPv6 literal host such as [::1] parses; a literal host
            // skips DNS and gives a single-family attempt.
            bool numeric = IPAddress.TryParse(
                request.RequestUri.DnsSafeHost.Trim('[', ']'),
                out IPAddress literal);
            // The first call increments to 1 and starts with IPv4, and the second gets 2 and
            // starts with IPv6; after int overflow the low bit still alternates.
            AddressFamily firstFamily = (Interlocked.Increment(ref nextFamily) & 1) == 1
                ? AddressFamily.InterNetwork
                : AddressFamily.InterNetworkV6;
            var families = numeric
                ? new[] { literal.AddressFamily }
                : new[] { firstFamily, firstFamily == AddressFamily.InterNetwork
                    ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork };
            // Both lookups start before any attempt, so the second family's result may already be
            // ready when the first family's budget runs out.
            var lookups = families.Select(family => numeric
                ? Task.FromResult(new[] { literal })
                : resolve(request.RequestUri.IdnHost, family)).ToArray();
            // Faults of lookups that are never awaited, for example when the first family
            // succeeds, are still observed.
            foreach (Task<IPAddress[]> pending in lookups) ObserveDns(pending);
            Exception last = null;
            for (int familyIndex = 0; familyIndex < families.Length; familyIndex++)
            {
                AddressFamily family = families[familyIndex];
                // The default per-family budget is 2 seconds; the request property can override it
                // but must hold a boxed double, or the cast throws InvalidCastException.
                double firstBudget = 2.0;
                if (request.Properties.TryGetValue(
                    "Jalnevex.HeartbeatFamilyBudgetSeconds", out object rawBudget))
                    firstBudget = (double)rawBudget;
                using (CancellationTokenSource attempt =
                    CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The budget applies only when a later family could still help: its lookup is
                    // still running, or it finished with at least one address of that family.
                    // Example: IPv4 goes first and the IPv6 lookup has already returned nothing,
                    // so IPv4 gets no budget and is bounded only by the caller's token.
                    bool otherFamilyMayServe = familyIndex + 1 < families.Length &&
                        (!lookups[familyIndex + 1].IsCompleted ||
                         (lookups[familyIndex + 1].Status == TaskStatus.RanToCompletion &&
                          lookups[familyIndex + 1].Result.Any(a => a.AddressFamily == families[familyIndex + 1])));
                    if (otherFamilyMayServe)
                        attempt.CancelAfter(TimeSpan.FromSeconds(firstBudget));
                    try
                    {
                        // The budget token covers both the DNS wait and every connection in this
                        // family, so one slow family cannot use up the whole call; IPv4-mapped
                        // IPv6 addresses and duplicates are dropped.
                        IPAddress[] addresses = (await AwaitDnsAsync(lookups[familyIndex], attempt.Token)
                            .ConfigureAwait(false))
                            .Where(a => a.AddressFamily == family && !a.IsIPv4MappedToIPv6)
                            .Distinct()
                            .ToArray();
                        // An empty family moves on to the next family and records no error.
                        if (addresses.Length == 0) continue;
                        // Masking keeps the counter non-negative after it wraps. Example: with 3
                        // addresses and a counter of 5 the offset is 2, so the order is a[2],
                        // a[0], a[1].
                        int offset = (Interlocked.Increment(ref addressCursor) & int.MaxValue) % addresses.Length;
                        foreach (IPAddress address in addresses.Skip(offset).Concat(addresses.Take(offset)))
                        {
                            try
                            {
                                // The first response of any status is returned; only an
                                // HttpRequestException moves on to the next address.
                                return await send(request, address, attempt.Token).ConfigureAwait(false);
                            }
                            catch (HttpRequestException ex) { last = ex; }
                            // Caller cancellation stops the address loop at once, while a budget
                            // timeout surfaces as OperationCanceledException and ends only this
                            // family.
                            ct.ThrowIfCancellationRequested();
                        }
                    }
                    catch (HttpRequestException ex) { last = ex; }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    { last = new HttpRequestException("POL family resolution/connection timed out."); }
                }
            }
            // When every family fails, caller cancellation takes priority; otherwise the last
            // recorded failure becomes the inner exception.
            ct.ThrowIfCancellationRequested();
            throw new HttpRequestException("No reachable POL address family.", last);
        }

        /// <summary>
        /// Reads the exception of a faulted lookup so it does not surface as an unobserved task
        /// exception; the lookup itself is left unchanged.
        /// </summary>
        private static void ObserveDns(Task<IPAddress[]> pending)
        {
            pending.ContinueWith(t => { var ignored = t.Exception; },
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Waits for a possibly shared lookup, and a cancellation abandons only this wait, never
        /// the lookup. A SocketException from DNS becomes an HttpRequestException so the family
        /// loop records it and goes on.
        /// </summary>
        private static async Task<IPAddress[]> AwaitDnsAsync(
            Task<IPAddress[]> pending, CancellationToken ct)
        {
            // Continuations run asynchronously, so the cancel callback does not run the awaiting
            // code inline on the thread that cancels.
            var cancelled = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            using (ct.Register(() => cancelled.TrySetResult(true)))
            {
                Task winner = await Task.WhenAny(pending, cancelled.Task).ConfigureAwait(false);
                if (winner != pending) ct.ThrowIfCancellationRequested();
                ct.ThrowIfCancellationRequested();
                try { return await pending.ConfigureAwait(false); }
                catch (SocketException ex)
                {
                    throw new HttpRequestException("POL DNS resolution failed.", ex);
                }
            }
        }

        /// <summary>
        /// Builds a fresh message aimed at the literal address and copies the headers. Host is set
        /// to the original authority so the server still sees the name. The body is buffered into
        /// new content, so each address attempt gets its own message.
        /// </summary>
        internal static async Task<HttpRequestMessage> CreateDirectMessageAsync(
            HttpRequestMessage message, IPAddress address)
        {
            var builder = new UriBuilder(message.RequestUri) { Host = address.ToString() };
            var request = new HttpRequestMessage(message.Method, builder.Uri);
            foreach (var header in message.Headers)
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            request.Headers.Host = message.RequestUri.Authority;
            // Each client in SendDirectAsync is disposed after one request, so the connection is
            // not kept alive.
            request.Headers.ConnectionClose = true;
            if (message.Content != null)
            {
                byte[] body = await message.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                request.Content = new ByteArrayContent(body);
                foreach (var header in message.Content.Headers)
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            return request;
        }

        /// <summary>
        /// Sends one rebuilt request to one address through a one-use client with no proxy and no
        /// redirects. Timing comes only from the token, which is why the client timeout is
        /// infinite.
        /// </summary>
        internal static async Task<HttpResponseMessage> SendDirectAsync(
            HttpRequestMessage message, IPAddress address, CancellationToken ct)
        {
            HttpRequestMessage request = null;
            HttpResponseMessage received = null;
            var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false })
            {
                Timeout = Timeout.InfiniteTimeSpan
            };
            try
            {
                request = await CreateDirectMessageAsync(message, address).ConfigureAwait(false);
                received = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                    .ConfigureAwait(false);
                // Callers see their own request on the response, not the rebuilt one.
                received.RequestMessage = message;
                // A 200 body is read fully into memory so the client can be disposed on return;
                // disposing the response on cancellation interrupts a stalled read.
                if (received.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    using (ct.Register(received.Dispose))
                    {
                        HttpContent content = received.Content;
                        var copy = new ByteArrayContent(
                            await content.ReadAsByteArrayAsync().ConfigureAwait(false));
                        ct.ThrowIfCancellationRequested();
                        foreach (var header in content.Headers)
                            copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        received.Content = copy;
                        content.Dispose();
                    }
                }
                else
                {
                    // For any other status the body stays streamed, so the client and the rebuilt
                    // request pass to the content wrapper; nulling them keeps the finally block
                    // from disposing them.
                    received.Content = new OwnedContent(received.Content, client, request);
                    client = null;
                    request = null;
                }
                ct.ThrowIfCancellationRequested();
                HttpResponseMessage response = received;
                // Cleared so the finally block disposes the response only on failure paths.
                received = null;
                return response;
            }
            catch (IOException ex)
            {
                // An IOException after caller cancellation is reported as cancellation; otherwise
                // it becomes an HttpRequestException, so the next address is tried.
                ct.ThrowIfCancellationRequested();
                throw new HttpRequestException("POL transport failed.", ex);
            }
            finally
            {
                received?.Dispose();
                request?.Dispose();
                client?.Dispose();
            }
        }

        /// <summary>
        /// Streams the inner content and keeps the HttpClient and the request message alive until
        /// the response content is disposed, then disposes all three.
        /// </summary>
        private sealed class OwnedContent : HttpContent
        {
            private readonly HttpContent content;
            private readonly HttpClient client;
            private readonly HttpRequestMessage request;
            internal OwnedContent(HttpContent content, HttpClient client, HttpRequestMessage request)
            {
                this.content = content;
                this.client = client;
                this.request = request;
                foreach (var header in content.Headers)
                    Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            protected override Task SerializeToStreamAsync(System.IO.Stream stream, TransportContext context)
                => content.CopyToAsync(stream);

            protected override bool TryComputeLength(out long length)
            {
                // Reports a length only when the inner content declared a Content-Length.
                length = content.Headers.ContentLength.GetValueOrDefault();
                return content.Headers.ContentLength.HasValue;
            }

            protected override void Dispose(bool disposing)
            {
                try
                {
                    if (disposing)
                    {
                        content.Dispose();
                        request.Dispose();
                        client.Dispose();
                    }
                }
                finally { base.Dispose(disposing); }
            }
        }
    }

    internal static class ExplicitFamilyDns
    {
        /// <summary>
        /// Holds in-flight lookups keyed by family number and host, case-insensitively; the Lazy
        /// with ExecutionAndPublication makes concurrent callers for one key share a single
        /// Task.Run.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<Task<IPAddress[]>>> pending =
            new ConcurrentDictionary<string, Lazy<Task<IPAddress[]>>>(StringComparer.OrdinalIgnoreCase);
        // This CLR lacks Dns.GetHostAddressesAsync(host, family); query one explicit family
        // through ws2_32 instead.
        [DllImport("ws2_32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int GetAddrInfoW(
            string node, string service, ref AddressInfo hints, out IntPtr result);
        [DllImport("ws2_32.dll", ExactSpelling = true)]
        private static extern void FreeAddrInfoW(IntPtr result);
        /// <summary>
        /// Mirrors the Winsock ADDRINFOW layout, so the field order and sizes must match the native
        /// structure.
        /// </summary>
        private struct AddressInfo
        {
            internal int Flags, Family, SocketType, Protocol;
            internal UIntPtr AddressLength;
            internal IntPtr CanonicalName, Address, Next;
        }
        internal static Task<IPAddress[]> QueryAsync(string host, AddressFamily family)
        {
            string key = ((int)family) + ":" + host;
            // On completion the entry is removed only if it still holds this Lazy, so a newer
            // lookup for the same key is kept; results are shared only while in flight and never
            // cached.
            var lookup = pending.GetOrAdd(key, _ => new Lazy<Task<IPAddress[]>>(
                () => Task.Run(() => Query(host, family)),
                LazyThreadSafetyMode.ExecutionAndPublication));
            Task<IPAddress[]> task = lookup.Value;
            // A caller timeout abandons only this caller's wrapper, never a process-wide lookup.
            // If the shared attempt later faults, consume its exception here.
            task.ContinueWith(t =>
                {
                    var ignored = t.Exception;
                    ((ICollection<KeyValuePair<string, Lazy<Task<IPAddress[]>>>>)pending).Remove(
                        new KeyValuePair<string, Lazy<Task<IPAddress[]>>>(key, lookup));
                },
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            return task;
        }
        /// <summary>
        /// Runs a blocking getaddrinfo for a single family; QueryAsync runs it on the thread pool.
        /// </summary>
        internal static IPAddress[] Query(string host, AddressFamily family)
        {
            if (family != AddressFamily.InterNetwork && family != AddressFamily.InterNetworkV6)
                throw new ArgumentOutOfRangeException(nameof(family));
            if (!Socket.OSSupportsIPv4 && !Socket.OSSupportsIPv6)
                throw new SocketException((int)SocketError.AddressFamilyNotSupported);
            var hints = new AddressInfo
            {
                Family = (int)family,
                SocketType = (int)SocketType.Stream,
                Protocol = (int)ProtocolType.Tcp
            };
            // Starts at zero so the finally block frees the native list only when one was
            // returned.
            IntPtr first = IntPtr.Zero;
            try
            {
                int status = GetAddrInfoW(host, null, ref hints, out first);
                // No such host, no data and family-not-supported all return an empty array, so the
                // handler just skips that family; any other nonzero status becomes a
                // SocketException.
                if (status == (int)SocketError.HostNotFound || status == (int)SocketError.NoData || status == (int)SocketError.AddressFamilyNotSupported)
                    return new IPAddress[0];
                if (status != 0) throw new SocketException(status);
                var addresses = new List<IPAddress>();
                IntPtr current = first;
                while (current != IntPtr.Zero)
                {
                    AddressInfo info = Marshal.PtrToStructure<AddressInfo>(current);
                    if (info.Family == (int)family && info.Address != IntPtr.Zero)
                    {
                        ulong length = info.AddressLength.ToUInt64();
                        // 16 and 28 are the sizes of sockaddr_in and sockaddr_in6; a shorter
                        // native length is treated as a fault rather than read past.
                        int expected = family == AddressFamily.InterNetwork ? 16 : 28;
                        if (length < (ulong)expected) throw new SocketException((int)SocketError.Fault);
                        // The raw sockaddr bytes are copied into a SocketAddress and parsed by
                        // IPEndPoint.Create, which handles byte order and the port field.
                        var raw = new SocketAddress(family, expected);
                        for (int i = 0; i < expected; i++)
                            raw[i] = Marshal.ReadByte(info.Address, i);
                        var endpoint = (IPEndPoint)new IPEndPoint(
                            family == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any,
                            0).Create(raw);
                        IPAddress address = endpoint.Address;
                        if (!address.IsIPv4MappedToIPv6) addresses.Add(address);
                    }
                    current = info.Next;
                }
                // Distinct drops addresses that appear more than once in the native list.
                return addresses.Distinct().ToArray();
            }
            finally { if (first != IntPtr.Zero) FreeAddrInfoW(first); }
        }
    }
}

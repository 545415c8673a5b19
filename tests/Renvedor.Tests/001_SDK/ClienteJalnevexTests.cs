using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Jalnevex.Nube;
using Jalnevex.SDK;
using Xunit;

namespace Renvedor.Tests.Sdk
{
    // Jalnevex.SDK's jobs run against the Jalnevex cloud stand-in (stubs/jalnevex) on a free loopback port.
    public sealed class ClienteJalnevexTests : IDisposable
    {
        private static readonly Guid Agente = Guid.Parse("5d2f8a51-7c3b-4e0a-9f1d-2b6c8e4a9d37");
        private const string Secreto = "secreto-de-prueba-0123456789abcdef";
        /// <summary>
        /// Each test instance gets its own directory for ddns.json and the telemetry buffer;
        /// Dispose deletes it.
        /// </summary>
        private readonly string directorio = Path.Combine(Path.GetTempPath(), "renvedor-nube-" + Guid.NewGuid().ToString("N"));
        private readonly int puerto = PuertoLibre();
        private readonly StringWriter salida = new StringWriter();
        private readonly ConcurrentQueue<JalnevexStatus> estados = new ConcurrentQueue<JalnevexStatus>();
        private readonly ConcurrentQueue<TelemetryDeliveryEventArgs> entregas = new ConcurrentQueue<TelemetryDeliveryEventArgs>();
        private readonly List<IDisposable> recursos = new List<IDisposable>();
        private string BaseUrl => "http://127.0.0.1:" + puerto + "/";

        /// <summary>
        /// Port 0 lets the OS pick a free loopback port; the listener is stopped again so the cloud
        /// can bind that port.
        /// </summary>
        internal static int PuertoLibre()
        {
            var escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            try { return ((IPEndPoint)escucha.LocalEndpoint).Port; } finally { escucha.Stop(); }
        }

        private NubeJalnevex Nube(int ttl = 300, int latido = 60, int maxLote = 500, string ddns = null)
        {
            string archivo = null;
            if (ddns != null) { Directory.CreateDirectory(directorio); File.WriteAllText(archivo = Path.Combine(directorio, "ddns.json"), ddns); }
            // Output goes through a synchronized writer, and the tests read salida to check what
            // the cloud printed for accepted telemetry.
            var nube = new NubeJalnevex(new OpcionesNube { Puerto = puerto, Agente = Agente, Secreto = Secreto, TtlSesion = ttl, IntervaloLatido = latido, MaxLote = maxLote, ArchivoDdns = archivo }) { Salida = TextWriter.Synchronized(salida) };
            nube.Iniciar();
            recursos.Add(nube);
            return nube;
        }

        private JalnevexClient Cliente(string secreto = Secreto, int lote = 100)
        {
            DurableTelemetryBuffer buffer = null;
            // With lote 0 no buffer is built and the client gets no TelemetryBuffer;
            // TelemetryBatchSize still gets at least 1.
            if (lote > 0) recursos.Add(buffer = new DurableTelemetryBuffer(new TelemetryBufferOptions { DirectoryPath = directorio, BaseUrl = BaseUrl, AgentGuid = Agente }));
            var cliente = new JalnevexClient(new JalnevexOptions { BaseUrl = BaseUrl, AgentGuid = Agente, AgentSecret = secreto, TelemetryBuffer = buffer, TelemetryBatchSize = Math.Max(1, lote), TelemetrySendInterval = TimeSpan.FromMilliseconds(100) });
            cliente.StatusChanged += (s, e) => estados.Enqueue(e.Status);
            cliente.TelemetryDeliveryChanged += (s, e) => entregas.Enqueue(e);
            // The client goes to the front so Dispose stops it before the clouds and buffers. The
            // buffer is appended last, and the tests read it as recursos[Count - 1], which holds
            // only while Nube is called before Cliente.
            recursos.Insert(0, cliente);
            return cliente;
        }

        private static void Esperar(Func<bool> condicion, string que, int segundos = 20)
        {
            var limite = DateTime.UtcNow.AddSeconds(segundos);
            // Polls every 50 ms and throws TimeoutException after segundos seconds, 20 by default.
            while (!condicion()) { if (DateTime.UtcNow > limite) throw new TimeoutException("Sin " + que); Thread.Sleep(50); }
        }

        private int Cuenta(JalnevexStatus estado) => estados.Count(e => e == estado);

        private static TelemetryObservation Cpu(decimal valor, DateTimeOffset cuando) =>
            TelemetryObservation.Number("sistema", "cpu_uso", valor, cuando, new TelemetryObservationOptions { Unit = "%" });

        public void Dispose()
        {
            // Disposal runs in list order, so clients first, then clouds and buffers in creation
            // order; the directory goes last, once nothing holds files in it.
            foreach (var recurso in recursos) recurso.Dispose();
            if (Directory.Exists(directorio)) Directory.Delete(directorio, true);
        }

        [Fact]
        public async Task LaSesionIniciaLeeConfiguracionLateYSeRenueva()
        {
            // A 6-second TTL and a 2-second heartbeat keep the renewal and the next heartbeat
            // inside Esperar's 20-second limit.
            Nube(ttl: 6, latido: 2);
            var cliente = Cliente(lote: 0);
            await cliente.StartAsync();
            // The first four statuses must come in exactly this order.
            Assert.Equal(new[] { JalnevexStatus.Connecting, JalnevexStatus.ConfigurationApplied, JalnevexStatus.Connected, JalnevexStatus.HeartbeatAccepted }, estados.Take(4).ToArray());
            Assert.True(cliente.CurrentConfiguration.IsEnabled("dynamic_dns"));
            string sesion = cliente.CurrentControlState.Session.SessionId;
            Esperar(() => Cuenta(JalnevexStatus.SessionRenewed) > 0, "renovación de sesión");
            int latidos = Cuenta(JalnevexStatus.HeartbeatAccepted);
            // A heartbeat after the renewal shows the new session is actually used.
            Esperar(() => Cuenta(JalnevexStatus.HeartbeatAccepted) > latidos, "latido con la sesión renovada");
            Assert.NotEqual(sesion, cliente.CurrentControlState.Session.SessionId);
            // Renewing the session must not go through a second Connected.
            Assert.Equal(1, Cuenta(JalnevexStatus.Connected));
            Assert.False(cliente.Completion.IsCompleted);
        }

        [Fact]
        public async Task UnSecretoRechazadoSuspendeYRetryAuthenticationRecupera()
        {
            Nube();
            var cliente = Cliente("secreto-equivocado-0123456789abcdef", lote: 0);
            await cliente.StartAsync();
            Esperar(() => cliente.IsAuthenticationSuspended, "suspensión");
            Assert.Equal(401, cliente.AuthenticationFailure.StatusCode);
            Assert.Equal("credenciales_invalidas", cliente.AuthenticationFailure.Code);
            Assert.Contains(JalnevexStatus.AuthenticationSuspended, estados);
            // While authentication is suspended, API calls throw instead of reaching the cloud.
            await Assert.ThrowsAsync<InvalidOperationException>(() => cliente.GetDdnsPageAsync());
            cliente.RetryAuthentication(Secreto);
            Esperar(() => Cuenta(JalnevexStatus.HeartbeatAccepted) > 0, "latido tras reintentar");
            Assert.False(cliente.IsAuthenticationSuspended);
        }

        [Fact]
        public async Task UnaSesionCaducadaVuelveAIniciarSesion()
        {
            var nube = Nube(ttl: 4, latido: 2);
            var cliente = Cliente(lote: 0);
            await cliente.StartAsync();
            // Stopping the cloud lets the session expire; the new cloud listens on the same
            // per-instance port.
            nube.Dispose();
            Esperar(() => estados.Contains(JalnevexStatus.SessionLost), "sesión caducada");
            Nube(ttl: 4, latido: 2);
            // Only a HeartbeatAccepted after a Connected that itself follows SessionLost proves a
            // fresh login, not a heartbeat left over from the first session.
            Esperar(() => estados.SkipWhile(e => e != JalnevexStatus.SessionLost).Skip(1).SkipWhile(e => e != JalnevexStatus.Connected).Contains(JalnevexStatus.HeartbeatAccepted), "nuevo inicio de sesión");
            Assert.False(cliente.IsAuthenticationSuspended);
        }

        [Fact]
        public async Task LaTelemetriaSeEntregaYLaObservacionRechazadaQuedaEnElBuffer()
        {
            Nube();
            var cliente = Cliente();
            await cliente.StartAsync();
            var ahora = DateTimeOffset.UtcNow;
            Assert.True(cliente.RecordTelemetry(Cpu(12.5m, ahora)).Accepted);
            // One hour ahead of now, this second observation (indice 1) is the one the cloud
            // rejects as observacion_futura.
            Assert.True(cliente.RecordTelemetry(Cpu(13m, ahora.AddHours(1))).Accepted);
            Esperar(() => entregas.Any(e => e.Status == TelemetryDeliveryStatus.PartiallyRejected), "entrega");
            // Single means both observations went out in one batch, since the batch size is 100.
            var entrega = entregas.Single();
            Assert.Equal((1, 1), (entrega.Accepted, entrega.Rejected));
            Assert.Contains("telemetria: sistema/cpu_uso tag=- valor=12.5 en ", salida.ToString());
            var buffer = (DurableTelemetryBuffer)recursos[recursos.Count - 1];
            var rechazada = buffer.ReadRejected().Single();
            Assert.Contains("13", rechazada.Payload);
            Assert.Contains("\"indice\":1,\"code\":\"observacion_futura\"", rechazada.RejectionJson);
            // After delivery only the rejected row is left in the buffer.
            Assert.Equal(1, buffer.GetStatistics().Total);
        }

        [Fact]
        public async Task UnLoteRechazadoEnteroQuedaEnLasFilasRechazadas()
        {
            // maxLote 1 against a client batch of 2: both observations are recorded before
            // StartAsync, so they leave as one batch of two and the whole batch is rejected.
            Nube(maxLote: 1);
            var cliente = Cliente(lote: 2);
            cliente.RecordTelemetry(Cpu(1m, DateTimeOffset.UtcNow));
            cliente.RecordTelemetry(Cpu(2m, DateTimeOffset.UtcNow));
            await cliente.StartAsync();
            Esperar(() => entregas.Any(e => e.Status == TelemetryDeliveryStatus.Rejected), "rechazo del lote");
            var buffer = (DurableTelemetryBuffer)recursos[recursos.Count - 1];
            Assert.All(buffer.ReadRejected(), r => Assert.Contains("\"code\":\"lote_demasiado_grande\"", r.RejectionJson));
            Assert.Equal(2, buffer.GetStatistics().Rejected);
            // Nothing was accepted, so the cloud printed no telemetry line.
            Assert.DoesNotContain("telemetria:", salida.ToString());
        }

        /// <summary>
        /// Three concessions; only the second carries a version, "5", which the conflict test sends
        /// "4" against.
        /// </summary>
        private const string Ddns = @"[
 {""concesionId"":""01939a5e-0000-7000-8000-000000000001"",""nombre"":""casa.ejemplo.org"",""tipo"":""A"",""modos"":[""observada"",""declarada""]},
 {""concesionId"":""01939a5e-0000-7000-8000-000000000002"",""nombre"":""web.ejemplo.org"",""tipo"":""CNAME"",""modos"":[""declarada""],""version"":""5""},
 {""concesionId"":""01939a5e-0000-7000-8000-000000000003"",""nombre"":""ejemplo.org"",""tipo"":""MX"",""modos"":[""declarada""]}]";

        [Fact]
        public async Task ElCatalogoDdnsSePaginaYUnaIntencionLoCambia()
        {
            Nube(ddns: Ddns);
            var cliente = Cliente(lote: 0);
            await cliente.StartAsync();
            // Page size 2: the first page holds two concessions, the second holds the remaining
            // one and ends with a null cursor.
            var primera = await cliente.GetDdnsPageAsync(2);
            var segunda = await cliente.GetDdnsPageAsync(2, primera.Pagination.NextCursor);
            Assert.Equal(new[] { "casa.ejemplo.org", "web.ejemplo.org", "ejemplo.org" }, primera.Concessions.Concat(segunda.Concessions).Select(c => c.Record.Name));
            Assert.Null(segunda.Pagination.NextCursor);
            var resultado = await cliente.SendDdnsIntentionAsync(DdnsIntention.For(primera.Concessions[0], DdnsDesiredState.Ipv4("192.0.2.10")));
            Assert.Equal(("aceptada", "2"), (resultado.Outcome, resultado.Version));
            var casa = (await cliente.GetDdnsPageAsync(1)).Concessions.Single();
            // The accepted intention switches the first concession to declarada with the new IPv4
            // and version "2".
            Assert.Equal(("2", "declarada", "192.0.2.10"), (casa.Version, casa.Mode, casa.DesiredState.Value.Ipv4));
        }

        [Fact]
        public async Task UnaIntencionConVersionAntiguaDaConflicto()
        {
            Nube(ddns: Ddns);
            var cliente = Cliente(lote: 0);
            await cliente.StartAsync();
            var error = await Assert.ThrowsAsync<JalnevexApiException>(() => cliente.SendDdnsIntentionAsync(
                new DdnsIntention("01939a5e-0000-7000-8000-000000000002", "4", DdnsDesiredState.Cname("otro.ejemplo.org"))));
            Assert.Equal((409, "version_conflictiva", "5"), (error.StatusCode, error.Code, error.CurrentVersion));
            // Concessions[1] is web.ejemplo.org; the rejected intention left its version at "5".
            Assert.Equal("5", (await cliente.GetDdnsPageAsync(3)).Concessions[1].Version);
        }
    }
}

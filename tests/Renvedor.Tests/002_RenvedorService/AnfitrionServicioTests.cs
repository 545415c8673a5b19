using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading;
using Jalnevex.Nube;
using Renvedor.Comunicacion;
using Renvedor.Contratos;
using Renvedor.IntegracionSdk;
using Renvedor.Mutaciones;
using Renvedor.Persistencia;
using Renvedor.Servicio;
using Renvedor.Tests.Comunicacion;
using Xunit;

namespace Renvedor.Tests.Servicio
{
    /// <summary>
    /// These tests run the service host against a NubeJalnevex on loopback, with a fake identity,
    /// event sink and clock.
    /// </summary>
    public sealed class AnfitrionServicioTests : IDisposable
    {
        /// <summary>
        /// The same secret is given to the test cloud and applied as the connection secret, so both
        /// sides agree.
        /// </summary>
        private const string Secreto = "secreto-de-prueba-con-mas-de-32-puntos";
        /// <summary>
        /// This lease id appears both in ddns.json and in the DDNS policy patch, so the policy
        /// refers to a lease the cloud declares.
        /// </summary>
        private const string Concesion = "0190a1b2-c3d4-7e5f-8a6b-7c8d9e0f1a2b";
        private static readonly Guid Agente = Guid.Parse("6f1c2a3b-4d5e-4f60-8a71-92b3c4d5e6f7");
        /// <summary>
        /// This GUID must match between the policy source and the fake interface snapshot.
        /// </summary>
        private static readonly Guid Nic = Guid.Parse("5d1c4c2a-9a53-4f1e-8d3c-4b5a0f1e2d3c");
        private readonly string raiz = Path.Combine(Path.GetTempPath(), "renvedor-002-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The host, the SDK owner and the DDNS worker share this clock, so advancing it moves all
        /// of them together.
        /// </summary>
        private readonly Reloj reloj = new Reloj();
        private readonly ConcurrentQueue<EventoServicio> eventos = new ConcurrentQueue<EventoServicio>();
        private readonly ActorCambio actor = new ActorCambio("S-1-5-21-1-2-3-1001", "S-1-5-18", 1);
        private AnfitrionServicio anfitrion;
        private PropietarioSdk propietario;
        private NubeJalnevex nube;
        private string url;

        public AnfitrionServicioTests() { Directory.CreateDirectory(raiz); }

        public void Dispose()
        {
            // The host is stopped and awaited before the cloud is disposed and the directory it
            // writes into is deleted.
            anfitrion?.SolicitarParada().Wait();
            nube?.Dispose();
            Directory.Delete(raiz, true);
        }

        // Como el arranque, salvo la identidad, el registro de eventos y el reloj, que son de prueba; el SDK se abre
        // como lo abre GestorDestinos y se retiene para la prueba DDNS.
        private void Iniciar(bool trabajoDdns = true)
        {
            anfitrion = new AnfitrionServicio(new Entorno(), sid => RepositorioConfiguracion.Abrir(raiz, new ProtectorDpapi(sid)),
                () => new Emisor(eventos), reloj, raiz,
                abrirSdk: (g, u, a, s) => propietario = new PropietarioSdk(raiz, g, u, a, s, reloj, _ => { }),
                habilitarDescubrimiento: false, habilitarEnergiaS0: false, habilitarTrabajoDdns: trabajoDdns);
            anfitrion.Iniciar();
        }

        /// <summary>
        /// This polls in real time, up to 300 × 100 ms ≈ 30 s, and then asserts once more so a
        /// timeout fails the test.
        /// </summary>
        private static void Esperar(Func<bool> condicion)
        {
            for (int i = 0; i < 300 && !condicion(); i++) Thread.Sleep(100);
            Assert.True(condicion());
        }

        private Dictionary<string, object> Estado() => (Dictionary<string, object>)DespachadorConsultasTests.Pedir(
            new DespachadorConsultas(), anfitrion.ConsultarVista(), "GetStatus", new Dictionary<string, object>())["data"];

        private static IEnumerable<object> Codigos(Dictionary<string, object> estado, string clave) =>
            ((IEnumerable)((Dictionary<string, object>)estado["health"])[clave]).Cast<object>();

        // Base creada, Jalnevex de pruebas con una concesión A declarada, y la conexión aplicada como la aplica la mutación.
        private void Conectar(bool trabajoDdns = true)
        {
            // The database is protected for S-1-5-18, the same SID that Entorno.ComprobarPerfil
            // reports, so the host can open it.
            RepositorioConfiguracion.Crear(raiz, new ProtectorDpapi(new SecurityIdentifier("S-1-5-18"))).Dispose();
            // Port 0 lets the OS choose a free port. The listener is stopped so NubeJalnevex can
            // bind that port.
            var escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
            escucha.Stop();
            string ddns = Path.Combine(raiz, "ddns.json");
            File.WriteAllText(ddns, "[{\"concesionId\":\"" + Concesion + "\",\"nombre\":\"casa.example\",\"tipo\":\"A\",\"version\":\"3\",\"modos\":[\"declarada\"]}]");
            nube = new NubeJalnevex(OpcionesNube.Leer(new[] { "--puerto", puerto.ToString(), "--agente", Agente.ToString("D"), "--secreto", Secreto, "--ddns", ddns }))
                { Salida = TextWriter.Null };
            nube.Iniciar();
            url = "http://127.0.0.1:" + puerto + "/";
            Iniciar(trabajoDdns);
            // A new database has no connection, so configuracion_invalida shows the host has
            // opened it before the mutation is applied.
            Esperar(() => anfitrion.ConsultarSalud().CodigoConfiguracion == "configuracion_invalida");
            var coordinador = anfitrion.ObtenerCoordinador();
            var actual = coordinador.ConsultarConfiguracion();
            using (var solicitud = coordinador.ValidarSolicitud(Guid.NewGuid(), actual.Epoca, actual.Revision, new Dictionary<string, object>
            {
                ["conexion"] = new Dictionary<string, object> { ["url"] = url, ["guid"] = Agente.ToString("D"),
                    ["secreto"] = new Dictionary<string, object> { ["accion"] = "sustituir", ["valor"] = Secreto } }
            }))
                Assert.Equal(ResultadoOperacion.Correcto, coordinador.Aplicar(solicitud, actor, () => { }, () => { }).Resultado);
        }

        [Fact]
        public void SinBaseInformaBaseAusenteYLaReconstruccionLaCrea()
        {
            Iniciar();
            Esperar(() => anfitrion.ConsultarSalud().CodigoConfiguracion == "base_ausente");
            var estado = Estado();
            Assert.Equal("degradado", estado["state"]);
            Assert.Contains("base_ausente", Codigos(estado, "degradationCodes"));
            Esperar(() => eventos.Any(e => e.Identificador == (int)CodigoEvento.BaseAusente));

            // With no database there is no epoch or revision, so both are null. The instance id is
            // the running host's own.
            IReconstruccionAdministrativa reconstruccion = anfitrion;
            var solicitud = reconstruccion.Preparar(Guid.NewGuid(), null, null, new Dictionary<string, object>
            {
                ["serviceInstanceId"] = anfitrion.ConsultarSalud().Instancia.ToString("D"),
                ["losses"] = new object[] { "conexion", "ajustes", "auditoria" }
            });
            reconstruccion.Confirmar(solicitud, actor, () => { });
            Assert.True(File.Exists(Path.Combine(raiz, "service.sqlite3")));
            var reconstruido = Estado();
            Assert.DoesNotContain("base_ausente", Codigos(reconstruido, "degradationCodes"));
            // After the rebuild the database exists but still has no connection.
            Assert.Equal("configuracion_invalida", anfitrion.ConsultarSalud().CodigoConfiguracion);
        }

        [Fact]
        public void UnCambioDeConexionLevantaElSdkContraJalnevex()
        {
            Conectar();
            Esperar(() => Equals(Estado()["connectionState"], "conectado"));
            var estado = Estado();
            Assert.Equal(true, ((Dictionary<string, object>)estado["buffer"])["available"]);
            Assert.Null(anfitrion.ConsultarSalud().CodigoConfiguracion);
        }

        [Fact]
        public void ElTrabajadorDdnsEnviaLaIntencionCuandoLaDireccionEsEstable()
        {
            // The host's own DDNS worker is turned off so only the worker built below calls
            // Procesar.
            Conectar(trabajoDdns: false);
            // The policy refers to the lease, so the SDK must first hold a current catalog from
            // the cloud.
            Esperar(() => propietario?.ConsultarCatalogoDdns()?.Vigente == true);
            var coordinador = anfitrion.ObtenerCoordinador();
            var actual = coordinador.ConsultarConfiguracion();
            var politica = coordinador.PrepararDdns(Guid.NewGuid(), actual.Epoca, actual.Revision, new[]
                { new ParchePoliticaDdns(Concesion, "3", "declarada", new FuentePoliticaDdns(Nic, "ipv4", "unica")) });
            Assert.Equal(ResultadoOperacion.Correcto, coordinador.AplicarDdns(politica, actor, () => { }, () => { }).Resultado);

            var trabajador = new TrabajadorDdns(coordinador, reloj, () => new FotografiaDireccionesDdns(new[]
            {
                new InterfazDdns(Nic, 7, "Ethernet", true, new List<DireccionDdns>
                {
                    new DireccionDdns(IPAddress.Parse("192.0.2.10"), 4, 1, 1, uint.MaxValue, uint.MaxValue, 24, false, false),
                    new DireccionDdns(IPAddress.Parse("169.254.3.4"), 4, 4, 4, uint.MaxValue, uint.MaxValue, 16, false, false)
                })
            }, reloj.TiempoMonotonico, reloj.AhoraUtc));
            Func<ControlReconciliacionDdns> control = () =>
                ControlReconciliacionDdns.Leer(coordinador.ConsultarDdns().Reconciliaciones.Single().UltimaDecisionJson);
            trabajador.Procesar(propietario);
            // On the first pass the address has just appeared, so it is held as stabilizing and no
            // record is created.
            Assert.Equal("ddns_estabilizando_direccion", control().Codigo);
            Assert.Empty(coordinador.ConsultarDdns().Fichas);
            // Only fake time moves here. After 31 s the same address is treated as stable.
            reloj.Avanzar(TimeSpan.FromSeconds(31));
            // Procesar is repeated on each poll until the last decision becomes aceptada.
            Esperar(() => { trabajador.Procesar(propietario); return control().Resultado == "aceptada"; });
            Esperar(() => propietario.ConsultarCatalogoDdns().FilasJson.Single().Contains("\"192.0.2.10\""));
        }

        [Fact]
        public void LosEventosRepetidosSeResumenYLaRecuperacionSeRegistra()
        {
            Iniciar();
            Esperar(() => eventos.Any(e => e.Identificador == (int)CodigoEvento.BaseAusente));
            // Only the first of three identical publications is emitted. The sleep gives any extra
            // emission time to appear before the single-event check.
            for (int i = 0; i < 3; i++) Assert.True(anfitrion.Publicar(CodigoEvento.ConexionReintentando));
            Esperar(() => eventos.Any(e => e.Identificador == (int)CodigoEvento.ConexionReintentando));
            Thread.Sleep(500);
            Assert.Single(eventos, e => e.Identificador == (int)CodigoEvento.ConexionReintentando);
            // The summary reports 2 repetitions: three publications minus the one already emitted.
            reloj.Avanzar(AgregadorEventos.IntervaloResumen);
            Esperar(() => eventos.Any(e => e.Mensaje.EndsWith("Repeticiones desde el último registro: 2.")));
            // Recovery reports 0 pending because the summary already flushed the two repetitions.
            anfitrion.Publicar(CodigoEvento.ConexionReintentando, recuperado: true);
            Esperar(() => eventos.Any(e => e.Identificador == 1500));
            Assert.Equal("Renvedor: recuperación de la conexión con Jalnevex en reintento. Repeticiones pendientes: 0.",
                eventos.Single(e => e.Identificador == 1500).Mensaje);
        }

        private sealed class Entorno : IEntornoServicio
        {
            public SecurityIdentifier ComprobarPerfil() => new SecurityIdentifier("S-1-5-18");
            public void PrepararTemporal() { }
        }

        private sealed class Emisor : IEmisorEventos
        {
            private readonly ConcurrentQueue<EventoServicio> eventos;
            internal Emisor(ConcurrentQueue<EventoServicio> eventos) => this.eventos = eventos;
            public void Emitir(EventoServicio evento) => eventos.Enqueue(evento);
            public void Dispose() { }
        }

        /// <summary>
        /// Monotonic time starts at 1 h, so AhoraUtc starts at 2026-01-01 01:00 UTC. Interlocked is
        /// used because host threads read the clock while the test advances it.
        /// </summary>
        private sealed class Reloj : IReloj
        {
            private static readonly DateTimeOffset Inicio = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
            private long ticks = TimeSpan.FromHours(1).Ticks;
            public DateTimeOffset AhoraUtc => Inicio + TiempoMonotonico;
            public TimeSpan TiempoMonotonico => TimeSpan.FromTicks(Interlocked.Read(ref ticks));
            internal void Avanzar(TimeSpan tiempo) => Interlocked.Add(ref ticks, tiempo.Ticks);
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalnevex.Nube;
using Jalnevex.SDK;
using Renvedor.Contratos;
using Renvedor.IntegracionSdk;
using Renvedor.Medicion;
using Renvedor.Tests.Medicion;
using Xunit;

namespace Renvedor.Tests.IntegracionSdk
{
    /// <summary>PropietarioSdk against the Jalnevex stand-in (stubs/jalnevex) on 127.0.0.1.</summary>
    public sealed class PropietarioSdkTests : IDisposable
    {
        private const string Secreto = "secreto-de-prueba-de-32-caracteres";
        private readonly Guid agente = Guid.NewGuid();
        private readonly string raiz = Path.Combine(Path.GetTempPath(), "renvedor-psdk-" + Guid.NewGuid().ToString("N"));
        private readonly StringWriter salida = new StringWriter();
        private readonly NubeJalnevex nube;
        private readonly PropietarioSdk propietario;

        public PropietarioSdkTests()
        {
            Directory.CreateDirectory(raiz);
            string ddns = Path.Combine(raiz, "ddns.json");
            // Writes 101 DDNS entries whose ids end in i as 12 hex digits. For example, i = 101
            // gives "...-000000000065". LeeElCatalogoDdnsPorPaginas expects all 101 after paging.
            File.WriteAllText(ddns, "[" + string.Join(",", Enumerable.Range(1, 101).Select(i =>
                "{\"concesionId\":\"01900000-0000-7000-8000-" + i.ToString("x12") + "\",\"tipo\":\"A\",\"nombre\":\"h" + i + ".example.\",\"modos\":[\"observada\",\"declarada\"]}")) + "]");
            int puerto = Sdk.ClienteJalnevexTests.PuertoLibre();
            // The server's output goes through a synchronized writer so that its writes and the
            // test's reads of salida do not race.
            nube = new NubeJalnevex(new OpcionesNube { Puerto = puerto, Agente = agente, Secreto = Secreto, ArchivoDdns = ddns }) { Salida = TextWriter.Synchronized(salida) };
            nube.Iniciar();
            propietario = new PropietarioSdk(raiz, Guid.NewGuid(), "http://127.0.0.1:" + puerto + "/", agente, Secreto, new RelojPrueba(), c => { });
            // Startup is bounded at 30 seconds so a hung start cannot block the constructor
            // forever.
            propietario.IniciarAsincrono(CancellationToken.None).Wait(TimeSpan.FromSeconds(30));
        }

        private static void Esperar(Func<bool> condicion)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds, then checks once more so that a
            // timeout fails the test.
            for (int i = 0; i < 300 && !condicion(); i++) Thread.Sleep(100);
            Assert.True(condicion());
        }

        private static TelemetryObservation Cpu(DateTimeOffset cuando) =>
            TelemetryObservation.Number("sistema", "cpu_uso", 12.5m, cuando, new TelemetryObservationOptions { Unit = "%" });

        [Fact]
        public void AdmiteYEntregaObservacionesYMuestraLasRechazadas()
        {
            var estado = propietario.ConsultarEstadoSdk();
            Assert.Equal(EstadoConexion.Conectado, estado.Conexion);
            Assert.True(estado.LatidosAceptados >= 1);
            var enrutador = new EnrutadorAdmision();
            // Before Activar the router has no owner and answers FalloGlobal.
            Assert.Equal(TipoAdmision.FalloGlobal, enrutador.Admitir(Cpu(DateTimeOffset.UtcNow), SignalPriority.Normal).Tipo);
            enrutador.Activar(propietario);
            Assert.Equal(TipoAdmision.Admitida, enrutador.Admitir(Cpu(DateTimeOffset.UtcNow), SignalPriority.Normal).Tipo);
            // An observation one hour ahead is still admitted locally. Its rejection,
            // observacion_futura, only appears after delivery.
            Assert.Equal(TipoAdmision.Admitida, enrutador.Admitir(Cpu(DateTimeOffset.UtcNow.AddHours(1)), SignalPriority.Normal).Tipo);
            Esperar(() => { propietario.ProcesarAvisosSdk(); return propietario.ConsultarRechazados().Elementos.Count == 1; });
            Assert.Contains("telemetria: sistema/cpu_uso", salida.ToString());
            Assert.Equal("observacion_futura", propietario.ConsultarRechazados().Elementos[0].Codigo);
            Assert.Equal("rechazos_pendientes", propietario.ConsultarEstadoSdk().CodigoEntrega);
            // The rejected observation is no longer counted as pending.
            Assert.Equal(0, propietario.ConsultarSalud().Estadisticas.Pending);
        }

        [Fact]
        public void LeeElCatalogoDdnsPorPaginas()
        {
            Esperar(() => { propietario.ProcesarDdns(); return propietario.ConsultarCatalogoDdns()?.Vigente == true; });
            var catalogo = propietario.ConsultarCatalogoDdns();
            Assert.Equal(101, catalogo.Identificadores.Count);
            Assert.Null(catalogo.Codigo);
        }

        public void Dispose()
        {
            propietario.Dispose();
            nube.Dispose();
            try { Directory.Delete(raiz, true); } catch (IOException) { }
        }
    }
}

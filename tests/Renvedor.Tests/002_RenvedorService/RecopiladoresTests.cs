using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web.Script.Serialization;
using Jalnevex.SDK;
using Renvedor.Contratos;
using Renvedor.Medicion;
using Renvedor.Persistencia;
using Renvedor.Servicio;
using Xunit;

namespace Renvedor.Tests.Servicio
{
    /// <summary>
    /// These tests drive discovery and the collectors against a fake machine, a recording admitter
    /// and a manual clock.
    /// </summary>
    public sealed class RecopiladoresTests : IDisposable
    {
        private const string Nic = "5d1c4c2a-9a53-4f1e-8d3c-4b5a0f1e2d3c";
        private readonly string raiz = Path.Combine(Path.GetTempPath(), "renvedor-002r-" + Guid.NewGuid().ToString("N"));
        private readonly Reloj reloj = new Reloj();
        private readonly Admisor admisor = new Admisor();
        private readonly Equipo equipo;
        private readonly RepositorioConfiguracion repositorio;
        private readonly CoordinadorConfiguracion coordinador;
        /// <summary>
        /// A single buffer generation is used for the whole test, so the collector destination is
        /// created once and reused.
        /// </summary>
        private readonly Guid generacion = Guid.NewGuid();
        private RecopiladoresDestino destino;

        public RecopiladoresTests()
        {
            Directory.CreateDirectory(raiz);
            repositorio = RepositorioConfiguracion.Crear(raiz, new ProtectorDpapi(new SecurityIdentifier("S-1-5-18")));
            coordinador = new CoordinadorConfiguracion(repositorio);
            equipo = new Equipo(reloj);
        }

        public void Dispose()
        {
            // The destination is disposed before the repository it uses.
            destino?.Dispose();
            repositorio.Dispose();
            Directory.Delete(raiz, true);
        }

        private VistaInventario Descubrir()
        {
            var descubrimiento = new DescubrimientoRecursos(equipo, coordinador, repositorio, reloj);
            descubrimiento.Procesar();
            return descubrimiento.Consultar();
        }

        // Como ProcesarMedicion del anfitrión: un destino por generación de buffer y un ciclo por tic (aquí cada 5 s).
        private void Ciclos(int segundos, VistaInventario inventario)
        {
            var configuracion = coordinador.ConsultarConfiguracion().ConGeneracion(generacion);
            // The destination is built only on the first call, so window state carries over
            // between calls. For example, Ciclos(320) runs 64 cycles and Ciclos(40) then runs 8
            // more.
            destino ??= new RecopiladoresDestino(configuracion, reloj, admisor, coordinador, equipo, equipo, equipo, equipo, equipo);
            for (int t = 0; t < segundos; t += 5)
            {
                destino.Procesar(configuracion, inventario);
                reloj.Avanzar(5);
            }
        }

        /// <summary>
        /// Publicada returns the latest observation for the key, not the first.
        /// </summary>
        private Dictionary<string, object> Publicada(string clave) => admisor.Recibidas.Last(r => (string)r["clave"] == clave);

        private static Dictionary<string, object> Metadatos(Dictionary<string, object> o) => (Dictionary<string, object>)o["metadatos"];

        // Una ventana completa (300 s) se publica con su contexto, a una admisión por ciclo; la lectura que después falla se
        // publica con la causa de su código.
        private void MuestraYFallo(string clave, VistaInventario inventario, decimal valor, string[] contexto, string fuente, Exception fallo, string causa, long? codigo)
        {
            Ciclos(320, inventario);
            var medida = Publicada(clave);
            Assert.Equal("valida", medida["calidad"]);
            Assert.Equal(valor, Convert.ToDecimal(medida["valorNumero"]));
            Assert.Equal("primera", Metadatos(medida)["motivo"]);
            // Only the set of context keys is compared; order does not matter.
            Assert.Equal(contexto.OrderBy(c => c), ((Dictionary<string, object>)Metadatos(medida)["contexto"]).Keys.OrderBy(c => c));

            // From here on, every read from that source throws this exception.
            equipo.Fallos[fuente] = fallo;
            Ciclos(40, inventario);
            var fallida = Publicada(clave);
            Assert.Equal("error_lectura", fallida["calidad"]);
            Assert.Equal("fallo", Metadatos(fallida)["motivo"]);
            Assert.Equal(causa, Metadatos(fallida)["causa"]);
            // codigo_windows is expected only when the failure carries a code; null means the key
            // must be absent.
            Assert.Equal(codigo, Metadatos(fallida).TryGetValue("codigo_windows", out var c) ? Convert.ToInt64(c) : (long?)null);
        }

        [Fact]
        public void ElDescubrimientoRegistraUnidadYNicConSusAjustesPredeterminados()
        {
            var inventario = Descubrir();
            // The fake machine reports "c:", but the resource is found under "C:", so the drive
            // key is stored upper case.
            Assert.Equal("descubierto", inventario.Recursos[VistaInventario.Clave(TipoRecursoSenal.Unidad, "C:")].Estado);
            Assert.Equal(Nic, inventario.Recursos[VistaInventario.Clave(TipoRecursoSenal.Nic, "Ethernet")].Recurso.IdentidadNativa);
            var ajustes = coordinador.ConsultarConfiguracion().Ajustes.ToDictionary(a => a.Identidad.ToString());
            Assert.True(ajustes["sistema/disco_espacio/C:"].Configuracion.Habilitada);
            Assert.True(ajustes["sistema/disco_actividad/C:"].Configuracion.Habilitada);
            // Network signals start disabled and stay "pendiente" until they are first published.
            Assert.False(ajustes["sistema/red_recepcion/Ethernet"].Configuracion.Habilitada);
            Assert.Equal("pendiente", ajustes["sistema/red_transmision/Ethernet"].PublicacionRed);
            Assert.Equal(Nic, repositorio.LeerEnlaces().Single(e => e.Ajuste.Identidad.Clave == "red_recepcion").IdentidadNativa);
        }

        [Fact]
        public void LaCpuPublicaSuVentanaYSuFallo() =>
            MuestraYFallo("cpu_uso", Descubrir(), 37.5m, new[] { "cores_fisicos", "procesadores_logicos" },
                "cpu", new ErrorFuenteCpu("acceso_denegado", "PDH denegado.", 5), "acceso_denegado", 5);

        [Fact]
        public void LaRamPublicaSuVentanaYSuFallo() =>
            MuestraYFallo("ram_uso", Descubrir(), 25m, new[] { "total_bytes", "usada_media_bytes" },
                "ram", new Win32Exception(5), "acceso_denegado", 5);

        [Fact]
        public void ElEspacioPublicaSuLecturaYSuFallo() =>
            MuestraYFallo("disco_espacio", Descubrir(), 75m, new[] { "unidad", "etiqueta", "total_bytes", "usado_bytes", "metodo" },
                "espacio", new Win32Exception(21), "medio_no_listo", 21);

        [Fact]
        public void LaActividadPublicaSuVentanaYSuFallo() =>
            MuestraYFallo("disco_actividad", Descubrir(), 12.5m, new[] { "unidad", "etiqueta", "disco_numero", "metodo" },
                "actividad", new ErrorFuenteActividad("recurso_ausente", "Sin disco."), "recurso_ausente", null);

        [Fact]
        public void LaRedReservaSuPrimeraPublicacionYPublicaSuFallo()
        {
            var inventario = Descubrir();
            var actual = coordinador.ConsultarConfiguracion();
            // red_recepcion starts disabled, so it is enabled through a mutation before measuring.
            using (var solicitud = coordinador.ValidarSolicitud(Guid.NewGuid(), actual.Epoca, actual.Revision, new Dictionary<string, object>
            {
                ["senales"] = new object[] { new Dictionary<string, object>
                    { ["categoria"] = "sistema", ["clave"] = "red_recepcion", ["tag"] = "Ethernet", ["habilitada"] = true } }
            }))
                Assert.Equal(ResultadoOperacion.Correcto, coordinador.Aplicar(solicitud, new ActorCambio("S-1-5-21-1-2-3-1001", "S-1-5-18", 1), () => { }, () => { }).Resultado);
            MuestraYFallo("red_recepcion", inventario, 1m, new[] { "nic", "velocidad_bps", "velocidad_minima_bps", "velocidad_maxima_bps", "octetos_periodo" },
                "red", new ErrorFuenteRed("recurso_ausente", "Sin NIC."), "recurso_ausente", null);
            // The first publication moves the network setting from "pendiente" to "iniciada".
            Assert.Equal("iniciada", coordinador.ConsultarConfiguracion().Ajustes.Single(a => a.Identidad.Clave == "red_recepcion").PublicacionRed);
        }

        /// <summary>El equipo de prueba: una unidad C: y una NIC Ethernet, con contadores que crecen con el reloj.</summary>
        private sealed class Equipo : IOrigenDescubrimiento, IFuenteCpu, IFuenteRam, IFuenteEspacio, IFuenteActividad, IFuenteRed
        {
            /// <summary>
            /// Every sample carries the same query id, so successive samples count as coming from
            /// one query.
            /// </summary>
            private static readonly Guid Consulta = Guid.NewGuid();
            private readonly Reloj reloj;
            private string[] unidades = new string[0];
            internal readonly Dictionary<string, Exception> Fallos = new Dictionary<string, Exception>();
            internal Equipo(Reloj reloj) => this.reloj = reloj;

            /// <summary>
            /// A configured failure for the source takes priority. Otherwise the counters follow
            /// the clock.
            /// </summary>
            private long Ticks(string fuente)
            {
                if (Fallos.TryGetValue(fuente, out var fallo)) throw fallo;
                return reloj.TiempoMonotonico.Ticks;
            }

            public IReadOnlyList<RecursoDescubierto> LeerUnidades() => new[] { new RecursoDescubierto(TipoRecursoSenal.Unidad, "c:",
                @"\\?\Volume{0b6f2a11-0000-0000-0000-100000000000}\", new Dictionary<string, object> { ["etiqueta"] = "Sistema" }) };
            public IReadOnlyList<RecursoDescubierto> LeerNics() => new[] { new RecursoDescubierto(TipoRecursoSenal.Nic, "Ethernet",
                Nic, new Dictionary<string, object>()) };

            TopologiaCpu IFuenteCpu.LeerTopologia() { Ticks("cpu"); return new TopologiaCpu(4, new[] { 8u }); }
            MuestraCpu IFuenteCpu.Capturar()
            {
                long t = Ticks("cpu");
                return new MuestraCpu { Datos = new NativasCpu.Muestra { Primero = t / 2, Segundo = t }, Consulta = Consulta, Instante = InstanteMedicion.Tomar(reloj) };
            }
            /// <summary>
            /// The computation is fixed at 37.5 whatever the samples hold.
            /// </summary>
            CalculoIntervalo IFuenteCpu.Calcular(MuestraCpu anterior, MuestraCpu actual) => new CalculoIntervalo(37.5m);

            MuestraVentana<LecturaRam> IFuenteRam.Capturar()
            {
                Ticks("ram");
                return new MuestraVentana<LecturaRam>(new LecturaRam(4000, 1000), InstanteMedicion.Tomar(reloj), "ram_global", "memoria_fisica");
            }

            (ulong Total, ulong Libre) IFuenteEspacio.Leer(string unidad) { Ticks("espacio"); return (1000, 250); }

            string IFuenteActividad.VersionTopologia => "v1";
            /// <summary>
            /// Resolver accepts only the drives selected in the current cycle and throws
            /// recurso_ausente for any other.
            /// </summary>
            void IFuenteActividad.IniciarCiclo(IEnumerable<string> seleccionadas, bool forzar) => unidades = seleccionadas.ToArray();
            AsociacionActividad IFuenteActividad.Resolver(string unidad)
            {
                Ticks("actividad");
                if (!unidades.Contains(unidad)) throw new ErrorFuenteActividad("recurso_ausente", "La unidad no tiene una asociación activa.");
                return new AsociacionActividad(0, "PhysicalDrive0@1048576", Consulta);
            }
            MuestraActividad IFuenteActividad.Capturar(uint disco)
            {
                long t = Ticks("actividad");
                return new MuestraActividad { Datos = new ContadorActividad.Muestra { Primero = t / 2, Segundo = t }, Disco = disco, Consulta = Consulta, Instante = InstanteMedicion.Tomar(reloj) };
            }
            CalculoIntervalo IFuenteActividad.Calcular(MuestraActividad anterior, MuestraActividad actual) => new CalculoIntervalo(12.5m);

            void IFuenteRed.IniciarCiclo() { }
            MuestraNic IFuenteRed.Leer(string identidadNativa)
            {
                // 1,250,000 bytes per second is 10,000,000 bit/s, which is 1% of the 1,000,000,000
                // bit/s link, the 1m expected by the network test.
                ulong octetos = (ulong)(Ticks("red") / TimeSpan.TicksPerSecond) * 1250000;
                return new MuestraNic { Datos = new NativasRed.Fila { Identificador = Guid.Parse(identidadNativa), IdentificadorLocal = 7, Alias = "Ethernet",
                    EstadoOperativo = 1, VelocidadRecepcion = 1000000000, VelocidadTransmision = 1000000000, OctetosEntrada = octetos, OctetosSalida = octetos },
                    Instante = InstanteMedicion.Tomar(reloj) };
            }

            public void Dispose() { }
        }

        /// <summary>
        /// Keeps every payload it receives and admits every observation.
        /// </summary>
        private sealed class Admisor : IAdmisorObservaciones
        {
            internal readonly List<Dictionary<string, object>> Recibidas = new List<Dictionary<string, object>>();
            public ResultadoAdmision Admitir(TelemetryObservation observacion, SignalPriority prioridad)
            {
                Recibidas.Add((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(observacion.Payload));
                return new ResultadoAdmision(TipoAdmision.Admitida, null, Guid.NewGuid().ToString("D"));
            }
        }

        private sealed class Reloj : IReloj
        {
            public TimeSpan TiempoMonotonico { get; private set; } = TimeSpan.FromHours(1);
            public DateTimeOffset AhoraUtc => new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero) + TiempoMonotonico;
            internal void Avanzar(int segundos) => TiempoMonotonico += TimeSpan.FromSeconds(segundos);
        }
    }
}

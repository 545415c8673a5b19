using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Renvedor.Contratos;
using Renvedor.Persistencia;
using Xunit;

namespace Renvedor.Tests.Persistencia
{
    /// <summary>
    /// Each test gets its own temporary directory, created in the constructor and deleted
    /// recursively in Dispose, so no database survives from one test into the next.
    /// </summary>
    public sealed class PersistenciaTests : IDisposable
    {
        /// <summary>
        /// The secret has to pass the connection validator, which rejects anything shorter than 32
        /// characters.
        /// </summary>
        private const string Secreto = "secreto-de-prueba-con-mas-de-32-puntos";
        private readonly string raiz = Path.Combine(Path.GetTempPath(), "renvedor-007-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Secrets are protected for this SID, and a protector built for a different SID must fail
        /// to recover them (see AplicaLaConexionYRecuperaElSecreto).
        /// </summary>
        private readonly IProtectorSecreto protector = new ProtectorDpapi(new SecurityIdentifier("S-1-5-18"));
        private readonly ActorCambio actor = new ActorCambio("S-1-5-21-1-2-3-1001", "S-1-5-18", 1);

        public PersistenciaTests() { Directory.CreateDirectory(raiz); }
        public void Dispose() { Directory.Delete(raiz, true); }

        private static Dictionary<string, object> Conexion() => new Dictionary<string, object> { ["conexion"] = new Dictionary<string, object> {
            ["url"] = "https://jalnevex.example/api", ["guid"] = "6f1c2a3b-4d5e-4f60-8a71-92b3c4d5e6f7",
            ["secreto"] = new Dictionary<string, object> { ["accion"] = "sustituir", ["valor"] = Secreto } } };
        private static Dictionary<string, object> Senal(string campo, object valor) => new Dictionary<string, object> { ["senales"] = new object[] {
            new Dictionary<string, object> { ["categoria"] = "sistema", ["clave"] = "cpu_uso", ["tag"] = null, [campo] = valor } } };
        /// <summary>
        /// Reads the current epoch and revision first so the request is validated against the state
        /// it is about to change. The request is disposed after applying.
        /// </summary>
        private static ConfirmacionCambio Aplicar(CoordinadorConfiguracion c, Guid id, Dictionary<string, object> cuerpo, ActorCambio actor)
        {
            var actual = c.ConsultarConfiguracion();
            using (var solicitud = c.ValidarSolicitud(id, actual.Epoca, actual.Revision, cuerpo)) return c.Aplicar(solicitud, actor, () => { }, () => { });
        }

        [Fact]
        public void CreaLaBaseConValoresPredeterminados()
        {
            RepositorioConfiguracion.Crear(raiz, protector).Dispose();
            using (var repositorio = RepositorioConfiguracion.Abrir(raiz, protector))
            {
                var configuracion = new CoordinadorConfiguracion(repositorio).ConsultarConfiguracion();
                Assert.Equal("0", configuracion.RevisionTexto);
                Assert.Null(configuracion.Url);
                Assert.False(configuracion.SecretoConfigurado);
                Assert.Equal(new[] { "cpu_uso", "ram_uso" }, configuracion.Ajustes.Select(a => a.Identidad.Clave));
                Assert.All(configuracion.Ajustes, a => Assert.Equal(300, a.Configuracion.VentanaSegundos));
            }
            // Crear on a directory that already holds a database throws base_existente instead of
            // overwriting it.
            Assert.Equal("base_existente", Assert.Throws<ErrorPersistencia>(() => RepositorioConfiguracion.Crear(raiz, protector)).Codigo);
        }

        [Fact]
        public void AplicaLaConexionYRecuperaElSecreto()
        {
            using (var repositorio = RepositorioConfiguracion.Crear(raiz, protector))
                Assert.Equal(ResultadoOperacion.Correcto, Aplicar(new CoordinadorConfiguracion(repositorio), Guid.NewGuid(), Conexion(), actor).Resultado);
            using (var repositorio = RepositorioConfiguracion.Abrir(raiz, protector))
            {
                var leida = repositorio.Leer();
                // A URL given without a trailing slash is stored with one, so ".../api" reads back
                // as ".../api/".
                Assert.Equal("https://jalnevex.example/api/", leida.Url);
                Assert.Equal(Guid.Parse("6f1c2a3b-4d5e-4f60-8a71-92b3c4d5e6f7"), leida.Agente);
                // The first applied change moves the revision from 0 to 1.
                Assert.Equal(1, leida.Revision);
                Assert.Equal(Secreto, repositorio.RecuperarSecretoParaServicio());
            }
            // Only a protector for the SID the secret was written with can recover it. Any other
            // protector gets secreto_no_recuperable.
            using (var ajeno = RepositorioConfiguracion.Abrir(raiz, new ProtectorDpapi(new SecurityIdentifier("S-1-5-19"))))
                Assert.Equal("secreto_no_recuperable", Assert.Throws<ErrorPersistencia>(() => ajeno.RecuperarSecretoParaServicio()).Codigo);
        }

        [Fact]
        public void AplicaAjustesDeSenalYRechazaUnCampoInvalido()
        {
            using (var repositorio = RepositorioConfiguracion.Crear(raiz, protector))
            {
                var coordinador = new CoordinadorConfiguracion(repositorio);
                // A window of 30 seconds is rejected and leaves the revision at 0, so the valid
                // 600 that follows becomes revision "1".
                var error = Assert.Throws<ErrorConfiguracion>(() => Aplicar(coordinador, Guid.NewGuid(), Senal("ventana_segundos", 30), actor));
                Assert.Equal("configuracion_invalida", error.Codigo);
                Assert.Equal("1", Aplicar(coordinador, Guid.NewGuid(), Senal("ventana_segundos", 600), actor).Revision);
            }
            using (var repositorio = RepositorioConfiguracion.Abrir(raiz, protector))
                Assert.Equal(600, repositorio.Leer().Ajustes.Single(a => a.Identidad.Clave == "cpu_uso").Configuracion.VentanaSegundos);
        }

        [Fact]
        public void ElMismoIdRepiteSuResultadoYOtroContenidoConflicta()
        {
            using (var repositorio = RepositorioConfiguracion.Crear(raiz, protector))
            {
                var coordinador = new CoordinadorConfiguracion(repositorio);
                var id = Guid.NewGuid(); var epoca = coordinador.ConsultarConfiguracion().Epoca;
                Assert.False(Aplicar(coordinador, id, Senal("habilitada", false), actor).Repetida);
                // This replay reuses the original epoch and revision 0, which are stale by now.
                // The same id and body still return the stored confirmation, marked Repetida with
                // revision "1", and nothing is applied again.
                using (var repetida = coordinador.ValidarSolicitud(id, epoca, 0, Senal("habilitada", false)))
                {
                    var confirmacion = coordinador.Aplicar(repetida, actor, () => { }, () => { });
                    Assert.True(confirmacion.Repetida);
                    Assert.Equal("1", confirmacion.Revision);
                }
                // The same id with a different body fails with request_id_conflict, and the
                // revision stays at 1.
                using (var otra = coordinador.ValidarSolicitud(id, epoca, 0, Senal("habilitada", true)))
                    Assert.Equal("request_id_conflict", Assert.Throws<ErrorConfiguracion>(() => coordinador.Aplicar(otra, actor, () => { }, () => { })).Codigo);
                Assert.Equal(1, coordinador.ConsultarConfiguracion().Revision);
            }
        }

        /// <summary>
        /// This planner only stamps a fresh generation Guid on the candidate and does nothing in
        /// Preparar or Finalizar. That lets DDNS changes be applied without real destinations.
        /// </summary>
        private sealed class Destinos : IPlanificadorDestinos
        {
            public PlanCambio DefinirGeneracion(PlanCambio plan) => new PlanCambio(plan.Anterior, plan.Candidata.ConGeneracion(Guid.NewGuid()),
                plan.SenalesAfectadas.ToList(), plan.CambiaDestino, plan.SustituyeSecreto);
            public void Preparar(PlanCambio plan) { }
            public void Finalizar(PlanCambio plan, bool confirmada, bool publicada) { }
        }

        [Fact]
        public void AplicaYLeePoliticasDdns()
        {
            const string concesion = "0190a1b2-c3d4-7e5f-8a9b-0c1d2e3f4a5b";
            var nic = Guid.NewGuid();
            using (var repositorio = RepositorioConfiguracion.Crear(raiz, protector))
            {
                var coordinador = new CoordinadorConfiguracion(repositorio, new Destinos());
                Aplicar(coordinador, Guid.NewGuid(), Conexion(), actor);
                var actual = coordinador.ConsultarConfiguracion();
                var solicitud = coordinador.PrepararDdns(Guid.NewGuid(), actual.Epoca, actual.Revision,
                    new[] { new ParchePoliticaDdns(concesion, "3", "declarada", new FuentePoliticaDdns(nic, "ipv4", "unica")) });
                Assert.Equal(ResultadoOperacion.Correcto, coordinador.AplicarDdns(solicitud, actor, () => { }, () => { }).Resultado);
            }
            using (var repositorio = RepositorioConfiguracion.Abrir(raiz, protector))
            {
                var politica = Assert.Single(new CoordinadorConfiguracion(repositorio).ConsultarDdns().Politicas);
                Assert.Equal(concesion, politica.Concesion);
                Assert.Equal(nic, politica.Fuente.Nic);
                // A policy carries its own revision, which starts at 1 when it is first applied.
                Assert.Equal(1, politica.Revision);
                Assert.True(politica.Activa);
            }
        }

        /// <summary>
        /// Overwrites the database file with 8192 bytes of 0x5a, so Abrir must report
        /// base_corrupta. This is the starting state for the rebuild tests.
        /// </summary>
        private void Danar()
        {
            RepositorioConfiguracion.Crear(raiz, protector).Dispose();
            File.WriteAllBytes(Path.Combine(raiz, "service.sqlite3"), Enumerable.Repeat((byte)0x5a, 8192).ToArray());
            Assert.Equal("base_corrupta", Assert.Throws<ErrorPersistencia>(() => RepositorioConfiguracion.Abrir(raiz, protector)).Codigo);
        }

        /// <summary>
        /// After a rebuild the URL is gone, but the outcome recorded for the rebuild request id is
        /// still reported as Correcto.
        /// </summary>
        private void ComprobarReconstruida(Guid id)
        {
            using (var repositorio = RepositorioConfiguracion.Abrir(raiz, protector))
            {
                Assert.Null(repositorio.Leer().Url);
                var confirmacion = new CoordinadorConfiguracion(repositorio).ConsultarResultado(id, actor, () => { });
                Assert.Equal(ResultadoOperacion.Correcto, confirmacion.Resultado);
            }
        }

        [Fact]
        public void ReconstruyeUnaBaseDanada()
        {
            Danar();
            var etapas = new List<EtapaReconstruccion>(); var id = Guid.NewGuid(); bool posible = false;
            new ReconstruccionConfiguracion(raiz, protector, etapas.Add).Ejecutar(id, "huella", actor, () => posible = true);
            Assert.True(posible);
            // A full rebuild reports all seven stages, 0 through 6, in order.
            Assert.Equal(Enumerable.Range(0, 7), etapas.Select(e => (int)e));
            ComprobarReconstruida(id);
            // La marca del antecedente de red se suma a la configuración global sin borrar lo ya guardado.
            using (var repositorio = RepositorioConfiguracion.Abrir(raiz, protector))
            {
                repositorio.Escribir(e => { e.GuardarGlobalExterno("{\"senales_externas\":[]}"); e.MarcarAntecedenteRedDesconocido(); });
                var global = repositorio.Leer().ConfiguracionGlobalJson;
                Assert.Contains("senales_externas", global);
                Assert.Contains("publicacion_red_antecedente_desconocido", global);
            }
        }

        [Fact]
        public void ReanudarCompletaUnaSustitucionAnunciada()
        {
            Danar();
            var id = Guid.NewGuid();
            // Failing at the SidecarsRetirados stage leaves a base that cannot be opened. Reanudar
            // must finish the rebuild and remove the "rebuild" working directory.
            Assert.Throws<IOException>(() => new ReconstruccionConfiguracion(raiz, protector, e => { if (e == EtapaReconstruccion.SidecarsRetirados) throw new IOException(); })
                .Ejecutar(id, "huella", actor, () => { }));
            Assert.Throws<ErrorPersistencia>(() => RepositorioConfiguracion.Abrir(raiz, protector));
            new ReconstruccionConfiguracion(raiz, protector).Reanudar();
            ComprobarReconstruida(id);
            Assert.False(Directory.Exists(Path.Combine(raiz, "rebuild")));
        }
    }
}

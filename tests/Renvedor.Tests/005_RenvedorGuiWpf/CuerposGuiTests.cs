using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvedor.Comunicacion;
using Renvedor.InterfazWpf;
using Xunit;

namespace Renvedor.Tests.InterfazWpf
{
    // Lo que la GUI envía al servicio, construido sin WPF. El cuerpo de ApplyExternalSignal se arma
    // dentro de la ventana (VentanaExternasWpf), que necesita WPF, y no se prueba aquí.
    public class CuerposGuiTests
    {
        static Dictionary<string, object> Json(string texto) => (Dictionary<string, object>)JsonEstricto.Leer(Encoding.UTF8.GetBytes(texto));
        static string Texto(object valor) => Encoding.UTF8.GetString(JsonEstricto.Escribir(valor));

        [Fact]
        public void ApplyConfigurationSenalesLlevaLaIdentidadYRespetaLaVentanaMinima()
        {
            // cpu_uso has a 60 s minimum window, so 120 is accepted and 30 throws
            // ArgumentException.
            var vista = new VistaWpf(true, null, null, Json("{}"), Json("{\"valores_predeterminados\":{\"cpu_uso\":{\"ventana_minima_segundos\":60}}}"));
            var filas = new IReadOnlyDictionary<string, object>[] { Json("{\"categoria\":\"sistema\",\"clave\":\"cpu_uso\",\"tag\":null}") };
            var cuerpo = EdicionWpf.Senales(filas, new Dictionary<string, object> { ["habilitada"] = false, ["ventana_segundos"] = 120 }, vista);
            // Edited fields come first, followed by the row's identity fields.
            Assert.Equal("{\"senales\":[{\"habilitada\":false,\"ventana_segundos\":120,\"categoria\":\"sistema\",\"clave\":\"cpu_uso\",\"tag\":null}]}", Texto(cuerpo));
            Assert.Throws<ArgumentException>(() => EdicionWpf.Senales(filas, new Dictionary<string, object> { ["ventana_segundos"] = 30 }, vista));
        }

        [Fact]
        public void ApplyDdnsConfigurationDeclaradaNombraLaInterfazPorSuGuid()
        {
            var borrador = new BorradorDdnsWpf(Json("{\"concesion_id\":\"01890a5d-ac96-774b-bcce-b302099a8057\"," +
                "\"remoto\":{\"version\":\"5\",\"vigente\":true,\"registro\":{\"tipo\":\"A\",\"nombre\":\"casa.example\"},\"modos\":[\"observada\",\"declarada\"]}," +
                "\"local\":{\"modo\":\"declarada\",\"estado\":\"pendiente_envio\",\"fuente\":{\"nic_guid\":\"6f1c2b1e-0a4d-4c5e-9f10-2a3b4c5d6e7f\",\"seleccion\":\"unica\"}}}"));
            var interfaces = new IReadOnlyDictionary<string, object>[] { Json("{\"nic_guid\":\"6f1c2b1e-0a4d-4c5e-9f10-2a3b4c5d6e7f\"}") };
            // The declared source must name a NIC present in the interfaces list, otherwise
            // ArgumentException. version_remota comes from remoto.version, familia defaults to
            // ipv4, and reconfirmar is false.
            var cuerpo = EdicionDdnsWpf.Preparar(new[] { borrador }, interfaces, new Dictionary<string, object>());
            Assert.Equal("{\"concesiones\":[{\"concesion_id\":\"01890a5d-ac96-774b-bcce-b302099a8057\",\"version_remota\":\"5\",\"modo\":\"declarada\"," +
                "\"fuente\":{\"nic_guid\":\"6f1c2b1e-0a4d-4c5e-9f10-2a3b4c5d6e7f\",\"familia\":\"ipv4\",\"seleccion\":\"unica\"},\"reconfirmar\":false}]}", Texto(cuerpo));
            Assert.Throws<ArgumentException>(() => EdicionDdnsWpf.Preparar(new[] { borrador }, Array.Empty<IReadOnlyDictionary<string, object>>(), new Dictionary<string, object>()));
        }

        [Fact]
        public async Task ApplyTicketConfirmaElImpactoPreparadoYNuncaSaleConDos()
        {
            const string ticket = "AbCdEfGhIjKlMnOpQrStUvWxYz0123456789-_abcde";
            var fuente = new FuenteGrabada(Json("{\"result\":\"ok\",\"data\":{\"ticket\":\"" + ticket + "\",\"mutationRequestId\":\"3f2504e0-4f89-41d3-9a0c-0305e82c3301\"," +
                "\"contentHash\":\"" + new string('a', 64) + "\",\"summary\":{\"kind\":\"DiscardRejected\"},\"requiresConfirmation\":true,\"resources\":[\"9b2c1d7e-5f3a-4e8b-a1c2-d3e4f5a6b7c8\"]}}"));
            // Returns 0 when the commit goes through.
            Assert.Equal(0, await AplicadorTicketWpf.Aplicar(fuente, ticket));
            Assert.Equal("CommitMutation", fuente.Operacion);
            Assert.Equal("{\"mutationRequestId\":\"3f2504e0-4f89-41d3-9a0c-0305e82c3301\",\"ticket\":\"" + ticket + "\",\"contentHash\":\"" + new string('a', 64) +
                "\",\"confirmedImpact\":{\"ids\":[\"9b2c1d7e-5f3a-4e8b-a1c2-d3e4f5a6b7c8\"]}}", Texto(fuente.Cuerpo));
            // A forbidden reply to the lookup makes Aplicar return 1.
            Assert.Equal(1, await AplicadorTicketWpf.Aplicar(new FuenteGrabada(Json("{\"result\":\"forbidden\",\"error\":{\"code\":\"no_elevado\",\"message\":\"-\"}}")), ticket));
        }

        /// <summary>
        /// Answers GetPreparedMutation with the recorded reply and everything else with "ok". Only
        /// the last call is kept, so Operacion and Cuerpo reflect the final request.
        /// </summary>
        sealed class FuenteGrabada : IFuenteConsultaWpf
        {
            readonly Dictionary<string, object> preparada;
            internal string Operacion;
            internal IDictionary<string, object> Cuerpo;
            internal FuenteGrabada(Dictionary<string, object> preparada) { this.preparada = preparada; }

            public Task<Dictionary<string, object>> Consultar(string operacion, IDictionary<string, object> cuerpo, CancellationToken cancelacion)
            {
                Operacion = operacion;
                Cuerpo = cuerpo;
                return Task.FromResult(operacion == "GetPreparedMutation" ? preparada : Json("{\"result\":\"ok\"}"));
            }
        }
    }
}

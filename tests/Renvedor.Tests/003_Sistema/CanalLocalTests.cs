using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Renvedor.Comunicacion;
using Xunit;

namespace Renvedor.Tests.Comunicacion
{
    /// <summary>El canal local de punta a punta sobre la tubería real (en Linux, el sustituto de stubs/windows).</summary>
    public class CanalLocalTests
    {
        /// <summary>
        /// Records the last operation and caller that the server handed over, and echoes the
        /// payload's "senal" back as "id" so the reply can be matched.
        /// </summary>
        private sealed class Receptor : IOperacionesLocales
        {
            internal string Operacion;
            internal ActorCanal Actor;
            public RespuestaOperacion Atender(string operacion, Dictionary<string, object> carga, ActorCanal actor)
            {
                Operacion = operacion; Actor = actor;
                return new RespuestaOperacion("ok", new Dictionary<string, object> { { "id", carga["senal"] }, { "aceptada", true } });
            }
        }

        [Fact]
        public async Task ConsultaDeEstadoPorLaTuberia()
        {
            var incidencias = new List<string>();
            var servidor = new ServidorConsultas(Guid.NewGuid(), () => DespachadorConsultasTests.Vista(), incidencias.Add, new Receptor());
            servidor.Iniciar();
            // The client connects only after the server reports itself ready.
            await servidor.Preparado;
            try
            {
                var respuesta = await new ClienteConsultas().ConsultarAsincrono("GetStatus", new Dictionary<string, object>(), CancellationToken.None);
                Assert.Equal("ok", respuesta["result"]);
                Assert.Equal("running", ((Dictionary<string, object>)respuesta["data"])["state"]);
                Assert.Empty(incidencias);
            }
            finally { await servidor.SolicitarParadaAsincrona(); }
        }

        [Fact]
        public async Task SenalPorElCanalDeTelemetriaLlegaConSuEmisor()
        {
            var receptor = new Receptor();
            var servidor = ServidorConsultas.CrearTelemetria(Guid.NewGuid(), receptor, _ => { });
            servidor.Iniciar();
            await servidor.Preparado;
            try
            {
                var respuesta = await new ClienteTelemetria().EnviarAsincrono(
                    new Dictionary<string, object> { { "senal", "puerta_abierta" }, { "valor", true } }, CancellationToken.None);
                Assert.Equal("puerta_abierta", ((Dictionary<string, object>)respuesta["data"])["id"]);
                Assert.Equal("SubmitSignal", receptor.Operacion);
                // Client and server run in the same test process, so the caller's process id seen
                // by the server must equal this process's id.
                Assert.Equal(Process.GetCurrentProcess().Id, receptor.Actor.Proceso);
                Assert.NotEmpty(receptor.Actor.GruposHabilitados);
                // A query sent to the telemetry pipe must be refused with operacion_no_permitida,
                // even though GetStatus succeeds on the query channel.
                var ajena = await new ClienteConsultas(new DestinoCanal(@"\\.\pipe\Renvedor.Telemetry.v1", "RenvedorAgent", null))
                    .ConsultarAsincrono("GetStatus", new Dictionary<string, object>(), CancellationToken.None);
                Assert.Equal("operacion_no_permitida", ((Dictionary<string, object>)ajena["error"])["code"]);
            }
            finally { await servidor.SolicitarParadaAsincrona(); }
        }
    }
}

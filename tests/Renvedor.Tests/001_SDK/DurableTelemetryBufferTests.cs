using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Jalnevex.SDK;
using Xunit;

namespace Renvedor.Tests.Sdk
{
    /// <summary>
    /// Each test gets a new instance and so its own temporary directory, so persisted buffer state
    /// never carries over between tests.
    /// </summary>
    public sealed class DurableTelemetryBufferTests : IDisposable
    {
        private static readonly Guid Agente = Guid.Parse("0b7c3f0e-5a4e-4f3e-9a53-2f8b5d1c7e01");
        private readonly string directorio = Path.Combine(Path.GetTempPath(), "renvedor-sdk-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The defaults reuse the same directory and agent, which lets a test close the buffer and
        /// reopen the same persisted state.
        /// </summary>
        private DurableTelemetryBuffer Abrir(int maximo = 100, Guid? agente = null) =>
            new DurableTelemetryBuffer(new TelemetryBufferOptions { DirectoryPath = directorio, BaseUrl = "http://127.0.0.1:8080", AgentGuid = agente ?? Agente, MaxObservations = maximo });

        /// <summary>
        /// The timestamp is fixed so the payload can be compared with an exact string. Changing
        /// only the unit keeps the same signal, which is how the definition conflict is provoked.
        /// </summary>
        private static TelemetryObservation Cpu(decimal valor, string unidad = "%") =>
            TelemetryObservation.Number("sistema", "cpu_uso", valor, new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero),
                new TelemetryObservationOptions { Unit = unidad, Quality = TelemetryQuality.Valid, Origin = TelemetryOrigin.Direct });

        private static Dictionary<string, object> Json(string texto) => (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(texto);

        /// <summary>
        /// "rechazadas" is always the number of indices given, and every index gets the same code.
        /// Respuesta(id, 1, 1) means one accepted and index 1 rejected.
        /// </summary>
        private static TelemetryIngestionResult Respuesta(string id, int aceptadas, params int[] rechazadas) =>
            TelemetryIngestionResult.Parse(new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                ["telemetriaRequestId"] = id, ["requestId"] = "r1", ["recibidoEnUtc"] = "2025-01-02T03:04:06Z",
                ["aceptadas"] = aceptadas, ["rechazadas"] = rechazadas.Length,
                ["errores"] = rechazadas.Select(i => new Dictionary<string, object> { ["indice"] = i, ["code"] = "valor_fuera_de_rango" }).ToArray() }));

        [Fact]
        public void EncolaYArmaUnLoteConElPayloadDeCadaObservacion()
        {
            using var buffer = Abrir();
            Assert.True(buffer.Enqueue(Cpu(12.5m)).Accepted);
            Assert.True(buffer.TryLeaseBatch(out TelemetryBatch lote, 10, "rev-1"));
            var cuerpo = Json(lote.Payload);
            var observacion = (Dictionary<string, object>)((object[])cuerpo["observaciones"])[0];
            Assert.Equal(lote.RequestId, cuerpo["telemetriaRequestId"]);
            Assert.Equal("rev-1", cuerpo["revisionConfiguracionConocida"]);
            Assert.Equal(12.5m, Convert.ToDecimal(observacion["valorNumero"]));
            Assert.Equal("numero", observacion["tipoDato"]);
            Assert.Equal("2025-01-02T03:04:05.0000000Z", observacion["observadoEnUtc"]);
            Assert.Equal("valida", observacion["calidad"]);
            Assert.Equal(1, buffer.GetStatistics().Batched);
        }

        [Fact]
        public void UnLoteNoConfirmadoSeReenviaIgualTrasReabrir()
        {
            string id, payload;
            using (var buffer = Abrir())
            {
                buffer.Enqueue(Cpu(1m));
                buffer.TryLeaseBatch(out TelemetryBatch lote);
                id = lote.RequestId; payload = lote.Payload;
                // This observation arrives after the lease. The reopened lease shows it was not
                // added to the leased batch: same id, same payload, Count 1.
                buffer.Enqueue(Cpu(2m));
            }
            using (var reabierto = Abrir())
            {
                Assert.True(reabierto.TryLeaseBatch(out TelemetryBatch otra));
                Assert.Equal(id, otra.RequestId);
                Assert.Equal(payload, otra.Payload);
                Assert.Equal(1, otra.Count);
            }
        }

        [Fact]
        public void LosRechazosDelServidorQuedanArchivadosHastaDescartarlos()
        {
            using var buffer = Abrir();
            buffer.Enqueue(Cpu(1m)); buffer.Enqueue(Cpu(2m));
            buffer.TryLeaseBatch(out TelemetryBatch lote);
            // Two accepted plus one rejected makes three results for a two-observation batch, so
            // it is refused. The same batch can still be completed afterwards.
            Assert.Throws<ArgumentException>(() => buffer.CompleteBatch(Respuesta(lote.RequestId, 2, 1)));
            buffer.CompleteBatch(Respuesta(lote.RequestId, 1, 1));
            var rechazada = Assert.Single(buffer.ReadRejected());
            // Index 1 is the second observation enqueued, value 2.
            Assert.Equal(2m, Convert.ToDecimal(Json(rechazada.Payload)["valorNumero"]));
            Assert.Equal("valor_fuera_de_rango", Json(rechazada.RejectionJson)["code"]);
            Assert.Equal(1, buffer.GetStatistics().Total);
            Assert.True(buffer.RemoveRejected(rechazada.ObservationId));
            Assert.Equal(0, buffer.GetStatistics().Total);
        }

        [Fact]
        public void LaCapacidadCuentaRechazadasYLaDefinicionNoPuedeCambiar()
        {
            using var buffer = Abrir(maximo: 1);
            Assert.True(buffer.Enqueue(Cpu(1m)).Accepted);
            // The conflict is reported even though the only slot is taken, so the definition check
            // runs before the capacity check.
            Assert.Equal("signal_definition_conflict", buffer.Enqueue(Cpu(1m, "ms")).RejectionReason);
            buffer.TryLeaseBatch(out TelemetryBatch lote);
            buffer.RejectBatch(lote.RequestId, "http_400", "rechazado");
            // The rejected observation still holds the only slot until it is removed.
            Assert.Equal("buffer_full", buffer.Enqueue(Cpu(2m)).RejectionReason);
            buffer.RemoveRejected(buffer.ReadRejected()[0].ObservationId);
            Assert.True(buffer.Enqueue(Cpu(2m)).Accepted);
        }

        [Fact]
        public void ElBufferPerteneceAUnSoloAgente()
        {
            Abrir().Dispose();
            Assert.Throws<InvalidOperationException>(() => Abrir(agente: Guid.NewGuid()));
        }

        /// <summary>
        /// DirectoryNotFoundException derives from IOException, so a missing directory or a file
        /// still held open does not fail the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(directorio, true); } catch (IOException) { } }
    }
}

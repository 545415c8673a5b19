using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvedor.Comunicacion;
using Xunit;

namespace Renvedor.Tests.Comunicacion
{
    public class JsonEstrictoTests
    {
        /// <summary>
        /// Each case breaks exactly one rule: duplicate key, leading BOM, lone surrogate escape,
        /// trailing comma, a number beyond double's range, and seventeen nested arrays.
        /// </summary>
        [Theory]
        [InlineData("{\"a\":1,\"a\":2}")]
        [InlineData("\uFEFF{}")]
        [InlineData("\"\\ud800\"")]
        [InlineData("[1,]")]
        [InlineData("1e400")]
        [InlineData("[[[[[[[[[[[[[[[[[]]]]]]]]]]]]]]]]]")]
        public void LeerRechazaLoQueElContratoNoAdmite(string texto)
        {
            Assert.Equal("mensaje_invalido", Assert.Throws<ErrorProtocolo>(() => JsonEstricto.Leer(Encoding.UTF8.GetBytes(texto))).Codigo);
        }

        [Fact]
        public void TiposLeidosYEscritos()
        {
            // Sixteen levels of nesting are accepted; the seventeen-level case above is rejected,
            // so sixteen is the deepest allowed.
            JsonEstricto.Leer(Encoding.UTF8.GetBytes(new string('[', 16) + new string(']', 16)));
            // Integers come back as long and fractions as decimal. 1e300 is far beyond decimal's
            // range (about 7.9e28) and comes back as double.
            var valores = (List<object>)JsonEstricto.Leer(Encoding.UTF8.GetBytes("[1,1.5,1e300]"));
            Assert.Equal(new[] { typeof(long), typeof(decimal), typeof(double) }, valores.Select(v => v.GetType()));
            // Output has no whitespace. An int 1 is written as 1, and object[] and dictionaries
            // nest freely.
            Assert.Equal("[1,\"a\",{\"b\":[false,null]}]", Encoding.UTF8.GetString(JsonEstricto.Escribir(
                new object[] { 1, "a", new Dictionary<string, object> { { "b", new object[] { false, null } } } })));
            // Values outside the JSON model are refused, including NaN. A lazy sequence such as
            // Enumerable.Range is also refused, although an array holding the same items is
            // written.
            foreach (object ajeno in new object[] { Guid.Empty, DateTime.UtcNow, double.NaN, DayOfWeek.Monday, Enumerable.Range(0, 1) })
                Assert.Throws<ErrorProtocolo>(() => JsonEstricto.Escribir(ajeno));
        }
    }

    public class EncuadreTests
    {
        [Fact]
        public async Task TramaConLongitudYLimites()
        {
            // A frame is a 4-byte little-endian length followed by the payload. "{}" is 2 bytes,
            // so the header is 02 00 00 00.
            var canal = new MemoryStream();
            await Encuadre.EscribirAsincrono(canal, Encoding.UTF8.GetBytes("{}"), CancellationToken.None);
            Assert.Equal(new byte[] { 2, 0, 0, 0, (byte)'{', (byte)'}' }, canal.ToArray());
            canal.Position = 0;
            Assert.Equal("{}", Encoding.UTF8.GetString(await Encuadre.LeerAsincrono(canal, CancellationToken.None)));

            // A payload of exactly LimiteBytes round-trips. One byte more is refused both when
            // writing and when reading the header.
            var maxima = new MemoryStream();
            await Encuadre.EscribirAsincrono(maxima, new byte[JsonEstricto.LimiteBytes], CancellationToken.None);
            maxima.Position = 0;
            Assert.Equal(JsonEstricto.LimiteBytes, (await Encuadre.LeerAsincrono(maxima, CancellationToken.None)).Length);

            // A zero-length header is an error, as is a header announcing LimiteBytes + 1.
            foreach (var cabecera in new[] { new byte[] { 0, 0, 0, 0 }, BitConverter.GetBytes(JsonEstricto.LimiteBytes + 1) })
                await Assert.ThrowsAsync<ErrorProtocolo>(() => Encuadre.LeerAsincrono(new MemoryStream(cabecera), CancellationToken.None));
            await Assert.ThrowsAsync<ErrorProtocolo>(() => Encuadre.EscribirAsincrono(new MemoryStream(), new byte[JsonEstricto.LimiteBytes + 1], CancellationToken.None));
            // The header promises 5 bytes but only 1 follows. A truncated stream surfaces as
            // EndOfStreamException, not ErrorProtocolo.
            await Assert.ThrowsAsync<EndOfStreamException>(() => Encuadre.LeerAsincrono(new MemoryStream(new byte[] { 5, 0, 0, 0, 1 }), CancellationToken.None));
        }
    }

    public class DespachadorConsultasTests
    {
        private static readonly Guid Instancia = Guid.NewGuid();
        private const string Nic = "1b4e28ba-2fa1-11d2-883f-0016d3cca427";
        private readonly DespachadorConsultas despachador = new DespachadorConsultas();

        /// <summary>
        /// Fixed snapshot: 150 disk rows tagged 000–149 plus one cpu row make 151 signals, split
        /// 100 + 51 by the paging test. Both reading callbacks echo category/key/tag as "identity",
        /// with a null tag written as "null".
        /// </summary>
        internal static VistaConsultas Vista(string revision = "7", IDictionary<string, object> configuracion = null)
        {
            // Row keys join category, key and tag with NUL separators. The cpu row has an empty
            // tag.
            var filas = Enumerable.Range(0, 150).Select(i => new FilaConsulta("sistema\0disco_espacio\0" + i.ToString("D3"),
                new Dictionary<string, object> { { "tag", i.ToString("D3") } })).ToList();
            filas.Add(new FilaConsulta("sistema\0cpu_uso\0", new Dictionary<string, object> { { "clave", "cpu_uso" } }));
            var ddns = new VistaDdnsConsulta("d1", true, new Dictionary<string, object> { { "estado", "operativo" } },
                new[] { new FilaConsulta("c1", new Dictionary<string, object> { { "concesion_id", "c1" } }) });
            var fuentes = new VistaFuentesDdns("f1", new[] { new FilaConsulta(Nic, new Dictionary<string, object> { { "nic_guid", Nic } }) },
                new Dictionary<string, IEnumerable<FilaConsulta>> { { Nic + "|ipv4", new[] { new FilaConsulta("10.0.0.2", new Dictionary<string, object> { { "direccion", "10.0.0.2" } }) } } });
            Func<string, string, string, object> lecturas = (c, k, t) => new Dictionary<string, object> { { "identity", c + "/" + k + "/" + (t ?? "null") } };
            return new VistaConsultas(Instancia, "5f2b8a4e-5d1c-4c2a-9a53-0f1e2d3c4b5a", revision, "inv1",
                new Dictionary<string, object> { { "state", "running" } }, configuracion, filas, null, ddns, fuentes, lecturas, lecturas);
        }

        /// <summary>
        /// Wraps the payload in a protocol-1 envelope with a fresh requestId and validates the
        /// reply against that id, so a reply to another request fails the test.
        /// </summary>
        internal static Dictionary<string, object> Pedir(DespachadorConsultas despachador, VistaConsultas vista, string operacion, object carga, IOperacionesLocales operaciones = null, ActorCanal actor = null)
        {
            string solicitud = Guid.NewGuid().ToString("D");
            byte[] respuesta = despachador.Resolver(JsonEstricto.Escribir(new Dictionary<string, object>
                { { "protocol", 1 }, { "requestId", solicitud }, { "operation", operacion }, { "payload", carga } }), vista, actor, operaciones);
            return ClienteConsultas.ValidarRespuesta(respuesta, solicitud);
        }

        private Dictionary<string, object> Pedir(VistaConsultas vista, string operacion, string carga) =>
            Pedir(despachador, vista, operacion, JsonEstricto.Leer(Encoding.UTF8.GetBytes(carga)));

        [Theory]
        [InlineData("GetStatus", "{}", "state", "running")]
        [InlineData("GetConfiguration", "{}", "url", "https://x")]
        [InlineData("GetLatestReading", "{\"categoria\":\"sistema\",\"clave\":\"cpu_uso\",\"tag\":null}", "identity", "sistema/cpu_uso/null")]
        [InlineData("GetSignalReadings", "{\"identity\":{\"categoria\":\"sistema\",\"clave\":\"disco_espacio\",\"tag\":\"004\"}}", "identity", "sistema/disco_espacio/004")]
        [InlineData("GetDdnsStatus", "{}", "estado", "operativo")]
        [InlineData("GetDdnsConcessions", "{\"limit\":100}", "concesion_id", "c1")]
        [InlineData("GetDdnsInterfaces", "{\"limit\":100}", "nic_guid", Nic)]
        [InlineData("GetDdnsAddresses", "{\"nic_guid\":\"" + Nic + "\",\"familia\":\"ipv4\",\"limit\":100}", "direccion", "10.0.0.2")]
        public void ResponderConsultaDeVista(string operacion, string carga, string campo, string esperado)
        {
            var respuesta = Pedir(Vista(configuracion: new Dictionary<string, object> { { "url", "https://x" } }), operacion, carga);
            Assert.Equal("ok", respuesta["result"]);
            Assert.Equal(Instancia.ToString("D"), respuesta["serviceInstanceId"]);
            Assert.Equal("7", respuesta["configRevision"]);
            var datos = (Dictionary<string, object>)respuesta["data"];
            // Paged operations return a list under "items". Each case here yields exactly one
            // item, which is unwrapped so every case checks a single field.
            if (datos.TryGetValue("items", out object items)) datos = (Dictionary<string, object>)((List<object>)items).Single();
            Assert.Equal(esperado, datos[campo]);
        }

        [Fact]
        public void PaginarSenalesConCursorLigadoALaFotografia()
        {
            var primera = (Dictionary<string, object>)Pedir(Vista(), "GetSignals", "{\"limit\":100}")["data"];
            Assert.Equal(100, ((List<object>)primera["items"]).Count);
            // The cursor is bound to the snapshot revision. Revision "7" continues to the last
            // page, while the same cursor under revision "8" gives conflict/snapshot_caducado.
            string cursor = (string)primera["cursor"];
            var segunda = (Dictionary<string, object>)Pedir(Vista(), "GetSignals", "{\"limit\":100,\"cursor\":\"" + cursor + "\"}")["data"];
            Assert.Equal(51, ((List<object>)segunda["items"]).Count);
            // The last page carries a null cursor.
            Assert.Null(segunda["cursor"]);
            var caducada = Pedir(Vista("8"), "GetSignals", "{\"limit\":100,\"cursor\":\"" + cursor + "\"}");
            Assert.Equal(new object[] { "conflict", "snapshot_caducado" }, new[] { caducada["result"], ((Dictionary<string, object>)caducada["error"])["code"] });
        }

        /// <summary>
        /// Cases: configuration is null by default, so GetConfiguration gives base_inaccesible;
        /// limit 101 exceeds the maximum of 100; unknown payload fields are rejected; the NIC has
        /// no ipv6 entry; and PrepareMutation is unavailable when no operations handler is passed.
        /// </summary>
        [Theory]
        [InlineData("GetConfiguration", "{}", "unavailable", "base_inaccesible")]
        [InlineData("GetSignals", "{\"limit\":101}", "validation_error", "mensaje_invalido")]
        [InlineData("GetStatus", "{\"extra\":1}", "validation_error", "mensaje_invalido")]
        [InlineData("GetLatestReading", "{\"categoria\":\"sistema\",\"clave\":\"ram_uso\",\"tag\":null}", "unavailable", "senal_desconocida")]
        [InlineData("GetDdnsAddresses", "{\"nic_guid\":\"" + Nic + "\",\"familia\":\"ipv6\",\"limit\":1}", "validation_error", "ddns_nic_desconocida")]
        [InlineData("PrepareMutation", "{}", "unavailable", "operacion_no_disponible")]
        public void ResponderErrorEnElSobre(string operacion, string carga, string resultado, string codigo)
        {
            var respuesta = Pedir(Vista(), operacion, carga);
            Assert.Equal(resultado, respuesta["result"]);
            Assert.Equal(codigo, ((Dictionary<string, object>)respuesta["error"])["code"]);
            Assert.Null(respuesta["data"]);
        }

        [Fact]
        public void SobreDeSolicitudInvalidoYMutaciones()
        {
            // Protocol 2 is refused, yet the error envelope still carries requestId "r", because
            // validating against "r" succeeds.
            byte[] respuesta = despachador.Resolver(Encoding.UTF8.GetBytes("{\"protocol\":2,\"requestId\":\"r\",\"operation\":\"GetStatus\",\"payload\":{}}"), Vista(), null, null);
            var sobre = ClienteConsultas.ValidarRespuesta(respuesta, "r");
            Assert.Equal("mensaje_invalido", ((Dictionary<string, object>)sobre["error"])["code"]);
            // EsMutacion only needs the operation name. Truncated JSON yields false rather than an
            // exception.
            Assert.True(DespachadorConsultas.EsMutacion(Encoding.UTF8.GetBytes("{\"operation\":\"CommitMutation\"}")));
            Assert.False(DespachadorConsultas.EsMutacion(Encoding.UTF8.GetBytes("{\"operation\":")));
            // An "ocupado" error envelope is thrown as ErrorProtocolo by ValidarRespuesta, while
            // mensaje_invalido above comes back as an envelope.
            Assert.Equal("ocupado", Assert.Throws<ErrorProtocolo>(() => ClienteConsultas.ValidarRespuesta(
                DespachadorConsultas.Error(null, Vista(), "unavailable", "ocupado", "m"), "r")).Codigo);
        }
    }
}

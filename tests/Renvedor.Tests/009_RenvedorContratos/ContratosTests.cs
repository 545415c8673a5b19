using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Renvedor.Contratos;
using Xunit;

namespace Renvedor.Tests.Contratos
{
    public sealed class ContratosTests
    {
        private static Dictionary<string, object> Payload(Jalnevex.SDK.TelemetryObservation o) =>
            (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(o.Payload);

        [Fact]
        public void ConfiguracionSenalAplicaPredeterminadosYLimites()
        {
            var cpu = CatalogoBasico.Obtener("cpu_uso");
            var red = ConfiguracionSenal.Predeterminada(CatalogoBasico.Obtener("red_recepcion"));
            Assert.False(red.Habilitada);
            Assert.Equal(300, ConfiguracionSenal.Predeterminada(cpu).VentanaSegundos);
            Assert.Equal(7m, ConfiguracionSenal.Predeterminada(cpu).HisteresisPuntos);
            Assert.Equal(2.5m, ConfiguracionSenal.DesdeCampos(cpu, new Dictionary<string, object> { ["histeresis_puntos"] = 2.5 }).HisteresisPuntos);
            // Each set breaks one rule: a window of 59 seconds, a non-integer window, zero
            // hysteresis, traceability above 604800 seconds, emitir_sin_medicion_valida on
            // cpu_uso, a non-boolean habilitada, and an unknown field.
            foreach (var campos in new[] {
                new Dictionary<string, object> { ["ventana_segundos"] = 59 },
                new Dictionary<string, object> { ["ventana_segundos"] = 60.5 },
                new Dictionary<string, object> { ["histeresis_puntos"] = 0 },
                new Dictionary<string, object> { ["trazabilidad_segundos"] = 604801 },
                new Dictionary<string, object> { ["emitir_sin_medicion_valida"] = true },
                new Dictionary<string, object> { ["habilitada"] = "si" },
                new Dictionary<string, object> { ["otro"] = 1 } })
                Assert.ThrowsAny<ArgumentException>(() => ConfiguracionSenal.DesdeCampos(cpu, campos));
            // The same emitir_sin_medicion_valida flag that cpu_uso refuses is accepted for
            // red_transmision.
            Assert.True(ConfiguracionSenal.DesdeCampos(CatalogoBasico.Obtener("red_transmision"), new Dictionary<string, object> { ["emitir_sin_medicion_valida"] = true }).EmitirSinMedicionValida);
        }

        [Fact]
        public void SenalExternaValidaSuDefinicionYSusPermisos()
        {
            const string sid = "S-1-5-32-544";
            // Rejected here: category "sistema", a key ending in "_aceptada_en", a unit on a text
            // signal, the sixth argument true with no SIDs, and a SID written with a leading zero.
            Assert.Throws<ArgumentException>(() => new SenalExterna("sistema", "uso", null, "numero", null));
            Assert.Throws<ArgumentException>(() => new SenalExterna("app", "uso_aceptada_en", null, "numero", null));
            Assert.Throws<ArgumentException>(() => new SenalExterna("app", "uso", null, "texto", "ms"));
            Assert.Throws<ArgumentException>(() => new SenalExterna("app", "uso", null, "numero", null, true));
            Assert.Throws<ArgumentException>(() => new SenalExterna("app", "uso", null, "numero", null, true, new[] { "S-1-5-32-0544" }));
            var senal = new SenalExterna("app", "uso", "t1", "numero", "ms", true, new[] { sid, sid });
            // Duplicate SIDs are collapsed to one.
            Assert.Equal(new[] { sid }, senal.Sids);
            Assert.True(senal.MismaDefinicion(SenalExterna.Leer(senal.Campos())));
            // What Campos(false) produces cannot be read back by Leer.
            Assert.Throws<ArgumentException>(() => SenalExterna.Leer(senal.Campos(false)));
        }

        [Fact]
        public void SenalExternaProduceLaObservacionDeSuTipo()
        {
            var ahora = new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero);
            var numero = Payload(new SenalExterna("app", "uso", "t1", "numero", "ms").Observacion(5, ahora, "S-1-5-18"));
            Assert.Equal(5m, Convert.ToDecimal(numero["valorNumero"]));
            Assert.Equal("ms", numero["unidad"]);
            Assert.Equal("t1", numero["tag"]);
            Assert.Equal("S-1-5-18", ((Dictionary<string, object>)numero["metadatos"])["sid"]);
            // A datetime with an offset is converted to UTC. For example, 05:00:00.75+02:00
            // becomes 03:00:00.0000000Z, and the .75 is not kept.
            var fecha = Payload(new SenalExterna("app", "fin", null, "datetime", null).Observacion("2025-01-02T05:00:00.75+02:00", ahora, "S-1-5-18"));
            Assert.Equal("momento_utc", fecha["tipoDato"]);
            Assert.Equal("2025-01-02T03:00:00.0000000Z", fecha["valorMomentoUtc"]);
            // A datetime without an offset is rejected, and a boolean signal rejects the string
            // "true".
            Assert.Throws<ArgumentException>(() => new SenalExterna("app", "fin", null, "datetime", null).Observacion("2025-01-02T05:00:00", ahora, "S-1-5-18"));
            Assert.Throws<ArgumentException>(() => new SenalExterna("app", "ok", null, "booleano", null).Observacion("true", ahora, "S-1-5-18"));
        }

        [Fact]
        public void TextoContractualNormalizaUnidadesYTagsNic()
        {
            Assert.Equal("C:", TextoContractual.NormalizarUnidad("c:"));
            // A drive unit is upper-cased, but a trailing backslash is rejected. cpu_uso takes no
            // tag at all.
            Assert.Throws<ArgumentException>(() => TextoContractual.NormalizarUnidad("C:\\"));
            Assert.Equal("C:", CatalogoBasico.CrearIdentidad("disco_espacio", "c:").Tag);
            Assert.Throws<ArgumentException>(() => CatalogoBasico.CrearIdentidad("cpu_uso", "C:"));
            Assert.Equal("Ethernet 2", TextoContractual.CrearTagNic("Ethernet 2"));
            Assert.Equal("e\u0301".Normalize(), TextoContractual.CrearTagNic("e\u0301"));
            // A 129-character NIC name becomes a hashed tag of 76 characters: 12 for
            // "~nic-sha256:" plus 64 hex digits.
            string largo = TextoContractual.CrearTagNic(new string('x', 129));
            Assert.StartsWith("~nic-sha256:", largo);
            Assert.Equal(76, largo.Length);
            // A name that already looks like a hashed tag is hashed again rather than passed
            // through.
            Assert.NotEqual("~nic-sha256:a", TextoContractual.CrearTagNic("~nic-sha256:a"));
            // A lone surrogate is rejected, while a surrogate pair counts as a single code point.
            Assert.Throws<ArgumentException>(() => TextoContractual.CrearTagNic("\ud800x"));
            Assert.Equal(1, TextoContractual.ContarPuntosDeCodigo("\ud83d\ude00"));
            // Two aliases that map to the same name make the second registration throw.
            var registro = new RegistroNombresNic(alias => "mismo");
            registro.Registrar("a");
            Assert.Throws<InvalidOperationException>(() => registro.Registrar("b"));
        }

        [Fact]
        public void ValidadorConexionExigeDestinoYSecretoValidos()
        {
            var guid = Guid.NewGuid();
            ValidadorConexion.Validar("https://jalnevex.example/base", guid, new string('s', 32));
            // A destination is rejected if it has user info, a non-https scheme, a query string,
            // or an empty agent Guid.
            Assert.Throws<ArgumentException>(() => ValidadorConexion.ValidarDestino("https://u:p@jalnevex.example/", guid));
            Assert.Throws<ArgumentException>(() => ValidadorConexion.ValidarDestino("ftp://jalnevex.example/", guid));
            Assert.Throws<ArgumentException>(() => ValidadorConexion.ValidarDestino("https://jalnevex.example/?a=1", guid));
            Assert.Throws<ArgumentException>(() => ValidadorConexion.ValidarDestino("https://jalnevex.example/", Guid.Empty));
            // A secret is rejected if it is under 32 or over 256 characters. A trailing lone
            // surrogate also fails, even after 32 code points.
            Assert.Throws<ArgumentException>(() => ValidadorConexion.ValidarSecreto(new string('s', 31)));
            Assert.Throws<ArgumentException>(() => ValidadorConexion.ValidarSecreto(string.Concat(System.Linq.Enumerable.Repeat("\ud83d\ude00", 31)) + "x" + "\ud83d"));
            Assert.Throws<ArgumentException>(() => ValidadorConexion.ValidarSecreto(new string('s', 257)));
        }
    }
}

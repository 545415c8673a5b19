using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Jalnevex.SDK;
using Renvedor.Contratos;
using Renvedor.Medicion;
using Xunit;

namespace Renvedor.Tests.Medicion
{
    /// <summary>
    /// Monotonic time starts at 1 s. Wall time is a fixed base plus monotonic time, so both advance
    /// together.
    /// </summary>
    internal sealed class RelojPrueba : IReloj
    {
        public TimeSpan TiempoMonotonico { get; set; } = TimeSpan.FromSeconds(1);
        public DateTimeOffset AhoraUtc => new DateTimeOffset(2025, 1, 2, 0, 0, 0, TimeSpan.Zero) + TiempoMonotonico;
        public void Avanzar(double segundos) => TiempoMonotonico += TimeSpan.FromSeconds(segundos);
    }

    /// <summary>
    /// Hands out queued admission outcomes in order, then Admitida once the queue is empty. Each
    /// payload is parsed and kept for inspection.
    /// </summary>
    internal sealed class AdmisorPrueba : IAdmisorObservaciones
    {
        public readonly Queue<TipoAdmision> Respuestas = new Queue<TipoAdmision>();
        public readonly List<Dictionary<string, object>> Recibidas = new List<Dictionary<string, object>>();
        public ResultadoAdmision Admitir(TelemetryObservation observacion, SignalPriority prioridad)
        {
            Recibidas.Add((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(observacion.Payload));
            return new ResultadoAdmision(Respuestas.Count > 0 ? Respuestas.Dequeue() : TipoAdmision.Admitida, null, Guid.NewGuid().ToString("D"));
        }
    }

    public sealed class MedicionTests
    {
        private readonly RelojPrueba reloj = new RelojPrueba();
        private readonly AdmisorPrueba admisor = new AdmisorPrueba();
        private readonly ActorAdmision actor;

        public MedicionTests() { actor = new ActorAdmision(reloj, admisor, (i, n) => { }); }

        private IdentidadSenal Registrar(string clave, Dictionary<string, object> campos = null)
        {
            var identidad = CatalogoBasico.CrearIdentidad(clave);
            actor.Registrar(identidad, new SelectorObservaciones(identidad,
                ConfiguracionSenal.DesdeCampos(CatalogoBasico.Obtener(clave), campos ?? new Dictionary<string, object>()), c => { }));
            return identidad;
        }

        /// <summary>
        /// Total is 1000 bytes, so usada 500 reads as 50 %.
        /// </summary>
        private MuestraVentana<LecturaRam> Muestra(ulong usada, string error = null) =>
            new MuestraVentana<LecturaRam>(new LecturaRam(1000, usada), InstanteMedicion.Tomar(reloj), "ram", "fisica", error);

        /// <summary>Una ventana RAM de 60 s muestreada cada 10 s, observada por el actor.</summary>
        private void Ventana(VentanaRam ventana, IdentidadSenal identidad, ulong usada)
        {
            EvaluacionVentana e = null;
            // Six samples 10 s apart fill the 60 s window, so each call moves the clock 60 s.
            for (int i = 0; i < 6; i++) { reloj.Avanzar(10); e = ventana.Observar(Muestra(usada)); }
            actor.Observar(identidad, LecturaObservable.DesdeVentana(e, InstanteMedicion.Tomar(reloj),
                new Dictionary<string, object> { ["total_bytes"] = 1000, ["usada_media_bytes"] = e.Calculo?.UsadaMediaBytes ?? 0m }));
        }

        private string Publicada() => admisor.Recibidas.Count == 0 ? null
            : (string)((Dictionary<string, object>)admisor.Recibidas[admisor.Recibidas.Count - 1]["metadatos"])["motivo"];

        [Fact]
        public void LaVentanaYElSelectorDecidenQuePublicar()
        {
            var ram = Registrar("ram_uso", new Dictionary<string, object> { ["ventana_segundos"] = 60, ["trazabilidad_segundos"] = 120 });
            var ventana = new VentanaRam(ConfiguracionSenal.DesdeCampos(CatalogoBasico.Obtener("ram_uso"), new Dictionary<string, object> { ["ventana_segundos"] = 60 }), reloj, () => Muestra(0));
            ventana.Observar(Muestra(500));
            Ventana(ventana, ram, 500);
            Assert.True(actor.IntentarSiguiente());
            Assert.Equal("primera", Publicada());
            Assert.Equal(50m, Convert.ToDecimal(admisor.Recibidas[0]["valorNumero"]));
            Assert.Equal("valida", admisor.Recibidas[0]["calidad"]);
            // 520 (52 %) is not published. 580 (58 %) is published as cambio_valor.
            Ventana(ventana, ram, 520);
            Assert.False(actor.IntentarSiguiente());
            Ventana(ventana, ram, 580);
            Assert.True(actor.IntentarSiguiente());
            Assert.Equal("cambio_valor", Publicada());
            // The value is unchanged: 60 s later nothing is published, and 120 s after the last
            // publication, matching trazabilidad_segundos, it goes out as mantenimiento.
            Ventana(ventana, ram, 580);
            Assert.False(actor.IntentarSiguiente());
            Ventana(ventana, ram, 580);
            Assert.True(actor.IntentarSiguiente());
            Assert.Equal("mantenimiento", Publicada());
            reloj.Avanzar(10);
            // A failed read is published as fallo, with quality error_lectura and value -1.
            actor.Observar(ram, LecturaObservable.DesdeVentana(ventana.Observar(Muestra(0, "lectura_fallida")), InstanteMedicion.Tomar(reloj)));
            Assert.True(actor.IntentarSiguiente());
            Assert.Equal("fallo", Publicada());
            Assert.Equal("error_lectura", admisor.Recibidas[3]["calidad"]);
            Assert.Equal(-1m, Convert.ToDecimal(admisor.Recibidas[3]["valorNumero"]));
        }

        [Fact]
        public void ElActorAlternaSenalesYEsperaTrasUnFallo()
        {
            var cpu = Registrar("cpu_uso");
            var ram = Registrar("ram_uso");
            foreach (var identidad in new[] { cpu, ram })
                actor.Observar(identidad, new LecturaObservable(TipoEvaluacionVentana.Fallo, InstanteMedicion.Tomar(reloj), causa: "lectura_fallida"));
            // cpu gets FalloSenal and ram is then admitted. Nothing else is due, so the third
            // attempt returns false, and cpu waits 5 s before retrying.
            admisor.Respuestas.Enqueue(TipoAdmision.FalloSenal);
            Assert.True(actor.IntentarSiguiente());
            Assert.True(actor.IntentarSiguiente());
            Assert.False(actor.IntentarSiguiente());
            Assert.Equal(new[] { "cpu_uso", "ram_uso" }, admisor.Recibidas.ConvertAll(r => (string)r["clave"]));
            Assert.Equal(TimeSpan.FromSeconds(5), actor.Consultar(cpu).ProximoIntento - reloj.TiempoMonotonico);
            reloj.Avanzar(5);
            // FalloGlobal also holds off the next attempt for 5 s. cpu's retry after that wait is
            // admitted, which clears UltimoCodigo.
            admisor.Respuestas.Enqueue(TipoAdmision.FalloGlobal);
            Assert.True(actor.IntentarSiguiente());
            Assert.False(actor.IntentarSiguiente());
            reloj.Avanzar(5);
            Assert.True(actor.IntentarSiguiente());
            Assert.Equal(4, admisor.Recibidas.Count);
            Assert.Null(actor.Consultar(cpu).UltimoCodigo);
            Assert.NotNull(actor.Consultar(cpu).UltimaAdmitida);
        }

        [Fact]
        public void UnConflictoDeDefinicionBloqueaLaSenal()
        {
            var cpu = Registrar("cpu_uso");
            actor.Observar(cpu, new LecturaObservable(TipoEvaluacionVentana.Fallo, InstanteMedicion.Tomar(reloj), causa: "lectura_fallida"));
            admisor.Respuestas.Enqueue(TipoAdmision.ConflictoDefinicion);
            Assert.True(actor.IntentarSiguiente());
            // After ConflictoDefinicion the signal stays blocked; even 120 s later it is not
            // retried.
            reloj.Avanzar(120);
            Assert.False(actor.IntentarSiguiente());
            Assert.True(actor.Consultar(cpu).BloqueadaPorConflicto);
        }
    }
}

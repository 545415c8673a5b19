using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Renvedor.Comunicacion;
using Renvedor.Mutaciones;
using Renvedor.Persistencia;
using Renvedor.Tests.Comunicacion;
using Xunit;

namespace Renvedor.Tests.Mutaciones
{
    /// <summary>
    /// Each test gets its own temp directory and repository, and Dispose deletes them.
    /// </summary>
    public sealed class OperacionesPreparadasTests : IDisposable
    {
        private readonly string raiz = Path.Combine(Path.GetTempPath(), "renvedor-004-" + Guid.NewGuid().ToString("N"));
        private readonly RepositorioConfiguracion repositorio;
        private readonly CoordinadorConfiguracion coordinador;
        private readonly OperacionesPreparadas operaciones;
        private readonly DespachadorConsultas despachador = new DespachadorConsultas();
        private readonly VistaConsultas vista = DespachadorConsultasTests.Vista();
        /// <summary>
        /// Fake monotonic clock in Stopwatch ticks, advanced by hand.
        /// </summary>
        private long ahora;
        /// <summary>
        /// Both actors are in session 1 with different SIDs and process ids. Only elevado is an
        /// administrator and elevated.
        /// </summary>
        private readonly ActorCanal usuario = Actor("S-1-5-21-1-2-3-1001", 1, 100, false);
        private readonly ActorCanal elevado = Actor("S-1-5-21-1-2-3-500", 1, 200, true);

        public OperacionesPreparadasTests()
        {
            Directory.CreateDirectory(raiz);
            // Secrets are protected for the well-known LocalSystem SID.
            repositorio = RepositorioConfiguracion.Crear(raiz, new ProtectorDpapi(new SecurityIdentifier("S-1-5-18")));
            coordinador = new CoordinadorConfiguracion(repositorio);
            operaciones = new OperacionesPreparadas(coordinador, () => ahora, _ => { });
        }

        public void Dispose()
        {
            operaciones.Dispose(); despachador.Dispose(); repositorio.Dispose();
            Directory.Delete(raiz, true);
        }

        private static ActorCanal Actor(string sid, int sesion, int proceso, bool administrador)
        {
            // ActorCanal is built through its non-public constructor, and its properties are set
            // by reflection. A misspelled property name makes GetProperty return null and SetValue
            // throw.
            var actor = (ActorCanal)Activator.CreateInstance(typeof(ActorCanal), true);
            foreach (var campo in new Dictionary<string, object> { { "Sid", sid }, { "Sesion", sesion }, { "Proceso", proceso },
                { "Creacion", 1L }, { "Administrador", administrador }, { "Elevado", administrador } })
                typeof(ActorCanal).GetProperty(campo.Key).SetValue(actor, campo.Value);
            return actor;
        }

        private Dictionary<string, object> Pedir(string operacion, Dictionary<string, object> carga, ActorCanal actor) =>
            DespachadorConsultasTests.Pedir(despachador, vista, operacion, carga, operaciones, actor);

        /// <summary>
        /// Prefers the error code and falls back to the result when there is no error object.
        /// </summary>
        private static string Codigo(Dictionary<string, object> respuesta) =>
            (respuesta["error"] as Dictionary<string, object>)?["code"] as string ?? (string)respuesta["result"];

        private Dictionary<string, object> Preparar(ActorCanal actor, string id = null, long ventana = 600)
        {
            var actual = coordinador.ConsultarConfiguracion();
            return Pedir("PrepareMutation", new Dictionary<string, object> {
                { "mutationRequestId", id ?? Guid.NewGuid().ToString("D") }, { "kind", "ApplyConfiguration" },
                { "expectedEpoch", actual.Epoca.ToString("D") }, { "expectedRevision", actual.RevisionTexto },
                { "body", new Dictionary<string, object> { { "senales", new object[] { new Dictionary<string, object> {
                    { "categoria", "sistema" }, { "clave", "cpu_uso" }, { "tag", null }, { "ventana_segundos", ventana } } } } } } }, actor);
        }

        private static Dictionary<string, object> Datos(Dictionary<string, object> respuesta) => (Dictionary<string, object>)respuesta["data"];

        private Dictionary<string, object> Confirmar(Dictionary<string, object> preparada, ActorCanal actor) =>
            Pedir("CommitMutation", new Dictionary<string, object> { { "mutationRequestId", Datos(preparada)["mutationRequestId"] },
                { "ticket", Datos(preparada)["ticket"] }, { "contentHash", Datos(preparada)["contentHash"] }, { "confirmedImpact", null } }, actor);

        [Fact]
        public void PrepararYConfirmarPorUnAdministradorElevadoDeLaMismaSesion()
        {
            var preparada = Preparar(usuario);
            Assert.Equal("ok", preparada["result"]);
            // Tickets last 180 s. TicketCaducaYLaSesionAdmiteCuatro advances exactly 180 s worth
            // of ticks and gets ticket_caducado.
            Assert.Equal(180L, Datos(preparada)["expiresInSeconds"]);
            var confirmada = Confirmar(preparada, elevado);
            Assert.Equal("ok", confirmada["result"]);
            // One commit moves the revision from "0" to "1".
            Assert.Equal("1", confirmada["configRevision"]);
            Assert.Equal(600, coordinador.ConsultarConfiguracion().Ajustes[0].Configuracion.VentanaSegundos);
            // Replaying the same commit reports repeated = true instead of applying again.
            var repetida = Confirmar(preparada, elevado);
            Assert.Equal(true, Datos(repetida)["repeated"]);
            Assert.Equal("ok", Pedir("GetOperationResult", new Dictionary<string, object> { { "mutationRequestId", Datos(preparada)["mutationRequestId"] } }, usuario)["result"]);
        }

        [Fact]
        public void ConfirmarSeNiegaAOtroActor()
        {
            var preparada = Preparar(usuario);
            // The non-elevated preparer may not commit, and an elevated administrator from another
            // session (2) is denied. The revision stays at "0".
            Assert.Equal("forbidden", Confirmar(preparada, usuario)["result"]);
            Assert.Equal("acceso_denegado", Codigo(Confirmar(preparada, Actor("S-1-5-21-1-2-3-500", 2, 300, true))));
            Assert.Equal("0", coordinador.ConsultarConfiguracion().RevisionTexto);
        }

        [Fact]
        public void CancelarSoloElProcesoIniciador()
        {
            var ticket = new Dictionary<string, object> { { "ticket", Datos(Preparar(usuario))["ticket"] } };
            // Same SID and session but a different process (101) cannot cancel; only process 100,
            // which prepared it, can.
            Assert.Equal("forbidden", Pedir("CancelMutation", ticket, Actor("S-1-5-21-1-2-3-1001", 1, 101, false))["result"]);
            Assert.Equal("ok", Pedir("CancelMutation", ticket, usuario)["result"]);
            Assert.Equal("ticket_caducado", Codigo(Pedir("GetPreparedMutation", ticket, usuario)));
        }

        [Fact]
        public void TicketCaducaYLaSesionAdmiteCuatro()
        {
            // A session holds at most four pending tickets, and the fifth gets ocupado. Session 2
            // still has room.
            for (int i = 0; i < 4; i++) Assert.Equal("ok", Preparar(usuario)["result"]);
            Assert.Equal("ocupado", Codigo(Preparar(usuario)));
            Assert.Equal("ok", Preparar(Actor("S-1-5-21-1-2-3-1002", 2, 400, false))["result"]);
            var ultima = Preparar(Actor("S-1-5-21-1-2-3-1002", 2, 400, false));
            ahora += 180 * Stopwatch.Frequency;
            Assert.Equal("ticket_caducado", Codigo(Confirmar(ultima, elevado)));
            // Once expired, tickets free their slots, so usuario's session can prepare again.
            Assert.Equal("ok", Preparar(usuario)["result"]);
        }

        [Fact]
        public void MismoIdentificadorRepetido()
        {
            string id = Guid.NewGuid().ToString("D");
            // The same id with the same body returns the same ticket. The same id with a different
            // window (900) is request_id_conflict.
            var primera = Preparar(usuario, id);
            Assert.Equal(Datos(primera)["ticket"], Datos(Preparar(usuario, id))["ticket"]);
            var otra = Preparar(usuario, id, 900);
            Assert.Equal(new object[] { "conflict", "request_id_conflict" }, new object[] { otra["result"], Codigo(otra) });
        }
    }
}

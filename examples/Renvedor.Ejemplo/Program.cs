using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renvedor.Comunicacion;

namespace Renvedor.Ejemplo
{
    /// <summary>
    /// Ejemplo de Renvedor.Comunicacion para programas externos: con ClienteConsultas reconstruye la base si el servicio
    /// la notifica ausente, aplica una conexión como la GUI (preparar y después confirmar con el ticket), muestra
    /// GetStatus y GetSignals, y envía una señal con ClienteTelemetria.
    /// Uso: Renvedor.Ejemplo.exe --url URL --agente GUID (--secreto S | --secreto-archivo RUTA) [--ventana SEGUNDOS]
    /// (--ventana aplica además, como el editor de señales, esa ventana a cpu_uso y ram_uso).
    /// </summary>
    internal static class Program
    {
        private static readonly ClienteConsultas cliente = new ClienteConsultas();

        private static async Task<int> Main(string[] args)
        {
            var opciones = new Dictionary<string, string>(StringComparer.Ordinal);
            // Arguments are read in pairs, so a flag given without a value shifts every later
            // pair. A trailing unpaired argument is ignored, and a repeated option keeps its last
            // value.
            for (int i = 0; i + 1 < args.Length; i += 2) opciones[args[i]] = args[i + 1];
            // When both --secreto and --secreto-archivo are given, the file wins. Trim drops the
            // trailing newline a secret file usually ends with.
            if (opciones.TryGetValue("--secreto-archivo", out string archivo)) opciones["--secreto"] = File.ReadAllText(archivo).Trim();
            // Exit codes: 2 for wrong usage, 1 for a caught error, 0 on success.
            if (!opciones.ContainsKey("--url") || !opciones.ContainsKey("--agente") || !opciones.ContainsKey("--secreto"))
            {
                Console.Error.WriteLine("Uso: Renvedor.Ejemplo.exe --url URL --agente GUID (--secreto S | --secreto-archivo RUTA) [--ventana SEGUNDOS]");
                return 2;
            }
            try
            {
                var estado = await Consultar("GetStatus", new Dictionary<string, object>());
                // The casts assume the status response nests data.database.code as shown.
                if (Equals(((Dictionary<string, object>)((Dictionary<string, object>)estado["data"])["database"])["code"], "base_ausente"))
                {
                    Console.WriteLine("El servicio notifica la base ausente: RebuildConfiguration.");
                    await Aplicar(estado, "RebuildConfiguration", new Dictionary<string, object>
                        { { "serviceInstanceId", estado["serviceInstanceId"] }, { "losses", new object[] { "conexion", "ajustes", "auditoria" } } });
                    // ApplyConfiguration below needs configEpoch from this view, so the wait lasts
                    // until the rebuild has produced one.
                    estado = await Esperar(e => e["configEpoch"] != null);
                }
                Console.WriteLine("ApplyConfiguration: conexión " + opciones["--url"] + " para el agente " + opciones["--agente"] + ".");
                await Aplicar(estado, "ApplyConfiguration", new Dictionary<string, object> { { "conexion", new Dictionary<string, object>
                {
                    { "url", opciones["--url"] }, { "guid", Guid.Parse(opciones["--agente"]).ToString("D") },
                    { "secreto", new Dictionary<string, object> { { "accion", "sustituir" }, { "valor", opciones["--secreto"] } } }
                } } });
                if (opciones.TryGetValue("--ventana", out string ventana))
                {
                    Console.WriteLine("ApplyConfiguration: ventana de " + ventana + " s para cpu_uso y ram_uso.");
                    // Status is read again so that expectedEpoch and expectedRevision reflect the
                    // connection change just committed.
                    await Aplicar(await Consultar("GetStatus", new Dictionary<string, object>()), "ApplyConfiguration", new Dictionary<string, object>
                    {
                        { "senales", new[] { "cpu_uso", "ram_uso" }.Select(clave => (object)new Dictionary<string, object>
                            { { "categoria", "sistema" }, { "clave", clave }, { "tag", null }, { "ventana_segundos", int.Parse(ventana) } }).ToArray() }
                    });
                }
                // Esperar gives up after its last attempt, so the status printed next may not be
                // "conectado".
                estado = await Esperar(e => Equals(((Dictionary<string, object>)e["data"])["connectionState"], "conectado"));
                Console.WriteLine("GetStatus: " + Texto(estado["data"]));
                var senales = await Consultar("GetSignals", new Dictionary<string, object> { { "limit", 100 } });
                foreach (var fila in (List<object>)((Dictionary<string, object>)senales["data"])["items"]) Console.WriteLine("GetSignals: " + Texto(fila));
                var senal = new Dictionary<string, object> { { "categoria", "ejemplo" }, { "clave", "puerta_abierta" }, { "tag", null }, { "tipo", "booleano" }, { "unidad", null } };
                var enviada = await new ClienteTelemetria().EnviarAsincrono(new Dictionary<string, object> { { "senal", senal }, { "valor", true } }, CancellationToken.None);
                // Codigo gives null when there is no error, which concatenates as an empty string.
                Console.WriteLine("SubmitSignal: " + enviada["result"] + " " + Codigo(enviada) + " " + Texto(enviada["data"]));
                return 0;
            }
            catch (Exception error) when (error is ErrorProtocolo || error is IOException || error is InvalidOperationException || error is UnauthorizedAccessException
                || error is FormatException)
            {
                Console.Error.WriteLine("Error: " + error.Message);
                return 1;
            }
        }

        /// <summary>Como la GUI: PrepareMutation sobre la época y revisión consultadas; después, como la parte elevada
        /// (--apply-ticket), GetPreparedMutation con el ticket y CommitMutation confirmando el impacto anunciado.</summary>
        private static async Task Aplicar(Dictionary<string, object> vista, string tipo, Dictionary<string, object> cuerpo)
        {
            // Each call uses a fresh mutationRequestId. Exigir throws unless the result is "ok" or
            // "committed_with_issue".
            var preparada = (Dictionary<string, object>)Exigir(await Consultar("PrepareMutation", new Dictionary<string, object>
            {
                { "mutationRequestId", Guid.NewGuid().ToString("D") }, { "kind", tipo },
                { "expectedEpoch", vista["configEpoch"] }, { "expectedRevision", vista["configRevision"] }, { "body", cuerpo }
            }))["data"];
            var leida = (Dictionary<string, object>)Exigir(await Consultar("GetPreparedMutation",
                new Dictionary<string, object> { { "ticket", preparada["ticket"] } }))["data"];
            object impacto = null;
            // The impact is confirmed only when requested. It echoes the announced resources,
            // under "losses" for a rebuild and "generations" for any other kind.
            if (Equals(leida["requiresConfirmation"], true))
                impacto = new Dictionary<string, object> { { tipo == "RebuildConfiguration" ? "losses" : "generations", leida["resources"] } };
            // The id, ticket and contentHash come from GetPreparedMutation, not from the
            // PrepareMutation reply.
            var confirmada = await Consultar("CommitMutation", new Dictionary<string, object>
            {
                { "mutationRequestId", leida["mutationRequestId"] }, { "ticket", leida["ticket"] },
                { "contentHash", leida["contentHash"] }, { "confirmedImpact", impacto }
            });
            // The result is printed before Exigir so that a failed commit is shown before the
            // exception.
            Console.WriteLine(tipo + ": " + confirmada["result"] + (confirmada["error"] == null ? "" : " " + Texto(confirmada["error"])));
            Exigir(confirmada);
        }

        private static async Task<Dictionary<string, object>> Esperar(Func<Dictionary<string, object>, bool> condicion)
        {
            for (int intento = 0; ; intento++)
            {
                var estado = await Consultar("GetStatus", new Dictionary<string, object>());
                // The loop makes at most 61 queries with 500 ms pauses, about 30 s, and returns
                // the last status even if the condition never held.
                if (condicion(estado) || intento == 60) return estado;
                await Task.Delay(500);
            }
        }

        private static Task<Dictionary<string, object>> Consultar(string operacion, Dictionary<string, object> carga)
            => cliente.ConsultarAsincrono(operacion, carga, CancellationToken.None);

        private static Dictionary<string, object> Exigir(Dictionary<string, object> respuesta)
        {
            // "committed_with_issue" also counts as success.
            if (!Equals(respuesta["result"], "ok") && !Equals(respuesta["result"], "committed_with_issue"))
                throw new InvalidOperationException(respuesta["result"] + " " + Texto(respuesta["error"]));
            return respuesta;
        }

        private static string Codigo(Dictionary<string, object> respuesta)
            => (respuesta["error"] as Dictionary<string, object>)?["code"] as string;

        private static string Texto(object valor) => Encoding.UTF8.GetString(JsonEstricto.Escribir(valor));
    }
}

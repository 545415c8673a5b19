using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Renvedor.InterfazWpf {
    /// <summary>Parte elevada de una mutación (--apply-ticket): lee la preparación del ticket y la confirma
    /// con CommitMutation. Devuelve 0 si el servicio la confirmó y 1 en otro caso; nunca 2, que para
    /// LanzadorElevacionWpf es la cancelación de Windows. Con cualquier otro código la GUI consulta
    /// después el resultado de la operación.</summary>
    internal static class AplicadorTicketWpf {
        internal static async Task<int> Aplicar(IFuenteConsultaWpf fuente, string ticket) {
            try {
                var leida = await fuente.Consultar("GetPreparedMutation",
                    new Dictionary<string, object> { ["ticket"] = ticket }, CancellationToken.None).ConfigureAwait(false);
                MutacionesWpf.ExigirCorrecta(leida);
                var preparada = new PreparacionWpf((Dictionary<string, object>)leida["data"]);
                if (preparada.Ticket != ticket) return 1;
                var respuesta = await fuente.Consultar("CommitMutation", preparada.Compromiso(), CancellationToken.None).ConfigureAwait(false);
                return Equals(respuesta["result"], "ok") || Equals(respuesta["result"], "committed_with_issue") ? 0 : 1;
            } catch (Exception error) when (MutacionesWpf.EsFalloTransporte(error) || error is ErrorConsultaWpf ||
                error is ArgumentException || error is InvalidCastException || error is KeyNotFoundException) {
                return 1;
            }
        }
    }
}

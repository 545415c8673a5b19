using System.Text;
using Renvedor.Comunicacion;
using Renvedor.Contratos;
using Renvedor.Medicion;

namespace Renvedor.Servicio;

/// <summary>Fila que cada recopilador publica por señal: su estado y lo que el actor tiene pendiente de entregar.</summary>
internal static class VistaRecopilador
{
    internal static Dictionary<string, object?> Fila(
        ActorAdmision actor,
        IdentidadSenal identidad,
        bool completaObservada,
        string estado,
        string? error,
        string? ultimoError)
    {
        // Pending state is read from the actor each time a row is built. The last admitted
        // observation is parsed again from its UTF-8 payload, so it is published as structured
        // JSON, or as null when none was admitted.
        var pendientes = actor.Consultar(identidad);
        return new Dictionary<string, object?>
        {
            ["completa_observada"] = completaObservada,
            ["estado"] = estado,
            ["error_activo"] = error,
            ["ultimo_error"] = ultimoError,
            ["ultima_observacion_admitida"] = pendientes.UltimaAdmitida is null
                ? null
                : JsonEstricto.Leer(Encoding.UTF8.GetBytes(pendientes.UltimaAdmitida.Payload)),
            ["entrega_pendiente"] = new Dictionary<string, object?>
            {
                ["especiales"] = pendientes.Especiales,
                ["ordinaria"] = pendientes.Ordinaria,
                ["codigo"] = pendientes.UltimoCodigo,
                ["conflicto"] = pendientes.BloqueadaPorConflicto,
                ["auditoria"] = pendientes.CodigoAuditoria,
            },
        };
    }
}

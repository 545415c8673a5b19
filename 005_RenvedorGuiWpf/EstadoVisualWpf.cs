using System.Collections.Generic;

namespace Renvedor.InterfazWpf;

/// <summary>Nivel visual (Correcto, Error, Advertencia o Neutro) de los códigos de estado que comunica el servicio.</summary>
internal static class EstadoVisualWpf
{
    /// <summary>
    /// Any code not listed here, including null or empty, falls to Neutro. A new code from the
    /// service shows as neutral until it is added to one of these lists.
    /// </summary>
    internal static string Clasificar(string? codigo) => codigo switch
    {
        "operativo" or "conectado" or "disponible" or "valida" or "publicada" => "Correcto",
        "error" or "error_lectura" or "configuracion_invalida" or "autenticacion_suspendida" or "fallo_control"
            or "buffer_no_disponible" => "Error",
        "degradado" or "diagnostico" or "advertencia" or "reintentando" or "pausada" or "parcial" or "ausente"
            or "sin_configurar" or "sin_senales_activas" or "pendiente_configuracion" or "conflicto_remoto"
            or "resultado_indeterminado" or "inactiva_sin_autoridad" => "Advertencia",
        _ => "Neutro"
    };

    /// <summary>Una señal desactivada es neutra; con un error activo, errónea; si no, la clasifica su estado.</summary>
    internal static string Senal(IReadOnlyDictionary<string, object?> fila)
    {
        // Only an explicit false disables the signal. A missing key or a non-boolean value falls
        // through to the error and state checks.
        if (Equals(fila.ContainsKey("habilitada") ? fila["habilitada"] : null, false)) return "Neutro";
        if (fila.TryGetValue("error_activo", out var error) && error is not null) return "Error";
        return Clasificar(ConsultorWpf.Texto(fila, "estado"));
    }
}

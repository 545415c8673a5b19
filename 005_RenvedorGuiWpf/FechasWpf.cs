using System;
using System.Globalization;

namespace Renvedor.InterfazWpf;

/// <summary>Fechas del servicio (ISO 8601 en UTC) presentadas en hora local; el original UTC queda para información de soporte.</summary>
internal static class FechasWpf
{
    /// <summary>
    /// Text without an offset is read as UTC, and the result always has offset zero. Null, empty or
    /// unparsable text gives null.
    /// </summary>
    internal static DateTimeOffset? Leer(string? iso) =>
        !string.IsNullOrEmpty(iso) && DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var fecha) ? fecha : null;

    internal static string Local(string? iso) => Leer(iso) is DateTimeOffset fecha ? Local(fecha) : "Sin fecha de registro";

    /// <summary>
    /// Converts to the machine's time zone and uses the current culture's short date with long
    /// time.
    /// </summary>
    internal static string Local(DateTimeOffset fecha) => fecha.ToLocalTime().ToString("G", CultureInfo.CurrentCulture);

    internal static string? Original(DateTimeOffset? fecha) =>
        fecha is null ? null : "Hora original (UTC): " + fecha.Value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
}

/*
 * Throttles repeated service events: a code is logged on its first occurrence, then only as
 * periodic counts of further repetitions, and once more when it recovers. Recibir tracks active
 * codes in a per-code map. Resumir emits a summary for each code that has pending repetitions and
 * whose last summary is at least fifteen minutes old. Both take the caller's current time.
 * ConsumoSuperado and Parada skip the map entirely.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Renvedor.Servicio;

internal sealed class AgregadorEventos
{
    internal static readonly TimeSpan IntervaloResumen = TimeSpan.FromMinutes(15);
    /// <summary>
    /// UltimoResumen starts at the first occurrence, so the first summary waits fifteen minutes
    /// from it.
    /// </summary>
    private sealed class Repeticion { internal long Pendientes; internal TimeSpan UltimoResumen; internal Repeticion(TimeSpan ahora) { UltimoResumen = ahora; } }
    private readonly Dictionary<CodigoEvento, Repeticion> activos = new();

    internal IReadOnlyList<EventoServicio> Recibir(CodigoEvento codigo, bool recuperado, TimeSpan ahora, long repeticiones = 1)
    {
        if (repeticiones <= 0) throw new ArgumentOutOfRangeException("repeticiones");
        EventoServicio evento = CatalogoEventos.Crear(codigo);
        // These two codes are returned on every call and are never tracked, so they never get a
        // recovery event.
        if (codigo == CodigoEvento.ConsumoSuperado || codigo == CodigoEvento.Parada) return new[] { evento };
        if (recuperado)
        {
            // A recovery for a code that is not active produces no event.
            if (!activos.TryGetValue(codigo, out Repeticion estado)) return new EventoServicio[0];
            activos.Remove(codigo);
            return new[] { new EventoServicio(1500, EventLogEntryType.Information, "Renvedor: recuperación de " + evento.Mensaje + " Repeticiones pendientes: " + estado.Pendientes.ToString(CultureInfo.InvariantCulture) + ".") };
        }
        // On a first occurrence the event is emitted at once, with the batch size appended when it
        // is above one (repeticiones 3 adds "Ocurrencias en esta entrada: 3."). These occurrences
        // are not added to Pendientes.
        if (!activos.TryGetValue(codigo, out Repeticion actual)) { activos.Add(codigo, new Repeticion(ahora)); return new[] { repeticiones == 1 ? evento : new EventoServicio(evento.Identificador, evento.Tipo, evento.Mensaje + " Ocurrencias en esta entrada: " + repeticiones.ToString(CultureInfo.InvariantCulture) + ".") }; }
        // Saturates at long.MaxValue instead of overflowing.
        actual.Pendientes = actual.Pendientes > long.MaxValue - repeticiones ? long.MaxValue : actual.Pendientes + repeticiones;
        // The result may include summaries of other due codes, not only this one.
        return Resumir(ahora);
    }

    internal IReadOnlyList<EventoServicio> Resumir(TimeSpan ahora)
    {
        var salida = new List<EventoServicio>();
        foreach (KeyValuePair<CodigoEvento, Repeticion> item in activos.OrderBy(p => (int)p.Key))
        {
            // Example: last summary at 10:00 with 4 pending; a call at 10:14 skips it, and one at
            // 10:15 emits it and resets the count to 0.
            if (item.Value.Pendientes <= 0 || ahora - item.Value.UltimoResumen < IntervaloResumen) continue;
            EventoServicio evento = CatalogoEventos.Crear(item.Key);
            salida.Add(new EventoServicio(evento.Identificador, evento.Tipo, evento.Mensaje + " Repeticiones desde el último registro: " + item.Value.Pendientes.ToString(CultureInfo.InvariantCulture) + "."));
            item.Value.Pendientes = 0; item.Value.UltimoResumen = ahora;
        }
        return salida;
    }
}

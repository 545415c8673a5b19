using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Renvedor.InterfazWpf;

/// <summary>Curva de los registros admitidos que el servicio conserva de la señal seleccionada (GetSignalReadings).</summary>
internal sealed class SerieHistoricaWpf : ISerieGraficaWpf
{
    private readonly List<PuntoRecienteWpf> puntos = new();

    public string Valor { get; private set; } = "Sin histórico";
    public string Detalle { get; private set; } = "Selecciona una señal para consultar sus registros.";
    public IReadOnlyList<PuntoRecienteWpf> Puntos => puntos.AsReadOnly();
    // Los registros se admiten al cambiar o al recordar el valor: entre dos de ellos no hay hueco que cortar.
    public double MaximoHuecoSegundos => double.MaxValue;
    public event PropertyChangedEventHandler? PropertyChanged;

    internal void Indicar(string motivo)
    {
        puntos.Clear();
        Valor = "Sin histórico";
        Detalle = motivo;
        // An empty property name tells WPF bindings that every property changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    internal void Aplicar(IReadOnlyDictionary<string, object?> datos, string identidad)
    {
        // A reply for a different signal clears the curve instead of showing data under the wrong
        // selection.
        if (CatalogoSeriesRecientesWpf.Identidad(DatosWpf.Objeto(datos, "identity")) != identidad)
        {
            Indicar("La respuesta pertenece a otra señal.");
            return;
        }
        if (!DatosWpf.Objeto(datos, "history").TryGetValue("items", out var bruto) || bruto is not IList items)
        {
            Indicar("El servicio no incluyó registros en esta respuesta.");
            return;
        }
        // The observation time is preferred, with the acceptance time as fallback. Records with
        // neither are dropped. Sorting ascending keeps every offset non-negative.
        var registros = items.OfType<IReadOnlyDictionary<string, object?>>()
            .Select(r => (Observacion: DatosWpf.Objeto(r, "observation"), Fecha: FechasWpf.Leer(ConsultorWpf.Texto(DatosWpf.Objeto(r, "observation"), "observadoEnUtc"))
                ?? FechasWpf.Leer(ConsultorWpf.Texto(r, "acceptedAtUtc"))))
            .Where(r => r.Fecha is not null).OrderBy(r => r.Fecha!.Value).ToArray();
        if (registros.Length == 0)
        {
            Indicar("Todavía no hay registros admitidos de esta señal.");
            return;
        }
        puntos.Clear();
        double? ultimo = null;
        foreach (var registro in registros)
        {
            ultimo = Porcentaje(registro.Observacion);
            // Offsets are measured from the earliest record: records at 10:00:00 and 10:01:30 give
            // 0 and 90 seconds.
            puntos.Add(new PuntoRecienteWpf((registro.Fecha!.Value - registros[0].Fecha!.Value).TotalSeconds, ultimo, true));
        }
        // Valor reflects only the last record, even when earlier records had valid values.
        Valor = ultimo is double valor ? valor.ToString("0.##", CultureInfo.CurrentCulture) + " %" : "Último registro sin valor válido";
        Detalle = registros.Length.ToString(CultureInfo.CurrentCulture) + " registros admitidos · último: " +
            FechasWpf.Local(registros[registros.Length - 1].Fecha!.Value);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    private static double? Porcentaje(IReadOnlyDictionary<string, object?> observacion)
    {
        // Only valid or partial readings in % with a numeric value count. Anything else, or a
        // value outside 0–100, becomes null and leaves a gap.
        if (ConsultorWpf.Texto(observacion, "calidad") is not ("valida" or "parcial") || ConsultorWpf.Texto(observacion, "unidad") != "%"
            || !observacion.TryGetValue("valorNumero", out var bruto) || bruto is not (decimal or int or long or double)) return null;
        var valor = Convert.ToDouble(bruto, CultureInfo.InvariantCulture);
        return valor is >= 0 and <= 100 ? valor : null;
    }
}

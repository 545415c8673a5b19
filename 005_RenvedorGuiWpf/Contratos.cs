/*
 * Declares the window modes and the contracts the WPF layer uses: an async query source keyed by
 * operation name, a mutation launcher returning an integer, and an observable chart series.
 */
namespace Renvedor.InterfazWpf;

using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

internal enum ModoWpf { Ventana, Bandeja, Auxiliar }

internal interface IFuenteConsultaWpf {
    Task<Dictionary<string, object?>> Consultar(
        string operacion,
        IDictionary<string, object?> cuerpo,
        CancellationToken cancelacion
    );
}

internal interface ILanzadorMutacionWpf { Task<int> Ejecutar(string ticket); }

internal interface ISerieGraficaWpf : INotifyPropertyChanged {
    IReadOnlyList<PuntoRecienteWpf> Puntos { get; }
    double MaximoHuecoSegundos { get; }
}

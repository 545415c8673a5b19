using Jalnevex.SDK;

namespace Renvedor.Medicion
{
    /// <summary>Puerta transaccional donde el llamador decide si admite la candidata.</summary>
    public interface IAdmisorObservaciones
    {
        /// <summary>
        /// The implementation decides admission for one candidate observation at the given
        /// priority.
        /// </summary>
        ResultadoAdmision Admitir(TelemetryObservation observacion, SignalPriority prioridad);
    }
}

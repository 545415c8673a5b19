/*
 * Immutable value returned by a selector's Evaluar and held by ActorAdmision until it is admitted
 * or discarded. Especial sends it to the FIFO queue instead of the single ordinary slot.
 * Comparable decides whether ReconciliarInicio keeps pending work. ObservadaEn and Calidad decide
 * whether InvalidarMedidasDesde drops it.
 */
using System;
using Jalnevex.SDK;

namespace Renvedor.Medicion
{
    /// <summary>
    /// Resultado cerrado del puerto SDK con su copia profunda y estado del selector; no representa
    /// aceptación ni publicación NIC.
    /// </summary>
    public sealed class CandidataObservacion
    {
        public TelemetryObservation Observacion { get; }
        public decimal ValorContractual { get; }
        public TelemetryQuality Calidad { get; }
        public string Motivo { get; }
        public string Causa { get; }
        public bool Especial { get; }
        internal object Propietario { get; }
        internal long VersionCompleta { get; }
        internal bool Comparable { get; }
        internal TimeSpan ObservadaEn { get; }

        internal CandidataObservacion(object propietario, TelemetryObservation observacion, decimal valor,
            TelemetryQuality calidad, string motivo, string causa, bool especial, long versionCompleta,
            bool comparable, TimeSpan observadaEn)
        {
            Propietario = propietario; Observacion = observacion; ValorContractual = valor;
            Calidad = calidad; Motivo = motivo; Causa = causa; Especial = especial;
            VersionCompleta = versionCompleta; Comparable = comparable; ObservadaEn = observadaEn;
        }
    }

    /// <summary>
    /// Mutable pair of a built observation and a flag marking invalid metadata.
    /// </summary>
    internal sealed class ConstruccionObservacion
    {
        internal TelemetryObservation Observacion;
        internal bool MetadatosInvalidos;
    }
}

/*
 * Immutable reading that ActorAdmision.Observar hands to a selector. It is built directly or from
 * a window evaluation through DesdeVentana. The constructor copies the context and changes into
 * new collections, so later edits to the caller's dictionary or sequence do not show, and exposes
 * them read-only. Every context value must pass CambioContexto.Escalar.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Renvedor.Medicion
{
    public sealed class LecturaObservable
    {
        public TipoEvaluacionVentana Tipo { get; }
        public decimal? Valor { get; }
        public InstanteMedicion Instante { get; }
        public PeriodoVentana Periodo { get; }
        public string Causa { get; }
        public string Detalle { get; }
        public bool ReiniciaReferencia { get; }
        public long? CodigoWindows { get; }
        public IReadOnlyDictionary<string, object> Contexto { get; }
        public IReadOnlyList<CambioContexto> Cambios { get; }

        public LecturaObservable(TipoEvaluacionVentana tipo, InstanteMedicion instante, decimal? valor = null,
            PeriodoVentana periodo = null, string causa = null, string detalle = null,
            bool reiniciaReferencia = false, IDictionary<string, object> contexto = null,
            IEnumerable<CambioContexto> cambios = null, long? codigoWindows = null)
        {
            // instante is the only required argument; null throws.
            Tipo = tipo; Instante = instante ?? throw new ArgumentNullException(nameof(instante));
            Valor = valor; Periodo = periodo; Causa = causa; Detalle = detalle;
            ReiniciaReferencia = reiniciaReferencia; CodigoWindows = codigoWindows;
            // Context keys compare ordinally, so "Host" and "host" remain separate entries.
            var copiaContexto = new Dictionary<string, object>(StringComparer.Ordinal);
            if (contexto != null)
                foreach (var item in contexto) copiaContexto.Add(item.Key, CambioContexto.Escalar(item.Value));
            Contexto = new ReadOnlyDictionary<string, object>(copiaContexto);
            // A null sequence becomes an empty list, so Cambios is never null.
            Cambios = new ReadOnlyCollection<CambioContexto>(cambios == null ? new List<CambioContexto>() : new List<CambioContexto>(cambios));
        }

        public static LecturaObservable DesdeVentana(EvaluacionVentana evaluacion, InstanteMedicion instante,
            IDictionary<string, object> contexto = null, IEnumerable<CambioContexto> cambios = null,
            string detalle = null, long? codigoWindows = null)
        {
            if (evaluacion == null) throw new ArgumentNullException(nameof(evaluacion));
            // Valor is null when the evaluation has no calculation; a null instante still throws
            // in the constructor.
            return new LecturaObservable(evaluacion.Tipo, instante, evaluacion.Calculo?.Porcentaje,
                evaluacion.Periodo, evaluacion.Causa, detalle, evaluacion.ReiniciaReferencia,
                contexto, cambios, codigoWindows);
        }
    }
}

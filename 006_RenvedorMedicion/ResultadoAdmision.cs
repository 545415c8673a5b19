using System;
using Jalnevex.SDK;

namespace Renvedor.Medicion
{
    /// <summary>
    /// Resultado de una decisión de admisión.
    /// </summary>
    public sealed class ResultadoAdmision
    {
        public TipoAdmision Tipo { get; }
        public string Codigo { get; }

        /// <summary>
        /// Identificador opaco devuelto por el manager. Solo se debe reutilizar exactamente.
        /// </summary>
        public string ObservacionId { get; }
        public TimeSpan? AdmitidaEn { get; }

        /// <summary>
        /// Only tipo is validated. The other arguments may be null.
        /// </summary>
        public ResultadoAdmision(TipoAdmision tipo, string codigo = null, string observacionId = null,
            TimeSpan? admitidaEn = null)
        {
            // Rejects numeric values that match no declared TipoAdmision member, such as an
            // arbitrary integer cast to the enum.
            if (!Enum.IsDefined(typeof(TipoAdmision), tipo)) throw new ArgumentOutOfRangeException(nameof(tipo));
            Tipo = tipo;
            Codigo = codigo;
            ObservacionId = observacionId;
            AdmitidaEn = admitidaEn;
        }
    }
}

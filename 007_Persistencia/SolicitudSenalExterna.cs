using System;
using System.Collections.Generic;
using System.Globalization;
using Renvedor.Contratos;

namespace Renvedor.Persistencia
{
    /// <summary>Aprobación preparada de una señal externa, con la huella de su contenido.</summary>
    public sealed class SolicitudSenalExterna
    {
        public Guid Solicitud { get; }
        public Guid Epoca { get; }
        public long Revision { get; }
        public SenalExterna Senal { get; }
        public string Huella { get; }
        internal SolicitudSenalExterna(Guid solicitud, Guid epoca, long revision, SenalExterna senal)
        {
            Solicitud = solicitud; Epoca = epoca; Revision = revision; Senal = senal;
            // Uses the same envelope as ApplyConfiguration but a different kind, so equal bodies
            // never share a fingerprint across request types. Epoch and revision are formatted
            // culture-independently.
            Huella = ValidadorCambio.CalcularHuella(new Dictionary<string, object> {
                { "kind", "ApplyExternalSignal" }, { "expectedEpoch", epoca.ToString("D") },
                { "expectedRevision", revision.ToString(CultureInfo.InvariantCulture) }, { "body", senal.Campos(true) } });
        }
    }
}

/*
 * Keeps the per-grant DDNS reconciliation control record and round-trips it as strict versioned
 * JSON. Leer parses and validates a stored record, ConBase and ConResolucion return modified
 * copies instead of mutating, and Serializar writes the same eleven fields back with revisions as
 * decimal strings. Three groups of fields must be filled or empty together: the base, the decision
 * and the resolution.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Renvedor.Persistencia
{
    public sealed class ControlReconciliacionDdns
    {
        public long RevisionBase { get; private set; }
        public string VersionBase { get; private set; }
        public long RevisionDecision { get; private set; }
        public string SolicitudDecision { get; private set; }
        public string VersionDecision { get; private set; }
        public string DeseadoDecision { get; private set; }
        public long RevisionResolucion { get; private set; }
        public string SolicitudResuelta { get; private set; }
        public string Resultado { get; private set; }
        public string Codigo { get; private set; }
        private ControlReconciliacionDdns() { }
        public static ControlReconciliacionDdns Leer(string json)
        {
            // A null record yields an empty control with zero revisions and null texts, which
            // satisfies the pairing rules checked below.
            if (json == null) return new ControlReconciliacionDdns();
            if (json.Length > 262144) throw new ArgumentException("Control DDNS excesivo.");
            var raiz = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            string[] campos = { "v", "revision_base", "version_base", "revision_decision", "solicitud_decision",
                "version_decision", "deseado_decision", "revision_resolucion", "solicitud_resuelta", "resultado", "codigo" };
            // The root must be an object with exactly the eleven known keys and no others, and v
            // must be the integer 1; a v written as the string "1" fails the object.Equals check.
            if (raiz == null || raiz.Count != campos.Length || System.Linq.Enumerable.Any(campos, c => !raiz.ContainsKey(c)) ||
                !object.Equals(raiz["v"], 1)) throw new ArgumentException("Control DDNS no compatible.");
            var control = new ControlReconciliacionDdns {
                RevisionBase = Revision(raiz, "revision_base"), VersionBase = Texto(raiz, "version_base"),
                RevisionDecision = Revision(raiz, "revision_decision"), SolicitudDecision = Texto(raiz, "solicitud_decision"),
                VersionDecision = Texto(raiz, "version_decision"), DeseadoDecision = Texto(raiz, "deseado_decision"),
                RevisionResolucion = Revision(raiz, "revision_resolucion"), SolicitudResuelta = Texto(raiz, "solicitud_resuelta"),
                Resultado = Texto(raiz, "resultado"), Codigo = Texto(raiz, "codigo") };
            // Each text that is present is checked against its own format; the FormatoDdns calls
            // throw on bad input, and their return values are ignored.
            if (control.VersionBase != null) FormatoDdns.VersionRemota(control.VersionBase);
            if (control.VersionDecision != null) FormatoDdns.VersionRemota(control.VersionDecision);
            if (control.SolicitudDecision != null) FormatoDdns.Identificador(control.SolicitudDecision, true);
            if (control.SolicitudResuelta != null) FormatoDdns.Identificador(control.SolicitudResuelta, true);
            if (control.Codigo != null && !Regex.IsMatch(control.Codigo, "^ddns_[a-z0-9_]{1,96}$")) throw new ArgumentException("Diagnóstico DDNS no compatible.");
            // deseado_decision is stored as a JSON string that must itself decode to an object.
            if (control.DeseadoDecision != null && !(new JavaScriptSerializer().DeserializeObject(control.DeseadoDecision) is Dictionary<string, object>))
                throw new ArgumentException("Decisión DDNS no válida.");
            // Pairing rules: revision_base is zero exactly when version_base is null,
            // revision_decision is zero exactly when the three decision texts are null, and
            // revision_resolucion is zero exactly when resultado is null; solicitud_resuelta and
            // codigo are not tied to these rules.
            if (control.RevisionBase == 0L != (control.VersionBase == null) || control.RevisionDecision == 0L != (control.SolicitudDecision == null) ||
                (control.SolicitudDecision == null) != (control.VersionDecision == null) || (control.SolicitudDecision == null) != (control.DeseadoDecision == null) ||
                control.RevisionResolucion == 0L != (control.Resultado == null))
                throw new ArgumentException("Referencias DDNS incompletas.");
            return control;
        }
        public ControlReconciliacionDdns ConBase(long revision, string version)
        {
            // Setting a new base clears the whole resolution, so a resolution recorded against an
            // earlier base does not carry over; the decision fields are kept.
            if (revision < 1) throw new ArgumentException("Revisión DDNS no válida.");
            FormatoDdns.VersionRemota(version);
            var copia = Copiar(); copia.RevisionBase = revision; copia.VersionBase = version;
            copia.RevisionResolucion = 0L; copia.SolicitudResuelta = null; copia.Resultado = null; copia.Codigo = null;
            return copia;
        }
        public ControlReconciliacionDdns ConResolucion(long revision, string solicitud, string resultado, string codigo,
            FichaIntencionDdns ficha = null, string versionRemota = null, bool propia = false)
        {
            // resultado must be 1 to 64 characters long; solicitud and codigo may be null, but
            // when present they must be a version-7 identifier and a ddns_ code.
            if (revision < 1 || string.IsNullOrEmpty(resultado) || resultado.Length > 64) throw new ArgumentException("Resolución DDNS no válida.");
            if (solicitud != null) FormatoDdns.Identificador(solicitud, true);
            if (codigo != null && !Regex.IsMatch(codigo, "^ddns_[a-z0-9_]{1,96}$")) throw new ArgumentException("Código DDNS no válido.");
            var copia = Copiar();
            copia.RevisionResolucion = revision; copia.SolicitudResuelta = solicitud; copia.Resultado = resultado; copia.Codigo = codigo;
            // The decision is replaced only for the caller's own intention, and then only from the
            // receipt whose Solicitud matches exactly; it takes that receipt's policy revision and
            // desired JSON plus the given remote version.
            if (propia)
            {
                if (ficha == null || ficha.Solicitud != solicitud) throw new ArgumentException("Falta recibo de la intención exacta.");
                FormatoDdns.VersionRemota(versionRemota);
                copia.RevisionDecision = ficha.RevisionPolitica; copia.SolicitudDecision = solicitud;
                copia.VersionDecision = versionRemota; copia.DeseadoDecision = ficha.DeseadoJson;
            }
            return copia;
        }
        public string Serializar()
        {
            // Revisions are written as strings because Revision below accepts only strings when
            // reading.
            var raiz = new Dictionary<string, object> {
                { "v", 1 }, { "revision_base", RevisionBase.ToString(CultureInfo.InvariantCulture) }, { "version_base", VersionBase },
                { "revision_decision", RevisionDecision.ToString(CultureInfo.InvariantCulture) }, { "solicitud_decision", SolicitudDecision },
                { "version_decision", VersionDecision }, { "deseado_decision", DeseadoDecision },
                { "revision_resolucion", RevisionResolucion.ToString(CultureInfo.InvariantCulture) }, { "solicitud_resuelta", SolicitudResuelta },
                { "resultado", Resultado }, { "codigo", Codigo } };
            return new JavaScriptSerializer().Serialize(raiz);
        }
        /// <summary>
        /// A shallow copy is enough because every field is a long or an immutable string.
        /// </summary>
        private ControlReconciliacionDdns Copiar() { return (ControlReconciliacionDdns)MemberwiseClone(); }
        private static long Revision(Dictionary<string, object> d, string campo)
        {
            long v; string t = d[campo] as string;
            // Accepts only canonical non-negative decimal text: NumberStyles.None rejects signs
            // and spaces, and the round-trip comparison rejects leading zeros, so "42" gives 42
            // while "042" and "+42" throw.
            if (t == null || !long.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out v) || v < 0 ||
                v.ToString(CultureInfo.InvariantCulture) != t) throw new ArgumentException("Revisión de control DDNS no válida.");
            return v;
        }
        private static string Texto(Dictionary<string, object> d, string campo)
        {
            // Accepts null or a string; a number, boolean or nested object throws.
            if (d[campo] != null && !(d[campo] is string)) throw new ArgumentException("Campo DDNS no válido.");
            return d[campo] as string;
        }
    }
}

/*
 * Declares immutable value types for persisted configuration: a configuration snapshot, a DDNS
 * configuration request that computes its own fingerprint and impact summary, and a resource link
 * checked on construction. Collections passed in are copied into read-only wrappers, so later
 * changes to the caller's lists do not leak in. Changes are made by building new instances.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Renvedor.Contratos;

namespace Renvedor.Persistencia
{
    /// <summary>Instantánea inmutable de la configuración durable; cada cambio publica otra instancia.</summary>
    public sealed class ConfiguracionPersistida
    {
        public Guid Epoca { get; }
        public long Revision { get; }
        public string RevisionTexto { get; }
        public string Url { get; }
        public Guid? Agente { get; }
        public Guid? GeneracionBuffer { get; }
        public string ConfiguracionGlobalJson { get; }
        public bool SecretoConfigurado { get; }
        public IReadOnlyList<AjustePersistido> Ajustes { get; }
        public ConfiguracionPersistida(Guid epoca, long revision, string url, Guid? agente, Guid? generacionBuffer,
            string configuracionGlobalJson, bool secretoConfigurado, IList<AjustePersistido> ajustes)
        {
            // RevisionTexto uses the invariant culture, so the textual revision never depends on
            // the thread culture; for example, 1234 always becomes "1234".
            Epoca = epoca; Revision = revision; RevisionTexto = revision.ToString(CultureInfo.InvariantCulture);
            Url = url; Agente = agente; GeneracionBuffer = generacionBuffer;
            ConfiguracionGlobalJson = configuracionGlobalJson ?? throw new ArgumentNullException("configuracionGlobalJson");
            SecretoConfigurado = secretoConfigurado;
            Ajustes = new ReadOnlyCollection<AjustePersistido>(new List<AjustePersistido>(ajustes));
        }
        public ConfiguracionPersistida ConGeneracion(Guid? generacion)
        {
            // Copies every field except the buffer generation; Ajustes.ToList feeds the
            // constructor, which copies the list again into a new read-only wrapper.
            return new ConfiguracionPersistida(Epoca, Revision, Url, Agente, generacion, ConfiguracionGlobalJson, SecretoConfigurado, Ajustes.ToList());
        }
    }

    public sealed class SolicitudConfiguracionDdns
    {
        public Guid Solicitud { get; }
        public Guid Epoca { get; }
        public long Revision { get; }
        public Guid Generacion { get; }
        public string Huella { get; }
        public string HuellaEstado { get; }
        public IReadOnlyList<ParchePoliticaDdns> Parches { get; }
        public IReadOnlyList<string> Abandonadas { get; }
        internal SolicitudConfiguracionDdns(Guid solicitud, Guid epoca, long revision, Guid generacion,
            IList<ParchePoliticaDdns> parches, string estado, IList<string> abandonadas)
        {
            Solicitud = solicitud; Epoca = epoca; Revision = revision; Generacion = generacion;
            Parches = new ReadOnlyCollection<ParchePoliticaDdns>(new List<ParchePoliticaDdns>(parches));
            HuellaEstado = estado;
            Abandonadas = new ReadOnlyCollection<string>(new List<string>(abandonadas));
            // The fingerprint covers the request kind, the expected epoch and revision, and the
            // projected patches in their given order; the state fingerprint and the abandoned list
            // are not part of it.
            Huella = ValidadorCambio.CalcularHuella(new Dictionary<string, object> {
                { "kind", "ApplyDdnsConfiguration" }, { "expectedEpoch", epoca.ToString("D") },
                { "expectedRevision", revision.ToString(CultureInfo.InvariantCulture) },
                { "body", new Dictionary<string, object> { { "concesiones", Parches.Select(p => (object)p.Proyectar()).ToArray() } } } });
        }
        public object Impacto()
        {
            // Returns null when no patch asks for reconfirmation, so abandoned intentions alone
            // produce no impact; otherwise it lists the reconfirmed grants together with all
            // abandoned intentions.
            var recon = Parches.Where(p => p.Reconfirmar).Select(p => p.Concesion).ToArray();
            return recon.Length == 0 ? null : new Dictionary<string, object> {
                { "concesiones_reconfirmadas", recon }, { "intenciones_abandonadas", Abandonadas.ToArray() } };
        }
    }

    /// <summary>Ciclo de vida público de un enlace opaco nativo usado por recursos.</summary>
    public sealed class EnlaceRecurso
    {
        public AjustePersistido Ajuste { get; }
        public string IdentidadNativa { get; }
        public string ContextoJson { get; }
        public EnlaceRecurso(AjustePersistido ajuste, string identidadNativa, string contextoJson)
        {
            Ajuste = ajuste ?? throw new ArgumentNullException("ajuste");
            // Rejects global resources, a missing native identity or one over 1024 characters, and
            // any context that is missing, longer than 8192 characters or not a JSON object;
            // malformed JSON makes the deserializer throw.
            if (CatalogoBasico.Obtener(ajuste.Identidad.Clave).TipoRecurso == TipoRecursoSenal.Global ||
                identidadNativa == null || identidadNativa.Length > 1024 || contextoJson == null || contextoJson.Length > 8192 ||
                !(new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(contextoJson) is Dictionary<string, object>))
                throw new ArgumentException("Enlace de recurso inválido.");
            IdentidadNativa = identidadNativa; ContextoJson = contextoJson;
        }
    }
}

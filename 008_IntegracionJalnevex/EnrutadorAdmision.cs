/*
 * Routes telemetry admissions to an owner that can be swapped at runtime, and defines read-only
 * snapshot types for DDNS intentions, SDK session state, local storage health and rejected
 * observations. EnrutadorAdmision serializes all access to its current owner behind one lock, so
 * pausing and activating never race with an admission in flight. The result and state classes are
 * filled only through internal constructors and never change after that. EstadoSesionSdk folds its
 * control, delivery and storage signals into one Degradado flag, and RechazoResumido pulls a few
 * capped text fields out of the JSON of a rejected observation.
 */
using System;
using System.Web.Script.Serialization;
using Renvedor.Contratos;
using Renvedor.Medicion;
using Jalnevex.SDK;

namespace Renvedor.IntegracionSdk
{
    /// <summary>
    /// Admitir holds the lock for the whole owner call, so Pausar or Activar waits until any
    /// running admission ends. Once Pausar returns, the old owner gets no further calls from this
    /// router.
    /// </summary>
    public sealed class EnrutadorAdmision : IAdmisorObservaciones
    {
        private readonly object puerta = new object();
        /// <summary>
        /// Starts null, so every admission fails until Activar runs. Activar(null) behaves the same
        /// as Pausar.
        /// </summary>
        private PropietarioSdk propietario;

        public void Pausar() { lock (puerta) propietario = null; }
        public void Activar(PropietarioSdk nuevo) { lock (puerta) propietario = nuevo; }

        public ResultadoAdmision Admitir(TelemetryObservation observacion, SignalPriority prioridad)
        {
            lock (puerta)
            {
                // While no owner is set, callers get a global failure with a reason code instead
                // of an exception.
                if (propietario == null) return new ResultadoAdmision(TipoAdmision.FalloGlobal, "cambio_destino_en_curso", null, null);
                // This call runs inside the lock, so a slow owner holds up other admissions and
                // any owner swap.
                return propietario.Admitir(observacion, prioridad);
            }
        }
    }

    public sealed class ResultadoIntencionDdns
    {
        public DdnsIntentionResult Recibo { get; }
        public int? EstadoHttp { get; }
        public string Codigo { get; }
        public bool Indeterminada { get; }

        internal ResultadoIntencionDdns(DdnsIntentionResult recibo = null, int? estado = null,
                                        string codigo = null, bool indeterminada = false)
        {
            Recibo = recibo; EstadoHttp = estado; Codigo = codigo; Indeterminada = indeterminada;
        }

        /// <summary>
        /// Marks the outcome as indeterminate with no receipt and no HTTP status, so callers cannot
        /// treat it as success or as a definite rejection.
        /// </summary>
        public static ResultadoIntencionDdns RespuestaInvalida()
        {
            return new ResultadoIntencionDdns(null, null, "ddns_respuesta_invalida", true);
        }
    }

    public sealed class EstadoSesionSdk
    {
        public EstadoConexion Conexion { get; }
        public EstadoEntrega Entrega { get; }
        public bool FalloControl { get; }
        public bool EntregaPausada { get; }
        public bool HayRechazados { get; }
        public bool ConfiguracionSesionObservada { get; }
        public long LatidosAceptados { get; }
        public long SesionesPerdidas { get; }
        public string CodigoControl { get; }
        public string CodigoEntrega { get; }
        public string OperacionControl { get; }
        public string MotivoControl { get; }
        public int? EstadoHttpControl { get; }
        public SaludSdkLocal Almacenamiento { get; }

        /// <summary>
        /// Parameters are positional and their order differs from the property order, for example
        /// codigoEntrega comes before almacenamiento. Callers must match this order.
        /// </summary>
        internal EstadoSesionSdk(EstadoConexion conexion, EstadoEntrega entrega, bool fallo, bool pausa,
                                 bool rechazados, bool configuracion, long latidos, long perdidas,
                                 string control, string codigoEntrega, SaludSdkLocal almacenamiento,
                                 string operacionControl, string motivoControl, int? estadoHttpControl)
        {
            Conexion = conexion; Entrega = entrega; FalloControl = fallo; EntregaPausada = pausa;
            HayRechazados = rechazados; ConfiguracionSesionObservada = configuracion;
            LatidosAceptados = latidos; CodigoControl = control; CodigoEntrega = codigoEntrega;
            Almacenamiento = almacenamiento; SesionesPerdidas = perdidas;
            OperacionControl = operacionControl; MotivoControl = motivoControl;
            EstadoHttpControl = estadoHttpControl;
        }

        /// <summary>
        /// Needs Almacenamiento to be non-null. Storage that is still available but carries a
        /// Codigo already counts as degraded.
        /// </summary>
        public bool Degradado
        {
            get
            {
                return FalloControl || EntregaPausada || HayRechazados ||
                       !Almacenamiento.DisponibleParaAdmision || Almacenamiento.Codigo != null;
            }
        }
    }

    public sealed class RechazoResumido
    {
        public string Id { get; }
        public string Categoria { get; }
        public string Clave { get; }
        public string Tag { get; }
        public string ObservadoEnUtc { get; }
        public string Codigo { get; }

        /// <summary>
        /// Both Payload and RejectionJson are read as JSON objects. Every field goes through Texto,
        /// so an absent or non-string value comes out as null.
        /// </summary>
        internal RechazoResumido(RejectedTelemetryObservation observacion)
        {
            Id = observacion.ObservationId;
            var payload = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(observacion.Payload);
            var rechazo = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(observacion.RejectionJson);
            Categoria = Texto(payload, "categoria", 64);
            Clave = Texto(payload, "clave", 128);
            Tag = Texto(payload, "tag", 128);
            ObservadoEnUtc = Texto(payload, "observadoEnUtc", 40);
            // Only the rejection code has a fallback, so a summary always has a code to show.
            Codigo = Texto(rechazo, "code", 64) ?? "rechazo_sin_codigo";
        }

        /// <summary>
        /// Cuts the text to at most maximo code points and keeps each valid surrogate pair whole.
        /// For example, with maximo 2 and "a😀b", 'a' adds 1 and the emoji pair adds 2, then the
        /// loop stops and returns "a😀". A lone surrogate counts as one unit, and maximo 0 returns
        /// an empty string.
        /// </summary>
        private static string Texto(System.Collections.Generic.Dictionary<string, object> cuerpo, string clave, int maximo)
        {
            object valor;
            var texto = cuerpo.TryGetValue(clave, out valor) ? valor as string : null;
            if (texto == null) return null;
            int consumidos = 0, unidades = 0;
            while (consumidos < texto.Length && unidades++ < maximo)
                consumidos += char.IsHighSurrogate(texto[consumidos]) && consumidos + 1 < texto.Length &&
                              char.IsLowSurrogate(texto[consumidos + 1]) ? 2 : 1;
            return texto.Substring(0, consumidos);
        }
    }

    public sealed class VistaRechazadosSdk
    {
        public System.Collections.Generic.IReadOnlyList<RechazoResumido> Elementos { get; }
        public long? Total { get; }
        public DateTimeOffset? ConsultadaEnUtc { get; }
        public string Codigo { get; }
        internal VistaRechazadosSdk(System.Collections.Generic.IEnumerable<RechazoResumido> elementos,
                                    long? total, DateTimeOffset? fecha, string codigo)
        {
            // Copies the input into a new list, so later changes to the source sequence do not
            // show in Elementos.
            Elementos = new System.Collections.ObjectModel.ReadOnlyCollection<RechazoResumido>(
                new System.Collections.Generic.List<RechazoResumido>(elementos));
            Total = total; ConsultadaEnUtc = fecha; Codigo = codigo;
        }
    }

    public sealed class SaludSdkLocal
    {
        public Guid Generacion { get; }
        public bool Abierto { get; }
        public bool DisponibleParaAdmision { get; }
        public TelemetryBufferStatistics Estadisticas { get; }
        public DateTimeOffset? EstadisticasEnUtc { get; }
        public string Codigo { get; }
        public int? CodigoNativo { get; }
        public string UltimaObservacionAdmitida { get; }
        public bool AdmisionIndeterminada { get; }

        /// <summary>
        /// AdmisionIndeterminada defaults to false, so only callers that pass it explicitly mark an
        /// admission as uncertain.
        /// </summary>
        internal SaludSdkLocal(Guid generacion, bool abierto, bool disponible, TelemetryBufferStatistics estadisticas,
                               DateTimeOffset? fecha, string codigo, int? nativo, string id,
                               bool indeterminada = false)
        {
            Generacion = generacion; Abierto = abierto; DisponibleParaAdmision = disponible;
            Estadisticas = estadisticas; EstadisticasEnUtc = fecha; Codigo = codigo;
            CodigoNativo = nativo; UltimaObservacionAdmitida = id;
            AdmisionIndeterminada = indeterminada;
        }
    }

    /// <summary>
    /// Holds public constant limits. Nothing in this class checks or combines them.
    /// </summary>
    public static class LimitesDdns
    {
        public const int ConsultaSegundos = 60;
        public const int VigenciaSegundos = 75;
        public const int SolicitudSegundos = 15;
        public const int RecorridoSegundos = 60;
        public const int Pagina = 100;
        public const int Concesiones = 10000;
        public const int BytesCatalogo = 8388608;
        public const int Detalle = 256;
    }
}

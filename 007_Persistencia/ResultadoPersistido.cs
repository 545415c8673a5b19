using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace Renvedor.Persistencia
{
    /// <summary>Resultado durable de una mutación; actor, ejecutor y sesión comparten actor_sid y el resultado lleva su prefijo (sdk1|, cfg1|).</summary>
    public sealed class ResultadoPersistido
    {
        public Guid Solicitud { get; }
        public string HuellaContenido { get; }
        public string Actor { get; }
        public string Resultado { get; }
        public Guid Epoca { get; }
        public long Revision { get; }
        public DateTimeOffset CreadoUtc { get; }
        public string Ejecutor { get; }
        public int? Sesion { get; }
        public string DetalleSdkJson { get; }
        public string CodigoIncidencia { get; }
        public string TipoSdk { get; }
        public ResultadoPersistido(Guid solicitud, string huellaContenido, string actor, string resultado, Guid epoca, long revision,
            DateTimeOffset creadoUtc, string ejecutor, int? sesion, string detalleSdkJson, string codigoIncidencia)
        {
            Solicitud = solicitud; HuellaContenido = huellaContenido; Actor = actor; Resultado = resultado; Epoca = epoca;
            Revision = revision; CreadoUtc = creadoUtc; Ejecutor = ejecutor; Sesion = sesion;
            DetalleSdkJson = detalleSdkJson; CodigoIncidencia = codigoIncidencia;
            // TipoSdk comes from the "kind" key. It stays null with no detail, non-object JSON or
            // a non-string kind. Malformed JSON makes the constructor throw.
            var detalle = detalleSdkJson == null ? null : new JavaScriptSerializer().DeserializeObject(detalleSdkJson) as Dictionary<string, object>;
            object tipo;
            if (detalle != null && detalle.TryGetValue("kind", out tipo)) TipoSdk = tipo as string;
        }
        public string CodificarActor()
        {
            // Either the bare actor or always three parts, with empty text for a missing value.
            // Example: Actor "svc", no executor, session 7 gives "svc||7".
            return Ejecutor == null && Sesion == null ? Actor
                : Actor + "|" + Ejecutor + "|" + (Sesion.HasValue ? Sesion.Value.ToString(CultureInfo.InvariantCulture) : "");
        }
        public string CodificarResultado()
        {
            // SDK detail wins over the incidence code. With neither, the result is stored without
            // a prefix.
            return DetalleSdkJson != null ? "sdk1|" + Resultado + "|" + DetalleSdkJson
                : CodigoIncidencia != null ? "cfg1|" + Resultado + "|" + CodigoIncidencia : Resultado;
        }
        public static ResultadoPersistido DesdeActor(Guid solicitud, string huella, string actorCodificado, string resultadoCodificado,
            Guid epoca, long revision, DateTimeOffset creadoUtc)
        {
            var actor = actorCodificado.Split('|');
            // The limit of 3 keeps pipes inside the JSON detail or code in the third part.
            var partes = resultadoCodificado.Split(new[] { '|' }, 3);
            bool sdk = partes[0] == "sdk1", cfg = partes[0] == "cfg1";
            // An unprefixed result must contain no pipe. The actor must have one part or three.
            if (partes.Length != (sdk || cfg ? 3 : 1) || (actor.Length != 1 && actor.Length != 3))
                throw new FormatException("Resultado durable no válido.");
            return new ResultadoPersistido(solicitud, huella, actor[0], partes[sdk || cfg ? 1 : 0], epoca, revision, creadoUtc,
                actor.Length == 3 && actor[1].Length != 0 ? actor[1] : null,
                actor.Length == 3 && actor[2].Length != 0 ? int.Parse(actor[2], NumberStyles.None, CultureInfo.InvariantCulture) : (int?)null,
                sdk ? partes[2] : null, cfg ? partes[2] : null);
        }
    }

    /// <summary>Secreto ya protegido, listo para guardarse en service_meta.secret_blob.</summary>
    public sealed class SecretoPreparado
    {
        public byte[] Cifrado { get; }
        /// <summary>
        /// Only this assembly can create it, and a null buffer is refused.
        /// </summary>
        internal SecretoPreparado(byte[] cifrado) { Cifrado = cifrado ?? throw new ArgumentNullException("cifrado"); }
    }
}

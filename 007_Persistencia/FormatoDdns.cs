/*
 * Validates and models the DDNS policy data kept in storage. FormatoDdns holds the strict text
 * checks for identifiers, remote versions and addresses. The constructors of the source, patch,
 * policy, intention receipt and reconciliation types call these checks, so an instance with
 * invalid data is never built. Sources and patches project themselves to dictionaries, and the
 * persisted state wraps copies of its three lists as read-only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Renvedor.Persistencia
{
    public static class FormatoDdns
    {
        /// <summary>
        /// Requires the lowercase hyphenated "D" form exactly as Guid formats it and rejects the
        /// empty GUID; with versionSiete, index 14 must be the version digit 7 and index 19 one of
        /// 8, 9, a or b.
        /// </summary>
        public static Guid Identificador(string texto, bool versionSiete = false)
        {
            Guid r;
            if (!Guid.TryParseExact(texto, "D", out r) || r == Guid.Empty || r.ToString("D") != texto ||
                (versionSiete && (texto[14] != '7' || "89ab".IndexOf(texto[19]) < 0)))
                throw new ArgumentException("Identificador DDNS no válido.");
            return r;
        }
        public static string VersionRemota(string texto)
        {
            ulong v;
            // Accepts any unsigned 64-bit decimal without sign, spaces or leading zeros and
            // returns the text unchanged: "0" and "17" pass, while "017" and "-1" throw.
            if (texto == null || !ulong.TryParse(texto, NumberStyles.None, CultureInfo.InvariantCulture, out v) ||
                v.ToString(CultureInfo.InvariantCulture) != texto) throw new ArgumentException("Versión DDNS no válida.");
            return texto;
        }
        public static string Direccion(string texto, string familia)
        {
            IPAddress ip;
            // Zone suffixes with % are refused. For ipv4 the text must also be four dotted decimal
            // parts with no leading zeros, which rules out shorter or non-decimal forms that
            // IPAddress.TryParse can accept. For ipv6, IPv4-mapped addresses are refused, and any
            // other family name throws.
            if (texto == null || texto.Contains("%") || !IPAddress.TryParse(texto, out ip) ||
                (familia == "ipv4" && (ip.AddressFamily != AddressFamily.InterNetwork || !Regex.IsMatch(texto, @"^(0|[1-9]\d{0,2})(\.(0|[1-9]\d{0,2})){3}$"))) ||
                (familia == "ipv6" && (ip.AddressFamily != AddressFamily.InterNetworkV6 || ip.IsIPv4MappedToIPv6)) ||
                (familia != "ipv4" && familia != "ipv6")) throw new ArgumentException("Dirección DDNS no válida.");
            // The returned text is the parsed address formatted again, so IPv6 input comes back in
            // its normalized form rather than as typed.
            return ip.ToString();
        }
    }

    public sealed class FuentePoliticaDdns
    {
        public Guid Nic { get; }
        public string Familia { get; }
        public string Seleccion { get; }
        public string DireccionFijada { get; }
        public FuentePoliticaDdns(Guid nic, string familia, string seleccion, string direccion = null)
        {
            // unica must come without an address and direccion_fijada with one, and the NIC GUID
            // cannot be empty.
            if (nic == Guid.Empty || (familia != "ipv4" && familia != "ipv6") ||
                (seleccion != "unica" && seleccion != "direccion_fijada") ||
                (seleccion == "unica" && direccion != null) || (seleccion == "direccion_fijada" && direccion == null))
                throw new ArgumentException("Fuente DDNS no válida.");
            Nic = nic; Familia = familia; Seleccion = seleccion;
            // A fixed address is stored in the normalized form that Direccion returns for the
            // source's family.
            DireccionFijada = direccion == null ? null : FormatoDdns.Direccion(direccion, familia);
        }
        public Dictionary<string, object> Proyectar()
        {
            var r = new Dictionary<string, object> { { "nic_guid", Nic.ToString("D") }, { "familia", Familia }, { "seleccion", Seleccion } };
            // direccion is left out of the projection when there is no fixed address, rather than
            // written as null.
            if (DireccionFijada != null) r.Add("direccion", DireccionFijada);
            return r;
        }
    }

    public sealed class ParchePoliticaDdns
    {
        public string Concesion { get; }
        public string VersionRemota { get; }
        public string Modo { get; }
        public FuentePoliticaDdns Fuente { get; }
        public bool Reconfirmar { get; }
        public ParchePoliticaDdns(string concesion, string version, string modo, FuentePoliticaDdns fuente, bool reconfirmar = false)
        {
            // The grant must be a version-7 identifier and the version must be canonical;
            // observada takes no source, while declarada requires one.
            FormatoDdns.Identificador(concesion, true); FormatoDdns.VersionRemota(version);
            if ((modo != "observada" && modo != "declarada") || (modo == "observada" && fuente != null) ||
                (modo == "declarada" && fuente == null)) throw new ArgumentException("Política DDNS no válida.");
            Concesion = concesion; VersionRemota = version; Modo = modo; Fuente = fuente; Reconfirmar = reconfirmar;
        }
        public Dictionary<string, object> Proyectar()
        {
            // Unlike the source projection, fuente is always present here and is null for
            // observada.
            return new Dictionary<string, object> { { "concesion_id", Concesion }, { "version_remota", VersionRemota },
                { "modo", Modo }, { "fuente", Fuente == null ? null : Fuente.Proyectar() }, { "reconfirmar", Reconfirmar } };
        }
    }

    /// <summary>Fuente durable de una generación y su alias estable; no revive roots nativos.</summary>
    public sealed class PoliticaDdns
    {
        public Guid Generacion { get; }
        public string Url { get; }
        public Guid Agente { get; }
        public string Concesion { get; }
        public string Modo { get; }
        public FuentePoliticaDdns Fuente { get; }
        public long Revision { get; }
        public bool Activa { get; }
        public bool NecesitaReconfirmar { get; }
        public string AliasNativo { get; }
        public PoliticaDdns(Guid generacion, string url, Guid agente, string concesion, string modo,
            FuentePoliticaDdns fuente, long revision, bool activa = true, bool reconfirmar = false, string aliasNativo = null)
        {
            // Building a throwaway patch with version "0" reuses the patch rules to check the mode
            // and source pairing; the patch itself is discarded.
            FormatoDdns.Identificador(concesion, true); new ParchePoliticaDdns(concesion, "0", modo, fuente);
            if (generacion == Guid.Empty || revision < 1) throw new ArgumentException("Identidad de política DDNS no válida.");
            Renvedor.Contratos.ValidadorConexion.ValidarDestino(url, agente);
            // A native alias is allowed only when there is a source, so never for observada, and
            // it may be at most 1024 characters.
            if (aliasNativo != null && (aliasNativo.Length > 1024 || fuente == null)) throw new ArgumentException("Alias contextual DDNS inválido.");
            Generacion = generacion; Url = url; Agente = agente; Concesion = concesion; Modo = modo; Fuente = fuente;
            Revision = revision; Activa = activa; NecesitaReconfirmar = reconfirmar; AliasNativo = aliasNativo;
        }
    }
    public sealed class FichaIntencionDdns
    {
        public Guid Generacion { get; }
        public string Concesion { get; }
        public string Solicitud { get; }
        public string VersionEsperada { get; }
        public string DeseadoJson { get; }
        public string HuellaDeseado { get; }
        public Guid Epoca { get; }
        public long RevisionPolitica { get; }
        public string ReferenciaFuente { get; }
        public string Estado { get; }
        public FichaIntencionDdns(Guid generacion, string concesion, string solicitud, string version, string deseado,
            string huella, Guid epoca, long revision, string fuente, string estado = "registrada")
        {
            FormatoDdns.Identificador(concesion, true); FormatoDdns.Identificador(solicitud, true); FormatoDdns.VersionRemota(version);
            // The desired JSON must be 1 to 262144 characters, huella must be 64 lowercase hex
            // characters, and estado must be registrada or indeterminada.
            if (generacion == Guid.Empty || epoca == Guid.Empty || revision < 1 || string.IsNullOrEmpty(deseado) ||
                deseado.Length > 262144 || huella == null || !Regex.IsMatch(huella, "^[a-f0-9]{64}$") ||
                (fuente != null && fuente.Length > 4096) || (estado != "registrada" && estado != "indeterminada"))
                throw new ArgumentException("Ficha DDNS no válida.");
            // The fingerprint must equal the lowercase hex SHA-256 of the desired JSON's UTF-8
            // bytes, so any change to the text without a matching new fingerprint is rejected.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                if (BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(deseado))).Replace("-", "").ToLowerInvariant() != huella)
                    throw new ArgumentException("Contenido DDNS inconsistente.");
            }
            var d = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(deseado) as Dictionary<string, object>;
            // The desired state must be an object with exactly tipo, modo and valor, and tipo must
            // be A or AAAA.
            if (d == null || d.Count != 3 || !d.ContainsKey("tipo") || !d.ContainsKey("modo") || !d.ContainsKey("valor") ||
                (!object.Equals(d["tipo"], "A") && !object.Equals(d["tipo"], "AAAA"))) throw new ArgumentException("Estado deseado DDNS no válido.");
            if (object.Equals(d["modo"], "observada"))
            {
                if (d["valor"] != null) throw new ArgumentException("Observado no lleva IP local.");
            }
            else if (object.Equals(d["modo"], "declarada"))
            {
                var valor = d["valor"] as Dictionary<string, object>;
                // For declarada, valor holds one key chosen by tipo, direccionIpv4 for A and
                // direccionIpv6 for AAAA, and its string must be a valid address of that family;
                // for example, tipo A with direccionIpv6 throws.
                var esperado = object.Equals(d["tipo"], "A") ? "direccionIpv4" : "direccionIpv6";
                if (valor == null || valor.Count != 1 || !valor.ContainsKey(esperado) || !(valor[esperado] is string))
                    throw new ArgumentException("Valor DDNS no válido.");
                FormatoDdns.Direccion((string)valor[esperado], esperado == "direccionIpv4" ? "ipv4" : "ipv6");
            }
            else throw new ArgumentException("Modo DDNS no válido.");
            Generacion = generacion; Concesion = concesion; Solicitud = solicitud; VersionEsperada = version;
            DeseadoJson = deseado; HuellaDeseado = huella; Epoca = epoca; RevisionPolitica = revision;
            ReferenciaFuente = fuente; Estado = estado;
        }
    }
    public sealed class EstadoPersistidoDdns
    {
        public IReadOnlyList<PoliticaDdns> Politicas { get; }
        public IReadOnlyList<FichaIntencionDdns> Fichas { get; }
        public IReadOnlyList<ReconciliacionDdns> Reconciliaciones { get; }
        internal EstadoPersistidoDdns(IList<PoliticaDdns> politicas, IList<FichaIntencionDdns> fichas, IList<ReconciliacionDdns> reconciliaciones)
        {
            // Each list is copied before it is wrapped, so the state does not follow later changes
            // to the caller's lists.
            Politicas = new System.Collections.ObjectModel.ReadOnlyCollection<PoliticaDdns>(new List<PoliticaDdns>(politicas));
            Fichas = new System.Collections.ObjectModel.ReadOnlyCollection<FichaIntencionDdns>(new List<FichaIntencionDdns>(fichas));
            Reconciliaciones = new System.Collections.ObjectModel.ReadOnlyCollection<ReconciliacionDdns>(new List<ReconciliacionDdns>(reconciliaciones));
        }
    }
    /// <summary>Sustrato privado de reconciliación por concesión; no publica Offer ni descriptores.</summary>
    public sealed class ReconciliacionDdns
    {
        public Guid Generacion { get; }
        public string Concesion { get; }
        public string UltimaDecisionJson { get; }
        public string SolicitudAbandonada { get; }
        public string HuellaAbandonada { get; }
        internal ReconciliacionDdns(Guid generacion, string concesion, string decision, string abandonada, string huella)
        {
            FormatoDdns.Identificador(concesion, true);
            if (abandonada != null) FormatoDdns.Identificador(abandonada, true);
            // The abandoned request and its fingerprint must both be set or both be null, and the
            // decision JSON is limited to 262144 characters.
            if (generacion == Guid.Empty || (decision != null && decision.Length > 262144) ||
                (abandonada == null) != (huella == null) || (huella != null && !Regex.IsMatch(huella, "^[a-f0-9]{64}$")))
                throw new ArgumentException("Reconciliación DDNS no válida.");
            // Calling Leer validates the decision; the parsed control is discarded and only the
            // JSON text is kept, and a null decision passes.
            ControlReconciliacionDdns.Leer(decision);
            Generacion = generacion; Concesion = concesion; UltimaDecisionJson = decision;
            SolicitudAbandonada = abandonada; HuellaAbandonada = huella;
        }
    }
}

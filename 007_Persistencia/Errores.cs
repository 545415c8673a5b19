/*
 * Declares the error type for configuration validation and the small carriers used while a
 * configuration change is applied. These are a validated actor and a change request that holds
 * connection and signal patches, including an optional secret, until the request is disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Sockets;
using System.Security.Principal;
using Renvedor.Contratos;

namespace Renvedor.Persistencia
{
    /// <summary>Error observable de validación o almacenamiento sin detalles internos.</summary>
    public sealed class ErrorConfiguracion : Exception
    {
        public string Codigo { get; }
        public string Campo { get; }
        public ErrorConfiguracion(string codigo, string detalle, string campo = null) : base(detalle) { Codigo = codigo; Campo = campo; }
    }

    /// <summary>Actor AppliedAs validado; nunca permanece como texto libre.</summary>
    public sealed class ActorCambio
    {
        public string Iniciador { get; }
        public string Ejecutor { get; }
        public int Sesion { get; }
        public ActorCambio(string iniciador, string ejecutor, int sesion)
        {
            // The SecurityIdentifier constructors are called only to reject text that is not a
            // valid SID; the original strings are what get stored.
            new SecurityIdentifier(iniciador); new SecurityIdentifier(ejecutor);
            if (sesion < 0) throw new ArgumentOutOfRangeException("sesion");
            Iniciador = iniciador; Ejecutor = ejecutor; Sesion = sesion;
        }
    }

    /// <summary>Vuelo de cambio con secreto y parches confinados hasta aplicar o destruir.</summary>
    public sealed class SolicitudConfiguracion : IDisposable
    {
        public Guid Solicitud { get; }
        public Guid EpocaEsperada { get; }
        public long RevisionEsperada { get; }
        internal string HuellaContenido { get; }
        internal CambioConexion Conexion { get; }
        internal IReadOnlyList<ParcheSenal> Senales { get; }
        internal bool Dispuesta { get; private set; }
        internal SolicitudConfiguracion(Guid solicitud, Guid epoca, long revision, string huella, CambioConexion conexion,
            IList<ParcheSenal> senales)
        {
            Solicitud = solicitud; EpocaEsperada = epoca; RevisionEsperada = revision; HuellaContenido = huella;
            // The signal patch list is copied, so the caller's list can change afterwards without
            // affecting the request.
            Conexion = conexion; Senales = new ReadOnlyCollection<ParcheSenal>(new List<ParcheSenal>(senales));
        }
        /// <summary>
        /// Clears the secret held by the connection change and marks the request as disposed;
        /// calling it again repeats the same two assignments.
        /// </summary>
        public void Dispose() { if (Conexion != null) Conexion.Secreto = null; Dispuesta = true; }
    }

    internal sealed class CambioConexion
    {
        internal string Url { get; } internal Guid Agente { get; } internal bool SustituirSecreto { get; }
        /// <summary>
        /// Secreto stays settable so that the owning request's Dispose can set it to null.
        /// </summary>
        internal string Secreto { get; set; }
        internal CambioConexion(string url, Guid agente, bool sustituir, string secreto)
        { Url = url; Agente = agente; SustituirSecreto = sustituir; Secreto = secreto; }
    }

    internal sealed class ParcheSenal
    {
        internal IdentidadSenal Identidad { get; }
        internal IReadOnlyDictionary<string, object> Campos { get; }
        internal ParcheSenal(IdentidadSenal identidad, IDictionary<string, object> campos)
        { Identidad = identidad; Campos = new ReadOnlyDictionary<string, object>(new Dictionary<string, object>(campos)); }
    }
}

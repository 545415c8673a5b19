/*
 * Adapts ClienteConsultas to the IFuenteConsultaWpf interface that ConsultorDdnsWpf queries
 * through. It also defines VistaWpf, the immutable agent snapshot that other code reads, and
 * ErrorConsultaWpf, the exception that carries a query error code.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvedor.Comunicacion;

namespace Renvedor.InterfazWpf {
    internal sealed class FuenteConsultaWpf : IFuenteConsultaWpf {
        private readonly ClienteConsultas cliente;
        internal FuenteConsultaWpf() : this(new ClienteConsultas()) {}
        internal FuenteConsultaWpf(ClienteConsultas cliente) {
            this.cliente = cliente;
        }
        public Task<Dictionary<string, object>> Consultar(string operacion,
            IDictionary<string, object> cuerpo,
            CancellationToken cancelacion) {
            return cliente.ConsultarAsincrono(operacion, cuerpo, cancelacion);
        }
    }

    /// <summary>
    /// Instancia, Epoca and Revision identify the agent configuration a snapshot came from.
    /// ConsultorDdnsWpf requires every DDNS reply to match them exactly, so a VistaWpf with null
    /// values matches only replies whose fields are null.
    /// </summary>
    internal sealed class VistaWpf {
        internal bool Disponible { get; }
        internal string Codigo { get; }
        internal string Mensaje { get; }
        internal IReadOnlyDictionary<string, object> Estado { get; }
        internal IReadOnlyDictionary<string, object> Configuracion { get; }
        internal IReadOnlyList<IReadOnlyDictionary<string, object>> Senales { get; }
        internal string Instancia { get; }
        internal string Epoca { get; }
        internal string Revision { get; }
        internal VistaWpf(bool disponible, string codigo, string mensaje,
            Dictionary<string, object> estado = null,
            Dictionary<string, object> configuracion = null,
            List<IReadOnlyDictionary<string, object>> senales = null,
            string instancia = null, string epoca = null,
            string revision = null) {
            Disponible = disponible;
            Codigo = codigo;
            Mensaje = mensaje;
            Instancia = instancia;
            Epoca = epoca;
            Revision = revision;
            // Null collections become empty read-only wrappers, so readers such as AvisosWpf never
            // see null.
            Estado = new System.Collections.ObjectModel.
                ReadOnlyDictionary<string, object>(
                    estado ?? new Dictionary<string, object>());
            Configuracion = new System.Collections.ObjectModel.
                ReadOnlyDictionary<string, object>(
                    configuracion ?? new Dictionary<string, object>());
            Senales = new System.Collections.ObjectModel.
                ReadOnlyCollection<IReadOnlyDictionary<string, object>>(
                    senales ??
                    new List<IReadOnlyDictionary<string, object>>());
        }
    }

    /// <summary>
    /// Codigo is the machine-readable code that callers filter on, such as "snapshot_caducado"; the
    /// message is only for display.
    /// </summary>
    internal sealed class ErrorConsultaWpf : Exception {
        internal string Codigo { get; }
        internal ErrorConsultaWpf(string codigo, string mensaje)
            : base(mensaje) { Codigo = codigo; }
    }
}

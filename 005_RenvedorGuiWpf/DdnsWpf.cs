/*
 * Reads the agent's DDNS status, concessions, interfaces and per-source addresses through an
 * IFuenteConsultaWpf. Every answer is checked against the instance, epoch and revision held by a
 * VistaWpf. Failures are turned into a VistaDdnsWpf carrying an error code instead of being
 * thrown. Leer builds a full snapshot, reading the status before and after the other queries, and
 * retries once when the snapshot went stale. LeerFuente fetches only the interface list or one
 * source's addresses. Each list comes from Paginar, which follows cursors and checks that the
 * pages are consistent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Renvedor.Comunicacion;

namespace Renvedor.InterfazWpf {
    /// <summary>
    /// Read-only result of a DDNS read; null arguments become empty collections. In the readers
    /// here, Codigo and Mensaje are set only on failure, sometimes alongside a partial Estado.
    /// </summary>
    internal sealed class VistaDdnsWpf {
        internal IReadOnlyDictionary<string, object> Estado { get; }
        internal IReadOnlyList<IReadOnlyDictionary<string, object>> Concesiones { get; }
        internal IReadOnlyList<IReadOnlyDictionary<string, object>> Interfaces { get; }
        internal IReadOnlyDictionary<string, object> Direcciones { get; }
        internal string Codigo { get; }
        internal string Mensaje { get; }

        internal VistaDdnsWpf(Dictionary<string, object> estado = null,
            List<IReadOnlyDictionary<string, object>> concesiones = null,
            List<IReadOnlyDictionary<string, object>> interfaces = null,
            Dictionary<string, object> direcciones = null, string codigo = null,
            string mensaje = null) {
            Estado = new ReadOnlyDictionary<string, object>(estado ??
                new Dictionary<string, object>());
            Concesiones = new ReadOnlyCollection<IReadOnlyDictionary<string, object>>(
                concesiones ??
                new List<IReadOnlyDictionary<string, object>>());
            Interfaces = new ReadOnlyCollection<IReadOnlyDictionary<string, object>>(
                interfaces ??
                new List<IReadOnlyDictionary<string, object>>());
            Direcciones = new ReadOnlyDictionary<string, object>(
                direcciones ?? new Dictionary<string, object>());
            Codigo = codigo;
            Mensaje = mensaje;
        }
    }

    internal sealed class ConsultorDdnsWpf {
        private readonly IFuenteConsultaWpf fuente;
        internal ConsultorDdnsWpf(IFuenteConsultaWpf fuente) { this.fuente = fuente; }

        /// <summary>
        /// A null nic returns every interface; otherwise it returns the addresses of one nic and
        /// family, under the same "nic|familia" key LeerCompleto uses. It does not retry, so
        /// "snapshot_caducado" comes back as a code.
        /// </summary>
        internal async Task<VistaDdnsWpf> LeerFuente(VistaWpf autoridad,
            string nic, string familia, CancellationToken cancelacion) {
            try {
                if (nic == null) {
                    var todas = await Paginar("GetDdnsInterfaces", new Dictionary<string, object>(),
                        "nic_guid", autoridad, cancelacion).ConfigureAwait(false);
                    return new VistaDdnsWpf(interfaces: todas);
                }
                var unaFamilia = await Paginar("GetDdnsAddresses", new Dictionary<string, object> {
                    { "nic_guid", nic }, { "familia", familia }
                }, "direccion", autoridad, cancelacion).ConfigureAwait(false);
                return new VistaDdnsWpf(direcciones:
                    new Dictionary<string, object> { { nic + "|" + familia, unaFamilia } });
            } catch (ErrorConsultaWpf fallo) {
                return new VistaDdnsWpf(codigo: fallo.Codigo, mensaje: fallo.Message);
            } catch (ErrorProtocolo fallo) {
                return new VistaDdnsWpf(codigo: fallo.Codigo, mensaje: fallo.Message);
            } catch (Exception fallo) when (fallo is KeyNotFoundException ||
                fallo is InvalidCastException || fallo is FormatException ||
                fallo is OverflowException) {
                return new VistaDdnsWpf(codigo: "mensaje_invalido");
            } catch (Exception fallo) when (fallo is IOException ||
                fallo is TimeoutException || fallo is Win32Exception ||
                fallo is UnauthorizedAccessException || fallo is SecurityException) {
                return new VistaDdnsWpf(codigo: "ddns_fuente_no_disponible");
            }
        }

        /// <summary>
        /// Allows two attempts. The empty catch swallows "snapshot_caducado" only on the first pass
        /// and loops. On the second pass the next catch returns it as a code.
        /// </summary>
        internal async Task<VistaDdnsWpf> Leer(VistaWpf autoridad,
            CancellationToken cancelacion) {
            for (var intento = 0; intento < 2; intento++) {
                try {
                    return await LeerCompleto(autoridad, cancelacion).ConfigureAwait(false);
                } catch (ErrorConsultaWpf fallo) when
                    (fallo.Codigo == "snapshot_caducado" && intento == 0) {
                } catch (ErrorConsultaWpf fallo) {
                    return new VistaDdnsWpf(codigo: fallo.Codigo, mensaje: fallo.Message);
                } catch (ErrorProtocolo fallo) {
                    return new VistaDdnsWpf(codigo: fallo.Codigo, mensaje: fallo.Message);
                } catch (Exception fallo) when (fallo is KeyNotFoundException ||
                    fallo is InvalidCastException || fallo is FormatException ||
                    fallo is OverflowException) {
                    return new VistaDdnsWpf(codigo: "mensaje_invalido");
                } catch (Exception fallo) when (fallo is IOException ||
                    fallo is TimeoutException || fallo is ObjectDisposedException ||
                    fallo is Win32Exception || fallo is UnauthorizedAccessException ||
                    fallo is SecurityException) {
                    return new VistaDdnsWpf(codigo: "ddns_consulta_no_disponible");
                }
            }
            return new VistaDdnsWpf(codigo: "snapshot_caducado");
        }

        /// <summary>
        /// Reads the status, all concessions, and the addresses of each source declared by a
        /// concession, then reads the status again. If "version_catalogo" or "vigente" changed in
        /// between, it throws "snapshot_caducado" so that Leer starts over.
        /// </summary>
        private async Task<VistaDdnsWpf> LeerCompleto(VistaWpf autoridad,
            CancellationToken cancelacion) {
            var estado = await Consultar("GetDdnsStatus", new Dictionary<string, object>(), autoridad, cancelacion)
                .ConfigureAwait(false);
            List<IReadOnlyDictionary<string, object>> concesiones;
            try {
                concesiones = await Paginar("GetDdnsConcessions", new Dictionary<string, object>(),
                    "concesion_id", autoridad, cancelacion).ConfigureAwait(false);
            } catch (ErrorConsultaWpf fallo) when (fallo.Codigo == "ddns_catalogo_no_disponible" ||
                fallo.Codigo == "ddns_configuracion_no_disponible") {
                return new VistaDdnsWpf(estado, codigo: fallo.Codigo, mensaje: fallo.Message);
            }
            var interfaces = new List<IReadOnlyDictionary<string, object>>();
            var direcciones = new Dictionary<string, object>(StringComparer.Ordinal);
            var interfacesConsultadas = false;
            string errorInterfaces = null;
            foreach (var concesion in concesiones) {
                var local = DatosWpf.Objeto(concesion, "local");
                if (ConsultorWpf.Texto(local, "modo") != "declarada") continue;
                var fuente = DatosWpf.Objeto(local, "fuente");
                var nic = ConsultorWpf.Texto(fuente, "nic_guid");
                var familia = ConsultorWpf.Texto(fuente, "familia");
                var clave = nic + "|" + familia;
                // Skips concessions without a nic and sources already handled. Several concessions
                // sharing one nic and family trigger one address query.
                if (nic.Length == 0 || direcciones.ContainsKey(clave)) continue;
                // Interfaces are fetched lazily, once, and only when at least one declared source
                // exists.
                if (!interfacesConsultadas) {
                    interfacesConsultadas = true;
                    try {
                        interfaces = await Paginar("GetDdnsInterfaces", new Dictionary<string, object>(),
                            "nic_guid", autoridad, cancelacion).ConfigureAwait(false);
                    } catch (ErrorConsultaWpf fallo) when (fallo.Codigo != "snapshot_caducado") {
                        errorInterfaces = fallo.Codigo;
                    }
                }
                // Once the interface query has failed, every later source gets that code without
                // its own address query. Each value in direcciones is therefore either a row list
                // or a code string.
                if (errorInterfaces != null) {
                    direcciones[clave] = errorInterfaces; continue; }
                try {
                    direcciones[clave] = await Paginar("GetDdnsAddresses", new Dictionary<string, object> {
                        { "nic_guid", nic }, { "familia", familia }
                    }, "direccion", autoridad, cancelacion).ConfigureAwait(false);
                } catch (ErrorConsultaWpf fallo) when (fallo.Codigo != "snapshot_caducado") {
                    direcciones[clave] = fallo.Codigo;
                }
            }
            var final = await Consultar("GetDdnsStatus", new Dictionary<string, object>(), autoridad, cancelacion)
                .ConfigureAwait(false);
            foreach (var nombre in new[] { "version_catalogo", "vigente" }) {
                object inicial;
                // A missing key yields null, so a field absent from both reads counts as
                // unchanged.
                estado.TryGetValue(nombre, out inicial);
                object extremo;
                final.TryGetValue(nombre, out extremo);
                if (!Equals(inicial, extremo))
                    throw new ErrorConsultaWpf("snapshot_caducado",
                        "Cambió el catálogo DDNS durante la lectura.");
            }
            return new VistaDdnsWpf(estado, concesiones, interfaces, direcciones);
        }

        /// <summary>
        /// Fetches pages of up to 100 rows, passing each returned cursor back until it is null.
        /// When identidad is given, every row needs a non-empty value there, unique across all
        /// pages. A cursor must be a non-empty string and never repeat. For example, pages
        /// returning cursors "a" then "a" throw, which stops an endless loop.
        /// </summary>
        private async Task<List<IReadOnlyDictionary<string, object>>> Paginar(
            string operacion, Dictionary<string, object> campos, string identidad,
            VistaWpf autoridad, CancellationToken cancelacion) {
            var filas = new List<IReadOnlyDictionary<string, object>>();
            var cursores = new HashSet<string>(StringComparer.Ordinal);
            var ids = new HashSet<string>(StringComparer.Ordinal);
            string cursor = null;
            do {
                // Copies campos so that the caller's dictionary never gets "limit" or "cursor"
                // added.
                var cuerpo = new Dictionary<string, object>(campos) { { "limit", 100L } };
                if (cursor != null) cuerpo.Add("cursor", cursor);
                var data = await Consultar(operacion, cuerpo, autoridad, cancelacion).ConfigureAwait(false);
                // The indexer throws KeyNotFoundException when "items" or "cursor" is missing. The
                // readers map that to "mensaje_invalido".
                var items = data["items"] as IList<object>;
                if (items == null)
                    throw new ErrorConsultaWpf("mensaje_invalido", "Página DDNS no válida.");
                foreach (var valor in items) {
                    var fila = valor as Dictionary<string, object>;
                    if (fila == null)
                        throw new ErrorConsultaWpf("mensaje_invalido", "Fila DDNS no válida.");
                    if (identidad != null) {
                        var id = ConsultorWpf.Texto(fila, identidad);
                        if (id.Length == 0 || !ids.Add(id))
                            throw new ErrorConsultaWpf("mensaje_invalido",
                                "Identidad DDNS ausente o duplicada.");
                    }
                    filas.Add(new ReadOnlyDictionary<string, object>(fila));
                }
                var siguiente = data["cursor"];
                if (siguiente != null && (!(siguiente is string) || ((string)siguiente).Length == 0))
                    throw new ErrorConsultaWpf("mensaje_invalido", "Cursor DDNS no válido.");
                cursor = (string)siguiente;
                if (cursor != null && !cursores.Add(cursor))
                    throw new ErrorConsultaWpf("mensaje_invalido", "Cursor DDNS repetido.");
            } while (cursor != null);
            return filas;
        }

        /// <summary>
        /// The authority check comes before the result check. A reply from another instance, epoch
        /// or revision is therefore reported as stale even when it is an error reply.
        /// </summary>
        private async Task<Dictionary<string, object>> Consultar(string operacion,
            Dictionary<string, object> cuerpo, VistaWpf autoridad,
            CancellationToken cancelacion) {
            var crudo = await fuente.Consultar(operacion, cuerpo, cancelacion)
                .ConfigureAwait(false);
            if (!Equals(crudo["serviceInstanceId"], autoridad.Instancia) ||
                !Equals(crudo["configEpoch"], autoridad.Epoca) ||
                !Equals(crudo["configRevision"], autoridad.Revision))
                throw new ErrorConsultaWpf("snapshot_caducado",
                    "Cambió la autoridad local.");
            if (!Equals(crudo["result"], "ok"))
                throw new ErrorConsultaWpf(
                    ConsultorWpf.Texto(DatosWpf.Objeto(crudo, "error"), "code"),
                    "Consulta DDNS no disponible.");
            // An "ok" reply whose "data" is not an object is treated as malformed.
            return crudo["data"] as Dictionary<string, object> ??
                throw new ErrorConsultaWpf("mensaje_invalido", "Datos DDNS no válidos.");
        }
    }
}

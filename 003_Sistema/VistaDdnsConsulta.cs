using System;

namespace Renvedor.Comunicacion
{
    /// <summary>
    /// Immutable view of a DDNS query. The state is kept as serialized bytes and parsed again on
    /// every Estado call, so callers never share one mutable object.
    /// </summary>
    public sealed class VistaDdnsConsulta
    {
        public string Version { get; }
        private readonly byte[] resumen;
        public bool Disponible { get; }
        public string Error { get; }
        internal System.Collections.Generic.IReadOnlyList<FilaConsulta> Filas { get; }
        public VistaDdnsConsulta(string version, bool disponible,
            System.Collections.Generic.IDictionary<string, object> estado,
            System.Collections.Generic.IEnumerable<FilaConsulta> filas,
            string error = null)
        {
            Version = version;
            Disponible = disponible;
            Error = error;
            // Reading the bytes back at once means state that JsonEstricto cannot parse fails in
            // the constructor, not later in Estado.
            resumen = JsonEstricto.Escribir(estado);
            JsonEstricto.Leer(resumen);
            // Rows are sorted by Orden with an ordinal, culture-independent comparison. A repeated
            // Orden value throws ArgumentException.
            var ordenadas = new System.Collections.Generic.List<FilaConsulta>(
                System.Linq.Enumerable.OrderBy(filas, f => f.Orden, System.StringComparer.Ordinal));
            if (System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(
                    System.Linq.Enumerable.Select(ordenadas, f => f.Orden),
                    System.StringComparer.Ordinal)) != ordenadas.Count)
            {
                throw new ArgumentException("Concesión duplicada.");
            }
            Filas = new System.Collections.ObjectModel.ReadOnlyCollection<FilaConsulta>(ordenadas);
        }
        public object Estado() { return JsonEstricto.Leer(resumen); }
    }
    public sealed class VistaFuentesDdns
    {
        public string Version { get; }
        public string Error { get; }
        internal System.Collections.Generic.IReadOnlyList<FilaConsulta> Interfaces { get; }
        private readonly System.Collections.Generic.IDictionary<string,
            System.Collections.Generic.IReadOnlyList<FilaConsulta>> direcciones;
        public VistaFuentesDdns(string version,
            System.Collections.Generic.IEnumerable<FilaConsulta> interfaces,
            System.Collections.Generic.IDictionary<string,
                System.Collections.Generic.IEnumerable<FilaConsulta>> direcciones,
            string error = null)
        {
            Version = version;
            Error = error;
            Interfaces = new System.Collections.ObjectModel.ReadOnlyCollection<FilaConsulta>(
                System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.OrderBy(interfaces, i => i.Orden,
                        System.StringComparer.Ordinal)));
            // Keys are expected in the form "nic|familia" and are matched ordinally. Each list is
            // sorted by Orden.
            this.direcciones = System.Linq.Enumerable.ToDictionary(direcciones,
                p => p.Key, p => (System.Collections.Generic.IReadOnlyList<FilaConsulta>)
                    new System.Collections.ObjectModel.ReadOnlyCollection<FilaConsulta>(
                        System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(
                            p.Value, d => d.Orden, System.StringComparer.Ordinal))),
                System.StringComparer.Ordinal);
        }
        /// <summary>
        /// Returns null, not an empty list, when there is no entry for that nic and family.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<FilaConsulta>
            Direcciones(string nic, string familia)
        {
            System.Collections.Generic.IReadOnlyList<FilaConsulta> resultado;
            return direcciones.TryGetValue(nic + "|" + familia, out resultado) ? resultado : null;
        }
    }
    public interface IOperacionesLocales
    {
        RespuestaOperacion Atender(string operacion, System.Collections.Generic.Dictionary<string, object> carga, ActorCanal actor);
    }
}

/*
 * Keeps one recent-reading series per signal identity, keyed by category, key and tag joined with
 * NUL characters, and reconciles that set with each published view. Aplicar clears every series
 * when the agent instance or epoch changes and creates series for newly listed signals. It sends
 * enabled signals that carry an embedded recent reading through AplicarLectura and drops series
 * that are no longer listed. The CPU and RAM series given to the constructor are never removed;
 * when the catalogue lacks them they only receive a status message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvedor.InterfazWpf {
    internal sealed class CatalogoSeriesRecientesWpf {
        /// <summary>
        /// Last "instance/epoch" pair seen; it starts null and the built string is never null, so
        /// the first available view always clears every series.
        /// </summary>
        private string autoridad;
        private readonly Dictionary<string, SerieRecienteWpf> series = new Dictionary<string, SerieRecienteWpf>(StringComparer.Ordinal);
        internal CatalogoSeriesRecientesWpf(SerieRecienteWpf cpu, SerieRecienteWpf ram) {
            // Keys use the same layout Identidad builds, with an empty tag.
            series.Add("sistema\0cpu_uso\0", cpu);
            series.Add("sistema\0ram_uso\0", ram);
        }

        internal int Cantidad { get { return series.Count; } }
        internal SerieRecienteWpf Buscar(string identidad) {
            SerieRecienteWpf serie;
            // A null identity or an unknown key returns null instead of throwing.
            return identidad != null && series.TryGetValue(identidad, out serie) ? serie : null;
        }
        internal void Aplicar(VistaWpf vista) {
            if (!vista.Disponible) {
                // For an unavailable view every series gets a waiting message, and nothing is
                // cleared, added or removed.
                foreach (SerieRecienteWpf serie in series.Values) serie.Indicar("Servicio no disponible; esperando otra captura.");
                return;
            }
            string nueva = vista.Instancia + "/" + vista.Epoca;
            // Example: going from "a/1" to "a/2" clears all series before new readings land, so
            // points from the old epoch are not mixed in.
            if (autoridad != nueva) {
                foreach (SerieRecienteWpf serie in series.Values) serie.Preparar(null);
                autoridad = nueva;
            }
            HashSet<string> conocidas = new HashSet<string>(StringComparer.Ordinal);
            foreach (IReadOnlyDictionary<string, object> fila in vista.Senales) {
                string id = Identidad(fila);
                conocidas.Add(id);
                SerieRecienteWpf serie;
                if (!series.TryGetValue(id, out serie)) { serie = new SerieRecienteWpf(); series.Add(id, serie); }
                // Only a boxed boolean true enables a signal; a missing key, null or the string
                // "true" all count as disabled.
                if (!Equals(fila.ContainsKey("habilitada") ? fila["habilitada"] : null, true)) { serie.Indicar("Señal desactivada; no se recopilan datos."); continue; }
                IReadOnlyDictionary<string, object> datos = DatosWpf.Objeto(fila, "lectura_reciente");
                // AplicarLectura looks the series up again by the same identity, which succeeds
                // because it was added above if it was missing.
                if (datos.Count > 0) AplicarLectura(vista, fila, datos);
                else if (DatosWpf.Objeto(vista.Estado, "capabilities").ContainsKey("latestReadingsInSignals")) serie.Indicar("Lectura reciente todavía no disponible.");
            }
            // ToArray snapshots the keys first, because removing entries while enumerating the
            // dictionary would throw.
            foreach (string retirada in series.Keys.Where(i => !conocidas.Contains(i) && i != "sistema\0cpu_uso\0" && i != "sistema\0ram_uso\0").ToArray()) series.Remove(retirada);
            foreach (string requerida in new[] { "sistema\0cpu_uso\0", "sistema\0ram_uso\0" }) if (!conocidas.Contains(requerida)) series[requerida].Indicar("Señal no disponible en el catálogo actual.");
        }
        internal void AplicarLectura(VistaWpf vista, IReadOnlyDictionary<string, object> fila, IReadOnlyDictionary<string, object> datos) {
            string identidad = Identidad(fila);
            SerieRecienteWpf serie = Buscar(identidad);
            if (serie == null) return;
            IReadOnlyDictionary<string, object> destino = DatosWpf.Objeto(datos, "identity");
            // The reading is accepted only when its identity block rebuilds the row's identity and
            // has a tag key, and it is tagged with the same instance/epoch string Aplicar uses.
            if (destino.Count == 0 || Identidad(destino) != identidad || !destino.ContainsKey("tag")) serie.Indicar("La respuesta pertenece a otra señal.");
            else serie.Aplicar(vista.Instancia + "/" + vista.Epoca, datos);
        }
        internal static string Identidad(IReadOnlyDictionary<string, object> fila) {
            return ConsultorWpf.Texto(fila, "categoria") + "\0" + ConsultorWpf.Texto(fila, "clave") + "\0" + ConsultorWpf.Texto(fila, "tag");
        }
    }
}

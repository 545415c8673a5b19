/*
 * Builds a multiline, human-readable summary of a signal row from the metadata of its last
 * admitted observation, its period and its active error. Each field goes through Agregar, which
 * skips missing, null or unsupported values and scales byte counts and bit rates into readable
 * units. Lines come out in a fixed order as "label: value", and an empty result is replaced by a
 * fixed hint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Renvedor.InterfazWpf {
    internal static class ContextoSenalWpf {
        internal static string Describir(IReadOnlyDictionary<string, object> fila) {
            // The contexto and periodo objects are read inside this metadata, while error_activo
            // is read from the row itself.
            IReadOnlyDictionary<string, object> muestra = DatosWpf.Objeto(DatosWpf.Objeto(fila, "ultima_observacion_admitida"), "metadatos");
            IReadOnlyDictionary<string, object> contexto = DatosWpf.Objeto(muestra, "contexto");
            StringBuilder texto = new StringBuilder();
            Agregar(texto, contexto, "cores_fisicos", "Núcleos físicos");
            Agregar(texto, contexto, "procesadores_logicos", "Procesadores lógicos");
            Agregar(texto, contexto, "unidad", "Unidad");
            Agregar(texto, contexto, "etiqueta", "Etiqueta");
            Agregar(texto, contexto, "total_bytes", "Capacidad total", true);
            Agregar(texto, contexto, "usado_bytes", "Espacio usado", true);
            Agregar(texto, contexto, "usada_media_bytes", "Memoria usada media", true);
            Agregar(texto, contexto, "velocidad_bps", "Velocidad de enlace", false, true);
            Agregar(texto, contexto, "velocidad_minima_bps", "Enlace mínimo del periodo", false, true);
            Agregar(texto, contexto, "velocidad_maxima_bps", "Enlace máximo del periodo", false, true);
            Agregar(texto, contexto, "octetos_periodo", "Tráfico del periodo", true);
            IReadOnlyDictionary<string, object> periodo = DatosWpf.Objeto(muestra, "periodo");
            Agregar(texto, periodo, "duracion_s", "Periodo real (s)");
            Agregar(texto, muestra, "detalle", "Detalle de la medición");
            Agregar(texto, fila, "error_activo", "Error actual");
            // TrimEnd removes the line break left by the last AppendLine.
            return texto.Length == 0 ? "Este registro no tiene información adicional resumida. Puedes consultar sus datos técnicos." : texto.ToString().TrimEnd();
        }
        private static void Agregar(StringBuilder texto, IReadOnlyDictionary<string, object> datos, string campo, string etiqueta, bool bytes = false, bool bits = false) {
            object valor;
            // A missing or null field adds no line at all.
            if (!datos.TryGetValue(campo, out valor) || valor == null) return;
            string resto = Convert.ToString(valor, CultureInfo.CurrentCulture);
            decimal numero;
            // Only strings, booleans and the four numeric types accepted by Numero are shown, so
            // nested objects or floats are skipped.
            if (!(valor is string) && !(valor is bool) && !Numero(valor, out numero)) return;
            if (bytes || bits) {
                decimal original;
                // Scaled fields must be numeric and non-negative, so a string or a negative count
                // is dropped instead of being shown raw.
                if (!Numero(valor, out original) || original < 0) return;
                // Bytes use powers of 1024 and bits powers of 1000; 1,572,864 bytes is at least
                // 1,048,576, so the unit is MiB and the text is "1.5 MiB", while 2,500,000,000
                // bits gives "2.5 Gbit/s".
                decimal unidad = bytes
                    ? original >= 1024m * 1024 * 1024 ? 1024m * 1024 * 1024 : original >= 1024 * 1024 ? 1024 * 1024 : original >= 1024 ? 1024 : 1m
                    : original >= 1000m * 1000 * 1000 ? 1000m * 1000 * 1000 : original >= 1000 * 1000 ? 1000 * 1000 : original >= 1000 ? 1000 : 1m;
                string sufijo = bytes ? (unidad == 1024m * 1024 * 1024 ? "GiB" : unidad == 1024m * 1024 ? "MiB" : unidad == 1024 ? "KiB" : "B")
                    : (unidad == 1000m * 1000 * 1000 ? "Gbit/s" : unidad == 1000 * 1000 ? "Mbit/s" : unidad == 1000 ? "kbit/s" : "bit/s");
                numero = original / unidad;
                // "0.##" keeps at most two decimals and drops trailing zeros, and the decimal
                // separator follows the current culture.
                resto = numero.ToString("0.##", CultureInfo.CurrentCulture) + " " + sufijo;
            }
            texto.AppendLine(etiqueta + ": " + resto);
        }
        internal static bool Numero(object valor, out decimal numero) {
            numero = 0;
            // Only decimal, int, long and double count; float, short, byte and other types return
            // false.
            if (!(valor is decimal || valor is int || valor is long || valor is double)) return false;
            // A double outside the decimal range, or NaN, makes Convert.ToDecimal throw
            // OverflowException, which is reported as false.
            try { numero = Convert.ToDecimal(valor, CultureInfo.InvariantCulture); return true; }
            catch (OverflowException) { return false; }
        }
    }
}

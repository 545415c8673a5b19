/*
 * Implements a strict, size-limited JSON codec over plain .NET objects, plus the immutable reply
 * record that operations return. Leer decodes UTF-8 without fallback, rejects a leading byte order
 * mark and passes the text to the private recursive-descent Lector. Lector yields Dictionary,
 * List, String, Boolean, null, Int64, Decimal or Double values. Escribir writes dictionaries,
 * lists, strings and numeric primitives as compact JSON text and encodes it back to UTF-8. Both
 * directions cap nesting at 16 containers and turn every rejection into the same mensaje_invalido
 * protocol error, so callers see one failure kind whatever the cause.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Renvedor.Comunicacion
{
    public static class JsonEstricto
    {
        /// <summary>
        /// The encoder writes no BOM and throws on invalid bytes or lone surrogates. Leer and
        /// Escribir catch those exceptions and translate them into Invalido.
        /// </summary>
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Maximum accepted input size in bytes (256 KiB). Only Leer enforces it.
        /// </summary>
        public const Int32 LimiteBytes = 262144;

        public static Object Leer(Byte[] bytes)
        {
            // Null, empty or oversized input is rejected before any decoding, and invalid UTF-8
            // surfaces as DecoderFallbackException, which also becomes Invalido.
            if (bytes == null || bytes.Length < 1 || bytes.Length > LimiteBytes) { throw Invalido(); }
            try
            {
                String texto = Utf8.GetString(bytes);
                // A U+FEFF at the start is a byte order mark, which strict input refuses.
                // Non-empty bytes that decode without error yield at least one char, so this index
                // is in range.
                if (texto[0] == 0xFEFF) { throw Invalido(); }
                return new Lector(texto).Completar();
            }
            catch (DecoderFallbackException) { throw Invalido(); }
        }

        public static Byte[] Escribir(Object valor)
        {
            StringBuilder salida = new StringBuilder();
            EscribirValor(salida, valor, 0);
            try { return Utf8.GetBytes(salida.ToString()); }
            catch (EncoderFallbackException) { throw Invalido(); }
        }

        /// <summary>
        /// Deep-copies by serializing and reparsing, so the copy shares no containers with the
        /// input. Its numbers come back as Int64, Decimal or Double: an Int32 5, for example,
        /// returns as Int64 5. Values Escribir rejects, or output over LimiteBytes, throw Invalido.
        /// </summary>
        internal static Dictionary<String, Object> CopiarObjeto(IDictionary<String, Object> valor)
        {
            return (Dictionary<String, Object>)Leer(Escribir(valor));
        }

        /// <summary>
        /// Builds a new error object on each call; every rejection in this codec goes through here.
        /// </summary>
        internal static ErrorProtocolo Invalido()
        {
            return new ErrorProtocolo("mensaje_invalido", "El mensaje no cumple el formato JSON permitido.");
        }

        /// <summary>
        /// Recursive writer in which nivel counts the enclosing containers. Containers are allowed
        /// at levels 0 to 15 and scalars up to 16, matching the reader's limit of 16 nested
        /// containers.
        /// </summary>
        private static void EscribirValor(StringBuilder salida, Object valor, Int32 nivel)
        {
            if (nivel > 16) { throw Invalido(); }
            if (valor == null) { salida.Append("null"); return; }
            if (valor is String) { EscribirTexto(salida, (String)valor); return; }
            if (valor is Boolean) { salida.Append((Boolean)valor ? "true" : "false"); return; }
            // Only string-keyed dictionaries count as objects. Any type not matched below, such as
            // Char, SByte or UInt16, falls through to the final rejection.
            IDictionary<String, Object> objeto = valor as IDictionary<String, Object>;
            if (nivel >= 16 && (objeto != null || valor is IList)) { throw Invalido(); }
            if (objeto != null)
            {
                salida.Append('{');
                Boolean primero = true;
                foreach (KeyValuePair<String, Object> par in objeto)
                {
                    if (!primero) { salida.Append(','); }
                    primero = false;
                    EscribirTexto(salida, par.Key);
                    salida.Append(':');
                    EscribirValor(salida, par.Value, nivel + 1);
                }
                salida.Append('}');
                return;
            }
            if (valor is IList)
            {
                salida.Append('[');
                Boolean primero = true;
                foreach (Object elemento in (IList)valor)
                {
                    if (!primero) { salida.Append(','); }
                    primero = false;
                    EscribirValor(salida, elemento, nivel + 1);
                }
                salida.Append(']');
                return;
            }
            if (valor is Byte || valor is Int16 || valor is Int32 || valor is Int64 ||
                valor is UInt32 || valor is UInt64 || valor is Decimal || valor is Double || valor is Single)
            {
                // The invariant culture keeps the decimal separator a dot. NaN and infinities have
                // no JSON form and are rejected.
                String texto = Convert.ToString(valor, CultureInfo.InvariantCulture);
                if (texto == "NaN" || texto.Contains("Infinity")) { throw Invalido(); }
                salida.Append(texto);
                return;
            }
            throw Invalido();
        }

        private static void EscribirTexto(StringBuilder salida, String texto)
        {
            if (texto == null) { throw Invalido(); }
            salida.Append('"');
            foreach (Char c in texto)
            {
                if (c == '"' || c == '\\') { salida.Append('\\').Append(c); }
                else if (c < 0x20) { salida.Append("\\u").Append(((Int32)c).ToString("x4", CultureInfo.InvariantCulture)); }
                else { salida.Append(c); }
            }
            salida.Append('"');
        }

        /// <summary>
        /// Single-use recursive-descent parser. indice is its only mutable state and always points
        /// at the next unread char.
        /// </summary>
        private sealed class Lector
        {
            private readonly String texto;
            private Int32 indice;

            internal Lector(String texto) { this.texto = texto; }

            /// <summary>
            /// Parses one value, then requires that only whitespace remains, so input such as '1 2'
            /// or '{} x' is rejected.
            /// </summary>
            internal Object Completar()
            {
                Object valor = Valor(0);
                Espacios();
                if (indice != texto.Length) { throw Invalido(); }
                return valor;
            }

            private void Espacios()
            {
                // Only the four JSON whitespace characters are skipped.
                while (indice < texto.Length && (texto[indice] == ' ' || texto[indice] == '\r' || texto[indice] == '\n' || texto[indice] == '\t'))
                {
                    indice++;
                }
            }

            /// <summary>
            /// Skips whitespace and consumes caracter only if it is next. It never throws, so the
            /// caller decides what a mismatch means.
            /// </summary>
            private Boolean Tomar(Char caracter)
            {
                Espacios();
                if (indice < texto.Length && texto[indice] == caracter) { indice++; return true; }
                return false;
            }

            /// <summary>
            /// Dispatches on the first non-space char. profundidad is the number of containers
            /// already open, so a seventeenth nested container is rejected. Anything that does not
            /// start a container, string or literal goes to Numero, which rejects it if it is not a
            /// number.
            /// </summary>
            private Object Valor(Int32 profundidad)
            {
                Espacios();
                if (indice >= texto.Length) { throw Invalido(); }
                Char c = texto[indice];
                if (c == '{' || c == '[')
                {
                    if (profundidad >= 16) { throw Invalido(); }
                    indice++;
                    if (c == '{')
                    {
                        // Keys are compared ordinally, and a repeated key is rejected rather than
                        // overwritten.
                        Dictionary<String, Object> resultado = new Dictionary<String, Object>(StringComparer.Ordinal);
                        if (Tomar('}')) { return resultado; }
                        // After a comma the loop demands another key, so a trailing comma before
                        // the closing brace fails inside Texto.
                        do
                        {
                            Espacios();
                            String clave = Texto();
                            if (!Tomar(':') || resultado.ContainsKey(clave)) { throw Invalido(); }
                            resultado.Add(clave, Valor(profundidad + 1));
                            if (Tomar('}')) { return resultado; }
                        } while (Tomar(','));
                        throw Invalido();
                    }
                    // Arrays use the same loop. With a trailing comma, Valor sees ']' and Numero
                    // rejects it.
                    List<Object> lista = new List<Object>();
                    if (Tomar(']')) { return lista; }
                    do
                    {
                        lista.Add(Valor(profundidad + 1));
                        if (Tomar(']')) { return lista; }
                    } while (Tomar(','));
                    throw Invalido();
                }
                if (c == '"') { return Texto(); }
                if (c == 't') { Literal("true"); return true; }
                if (c == 'f') { Literal("false"); return false; }
                if (c == 'n') { Literal("null"); return null; }
                return Numero();
            }

            private String Texto()
            {
                if (indice >= texto.Length || texto[indice++] != '"') { throw Invalido(); }
                StringBuilder salida = new StringBuilder();
                Boolean cerrado = false;
                while (indice < texto.Length)
                {
                    Char c = texto[indice++];
                    if (c == '"') { cerrado = true; break; }
                    if (c < 0x20) { throw Invalido(); }
                    if (c == '\\')
                    {
                        if (indice >= texto.Length) { throw Invalido(); }
                        Char escape = texto[indice++];
                        if (escape == '"') { c = '"'; }
                        else if (escape == '\\') { c = '\\'; }
                        else if (escape == '/') { c = '/'; }
                        else if (escape == 'b') { c = '\b'; }
                        else if (escape == 'f') { c = '\f'; }
                        else if (escape == 'n') { c = '\n'; }
                        else if (escape == 'r') { c = '\r'; }
                        else if (escape == 't') { c = '\t'; }
                        else if (escape == 'u')
                        {
                            Int32 codigo;
                            if (indice + 4 > texto.Length || !Int32.TryParse(texto.Substring(indice, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out codigo))
                            {
                                throw Invalido();
                            }
                            c = (Char)codigo;
                            indice += 4;
                        }
                        else { throw Invalido(); }
                    }
                    salida.Append(c);
                }
                if (!cerrado) { throw Invalido(); }
                // Escapes can produce surrogates that the UTF-8 decoder never checked, so the
                // result is scanned for pairing. Each high surrogate must be followed by a low
                // one, and no low surrogate may stand alone.
                String resultado = salida.ToString();
                for (Int32 i = 0; i < resultado.Length; i++)
                {
                    if (Char.IsHighSurrogate(resultado[i]))
                    {
                        i++;
                        if (i >= resultado.Length || !Char.IsLowSurrogate(resultado[i])) { throw Invalido(); }
                    }
                    else if (Char.IsLowSurrogate(resultado[i]))
                    {
                        throw Invalido();
                    }
                }
                return resultado;
            }

            private void Literal(String literal)
            {
                // Matches the whole keyword case-sensitively. Trailing letters, as in 'truex', are
                // left for the caller, which then fails.
                if (indice + literal.Length > texto.Length || texto.Substring(indice, literal.Length) != literal)
                {
                    throw Invalido();
                }
                indice += literal.Length;
            }

            private Object Numero()
            {
                // Follows the JSON number grammar: an optional minus, then a lone 0 or a digit run
                // starting with 1 to 9, then an optional fraction and exponent that each need at
                // least one digit. '01' stops after the 0 and is rejected by the caller; '+1',
                // '1.' and '1e' are rejected here.
                Int32 inicio = indice;
                if (indice < texto.Length && texto[indice] == '-') { indice++; }
                if (indice >= texto.Length) { throw Invalido(); }
                if (texto[indice] == '0') { indice++; }
                else if (texto[indice] >= '1' && texto[indice] <= '9') { while (indice < texto.Length && Digito(texto[indice])) { indice++; } }
                else { throw Invalido(); }
                Boolean entero = true;
                if (indice < texto.Length && texto[indice] == '.')
                {
                    entero = false;
                    indice++;
                    Int32 inicioDecimal = indice;
                    while (indice < texto.Length && Digito(texto[indice])) { indice++; }
                    if (inicioDecimal == indice) { throw Invalido(); }
                }
                if (indice < texto.Length && (texto[indice] == 'e' || texto[indice] == 'E'))
                {
                    entero = false;
                    indice++;
                    if (indice < texto.Length && (texto[indice] == '+' || texto[indice] == '-')) { indice++; }
                    Int32 inicioExponente = indice;
                    while (indice < texto.Length && Digito(texto[indice])) { indice++; }
                    if (inicioExponente == indice) { throw Invalido(); }
                }
                String forma = texto.Substring(inicio, indice - inicio);
                Int64 entero64;
                // Plain integers that fit become Int64. '9223372036854775808' overflows Int64 and
                // falls through to Decimal.
                if (entero && Int64.TryParse(forma, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out entero64)) { return entero64; }
                Decimal decimalValor;
                // Decimal keeps exact digits for fractions such as 0.1. A zero decimal is kept
                // only when the double reading is also zero, so text whose decimal reading is zero
                // but whose double reading is not is returned as a Double.
                if (Decimal.TryParse(forma, NumberStyles.Float, CultureInfo.InvariantCulture, out decimalValor)
                    && (decimalValor != 0m || Double.Parse(forma, NumberStyles.Float, CultureInfo.InvariantCulture) == 0d)) { return decimalValor; }
                Double doble;
                // Last resort for values outside the Decimal range, such as 1e300. Infinite or NaN
                // results, as from 1e400, are rejected.
                if (Double.TryParse(forma, NumberStyles.Float, CultureInfo.InvariantCulture, out doble) && !Double.IsInfinity(doble) && !Double.IsNaN(doble))
                {
                    return doble;
                }
                throw Invalido();
            }

            private static Boolean Digito(Char caracter) { return caracter >= '0' && caracter <= '9'; }
        }
    }

    /// <summary>
    /// Immutable reply record in which every field except Resultado is optional and defaults to
    /// null.
    /// </summary>
    public sealed class RespuestaOperacion
    {
        public RespuestaOperacion(String resultado, Object datos = null, String codigo = null, String mensaje = null,
            String epoca = null, String revision = null, Object campos = null)
        {
            Resultado = resultado;
            Datos = datos;
            Codigo = codigo;
            Mensaje = mensaje;
            Epoca = epoca;
            Revision = revision;
            Campos = campos;
        }
        public String Resultado { get; }
        public Object Datos { get; }
        public String Codigo { get; }
        public String Mensaje { get; }
        public String Epoca { get; }
        public String Revision { get; }
        public Object Campos { get; }
    }
}

/*
 * Provides text rules shared by the contracts: counting Unicode code points while rejecting broken
 * surrogate pairs, normalizing drive letters and interface aliases, and deriving interface tags.
 * CrearTagNic relies on NormalizarAliasNic, which relies on the code-point counter.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Renvedor.Contratos {
    public static class TextoContractual {
        /// <summary>
        /// Counts a valid surrogate pair as one and every other char as one; for example, "a"
        /// followed by one astral character has Length 3 but returns 2. A lone or reversed
        /// surrogate throws.
        /// </summary>
        public static int ContarPuntosDeCodigo(string texto) {
            if (texto == null) throw new ArgumentNullException("texto");
            int c = 0;
            for (int i = 0; i < texto.Length; i++) {
                if (char.IsHighSurrogate(texto[i])) {
                    if (i + 1 >= texto.Length || !char.IsLowSurrogate(texto[i + 1]))
                        throw new ArgumentException("El texto contiene un sustituto Unicode incompleto.", "texto");
                    i++;
                    c++;
                    continue;
                }
                if (char.IsLowSurrogate(texto[i]))
                    throw new ArgumentException("El texto contiene un sustituto Unicode aislado.", "texto");
                c++;
            }
            return c;
        }

        public static string NormalizarUnidad(string unidad) {
            // Accepts only an ASCII letter followed by a colon: "d:" becomes "D:", while "D:\" or
            // "1:" throw.
            if (unidad == null || unidad.Length != 2 || unidad[1] != ':' ||
                (unidad[0] < 'a' || unidad[0] > 'z') && (unidad[0] < 'A' || unidad[0] > 'Z'))
                throw new ArgumentException("Se requiere una letra de unidad seguida de dos puntos.", "unidad");
            return char.ToUpperInvariant(unidad[0]) + ":";
        }

        public static string NormalizarAliasNic(string alias) {
            // The count is zero only for an empty string, and broken surrogates throw here before
            // normalization.
            if (alias == null || ContarPuntosDeCodigo(alias) == 0)
                throw new ArgumentException("Se requiere el alias de la interfaz.", "alias");
            return alias.Normalize(NormalizationForm.FormC);
        }

        public static string CrearTagNic(string alias) {
            string normalizado = NormalizarAliasNic(alias);
            // Aliases of up to 128 code points that do not start with the hash prefix are used as
            // they are. Longer ones, or ones carrying the prefix, become the prefix plus 64 hex
            // digits of their UTF-8 SHA-256, so a real alias can never pass for a hashed tag.
            if (ContarPuntosDeCodigo(normalizado) <= 128 && !normalizado.StartsWith("~nic-sha256:", StringComparison.Ordinal))
                return normalizado;
            using (SHA256 sha256 = SHA256.Create()) {
                byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(normalizado));
                return "~nic-sha256:" + BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}

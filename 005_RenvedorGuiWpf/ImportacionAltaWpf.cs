using System;
using System.Collections.Generic;
using System.IO;
using Renvedor.Comunicacion;

namespace Renvedor.InterfazWpf
{
    /// <summary>Archivo de alta del agente: un objeto JSON con exactamente url, guid y secreto, los tres
    /// texto. Solo se lee; validar y guardar la conexión sigue siendo cosa del editor y del servicio.</summary>
    internal static class ImportacionAltaWpf
    {
        internal static Dictionary<string, object> Leer(string ruta)
        {
            // The size is checked before reading, so an oversized file is never loaded. The limit
            // is the same one the JSON reader enforces.
            if (new FileInfo(ruta).Length > JsonEstricto.LimiteBytes)
            {
                throw new ArgumentException("El archivo de alta es demasiado grande.");
            }
            byte[] bytes = File.ReadAllBytes(ruta);
            try
            {
                Dictionary<string, object> alta = JsonEstricto.Leer(bytes) as Dictionary<string, object>;
                // Exactly three keys: even with url, guid and secreto present, any extra key
                // rejects the file.
                if (alta == null || alta.Count != 3 || !(Valor(alta, "url") is string) ||
                    !(Valor(alta, "guid") is string) || !(Valor(alta, "secreto") is string))
                {
                    // Empties the parsed dictionary so a rejected file's secret does not stay in
                    // it.
                    alta?.Clear();
                    throw new ArgumentException("El archivo de alta debe contener url, guid y secreto.");
                }
                return alta;
            }
            finally
            {
                // Raw bytes are zeroed on every path. The returned dictionary still holds the
                // secret, and the caller owns it.
                Array.Clear(bytes, 0, bytes.Length);
            }
        }

        private static object Valor(Dictionary<string, object> alta, string campo)
        {
            object valor;
            return alta.TryGetValue(campo, out valor) ? valor : null;
        }
    }
}

/*
 * Builds a name-sorted list of the assemblies loaded from disk into the current application
 * domain. Each entry records the name, assembly and file versions, path, GAC flag and a SHA-256 of
 * the file. A separate quick check confirms that Memory<byte> works.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace Renvedor.InterfazWpf {
    /// <summary>Ficha que describe un ensamblado cargado por la GUI.</summary>
    internal sealed class FichaEnsamblado {
        public string Nombre { get; private set; }
        public string Version { get; private set; }
        public string VersionArchivo { get; private set; }
        public string Ruta { get; private set; }
        public string Huella { get; private set; }
        public bool Global { get; private set; }

        internal FichaEnsamblado(Assembly ensamblado) {
            Nombre = ensamblado.GetName().Name;
            Version = ensamblado.GetName().Version.ToString();
            VersionArchivo = FileVersionInfo.GetVersionInfo(ensamblado.Location).FileVersion;
            Ruta = ensamblado.Location;
            Global = ensamblado.GlobalAssemblyCache;
            // The hash covers the file at Location and is written as lowercase hex without dashes,
            // so bytes 0xAB, 0x01 become "ab01".
            using (FileStream archivo = File.OpenRead(Ruta))
            using (SHA256 sha256 = SHA256.Create()) Huella = BitConverter.ToString(sha256.ComputeHash(archivo)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>Comprueba dependencias presentes en la aplicacion y cargadas en memoria.</summary>
    internal static class DiagnosticoDependencias {
        internal static void ComprobarMemoria() {
            // Reads back index 2 of a known array; any failure to load or use the type shows up as
            // an exception here.
            Memory<byte> memoria = new Memory<byte>(new byte[] { 1, 2, 3, 4 });
            if (memoria.Span[2] != 3) throw new InvalidOperationException("La dependencia de memoria no funciona.");
        }
        internal static IList<FichaEnsamblado> Obtener() {
            List<FichaEnsamblado> fichas = new List<FichaEnsamblado>();
            // Dynamic assemblies and those without a file location are skipped, since each entry
            // opens the file to hash it.
            foreach (Assembly ensamblado in AppDomain.CurrentDomain.GetAssemblies()) if (!ensamblado.IsDynamic && !string.IsNullOrEmpty(ensamblado.Location)) fichas.Add(new FichaEnsamblado(ensamblado));
            // Ordinal comparison keeps the order independent of culture, with uppercase names
            // before lowercase ones.
            fichas.Sort(CompararNombres);
            return fichas;
        }
        private static int CompararNombres(FichaEnsamblado izquierda, FichaEnsamblado derecha) { return string.Compare(izquierda.Nombre, derecha.Nombre, StringComparison.Ordinal); }
    }
}

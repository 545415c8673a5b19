// Stand-in for the Windows host (stubs/windows), compiled in place of 002's ContadorActividad.cs when not building for Windows.
// The disk's activity over Linux's /proc/diskstats: a raw sample holds the milliseconds the disk spent doing I/O
// (io_ticks) as the first value and a monotonic millisecond clock as the second; the interval value is the busy share
// 100 * Δio_ticks / Δms, the same quantity as 100 - "% Idle Time" of \PhysicalDisk.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Renvedor.Servicio
{
    internal sealed class ContadorActividad : IDisposable
    {
        private readonly string nombre;
        private Muestra ultima, penultima;
        internal string Ruta { get; }
        internal Guid Generacion { get; } = Guid.NewGuid();

        [StructLayout(LayoutKind.Sequential)] internal struct FechaNativa { internal uint Baja; internal uint Alta; }
        [StructLayout(LayoutKind.Sequential, Pack = 8)] internal struct Muestra { internal uint Estado; internal FechaNativa Fecha; internal long Primero; internal long Segundo; internal uint Multiplicidad; }

        internal ContadorActividad(uint disco)
        {
            string[] discos;
            try { discos = AsociacionVolumen.Discos(); }
            catch (IOException error) { throw new InvalidOperationException("contador_no_disponible: " + error.Message); }
            if (disco >= discos.Length) throw new InvalidOperationException("topologia_no_soportada: instancia no unívoca");
            nombre = discos[disco];
            Ruta = "/proc/diskstats(" + disco.ToString(CultureInfo.InvariantCulture) + " " + nombre + ")/io_ticks";
            Leer();
        }

        internal Muestra Capturar(out uint tipo)
        {
            tipo = 0x20570500u;
            penultima = ultima;
            ultima = new Muestra { Primero = Leer(), Segundo = Stopwatch.GetTimestamp() * 1000L / Stopwatch.Frequency, Multiplicidad = 1 };
            long ahora = DateTime.UtcNow.ToFileTimeUtc();
            ultima.Fecha = new FechaNativa { Baja = unchecked((uint)ahora), Alta = (uint)(ahora >> 32) };
            return ultima;
        }

        internal decimal Calcular(Muestra anterior, Muestra actual)
        {
            if (actual.Primero < anterior.Primero || actual.Segundo <= anterior.Segundo)
                throw new InvalidOperationException("lectura_inconsistente: acumuladores reiniciados");
            return (decimal)Porcentaje(100d * (actual.Primero - anterior.Primero) / (actual.Segundo - anterior.Segundo));
        }

        internal decimal ReferenciaUltimoIntervalo()
        {
            if (penultima.Segundo == 0) throw new InvalidOperationException("contador_no_disponible: sin intervalo previo");
            return Calcular(penultima, ultima);
        }

        internal static double Porcentaje(double valor) => double.IsNaN(valor) || double.IsInfinity(valor) || valor < -.01 || valor > 100.01
            ? throw new InvalidOperationException("lectura_inconsistente: porcentaje " + valor.ToString("R", CultureInfo.InvariantCulture))
            : Math.Max(0, Math.Min(100, valor));

        /// <summary>io_ticks (campo 13 de /proc/diskstats) del disco.</summary>
        private long Leer()
        {
            try
            {
                foreach (string linea in File.ReadLines("/proc/diskstats"))
                {
                    string[] campos = linea.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (campos.Length > 12 && campos[2] == nombre) return long.Parse(campos[12], CultureInfo.InvariantCulture);
                }
            }
            catch (IOException error) { throw new InvalidOperationException("contador_no_disponible: " + error.Message); }
            throw new InvalidOperationException("contador_no_disponible: " + nombre + " no figura en /proc/diskstats");
        }

        public void Dispose() { }
    }
}

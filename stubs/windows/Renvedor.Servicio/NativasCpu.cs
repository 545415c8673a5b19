// Stand-in for the Windows host (stubs/windows), compiled in place of 002's NativasCpu.cs when not building for Windows.
// The PDH calls of the global CPU counter over Linux's /proc/stat: a raw sample holds the idle jiffies (idle + iowait)
// as the first value and all jiffies as the second, the shape of "% Processor Time" (PERF_100NSEC_TIMER_INV), so the
// interval value is 100 * (1 - Δidle / Δtotal). The topology is read from /sys/devices/system/cpu.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Renvedor.Servicio;

/// <summary>Contador CPU global, con la forma de PDH, leído de /proc/stat.</summary>
internal static class NativasCpu
{
    private const uint TipoTemporizadorInverso = 0x21510500u, SinObjeto = 0xC0000BB8u, SinDatos = 0x800007D5u, DatosInvalidos = 0xC0000BC6u;
    private static readonly object puerta = new object();
    private static readonly Dictionary<IntPtr, Muestra[]> consultas = new Dictionary<IntPtr, Muestra[]>();
    private static long siguiente;

    /// <summary>
    /// Fuente and usuario are ignored, so this stub always reads live /proc/stat data, while PDH
    /// reads a log file when a data source is given.
    /// </summary>
    internal static uint PdhOpenQueryW(IntPtr fuente, UIntPtr usuario, out IntPtr consulta)
    {
        lock (puerta) { consulta = new IntPtr(++siguiente); consultas.Add(consulta, new Muestra[2]); }
        return 0u;
    }

    /// <summary>
    /// Only FuenteCpuWindows.Ruta is accepted, and the counter handle is the query handle itself,
    /// so a query holds one counter; PDH accepts any valid counter path.
    /// </summary>
    internal static uint PdhAddEnglishCounterW(IntPtr consulta, string ruta, UIntPtr usuario, out IntPtr contador)
    {
        contador = IntPtr.Zero;
        lock (puerta) if (!consultas.ContainsKey(consulta) || ruta != FuenteCpuWindows.Ruta) return SinObjeto;
        contador = consulta;
        return 0u;
    }

    internal static uint PdhCollectQueryData(IntPtr consulta)
    {
        string linea;
        try { linea = File.ReadLines("/proc/stat").FirstOrDefault(l => l.StartsWith("cpu ", StringComparison.Ordinal)); }
        catch (IOException) { return SinDatos; }
        if (linea == null) return SinDatos;
        long[] campos = linea.Substring(4).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Take(8).Select(long.Parse).ToArray();
        if (campos.Length < 5) return SinDatos;
        long ahora = DateTime.UtcNow.ToFileTimeUtc();
        var muestra = new Muestra { Primero = campos[3] + campos[4], Segundo = campos.Sum(), FechaBaja = unchecked((uint)ahora), FechaAlta = (uint)(ahora >> 32), Multiplicidad = 1 };
        lock (puerta)
        {
            if (!consultas.TryGetValue(consulta, out Muestra[] par)) return SinObjeto;
            par[0] = par[1]; par[1] = muestra;
        }
        return 0u;
    }

    internal static uint PdhGetRawCounterValue(IntPtr contador, out uint tipo, out Muestra muestra)
    {
        tipo = TipoTemporizadorInverso; muestra = default;
        lock (puerta)
        {
            if (!consultas.TryGetValue(contador, out Muestra[] par)) return SinObjeto;
            if (par[1].Segundo == 0) return SinDatos;
            muestra = par[1];
        }
        return 0u;
    }

    internal static uint PdhCalculateCounterFromRawValue(IntPtr contador, uint formato, ref Muestra actual, ref Muestra anterior, out Resultado resultado)
    {
        resultado = default;
        long tiempo = actual.Segundo - anterior.Segundo;
        if (tiempo <= 0 || actual.Primero < anterior.Primero) { resultado.Estado = DatosInvalidos; return DatosInvalidos; }
        resultado.Valor = 100d * (1d - (double)(actual.Primero - anterior.Primero) / tiempo);
        return 0u;
    }

    internal static uint PdhGetFormattedCounterValue(IntPtr contador, uint formato, out uint tipo, out Resultado resultado)
    {
        tipo = TipoTemporizadorInverso; resultado = default;
        Muestra[] par;
        lock (puerta)
        {
            if (!consultas.TryGetValue(contador, out Muestra[] vigente)) return SinObjeto;
            par = (Muestra[])vigente.Clone();
        }
        return PdhCalculateCounterFromRawValue(contador, formato, ref par[1], ref par[0], out resultado);
    }

    internal static uint PdhCloseQuery(IntPtr consulta)
    {
        lock (puerta) return consultas.Remove(consulta) ? 0u : SinObjeto;
    }

    /// <summary>PDH_RAW_COUNTER.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct Muestra { internal uint Estado; internal uint FechaBaja; internal uint FechaAlta; internal long Primero; internal long Segundo; internal uint Multiplicidad; }

    /// <summary>PDH_FMT_COUNTERVALUE con formato double.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    internal struct Resultado { [FieldOffset(0)] internal uint Estado; [FieldOffset(8)] internal double Valor; }
}

/// <summary>Lectura de los núcleos físicos y procesadores lógicos activos, en grupos de 64 como los de Windows (los datos, en TopologiaCpu.cs).</summary>
internal sealed partial class TopologiaCpu
{
    /// <summary>Lee la topología; Win32Exception si Linux no la ofrece, InvalidOperationException si es incoherente.</summary>
    internal static TopologiaCpu Leer()
    {
        string[] logicos;
        var nucleos = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            logicos = Directory.GetDirectories("/sys/devices/system/cpu", "cpu*")
                .Where(d => Path.GetFileName(d).Substring(3).All(char.IsDigit) && Directory.Exists(Path.Combine(d, "topology"))).ToArray();
            foreach (string cpu in logicos)
                nucleos.Add(File.ReadAllText(Path.Combine(cpu, "topology", "physical_package_id")).Trim() + ":"
                    + File.ReadAllText(Path.Combine(cpu, "topology", "core_id")).Trim());
        }
        catch (UnauthorizedAccessException) { throw new Win32Exception(5); }
        catch (IOException) { throw new Win32Exception(2); }
        var grupos = new uint[(logicos.Length + 63) / 64];
        for (int i = 0; i < grupos.Length; i++) grupos[i] = (uint)Math.Min(64, logicos.Length - i * 64);
        var topologia = new TopologiaCpu((uint)nucleos.Count, grupos);
        if (nucleos.Count == 0 || topologia.ProcesadoresLogicos < nucleos.Count) throw new InvalidOperationException("Topología CPU incoherente.");
        return topologia;
    }
}

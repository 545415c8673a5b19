using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Renvedor.Servicio;

/// <summary>Declaraciones PDH del contador CPU global.</summary>
internal static class NativasCpu
{
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] internal static extern uint PdhOpenQueryW(IntPtr fuente, UIntPtr usuario, out IntPtr consulta);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] internal static extern uint PdhAddEnglishCounterW(IntPtr consulta, string ruta, UIntPtr usuario, out IntPtr contador);
    [DllImport("pdh.dll")] internal static extern uint PdhCollectQueryData(IntPtr consulta);
    [DllImport("pdh.dll")] internal static extern uint PdhGetRawCounterValue(IntPtr contador, out uint tipo, out Muestra muestra);
    [DllImport("pdh.dll")] internal static extern uint PdhCalculateCounterFromRawValue(IntPtr contador, uint formato, ref Muestra actual, ref Muestra anterior, out Resultado resultado);
    [DllImport("pdh.dll")] internal static extern uint PdhGetFormattedCounterValue(IntPtr contador, uint formato, out uint tipo, out Resultado resultado);
    [DllImport("pdh.dll")] internal static extern uint PdhCloseQuery(IntPtr consulta);

    /// <summary>PDH_RAW_COUNTER.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    internal struct Muestra { internal uint Estado; internal uint FechaBaja; internal uint FechaAlta; internal long Primero; internal long Segundo; internal uint Multiplicidad; }

    /// <summary>PDH_FMT_COUNTERVALUE con formato double.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    internal struct Resultado { [FieldOffset(0)] internal uint Estado; [FieldOffset(8)] internal double Valor; }
}

/// <summary>Lectura de los núcleos físicos y procesadores lógicos activos por grupo de procesadores de Windows (los datos, en TopologiaCpu.cs).</summary>
internal sealed partial class TopologiaCpu
{
    private const int RelacionNucleo = 0, RelacionGrupo = 4, ErrorBufferInsuficiente = 122;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relacion, IntPtr buffer, ref uint longitud);

    /// <summary>Lee la topología; Win32Exception si Windows falla, InvalidOperationException si es incoherente.</summary>
    internal static TopologiaCpu Leer()
    {
        uint cores = 0;
        byte[] nucleos = Consultar(RelacionNucleo);
        // Each entry starts with its relationship (int at 0) and its size (uint at 4). The loop
        // steps by that size and counts core entries.
        for (int o = 0; o < nucleos.Length; o += Entrada(nucleos, o))
            if (BitConverter.ToInt32(nucleos, o) == RelacionNucleo) cores++;
        byte[] datos = Consultar(RelacionGrupo);
        if (datos.Length < 12 || BitConverter.ToInt32(datos, 0) != RelacionGrupo) throw new InvalidOperationException("Falta la relación de grupos.");
        // ActiveGroupCount, the WORD at offset 10 of the single group entry.
        var grupos = new uint[BitConverter.ToUInt16(datos, 10)];
        for (int i = 0; i < grupos.Length; i++)
        {
            // GROUP_RELATIONSHIP places its array of 48-byte PROCESSOR_GROUP_INFO entries at
            // offset 32, and ActiveProcessorCount is byte 1 of each, so group 1 reads byte 81.
            int desplazamiento = 32 + i * 48 + 1;
            if (desplazamiento >= Entrada(datos, 0)) throw new InvalidOperationException("Grupo de procesadores fuera de la entrada.");
            grupos[i] = datos[desplazamiento];
        }
        var topologia = new TopologiaCpu(cores, grupos);
        // Zero cores, or fewer logical processors than cores, is rejected as incoherent.
        if (cores == 0 || topologia.ProcesadoresLogicos < cores) throw new InvalidOperationException("Topología CPU incoherente.");
        return topologia;
    }

    private static int Entrada(byte[] datos, int desplazamiento)
    {
        uint tamaño = datos.Length - desplazamiento >= 8 ? BitConverter.ToUInt32(datos, desplazamiento + 4) : 0;
        // A size under 8 would stall or misread the walk, and one past the buffer end would read
        // outside it. Both are rejected, as is a tail shorter than 8 bytes.
        if (tamaño < 8 || tamaño > datos.Length - desplazamiento) throw new InvalidOperationException("Entrada de topología truncada.");
        return (int)tamaño;
    }

    private static byte[] Consultar(int relacion)
    {
        uint longitud = 0;
        // The first call only sizes the buffer, so ERROR_INSUFFICIENT_BUFFER is expected; any
        // other error is thrown.
        if (!GetLogicalProcessorInformationEx(relacion, IntPtr.Zero, ref longitud))
        {
            int error = Marshal.GetLastWin32Error();
            if (error != ErrorBufferInsuficiente) throw new Win32Exception(error);
        }
        // checked turns a length above int.MaxValue into an OverflowException instead of a
        // negative allocation size.
        IntPtr buffer = Marshal.AllocHGlobal(checked((int)longitud));
        try
        {
            if (!GetLogicalProcessorInformationEx(relacion, buffer, ref longitud)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Copies as many bytes as the second call reported.
            var datos = new byte[longitud];
            Marshal.Copy(buffer, datos, 0, datos.Length);
            return datos;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}

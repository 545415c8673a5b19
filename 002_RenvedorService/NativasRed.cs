using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Renvedor.Servicio;

/// <summary>Filas de interfaz de IP Helper (MIB_IF_ROW2 de GetIfTable2/GetIfEntry2); la fila y la regla de NIC, en NativasRed.Fila.cs.</summary>
internal static partial class NativasRed
{
    private const int TamañoFila = 1352;

    [DllImport("iphlpapi.dll")] private static extern uint GetIfTable2(out IntPtr tabla);
    [DllImport("iphlpapi.dll")] private static extern uint GetIfEntry2(IntPtr fila);
    [DllImport("iphlpapi.dll")] private static extern void FreeMibTable(IntPtr tabla);

    internal static IEnumerable<Fila> Inventariar()
    {
        uint estado = GetIfTable2(out IntPtr tabla);
        if (estado != 0) throw new Win32Exception(checked((int)estado));
        // Every row is copied into a managed Fila before FreeMibTable runs, and the table is freed
        // even when a conversion throws.
        try
        {
            var filas = new List<Fila>();
            uint total = (uint)Marshal.ReadInt32(tabla);
            // Rows follow NumEntries, starting at offset 8 and spaced 1352 bytes apart, so row 2
            // starts at tabla + 2712. checked throws if the offset overflows.
            for (uint i = 0; i < total; i++) filas.Add(Convertir(tabla + 8 + checked((int)i * TamañoFila)));
            return filas;
        }
        finally { FreeMibTable(tabla); }
    }

    /// <summary>Relee una interfaz por LUID; 2 o 1168 significan que ya no existe.</summary>
    internal static Fila Leer(ulong luid)
    {
        IntPtr fila = Marshal.AllocHGlobal(TamañoFila);
        try
        {
            // Zeroing leaves every field except the LUID at zero, so the lookup depends on the
            // LUID alone.
            for (int i = 0; i < TamañoFila; i++) Marshal.WriteByte(fila, i, 0);
            Marshal.WriteInt64(fila, 0, unchecked((long)luid));
            uint estado = GetIfEntry2(fila);
            if (estado != 0) throw new Win32Exception(checked((int)estado));
            return Convertir(fila);
        }
        finally { Marshal.FreeHGlobal(fila); }
    }

    private static Fila Convertir(IntPtr fila)
    {
        var guid = new byte[16];
        // Offsets follow MIB_IF_ROW2: the GUID is at 12 and the NUL-terminated alias at 28.
        Marshal.Copy(fila + 12, guid, 0, 16);
        return new Fila
        {
            IdentificadorLocal = unchecked((ulong)Marshal.ReadInt64(fila, 0)),
            Identificador = new Guid(guid),
            Alias = Marshal.PtrToStringUni(fila + 28),
            Tipo = unchecked((uint)Marshal.ReadInt32(fila, 1128)),
            Indicadores = Marshal.ReadByte(fila, 1152),
            EstadoOperativo = unchecked((uint)Marshal.ReadInt32(fila, 1156)),
            VelocidadTransmision = unchecked((ulong)Marshal.ReadInt64(fila, 1192)),
            VelocidadRecepcion = unchecked((ulong)Marshal.ReadInt64(fila, 1200)),
            OctetosEntrada = unchecked((ulong)Marshal.ReadInt64(fila, 1208)),
            OctetosSalida = unchecked((ulong)Marshal.ReadInt64(fila, 1280)),
        };
    }
}

using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Renvedor.Contratos;
using Renvedor.Medicion;

namespace Renvedor.Servicio;

/// <summary>Memoria física total y en uso según GlobalMemoryStatusEx.</summary>
internal sealed class FuenteRamWindows : IFuenteRam
{
    private readonly IReloj reloj;

    internal FuenteRamWindows(IReloj reloj) { this.reloj = reloj ?? throw new ArgumentNullException("reloj"); }

    public MuestraVentana<LecturaRam> Capturar()
    {
        // Longitud must hold the structure size before the call.
        var estado = new EstadoMemoria { Longitud = (uint)Marshal.SizeOf(typeof(EstadoMemoria)) };
        if (!GlobalMemoryStatusEx(ref estado)) throw new Win32Exception(Marshal.GetLastWin32Error());
        // Rejecting available above total keeps the unsigned subtraction from wrapping. Example:
        // 16 GiB total with 6 GiB available reports 10 GiB in use.
        if (estado.Total == 0 || estado.Disponible > estado.Total)
            throw new ErrorFuenteRam("lectura_inconsistente", "Windows devuelve una memoria física incoherente.");
        return new MuestraVentana<LecturaRam>(new LecturaRam(estado.Total, estado.Total - estado.Disponible),
            InstanteMedicion.Tomar(reloj), "ram_global", "memoria_fisica");
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EstadoMemoria
    {
        internal uint Longitud, Carga;
        internal ulong Total, Disponible, TotalPaginacion, DisponiblePaginacion, TotalVirtual, DisponibleVirtual, DisponibleExtendida;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref EstadoMemoria estado);
}

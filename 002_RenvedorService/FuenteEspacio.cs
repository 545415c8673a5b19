using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Renvedor.Servicio;

/// <summary>Capacidad y bytes libres del volumen (GetDiskFreeSpaceExW, sin cuotas de usuario).</summary>
internal sealed class FuenteEspacioWindows : IFuenteEspacio
{
    /// <summary>
    /// Expects a drive such as "C:" and queries its root "C:\". The caller-quota figure is
    /// discarded, so both values cover the whole volume.
    /// </summary>
    public (ulong Total, ulong Libre) Leer(string unidad)
    {
        if (!GetDiskFreeSpaceExW(unidad + "\\", out _, out ulong total, out ulong libre))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return (total, libre);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceExW(string ruta, out ulong disponible, out ulong total, out ulong libre);
}

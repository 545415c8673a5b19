// Stand-in for the Windows host (stubs/windows), compiled in place of 002's FuenteEspacio.cs when not building for Windows.
// Capacity and free bytes of the filesystem that stands as the unit (the root filesystem as C:), through DriveInfo.
using System;
using System.ComponentModel;
using System.IO;

namespace Renvedor.Servicio;

/// <summary>Capacidad y bytes libres del sistema de archivos de la unidad (sin reservas de usuario: TotalFreeSpace).</summary>
internal sealed class FuenteEspacioWindows : IFuenteEspacio
{
    public (ulong Total, ulong Libre) Leer(string unidad)
    {
        var volumen = new DriveInfo(AsociacionVolumen.Punto(unidad));
        if (!volumen.IsReady) throw new Win32Exception(21);
        return ((ulong)volumen.TotalSize, (ulong)volumen.TotalFreeSpace);
    }
}

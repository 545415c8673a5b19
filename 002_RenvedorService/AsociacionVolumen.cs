using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Renvedor.Servicio;

/// <summary>Resuelve la unidad "X:" al disco físico que contiene su volumen (IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS).</summary>
internal static class AsociacionVolumen
{
    private const uint ExtensionesVolumen = 0x00560000, CompartirLecturaEscritura = 3, AbrirExistente = 3;
    private const int ErrorMasDatos = 234;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string ruta, uint acceso, uint compartir, IntPtr seguridad, uint disposicion, uint atributos, IntPtr plantilla);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle dispositivo, uint control, IntPtr entrada, uint longitudEntrada,
        byte[] salida, uint longitudSalida, out uint devueltos, IntPtr superpuesto);

    /// <summary>
    /// Expects a drive such as "C:". The volume is opened with no access rights, which is enough
    /// for this query.
    /// </summary>
    internal static AsociacionActividad Resolver(string unidad)
    {
        using (SafeFileHandle volumen = CreateFileW(@"\\.\" + unidad, 0, CompartirLecturaEscritura, IntPtr.Zero, AbrirExistente, 0, IntPtr.Zero))
        {
            if (volumen.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Room for the VOLUME_DISK_EXTENTS header and exactly one extent. A volume spanning
            // more disks fails with ERROR_MORE_DATA.
            var extensiones = new byte[32];
            if (!DeviceIoControl(volumen, ExtensionesVolumen, IntPtr.Zero, 0, extensiones, (uint)extensiones.Length, out _, IntPtr.Zero))
            {
                int codigo = Marshal.GetLastWin32Error();
                if (codigo == ErrorMasDatos)
                    throw new ErrorFuenteActividad("topologia_no_soportada", "El volumen ocupa más de un disco físico.", codigo);
                throw new Win32Exception(codigo);
            }
            // The extent count is at offset 0, the disk number at 8 and the starting byte offset
            // at 16. The label joins disk and offset, for example "PhysicalDrive1@1048576".
            if (BitConverter.ToUInt32(extensiones, 0) != 1)
                throw new ErrorFuenteActividad("topologia_no_soportada", "El volumen no ocupa exactamente un disco físico.");
            uint disco = BitConverter.ToUInt32(extensiones, 8);
            return new AsociacionActividad(disco, "PhysicalDrive" + disco + "@" + BitConverter.ToInt64(extensiones, 16));
        }
    }
}

// Stand-in for the Windows host (stubs/windows), compiled in place of 002's AsociacionVolumen.cs when not building for Windows.
// Units over Linux: the root filesystem stands as unit C: (no other letter exists). Its block device comes from
// /proc/self/mountinfo (major:minor), a partition resolves to its whole disk through /sys/dev/block, and the disk's number
// is its position among the disks of /sys/block that have a "device" link (PhysicalDrive<n>@<partition start in bytes>).
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Renvedor.Servicio;

/// <summary>Resuelve la unidad "X:" al disco físico que contiene su volumen (/proc/self/mountinfo y /sys/dev/block).</summary>
internal static class AsociacionVolumen
{
    /// <summary>Punto de montaje que representa la unidad: C: es la raíz; otra letra no existe (3, ruta no encontrada).</summary>
    internal static string Punto(string unidad)
    {
        if (!string.Equals(unidad, "C:", StringComparison.OrdinalIgnoreCase)) throw new Win32Exception(3);
        return "/";
    }

    /// <summary>major:minor y origen del sistema de archivos montado en el punto.</summary>
    internal static string[] Montaje(string punto)
    {
        foreach (string linea in File.ReadLines("/proc/self/mountinfo"))
        {
            string[] campos = linea.Split(' ');
            int separador = Array.IndexOf(campos, "-");
            if (campos.Length > 4 && campos[4] == punto && separador > 0 && separador + 2 < campos.Length)
                return new[] { campos[2], campos[separador + 2] };
        }
        throw new Win32Exception(3);
    }

    /// <summary>Discos de /sys/block con dispositivo propio, en orden: su posición es el número de disco.</summary>
    internal static string[] Discos() => Directory.GetDirectories("/sys/block")
        .Where(d => Directory.Exists(Path.Combine(d, "device"))).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();

    internal static AsociacionActividad Resolver(string unidad)
    {
        try
        {
            string dispositivo = "/sys/dev/block/" + Montaje(Punto(unidad))[0];
            if (!Directory.Exists(dispositivo))
                throw new ErrorFuenteActividad("topologia_no_soportada", "El volumen no ocupa un disco de bloques.");
            bool particion = File.Exists(Path.Combine(dispositivo, "partition"));
            string disco = particion ? Path.GetFileName(Path.GetDirectoryName(Enlace(dispositivo))) : Path.GetFileName(Enlace(dispositivo));
            int numero = Array.IndexOf(Discos(), disco);
            if (numero < 0)
                throw new ErrorFuenteActividad("topologia_no_soportada", "El volumen no ocupa exactamente un disco físico.");
            long inicio = particion ? long.Parse(File.ReadAllText(Path.Combine(dispositivo, "start")).Trim()) * 512L : 0L;
            return new AsociacionActividad((uint)numero, "PhysicalDrive" + numero + "@" + inicio);
        }
        catch (IOException) { throw new Win32Exception(2); }
        catch (UnauthorizedAccessException) { throw new Win32Exception(5); }
    }

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern long readlink(string ruta, byte[] destino, UIntPtr longitud);

    private static string Enlace(string ruta)
    {
        var destino = new byte[4096];
        long longitud = readlink(ruta, destino, (UIntPtr)destino.Length);
        if (longitud <= 0) throw new IOException("readlink " + ruta);
        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(ruta), System.Text.Encoding.UTF8.GetString(destino, 0, (int)longitud)));
    }
}

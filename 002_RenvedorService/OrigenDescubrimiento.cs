using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Renvedor.Contratos;

namespace Renvedor.Servicio
{
    /// <summary>Unidades fijas con letra (identidad: volumen GUID); las NIC, en OrigenDescubrimiento.Nics.cs.</summary>
    internal sealed partial class OrigenDescubrimientoWindows : IOrigenDescubrimiento, IIncidenciasDescubrimiento
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeNameForVolumeMountPointW(string punto, StringBuilder volumen, uint longitud);

        public IReadOnlyList<RecursoDescubierto> LeerUnidades()
        {
            var unidades = new List<RecursoDescubierto>();
            foreach (DriveInfo unidad in DriveInfo.GetDrives())
            {
                // Only fixed drives named in the "X:\" form are kept; the reported name drops the
                // backslash, so "C:\" becomes "C:".
                if (unidad.DriveType != DriveType.Fixed || unidad.Name.Length != 3 || unidad.Name[1] != ':') continue;
                string nombre = unidad.Name.Substring(0, 2);
                if (!unidad.IsReady)
                {
                    // A drive that is not ready is still listed, with an empty native identity and
                    // a code instead of a label.
                    unidades.Add(new RecursoDescubierto(TipoRecursoSenal.Unidad, nombre, "", new Dictionary<string, object>(), "medio_no_listo"));
                    continue;
                }
                var volumen = new StringBuilder(64);
                // Any failure here throws with the Win32 error, so the whole read fails rather
                // than skipping this drive.
                if (!GetVolumeNameForVolumeMountPointW(unidad.Name, volumen, (uint)volumen.Capacity))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                unidades.Add(new RecursoDescubierto(TipoRecursoSenal.Unidad, nombre, volumen.ToString(),
                    new Dictionary<string, object> { ["etiqueta"] = unidad.VolumeLabel }));
            }
            return unidades;
        }
    }
}

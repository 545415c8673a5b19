// Stand-in for the Windows host (stubs/windows), compiled in place of 002's OrigenDescubrimiento.cs when not building for Windows.
// Units: the root filesystem as C:, its volume name \\?\Volume{GUID}\ with a GUID derived from the mounted device
// (major:minor and source in /proc/self/mountinfo), the same on every run. NICs: OrigenDescubrimiento.Nics.cs, shared with
// Windows, reads them from the interface rows (the /sys/class/net stand-in of NativasRed).
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Renvedor.Contratos;

namespace Renvedor.Servicio
{
    /// <summary>Unidades (la raíz como C:, identidad: volumen GUID derivado); las NIC, en OrigenDescubrimiento.Nics.cs.</summary>
    internal sealed partial class OrigenDescubrimientoWindows : IOrigenDescubrimiento, IIncidenciasDescubrimiento
    {
        public IReadOnlyList<RecursoDescubierto> LeerUnidades()
        {
            var unidades = new List<RecursoDescubierto>();
            const string nombre = "C:";
            var unidad = new DriveInfo(AsociacionVolumen.Punto(nombre));
            if (!unidad.IsReady)
            {
                unidades.Add(new RecursoDescubierto(TipoRecursoSenal.Unidad, nombre, "", new Dictionary<string, object>(), "medio_no_listo"));
                return unidades;
            }
            string[] montaje;
            try { montaje = AsociacionVolumen.Montaje(unidad.Name); }
            catch (IOException) { throw new Win32Exception(2); }
            string volumen = "\\\\?\\Volume{" + NativasRed.Identidad("volumen/" + montaje[0] + "/" + montaje[1]).ToString("D") + "}\\";
            unidades.Add(new RecursoDescubierto(TipoRecursoSenal.Unidad, nombre, volumen,
                new Dictionary<string, object> { ["etiqueta"] = unidad.VolumeLabel }));
            return unidades;
        }
    }
}

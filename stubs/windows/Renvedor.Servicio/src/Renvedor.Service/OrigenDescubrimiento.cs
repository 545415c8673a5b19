// Stand-in for the Windows host (stubs/windows), compiled in place of 002's OrigenDescubrimiento.cs when not building for Windows.
// Units: the root filesystem as C:, its volume name \\?\Volume{GUID}\ with a GUID derived from the mounted device
// (major:minor and source in /proc/self/mountinfo), the same on every run. NICs: as on Windows, from the interface rows
// (the /sys/class/net stand-in of NativasRed).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Renvedor.Contratos;

namespace Renvedor.Servicio
{
    /// <summary>Unidades (la raíz como C:, identidad: volumen GUID derivado) y NIC físicas (identidad: GUID de interfaz).</summary>
    internal sealed class OrigenDescubrimientoWindows : IOrigenDescubrimiento, IIncidenciasDescubrimiento
    {
        private Dictionary<ulong, string> identidades = new Dictionary<ulong, string>();

        public IReadOnlyList<string> NicsSinIdentidad { get; private set; } = new string[0];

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

        public IReadOnlyList<RecursoDescubierto> LeerNics()
        {
            var nics = new List<RecursoDescubierto>();
            var sinIdentidad = new List<string>();
            var vistas = new Dictionary<ulong, string>();
            foreach (NativasRed.Fila fila in NativasRed.Inventariar().Where(NativasRed.EsNic))
            {
                if (fila.Identificador == Guid.Empty)
                {
                    if (identidades.TryGetValue(fila.IdentificadorLocal, out string anterior)) { sinIdentidad.Add(anterior); vistas[fila.IdentificadorLocal] = anterior; }
                    continue;
                }
                string identidad = fila.Identificador.ToString("D");
                vistas[fila.IdentificadorLocal] = identidad;
                string codigo = fila.EstadoOperativo != 1 ? "interfaz_desconectada"
                    : Desconocida(fila.VelocidadRecepcion) || Desconocida(fila.VelocidadTransmision) ? "capacidad_desconocida" : null;
                nics.Add(new RecursoDescubierto(TipoRecursoSenal.Nic, fila.Alias, identidad, new Dictionary<string, object>(), codigo));
            }
            identidades = vistas;
            NicsSinIdentidad = sinIdentidad;
            return nics;
        }

        private static bool Desconocida(ulong velocidad) => velocidad == 0 || velocidad == ulong.MaxValue;
    }
}

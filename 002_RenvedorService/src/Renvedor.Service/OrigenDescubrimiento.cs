using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Renvedor.Contratos;

namespace Renvedor.Servicio
{
    /// <summary>Unidades fijas con letra (identidad: volumen GUID) y NIC físicas (identidad: GUID de interfaz).</summary>
    internal sealed class OrigenDescubrimientoWindows : IOrigenDescubrimiento, IIncidenciasDescubrimiento
    {
        private Dictionary<ulong, string> identidades = new Dictionary<ulong, string>();

        public IReadOnlyList<string> NicsSinIdentidad { get; private set; } = new string[0];

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeNameForVolumeMountPointW(string punto, StringBuilder volumen, uint longitud);

        public IReadOnlyList<RecursoDescubierto> LeerUnidades()
        {
            var unidades = new List<RecursoDescubierto>();
            foreach (DriveInfo unidad in DriveInfo.GetDrives())
            {
                if (unidad.DriveType != DriveType.Fixed || unidad.Name.Length != 3 || unidad.Name[1] != ':') continue;
                string nombre = unidad.Name.Substring(0, 2);
                if (!unidad.IsReady)
                {
                    unidades.Add(new RecursoDescubierto(TipoRecursoSenal.Unidad, nombre, "", new Dictionary<string, object>(), "medio_no_listo"));
                    continue;
                }
                var volumen = new StringBuilder(64);
                if (!GetVolumeNameForVolumeMountPointW(unidad.Name, volumen, (uint)volumen.Capacity))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                unidades.Add(new RecursoDescubierto(TipoRecursoSenal.Unidad, nombre, volumen.ToString(),
                    new Dictionary<string, object> { ["etiqueta"] = unidad.VolumeLabel }));
            }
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

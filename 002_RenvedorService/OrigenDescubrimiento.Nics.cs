using System;
using System.Collections.Generic;
using System.Linq;
using Renvedor.Contratos;

namespace Renvedor.Servicio
{
    /// <summary>NIC físicas (identidad: GUID de interfaz) leídas de las filas de NativasRed; igual en Windows y fuera de él.</summary>
    internal sealed partial class OrigenDescubrimientoWindows
    {
        /// <summary>
        /// Maps each row's local identifier to the GUID text seen for it on the last read, so a row
        /// that later arrives without a GUID can still be named.
        /// </summary>
        private Dictionary<ulong, string> identidades = new Dictionary<ulong, string>();

        public IReadOnlyList<string> NicsSinIdentidad { get; private set; } = new string[0];

        public IReadOnlyList<RecursoDescubierto> LeerNics()
        {
            var nics = new List<RecursoDescubierto>();
            var sinIdentidad = new List<string>();
            var vistas = new Dictionary<ulong, string>();
            foreach (NativasRed.Fila fila in NativasRed.Inventariar().Where(NativasRed.EsNic))
            {
                if (fila.Identificador == Guid.Empty)
                {
                    // A GUID-less row is listed only if its local identifier had a GUID before;
                    // the old identity is carried over so it survives further GUID-less reads.
                    if (identidades.TryGetValue(fila.IdentificadorLocal, out string anterior)) { sinIdentidad.Add(anterior); vistas[fila.IdentificadorLocal] = anterior; }
                    continue;
                }
                string identidad = fila.Identificador.ToString("D");
                vistas[fila.IdentificadorLocal] = identidad;
                // A disconnected state wins over unknown capacity.
                string codigo = fila.EstadoOperativo != 1 ? "interfaz_desconectada"
                    : Desconocida(fila.VelocidadRecepcion) || Desconocida(fila.VelocidadTransmision) ? "capacidad_desconocida" : null;
                nics.Add(new RecursoDescubierto(TipoRecursoSenal.Nic, fila.Alias, identidad, new Dictionary<string, object>(), codigo));
            }
            // The map is replaced, not merged, so interfaces missing from this read are forgotten.
            identidades = vistas;
            NicsSinIdentidad = sinIdentidad;
            return nics;
        }

        /// <summary>
        /// Both 0 and ulong.MaxValue count as an unreported speed.
        /// </summary>
        private static bool Desconocida(ulong velocidad) => velocidad == 0 || velocidad == ulong.MaxValue;
    }
}

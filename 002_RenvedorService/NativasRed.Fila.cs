using System;

namespace Renvedor.Servicio;

/// <summary>Fila de interfaz (los campos de MIB_IF_ROW2 que se usan) y la regla de NIC física; igual en Windows y fuera de él.</summary>
internal static partial class NativasRed
{
    /// <summary>
    /// Managed copy of the MIB_IF_ROW2 fields in use; it holds no native pointer.
    /// </summary>
    internal struct Fila
    {
        internal Guid Identificador;
        internal ulong IdentificadorLocal;
        internal string Alias;
        internal uint Tipo;
        /// <summary>
        /// First byte of InterfaceAndOperStatusFlags: bit 0 is HardwareInterface and bit 1 is
        /// FilterInterface.
        /// </summary>
        internal byte Indicadores;
        internal uint EstadoOperativo;
        internal ulong VelocidadTransmision, VelocidadRecepcion;
        internal ulong OctetosEntrada, OctetosSalida;
    }

    /// <summary>Interfaz física: HardwareInterface y no FilterInterface.</summary>
    internal static bool EsNic(Fila fila) => (fila.Indicadores & 1) != 0 && (fila.Indicadores & 2) == 0;
}

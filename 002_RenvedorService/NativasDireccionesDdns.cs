/*
 * Reads the unicast IP addresses of the network cards reported by NativasRed and returns them,
 * grouped per card, in one FotografiaDireccionesDdns. The snapshot is stamped with the monotonic
 * and UTC time taken before the native read. Leer calls GetAdaptersAddresses into one unmanaged
 * buffer and walks the adapter and unicast linked lists inside it. For each address it asks
 * GetUnicastIpAddressEntry for the DAD state, origins, lifetimes and prefix. Every pointer is
 * checked against the buffer bounds and every list against cycles before it is read, after
 * ExigirDisposicion has confirmed the struct layouts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using Renvedor.Comunicacion;
using Renvedor.Contratos;

namespace Renvedor.Servicio
{
    internal static class NativasDireccionesDdns
    {
        /// <summary>
        /// Largest buffer the native call may ask for; a larger requested size throws
        /// ddns_limite_fuente at the top of the next attempt.
        /// </summary>
        private const uint MaximoBytes = 8 * 1024 * 1024;

        private const uint GAA_OMITIR_ANYCAST = 0x2;
        private const uint GAA_OMITIR_MULTICAST = 0x4;
        private const uint GAA_OMITIR_DNS = 0x8;
        private const uint GAA_INCLUIR_TODAS = 0x100;
        private const uint NO_ERROR = 0;
        private const uint ERROR_BUFFER_OVERFLOW = 111;
        private const uint ERROR_NO_DATA = 232;
        private const int AF_INET = 2;
        private const int AF_INET6 = 23;
        private const int SOCKADDR_INET_SIZE = 16;
        private const int SOCKADDR_INET6_SIZE = 28;
        private const int SOCKADDR_MAX = 28;
        private const uint IfOperStatusUp = 1;

        [DllImport("iphlpapi.dll", EntryPoint = "GetAdaptersAddresses")]
        private static extern uint GetAdaptersAddresses(
            uint familia, uint indicadores, IntPtr reservado, IntPtr adaptadores, ref uint longitud);

        [DllImport("iphlpapi.dll", EntryPoint = "GetUnicastIpAddressEntry")]
        private static extern uint GetUnicastIpAddressEntry(ref FilaDireccion fila);

        /// <summary>
        /// Compares marshalled offsets and sizes with fixed values for the current pointer width:
        /// Adaptador.Luid at 224 on 64-bit or 176 on 32-bit, Unicast.Dad at 40 or 28, and an
        /// 80-byte FilaDireccion with Luid at 32 and Dad at 64. It throws if any of them differs,
        /// so no pointer is read through a struct whose fields would land on the wrong bytes.
        /// </summary>
        internal static void ExigirDisposicion()
        {
            bool x64 = IntPtr.Size == 8;
            if (Marshal.OffsetOf(typeof(Adaptador), "Luid").ToInt32() != (x64 ? 224 : 176) ||
                Marshal.SizeOf(typeof(FilaDireccion)) != 80 ||
                Marshal.OffsetOf(typeof(FilaDireccion), "Luid").ToInt32() != 32 ||
                Marshal.OffsetOf(typeof(FilaDireccion), "Dad").ToInt32() != 64 ||
                Marshal.OffsetOf(typeof(Unicast), "Dad").ToInt32() != (x64 ? 40 : 28))
                throw new InvalidOperationException("Disposición IP Helper incompatible.");
        }

        internal static FotografiaDireccionesDdns Leer(IReloj reloj)
        {
            ExigirDisposicion();
            // Interfaces that pass NativasRed.EsNic are keyed by their local identifier, which is
            // later matched against each adapter's Luid; adapters outside this set are skipped.
            var interfaces = NativasRed.Inventariar().Where(NativasRed.EsNic).ToDictionary(
                i => i.IdentificadorLocal);
            TimeSpan inicio = reloj.TiempoMonotonico;
            DateTimeOffset fechaInicio = reloj.AhoraUtc;
            // Every kept interface starts with an empty list, so one with no unicast entries, or
            // an ERROR_NO_DATA result, still appears in the snapshot with no addresses.
            var direcciones = interfaces.Keys.ToDictionary(
                k => k, _ => new List<DireccionDdns>());
            // Starts at 16 KiB. On ERROR_BUFFER_OVERFLOW the call writes the required size into
            // capacidad and the loop retries with that size, for three attempts in all. If the
            // list keeps outgrowing the buffer, the method throws after the loop.
            uint capacidad = 16 * 1024;
            for (int intento = 0; intento < 3; intento++)
            {
                if (capacidad > MaximoBytes) throw new InvalidOperationException("ddns_limite_fuente");
                // Keeps the size actually allocated, because the native call may overwrite
                // capacidad; all bounds checks use this value.
                uint evaluada = capacidad;
                IntPtr raíz = Marshal.AllocHGlobal(checked((int)evaluada));
                try
                {
                    // Family 0 (AF_UNSPEC) returns both IPv4 and IPv6 entries; the flags leave out
                    // the anycast, multicast and DNS server lists and include all interfaces.
                    uint estado = GetAdaptersAddresses(
                        0, GAA_OMITIR_ANYCAST | GAA_OMITIR_MULTICAST |
                            GAA_OMITIR_DNS | GAA_INCLUIR_TODAS,
                        IntPtr.Zero, raíz, ref capacidad);
                    // continue runs the finally block first, so the buffer that was too small is
                    // freed before the larger one is allocated.
                    if (estado == ERROR_BUFFER_OVERFLOW) continue;
                    if (estado == ERROR_NO_DATA)
                        return Crear(interfaces, direcciones, inicio, fechaInicio);
                    if (estado != NO_ERROR)
                        throw new Win32Exception(checked((int)estado));

                    var vistos = new HashSet<IntPtr>();
                    // vistos records each adapter address visited; meeting one twice means the
                    // Siguiente chain loops, and the read throws instead of spinning.
                    for (IntPtr a = raíz; a != IntPtr.Zero;)
                    {
                        ExigirBloque(a, Marshal.SizeOf(typeof(Adaptador)), raíz, evaluada);
                        if (!vistos.Add(a)) throw new InvalidOperationException("Lista nativa cíclica.");
                        var ad = (Adaptador)Marshal.PtrToStructure(a, typeof(Adaptador));
                        // Longitud is the size the native record reports; a record shorter than
                        // Adaptador would leave trailing fields such as Luid outside it.
                        if (ad.Longitud < (ulong)Marshal.SizeOf(typeof(Adaptador)))
                            throw new InvalidOperationException("Adaptador nativo incompleto.");
                        if (!interfaces.ContainsKey(ad.Luid))
                        {
                            a = ad.Siguiente;
                            continue;
                        }
                        // A matching key with a different interface type means the adapter set
                        // changed since the inventory was taken, so the whole read is abandoned.
                        if (interfaces[ad.Luid].Tipo != ad.Tipo)
                            throw new InvalidOperationException("Identidad nativa cambió durante la lectura.");
                        var unicast = new HashSet<IntPtr>();
                        for (IntPtr u = ad.Unicast; u != IntPtr.Zero;)
                        {
                            ExigirBloque(u, Marshal.SizeOf(typeof(Unicast)), raíz, evaluada);
                            if (!unicast.Add(u)) throw new InvalidOperationException("Lista unicast cíclica.");
                            var dirección = (Unicast)Marshal.PtrToStructure(u, typeof(Unicast));
                            if (dirección.Longitud < (ulong)Marshal.SizeOf(typeof(Unicast)))
                                throw new InvalidOperationException("Unicast nativo incompleto.");
                            ExigirBloque(dirección.Direccion.Datos, dirección.Direccion.Longitud,
                                raíz, evaluada);
                            var contenido = new byte[SOCKADDR_MAX];
                            // The first two bytes of the SOCKADDR hold its family; only AF_INET
                            // and AF_INET6 are accepted, and the entry must be at least as long as
                            // that family's SOCKADDR.
                            short familia = Marshal.ReadInt16(dirección.Direccion.Datos);
                            int mínimo = familia == AF_INET6 ? SOCKADDR_INET6_SIZE
                                : familia == AF_INET ? SOCKADDR_INET_SIZE : 0;
                            if (mínimo == 0 || dirección.Direccion.Longitud < mínimo)
                                throw new InvalidOperationException("SOCKADDR no admitido.");
                            Marshal.Copy(dirección.Direccion.Datos, contenido, 0, mínimo);
                            // The row is keyed by address and LUID; GetUnicastIpAddressEntry fills
                            // the rest, and a LUID that comes back different is rejected.
                            var fila = new FilaDireccion { Direccion = contenido, Luid = ad.Luid };
                            uint detalle = GetUnicastIpAddressEntry(ref fila);
                            if (detalle != NO_ERROR) throw new Win32Exception(checked((int)detalle));
                            if (fila.Luid != ad.Luid)
                                throw new InvalidOperationException("Correlación unicast inconsistente.");
                            // In the copied SOCKADDR the IPv4 address starts at byte 4, after
                            // family and port. The IPv6 address starts at byte 8, after family,
                            // port and flow info, and its scope id is the 32-bit value at byte 24.
                            var bytes = new byte[familia == AF_INET ? 4 : 16];
                            Array.Copy(contenido, familia == AF_INET ? 4 : 8, bytes, 0, bytes.Length);
                            var ip = familia == AF_INET
                                ? new IPAddress(bytes)
                                : new IPAddress(bytes, BitConverter.ToUInt32(contenido, 24));
                            direcciones[ad.Luid].Add(new DireccionDdns(
                                ip, fila.Dad, fila.OrigenPrefijo, fila.OrigenSufijo,
                                fila.VidaValida, fila.VidaPreferida, fila.Prefijo,
                                fila.OmitirComoOrigen != 0, false));
                            u = dirección.Siguiente;
                        }
                        a = ad.Siguiente;
                    }
                    return Crear(interfaces, direcciones, inicio, fechaInicio);
                }
                finally { Marshal.FreeHGlobal(raíz); }
            }
            throw new InvalidOperationException("El inventario cambió reiteradamente durante la lectura.");
        }

        /// <summary>
        /// Builds one InterfazDdns per kept interface, marked up when its operational status equals
        /// IfOperStatusUp. Each lookup in direcciones succeeds because that dictionary was keyed
        /// from the same interfaces.
        /// </summary>
        private static FotografiaDireccionesDdns Crear(
            IDictionary<ulong, NativasRed.Fila> interfaces,
            IDictionary<ulong, List<DireccionDdns>> direcciones,
            TimeSpan inicio, DateTimeOffset fechaInicio)
        {
            return new FotografiaDireccionesDdns(interfaces.Values.Select(i =>
                new InterfazDdns(i.Identificador, i.IdentificadorLocal, i.Alias,
                    i.EstadoOperativo == IfOperStatusUp, direcciones[i.IdentificadorLocal])),
                inicio, fechaInicio);
        }

        /// <summary>
        /// Accepts a range only if its length is positive and it starts and ends inside the
        /// allocated block. Example: in a 16384-byte block, a pointer 16300 bytes in with length
        /// 100 fails, since only 84 bytes remain.
        /// </summary>
        private static void ExigirBloque(IntPtr puntero, int longitud, IntPtr bloque, uint reservada)
        {
            long desde = puntero.ToInt64() - bloque.ToInt64();
            if (longitud <= 0 || desde < 0 || desde > reservada ||
                longitud > (long)(ulong)reservada - desde)
                throw new InvalidOperationException("Puntero fuera del bloque IP Helper.");
        }

        private struct DireccionSocket { internal IntPtr Datos; internal int Longitud; }

        /// <summary>
        /// Mirrors IP_ADAPTER_ADDRESSES up to Luid; of these fields, Leer reads Longitud,
        /// Siguiente, Unicast, Tipo and Luid.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct Adaptador
        {
            internal uint Longitud, Indice;
            internal IntPtr Siguiente, Nombre, Unicast, Anycast, Multicast, Dns, Sufijo,
                Descripcion, Alias;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] internal byte[] Fisica;
            internal uint LongitudFisica, Indicadores, Mtu, Tipo, Estado, IndiceIpv6;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] internal uint[] Zonas;
            internal IntPtr Prefijos;
            internal ulong VelocidadTx, VelocidadRx;
            internal IntPtr Wins, PuertaEnlace;
            internal uint Metrica4, Metrica6;
            internal ulong Luid;
        }

        /// <summary>
        /// Mirrors MIB_UNICASTIPADDRESS_ROW in 80 bytes: the 28-byte SOCKADDR_INET is padded to 32
        /// before Luid, and two padding bytes after the one-byte fields put Dad at 64.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct FilaDireccion
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)] internal byte[] Direccion;
            internal ulong Luid;
            internal uint Indice, OrigenPrefijo, OrigenSufijo, VidaValida, VidaPreferida;
            internal byte Prefijo, OmitirComoOrigen;
            internal uint Dad, Zona;
            internal long Creada;
        }

        /// <summary>
        /// Mirrors the head of IP_ADAPTER_UNICAST_ADDRESS. Dad falls at 40 on 64-bit and at 28 on
        /// 32-bit because DireccionSocket holds a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        private struct Unicast
        {
            internal uint Longitud, Indicadores;
            internal IntPtr Siguiente;
            internal DireccionSocket Direccion;
            internal uint OrigenPrefijo, OrigenSufijo, Dad, VidaValida, VidaPreferida,
                VidaArrendamiento;
            internal byte LongitudPrefijo;
        }
    }
}

// Stand-in for the Windows host (stubs/windows), compiled in place of 002's NativasDireccionesDdns.cs when not building for Windows.
// The addresses of the NICs (the /sys/class/net rows of NativasRed) over Linux: IPv4 from Mono's NetworkInterface
// (getifaddrs, which shows no DAD state or lifetime: stability undetermined); IPv6 from /proc/net/if_inet6
// with its flags: tentative, DAD failed and deprecated give the DAD states, temporary the random suffix; a permanent
// address is manual with infinite lifetimes, any other has lifetimes Linux does not show there (stability undetermined).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Renvedor.Contratos;

namespace Renvedor.Servicio
{
    internal static class NativasDireccionesDdns
    {
        private const uint Infinita = uint.MaxValue;
        private const uint IfOperStatusUp = 1;

        internal static FotografiaDireccionesDdns Leer(IReloj reloj)
        {
            var interfaces = NativasRed.Inventariar().Where(NativasRed.EsNic).ToDictionary(
                i => i.IdentificadorLocal);
            TimeSpan inicio = reloj.TiempoMonotonico;
            DateTimeOffset fechaInicio = reloj.AhoraUtc;
            var direcciones = interfaces.Keys.ToDictionary(
                k => k, _ => new List<DireccionDdns>());
            try
            {
                foreach (NetworkInterface adaptador in NetworkInterface.GetAllNetworkInterfaces())
                {
                    NativasRed.Fila fila = interfaces.Values.FirstOrDefault(i => i.Alias == adaptador.Name);
                    if (fila.Alias == null) continue;
                    foreach (UnicastIPAddressInformation unicast in adaptador.GetIPProperties().UnicastAddresses)
                    {
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        byte prefijo = (byte)unicast.IPv4Mask.GetAddressBytes().Sum(b => Convert.ToString(b, 2).Count(c => c == '1'));
                        direcciones[fila.IdentificadorLocal].Add(new DireccionDdns(unicast.Address, 4, 1, 1, Infinita, Infinita, prefijo, false, true));
                    }
                }
                if (File.Exists("/proc/net/if_inet6"))
                    foreach (string linea in File.ReadAllLines("/proc/net/if_inet6"))
                    {
                        string[] c = linea.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (c.Length < 6) throw new InvalidOperationException("Fila IPv6 ilegible.");
                        ulong indice = ulong.Parse(c[1], NumberStyles.HexNumber);
                        if (!direcciones.ContainsKey(indice)) continue;
                        if (interfaces[indice].Alias != c[5]) throw new InvalidOperationException("Identidad nativa cambió durante la lectura.");
                        var bytes = Enumerable.Range(0, 16).Select(i => byte.Parse(c[0].Substring(2 * i, 2), NumberStyles.HexNumber)).ToArray();
                        uint banderas = uint.Parse(c[4], NumberStyles.HexNumber);
                        bool permanente = (banderas & 0x80) != 0, temporal = (banderas & 0x01) != 0;
                        uint dad = (banderas & 0x40) != 0 ? 1u : (banderas & 0x08) != 0 ? 2u : (banderas & 0x20) != 0 ? 3u : 4u;
                        direcciones[indice].Add(new DireccionDdns(new IPAddress(bytes, (long)indice), dad,
                            permanente ? 1u : 3u, permanente ? 1u : temporal ? 5u : 4u, Infinita, Infinita,
                            byte.Parse(c[2], NumberStyles.HexNumber), false, !permanente && !temporal));
                    }
            }
            catch (IOException) { throw new Win32Exception(2); }
            catch (NetworkInformationException error) { throw new Win32Exception(error.ErrorCode); }
            return new FotografiaDireccionesDdns(interfaces.Values.Select(i =>
                new InterfazDdns(i.Identificador, i.IdentificadorLocal, i.Alias,
                    i.EstadoOperativo == IfOperStatusUp, direcciones[i.IdentificadorLocal])),
                inicio, fechaInicio);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Renvedor.Contratos;

namespace Renvedor.Servicio
{
    /// <summary>Lectura completa de las NIC y sus direcciones unicast en un instante.</summary>
    internal sealed class FotografiaDireccionesDdns
    {
        /// <summary>Una fotografía vale tres periodos de lectura.</summary>
        internal static readonly TimeSpan Vigencia = TimeSpan.FromSeconds(3 * PredeterminadosDdns.DireccionesSegundos);

        /// <summary>
        /// The interface sequence is copied, so later changes to the source do not alter the
        /// snapshot. Leida and the argument of Vigente must come from the same clock.
        /// </summary>
        internal FotografiaDireccionesDdns(IEnumerable<InterfazDdns> interfaces, TimeSpan leida, DateTimeOffset fechaUtc)
        {
            Interfaces = interfaces.ToList().AsReadOnly();
            Leida = leida;
            FechaUtc = fechaUtc;
        }

        internal IReadOnlyList<InterfazDdns> Interfaces { get; }
        internal TimeSpan Leida { get; }
        internal DateTimeOffset FechaUtc { get; }
        /// <summary>
        /// A fresh random value per snapshot, so two snapshots never share a version even when
        /// their contents are identical.
        /// </summary>
        internal string Version { get; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Still valid at exactly three reading periods after the read.
        /// </summary>
        internal bool Vigente(TimeSpan ahora) => ahora - Leida <= Vigencia;
    }

    internal sealed class InterfazDdns
    {
        internal InterfazDdns(Guid nic, ulong luid, string alias, bool operativa, List<DireccionDdns> direcciones)
        {
            Nic = nic; Luid = luid; Alias = alias; Operativa = operativa;
            Direcciones = direcciones.AsReadOnly();
        }

        internal Guid Nic { get; }
        internal ulong Luid { get; }
        internal string Alias { get; }
        internal bool Operativa { get; }
        internal IReadOnlyList<DireccionDdns> Direcciones { get; }
    }

    /// <summary>
    /// Dirección unicast con los valores de IP Helper: estado DAD (4 = preferida), orígenes de prefijo y
    /// sufijo (sufijo 5 = aleatorio, dirección temporal), vidas en segundos (0xFFFFFFFF = infinita).
    /// </summary>
    internal sealed class DireccionDdns
    {
        private const uint Infinita = uint.MaxValue;
        private const uint DadPreferida = 4;
        private const uint SufijoAleatorio = 5;

        internal DireccionDdns(IPAddress ip, uint dad, uint origenPrefijo, uint origenSufijo, uint vidaValida,
            uint vidaPreferida, byte prefijo, bool omitirComoOrigen, bool estabilidadDesconocida)
        {
            bool v4 = ip.AddressFamily == AddressFamily.InterNetwork;
            Familia = v4 ? "ipv4" : "ipv6";
            // Rebuilding from the raw bytes drops any IPv6 scope id, so the text carries no "%n"
            // suffix.
            Direccion = new IPAddress(ip.GetAddressBytes()).ToString();
            Dad = dad; OrigenPrefijo = origenPrefijo; OrigenSufijo = origenSufijo;
            VidaValida = vidaValida; VidaPreferida = vidaPreferida; Prefijo = prefijo;
            OmitirComoOrigen = omitirComoOrigen;
            // Order matters. Unknown stability overrides the DAD state, and only a preferred IPv6
            // address with a random suffix counts as temporary. A preferred IPv4 address is always
            // stable.
            Estabilidad = estabilidadDesconocida ? "no_determinada"
                : dad == 1 ? "tentativa" : dad == 2 ? "duplicada" : dad == 3 ? "obsoleta"
                : dad != DadPreferida ? "invalida"
                : !v4 && origenSufijo == SufijoAleatorio ? "temporal" : "estable";
            // Loopback and link-local addresses (169.254.x.x, fe80::/10) get a reason.
            // Omitted-as-source is recorded only when no other reason applies, and any reason
            // makes the address ineligible.
            Motivo = IPAddress.IsLoopback(ip) ? "bucle_local"
                : v4 ? (Direccion.StartsWith("169.254.", StringComparison.Ordinal) ? "enlace_local" : null)
                : ip.IsIPv6LinkLocal ? "enlace_local"
                : null;
            if (Motivo == null && omitirComoOrigen) Motivo = "omitida_como_origen";
        }

        internal string Familia { get; }
        internal string Direccion { get; }
        internal uint Dad { get; }
        internal uint OrigenPrefijo { get; }
        internal uint OrigenSufijo { get; }
        internal uint VidaValida { get; }
        internal uint VidaPreferida { get; }
        internal byte Prefijo { get; }
        internal bool OmitirComoOrigen { get; }
        internal string Estabilidad { get; }
        internal string Motivo { get; }

        /// <summary>
        /// Si puede publicarse con la edad dada de la fotografía: la selección automática exige una
        /// dirección estable y aún preferida; la fijada admite además temporales o de estabilidad no
        /// determinada mientras sigan siendo válidas.
        /// </summary>
        internal bool Elegible(TimeSpan edadFotografia, bool automatica)
        {
            if (Motivo != null || !Dura(VidaValida, edadFotografia)) return false;
            return automatica
                ? Estabilidad == "estable" && Dura(VidaPreferida, edadFotografia)
                : Estabilidad == "estable" || Estabilidad == "temporal" || Estabilidad == "no_determinada";
        }

        /// <summary>
        /// The lifetime must strictly exceed the snapshot age: 300 s of validity at age 300 s no
        /// longer lasts. The infinite marker always lasts.
        /// </summary>
        private static bool Dura(uint segundos, TimeSpan edad)
            => segundos == Infinita || TimeSpan.FromSeconds(segundos) > edad;
    }
}

#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using Renvedor.Comunicacion;
using Renvedor.Persistencia;
using Jalnevex.SDK;

namespace Renvedor.Servicio
{
    /// <summary>Dirección elegida para una fuente, o el código de espera si no hay; con dirección, el código es una advertencia.</summary>
    internal sealed class SeleccionDireccionDdns
    {
        /// <summary>
        /// With no address, Codigo is the reason to wait. With an address, Codigo is a warning or
        /// null.
        /// </summary>
        internal SeleccionDireccionDdns(DireccionDdns direccion, string codigo)
        {
            Direccion = direccion;
            Codigo = codigo;
        }

        internal DireccionDdns Direccion { get; }
        internal string Codigo { get; }
    }

    /// <summary>Elige la dirección de una fuente declarada (NIC, familia, única o fijada) en la fotografía vigente.</summary>
    internal static class SelectorDireccionesDdns
    {
        internal static SeleccionDireccionDdns Elegir(FotografiaDireccionesDdns fotografia,
            FuentePoliticaDdns fuente, TimeSpan ahora)
        {
            // A missing snapshot, a missing source or an expired snapshot all wait with the same
            // code.
            if (fotografia == null || fuente == null || !fotografia.Vigente(ahora))
                return Espera("ddns_fuente_no_disponible");
            InterfazDdns nic = fotografia.Interfaces.FirstOrDefault(i => i.Nic == fuente.Nic);
            if (nic == null) return Espera("ddns_interfaz_ausente");
            // The snapshot's age is passed into every eligibility check.
            TimeSpan edad = ahora - fotografia.Leida;
            // A NIC that is not operational offers no addresses, which leads to
            // ddns_direccion_no_disponible.
            DireccionDdns[] familia = nic.Operativa
                ? nic.Direcciones.Where(d => d.Familia == fuente.Familia).ToArray()
                : new DireccionDdns[0];
            // A fixed address is accepted under the relaxed check. If its stability is
            // undetermined, it is returned with a warning instead of waiting.
            if (fuente.Seleccion == "direccion_fijada")
            {
                DireccionDdns fijada = familia.FirstOrDefault(d => d.Direccion == fuente.DireccionFijada);
                if (fijada == null) return Espera("ddns_direccion_no_disponible");
                if (!fijada.Elegible(edad, false)) return Espera("ddns_direccion_no_elegible");
                return new SeleccionDireccionDdns(fijada,
                    fijada.Estabilidad == "no_determinada" ? "ddns_estabilidad_no_determinada" : null);
            }
            // Exactly one eligible address is chosen. With more than one, nothing is picked and
            // the selector waits as ambiguous.
            DireccionDdns[] elegibles = familia.Where(d => d.Elegible(edad, true)).ToArray();
            if (elegibles.Length == 1) return new SeleccionDireccionDdns(elegibles[0], null);
            if (elegibles.Length > 1) return Espera("ddns_seleccion_ambigua");
            // If none pass the strict check but some undetermined address passes the relaxed one,
            // the wait is for stability.
            if (familia.Any(d => d.Estabilidad == "no_determinada" && d.Elegible(edad, false)))
                return Espera("ddns_estabilidad_no_determinada");
            return Espera(familia.Length == 0 ? "ddns_direccion_no_disponible" : "ddns_direccion_no_elegible");
        }

        /// <summary>Comprueba una fuente al configurarla: la NIC debe existir y una dirección fijada ser elegible.</summary>
        internal static void Validar(FotografiaDireccionesDdns fotografia, FuentePoliticaDdns fuente, TimeSpan ahora)
        {
            // A null source passes. Only an unavailable snapshot, an unknown NIC or an unusable
            // fixed address are rejected. Ambiguity and stability waits pass validation.
            if (fuente == null) return;
            string codigo = Elegir(fotografia, fuente, ahora).Codigo;
            if (codigo == "ddns_fuente_no_disponible")
                throw new ErrorConfiguracion(codigo, "La fuente de direcciones todavía no está disponible.", "fuente");
            if (codigo == "ddns_interfaz_ausente")
                throw new ErrorConfiguracion("ddns_nic_desconocida", "La NIC indicada no existe en este equipo.", "fuente.nic_guid");
            if (fuente.Seleccion == "direccion_fijada"
                && (codigo == "ddns_direccion_no_disponible" || codigo == "ddns_direccion_no_elegible"))
                throw new ErrorConfiguracion("ddns_direccion_no_elegible", "La dirección fijada no es elegible en esa NIC.", "fuente.direccion");
        }

        private static SeleccionDireccionDdns Espera(string codigo) => new SeleccionDireccionDdns(null, codigo);
    }

    /// <summary>Estado deseado de una política para su concesión, con la estabilidad de la dirección elegida.</summary>
    internal sealed class ObjetivoDdns
    {
        internal ObjetivoDdns(PoliticaDdns politica, string tipo, string direccion, string referencia,
            TimeSpan desde, bool estable, string advertencia)
        {
            Modo = politica.Modo; Revision = politica.Revision; Tipo = tipo; Direccion = direccion;
            Referencia = referencia; Desde = desde; Estable = estable; Advertencia = advertencia;
            // In "observada" mode, valor is null. Any type other than "A" is written as IPv6.
            var valor = Modo == "observada" ? null : new Dictionary<string, object>
            {
                [tipo == "A" ? "direccionIpv4" : "direccionIpv6"] = direccion
            };
            Json = System.Text.Encoding.UTF8.GetString(JsonEstricto.Escribir(new Dictionary<string, object>
            {
                ["tipo"] = tipo, ["modo"] = Modo, ["valor"] = valor
            }));
        }

        internal string Modo { get; }
        internal long Revision { get; }
        internal string Tipo { get; }
        internal string Direccion { get; }
        internal string Referencia { get; }
        internal TimeSpan Desde { get; }
        internal bool Estable { get; }
        internal string Advertencia { get; }
        /// <summary>Estado deseado canónico {"tipo","modo","valor"}.</summary>
        internal string Json { get; }

        /// <summary>
        /// In "observada" mode, the desired state carries no address.
        /// </summary>
        internal DdnsIntention Intencion(string concesion, string versionEsperada, string solicitud)
            => new DdnsIntention(concesion, versionEsperada,
                Modo == "observada" ? DdnsDesiredState.Observed()
                : Tipo == "A" ? DdnsDesiredState.Ipv4(Direccion) : DdnsDesiredState.Ipv6(Direccion),
                solicitud);
    }
}

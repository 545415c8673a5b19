/*
 * Reads network interface addresses for DDNS in the background and turns the latest reading into a
 * query view of interfaces and their IPv4/IPv6 addresses. Procesar is called repeatedly. Each call
 * checks whether its inputs changed, collects a finished read, republishes the view when something
 * moved, and starts the next read when one is due. A context counter ties each read to the inputs
 * that were current when it started, so results from before a change are discarded. Cerrar stops
 * further processing and waits for any read still running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Renvedor.Comunicacion;
using Renvedor.Contratos;

namespace Renvedor.Servicio;

internal sealed class GestorDireccionesDdns
{
    private readonly IReloj reloj;
    private readonly Func<FotografiaDireccionesDdns> leer;
    private Task<FotografiaDireccionesDdns>? pendiente;
    /// <summary>
    /// Monotonic time when the next read may start; resetting it to zero forces an immediate read.
    /// </summary>
    private TimeSpan siguiente;
    private bool necesaria;
    private bool cerrado;
    /// <summary>
    /// Freshness of the snapshot at the last publish, so the view is rebuilt when validity flips.
    /// </summary>
    private bool ultimaVigencia;
    private bool ultimaSuspension;
    /// <summary>
    /// Incremented whenever the inputs change. contextoLectura records its value when a read
    /// starts, and only a read with a matching value is accepted.
    /// </summary>
    private long contexto;
    private long contextoLectura;
    private Guid? generacion;
    private Guid? cliente;
    private long versionEnergia;
    /// <summary>
    /// Volatile because the properties expose these references without a lock.
    /// </summary>
    private volatile FotografiaDireccionesDdns? fotografia;
    private volatile VistaFuentesDdns? vista;
    private volatile string? codigo;

    internal GestorDireccionesDdns(IReloj reloj, Func<FotografiaDireccionesDdns>? leer = null)
    {
        this.reloj = reloj;
        this.leer = leer ?? (() => NativasDireccionesDdns.Leer(reloj));
    }

    internal VistaFuentesDdns? Vista => vista;
    /// <summary>
    /// The snapshot is exposed only while reading is required and the last attempt left no error
    /// code.
    /// </summary>
    internal FotografiaDireccionesDdns? Fotografia =>
        codigo is null && necesaria ? fotografia : null;
    internal string? Codigo => codigo;

    internal void Procesar(
        bool requerida,
        Guid? destino,
        bool suspendida,
        Guid? identidadCliente = null,
        long energia = 0)
    {
        if (cerrado) return;
        // A change in destination, requirement, suspension, client identity or energy version
        // invalidates the current results and makes the next read due at once.
        var cambio = generacion != destino || necesaria != requerida ||
            ultimaSuspension != suspendida ||
            cliente != identidadCliente || versionEnergia != energia;
        generacion = destino; necesaria = requerida; ultimaSuspension = suspendida;
        cliente = identidadCliente; versionEnergia = energia;
        if (cambio) { contexto++; fotografia = null; vista = null; codigo = null;
            siguiente = TimeSpan.Zero; }
        var concluida = pendiente?.IsCompleted == true;
        if (concluida)
        {
            try
            {
                var actual = pendiente!.GetAwaiter().GetResult();
                // A read that finished after the inputs changed, or while reading was not required
                // or suspended, is dropped.
                if (contextoLectura == contexto && requerida && !suspendida)
                { fotografia = actual; codigo = null; }
            }
            catch (Exception error)
            {
                // Win32 error 5, access denied, gets its own code; any other failure is reported
                // as a generic read failure.
                if (requerida && contextoLectura == contexto)
                    codigo = error is Win32Exception { NativeErrorCode: 5 } ?
                        "ddns_acceso_denegado" : "ddns_lectura_fallida";
            }
            // Whether accepted or failed, the finished task is released so another read can start.
            pendiente = null;
        }
        // When reading is not required or is suspended, no view is published and no read starts;
        // suspension also clears the published data.
        if (!requerida || suspendida)
        {
            if (suspendida) { fotografia = null; vista = null; }
            return;
        }
        var vigente = fotografia?.Vigente(reloj.TiempoMonotonico) == true;
        // The view is republished when inputs changed, a read finished, or the snapshot crossed
        // its validity boundary.
        if (cambio || concluida || vigente != ultimaVigencia)
        {
            Publicar(vigente);
            ultimaVigencia = vigente;
        }
        // At most one read runs at a time, and the next one is scheduled DireccionesSegundos after
        // this one starts, not after it ends.
        if (pendiente is null && reloj.TiempoMonotonico >= siguiente)
        {
            siguiente = reloj.TiempoMonotonico + TimeSpan.FromSeconds(PredeterminadosDdns.DireccionesSegundos);
            contextoLectura = contexto;
            pendiente = Task.Run(leer);
        }
    }

    internal void Cerrar()
    {
        cerrado = true;
        if (pendiente is not null)
        {
            // Errors from the last read are ignored on close.
            try { pendiente.GetAwaiter().GetResult(); } catch (Exception) { }
        }
        pendiente = null;
        fotografia = null;
        vista = null;
    }

    private void Publicar(bool vigente)
    {
        var actual = fotografia;
        // With no snapshot, the view is empty and carries the error code or
        // ddns_fuente_no_disponible; a fresh Guid as its key makes each such view distinct.
        if (actual is null)
        {
            vista = new VistaFuentesDdns(
                Guid.NewGuid().ToString("D"), [], new Dictionary<string,
                IEnumerable<FilaConsulta>>(), codigo ?? "ddns_fuente_no_disponible");
            return;
        }
        var nics = new List<FilaConsulta>();
        var tablas = new Dictionary<string, IEnumerable<FilaConsulta>>(StringComparer.Ordinal);
        foreach (var nic in actual.Interfaces)
        {
            var id = nic.Nic.ToString("D");
            // Address age is measured from when the snapshot was read, using the monotonic clock.
            var edad = reloj.TiempoMonotonico - actual.Leida;
            // Candidate counts use the same Elegible(edad, true) test as elegible_automatica, and
            // are 0 unless the snapshot is valid and the interface is operational.
            nics.Add(new(id, new Dictionary<string, object?>
            {
                ["nic_guid"] = id, ["alias"] = nic.Alias,
                ["operativa"] = nic.Operativa,
                ["vigente"] = vigente,
                ["fecha_lectura_utc"] = actual.FechaUtc.ToString("o"),
                ["candidatas_ipv4"] = vigente && nic.Operativa
                    ? nic.Direcciones.Count(d => d.Familia == "ipv4" && d.Elegible(edad, true))
                    : 0,
                ["candidatas_ipv6"] = vigente && nic.Operativa
                    ? nic.Direcciones.Count(d => d.Familia == "ipv6" && d.Elegible(edad, true))
                    : 0
            }));
            // One table is built per interface and family, keyed "guid|ipv4" or "guid|ipv6", even
            // when it is empty. In each row, motivo falls back to the stability value when that is
            // not "estable", and is nic_no_operativa for an interface that is down.
            foreach (var familia in new[] { "ipv4", "ipv6" })
                tablas.Add(id + "|" + familia, nic.Direcciones
                    .Where(d => d.Familia == familia)
                    .Select(d => new FilaConsulta(d.Direccion, new Dictionary<string, object?>
                    {
                        ["nic_guid"] = id, ["familia"] = familia,
                        ["direccion"] = d.Direccion,
                        ["dad"] = d.Dad.ToString(CultureInfo.InvariantCulture),
                        ["origen_prefijo"] =
                            d.OrigenPrefijo.ToString(CultureInfo.InvariantCulture),
                        ["origen_sufijo"] =
                            d.OrigenSufijo.ToString(CultureInfo.InvariantCulture),
                        ["vida_valida_s"] = (long)d.VidaValida,
                        ["vida_preferida_s"] = (long)d.VidaPreferida,
                        ["prefijo"] = (long)d.Prefijo,
                        ["skip_as_source"] = d.OmitirComoOrigen,
                        ["estabilidad"] = d.Estabilidad,
                        ["elegible_automatica"] =
                            vigente && nic.Operativa && d.Elegible(edad, true),
                        ["elegible_explicita"] =
                            vigente && nic.Operativa && d.Elegible(edad, false),
                        ["motivo"] = nic.Operativa
                            ? d.Motivo ?? (d.Estabilidad != "estable" ? d.Estabilidad : null)
                            : "nic_no_operativa",
                        ["vigente"] = vigente,
                        ["fecha_lectura_utc"] = actual.FechaUtc.ToString("o")
                    })).ToArray());
        }
        // The view key combines generation, snapshot version and validity, so it changes whenever
        // any of them does.
        vista = new VistaFuentesDdns(generacion + ":" + actual.Version + ":" + vigente,
            nics, tablas, codigo);
    }
}

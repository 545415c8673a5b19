/*
 * Holds the per-NIC state of one scheduled network signal: its identity, settings, window, context
 * and latest status and failure details. The constructor copies identity and settings from the
 * persisted setting.
 */
using System;
using System.Collections.Generic;
using Renvedor.Contratos;
using Renvedor.Medicion;
using PersistenciaAjuste = Renvedor.Persistencia.AjustePersistido;

namespace Renvedor.Servicio;

/// <summary>Mantiene el contexto y la última causa de una NIC de red programada.</summary>
internal sealed class EstadoRed
{
    internal readonly IdentidadSenal Identidad;
    internal readonly VentanaRed Ventana;
    internal readonly bool Recepcion;
    internal readonly Dictionary<string, object?> Contexto;
    internal string Estado = "inicializando";
    internal ConfiguracionSenal Configuracion;
    internal bool CompletaObservada;
    internal string? Firma, Referencia, Error, UltimoError, Detalle;
    internal TimeSpan ProximaEvaluacion;
    internal long? CodigoWindows;

    internal EstadoRed(PersistenciaAjuste ajuste, IReloj reloj)
    {
        Identidad = ajuste.Identidad;
        Configuracion = ajuste.Configuracion;
        // Only the signal whose key is exactly "red_recepcion" counts as reception. Every other
        // key counts as not reception.
        Recepcion = Identidad.Clave == "red_recepcion";
        Contexto = new() { ["nic"] = ajuste.NombreOriginal };
        // The capture callback throws InvalidOperationException if it is ever invoked, so samples
        // for this window must be supplied from outside.
        Ventana = new(Configuracion, reloj, () =>
            throw new InvalidOperationException("El coordinador aporta la fotografía de NIC."));
    }
}

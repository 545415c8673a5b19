using System;
using System.Collections.Generic;
using Renvedor.Contratos;
using Renvedor.Medicion;
using Renvedor.Persistencia;

namespace Renvedor.Servicio;

/// <summary>Mantiene la ventana, el contexto y la última causa de actividad de una unidad programada.</summary>
internal sealed class EstadoActividad
{
    internal readonly IdentidadSenal Identidad;
    internal readonly VentanaExtremos<MuestraActividad> Ventana;
    internal readonly Dictionary<string, object?> Contexto;
    internal string Estado = "inicializando";
    internal ConfiguracionSenal Configuracion;
    internal bool CompletaObservada;
    internal string? Firma, Referencia, Topologia, Etiqueta, Error, UltimoError, Detalle;
    internal uint? Disco;
    internal TimeSpan ProximaEvaluacion;
    internal long? CodigoWindows;

    internal EstadoActividad(AjustePersistido ajuste, IReloj reloj, IFuenteActividad fuente)
    {
        Identidad = ajuste.Identidad;
        Configuracion = ajuste.Configuracion;
        Contexto = new() { ["unidad"] = Identidad.Tag, ["metodo"] = "physicaldisk_idle" };
        // The first delegate throws because extremes come only from the collector. The checks
        // return null to accept a sample or pair, or an error code otherwise. A state above 1
        // means the counter is unavailable, and a negative value means an inconsistent reading. A
        // pair needs the first value not to decrease and the second to strictly increase,
        // otherwise it counts as a counter reset. Samples combine only with the same disk, query
        // and type.
        Ventana = new(Configuracion, reloj,
            () => throw new InvalidOperationException("El recopilador aporta los extremos de actividad."),
            m => m.Datos.Estado <= 1 ? (m.Datos.Primero >= 0 && m.Datos.Segundo >= 0
                ? null
                : "lectura_inconsistente") : "contador_no_disponible",
            (a, b) => b.Datos.Primero >= a.Datos.Primero && b.Datos.Segundo > a.Datos.Segundo
                ? null
                : "contador_reiniciado",
            (a, b) => a.Disco == b.Disco && a.Consulta == b.Consulta && a.Tipo == b.Tipo,
            (a, b, _) => fuente.Calcular(a, b));
    }
}

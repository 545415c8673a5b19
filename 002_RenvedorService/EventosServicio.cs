using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Renvedor.Servicio;

/// <summary>Códigos del registro de eventos; el valor es el identificador del evento.</summary>
internal enum CodigoEvento
{
    /// <summary>
    /// Values are the event log IDs, grouped by hundreds: lifecycle, runtime, configuration store,
    /// local channel, then connection and delivery. Changing a value changes the ID seen in the
    /// log.
    /// </summary>
    Inicio = 1000, Parada = 1001,
    ColaSaturada = 1100, ConsumoSuperado = 1101, FalloInterno = 1102,
    BaseAusente = 1200, BaseCorrupta = 1201, AccesoDenegado = 1202, FormatoIncompatible = 1203,
    ConfiguracionInvalida = 1204, SecretoNoRecuperable = 1205, PerfilInvalido = 1206,
    TemporalNoDisponible = 1207, BaseInaccesible = 1208, Ocupado = 1209, EspacioInsuficiente = 1210,
    CanalNoDisponible = 1300, ClienteNoAutenticado = 1301,
    ConexionReintentando = 1400, AutenticacionSuspendida = 1401, FalloControlSdk = 1402,
    EntregaPausada = 1403, RechazadosPendientes = 1404
}

/// <summary>
/// Carries the numeric ID, entry type and text that are passed unchanged to the event log.
/// </summary>
internal sealed class EventoServicio
{
    internal int Identificador { get; }
    internal EventLogEntryType Tipo { get; }
    internal string Mensaje { get; }
    internal EventoServicio(int identificador, EventLogEntryType tipo, string mensaje)
    {
        Identificador = identificador; Tipo = tipo; Mensaje = mensaje;
    }
}

/// <summary>Tipo y texto de cada código; el texto se lee también tras "recuperación de ".</summary>
internal static class CatalogoEventos
{
    /// <summary>
    /// Every code needs an entry, or Crear throws KeyNotFoundException. Texts start with a
    /// lowercase article and end with a period because they also complete phrases such as
    /// "recuperación de ".
    /// </summary>
    private static readonly Dictionary<CodigoEvento, (EventLogEntryType Tipo, string Mensaje)> textos = new()
    {
        [CodigoEvento.Inicio] = (EventLogEntryType.Information, "el inicio del servicio."),
        [CodigoEvento.Parada] = (EventLogEntryType.Information, "la parada del servicio."),
        [CodigoEvento.ColaSaturada] = (EventLogEntryType.Warning, "la cola interna de diagnósticos saturada."),
        [CodigoEvento.ConsumoSuperado] = (EventLogEntryType.Warning, "el consumo de recursos del servicio por encima de su límite."),
        [CodigoEvento.FalloInterno] = (EventLogEntryType.Error, "un fallo interno del servicio."),
        [CodigoEvento.BaseAusente] = (EventLogEntryType.Error, "la base de configuración ausente."),
        [CodigoEvento.BaseCorrupta] = (EventLogEntryType.Error, "la base de configuración dañada."),
        [CodigoEvento.AccesoDenegado] = (EventLogEntryType.Error, "el acceso denegado a la base de configuración."),
        [CodigoEvento.FormatoIncompatible] = (EventLogEntryType.Error, "el formato incompatible de la base de configuración."),
        [CodigoEvento.ConfiguracionInvalida] = (EventLogEntryType.Warning, "la conexión con Jalnevex sin configurar o no válida."),
        [CodigoEvento.SecretoNoRecuperable] = (EventLogEntryType.Error, "el secreto de conexión no recuperable."),
        [CodigoEvento.PerfilInvalido] = (EventLogEntryType.Error, "la identidad del servicio no válida."),
        [CodigoEvento.TemporalNoDisponible] = (EventLogEntryType.Error, "la carpeta temporal del servicio no disponible."),
        [CodigoEvento.BaseInaccesible] = (EventLogEntryType.Error, "la base de configuración inaccesible."),
        [CodigoEvento.Ocupado] = (EventLogEntryType.Warning, "la base de configuración ocupada."),
        [CodigoEvento.EspacioInsuficiente] = (EventLogEntryType.Error, "el espacio en disco insuficiente para la configuración."),
        [CodigoEvento.CanalNoDisponible] = (EventLogEntryType.Error, "el canal local de consultas no disponible."),
        [CodigoEvento.ClienteNoAutenticado] = (EventLogEntryType.Warning, "un cliente local no autenticado en el canal."),
        [CodigoEvento.ConexionReintentando] = (EventLogEntryType.Warning, "la conexión con Jalnevex en reintento."),
        [CodigoEvento.AutenticacionSuspendida] = (EventLogEntryType.Error, "la autenticación con Jalnevex suspendida."),
        [CodigoEvento.FalloControlSdk] = (EventLogEntryType.Error, "el fallo de control del SDK de Jalnevex."),
        [CodigoEvento.EntregaPausada] = (EventLogEntryType.Warning, "la entrega de observaciones en pausa."),
        [CodigoEvento.RechazadosPendientes] = (EventLogEntryType.Warning, "las observaciones rechazadas pendientes de revisión.")
    };

    /// <summary>
    /// The event ID is the enum's numeric value.
    /// </summary>
    internal static EventoServicio Crear(CodigoEvento codigo)
    {
        var texto = textos[codigo];
        return new EventoServicio((int)codigo, texto.Tipo, texto.Mensaje);
    }
}

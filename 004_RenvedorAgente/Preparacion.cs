/*
 * Holds a prepared change in memory between preparation and confirmation: the ticket, the
 * initiating actor, the start time, a summary stored as JSON bytes and the request objects of
 * various kinds. Identificador and Huella read from the first of those objects that is present.
 */
using System;
using Renvedor.Comunicacion;
using Renvedor.Persistencia;
namespace Renvedor.Mutaciones
{
    // Estado transitorio de memoria: no crea confirmaciones.
    internal sealed class Preparacion : IDisposable
    {
        /// <summary>
        /// Ejecutando and Ejecutor are the only mutable fields; Resumen holds the bytes that
        /// JsonEstricto.Escribir produced at construction.
        /// </summary>
        internal readonly string Ticket; internal readonly ActorCanal Iniciador; internal readonly SolicitudConfiguracion Solicitud; internal readonly SolicitudAccionSdk AccionSdk; internal readonly PlanCambio Plan; internal readonly SolicitudReconstruccion Reconstruccion; internal readonly SolicitudConfiguracionDdns Ddns; internal readonly SolicitudSenalExterna Externa; internal readonly long Inicio; internal readonly byte[] Resumen; internal bool Ejecutando; internal string Ejecutor;
        internal Preparacion(string ticket, ActorCanal iniciador, SolicitudConfiguracion solicitud, long inicio, object resumen, SolicitudAccionSdk accionSdk=null, PlanCambio plan=null, SolicitudReconstruccion reconstruccion=null, SolicitudConfiguracionDdns ddns=null, SolicitudSenalExterna externa=null)
        { Ticket=ticket; Iniciador=iniciador; Solicitud=solicitud; AccionSdk=accionSdk; Plan=plan; Reconstruccion=reconstruccion; Ddns=ddns; Externa=externa; Inicio=inicio; Resumen=JsonEstricto.Escribir(resumen); }
        /// <summary>
        /// The order of precedence is Externa, Ddns, Reconstruccion, Solicitud, then AccionSdk.
        /// Plan is never read, and if all of these are null the last access throws
        /// NullReferenceException.
        /// </summary>
        internal Guid Identificador => Externa?.Solicitud??Ddns?.Solicitud??Reconstruccion?.Solicitud??(Solicitud!=null?Solicitud.Solicitud:AccionSdk.Solicitud);
        internal string Huella => Externa?.Huella ?? Ddns?.Huella ?? Reconstruccion?.Huella ?? (Solicitud!=null?Solicitud.HuellaContenido:AccionSdk.Huella);
        /// <summary>
        /// Only Solicitud is disposed; the other request objects are left untouched.
        /// </summary>
        public void Dispose(){Solicitud?.Dispose();}
    }
}

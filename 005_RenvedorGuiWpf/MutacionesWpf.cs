/*
 * Runs a two-step change against a local service: prepare, describe, launch a confirmation, then
 * reconcile the outcome. MutacionesWpf.Preparar sends PrepareMutation with a fresh GUID and the
 * view's expected epoch and revision, then wraps the reply in PreparacionWpf, which validates its
 * shape. ResumenMutacionWpf.Describir turns that preparation into Spanish text for the user.
 * Ejecutar launches the ticket once through the launcher, cancels the ticket when the launcher
 * returns 2, and otherwise asks GetOperationResult for the outcome. Transport failures during
 * cancel, launch and reconciliation become result codes or are ignored rather than thrown.
 */
using Renvedor.Comunicacion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace Renvedor.InterfazWpf;

/// <summary>
/// Validated snapshot of one prepared change: its data, ticket, request id and kind.
/// </summary>
internal sealed class PreparacionWpf{
internal Dictionary<string,object?>Datos{get;}
internal string Ticket{get;}
internal string Identificador{get;}
internal string Tipo{get;}
/// <summary>
/// Launch flag: 0 until the first reservation, then 1 for good.
/// </summary>
private int lanzamientoIniciado;
/// <summary>
/// CompareExchange lets exactly one caller, even across threads, see 0 and set 1; every later call
/// returns false.
/// </summary>
internal bool ReservarLanzamiento()=>Interlocked.CompareExchange(ref lanzamientoIniciado,1,0)==0;
internal PreparacionWpf(Dictionary<string,object?>datos){
    // Datos is rebuilt by writing and re-reading with JsonEstricto. The casts below throw
    // KeyNotFoundException or InvalidCastException, not ArgumentException, when a key is missing
    // or has the wrong type.
    Datos=(Dictionary<string,object?>)JsonEstricto.Leer(JsonEstricto.Escribir(datos))!;
    Ticket=(string)Datos["ticket"]!;
    Identificador=(string)Datos["mutationRequestId"]!;
    var resumen=(Dictionary<string,object?>)Datos["summary"]!;
    Tipo=(string)resumen["kind"]!;
    // The impact check needs requiresConfirmation to be a real bool and resources to be a list.
    // Other types are rejected even when they look equivalent.
    if(Datos["requiresConfirmation"]is not bool||Datos["resources"]is not IList){
        throw new ArgumentException("La preparación no contiene un impacto válido.");
    }
    // Only these eight kinds are accepted; any other kind stops the preparation here.
    if(Tipo is not("ApplyExternalSignal"or"ApplyConfiguration"or"ApplyDdnsConfiguration"or"RebuildConfiguration"or"RetryAuthentication"or"RetryDelivery"or"RestartSdk"or"DiscardRejected"))throw new ArgumentException("Tipo de operación no admitido.");
    // The ticket must be exactly 43 characters of letters, digits, '_' or '-'. The id must be a
    // canonical lowercase "D" GUID: an uppercase id parses but fails the ToString("D") round trip.
    // The hash must be 64 hex digits, and a null hash becomes "" and fails. The \A and \z anchors
    // also reject a trailing newline.
    if(!Regex.IsMatch(Ticket??"","\\A[A-Za-z0-9_-]{43}\\z")||!Guid.TryParseExact(Identificador,"D",out var guid)||guid.ToString("D")!=Identificador||!Regex.IsMatch((string)Datos["contentHash"]??"","\\A[0-9a-fA-F]{64}\\z"))throw new ArgumentException("La preparación no contiene identificaciones válidas.");
    // Only DDNS preparations get the extra cross-check between the impact and the resources.
    if(Tipo=="ApplyDdnsConfiguration")ValidarImpactoDdns(resumen);
}
/// <summary>
/// Builds the confirmation payload. confirmedImpact stays null unless confirmation is required. For
/// DDNS it is the summary's impact. Otherwise the resources go under "losses" for
/// RebuildConfiguration, "ids" for DiscardRejected and "generations" for every other kind.
/// </summary>
internal Dictionary<string,object?>Compromiso(){
    object? impacto=null;
    if(Equals(Datos["requiresConfirmation"],true)){
        if(Tipo=="ApplyDdnsConfiguration")impacto=((Dictionary<string,object?>)Datos["summary"]!)["impact"];
        else{var propiedad=Tipo=="RebuildConfiguration"?"losses":Tipo=="DiscardRejected"?"ids":"generations";impacto=new Dictionary<string,object?>{[propiedad]=Datos["resources"]};}
    }
    return new()
    {
        ["mutationRequestId"]=Identificador,
        ["ticket"]=Ticket,
        ["contentHash"]=Datos["contentHash"],
        ["confirmedImpact"]=impacto
    };
}
/// <summary>
/// The impact key must exist even when its value is null. This check runs from the constructor,
/// after Datos and the basic fields are set.
/// </summary>
private void ValidarImpactoDdns(Dictionary<string,object?>resumen){
    if(!resumen.TryGetValue("impact",out var bruto))throw new ArgumentException("Falta el impacto DDNS.");
    // With no confirmation required, a DDNS impact must be null and resources empty; otherwise the
    // data contradict each other.
    if(!Equals(Datos["requiresConfirmation"],true)){if(bruto!=null||((IList)Datos["resources"]!).Count!=0)throw new ArgumentException("Impacto DDNS contradictorio.");return;}
    // The impact must have exactly these two keys, and both values must be lists.
    if(bruto is not Dictionary<string,object?>impacto||impacto.Count!=2||!impacto.ContainsKey("concesiones_reconfirmadas")||!impacto.ContainsKey("intenciones_abandonadas")||impacto["concesiones_reconfirmadas"]is not IList||impacto["intenciones_abandonadas"]is not IList)throw new ArgumentException("Impacto DDNS no reconocido.");
    // Every listed id in both lists must be a string.
    foreach(var campo in new[]{"concesiones_reconfirmadas","intenciones_abandonadas"})foreach(var item in (IList)impacto[campo]!)if(item is not string)throw new ArgumentException("Identificador de impacto DDNS no válido.");
    // A confirmed DDNS change must reconfirm at least one grant.
    if(((IList)impacto["concesiones_reconfirmadas"]!).Count==0)throw new ArgumentException("La reconfirmación DDNS no enumera concesiones.");
    // Compares the serialized text of both lists, so order matters: ["a","b"] against ["b","a"] is
    // rejected.
    if(!JsonEstricto.Escribir(impacto["concesiones_reconfirmadas"]).SequenceEqual(JsonEstricto.Escribir(Datos["resources"])))throw new ArgumentException("Los recursos DDNS no coinciden con el impacto.");
}
}

/// <summary>
/// Outcome shown to the user: a code, a message, whether to reload state, and the request id when
/// one is known.
/// </summary>
internal sealed class ResultadoMutacionWpf{
internal string Codigo{get;}
internal string Mensaje{get;}
internal bool Recargar{get;}
internal string? Identificador{get;}
internal ResultadoMutacionWpf(string codigo,string mensaje,bool recargar,string? identificador=null){Codigo=codigo;Mensaje=mensaje;Recargar=recargar;Identificador=identificador;}
}

internal sealed class MutacionesWpf{
private readonly IFuenteConsultaWpf fuente;
private readonly ILanzadorMutacionWpf lanzador;
internal MutacionesWpf(IFuenteConsultaWpf fuente,ILanzadorMutacionWpf lanzador){this.fuente=fuente;this.lanzador=lanzador;}
internal async Task<PreparacionWpf>Preparar(VistaWpf vista,string tipo,Dictionary<string,object?>cuerpo,CancellationToken cancelar){
    // Preparing needs a view that was already queried, is available and carries a service instance
    // id.
    if(vista==null||!vista.Disponible||string.IsNullOrEmpty(vista.Instancia))throw new ArgumentException("Consulte primero el servicio.");
    // New id for each preparation; it must come back in the reply and is later the key for
    // GetOperationResult.
    var id=Guid.NewGuid().ToString("D");
    // An empty epoch or revision is sent as null, not as an empty string.
    var respuesta=await fuente.Consultar("PrepareMutation",new Dictionary<string,object?>{["mutationRequestId"]=id,["kind"]=tipo,["expectedEpoch"]=string.IsNullOrEmpty(vista.Epoca)?null:vista.Epoca,["expectedRevision"]=string.IsNullOrEmpty(vista.Revision)?null:vista.Revision,["body"]=cuerpo},cancelar);
    ExigirCorrecta(respuesta);
    // A different instance id means the service restarted since the view was read, so the prepared
    // draft is refused.
    if(!Equals(respuesta["serviceInstanceId"],vista.Instancia))throw new ErrorConsultaWpf("revision_conflictiva","El servicio se reinició. Recargue y revise los cambios de nuevo.");
    var preparada=new PreparacionWpf((Dictionary<string,object?>)respuesta["data"]!);
    // The reply must echo the same request id and kind, or it belongs to some other operation.
    if(preparada.Identificador!=id||preparada.Tipo!=tipo)throw new ErrorConsultaWpf("mensaje_invalido","La preparación no corresponde a la operación solicitada.");
    return preparada;
}
internal async Task Cancelar(PreparacionWpf preparada){
    // Uses CancellationToken.None so the cancel is not cut short. Transport failures are ignored,
    // but any other exception still propagates.
    try{await fuente.Consultar("CancelMutation",new Dictionary<string,object?>{["ticket"]=preparada.Ticket},CancellationToken.None);}catch(Exception error)when(EsFalloTransporte(error)){}
}
internal async Task<ResultadoMutacionWpf>Ejecutar(PreparacionWpf preparada){
    // A repeat call on an already launched preparation never relaunches; it only reports the
    // stored result.
    if(!preparada.ReservarLanzamiento())return await Reconciliar(preparada.Identificador);
    int codigo;
    try{
        codigo=await lanzador.Ejecutar(preparada.Ticket);
    }
    catch(Exception error)when(EsFalloTransporte(error)){
        // A transport failure becomes 3, which like every code other than 2 leads to
        // reconciliation, because the change may already have run.
        codigo=3;
    }
    // Code 2 cancels the ticket and returns a result with Recargar false.
    if(codigo==2){await Cancelar(preparada);return new("cancelada","Operación cancelada antes de confirmar. No se han solicitado cambios.",false);}
    return await Reconciliar(preparada.Identificador);
}
internal async Task<ResultadoMutacionWpf>Reconciliar(string identificador){
    try{
        // Not cancellable, so the outcome query always runs to completion or to a transport
        // failure.
        var operacion=await fuente.Consultar("GetOperationResult",new Dictionary<string,object?>{["mutationRequestId"]=identificador},CancellationToken.None);
        var tipo=(string)operacion["result"]!;
        var error=operacion["error"]as Dictionary<string,object?>;
        // The error's code, when present, replaces the result type as the reported code.
        var codigo=error==null?tipo:ConsultorWpf.Texto(error,"code");
        // Unknown result types fall through to a check on the code, then to a generic "maybe
        // saved" message.
        var mensaje=tipo=="ok"?"La operación está confirmada. Se recargará el estado del servicio.":tipo=="committed_with_issue"?"El cambio se ha guardado, pero se ha detectado un problema. Revisa el estado antes de repetirlo.":tipo=="failed"?"La operación ha fallado. Revisa el detalle y el estado del servicio antes de solicitar otra.":tipo=="conflict"?"La configuración cambió. Se recargará; revise un borrador nuevo antes de volver a confirmar.":tipo=="in_progress"?"La operación sigue en curso. Consulte su resultado antes de iniciar otra.":codigo=="resultado_indeterminado"?"Todavía no sabemos si el cambio se ha completado. Consulta su estado antes de repetirlo.":"No se ha podido comprobar el resultado. El cambio podría haberse guardado; consulta su estado antes de repetirlo.";
        var datos=DatosWpf.Objeto(operacion,"data");
        // For an ok result, a boolean orden_aceptada replaces the message with accepted or merely
        // registered wording.
        if(tipo=="ok"&&datos.TryGetValue("orden_aceptada",out var orden)&&orden is bool aceptada)mensaje=aceptada?"El servicio ha aceptado la solicitud. Comprueba el estado para ver su resultado.":"El servicio ha registrado la solicitud, pero no ha iniciado el reintento. Revisa el estado antes de repetirlo.";
        mensaje+="\nOperación: "+identificador+" · "+codigo;
        if(error!=null)mensaje+=" · "+ConsultorWpf.Texto(error,"message");
        // Advanced flags are appended in this fixed order, only when present in the data.
        foreach(var avanzado in new[]{"orden_aceptada","buffer_conservado","confirmacion_remota","atomicidad_lote"})if(datos.ContainsKey(avanzado))mensaje+="\n"+avanzado+": "+DatosWpf.Booleano(datos,avanzado);
        // Take(100) runs before OfType, so non-dictionary entries use up slots: 100 entries with
        // one string give 99 lines.
        if(datos.TryGetValue("resultados",out var resultadosBrutos)&&resultadosBrutos is IList resultados)foreach(var resultado in resultados.Cast<object?>().Take(100).OfType<IReadOnlyDictionary<string,object?>>())mensaje+="\n"+ConsultorWpf.Texto(resultado,"id")+": "+ConsultorWpf.Texto(resultado,"resultado");
        return new(codigo,mensaje,true,identificador);
    }catch(Exception error)when(EsFalloTransporte(error)){
        // No result arrived, so Recargar is still true and the id is kept for a later check.
        return new("resultado_no_disponible","No llegó el resultado. El servicio puede haber confirmado el cambio. Consulte su resultado antes de repetirlo.",true,identificador);
    }
}
/// <summary>
/// Returns only when result is "ok". Otherwise it throws with the error's code and message, or with
/// the raw result and a generic message when there is no error object.
/// </summary>
internal static void ExigirCorrecta(Dictionary<string,object?>respuesta){
    if(Equals(respuesta["result"],"ok"))return;
    var error=respuesta["error"]as Dictionary<string,object?>;
    throw new ErrorConsultaWpf(error==null?(string)respuesta["result"]!:ConsultorWpf.Texto(error,"code"),error==null?"El servicio no aceptó la operación.":ConsultorWpf.Texto(error,"message"));
}
/// <summary>
/// OperationCanceledException and TimeoutException count as transport failures here, beside I/O,
/// protocol and access errors.
/// </summary>
internal static bool EsFalloTransporte(Exception error)=>error is IOException or ErrorProtocolo or Win32Exception or UnauthorizedAccessException or SecurityException or TimeoutException or OperationCanceledException;
}

internal static class ResumenMutacionWpf{
/// <summary>
/// Builds the user-facing text: a section per kind, then the impact to confirm, then a closing
/// note.
/// </summary>
internal static string Describir(PreparacionWpf preparada){
    var resumen=(Dictionary<string,object?>)preparada.Datos["summary"]!;
    var texto=new StringBuilder();
    if(preparada.Tipo=="ApplyConfiguration"){
        texto.AppendLine("Guardar los ajustes de Renvedor en este equipo.");
        if(resumen.TryGetValue("conexion",out var conexion)&&conexion is Dictionary<string,object?>conexionCuerpo){
            texto.AppendLine("URL: "+ConsultorWpf.Texto(conexionCuerpo,"url"));
            texto.AppendLine("Identificador del agente: "+ConsultorWpf.Texto(conexionCuerpo,"guid"));
            var accion=ConsultorWpf.Texto(conexionCuerpo,"secreto");
            texto.AppendLine("Credencial de acceso: "+(accion=="conservar"?"conservar el configurado":accion=="sustituir"?"sustituirlo; su valor no se muestra":"acción no reconocida"));
        }
        // The explicit Dictionary loop type casts each entry, so a non-object entry throws
        // InvalidCastException.
        if(resumen.TryGetValue("senales",out var senalesBrutas)&&senalesBrutas is IList senales)foreach(Dictionary<string,object?>senal in senales){
            texto.AppendLine();texto.AppendLine(ConsultorWpf.Texto(senal,"clave")+" · "+ConsultorWpf.Texto(senal,"tag"));
            // Only the fields present are listed; the two flag fields go through DatosWpf.Booleano
            // and the rest are shown as text.
            foreach(var campo in new[]{"habilitada","ventana_segundos","histeresis_puntos","trazabilidad_segundos","emitir_sin_medicion_valida"})if(senal.ContainsKey(campo))texto.AppendLine("  "+EtiquetaAjuste(campo)+": "+(campo is"habilitada"or"emitir_sin_medicion_valida"?DatosWpf.Booleano(senal,campo):ConsultorWpf.Texto(senal,campo)));
        }
    }
    else if(preparada.Tipo=="RebuildConfiguration"){
        texto.AppendLine("Reconstruir la configuración de este equipo. Se perderán la conexión guardada, los ajustes, el seguimiento del DNS dinámico y el registro de cambios; los datos pendientes de envío se conservan. No se eliminan autorizaciones de Jalnevex ni se deshacen cambios DNS.");
        // The warning appears only when recommended is explicitly false; a missing value or true
        // adds nothing.
        if(resumen.TryGetValue("recommended",out var recomendado)&&Equals(recomendado,false))texto.AppendLine("El servicio no recomienda reconstruir este formato. Revise primero la incompatibilidad informada.");
    }
    else if(preparada.Tipo=="RetryAuthentication")texto.AppendLine("Volver a intentar el inicio de sesión en Jalnevex.");
    else if(preparada.Tipo=="RetryDelivery")texto.AppendLine("Volver a intentar el envío de los datos pendientes a Jalnevex.");
    else if(preparada.Tipo=="RestartSdk")texto.AppendLine("Reiniciar la comunicación con Jalnevex. Se conservan la identidad del agente y los datos pendientes de envío.");
    else if(preparada.Tipo=="ApplyDdnsConfiguration")DescribirDdns(resumen,texto);
    else if(preparada.Tipo=="ApplyExternalSignal"){var senal=(Dictionary<string,object?>)resumen["senal"]!;texto.AppendLine("Guardar los permisos de la señal externa.");foreach(var campo in new[]{"categoria","clave","tag","tipo","unidad","habilitada"})texto.AppendLine(campo+": "+Convert.ToString(senal[campo]));texto.AppendLine("Usuarios o grupos Windows autorizados:");foreach(var sid in (IEnumerable)senal["sids"]!)texto.AppendLine("  "+PrincipalWindows.Presentar(Convert.ToString(sid)!));texto.AppendLine("También se enviará la señal de fecha con sufijo _aceptada_en. Las propuestas anteriores no se enviarán.");}
    else if(preparada.Tipo=="DiscardRejected")texto.AppendLine("Eliminar únicamente los elementos rechazados enumerados a continuación.");
    // The impact section is written only when confirmation is required.
    if(Equals(preparada.Datos["requiresConfirmation"],true)){
        texto.AppendLine();
        // For ApplyConfiguration the resources are previous destinations whose pending data will
        // be discarded.
        texto.AppendLine(preparada.Tipo=="ApplyConfiguration"?"Se descartarán los datos pendientes de envío de estos destinos anteriores:":"Impacto que debe confirmar:");
        foreach(var recurso in (IEnumerable)preparada.Datos["resources"]!)texto.AppendLine(" · "+Convert.ToString(recurso,CultureInfo.InvariantCulture));
        // Safe to cast because the constructor already checked that the DDNS impact holds string
        // lists.
        if(preparada.Tipo=="ApplyDdnsConfiguration"){var impacto=(Dictionary<string,object?>)resumen["impact"]!;texto.AppendLine("Intentos anteriores que dejarán de seguirse. Esto no deshace cambios DNS ya realizados:");foreach(var id in (IEnumerable)impacto["intenciones_abandonadas"]!)texto.AppendLine(" · "+(string)id!);}
    }
    texto.AppendLine();texto.AppendLine("La autorización solo sirve para este cambio. Si no llega la respuesta, comprueba el resultado antes de repetirlo.");
    return texto.ToString();
}
/// <summary>
/// Unlike the other kinds, a DDNS summary without a concesiones list makes the description throw.
/// </summary>
private static void DescribirDdns(Dictionary<string,object?>resumen,StringBuilder texto){
    texto.AppendLine("Guardar la configuración de DNS dinámico en este equipo. Renvedor actualizará los registros DNS después, cuando corresponda.");
    if(!resumen.TryGetValue("concesiones",out var brutas)||brutas is not IList concesiones)throw new ArgumentException("Falta el detalle de concesiones DDNS.");
    // Cast throws on any grant that is not a dictionary.
    foreach(var concesion in concesiones.Cast<Dictionary<string,object?>>()){
        texto.AppendLine();texto.AppendLine("Autorización DNS: "+ConsultorWpf.Texto(concesion,"concesion_id"));
        texto.AppendLine("Versión de Jalnevex: "+ConsultorWpf.Texto(concesion,"version_remota")+" · Dirección: "+TextoOpcionDdnsWpf.Describir(ConsultorWpf.Texto(concesion,"modo")));
        var fuente=DatosWpf.Objeto(concesion,"fuente");
        // Source lines are written only when the source object has entries.
        if(fuente.Count>0){
            // Turns a family such as "ipv4" into "IPv4" for display.
            texto.AppendLine("Identificador de conexión: "+ConsultorWpf.Texto(fuente,"nic_guid")+" · Tipo: "+ConsultorWpf.Texto(fuente,"familia").Replace("ipv","IPv"));
            texto.AppendLine("Dirección: "+TextoOpcionDdnsWpf.Describir(ConsultorWpf.Texto(fuente,"seleccion")));
            if(fuente.ContainsKey("direccion"))texto.AppendLine("Dirección fijada: "+ConsultorWpf.Texto(fuente,"direccion"));
        }
        // Only an explicit true adds the reconfirmation line.
        if(Equals(concesion.ContainsKey("reconfirmar")?concesion["reconfirmar"]:null,true))texto.AppendLine("Se volverá a confirmar esta configuración. Los intentos anteriores afectados se detallan en esta pantalla.");
    }
}
/// <summary>
/// Labels for the signal settings; an unknown field name is shown as it stands.
/// </summary>
private static string EtiquetaAjuste(string campo)=>campo switch{
    "habilitada"=>"Habilitada",
    "ventana_segundos"=>"Periodo de medición (segundos)",
    "histeresis_puntos"=>"Cambio mínimo para enviar (puntos porcentuales)",
    "trazabilidad_segundos"=>"Recordatorio si no cambia (segundos)",
    "emitir_sin_medicion_valida"=>"Permitir envíos antes de la primera medición válida",
    _=>campo
};
}

/*
 * Prepares and runs four SDK actions: retry authentication, retry delivery, restart the SDK
 * client, and discard rejected items. Preparar checks the expected epoch and revision, the body
 * and the SDK generation, then computes a fingerprint. Confirmar records the action as in_progress
 * through the coordinator and runs its effect on a background task, which stores the outcome and
 * releases the action. The lock puerta guards the running ids, the last task and the closed flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Renvedor.Comunicacion;
using Renvedor.Persistencia;
using Sdk = Renvedor.IntegracionSdk;
namespace Renvedor.Mutaciones
{
    internal sealed class SolicitudAccionSdk { internal Guid Solicitud; internal Guid Epoca; internal long Revision; internal Guid Generacion; internal string Tipo; internal string Huella; internal string[] Ids; }
    public sealed class AccionesSdk
    {
        private readonly CoordinadorConfiguracion coordinador; private readonly Sdk.PropietarioSdk propietario; private readonly Func<string> obtenerSecreto; private readonly Action<string> incidencia; private readonly Action<EtapaAccionSdk> observar; private readonly object puerta=new object(); private readonly HashSet<Guid> enCurso=new HashSet<Guid>(); private Task trabajo=Task.CompletedTask; private bool cerrada;
        public AccionesSdk(CoordinadorConfiguracion coordinador, Sdk.PropietarioSdk propietario, Func<string> obtenerSecreto, Action<string> incidencia) : this(coordinador,propietario,obtenerSecreto,incidencia,null) {}
        /// <summary>
        /// observar receives each EtapaAccionSdk stage as the action runs; the public constructor
        /// passes null, so no stages are reported.
        /// </summary>
        internal AccionesSdk(CoordinadorConfiguracion coordinador, Sdk.PropietarioSdk propietario, Func<string> obtenerSecreto, Action<string> incidencia, Action<EtapaAccionSdk> observar)
            { this.coordinador=coordinador; this.propietario=propietario; this.obtenerSecreto=obtenerSecreto; this.incidencia=incidencia; this.observar=observar; }
        internal SolicitudAccionSdk Preparar(Guid id,Guid epoca,long revision,string tipo,Dictionary<string,object> cuerpo)
        {
            if(!EsTipo(tipo)) throw new ErrorConfiguracion("operacion_no_disponible","La acción SDK no está implementada.");
            var estado=coordinador.ConsultarConfiguracion(); if(estado.Epoca!=epoca||estado.Revision!=revision) throw new ErrorConfiguracion("revision_conflictiva","Recargue la configuración antes de preparar.");
            var ids=new List<string>(); if(tipo=="DiscardRejected")
            {
                if(cuerpo.Count!=1||!cuerpo.ContainsKey("ids")||!(cuerpo["ids"] is System.Collections.IEnumerable)||cuerpo["ids"] is string) throw new ArgumentException();
                // Each id must be a lowercase hyphenated GUID that matches its own ToString("D"),
                // must not be Guid.Empty and must not repeat. The count is checked before adding,
                // so the 101st id throws.
                foreach(var o in (System.Collections.IEnumerable)cuerpo["ids"]) { var v=o as string; Guid g; if(v==null||!Guid.TryParseExact(v,"D",out g)||g==Guid.Empty||g.ToString("D")!=v||ids.Contains(v)||ids.Count>=100) throw new ArgumentException(); ids.Add(v); }
                if(ids.Count==0) throw new ArgumentException();
                // Every id must appear in the current rejected-items view, and that view must
                // carry no error code.
                var cat=propietario.ConsultarRechazados(); if(cat.Codigo!=null||ids.Any(uuid=>!cat.Elementos.Any(r=>r.Id==uuid))) throw new ErrorConfiguracion("rechazados_no_disponibles","Consulte de nuevo los cien rechazados más antiguos antes de preparar.");
            } else if(cuerpo.Count!=0) throw new ArgumentException();
            // The generation is read from SDK health and checked at once, and it is checked again
            // during confirmation, so a change of SDK generation between the two steps is
            // detected.
            var solicitud=new SolicitudAccionSdk{Solicitud=id,Epoca=epoca,Revision=revision,Generacion=propietario.ConsultarSalud().Generacion,Tipo=tipo,Ids=ids.ToArray()}; ValidarVigente(solicitud);
            // The fingerprint covers kind, epoch, revision and body. The body is empty except for
            // discards, where it holds the ids in request order.
            solicitud.Huella=ValidadorCambio.CalcularHuella(new Dictionary<string,object>{{"kind",tipo},{"expectedEpoch",epoca.ToString("D")},{"expectedRevision",revision.ToString(CultureInfo.InvariantCulture)},{"body", tipo=="DiscardRejected"?new Dictionary<string,object>{{"ids",solicitud.Ids}}:new Dictionary<string,object>()}}); return solicitud;
        }
        private void ValidarVigente(SolicitudAccionSdk solicitud){ var s=propietario.ConsultarSalud(); if(!s.Abierto||s.Generacion!=solicitud.Generacion) throw new ErrorConfiguracion("identidad_sdk_cambiada","El SDK ya no pertenece a la generación preparada."); if(solicitud.Tipo=="RestartSdk"&&!propietario.ConsultarEstadoSdk().FalloControl) throw new ErrorConfiguracion("estado_sdk_incompatible","El control SDK no tiene un fallo pendiente de reinicio."); }
        internal RespuestaOperacion Confirmar(SolicitudAccionSdk solicitud, ActorCambio actor, Action autorizar)
        {
            // The id enters enCurso before the coordinator is called and leaves it if starting
            // fails. ProyectarResultado treats an in_progress record as live only while this
            // instance holds the id.
            lock(puerta){ if(cerrada) throw new ErrorConfiguracion("operacion_no_disponible","Las acciones SDK están deteniéndose."); enCurso.Add(solicitud.Solicitud); try {
                // The callback handed to the coordinator runs the authorization and then repeats
                // the generation and restart checks.
                coordinador.IniciarAccionSdk(Registro(solicitud,actor,"in_progress",null,null),() => { autorizar(); ValidarVigente(solicitud); });
                // trabajo keeps only the latest task. The caller gets in_progress at once, and the
                // outcome arrives later through ProyectarResultado.
                trabajo=Task.Run(() => EjecutarAsincrono(solicitud,actor)); return new RespuestaOperacion("in_progress",null,null,null,null,null);
            } catch { enCurso.Remove(solicitud.Solicitud); throw; } }
        }
        private async Task EjecutarAsincrono(SolicitudAccionSdk solicitud, ActorCambio actor)
        {
            var efectoIniciado=false; object datos=null; string codigo=null; var resultado="ok";
            try
            {
                observar?.Invoke(EtapaAccionSdk.MarcaConfirmada);
                // efectoIniciado turns true only after the AntesDeEfecto observer returns. A
                // failure before that point is recorded as failed; a failure after it is recorded
                // as resultado_indeterminado, since the SDK may already have acted.
                observar?.Invoke(EtapaAccionSdk.AntesDeEfecto); efectoIniciado=true;
                if(solicitud.Tipo=="RetryAuthentication") datos=new {orden_aceptada=propietario.ReintentarAutenticacion(),nextAttemptDelayMs=false};
                else if(solicitud.Tipo=="RetryDelivery") datos=new {orden_aceptada=propietario.ReintentarEntrega(),nextAttemptDelayMs=false};
                else if(solicitud.Tipo=="RestartSdk") { string clave=null; try { clave=obtenerSecreto(); await propietario.ReiniciarClienteAsincrono(clave).ConfigureAwait(false);} finally { clave=null; } datos=new {authenticationRetryStarted=true,deliveryRetryStarted=true,nextAttemptDelayMs=false}; }
                else { var vistas=new List<object>(); foreach(var uuid in solicitud.Ids) try { observar?.Invoke(EtapaAccionSdk.AntesDeEliminar); var eliminado=propietario.DescartarRechazado(uuid); observar?.Invoke(EtapaAccionSdk.DespuesDeEliminar); vistas.Add(new {id=uuid,resultado=eliminado?"eliminado":"ausente"}); } catch (Exception) { vistas.Add(new {id=uuid,resultado="indeterminado"}); codigo="descarte_parcial"; resultado="committed_with_issue"; } datos=new {resultados=vistas.ToArray(),cleanExitDurabilityConfirmed=false}; }
                observar?.Invoke(EtapaAccionSdk.DespuesDeEfecto);
                observar?.Invoke(EtapaAccionSdk.AntesDeResultado);
            }
            catch (Exception) { resultado=efectoIniciado?"resultado_indeterminado":"failed"; codigo=efectoIniciado?"resultado_indeterminado":"accion_sdk_fallida"; }
            // If storing the outcome fails, only the incidencia callback hears of it. Its own
            // errors are swallowed so that the release in finally still runs.
            try { coordinador.FinalizarAccionSdk(Registro(solicitud,actor,resultado,datos,codigo)); observar?.Invoke(EtapaAccionSdk.ResultadoConfirmado); }
            catch (Exception) { try { incidencia("resultado_sdk_no_disponible"); } catch (Exception) { } }
            finally { coordinador.LiberarAccionSdk(solicitud.Solicitud); lock(puerta) { enCurso.Remove(solicitud.Solicitud); } }
        }
        private static ResultadoPersistido Registro(SolicitudAccionSdk solicitud, ActorCambio actor, string resultado, object datos, string codigo)
        { var json=new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Dictionary<string,object>{{"kind",solicitud.Tipo},{"data",datos},{"code",codigo}}); return new ResultadoPersistido(solicitud.Solicitud,solicitud.Huella,actor.Iniciador,resultado,solicitud.Epoca,solicitud.Revision,DateTimeOffset.UtcNow,actor.Ejecutor,actor.Sesion,json,null); }
        internal RespuestaOperacion ProyectarResultado(ConfirmacionCambio cambio)
        {
            // An in_progress record whose id is not in enCurso has no running task here, so it is
            // reported as unavailable with resultado_indeterminado rather than as in_progress.
            var r=cambio.Registro; bool enEjecucion; lock(puerta) { enEjecucion=enCurso.Contains(r.Solicitud); } if(r.Resultado=="in_progress") { if(!enEjecucion) return new RespuestaOperacion("unavailable",null,"resultado_indeterminado","Se perdió el resultado de una acción SDK; consulte el estado antes de preparar otra.");
                return new RespuestaOperacion("in_progress",null,null,null,null,null);}
            var d=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string,object>>(r.DetalleSdkJson);
            return new RespuestaOperacion(r.Resultado=="resultado_indeterminado"?"unavailable":r.Resultado,d["data"],d["code"] as string,d["code"]==null?null:"La acción SDK conserva una incidencia; consulte el estado antes de repetirla.",r.Epoca.ToString("D"),r.Revision.ToString(CultureInfo.InvariantCulture));
        }
        internal RespuestaOperacion ConsultarRechazados(int limite)
        { var vista=propietario.ConsultarRechazados(); if(vista.Codigo!=null) return new RespuestaOperacion("unavailable",null,vista.Codigo,"No está disponible el diagnóstico de rechazados.");
            // total is the full count from the view, while items is cut to limite; consultedAtUtc
            // is a round-trip "o" string or null.
            return new RespuestaOperacion("ok",new Dictionary<string,object>{{"total",vista.Total},{"consultedAtUtc",vista.ConsultadaEnUtc?.ToString("o")},{"items",vista.Elementos.Take(limite).Select(r=>new Dictionary<string,object>{{"id",r.Id},{"categoria",r.Categoria},{"clave",r.Clave},{"tag",r.Tag},{"observadoEnUtc",r.ObservadoEnUtc},{"code",r.Codigo}}).ToArray()}},null,null); }
        /// <summary>
        /// After this call, Confirmar refuses new actions. The returned task is the last one
        /// started and can be awaited.
        /// </summary>
        public Task SolicitarParadaAsincrona(){lock(puerta){cerrada=true;return trabajo;}}
        internal static bool EsTipo(string tipo)=>tipo=="RetryAuthentication"||tipo=="RetryDelivery"||tipo=="RestartSdk"||tipo=="DiscardRejected";
    }
}

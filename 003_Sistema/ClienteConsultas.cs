using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace Renvedor.Comunicacion
{
    public sealed class ClienteConsultas
    {
        private readonly DestinoCanal destino;
        public ClienteConsultas() : this(new DestinoCanal()) { }
        internal ClienteConsultas(DestinoCanal destino) { this.destino = destino; }

        /// <summary>
        /// Makes one request per connection, tagged with a fresh requestId that the reply must
        /// echo.
        /// </summary>
        public async Task<Dictionary<string,object>> ConsultarAsincrono(string operacion,IDictionary<string,object> carga,CancellationToken cancelacion)
        {
            var solicitud=Guid.NewGuid().ToString("D");
            var mensaje=JsonEstricto.Escribir(new Dictionary<string,object>{
                {"protocol",1},{"requestId",solicitud},{"operation",operacion},{"payload",carga}});
            // Oversized messages are rejected before any connection is opened.
            if(mensaje.Length>JsonEstricto.LimiteBytes) throw JsonEstricto.Invalido();
            using(var canal=await TransporteWindows.AbrirAsincrono(destino,cancelacion).ConfigureAwait(false))
            {
                TransporteWindows.VerificarServidor(canal,destino);
                // Closures and timeouts become a timeout error only when the caller did not
                // cancel. Caller cancellation propagates as is.
                try
                {
                    // Los vencimientos de escritura y lectura son independientes.
                    // El de escritura se desarma cuando el envío termina antes que la respuesta.
                    using(var escritura=CancellationTokenSource.CreateLinkedTokenSource(cancelacion))
                    using(var lectura=CancellationTokenSource.CreateLinkedTokenSource(cancelacion))
                    using(escritura.Token.Register(()=>canal.Dispose()))
                    using(lectura.Token.Register(()=>canal.Dispose()))
                    {
                        // The registrations above close the channel when either token fires, and
                        // that is what unblocks pipe I/O. The send gets 5 s from here.
                        escritura.CancelAfter(5000);
                        // Reading starts before writing, so a reply sent before the server reads
                        // the request is still received.
                        var recepcion=Encuadre.LeerAsincrono(canal,lectura.Token);
                        var envio=Encuadre.EscribirAsincrono(canal,mensaje,escritura.Token);
                        byte[] bytes;
                        try
                        {
                            var completado=await Task.WhenAny(recepcion,envio).ConfigureAwait(false);
                            if(completado==recepcion)
                            {
                                // Once a reply is in, the send no longer matters, and its outcome
                                // is discarded.
                                bytes=await recepcion.ConfigureAwait(false); escritura.Cancel();
                                try{await envio.ConfigureAwait(false);}catch(Exception){}
                            }
                            else{
                                // The send finished first. The write timer is disarmed so it
                                // cannot close the channel during the read. The read then gets its
                                // own window: 20 s for CommitMutation, 5 s otherwise.
                                escritura.CancelAfter(Timeout.Infinite);
                                try{await envio.ConfigureAwait(false);}catch(Exception e)when(e is IOException||e is ObjectDisposedException||e is OperationCanceledException){}
                                lectura.CancelAfter(operacion=="CommitMutation"?20000:5000); bytes=await recepcion.ConfigureAwait(false);
                            }
                        }
                        catch
                        {
                            // Both tasks are awaited after closing, so neither leaves an
                            // unobserved exception. Then the original error is rethrown.
                            canal.Dispose();
                            try{await envio.ConfigureAwait(false);}catch(Exception){}
                            try{await recepcion.ConfigureAwait(false);}catch(Exception){}
                            throw;
                        }
                        return ValidarRespuesta(bytes,solicitud);
                    }
                }
                catch(Exception e) when(!cancelacion.IsCancellationRequested&&(e is OperationCanceledException||e is ObjectDisposedException||e is IOException))
                { throw new ErrorProtocolo("timeout","No se obtuvo una respuesta íntegra dentro del plazo o se cerró el canal."); }
            }
        }

        internal static Dictionary<string,object> ValidarRespuesta(byte[] bytes,string solicitud)
        {
            var respuesta=DespachadorConsultas.Objeto(JsonEstricto.Leer(bytes));
            foreach(var campo in new[]{"protocol","requestId","result","serviceInstanceId","configEpoch","configRevision","data","error"})
                if(!respuesta.ContainsKey(campo)) throw JsonEstricto.Invalido();
            if(!(respuesta["protocol"] is long)||(long)respuesta["protocol"]!=1) throw JsonEstricto.Invalido();
            // The round trip through ToString("D") accepts only the canonical lowercase hyphenated
            // form.
            Guid instancia; if(!(respuesta["serviceInstanceId"] is string)||!Guid.TryParseExact((string)respuesta["serviceInstanceId"],"D",out instancia)||instancia.ToString("D")!=(string)respuesta["serviceInstanceId"]) throw JsonEstricto.Invalido();
            if(respuesta["configEpoch"]!=null||respuesta["configRevision"]!=null)
            { Guid epoca; long revision;
              // Epoch and revision are either both null or both valid. The revision must be a
              // plain decimal: "42" passes, while "042", "+42" and "-1" fail.
              if(!(respuesta["configEpoch"] is string)||!Guid.TryParseExact((string)respuesta["configEpoch"],"D",out epoca)||epoca.ToString("D")!=(string)respuesta["configEpoch"]||!(respuesta["configRevision"] is string)||!long.TryParse((string)respuesta["configRevision"],NumberStyles.None,CultureInfo.InvariantCulture,out revision)||revision<0||revision.ToString(CultureInfo.InvariantCulture)!=(string)respuesta["configRevision"]) throw JsonEstricto.Invalido(); }
            var resultado=respuesta["result"] as string;
            if(resultado!="ok"&&resultado!="validation_error"&&resultado!="forbidden"&&resultado!="conflict"&&resultado!="unavailable"&&resultado!="in_progress"&&resultado!="failed"&&resultado!="committed_with_issue") throw JsonEstricto.Invalido();
            var error=respuesta["error"] as Dictionary<string,object>;
            if(respuesta["error"]!=null&&(error==null||!error.ContainsKey("code")||!(error["code"] is string)||!error.ContainsKey("message")||!(error["message"] is string))) throw JsonEstricto.Invalido();
            if(resultado=="ok"&&respuesta["error"]!=null) throw JsonEstricto.Invalido();
            // A mismatched requestId is tolerated only for the busy reply, which carries a null
            // requestId, result unavailable and code ocupado.
            if(!Equals(respuesta["requestId"],solicitud))
            { if(respuesta["requestId"]==null&&resultado=="unavailable"&&error!=null&&Equals(error["code"],"ocupado")) throw new ErrorProtocolo("ocupado","El servicio no dispone de plazas de atención.");
              throw JsonEstricto.Invalido(); }
            return respuesta;
        }
    }
}

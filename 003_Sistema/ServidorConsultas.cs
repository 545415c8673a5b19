/*
 * Runs a local named-pipe server that answers one framed request per connection. Iniciar starts a
 * background accept loop that recreates the listening pipe right after each accept. The loop hands
 * each accepted pipe to a handler and refuses clients beyond 16 concurrent ones with an 'ocupado'
 * reply. A handler reads the message, authenticates the peer, resolves the request off-thread
 * through DespachadorConsultas with a fresh view from consultar, and writes the reply, each phase
 * under a deadline that closes the pipe when it expires. Every pipe sits in a shared set guarded
 * by puerta, so SolicitarParadaAsincrona can close them all.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Renvedor.Comunicacion
{
    public sealed class ServidorConsultas
    {
        private readonly Func<VistaConsultas> consultar;
        private readonly Action<String> incidencia;
        private readonly DestinoCanal destino;
        /// <summary>
        /// Placeholder view with no data, used only for the busy and forbidden-operation error
        /// replies built in this class.
        /// </summary>
        private readonly VistaConsultas cabecera;
        private readonly IOperacionesLocales operaciones;
        /// <summary>
        /// When set, the channel accepts only requests whose operation equals this value, and
        /// authentication runs with its flag set to true.
        /// </summary>
        private readonly String operacionExclusiva;
        /// <summary>
        /// Guards tarea, parando and canales; activas is updated with Interlocked instead.
        /// </summary>
        private readonly Object puerta = new Object();
        private readonly HashSet<NamedPipeServerStream> canales = new HashSet<NamedPipeServerStream>();
        private readonly CancellationTokenSource cancelacion = new CancellationTokenSource();
        private readonly DespachadorConsultas despachador = new DespachadorConsultas();
        /// <summary>
        /// Completes with true once the first listening pipe exists, faults if the loop fails
        /// before a stop, and otherwise ends canceled. Continuations run asynchronously, so
        /// awaiting code does not run inside the loop.
        /// </summary>
        private readonly TaskCompletionSource<Boolean> preparado =
            new TaskCompletionSource<Boolean>(TaskCreationOptions.RunContinuationsAsynchronously);
        private Task tarea;
        private Boolean parando;
        /// <summary>
        /// Counts the connections being handled, including any whose resolution is still running
        /// after a timeout. The accept loop compares it with the limit of 16.
        /// </summary>
        private Int32 activas;

        public ServidorConsultas(Guid instancia, Func<VistaConsultas> consultar, Action<String> incidencia) :
            this(instancia, consultar, incidencia, new DestinoCanal(), null, null) { }
        public ServidorConsultas(Guid instancia, Func<VistaConsultas> consultar, Action<String> incidencia,
            IOperacionesLocales operaciones) :
            this(instancia, consultar, incidencia, new DestinoCanal(), operaciones, null) { }

        internal ServidorConsultas(Guid instancia, Func<VistaConsultas> consultar, Action<String> incidencia,
            DestinoCanal destino, IOperacionesLocales operaciones = null, String operacionExclusiva = null)
        {
            this.consultar = consultar ?? throw new ArgumentNullException(nameof(consultar));
            this.incidencia = incidencia ?? throw new ArgumentNullException(nameof(incidencia));
            this.destino = destino;
            this.operaciones = operaciones;
            this.operacionExclusiva = operacionExclusiva;
            cabecera = new VistaConsultas(instancia, null, null, "no_disponible",
                new Dictionary<String, Object>(), null, new FilaConsulta[0], "base_inaccesible");
        }

        /// <summary>Receptor exclusivo de la telemetría externa para una instancia operativa.</summary>
        public static ServidorConsultas CrearTelemetria(Guid instancia, IOperacionesLocales receptor, Action<String> incidencia)
        {
            // The view is built once and returned for every request. Requests other than
            // SubmitSignal are refused before they reach the receptor.
            var vista = new VistaConsultas(instancia, null, null, "telemetria", new Dictionary<String, Object>(),
                null, new FilaConsulta[0], null);
            return new ServidorConsultas(instancia, () => vista, incidencia,
                new DestinoCanal(@"\\.\pipe\Renvedor.Telemetry.v1", "RenvedorAgent", null), receptor, "SubmitSignal");
        }

        public Task Preparado => preparado.Task;
        public Int32 ConexionesActivas => Volatile.Read(ref activas);

        public void Iniciar()
        {
            lock (puerta)
            {
                // A server starts only once, and never after a stop has been requested.
                if (tarea != null || parando || cancelacion.IsCancellationRequested)
                {
                    throw new InvalidOperationException("Canal ya iniciado o detenido.");
                }
                tarea = Task.Run(EscucharAsincrono);
            }
        }

        public Task SolicitarParadaAsincrona()
        {
            Task vigente;
            lock (puerta)
            {
                // Setting parando under the lock makes Registrar refuse new pipes. The cancel then
                // ends pending waits, and every open pipe is closed. The returned task finishes
                // once the loop has awaited its handlers and disposed the dispatcher, or at once
                // if the server never started.
                parando = true;
                vigente = tarea;
            }
            cancelacion.Cancel();
            CerrarCanales();
            return vigente ?? Task.CompletedTask;
        }

        private async Task EscucharAsincrono()
        {
            var atenciones = new List<Task>();
            try
            {
                // The first pipe is created with the flag set to true, and the server is reported
                // ready only after that pipe exists.
                var escucha = Registrar(TransporteWindows.Crear(destino, true));
                preparado.TrySetResult(true);
                while (!cancelacion.IsCancellationRequested)
                {
                    await escucha.WaitForConnectionAsync(cancelacion.Token).ConfigureAwait(false);
                    NamedPipeServerStream aceptada = escucha;
                    // The next listening pipe is registered before the accepted one is handled, so
                    // another client can connect meanwhile. If a stop arrived in between,
                    // Registrar throws and the loop ends.
                    escucha = Registrar(TransporteWindows.Crear(destino, false));
                    // Completed handlers are pruned so the list holds only live work for the final
                    // WhenAll.
                    atenciones.RemoveAll(t => t.IsCompleted);
                    if (Volatile.Read(ref activas) >= 16)
                    {
                        await RechazarOcupadoAsincrono(aceptada).ConfigureAwait(false);
                        continue;
                    }
                    // The handler decrements this itself once all its work has ended, so the check
                    // above also counts connections still being resolved.
                    Interlocked.Increment(ref activas);
                    atenciones.Add(AtenderAsincrono(aceptada));
                }
            }
            catch (Exception)
            {
                // Cancellation during shutdown is expected and stays silent. Any other failure
                // faults Preparado and reports canal_no_disponible.
                if (!cancelacion.IsCancellationRequested)
                {
                    preparado.TrySetException(new ErrorProtocolo("canal_no_disponible", "No se pudo mantener el endpoint local exclusivo."));
                    Notificar("canal_no_disponible");
                }
            }
            finally
            {
                preparado.TrySetCanceled();
                CerrarCanales();
                // Handlers are awaited before the dispatcher is disposed, because each handler
                // also waits for its own resolution, which uses the dispatcher.
                await Task.WhenAll(atenciones).ConfigureAwait(false);
                despachador.Dispose();
            }
        }

        private async Task RechazarOcupadoAsincrono(NamedPipeServerStream canal)
        {
            // Writes the busy error to an excess client within 5 seconds. Disposing the pipe on
            // that deadline or on shutdown aborts a stuck write, and the finally block always
            // drops the pipe from the set.
            try
            {
                using (var plazo = CancellationTokenSource.CreateLinkedTokenSource(cancelacion.Token))
                {
                    plazo.CancelAfter(TimeSpan.FromSeconds(5));
                    using (plazo.Token.Register(() => canal.Dispose()))
                    {
                        await Encuadre.EscribirAsincrono(canal, DespachadorConsultas.Error(null, cabecera,
                            "unavailable", "ocupado", "El servicio está atendiendo el máximo de conexiones."), plazo.Token)
                            .ConfigureAwait(false);
                    }
                }
            }
            catch (Exception)
            {
                // El cliente ocupado queda desbordado sin afectar a la conexión ya atendida.
            }
            finally { Retirar(canal); }
        }

        private async Task AtenderAsincrono(NamedPipeServerStream canal)
        {
            Task<Byte[]> consulta = null;
            // The request must arrive within 5 seconds. A failed authentication is reported
            // through incidencia and the client gets no reply. Resolution then gets 20 seconds for
            // mutating messages and 5 otherwise, counted from the end of the read.
            try
            {
                Byte[] mensaje;
                using (var lectura = CancellationTokenSource.CreateLinkedTokenSource(cancelacion.Token))
                {
                    lectura.CancelAfter(TimeSpan.FromSeconds(5));
                    using (lectura.Token.Register(() => canal.Dispose()))
                    {
                        mensaje = await Encuadre.LeerAsincrono(canal, lectura.Token).ConfigureAwait(false);
                    }
                }
                ActorCanal actor;
                try { actor = TransporteWindows.Autenticar(canal, operacionExclusiva != null); }
                catch (Exception) { Notificar("cliente_no_autenticado"); return; }
                using (var plazo = CancellationTokenSource.CreateLinkedTokenSource(cancelacion.Token))
                {
                    plazo.CancelAfter(DespachadorConsultas.EsMutacion(mensaje) ? TimeSpan.FromSeconds(20) : TimeSpan.FromSeconds(5));
                    using (plazo.Token.Register(() => canal.Dispose()))
                    {
                        consulta = Task.Run(() => Resolver(mensaje, actor));
                        // Task.Delay with an infinite timeout completes only when the deadline or
                        // shutdown cancels the token. In that case the handler returns without
                        // replying, and the registration has already disposed the pipe.
                        if (await Task.WhenAny(consulta, Task.Delay(Timeout.Infinite, plazo.Token)).ConfigureAwait(false) != consulta) { return; }
                        Byte[] respuesta = await consulta.ConfigureAwait(false);
                        // A deadline that passes between the end of the resolution and the write
                        // still suppresses the reply.
                        plazo.Token.ThrowIfCancellationRequested();
                        await Encuadre.EscribirAsincrono(canal, respuesta, plazo.Token).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                Retirar(canal);
                // An abandoned resolution is awaited before the slot is released, so timed-out
                // work still counts against the limit of 16.
                if (consulta != null)
                {
                    try { await consulta.ConfigureAwait(false); } catch (Exception) { }
                }
                Interlocked.Decrement(ref activas);
            }
        }

        private Byte[] Resolver(Byte[] mensaje, ActorCanal actor)
        {
            // Runs on the thread pool. In exclusive mode the message is parsed here to check its
            // operation, and an unparsable message faults the task, so the client gets no reply. A
            // mismatch returns forbidden, echoing requestId only when it is a string.
            if (operacionExclusiva != null)
            {
                Dictionary<String, Object> solicitud = JsonEstricto.Leer(mensaje) as Dictionary<String, Object>;
                if (solicitud == null || !solicitud.TryGetValue("operation", out Object operacion) ||
                    !Object.Equals(operacion, operacionExclusiva))
                {
                    return DespachadorConsultas.Error(
                        solicitud != null && solicitud.ContainsKey("requestId") ? solicitud["requestId"] as String : null,
                        cabecera, "forbidden", "operacion_no_permitida", "Este canal solo admite telemetría externa.");
                }
            }
            // consultar is called per request, so each request is resolved against a fresh view.
            return despachador.Resolver(mensaje, consultar(), actor, operaciones);
        }

        private NamedPipeServerStream Registrar(NamedPipeServerStream canal)
        {
            // A pipe created after a stop has begun is disposed at once, and the exception ends
            // the accept loop.
            lock (puerta)
            {
                if (parando || cancelacion.IsCancellationRequested)
                {
                    canal.Dispose();
                    throw new OperationCanceledException();
                }
                canales.Add(canal);
                return canal;
            }
        }

        private void Retirar(NamedPipeServerStream canal)
        {
            // The pipe is removed from the set under the lock and disposed outside it.
            lock (puerta) { canales.Remove(canal); }
            canal.Dispose();
        }

        private void CerrarCanales()
        {
            NamedPipeServerStream[] pendientes;
            // The set is copied under the lock and the pipes are disposed outside it, ignoring
            // errors. Their handlers then fail pending I/O and remove their own entries through
            // Retirar.
            lock (puerta) { pendientes = canales.ToArray(); }
            foreach (NamedPipeServerStream canal in pendientes)
            {
                try { canal.Dispose(); } catch (Exception) { }
            }
        }

        private void Notificar(String codigo)
        {
            // Exceptions from the callback are swallowed, so reporting an incident cannot break
            // the accept loop or a handler.
            try { incidencia(codigo); } catch (Exception) { }
        }
    }
}

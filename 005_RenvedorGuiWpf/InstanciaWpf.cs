/*
 * Keeps one GUI per session. The first process to own a named mutex listens on a per-user,
 * per-session named pipe, and later processes use Activar to ask it to show itself. The expected
 * order is constructor, then Iniciar on the first instance, or Activar on any other. Each
 * activation is a byte exchange under a 2-second limit. The client sends 0 or 1, the server checks
 * the caller's session and account, raises AbrirSolicitado for 1, and answers 1, and then the
 * client confirms with 1. Dispose stops the listener and releases the mutex when it was owned.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace Renvedor.InterfazWpf {
    internal sealed class InstanciaWpf : IDisposable {
        private readonly Mutex mutex;
        private readonly string sid;
        private readonly string nombreCanal;
        private readonly int sesion;
        private readonly CancellationTokenSource cancelar =
            new CancellationTokenSource();
        private NamedPipeServerStream servidor;
        private Task escucha;

        internal bool Primera { get; }

        internal event Action AbrirSolicitado;
        internal event Action<string> FalloActivacion;

        internal InstanciaWpf() {
            using var identidad = WindowsIdentity.GetCurrent();
            sid = identidad.User.Value;
            sesion = Process.GetCurrentProcess().SessionId;
            // The pipe name includes the session and user SID. Two processes therefore meet only
            // when they share both, even though the mutex name is fixed.
            nombreCanal =
                "Renvedor.Gui.Wpf.v1." + sesion + "." + sid;
            var permisos = new MutexSecurity();
            // Turns off inherited entries, so only the two rules added below grant access to the
            // mutex.
            permisos.SetAccessRuleProtection(true, false);
            permisos.AddAccessRule(new MutexAccessRule(
                new SecurityIdentifier(sid),
                MutexRights.FullControl,
                AccessControlType.Allow));
            permisos.AddAccessRule(new MutexAccessRule(
                new SecurityIdentifier("S-1-5-18"),
                MutexRights.FullControl,
                AccessControlType.Allow));
            mutex = new Mutex(
                false,
                @"Local\Renvedor.Gui.Wpf.v1",
                out _,
                permisos);
            try {
                // WaitOne(0) never blocks. An abandoned mutex is now owned by this thread, so it
                // also counts as first.
                try { Primera = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { Primera = true; }
                if (Primera) servidor = CrearServidor();
            } catch {
                if (Primera)
                    mutex.ReleaseMutex();
                mutex.Dispose();
                cancelar.Dispose();
                throw;
            }
        }

        internal void Iniciar() {
            if (!Primera || escucha != null)
                throw new InvalidOperationException(
                    "La instancia no puede escuchar activaciones.");
            escucha = Escuchar();
        }

        /// <summary>
        /// Builds the descriptor from SDDL, then creates a single-instance pipe with 64-byte
        /// buffers and a 2000 ms default timeout. The raw handle is wrapped as an asynchronous
        /// stream. The descriptor is freed in finally whether creation succeeds or fails.
        /// </summary>
        private NamedPipeServerStream CrearServidor() {
            // Deniega a cualquier cuenta de red; permite solo al usuario
            // actual y a LocalSystem.
            var sddl =
                "D:P(D;;GA;;;NU)" +
                "(A;;GA;;;" + sid + ")" +
                "(A;;GA;;;SY)";
            IntPtr descriptor;
            uint longitud;
            Exigir(NativoActivacionWpf.
                ConvertStringSecurityDescriptorToSecurityDescriptorW(
                    sddl,
                    1,
                    out descriptor,
                    out longitud));
            try {
                var atributos = new NativoActivacionWpf.AtributosSeguridad {
                    Longitud = Marshal.SizeOf(typeof(
                        NativoActivacionWpf.AtributosSeguridad)),
                    Descriptor = descriptor
                };
                var manejador = NativoActivacionWpf.CreateNamedPipeW(
                    @"\\.\pipe\" + nombreCanal,
                    0x40080003,
                    0x8,
                    1,
                    64,
                    64,
                    2000,
                    ref atributos);
                if (manejador.IsInvalid) {
                    // The error is read before Dispose so that the dispose call cannot overwrite
                    // it.
                    var error = Marshal.GetLastWin32Error();
                    manejador.Dispose();
                    throw new Win32Exception(error);
                }
                try {
                    return new NamedPipeServerStream(
                        PipeDirection.InOut,
                        true,
                        false,
                        manejador);
                } catch {
                    manejador.Dispose();
                    throw;
                }
            } finally {
                NativoActivacionWpf.LocalFree(descriptor);
            }
        }

        /// <summary>
        /// Serves one client at a time. Each connection gets a 2-second timer that disposes the
        /// server stream, which breaks any read or write still pending. Any listed error drops the
        /// connection: the pipe is rebuilt after a 100 ms pause unless shutdown was requested. If
        /// rebuilding fails, FalloActivacion fires and listening stops for good.
        /// </summary>
        private async Task Escuchar() {
            var respuesta = new byte[] { 1 };
            while (!cancelar.IsCancellationRequested) {
                try {
                    await servidor
                        .WaitForConnectionAsync(cancelar.Token)
                        .ConfigureAwait(false);
                    using (var plazo = CancellationTokenSource
                        .CreateLinkedTokenSource(cancelar.Token)) {
                        plazo.CancelAfter(2000);
                        using (var conclusion = plazo.Token.Register(
                            servidor.Dispose)) {
                            var mensaje = new byte[1];
                            if (await servidor
                                .ReadAsync(
                                    mensaje, 0, 1, plazo.Token)
                                .ConfigureAwait(false) != 1 ||
                                mensaje[0] > 1)
                                throw new IOException("Activación inválida.");
                            // Runs before AbrirSolicitado, so a caller that fails the checks never
                            // opens the window.
                            AutenticarCliente();
                            if (mensaje[0] == 1)
                                AbrirSolicitado?.Invoke();
                            await servidor
                                .WriteAsync(
                                    respuesta,
                                    0,
                                    1,
                                    plazo.Token)
                                .ConfigureAwait(false);
                            if (await servidor
                                .ReadAsync(
                                    mensaje, 0, 1, plazo.Token)
                                .ConfigureAwait(false) != 1 ||
                                mensaje[0] != 1)
                                throw new IOException(
                                    "El cliente no confirmó la recepción.");
                        }
                    }
                    servidor.Disconnect();
                } catch (Exception error)
                when (error is IOException ||
                      error is OperationCanceledException ||
                      error is ObjectDisposedException ||
                      error is Win32Exception ||
                      error is UnauthorizedAccessException ||
                      error is ArgumentException ||
                      error is InvalidOperationException) {
                    // Dispose cancels the token and then disposes the server, so this check keeps
                    // shutdown from rebuilding the pipe.
                    if (cancelar.IsCancellationRequested) return;
                    try {
                        servidor.Dispose();
                        servidor = CrearServidor();
                        await Task.Delay(100, cancelar.Token)
                            .ConfigureAwait(false);
                    } catch (Exception fallo)
                        when (fallo is Win32Exception ||
                              fallo is IOException ||
                              fallo is OperationCanceledException ||
                              fallo is ObjectDisposedException) {
                        if (!cancelar.IsCancellationRequested)
                            FalloActivacion?.Invoke(
                                "No se pudo restaurar el canal de activación " +
                                "de esta sesión. Cierre Renvedor desde la " +
                                "bandeja y vuelva a abrirlo.");
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Checks, in turn, the client's session as reported by the pipe, the session of its
        /// process, and the SID seen while impersonating it. Any mismatch throws
        /// UnauthorizedAccessException, which Escuchar handles by rebuilding the pipe.
        /// </summary>
        private void AutenticarCliente() {
            uint cliente;
            Exigir(NativoActivacionWpf.
                GetNamedPipeClientProcessId(servidor.SafePipeHandle, out cliente));
            uint sesionCliente;
            Exigir(NativoActivacionWpf.
                GetNamedPipeClientSessionId(
                    servidor.SafePipeHandle, out sesionCliente));
            if (sesionCliente != unchecked((uint)sesion))
                throw new UnauthorizedAccessException(
                    "Otra sesión no puede activar esta GUI.");
            using var proceso = Process.GetProcessById(checked((int)cliente));
            if (proceso.SessionId != sesion)
                throw new UnauthorizedAccessException(
                    "La sesión del proceso no coincide.");
            var permitido = false;
            // The delegate runs inside RunAsClient, so permitido is set before the check below.
            servidor.RunAsClient(new PipeStreamImpersonationWorker(delegate {
                using var identidad = WindowsIdentity.GetCurrent(true);
                permitido =
                    identidad != null &&
                    identidad.User.Value == sid;
            }));
            if (!permitido)
                throw new UnauthorizedAccessException(
                    "La identidad de la activación no coincide.");
        }

        /// <summary>
        /// Retries opening the pipe every 20 ms for up to 2 s, but only on native errors 2 and 231.
        /// Any other error throws at once. The same 2-second token covers the retries and the whole
        /// exchange, and when it fires it disposes the channel. The caller only sends after the
        /// server's process and account have been checked.
        /// </summary>
        internal async Task Activar(bool abrir) {
            using var plazo = new CancellationTokenSource(2000);
            var reloj = Stopwatch.StartNew();
            SafePipeHandle manejador = null;
            while (reloj.ElapsedMilliseconds < 2000) {
                manejador = NativoActivacionWpf.CreateFileW(
                    @"\\.\pipe\" + nombreCanal,
                    0x100000 | 0x100 | 0x80 | 0x2 | 0x1,
                    0,
                    IntPtr.Zero,
                    3,
                    0x40000000 | 0x100000 | 0x20000,
                    IntPtr.Zero);
                if (!manejador.IsInvalid) break;
                var error = Marshal.GetLastWin32Error();
                manejador.Dispose();
                manejador = null;
                if (error == 2 || error == 231) {
                    await Task.Delay(20, plazo.Token)
                        .ConfigureAwait(false);
                    continue;
                }
                throw new Win32Exception(error);
            }
            if (manejador == null)
                throw new TimeoutException(
                    "La GUI existente no respondió a la activación.");
            using var canal = new NamedPipeClientStream(
                PipeDirection.InOut,
                true,
                true,
                manejador);
            using var conclusion = plazo.Token.Register(canal.Dispose);
            AutenticarServidor(canal);
            await canal.WriteAsync(
                    new[] { (byte)(abrir ? 1 : 0) },
                    0,
                    1,
                    plazo.Token)
                .ConfigureAwait(false);
            var respuesta = new byte[1];
            if (await canal.ReadAsync(
                    respuesta,
                    0,
                    1,
                    plazo.Token)
                    .ConfigureAwait(false) != 1 ||
                respuesta[0] != 1)
                throw new IOException(
                    "No se confirmó la activación.");
            await canal.WriteAsync(
                    new byte[] { 1 },
                    0,
                    1,
                    plazo.Token)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Requires the pipe's server process to run in this session and its token to belong to
        /// this user's SID.
        /// </summary>
        private void AutenticarServidor(
            NamedPipeClientStream canal) {
            uint pid;
            Exigir(NativoActivacionWpf
                .GetNamedPipeServerProcessId(
                    canal.SafePipeHandle, out pid));
            using (var proceso = Process.GetProcessById(
                       checked((int)pid)))
                if (proceso.SessionId != sesion)
                    throw new UnauthorizedAccessException(
                        "Servidor de otra sesión.");
            using (var manejador = NativoActivacionWpf.OpenProcess(
                       0x1000u, false, pid)) {
                if (manejador.IsInvalid)
                    throw new Win32Exception(
                        Marshal.GetLastWin32Error());
                SafeAccessTokenHandle token;
                Exigir(NativoActivacionWpf
                    .OpenProcessToken(
                        manejador, 0x8u, out token));
                using (token)
                using (var identidad =
                    new WindowsIdentity(token.DangerousGetHandle()))
                    if (identidad.User.Value != sid)
                        throw new UnauthorizedAccessException(
                            "Servidor de otra cuenta.");
            }
        }

        /// <summary>
        /// For P/Invoke calls that return false on failure; the last Win32 error becomes a
        /// Win32Exception.
        /// </summary>
        private static void Exigir(bool condicion) {
            if (!condicion)
                throw new Win32Exception(
                    Marshal.GetLastWin32Error());
        }

        public void Dispose() {
            cancelar.Cancel();
            servidor?.Dispose();
            // Only the owner releases the mutex; a second instance only disposes its handle.
            if (Primera) mutex.ReleaseMutex();
            mutex.Dispose();
            cancelar.Dispose();
        }
    }
}

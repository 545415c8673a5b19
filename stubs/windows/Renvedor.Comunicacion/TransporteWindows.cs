// Stand-in for the Windows host (stubs/windows), compiled in place of 003's TransporteWindows.cs when not building for Windows.
// Both pipes are Mono's NamedPipeServerStream / NamedPipeClientStream, Unix sockets at <temp folder>/CoreFxPipe_<pipe name>.
// The socket is open to every local user (mode 0666) as the DACL opens the pipe to Authenticated Users. The server names the
// client by its peer credentials (uid, pid) and marks the thread as impersonating while it captures the client; the client
// accepts the server only when the socket file is a socket owned by LocalSystem (uid 0) and its peer is that same uid.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace Renvedor.Comunicacion
{
    internal static class TransporteWindows
    {
        private static string Ruta(DestinoCanal destino)
        {
            return Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + destino.Nombre.Substring(destino.Nombre.LastIndexOf('\\') + 1));
        }

        internal static NamedPipeServerStream Crear(DestinoCanal destino, bool primera)
        {
            string ruta = Ruta(destino);
            if (primera && File.Exists(ruta))
            {
                bool servida;
                using (var ocupante = new NamedPipeClientStream(".", ruta, PipeDirection.InOut))
                {
                    try { ocupante.Connect(0); servida = true; }
                    catch (Exception) { servida = false; }
                }
                if (servida) throw new IOException("Otro proceso ya sirve " + destino.Nombre + ".");
            }
            var canal = new NamedPipeServerStream(ruta, PipeDirection.InOut, 18, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 4096, 4096);
            if (primera && PrimitivasCanal.chmod(ruta, Convert.ToUInt32("666", 8)) != 0)
            {
                int codigo = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                canal.Dispose();
                throw new System.ComponentModel.Win32Exception(codigo);
            }
            return canal;
        }

        internal static async Task<NamedPipeClientStream> AbrirAsincrono(DestinoCanal destino, CancellationToken cancelacion)
        {
            var canal = new NamedPipeClientStream(".", Ruta(destino), PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await canal.ConnectAsync(2000, cancelacion).ConfigureAwait(false);
                return canal;
            }
            catch (TimeoutException)
            {
                canal.Dispose();
                throw new ErrorProtocolo("timeout",
                    "No se pudo conectar al servicio dentro de dos segundos.");
            }
            catch
            {
                canal.Dispose();
                throw;
            }
        }

        internal static void VerificarServidor(NamedPipeClientStream canal, DestinoCanal destino)
        {
            uint tipo, propietario;
            PrimitivasCanal.Propietario(Ruta(destino), out tipo, out propietario);
            PrimitivasCanal.Credenciales servidor = PrimitivasCanal.Extremo(canal.SafePipeHandle);
            if (tipo != 0xC000u || ActorCanal.SidDe(propietario) != "S-1-5-18" || servidor.Usuario != propietario)
            {
                throw new ErrorProtocolo("servidor_no_autentico",
                    "El servidor no coincide con el servicio activo.");
            }
        }

        internal static ActorCanal Autenticar(NamedPipeServerStream canal, bool incluirGrupos = false)
        {
            LocalDataStoreSlot ranura = Thread.GetNamedDataSlot(ActorCanal.RanuraImpersonacion);
            bool impersonado = false;
            try
            {
                PrimitivasCanal.Credenciales cliente = PrimitivasCanal.Extremo(canal.SafePipeHandle);
                const int sesionCanal = 1;
                Thread.SetData(ranura, cliente);
                impersonado = true;
                ActorCanal actor = ActorCanal.Capturar(cliente.Proceso, incluirGrupos);
                if (actor.Sesion != sesionCanal)
                {
                    throw new ErrorProtocolo("acceso_denegado",
                        "La sesión del cliente no coincide con su token.");
                }
                return actor;
            }
            finally
            {
                if (impersonado)
                {
                    Thread.SetData(ranura, null);
                }
                try
                {
                    ActorCanal.ExigirReversion();
                }
                catch (Exception)
                {
                    Environment.FailFast("No se pudo confirmar la reversión a la identidad del servicio.");
                }
            }
        }
    }
}

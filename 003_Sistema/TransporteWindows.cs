/*
 * Connects a client and a local Windows service over a named pipe and checks the identity of each
 * side. On the server side, Crear opens a pipe instance whose security descriptor names the
 * service's own account, and Autenticar impersonates each connected client to capture its identity
 * and session. On the client side, AbrirAsincrono keeps trying to open the pipe for up to two
 * seconds. VerificarServidor then ties the pipe's server process to the process the service
 * manager reports, and requires that the service binary and its folder can only be written by
 * three fixed identities. No state is shared between calls.
 */
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Renvedor.Comunicacion
{
    internal static class TransporteWindows
    {
        /// <summary>
        /// Access mask the client asks for when it opens the pipe; it is the same value the
        /// descriptor in Crear grants to the AU entry.
        /// </summary>
        internal const uint DerechosCliente = 0x100183u;

        /// <summary>
        /// Creates one server instance of destino.Nombre; primera adds one extra flag to the open
        /// mode, and the caller owns the returned stream.
        /// </summary>
        internal static NamedPipeServerStream Crear(DestinoCanal destino, bool primera)
        {
            // Resolves the SID of the account "NT SERVICE\<Servicio>" so it can be placed in the
            // descriptor; Translate throws if that account does not exist.
            string sid = new NTAccount("NT SERVICE", destino.Servicio)
                .Translate(typeof(SecurityIdentifier)).Value;
            IntPtr descriptor; uint tamano;
            // The converted descriptor is allocated by Win32 and must be released with LocalFree,
            // which the finally block does on every path, including failure.
            PrimitivasCanal.Exigir(PrimitivasCanal.ConvertStringSecurityDescriptorToSecurityDescriptorW(
                "D:P(D;;GA;;;NU)(A;;GA;;;SY)(A;;GA;;;BA)(A;;GA;;;" + sid + ")(A;;0x00100183;;;AU)",
                1u, out descriptor, out tamano));
            try
            {
                PrimitivasCanal.AtributosSeguridad atributos = new PrimitivasCanal.AtributosSeguridad
                {
                    Longitud = Marshal.SizeOf(typeof(PrimitivasCanal.AtributosSeguridad)),
                    Descriptor = descriptor
                };
                // Allows at most 18 instances, uses 4096-byte buffers both ways and a default
                // timeout of 2000 ms.
                SafePipeHandle manejador = PrimitivasCanal.CreateNamedPipeW(
                    destino.Nombre,
                    0x40000003u | (primera ? 0x00080000u : 0u),
                    0x8u,
                    18u,
                    4096u, 4096u, 2000u, ref atributos);
                if (manejador.IsInvalid)
                {
                    // The error code is read before Dispose so that the later Win32 call cannot
                    // replace it.
                    int codigo = Marshal.GetLastWin32Error();
                    manejador.Dispose();
                    throw new System.ComponentModel.Win32Exception(codigo);
                }
                try
                {
                    // From here the stream owns the handle; if the constructor throws, the handle
                    // is disposed here so it does not leak.
                    return new NamedPipeServerStream(PipeDirection.InOut, true, false, manejador);
                }
                catch
                {
                    manejador.Dispose();
                    throw;
                }
            }
            finally
            {
                PrimitivasCanal.LocalFree(descriptor);
            }
        }

        /// <summary>
        /// Tries to open the pipe about every 20 ms for up to 2000 ms, so it makes at most about
        /// 100 attempts; error codes 2 and 231 count as temporary and are retried, any other code
        /// throws at once, and running out of time throws ErrorProtocolo "timeout".
        /// </summary>
        internal static async Task<NamedPipeClientStream> AbrirAsincrono(DestinoCanal destino, CancellationToken cancelacion)
        {
            System.Diagnostics.Stopwatch reloj = System.Diagnostics.Stopwatch.StartNew();
            while (reloj.ElapsedMilliseconds < 2000)
            {
                // Cancellation is checked before each attempt and is also passed to Task.Delay, so
                // a cancel ends the loop with OperationCanceledException.
                cancelacion.ThrowIfCancellationRequested();
                SafePipeHandle manejador = PrimitivasCanal.CreateFileW(
                    destino.Nombre, DerechosCliente, 0u, IntPtr.Zero,
                    3u,
                    0x40120000u,
                    IntPtr.Zero);
                if (!manejador.IsInvalid)
                {
                    try
                    {
                        // The stream is created as asynchronous and already connected, and it
                        // takes ownership of the handle.
                        return new NamedPipeClientStream(
                            PipeDirection.InOut, true, true, manejador);
                    }
                    catch
                    {
                        manejador.Dispose();
                        throw;
                    }
                }
                int codigo = Marshal.GetLastWin32Error();
                manejador.Dispose();
                if (codigo != 2
                    && codigo != 231)
                {
                    throw new System.ComponentModel.Win32Exception(codigo);
                }
                await Task.Delay(20, cancelacion).ConfigureAwait(false);
            }
            throw new ErrorProtocolo("timeout",
                "No se pudo conectar al servicio dentro de dos segundos.");
        }

        /// <summary>
        /// Reads the service state twice, before and after the file checks, and rejects the server
        /// unless the command line, state and PID are the same both times, so a service restart
        /// during the checks fails verification.
        /// </summary>
        internal static void VerificarServidor(NamedPipeClientStream canal, DestinoCanal destino)
        {
            uint pid;
            PrimitivasCanal.Exigir(
                PrimitivasCanal.GetNamedPipeServerProcessId(canal.SafePipeHandle, out pid));
            EstadoServicioWindows estado = InspeccionServicio.Consultar(destino.Servicio);
            // The service must report state 4, and the PID the service manager gives must equal
            // the PID of the pipe's server.
            if (estado.Estado != 4 || estado.Proceso != pid)
            {
                throw new ErrorProtocolo("servidor_no_autentico",
                    "El servidor no coincide con el servicio activo.");
            }
            string linea = estado.Linea;
            string[] permitidas = RutasPermitidas(destino);
            string ruta = null;
            // Without a test executable, the command line must equal a permitted path in quotes
            // with nothing after it, compared without regard to case, for example "C:\Program
            // Files\Renvedor\Renvedor.Service.exe" with its quotes.
            foreach (string candidata in permitidas)
            {
                if (string.Equals(linea, "\"" + candidata + "\"",
                    StringComparison.OrdinalIgnoreCase))
                {
                    ruta = candidata;
                }
            }
            // A test executable only needs the line to start with its quoted path followed by "
            // servicio ", so extra arguments are allowed, and this match replaces any earlier one.
            if (destino.EjecutablePrueba != null
                && linea.StartsWith("\"" + destino.EjecutablePrueba + "\" servicio ",
                    StringComparison.OrdinalIgnoreCase))
            {
                ruta = destino.EjecutablePrueba;
            }
            if (ruta == null || !File.Exists(ruta))
            {
                throw new ErrorProtocolo("servidor_no_autentico",
                    "La ruta SCM no corresponde al binario instalado.");
            }
            // Walks from the binary's folder up to the root and rejects any reparse point on the
            // way; after that, the file itself is checked.
            DirectoryInfo nivel = new DirectoryInfo(Path.GetDirectoryName(ruta));
            while (nivel != null)
            {
                if ((nivel.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new ErrorProtocolo("servidor_no_autentico",
                        "La ruta del servidor está redirigida.");
                }
                nivel = nivel.Parent;
            }
            if ((File.GetAttributes(ruta) & FileAttributes.ReparsePoint) != 0)
            {
                throw new ErrorProtocolo("servidor_no_autentico",
                    "El binario está redirigido.");
            }
            // Only the ACLs of the file and of its own folder are checked; the upper folders are
            // only checked for reparse points.
            ExigirProteccion(File.GetAccessControl(ruta));
            ExigirProteccion(Directory.GetAccessControl(Path.GetDirectoryName(ruta)));
            estado = InspeccionServicio.Consultar(destino.Servicio);
            if (estado.Linea != linea || estado.Estado != 4 || estado.Proceso != pid)
            {
                throw new ErrorProtocolo("servidor_no_autentico",
                    "El servicio cambió durante la verificación.");
            }
        }

        /// <summary>
        /// Returns just the test executable when one is set; otherwise it reads the Program Files
        /// folders from the registry's native view, so a 32-bit process is not sent to the
        /// redirected view, and gives one or two candidate paths.
        /// </summary>
        private static string[] RutasPermitidas(DestinoCanal destino)
        {
            if (destino.EjecutablePrueba != null)
            {
                return new string[] { destino.EjecutablePrueba };
            }
            using (RegistryKey bajo = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            using (RegistryKey clave = bajo.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion"))
            {
                string arquitectura = (string)clave.GetValue("ProgramFilesDir");
                string espejo = (string)clave.GetValue("ProgramFilesDir (x86)");
                string[] rutas = new string[]
                {
                    Path.Combine(arquitectura, "Renvedor\\Renvedor.Service.exe")
                };
                if (espejo != null)
                {
                    return new string[]
                    {
                        Path.Combine(arquitectura, "Renvedor\\Renvedor.Service.exe"),
                        Path.Combine(espejo, "Renvedor\\Renvedor.Service.exe")
                    };
                }
                return rutas;
            }
        }

        /// <summary>
        /// Looks at explicit and inherited Allow rules that apply to the object itself; rules
        /// marked inherit-only and Deny rules are ignored.
        /// </summary>
        private static void ExigirProteccion(FileSystemSecurity permisos)
        {
            const FileSystemRights escritura = FileSystemRights.WriteData
                | FileSystemRights.AppendData
                | FileSystemRights.WriteExtendedAttributes
                | FileSystemRights.DeleteSubdirectoriesAndFiles
                | FileSystemRights.WriteAttributes
                | FileSystemRights.Delete
                | FileSystemRights.ChangePermissions
                | FileSystemRights.TakeOwnership;
            foreach (FileSystemAccessRule regla in permisos.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                if (regla.AccessControlType == AccessControlType.Allow
                    && (regla.PropagationFlags & PropagationFlags.InheritOnly) == 0
                    && (regla.FileSystemRights & escritura) != 0)
                {
                    string sid = regla.IdentityReference.Value;
                    // Any write-type right held by a SID other than these three makes the check
                    // fail.
                    if (sid != "S-1-5-18" && sid != "S-1-5-32-544"
                        && sid != "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464")
                    {
                        throw new ErrorProtocolo("servidor_no_autentico",
                            "El binario o su directorio admite escritura fuera del ámbito administrativo.");
                    }
                }
            }
        }

        /// <summary>
        /// Gets the client's PID and session from the pipe, then impersonates the client so that
        /// ActorCanal.Capturar can read its identity, and requires the session in the token to
        /// match the session reported by the pipe.
        /// </summary>
        internal static ActorCanal Autenticar(NamedPipeServerStream canal, bool incluirGrupos = false)
        {
            bool impersonado = false;
            try
            {
                uint pid;
                PrimitivasCanal.Exigir(
                    PrimitivasCanal.GetNamedPipeClientProcessId(canal.SafePipeHandle, out pid));
                uint sesionCanal;
                PrimitivasCanal.Exigir(
                    PrimitivasCanal.GetNamedPipeClientSessionId(canal.SafePipeHandle, out sesionCanal));
                PrimitivasCanal.Exigir(
                    PrimitivasCanal.ImpersonateNamedPipeClient(canal.SafePipeHandle));
                // The flag is set only after impersonation succeeds, so RevertToSelf runs only
                // when it is needed, while ExigirReversion runs in every case.
                impersonado = true;
                // The checked cast throws OverflowException if the PID is larger than
                // int.MaxValue.
                ActorCanal actor = ActorCanal.Capturar(checked((int)pid), incluirGrupos);
                if (actor.Sesion != sesionCanal)
                {
                    throw new ErrorProtocolo("acceso_denegado",
                        "La sesión del cliente no coincide con su token.");
                }
                return actor;
            }
            finally
            {
                // If the revert fails, or its confirmation does not succeed, the process stops at
                // once with FailFast rather than go on running under the client's identity.
                if (impersonado && !PrimitivasCanal.RevertToSelf())
                {
                    Environment.FailFast("No se pudo revertir la impersonación del cliente local.");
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

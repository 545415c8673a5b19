// Stand-in for the Windows host (stubs/windows), compiled in place of 003's PrimitivasCanal.cs when not building for Windows.
// The channel's native calls over Linux (libc): the peer credentials of a Unix socket (SO_PEERCRED), the process's
// effective uid, the mode and the owner of the socket file (chmod, statx).
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace Renvedor.Comunicacion
{
    /// <summary>Llamadas de libc del canal local: credenciales del extremo, identidad del proceso y archivo del socket.</summary>
    internal static class PrimitivasCanal
    {
        [StructLayout(LayoutKind.Sequential)]
        internal struct Credenciales
        {
            internal Int32 Proceso;
            internal UInt32 Usuario;
            internal UInt32 Grupo;
        }

        internal static void Exigir(bool correcto)
        {
            // The last error here is libc's errno, so the Win32Exception holds an errno, unlike on
            // Windows, where it holds a Windows error code.
            if (!correcto) { throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); }
        }

        /// <summary>Proceso, usuario y grupo del otro extremo del socket (SOL_SOCKET, SO_PEERCRED).</summary>
        internal static Credenciales Extremo(SafePipeHandle canal)
        {
            Credenciales credenciales;
            int longitud = Marshal.SizeOf(typeof(Credenciales));
            Exigir(getsockopt(checked((int)canal.DangerousGetHandle()), 1, 17, out credenciales, ref longitud) == 0);
            return credenciales;
        }

        /// <summary>Tipo de archivo (S_IFMT) y propietario de la ruta, sin seguir enlaces (statx, AT_SYMLINK_NOFOLLOW).</summary>
        internal static void Propietario(string ruta, out uint tipo, out uint usuario)
        {
            byte[] datos = new byte[256];
            Exigir(statx(-100, ruta, 0x100, 0x7ffu, datos) == 0);
            usuario = BitConverter.ToUInt32(datos, 20);
            tipo = BitConverter.ToUInt16(datos, 28) & 0xF000u;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int getsockopt(int socket, int nivel, int opcion, out Credenciales valor, ref int longitud);

        [DllImport("libc", SetLastError = true)]
        private static extern int statx(int directorio, string ruta, int banderas, uint mascara, byte[] datos);

        [DllImport("libc", SetLastError = true)]
        internal static extern int chmod(string ruta, uint modo);

        [DllImport("libc")]
        internal static extern uint geteuid();
    }
}

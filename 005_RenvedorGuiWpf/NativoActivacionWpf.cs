using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Renvedor.InterfazWpf {
    /// <summary>Llamadas Win32 del canal de activación de una sola instancia:
    /// tubería con descriptor SDDL, identidad de cada extremo y token del servidor.</summary>
    internal static class NativoActivacionWpf {
        /// <summary>
        /// Sequential layout mirrors the Win32 SECURITY_ATTRIBUTES structure. Longitud must be set
        /// to the size of this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct AtributosSeguridad {
            internal int Longitud;
            internal IntPtr Descriptor;
            internal int Heredable;
        }

        /// <summary>
        /// The returned descriptor is allocated by the system and must be released with LocalFree
        /// once the pipe has been created.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(string sddl, uint revision,
            out IntPtr descriptor, out uint longitud);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafePipeHandle CreateNamedPipeW(string nombre, uint modoApertura, uint modoTuberia,
            uint instancias, uint salida, uint entrada, uint espera, ref AtributosSeguridad atributos);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafePipeHandle CreateFileW(string nombre, uint acceso, uint compartido, IntPtr atributos,
            uint disposicion, uint banderas, IntPtr plantilla);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr LocalFree(IntPtr memoria);

        /// <summary>
        /// Lets the server identify the process and session of the connecting client.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeClientProcessId(SafePipeHandle canal, out uint proceso);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeClientSessionId(SafePipeHandle canal, out uint sesion);

        /// <summary>
        /// Lets the client confirm which process owns the pipe before trusting it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeServerProcessId(SafePipeHandle canal, out uint proceso);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern SafeProcessHandle OpenProcess(uint acceso, bool heredable, uint proceso);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool OpenProcessToken(SafeProcessHandle proceso, uint acceso, out SafeAccessTokenHandle token);
    }
}

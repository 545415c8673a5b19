using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace Renvedor.Comunicacion
{
    /// <summary>Llamadas Win32 del canal local: tuberías con descriptor SDDL, identidad del extremo, impersonación y tokens.</summary>
    internal static class PrimitivasCanal
    {
        /// <summary>
        /// Mirrors the native security attributes record. Longitud must hold the struct size, and
        /// Heredable is a Win32 BOOL, hence Int32.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct AtributosSeguridad
        {
            internal Int32 Longitud;
            internal IntPtr Descriptor;
            internal Int32 Heredable;
        }

        /// <summary>
        /// For imports that return BOOL. The error code is read only on failure, which depends on
        /// SetLastError = true on the import.
        /// </summary>
        internal static void Exigir(bool correcto)
        {
            if (!correcto) { throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); }
        }

        /// <summary>
        /// The descriptor returned is allocated by the system and must be released with LocalFree.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(string sddl, uint revision,
            out IntPtr descriptor, out uint tamano);

        /// <summary>
        /// On failure the returned handle is invalid rather than null, so check IsInvalid.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafePipeHandle CreateNamedPipeW(string nombre, uint modoApertura, uint modoTuberia,
            uint instancias, uint salida, uint entrada, uint espera, ref AtributosSeguridad atributos);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafePipeHandle CreateFileW(string nombre, uint acceso, uint compartido, IntPtr atributos,
            uint disposicion, uint banderas, IntPtr plantilla);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr LocalFree(IntPtr memoria);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeServerProcessId(SafePipeHandle canal, out uint proceso);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeClientProcessId(SafePipeHandle canal, out uint proceso);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeClientSessionId(SafePipeHandle canal, out uint sesion);

        /// <summary>
        /// Returns a pseudo-handle that needs no closing.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern IntPtr GetCurrentThread();

        /// <summary>
        /// Impersonation stays on the calling thread until RevertToSelf.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool ImpersonateNamedPipeClient(SafePipeHandle canal);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool RevertToSelf();

        /// <summary>
        /// out int valor suits only token information classes whose result is a single 32-bit
        /// value.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool GetTokenInformation(IntPtr token, int clase, out int valor, int longitud, out int obtenida);

        /// <summary>
        /// comoProceso makes the access check use the process's security context instead of the
        /// impersonated thread's.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool OpenThreadToken(IntPtr hilo, uint acceso, bool comoProceso,
            out SafeAccessTokenHandle token);
    }
}

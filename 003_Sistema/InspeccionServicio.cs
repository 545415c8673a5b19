using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Renvedor.Comunicacion
{
    /// <summary>Estado, proceso y línea de órdenes registrados en el SCM para un servicio.</summary>
    internal sealed class EstadoServicioWindows
    {
        /// <summary>
        /// Estado is the current state from the status query, Proceso the process id from the same
        /// query, and Linea the binary path string from the service configuration.
        /// </summary>
        internal EstadoServicioWindows(int estado, uint proceso, string linea)
        {
            Estado = estado;
            Proceso = proceso;
            Linea = linea;
        }

        internal int Estado { get; }
        internal uint Proceso { get; }
        internal string Linea { get; }
    }

    internal static class InspeccionServicio
    {
        private const uint ConectarScm = 0x0001u;
        private const uint ConsultarConfiguracion = 0x0001u;
        private const uint ConsultarEstado = 0x0004u;

        /// <summary>
        /// These structs are marshalled sequentially, so field order and sizes must match the
        /// native records exactly. Moving or resizing a field shifts every later value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct EstadoProceso
        {
            internal uint Tipo, Estado, Controles, Salida, SalidaServicio, Punto, Espera, Proceso, Banderas;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ConfiguracionServicio
        {
            internal uint Tipo, Inicio, Control;
            internal IntPtr Binario, Grupo;
            internal uint Etiqueta;
            internal IntPtr Dependencias, Cuenta, Nombre;
        }

        /// <summary>
        /// Opens the SCM and then the service with query-only access. Each handle is closed in a
        /// finally block, in reverse order of opening, even when a call throws.
        /// </summary>
        internal static EstadoServicioWindows Consultar(string servicio)
        {
            IntPtr scm = OpenSCManagerW(null, null, ConectarScm);
            if (scm == IntPtr.Zero) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
            try
            {
                IntPtr manejador = OpenServiceW(scm, servicio, ConsultarEstado | ConsultarConfiguracion);
                if (manejador == IntPtr.Zero) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
                try
                {
                    EstadoProceso estado;
                    uint necesario;
                    PrimitivasCanal.Exigir(QueryServiceStatusEx(manejador, 0, out estado,
                        (uint)Marshal.SizeOf(typeof(EstadoProceso)), out necesario));
                    // Size probe: called with no buffer, it is expected to fail with code 122 and
                    // put the required size in necesario. Any other code is treated as a real
                    // failure.
                    QueryServiceConfigW(manejador, IntPtr.Zero, 0, out necesario);
                    // The error code is read right after the probe, before any other call can
                    // replace it.
                    int codigo = Marshal.GetLastWin32Error();
                    if (codigo != 122) { throw new Win32Exception(codigo); }
                    IntPtr memoria = Marshal.AllocHGlobal((int)necesario);
                    try
                    {
                        PrimitivasCanal.Exigir(QueryServiceConfigW(manejador, memoria, necesario, out necesario));
                        ConfiguracionServicio configuracion = (ConfiguracionServicio)Marshal.PtrToStructure(
                            memoria, typeof(ConfiguracionServicio));
                        // Binario points into memoria, so the string must be copied out here,
                        // before FreeHGlobal runs.
                        return new EstadoServicioWindows((int)estado.Estado, estado.Proceso,
                            Marshal.PtrToStringUni(configuracion.Binario));
                    }
                    finally { Marshal.FreeHGlobal(memoria); }
                }
                finally { CloseServiceHandle(manejador); }
            }
            finally { CloseServiceHandle(scm); }
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManagerW(string maquina, string baseDatos, uint acceso);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenServiceW(IntPtr scm, string servicio, uint acceso);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatusEx(IntPtr servicio, int nivel, out EstadoProceso estado,
            uint tamano, out uint necesario);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryServiceConfigW(IntPtr servicio, IntPtr configuracion, uint tamano,
            out uint necesario);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr manejador);
    }
}

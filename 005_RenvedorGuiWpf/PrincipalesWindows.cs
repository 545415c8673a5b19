using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace Renvedor.InterfazWpf {
    /// <summary>Traduce SIDs a nombres de cuenta fuera del hilo de la interfaz. Sin traductor propio usa la
    /// traducción de Windows (NTAccount); si Windows no conoce el SID, el principal queda solo con su SID.</summary>
    sealed class ResolutorPrincipalesWindows {
        readonly Func<string, string> traductor;

        internal ResolutorPrincipalesWindows(Func<string, string> traductor) {
            // A malformed SID string makes the SecurityIdentifier constructor throw
            // ArgumentException. Resolver does not catch that, so the task faults instead of
            // yielding a principal without a name.
            this.traductor = traductor ?? (sid => new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value);
        }

        /// <summary>
        /// Translation runs on the thread pool. Cancellation is checked only before the translator
        /// starts; once started, the lookup runs to the end. An unmapped SID gives a principal
        /// whose name is null.
        /// </summary>
        internal Task<PrincipalWindows> Resolver(string sid, CancellationToken cancelacion) {
            return Task.Run(() => {
                cancelacion.ThrowIfCancellationRequested();
                string nombre = null;
                try { nombre = traductor(sid); }
                catch(IdentityNotMappedException) { }
                // Translate comunica así los fallos de Windows al consultar la cuenta.
                catch(SystemException e) when(e.GetType() == typeof(SystemException)) { }
                return new PrincipalWindows(sid, nombre);
            }, cancelacion);
        }
    }

    /// <summary>Selector de usuarios y grupos de Windows (Directory Object Picker), con rutas LDAP://&lt;SID=…&gt;.</summary>
    static class SelectorPrincipalesWindows {
        [ComImport, Guid("17d6ccd8-3b7b-11d2-b9e0-00c04fd8dbf7")]
        class DsObjectPicker { }

        /// <summary>
        /// COM calls these methods by vtable position, so their order here must match the native
        /// interface. Declaring them out of order would call the wrong method.
        /// </summary>
        [ComImport, Guid("0c87e64e-3b7a-11d2-b9e0-00c04fd8dbf7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IDsObjectPicker {
            [PreserveSig] int Initialize(ref InicioSelector inicio);
            [PreserveSig] int InvokeDialog(IntPtr ventana, out IDataObject seleccion);
        }

        /// <summary>
        /// Field order and types must match the native layout, because the struct is passed by
        /// reference to Initialize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct InicioSelector {
            internal uint Tamano;
            internal string Equipo;
            internal uint Ambitos;
            internal IntPtr Ambito;
            internal uint Opciones;
            internal uint Atributos;
            internal IntPtr NombresAtributos;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct AmbitoSelector {
            internal uint Tamano;
            internal uint Tipo;
            internal uint Ambito;
            internal uint FiltroAmbosModos;
            internal uint FiltroModoMixto;
            internal uint FiltroModoNativo;
            internal uint FiltroAntiguo;
            internal string Controlador;
            internal string Ruta;
            internal int Resultado;
        }

        /// <summary>
        /// Read-only view of one native list entry. Each IntPtr points to a Unicode string owned by
        /// the medium, valid only until ReleaseStgMedium.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SeleccionDs {
            internal IntPtr Nombre;
            internal IntPtr RutaAds;
            internal IntPtr Clase;
            internal IntPtr Upn;
            internal IntPtr AtributosLeidos;
            internal uint TipoAmbito;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint RegisterClipboardFormatW(string formato);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GlobalLock(IntPtr memoria);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GlobalUnlock(IntPtr memoria);
        [DllImport("ole32.dll")]
        static extern void ReleaseStgMedium(ref STGMEDIUM medio);

        internal static IEnumerable<PrincipalWindows> Seleccionar(Window propietario) {
            // Equipo local y dominios: usuarios, grupos de seguridad y principales conocidos; varias selecciones.
            var ambito = new AmbitoSelector {
                Tamano = (uint)Marshal.SizeOf(typeof(AmbitoSelector)),
                Tipo = 0x1 | 0x2 | 0x4 | 0x8 | 0x10 | 0x20 | 0x40,
                Ambito = 0x1 | 0x10 | 0x40 | 0x80,
                FiltroAmbosModos = 0x2 | 0x4 | 0x8 | 0x20 | 0x80 | 0x200,
                FiltroAntiguo = 0x80000037
            };
            // Holds one marshalled AmbitoSelector. StructureToPtr allocates its string fields, so
            // DestroyStructure must run before FreeHGlobal.
            IntPtr ambitos = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(AmbitoSelector)));
            var selector = (IDsObjectPicker)new DsObjectPicker();
            try {
                Marshal.StructureToPtr(ambito, ambitos, false);
                // Ambitos is the number of AmbitoSelector entries at Ambito. It must stay 1 while
                // only one entry is allocated.
                var inicio = new InicioSelector { Tamano = (uint)Marshal.SizeOf(typeof(InicioSelector)), Ambitos = 1, Ambito = ambitos, Opciones = 0x1 };
                Marshal.ThrowExceptionForHR(selector.Initialize(ref inicio));
                int resultado = selector.InvokeDialog(new WindowInteropHelper(propietario).Handle, out IDataObject datos);
                // ThrowExceptionForHR throws only for failure codes. Non-zero success codes such
                // as S_FALSE fall through to the next check and give an empty selection.
                Marshal.ThrowExceptionForHR(resultado);
                if(resultado != 0 || datos == null)
                    return Array.Empty<PrincipalWindows>();
                return Leer(datos);
            } finally {
                Marshal.DestroyStructure(ambitos, typeof(AmbitoSelector));
                Marshal.FreeHGlobal(ambitos);
                Marshal.ReleaseComObject(selector);
            }
        }

        static PrincipalWindows[] Leer(IDataObject datos) {
            // The format id is registered at run time. Registered ids sit above 0x7FFF, so the
            // unchecked cast wraps them into the short cfFormat: 0xC000 becomes -16384.
            var formato = new FORMATETC {
                cfFormat = unchecked((short)RegisterClipboardFormatW("CFSTR_DSOP_DS_SELECTION_LIST")),
                dwAspect = DVASPECT.DVASPECT_CONTENT,
                lindex = -1,
                tymed = TYMED.TYMED_HGLOBAL
            };
            // GetData hands over an STGMEDIUM that this method owns, so it must be released on
            // every path.
            datos.GetData(ref formato, out STGMEDIUM medio);
            try {
                IntPtr lista = GlobalLock(medio.unionmember);
                if(lista == IntPtr.Zero)
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                try {
                    // The list starts with a 32-bit count. The entries follow an 8-byte header.
                    int cantidad = Marshal.ReadInt32(lista), tamano = Marshal.SizeOf(typeof(SeleccionDs));
                    var salida = new PrincipalWindows[cantidad];
                    for(int i = 0; i < cantidad; i++) {
                        // Entry i starts at lista + 8 + i * tamano. In a 64-bit process
                        // SeleccionDs is 48 bytes, so entry 2 starts at byte 104.
                        var seleccion = (SeleccionDs)Marshal.PtrToStructure(lista + 8 + i * tamano, typeof(SeleccionDs));
                        // The SID is taken from the ADs path and the display name from Nombre, so
                        // the two can come from different fields of the same entry.
                        salida[i] = new PrincipalWindows(PrincipalWindows.DesdeRutaSid(Marshal.PtrToStringUni(seleccion.RutaAds)).Sid,
                            Marshal.PtrToStringUni(seleccion.Nombre));
                    }
                    return salida;
                } finally {
                    // Unlocking must happen before ReleaseStgMedium frees the memory in the outer
                    // finally.
                    GlobalUnlock(medio.unionmember);
                }
            } finally {
                ReleaseStgMedium(ref medio);
            }
        }
    }
}

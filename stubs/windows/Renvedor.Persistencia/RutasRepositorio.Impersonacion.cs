// Stand-in for the Windows host (stubs/windows), compiled in place of 007's RutasRepositorio.Impersonacion.cs when not building for Windows.
// Linux threads carry no impersonation token: the channel's stand-in marks the thread that acts for a client in the
// named data slot "Renvedor.Impersonacion", and this check refuses the store to that thread as the Windows one does.
using System.Threading;

namespace Renvedor.Persistencia
{
    public static partial class RutasRepositorio
    {
        public static void ExigirSinImpersonacion()
        {
            if (Thread.GetData(Thread.GetNamedDataSlot("Renvedor.Impersonacion")) != null)
                throw new ErrorPersistencia("acceso_denegado", "El hilo impersona a un cliente; el repositorio propio no se toca así.");
        }
    }
}

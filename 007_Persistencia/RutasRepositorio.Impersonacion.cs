using System.Security.Principal;

namespace Renvedor.Persistencia
{
    /// <summary>Comprobación Windows: el almacén solo se toca con la identidad del servicio, nunca impersonando a un cliente.</summary>
    public static partial class RutasRepositorio
    {
        public static void ExigirSinImpersonacion()
        {
            // With true, GetCurrent returns null unless the thread impersonates, so any identity
            // here means a client token is active.
            using (var impersonada = WindowsIdentity.GetCurrent(true))
                if (impersonada != null)
                    throw new ErrorPersistencia("acceso_denegado", "El hilo impersona a un cliente; el repositorio propio no se toca así.");
        }
    }
}

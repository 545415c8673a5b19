using System;
using System.IO;

namespace Renvedor.Persistencia
{
    /// <summary>Rutas de los archivos propios bajo la raíz del servicio.</summary>
    public static partial class RutasRepositorio
    {
        public static string Resolver(string raiz, string nombre)
        {
            // The name must equal its own file name, so any directory part is refused. The root
            // must be absolute before normalization.
            if (string.IsNullOrEmpty(raiz) || !Path.IsPathRooted(raiz) || string.IsNullOrEmpty(nombre) || nombre != Path.GetFileName(nombre))
                throw new ErrorPersistencia("base_inaccesible", "La raíz del repositorio debe ser absoluta y el nombre, un archivo sin ruta.");
            return Path.Combine(Path.GetFullPath(raiz), nombre);
        }
    }
}

/*
 * Declares the storage error type, which carries a code and an optional cause, and the persisted
 * per-signal setting. The setting's constructor normalizes the original name, derives the signal
 * identity and checks the network publication state.
 */
using System;
using System.Text;
using Renvedor.Contratos;

namespace Renvedor.Persistencia
{
    /// <summary>Error observable del almacén sin filtrar detalles internos al reparto.</summary>
    public sealed class ErrorPersistencia : Exception
    {
        public string Codigo { get; }
        public ErrorPersistencia(string codigo, string detalle, Exception causa = null) : base(detalle, causa) { Codigo = codigo; }
    }

    /// <summary>Cinta independiente conservada sin tocar secretos ni aplicar conectividad.</summary>
    public sealed class AjustePersistido
    {
        public IdentidadSenal Identidad { get; }
        public string NombreOriginal { get; }
        public ConfiguracionSenal Configuracion { get; }
        public string PublicacionRed { get; }

        public AjustePersistido(string clave, string nombreOriginal, ConfiguracionSenal configuracion,
            string publicacionRed = null)
        {
            // Only names of NIC resources are normalized to Unicode form C, and the normalized
            // name is the one passed to CrearIdentidad.
            NombreOriginal = CatalogoBasico.Obtener(clave).TipoRecurso == TipoRecursoSenal.Nic && nombreOriginal != null
                ? nombreOriginal.Normalize(NormalizationForm.FormC) : nombreOriginal;
            Identidad = CatalogoBasico.CrearIdentidad(clave, NombreOriginal);
            Configuracion = configuracion ?? throw new ArgumentNullException("configuracion");
            // Network settings default to pendiente and accept only pendiente, iniciada or
            // anterior_desconocida; every other setting must pass null.
            if (Configuracion.EsRed)
            {
                PublicacionRed = publicacionRed ?? "pendiente";
                if (PublicacionRed != "pendiente" && PublicacionRed != "iniciada" && PublicacionRed != "anterior_desconocida")
                    throw new ArgumentException("Estado de publicación NIC inválido.");
            }
            else if (publicacionRed != null) throw new ArgumentException("Solo red conserva inicio de publicación.");
        }
    }
}

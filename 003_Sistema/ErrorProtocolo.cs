using System;

namespace Renvedor.Comunicacion
{
    /// <summary>Fallo del canal local o del contrato de mensajes, identificado por un código estable.</summary>
    public sealed class ErrorProtocolo : Exception
    {
        /// <summary>
        /// Codigo holds the stable identifier, such as "mensaje_invalido". mensaje is only the
        /// human-readable text.
        /// </summary>
        public ErrorProtocolo(String codigo, String mensaje) : base(mensaje)
        {
            Codigo = codigo;
        }

        public String Codigo { get; }
    }
}

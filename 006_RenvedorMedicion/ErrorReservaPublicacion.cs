/*
 * Exception carrying a short code; ActorAdmision turns it into a signal failure coded
 * "publicacion_red_" plus Codigo.
 */
using System;
using System.Text.RegularExpressions;

namespace Renvedor.Medicion
{
    public sealed class ErrorReservaPublicacion : Exception
    {
        public string Codigo { get; }

        public ErrorReservaPublicacion(string codigo) : base("No se pudo confirmar el inicio de publicación NIC.")
        {
            // The code must be 1 to 64 lowercase ASCII letters or underscores: "sin_red" passes,
            // "Red-1" throws.
            if (codigo == null || !Regex.IsMatch(codigo, "^[a-z_]{1,64}$"))
                throw new ArgumentException("Código de persistencia inválido.");
            Codigo = codigo;
        }
    }
}

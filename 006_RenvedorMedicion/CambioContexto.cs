/*
 * Records one named context change as before and after values, allowing only scalar values.
 * Escalar either returns the value unchanged or throws, and LecturaObservable also uses it to
 * check its context entries.
 */
using System;

namespace Renvedor.Medicion
{
    public sealed class CambioContexto
    {
        public string Campo { get; }
        public object Anterior { get; }
        public object Nuevo { get; }
        public CambioContexto(string campo, object anterior, object nuevo)
        {
            Campo = campo ?? throw new ArgumentNullException(nameof(campo));
            Anterior = Escalar(anterior);
            Nuevo = Escalar(nuevo);
        }

        internal static object Escalar(object valor)
        {
            // Null and strings pass; char, enums, DateTime and any other type throw.
            if (valor == null || valor is string || valor is bool || valor is byte || valor is sbyte
                || valor is short || valor is ushort || valor is int || valor is uint || valor is long
                || valor is ulong || valor is decimal || valor is double || valor is float) return valor;
            throw new ArgumentException("El contexto requiere valores escalares.");
        }
    }
}

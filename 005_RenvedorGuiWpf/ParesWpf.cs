using System.Collections.Generic;

namespace Renvedor.InterfazWpf;

/// <summary>Descomposición de pares clave-valor (foreach (var (clave, valor) in diccionario)), que .NET Framework no trae.</summary>
internal static class ParesWpf
{
    /// <summary>
    /// Lets foreach deconstruct a KeyValuePair into key and value.
    /// </summary>
    internal static void Deconstruct<TClave, TValor>(this KeyValuePair<TClave, TValor> par, out TClave clave, out TValor valor)
    {
        clave = par.Key;
        valor = par.Value;
    }
}

namespace Renvedor.InterfazWpf
{
    /// <summary>Punto de una curva: segundos desde el origen de la serie, el valor
    /// (sin valor si la lectura no fue válida) y si la curva continúa desde el punto anterior.</summary>
    internal sealed class PuntoRecienteWpf
    {
        public double Tiempo { get; }
        public double? Valor { get; }
        public bool Continuar { get; }

        /// <summary>
        /// Tiempo is relative to the first point of its series, so a series normally starts at 0.
        /// </summary>
        internal PuntoRecienteWpf(double tiempo, double? valor, bool continuar)
        {
            Tiempo = tiempo;
            Valor = valor;
            Continuar = continuar;
        }
    }
}

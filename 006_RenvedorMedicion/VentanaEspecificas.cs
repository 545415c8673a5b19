/*
 * Three concrete windows built on VentanaTemporal: the RAM window averages used memory over time,
 * the network window relates traffic to the fastest link speed seen, and VentanaExtremos hands
 * every hook to supplied functions. Each keeps its per-step accumulator in fields that
 * LimpiarAcumulador resets whenever the base class starts or restarts a window.
 */
using Renvedor.Contratos;

namespace Renvedor.Medicion
{
    /// <summary>Ventana temporal real de RAM: no mezcla uso final con uso promedio.</summary>
    public sealed class VentanaRam : VentanaTemporal<LecturaRam>
    {
        /// <summary>
        /// Sum of used bytes times seconds; each step is weighted by the usage of its earlier
        /// sample.
        /// </summary>
        private decimal integralUsada;
        public VentanaRam(ConfiguracionSenal configuracion, IReloj reloj,
            System.Func<MuestraVentana<LecturaRam>> fuente)
            : base(configuracion, reloj, fuente) { }

        protected override string Validar(LecturaRam lectura) =>
            lectura.TotalBytes != 0UL && lectura.UsadaBytes <= lectura.TotalBytes
                ? null : "lectura_inconsistente";
        /// <summary>
        /// A change in total memory restarts the window.
        /// </summary>
        protected override bool MismaReferencia(LecturaRam anterior, LecturaRam actual) =>
            anterior.TotalBytes == actual.TotalBytes;
        protected override string Acumular(LecturaRam anterior, LecturaRam actual, decimal segundos)
        {
            // A gap of more than 15 s between samples interrupts the window instead of being
            // integrated.
            if (segundos > 15m) return "ventana_interrumpida";
            integralUsada += anterior.UsadaBytes * segundos;
            return null;
        }
        protected override CalculoIntervalo Calcular(LecturaRam inicio, LecturaRam fin, decimal segundos)
        {
            // Example: with a start total of 1000 bytes, 400 used for 30 s and then 600 for 30 s,
            // the integral is 30000, the average over 60 s is 500 bytes, and the result is 50%.
            decimal promedio = integralUsada / segundos;
            return new CalculoIntervalo(100m * promedio / inicio.TotalBytes, promedio,
                null, null, null);
        }
        protected override void LimpiarAcumulador() => integralUsada = 0;
    }

    /// <summary>Ventana temporal de red con máximo y mínimo físico, no promedio aritmético.</summary>
    public sealed class VentanaRed : VentanaTemporal<LecturaRed>
    {
        private ulong velocidadMaxima;
        private ulong velocidadMinima = ulong.MaxValue;
        public VentanaRed(ConfiguracionSenal configuracion, IReloj reloj,
            System.Func<MuestraVentana<LecturaRed>> fuente)
            : base(configuracion, reloj, fuente) { }
        protected override string Validar(LecturaRed lectura) =>
            lectura.VelocidadBitsSegundo == 0 || lectura.VelocidadBitsSegundo == ulong.MaxValue
                ? "capacidad_desconocida" : null;
        /// <summary>
        /// Link speed never forces a restart; only the sample's own reference can.
        /// </summary>
        protected override bool MismaReferencia(LecturaRed anterior, LecturaRed actual) => true;
        protected override string Acumular(LecturaRed anterior, LecturaRed actual, decimal segundos)
        {
            // A falling octet counter fails the step; because every step is checked, the end
            // counter is never below the start counter when Calcular subtracts them.
            if (actual.Octetos < anterior.Octetos) return "contador_reiniciado";
            // The extremes cover both ends of every step.
            velocidadMinima = System.Math.Min(velocidadMinima,
                System.Math.Min(anterior.VelocidadBitsSegundo, actual.VelocidadBitsSegundo));
            velocidadMaxima = System.Math.Max(velocidadMaxima,
                System.Math.Max(anterior.VelocidadBitsSegundo, actual.VelocidadBitsSegundo));
            return null;
        }
        protected override CalculoIntervalo Calcular(LecturaRed inicio, LecturaRed fin, decimal segundos)
        {
            ulong octetos = fin.Octetos - inicio.Octetos;
            // Example: 7,500,000 octets in 60 s with a maximum of 10,000,000 bit/s gives
            // 60,000,000 / 600,000,000 × 100 = 10%; a decimal overflow here becomes
            // lectura_inconsistente in the base class.
            decimal consumoPeor = octetos * 8m / (velocidadMaxima * segundos) * 100m;
            return new CalculoIntervalo(
                consumoPeor,
                null,
                octetos,
                velocidadMinima,
                velocidadMaxima);
        }
        protected override void LimpiarAcumulador()
        {
            velocidadMinima = ulong.MaxValue;
            velocidadMaxima = 0;
        }
    }

    /// <summary>Ventana reutilizable sobre las lecturas ya acreditadas por su recurso.</summary>
    public sealed class VentanaExtremos<T> : VentanaTemporal<T> where T : struct
    {
        /// <summary>
        /// comprobarPaso only vets each step and keeps no state, so calcular sees just the first
        /// and last readings and the duration.
        /// </summary>
        private readonly System.Func<T, string> validar;
        private readonly System.Func<T, T, string> comprobarPaso;
        private readonly System.Func<T, T, bool> mismaReferencia;
        private readonly System.Func<T, T, decimal, CalculoIntervalo> calcular;
        public VentanaExtremos(ConfiguracionSenal configuracion, IReloj reloj,
            System.Func<MuestraVentana<T>> fuente,
            System.Func<T, string> validar,
            System.Func<T, T, string> comprobarPaso,
            System.Func<T, T, bool> mismaReferencia,
            System.Func<T, T, decimal, CalculoIntervalo> calcular)
            : base(configuracion, reloj, fuente)
        {
            this.validar = validar ?? throw new System.ArgumentNullException(nameof(validar));
            this.comprobarPaso = comprobarPaso ?? throw new System.ArgumentNullException(nameof(comprobarPaso));
            this.mismaReferencia = mismaReferencia ?? throw new System.ArgumentNullException(nameof(mismaReferencia));
            this.calcular = calcular ?? throw new System.ArgumentNullException(nameof(calcular));
        }
        protected override string Validar(T lectura) => validar(lectura);
        protected override bool MismaReferencia(T anterior, T actual) => mismaReferencia(anterior, actual);
        protected override string Acumular(T anterior, T actual, decimal segundos) =>
            comprobarPaso(anterior, actual);
        protected override CalculoIntervalo Calcular(T inicio, T fin, decimal segundos) =>
            calcular(inicio, fin, segundos);
        protected override void LimpiarAcumulador() { }
    }
}

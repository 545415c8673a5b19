using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using Wpf.Ui.Appearance;

namespace Renvedor.InterfazWpf {
    /// <summary>Aplicación de la GUI. Cerrar la ventana solo la oculta: la aplicación termina cuando
    /// ContextoWpf.Cerrar() la apaga (bandeja o cierre de sesión).</summary>
    public partial class Aplicacion : Application {
        internal Aplicacion() {
            InitializeComponent();
            PaletaPanelWpf.Aplicar(this, ApplicationTheme.Light);
            ApplicationThemeManager.Changed += (tema, _) => PaletaPanelWpf.Aplicar(this, tema);
        }

        /// <summary>Sin argumentos abre la ventana; --tray queda en la bandeja; --apply-ticket confirma,
        /// elevado, la mutación preparada y termina con el código que lee LanzadorElevacionWpf.
        /// Una segunda instancia de la sesión solo activa la primera.</summary>
        [STAThread]
        public static int Main(string[] argumentos) {
            if (!ArgumentosWpf.Leer(argumentos, out ModoWpf modo, out string ticket)) return 1;
            // The elevated helper returns before the single-instance check, so it runs even while
            // a session instance is open.
            if (modo == ModoWpf.Auxiliar) return AplicadorTicketWpf.Aplicar(new FuenteConsultaWpf(), ticket).GetAwaiter().GetResult();
            using var instancia = new InstanciaWpf();
            if (!instancia.Primera) {
                try {
                    // Only ModoWpf.Ventana asks the first instance to show its window; --tray
                    // leaves it as it is.
                    instancia.Activar(modo == ModoWpf.Ventana).GetAwaiter().GetResult();
                    return 0;
                } catch (Exception error) when (error is IOException || error is TimeoutException ||
                    error is Win32Exception || error is UnauthorizedAccessException || error is OperationCanceledException) {
                    return 1;
                }
            }
            var aplicacion = new Aplicacion();
            // The context is disposed when Run returns, and before the instance it holds.
            using var contexto = new ContextoWpf(aplicacion, instancia, modo == ModoWpf.Bandeja);
            return aplicacion.Run();
        }
    }
}

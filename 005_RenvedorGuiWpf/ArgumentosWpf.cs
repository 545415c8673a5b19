using System;
using System.Text.RegularExpressions;

namespace Renvedor.InterfazWpf {
    /// <summary>Línea de órdenes de la GUI: sin argumentos abre la ventana, --tray
    /// se queda en la bandeja (inicio con Windows) y --apply-ticket confirma, elevado,
    /// la mutación preparada con ese ticket.</summary>
    internal static class ArgumentosWpf {
        // El mismo formato que valida la preparación: 32 bytes en base64url sin relleno.
        internal static bool EsTicket(string ticket) {
            return ticket != null && Regex.IsMatch(ticket, "\\A[A-Za-z0-9_-]{43}\\z");
        }

        internal static bool Leer(string[] argumentos, out ModoWpf modo, out string ticket) {
            modo = ModoWpf.Ventana;
            ticket = null;
            if (argumentos.Length == 0) return true;
            if (argumentos.Length == 1 && argumentos[0] == "--tray") {
                modo = ModoWpf.Bandeja;
                return true;
            }
            if (argumentos.Length == 2 && argumentos[0] == "--apply-ticket" && EsTicket(argumentos[1])) {
                modo = ModoWpf.Auxiliar;
                ticket = argumentos[1];
                return true;
            }
            return false;
        }
    }
}

/*
 * Decides when a balloon-style status notice is due and keeps the current agent status text, fed
 * by successive VistaWpf snapshots. Observar flags a notice only when the agent becomes
 * unavailable, enters or leaves the "degradado" state, or comes back. Tomar then releases at most
 * one notice per 60 seconds.
 */
using System;
using Renvedor.Comunicacion;

namespace Renvedor.InterfazWpf {
    internal sealed class AvisosWpf {
        private bool habilitados = true;
        private bool conocido;
        private bool disponible;
        private bool degradado;
        private bool pendiente;
        private TimeSpan? ultimoAviso;
        internal string EstadoActual { get; private set; } =
            "Consultando RenvedorAgent";

        internal void Habilitar(bool valor) {
            habilitados = valor;
            pendiente = false;
        }

        internal void Observar(VistaWpf vista) {
            var actual = vista.Disponible;
            var actualDegradado = actual &&
                ConsultorWpf.Texto(vista.Estado, "state") == "degradado";
            // The first observation counts as a change only if the agent is unavailable or
            // degraded. Later ones count only when availability or degradation actually flips.
            var cambio =
                !actual && (!conocido || disponible) ||
                actualDegradado && !(conocido && degradado) ||
                conocido && actual &&
                    (!disponible || degradado && !actualDegradado);
            EstadoActual = actual
                ? "RenvedorAgent: " + ModeloInicioWpf.Humanizar(
                    ConsultorWpf.Texto(vista.Estado, "state"))
                : "RenvedorAgent no disponible";
            conocido = true;
            disponible = actual;
            degradado = actualDegradado;
            if (habilitados && cambio)
                pendiente = true;
        }

        /// <summary>
        /// A throttled call leaves pendiente set, so the notice still comes out later. For example,
        /// a notice at 10 s and a new change at 30 s give null at 30 s and the message at 70 s.
        /// </summary>
        internal string Tomar(TimeSpan ahora) {
            if (!habilitados || !pendiente || ultimoAviso.HasValue &&
                ahora - ultimoAviso.Value < TimeSpan.FromSeconds(60))
                return null;
            pendiente = false;
            ultimoAviso = ahora;
            return "Cambio de estado. " + EstadoActual +
                   ". Abra Renvedor para consultar el detalle.";
        }
    }
}

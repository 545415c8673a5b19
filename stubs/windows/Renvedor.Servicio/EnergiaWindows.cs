// Stand-in for the Windows host (stubs/windows), compiled in place of 002's EnergiaWindows.cs when not building for Windows.
// Linux has no modern-standby (S0) events in a System log and no CM_Register_Notification: no power or device
// notification arrives. Discovery still rescans on its own period.
using System;
using System.Collections.Generic;
using Renvedor.Contratos;

namespace Renvedor.Servicio
{
    /// <summary>Observador de la espera moderna S0: aquí no llega ningún aviso.</summary>
    internal sealed class ObservadorEnergiaS0 : IDisposable
    {
        internal static readonly TimeSpan LimiteAsincrono = TimeSpan.FromMinutes(2);

        internal ObservadorEnergiaS0(IReloj reloj, BuzonEnergia buzon, Action avisarDescubrimiento,
            Action<HechoEnergiaS0> observar) { }

        internal IDictionary<string, object> Consultar()
            => new Dictionary<string, object>
            {
                ["available"] = true,
                ["code"] = null,
                ["nativeCode"] = null,
                ["received"] = 0L,
                ["asynchronousAdmissionLimit"] = (long)LimiteAsincrono.TotalSeconds,
                ["previousAdmissionsMayBeAffected"] = false,
                ["lastEvent"] = null
            };

        public void Dispose() { }
    }

    /// <summary>Avisos de llegada y retirada de dispositivos: aquí no llega ninguno.</summary>
    internal sealed class AvisosDispositivos : IDisposable
    {
        internal AvisosDispositivos(Action alCambiar)
        {
            if (alCambiar == null) throw new ArgumentNullException(nameof(alCambiar));
        }

        internal string Codigo => null;
        internal long Recibidos => 0L;

        public void Dispose() { }
    }
}

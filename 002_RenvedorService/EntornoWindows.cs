using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Renvedor.Servicio
{
    /// <summary>El servicio de Windows: corre como LocalSystem, sin suplantación, con un temporal propio bajo su raíz.</summary>
    internal sealed class EntornoWindows : IEntornoServicio
    {
        private readonly string servicio;
        private readonly string raiz;
        internal EntornoWindows(string servicio, string raiz)
        {
            this.servicio = servicio ?? throw new ArgumentNullException(nameof(servicio));
            this.raiz = raiz ?? throw new ArgumentNullException(nameof(raiz));
        }

        /// <summary>
        /// GetCurrent(true) returns null when the thread is not impersonating, so any identity
        /// returned here means impersonation.
        /// </summary>
        public SecurityIdentifier ComprobarPerfil()
        {
            using (WindowsIdentity suplantada = WindowsIdentity.GetCurrent(true))
                if (suplantada != null)
                    throw new InvalidOperationException("El hilo del servicio no debe suplantar a un cliente.");
            using (WindowsIdentity actual = WindowsIdentity.GetCurrent())
            {
                if (actual.User == null || !actual.User.IsWellKnown(WellKnownSidType.LocalSystemSid))
                    throw new InvalidOperationException("El servicio " + servicio + " debe ejecutarse como LocalSystem.");
                return actual.User;
            }
        }

        public void PrepararTemporal()
        {
            string temporal = Path.Combine(Path.GetFullPath(raiz), "tmp");
            var seguridad = new DirectorySecurity();
            // Protected ACL with no inherited entries: only LocalSystem gets access, and the rule
            // propagates to files and subfolders created inside.
            seguridad.SetAccessRuleProtection(true, false);
            seguridad.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            Directory.CreateDirectory(temporal, seguridad);
            // Both variables point at the private folder, so temporary paths resolved by this
            // process land under the service root.
            Environment.SetEnvironmentVariable("TMP", temporal);
            Environment.SetEnvironmentVariable("TEMP", temporal);
        }
    }

    /// <summary>Registro de aplicación de Windows con el origen del servicio.</summary>
    internal sealed class RegistroEventosWindows : IEmisorEventos
    {
        private readonly EventLog registro = new EventLog("Application", ".", "RenvedorAgent");

        public void Emitir(EventoServicio evento)
            => registro.WriteEntry(evento.Mensaje, evento.Tipo, evento.Identificador);

        public void Dispose() => registro.Dispose();
    }
}

// Stand-in for the Windows host (stubs/windows), compiled in place of 002's EntornoWindows.cs when not building for Windows.
// Identity: the process's effective uid, uid 0 standing for LocalSystem (S-1-5-18), any other uid for S-1-22-1-<uid>; a
// thread marked in the data slot "Renvedor.Impersonacion" acts for a client. Temp: <raiz>/tmp, mode 0700 (only the
// service's account, as the protected DACL grants LocalSystem alone). Event log: Mono's EventLog writes nowhere here,
// so each event is printed to standard output.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;

namespace Renvedor.Servicio
{
    /// <summary>El servicio sobre Linux: corre como root (LocalSystem), sin suplantación, con un temporal propio bajo su raíz.</summary>
    internal sealed class EntornoWindows : IEntornoServicio
    {
        private readonly string servicio;
        private readonly string raiz;
        internal EntornoWindows(string servicio, string raiz)
        {
            this.servicio = servicio ?? throw new ArgumentNullException(nameof(servicio));
            this.raiz = raiz ?? throw new ArgumentNullException(nameof(raiz));
        }

        [DllImport("libc")] private static extern uint geteuid();
        [DllImport("libc", SetLastError = true)] private static extern int chmod(string ruta, uint modo);

        public SecurityIdentifier ComprobarPerfil()
        {
            if (Thread.GetData(Thread.GetNamedDataSlot("Renvedor.Impersonacion")) != null)
                throw new InvalidOperationException("El hilo del servicio no debe suplantar a un cliente.");
            uint usuario = geteuid();
            var actual = new SecurityIdentifier(usuario == 0 ? "S-1-5-18" : "S-1-22-1-" + usuario);
            if (!actual.IsWellKnown(WellKnownSidType.LocalSystemSid))
                throw new InvalidOperationException("El servicio " + servicio + " debe ejecutarse como LocalSystem.");
            return actual;
        }

        public void PrepararTemporal()
        {
            string temporal = Path.Combine(Path.GetFullPath(raiz), "tmp");
            Directory.CreateDirectory(temporal);
            if (chmod(temporal, Convert.ToUInt32("700", 8)) != 0)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            Environment.SetEnvironmentVariable("TMP", temporal);
            Environment.SetEnvironmentVariable("TEMP", temporal);
        }
    }

    /// <summary>Registro de eventos del servicio: cada evento, impreso en la salida estándar.</summary>
    internal sealed class RegistroEventosWindows : IEmisorEventos
    {
        public void Emitir(EventoServicio evento)
            => Console.Out.WriteLine("{0:o} RenvedorAgent {1} {2}: {3}", DateTimeOffset.UtcNow, evento.Tipo, evento.Identificador, evento.Mensaje);

        public void Dispose() => Console.Out.Flush();
    }
}

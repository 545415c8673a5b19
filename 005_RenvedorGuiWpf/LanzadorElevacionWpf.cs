/*
 * Runs the given executable elevated through the "runas" verb with "--apply-ticket" and a
 * validated ticket, off the calling thread. The result is the process exit code, 2 when
 * Process.Start fails with native error 1223, or 3 when no process starts or it has not exited
 * within 20 seconds.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Renvedor.InterfazWpf {
    internal sealed class LanzadorElevacionWpf : ILanzadorMutacionWpf {
        private readonly string ejecutable;

        internal LanzadorElevacionWpf(string ejecutable) {
            this.ejecutable = ejecutable;
        }

        public Task<int> Ejecutar(string ticket) {
            // Validation happens before Task.Run, so a bad ticket throws at the call instead of
            // faulting the task.
            if (!ArgumentosWpf.EsTicket(ticket))
                throw new ArgumentException("Ticket no válido.");
            return Task.Run(() => {
                try {
                    var info = new ProcessStartInfo(
                        ejecutable,
                        "--apply-ticket " + ticket);
                    info.UseShellExecute = true;
                    info.Verb = "runas";
                    using (var proceso = Process.Start(info))
                        return proceso != null &&
                            proceso.WaitForExit(20000)
                                ? proceso.ExitCode
                                : 3;
                } catch (Win32Exception fallo)
                when (fallo.NativeErrorCode == 1223) {
                    return 2;
                }
            });
        }
    }
}

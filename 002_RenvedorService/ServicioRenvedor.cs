using System;
using System.Configuration;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;
using Renvedor.Comunicacion;

namespace Renvedor.Servicio
{
    /// <summary>Servicio RenvedorAgent: el anfitrión y sus dos canales locales (consultas y telemetría).</summary>
    internal sealed class ServicioRenvedor : ServiceBase
    {
        /// <summary>
        /// Service name used both for ServiceBase and for the host. It must match the name the
        /// service is installed under.
        /// </summary>
        internal const string Nombre = "RenvedorAgent";
        private AnfitrionServicio anfitrion;
        private ServidorConsultas consultas;
        private ServidorConsultas telemetria;

        internal ServicioRenvedor()
        {
            ServiceName = Nombre;
            // Without these flags Windows never calls OnPowerEvent or OnShutdown.
            CanHandlePowerEvent = true;
            CanShutdown = true;
        }

        private static void Main() => Run(new ServicioRenvedor());

        /// <summary>Raíz de datos: el ajuste RaizDatos del .config junto al ejecutable, con variables de entorno.</summary>
        private static string Raiz() => Path.GetFullPath(
            Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["RaizDatos"]));

        protected override void OnStart(string[] args)
        {
            anfitrion = new AnfitrionServicio(Nombre, Raiz());
            anfitrion.Iniciar();
            // Both channels get the same instance id, taken from the host after it has started.
            Guid instancia = anfitrion.ConsultarSalud().Instancia;
            consultas = new ServidorConsultas(instancia, anfitrion.ConsultarVista, anfitrion.NotificarCanal, anfitrion);
            telemetria = ServidorConsultas.CrearTelemetria(instancia, anfitrion.ReceptorTelemetria(), anfitrion.NotificarCanal);
            // Channels are started only after the host is running and both channels exist.
            consultas.Iniciar();
            telemetria.Iniciar();
        }

        protected override void OnStop() => Detener();

        protected override void OnShutdown() => Detener();

        protected override bool OnPowerEvent(PowerBroadcastStatus estado)
        {
            // Power events that arrive before OnStart are ignored. Returning true never vetoes the
            // power request.
            anfitrion?.NotificarEnergia(estado);
            return true;
        }

        private void Detener()
        {
            // Both channels stop in parallel and are awaited before the host is asked to stop, so
            // no request reaches a host that is shutting down.
            Task.WaitAll(consultas.SolicitarParadaAsincrona(), telemetria.SolicitarParadaAsincrona());
            anfitrion.SolicitarParada().GetAwaiter().GetResult();
        }
    }
}

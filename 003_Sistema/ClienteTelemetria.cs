using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Renvedor.Comunicacion
{
    public sealed class ClienteTelemetria
    {
        /// <summary>
        /// Every submission goes through this one client, bound to a fixed pipe destination.
        /// </summary>
        private readonly ClienteConsultas cliente=new ClienteConsultas(new DestinoCanal("\\\\.\\pipe\\Renvedor.Telemetry.v1","RenvedorAgent",null));
        public ClienteTelemetria(){}
        /// <summary>
        /// Sends carga as a "SubmitSignal" query and passes the cancellation token through.
        /// </summary>
        public Task<Dictionary<string,object>> EnviarAsincrono(IDictionary<string,object> carga,CancellationToken cancelacion)
        { return cliente.ConsultarAsincrono("SubmitSignal",carga,cancelacion); }
    }
}

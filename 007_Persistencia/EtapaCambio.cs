/*
 * Declares the stages a configuration change and a rebuild go through, hooks that prepare and
 * finalize a PlanCambio, a planner that also defines the plan's generation, and a contract that
 * encrypts a secret and recovers it.
 */
using System.Security.Cryptography;
using Renvedor.Contratos;

namespace Renvedor.Persistencia
{
    internal enum EtapaCambio { AntesDePreparar, AntesDeTransaccion, AntesDeCommit, DespuesDeCommit, AntesDePublicar, DespuesDePublicar }

    public enum EtapaReconstruccion
    {
        CandidataCerrada, MarcadorPreparado, MarcadorReemplazando, SidecarsRetirados,
        BaseReemplazada, MarcadorCompletado, MarcadorRetirado
    }

    public interface IIntervencionCambio
    {
        void Preparar(PlanCambio plan);
        void Finalizar(PlanCambio plan, bool confirmada, bool publicada);
    }

    public interface IPlanificadorDestinos : IIntervencionCambio { PlanCambio DefinirGeneracion(PlanCambio plan); }
    public interface IProtectorSecreto { byte[] Proteger(string secreto); string Recuperar(byte[] cifrado); }
}

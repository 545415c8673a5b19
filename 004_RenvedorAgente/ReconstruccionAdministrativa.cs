/*
 * Declares an immutable request type, an interface with Preparar, Reconciliar and Confirmar
 * operations over it, and an internal enum of stage names; nothing here runs any logic.
 */
using System;
using System.Collections.Generic;
using Renvedor.Persistencia;

namespace Renvedor.Mutaciones {
    /// <summary>
    /// All properties are get-only and set once in the constructor, so an instance cannot change
    /// after creation.
    /// </summary>
    public sealed class SolicitudReconstruccion {
        public Guid Solicitud { get; }
        public string Huella { get; }
        public Guid Instancia { get; }
        public Guid? Epoca { get; }
        public long? Revision { get; }
        public string Fallo { get; }
        public SolicitudReconstruccion(Guid solicitud, string huella, Guid instancia, Guid? epoca, long? revision, string fallo) {
            Solicitud = solicitud; Huella = huella; Instancia = instancia; Epoca = epoca; Revision = revision; Fallo = fallo;
        }
    }

    public interface IReconstruccionAdministrativa {
        SolicitudReconstruccion Preparar(Guid solicitud, Guid? epoca, long? revision, Dictionary<string, object> cuerpo);
        ConfirmacionCambio Reconciliar(Guid solicitud, string sid, string huella, int? sesion);
        /// <summary>
        /// The autorizar delegate is only passed in; this interface does not fix whether or when it
        /// is invoked.
        /// </summary>
        ConfirmacionCambio Confirmar(SolicitudReconstruccion solicitud, ActorCambio actor, Action autorizar);
    }

    /// <summary>
    /// Implicit values run in declaration order, from 0 for MarcaConfirmada to 6 for
    /// ResultadoConfirmado.
    /// </summary>
    internal enum EtapaAccionSdk { MarcaConfirmada, AntesDeEfecto, AntesDeEliminar, DespuesDeEliminar, DespuesDeEfecto, AntesDeResultado, ResultadoConfirmado }
}

/*
 * Holds the result of planning a configuration change and the confirmation returned to callers.
 * PlanCambio only stores what it is given, copying lists into read-only wrappers.
 * ConfirmacionCambio maps a persisted result to the public outcome, code and textual revision.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Sockets;
using System.Security.Principal;
using Renvedor.Contratos;

namespace Renvedor.Persistencia
{
    /// <summary>Cambio puro y determinista antes de adquirir mutex o validar Offer concreta.</summary>
    public sealed class PlanCambio
    {
        public ConfiguracionPersistida Anterior { get; }
        public ConfiguracionPersistida Candidata { get; }
        public IReadOnlyList<IdentidadSenal> SenalesAfectadas { get; }
        public bool CambiaDestino { get; }
        public bool SustituyeSecreto { get; }
        public IReadOnlyList<Guid> GeneracionesDescartadas { get; }
        public PlanCambio(ConfiguracionPersistida anterior, ConfiguracionPersistida candidata,
            IList<IdentidadSenal> afectadas, bool destino, bool secreto, IList<Guid> descartadas = null)
        {
            Anterior = anterior; Candidata = candidata;
            SenalesAfectadas = new ReadOnlyCollection<IdentidadSenal>(new List<IdentidadSenal>(afectadas));
            CambiaDestino = destino; SustituyeSecreto = secreto;
            // A null list of discarded generations becomes an empty one, so
            // GeneracionesDescartadas is never null.
            GeneracionesDescartadas = new ReadOnlyCollection<Guid>(
                new List<Guid>(descartadas ?? new Guid[0]));
        }
    }

    public sealed class ConfirmacionCambio
    {
        internal ResultadoPersistido Registro { get; }
        public ResultadoOperacion Resultado { get; }
        public string Codigo { get; }
        public Guid Epoca { get; }
        public string Revision { get; }
        public bool Repetida { get; }
        internal ConfirmacionCambio(ResultadoPersistido resultado, bool repetida, bool incidencia, string codigo = null)
        {
            Registro = resultado;
            // The incidence flag or a stored committed_with_issue gives ConfirmadoConIncidencia;
            // otherwise a stored failed gives Fallido and any other value gives Correcto.
            Resultado = incidencia || resultado.Resultado == "committed_with_issue"
                ? ResultadoOperacion.ConfirmadoConIncidencia
                : resultado.Resultado == "failed" ? ResultadoOperacion.Fallido : ResultadoOperacion.Correcto;
            // Code precedence is the explicit code first, then the stored incident code, then a
            // fixed incident code only when incidencia is true, and otherwise null.
            Codigo = codigo ?? resultado.CodigoIncidencia ??
                (incidencia ? "configuracion_confirmada_con_incidencia" : null);
            Epoca = resultado.Epoca; Revision = resultado.Revision.ToString(CultureInfo.InvariantCulture);
            Repetida = repetida;
        }
    }
}

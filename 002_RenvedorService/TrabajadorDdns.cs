/*
 * Reconciles DDNS policies from persisted configuration against the remote records in the SDK
 * catalog, one bounded step per call to Procesar. Each step checks connection, catalog and
 * generation, rebuilds the cached indexes when their inputs change, then walks the active policies
 * round-robin by concession. For each policy it derives a target from the local address snapshot
 * and either records a decision through the coordinator or sends one intention through the SDK
 * owner. A send in flight blocks new work until a later step collects it in Recoger, which records
 * the outcome and sets per-key retry backoff. Targets and per-policy failures are shared with
 * readers under a lock, and every change to them replaces the VersionObjetivos token.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Renvedor.Comunicacion;
using Renvedor.Contratos;
using Renvedor.IntegracionSdk;
using Renvedor.Persistencia;
using Jalnevex.SDK;

namespace Renvedor.Servicio
{
    /// <summary>
    /// Only the target map, the local-failure map, generacionObjetivos and writes to
    /// versionObjetivos are guarded by puertaObjetivos. Every other field is read and written by
    /// Procesar, Finalizar and the indexing helpers without a lock.
    /// </summary>
    internal sealed class TrabajadorDdns
    {
        /// <summary>
        /// Active policies of the indexed generation that do not need reconfirmation, sorted
        /// ordinally by concession. The round-robin cursor in Procesar depends on this order.
        /// </summary>
        private PoliticaDdns[] politicasIndexadas = new PoliticaDdns[0];
        /// <summary>
        /// Intention records keyed by concession for the indexed generation. If the same concession
        /// appears twice, ToDictionary throws, and Procesar's general catch turns that into a
        /// failure code.
        /// </summary>
        private Dictionary<string, FichaIntencionDdns> fichasIndexadas = new Dictionary<string, FichaIntencionDdns>();
        /// <summary>
        /// Reconciliation controls are parsed from their stored JSON once per rebuild, not once per
        /// evaluation.
        /// </summary>
        private Dictionary<string, ControlReconciliacionDdns> controlesIndexados =
            new Dictionary<string, ControlReconciliacionDdns>();

        /// <summary>
        /// Builds the work key shared by proximas, fallos and fallosLocales. Generation "D" format,
        /// concession "c1" and revision 7 give "&lt;guid&gt;:c1:7". The invariant culture keeps the
        /// revision digits independent of locale.
        /// </summary>
        private static string ClaveTrabajo(Guid generacion, string concesion, long revision)
        {
            return generacion.ToString("D") + ":" + concesion + ":" + revision.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rebuilds the per-generation indexes and prunes retry and failure entries whose key no
        /// longer names a current policy revision. The rebuild is skipped only when the same state
        /// instance and generation are passed again. An equal-content but different state object
        /// still triggers a full rebuild.
        /// </summary>
        private void IndexarTrabajo(EstadoPersistidoDdns estado, Guid generacion)
        {
            // Reference identity is used here, not value equality, so the check costs nothing on
            // repeated calls with the same state.
            if (ReferenceEquals(estado, estadoIndexado) && generacion == generacionIndexada)
            {
                return;
            }

            // The filter matches the one in ConsultarCodigo, but only this copy is sorted, because
            // the cursor in Procesar compares concessions ordinally.
            politicasIndexadas = estado.Politicas
                .Where(p => p.Generacion == generacion && p.Activa && !p.NecesitaReconfirmar)
                .OrderBy(p => p.Concesion, StringComparer.Ordinal)
                .ToArray();
            fichasIndexadas = estado.Fichas
                .Where(f => f.Generacion == generacion)
                .ToDictionary(f => f.Concesion, StringComparer.Ordinal);
            controlesIndexados = estado.Reconciliaciones
                .Where(r => r.Generacion == generacion)
                .ToDictionary(
                    r => r.Concesion,
                    r => ControlReconciliacionDdns.Leer(r.UltimaDecisionJson),
                    StringComparer.Ordinal);

            // The set of work keys that are still valid. A policy whose revision changed produces
            // a new key, so its old backoff and failure entries are dropped below.
            var vigentes = new HashSet<string>(
                politicasIndexadas.Select(p => ClaveTrabajo(p.Generacion, p.Concesion, p.Revision)),
                StringComparer.Ordinal);
            // Keys are copied with ToArray before removal because modifying a Dictionary while
            // enumerating it throws.
            foreach (var clave in proximas.Keys.Where(k => !vigentes.Contains(k)).ToArray())
            {
                proximas.Remove(clave);
            }

            foreach (var clave in fallos.Keys.Where(k => !vigentes.Contains(k)).ToArray())
            {
                fallos.Remove(clave);
            }

            // fallosLocales is read under this lock by other methods, so removals take it too. The
            // version token is replaced for each removed key.
            lock (puertaObjetivos)
            {
                foreach (var clave in fallosLocales.Keys.Where(k => !vigentes.Contains(k)).ToArray())
                {
                    fallosLocales.Remove(clave);
                    versionObjetivos = Guid.NewGuid().ToString("D");
                }
            }

            // The markers are stored last. If any step above throws, the next call repeats the
            // whole rebuild instead of treating a partial index as current.
            estadoIndexado = estado;
            generacionIndexada = generacion;
        }

        /// <summary>
        /// Failure code per work key, recorded when a step throws while a specific policy is being
        /// handled.
        /// </summary>
        private readonly Dictionary<string, string> fallosLocales =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Optional address-snapshot provider. When null, a null snapshot is passed to the
        /// selector.
        /// </summary>
        private readonly Func<FotografiaDireccionesDdns> consultarFuente;
        /// <summary>
        /// Optional provider of a source error code. When it returns non-null, that code takes
        /// priority over the selector's code as the waiting reason.
        /// </summary>
        private readonly Func<string> consultarErrorFuente;

        /// <summary>
        /// Records a failure code for the policy's work key. With a null policy, meaning the step
        /// failed before any policy was picked, the code goes into the global codigo instead. The
        /// version token changes only when the stored code actually changes.
        /// </summary>
        private void GuardarFalloLocal(PoliticaDdns politica, string fallo)
        {
            if (politica == null)
            {
                codigo = fallo;
                return;
            }

            string clave = ClaveTrabajo(politica.Generacion, politica.Concesion, politica.Revision);
            lock (puertaObjetivos)
            {
                string actual;
                if (!fallosLocales.TryGetValue(clave, out actual) || actual != fallo)
                {
                    fallosLocales[clave] = fallo;
                    versionObjetivos = Guid.NewGuid().ToString("D");
                }
            }
        }

        /// <summary>
        /// Removes the failure for one work key. The token changes only if an entry existed.
        /// </summary>
        private void LimpiarFalloLocal(Guid generacion, string concesion, long revision)
        {
            lock (puertaObjetivos)
            {
                if (fallosLocales.Remove(ClaveTrabajo(generacion, concesion, revision)))
                {
                    versionObjetivos = Guid.NewGuid().ToString("D");
                }
            }
        }

        /// <summary>
        /// Returns the failure stored for this policy's exact generation, concession and revision,
        /// or null if there is none.
        /// </summary>
        internal string ConsultarFalloLocal(PoliticaDdns politica)
        {
            lock (puertaObjetivos)
            {
                string fallo;
                return fallosLocales.TryGetValue(
                    ClaveTrabajo(politica.Generacion, politica.Concesion, politica.Revision), out fallo)
                    ? fallo
                    : null;
            }
        }

        /// <summary>
        /// The global code wins. Otherwise the result is the first local failure among active
        /// policies of the given generation, in estado.Politicas order rather than sorted order. A
        /// null generacion never equals a Guid in the lifted comparison, so it yields no active
        /// policies and returns null.
        /// </summary>
        internal string ConsultarCodigo(EstadoPersistidoDdns estado, Guid? generacion)
        {
            if (codigo != null)
            {
                return codigo;
            }

            if (estado == null)
            {
                return null;
            }

            PoliticaDdns[] vigentes = estado.Politicas
                .Where(p => p.Generacion == generacion && p.Activa && !p.NecesitaReconfirmar)
                .ToArray();
            if (vigentes.Length == 0)
            {
                return null;
            }

            lock (puertaObjetivos)
            {
                foreach (PoliticaDdns vigente in vigentes)
                {
                    string fallo;
                    if (fallosLocales.TryGetValue(ClaveTrabajo(vigente.Generacion, vigente.Concesion,
                        vigente.Revision), out fallo))
                    {
                        return fallo;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The post-increment check breaks on the 33rd iteration, so at most 32 policies are
        /// evaluated per call.
        /// </summary>
        private const int MaximoEvaluacionesPorTurno = 32;
        private readonly Dictionary<string, ObjetivoDdns> objetivos =
            new Dictionary<string, ObjetivoDdns>(StringComparer.Ordinal);
        private readonly object puertaObjetivos = new object();
        private Guid generacionObjetivos;
        /// <summary>
        /// Opaque change token. It is replaced with a fresh GUID string on every change to targets
        /// or local failures, so a reader only compares it for inequality with a value it saw
        /// earlier.
        /// </summary>
        private volatile string versionObjetivos = Guid.NewGuid().ToString("D");
        private readonly CoordinadorConfiguracion coordinador;
        private readonly IReloj reloj;
        /// <summary>
        /// The catalog instance that remotas was built from, compared by reference in Indexar.
        /// </summary>
        private CatalogoDdns vistaRemota;
        /// <summary>
        /// Concession id to that row's "remoto" object, parsed from the catalog JSON rows.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> remotas =
            new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        /// <summary>
        /// Pending send. While it is non-null, Procesar does nothing but wait for it and collect
        /// it.
        /// </summary>
        private Task<ResultadoIntencionDdns> envio;
        private FichaIntencionDdns enviada;
        /// <summary>
        /// The owner that made the pending send. Recoger asks this owner for a DDNS refresh after
        /// collecting.
        /// </summary>
        private PropietarioSdk propietarioEnvio;
        /// <summary>
        /// Round-robin cursor: the concession handled most recently. The next step starts after it.
        /// </summary>
        private string ultima;
        /// <summary>
        /// Work key to the monotonic time before which an indeterminate intention is not resent.
        /// </summary>
        private readonly Dictionary<string, TimeSpan> proximas =
            new Dictionary<string, TimeSpan>(StringComparer.Ordinal);
        /// <summary>
        /// Consecutive indeterminate outcomes per work key, capped at 5 in Recoger. This drives the
        /// backoff length.
        /// </summary>
        private readonly Dictionary<string, int> fallos =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private EstadoPersistidoDdns estadoIndexado;
        private Guid generacionIndexada;
        /// <summary>
        /// Monotonic time before which Procesar returns immediately after a failure it caught. Zero
        /// means there is no wait.
        /// </summary>
        private TimeSpan siguientePersistencia;
        /// <summary>
        /// Global status code, readable through Codigo without the lock because it is volatile.
        /// </summary>
        private volatile string codigo;
        /// <summary>
        /// Starts at -1 so the first call, with any energy version of zero or more, counts as a
        /// change.
        /// </summary>
        private long versionEnergia = -1;
        private bool ultimaSuspension;
        /// <summary>
        /// SDK client seen in the last catalog. A different client discards every cached target.
        /// </summary>
        private Guid ultimoCliente;

        internal string VersionObjetivos
        {
            get { return versionObjetivos; }
        }

        /// <summary>
        /// Discards all cached targets. The token changes only if something was actually removed,
        /// so repeated calls while disconnected do not churn it.
        /// </summary>
        private void InvalidarObjetivos()
        {
            lock (puertaObjetivos)
            {
                if (objetivos.Count > 0)
                {
                    objetivos.Clear();
                    versionObjetivos = Guid.NewGuid().ToString("D");
                }
            }
        }

        /// <summary>
        /// Returns the cached target only if it belongs to the current target generation and the
        /// policy's exact revision. Otherwise returns null.
        /// </summary>
        internal ObjetivoDdns ConsultarObjetivo(PoliticaDdns politica)
        {
            lock (puertaObjetivos)
            {
                ObjetivoDdns objetivo;
                return politica.Generacion == generacionObjetivos &&
                       objetivos.TryGetValue(politica.Concesion, out objetivo) &&
                       objetivo.Revision == politica.Revision ? objetivo : null;
            }
        }

        /// <summary>
        /// Switching generation clears the targets, because they are keyed by concession alone and
        /// would otherwise carry over between generations.
        /// </summary>
        private void EstablecerGeneracionObjetivos(Guid generacion)
        {
            lock (puertaObjetivos)
            {
                if (generacionObjetivos != generacion)
                {
                    generacionObjetivos = generacion;
                    objetivos.Clear();
                    versionObjetivos = Guid.NewGuid().ToString("D");
                }
            }
        }

        /// <summary>
        /// Derives the target for one policy. Observed mode needs no address and always yields a
        /// target. Otherwise the selector picks an address from the snapshot. With no address, the
        /// method returns null with a waiting reason. With an address, it reuses or replaces the
        /// cached target and tracks since when that same address has been seen, so stability can be
        /// judged.
        /// </summary>
        private ObjetivoDdns CalcularObjetivo(PoliticaDdns politica, string tipo,
            out string espera, out bool invalidaConocida)
        {
            espera = null;
            invalidaConocida = false;
            if (politica.Modo == "observada")
            {
                return new ObjetivoDdns(politica, tipo, null, null, TimeSpan.Zero, true, null);
            }

            FotografiaDireccionesDdns fotografia = consultarFuente == null ? null : consultarFuente();
            SeleccionDireccionDdns eleccion = SelectorDireccionesDdns.Elegir(
                fotografia, politica.Fuente, reloj.TiempoMonotonico);
            DireccionDdns direccion = eleccion.Direccion;
            if (direccion == null)
            {
                // The callback's error code takes priority over the selector's code.
                espera = (consultarErrorFuente == null ? null : consultarErrorFuente()) ?? eleccion.Codigo;
                // A current snapshot with no usable address means the previous address is known to
                // be gone. A stale or missing snapshot only means it is unknown.
                invalidaConocida = fotografia != null && fotografia.Vigente(reloj.TiempoMonotonico);
                // Only the known-gone case drops the cached target. An unknown source keeps it, so
                // its stability time survives.
                if (invalidaConocida)
                {
                    lock (puertaObjetivos)
                    {
                        if (objetivos.Remove(politica.Concesion))
                        {
                            versionObjetivos = Guid.NewGuid().ToString("D");
                        }
                    }
                }

                return null;
            }

            string valor = direccion.Direccion;
            // The NIC, family and address text together identify the source. The same address text
            // on another interface or family counts as a new address and restarts the stability
            // clock.
            string referencia = politica.Fuente.Nic.ToString("D") + "|" + politica.Fuente.Familia + "|" + valor;
            lock (puertaObjetivos)
            {
                ObjetivoDdns existente;
                objetivos.TryGetValue(politica.Concesion, out existente);
                bool mismaDireccion = existente != null && existente.Revision == politica.Revision &&
                    existente.Referencia == referencia;
                // An address first seen at time T keeps T as long as the revision and reference
                // stay the same. It becomes stable once the clock reaches T plus
                // EstabilidadSegundos.
                TimeSpan desde = mismaDireccion ? existente.Desde : reloj.TiempoMonotonico;
                bool estable = reloj.TiempoMonotonico - desde >= TimeSpan.FromSeconds(PredeterminadosDdns.EstabilidadSegundos);
                // The existing instance is returned unchanged when neither stability nor the
                // warning changed. This avoids a token change on every step.
                if (mismaDireccion && existente.Estable == estable &&
                    existente.Advertencia == eleccion.Codigo)
                {
                    return existente;
                }

                ObjetivoDdns nuevo = new ObjetivoDdns(politica, tipo, valor, referencia, desde,
                    estable, eleccion.Codigo);
                objetivos[politica.Concesion] = nuevo;
                versionObjetivos = Guid.NewGuid().ToString("D");
                return nuevo;
            }
        }

        /// <summary>
        /// Rechecks right before sending that the selector still picks the address the target was
        /// computed from. Procesar passes this as part of the send guard.
        /// </summary>
        private bool ContextoObjetivoVigente(ObjetivoDdns objetivo, PoliticaDdns politica)
        {
            if (objetivo.Modo == "observada")
            {
                return true;
            }

            SeleccionDireccionDdns eleccion = SelectorDireccionesDdns.Elegir(
                consultarFuente == null ? null : consultarFuente(), politica.Fuente,
                reloj.TiempoMonotonico);
            return (eleccion.Direccion == null ? null : eleccion.Direccion.Direccion) == objetivo.Direccion;
        }

        /// <summary>
        /// Tests whether the remote record already has the target. Observed mode checks only mode
        /// and record type. Other modes compare the remote mode and its "deseado" state with the
        /// target JSON. The dictionary indexers throw if "modo" or "deseado" is absent.
        /// </summary>
        internal static bool CumpleObjetivo(Dictionary<string, object> remoto, ObjetivoDdns objetivo)
        {
            if (objetivo.Modo == "observada")
            {
                return CumpleObservado(remoto, objetivo.Tipo);
            }

            return object.Equals(remoto["modo"], objetivo.Modo) &&
                EstadoCoincide(remoto["deseado"] as Dictionary<string, object>,
                    (Dictionary<string, object>)JsonEstricto.Leer(
                        System.Text.Encoding.UTF8.GetBytes(objetivo.Json)));
        }

        /// <summary>
        /// True when the remote record still reflects this worker's last decision. Both decision
        /// fields must be present, the remote version must not be older, and the remote state must
        /// match the decided state. Versions are compared as unsigned decimals, so "10" is newer
        /// than "9", unlike a string comparison.
        /// </summary>
        private static bool SigueDecisionPropia(Dictionary<string, object> remoto, ControlReconciliacionDdns control)
        {
            if (control.SolicitudDecision == null || control.DeseadoDecision == null ||
                ulong.Parse((string)remoto["version"], CultureInfo.InvariantCulture) <
                ulong.Parse(control.VersionDecision, CultureInfo.InvariantCulture))
            {
                return false;
            }

            Dictionary<string, object> deseado = (Dictionary<string, object>)JsonEstricto.Leer(
                System.Text.Encoding.UTF8.GetBytes(control.DeseadoDecision));
            if (object.Equals(deseado["modo"], "observada"))
            {
                return CumpleObservado(remoto, (string)deseado["tipo"]);
            }

            return object.Equals(remoto["modo"], deseado["modo"]) &&
                EstadoCoincide(remoto["deseado"] as Dictionary<string, object>, deseado);
        }

        /// <summary>
        /// Checks that the receipt echoes the intention's type and mode. For non-observed modes it
        /// also checks the address of the family the type implies: "A" compares IPv4, anything else
        /// IPv6.
        /// </summary>
        private static bool ReciboCoincide(DdnsIntentionResult recibo, FichaIntencionDdns ficha)
        {
            Dictionary<string, object> deseado = (Dictionary<string, object>)JsonEstricto.Leer(
                System.Text.Encoding.UTF8.GetBytes(ficha.DeseadoJson));
            if (recibo.DesiredState.Type != (string)deseado["tipo"] ||
                recibo.DesiredState.Mode != (string)deseado["modo"])
            {
                return false;
            }

            if (object.Equals(deseado["modo"], "observada"))
            {
                return true;
            }

            Dictionary<string, object> valor = (Dictionary<string, object>)deseado["valor"];
            string prop = object.Equals(deseado["tipo"], "A") ? "direccionIpv4" : "direccionIpv6";
            return object.Equals(valor[prop], prop == "direccionIpv4"
                ? recibo.DesiredState.Value?.Ipv4 : recibo.DesiredState.Value?.Ipv6);
        }

        /// <summary>
        /// A null remote state never matches. Observed states match on type and mode alone.
        /// Otherwise only the single address property is compared, for example "direccionIpv6" when
        /// the desired type is "AAAA", and a missing remote property is a mismatch.
        /// </summary>
        private static bool EstadoCoincide(Dictionary<string, object> remoto, Dictionary<string, object> deseado)
        {
            if (remoto == null || !object.Equals(remoto["tipo"], deseado["tipo"]) ||
                !object.Equals(remoto["modo"], deseado["modo"]))
            {
                return false;
            }
            if (object.Equals(deseado["modo"], "observada"))
            {
                return true;
            }

            Dictionary<string, object> a = remoto["valor"] as Dictionary<string, object>;
            Dictionary<string, object> b = deseado["valor"] as Dictionary<string, object>;
            string p = object.Equals(deseado["tipo"], "A") ? "direccionIpv4" : "direccionIpv6";
            object objetivo;
            return a != null && b != null && a.TryGetValue(p, out objetivo) && object.Equals(objetivo, b[p]);
        }

        /// <summary>
        /// Codes that mean the address source itself failed. Procesar still retries a wait that was
        /// resolved with one of these.
        /// </summary>
        internal static bool EsFalloFuente(string codigo)
        {
            return codigo == "ddns_acceso_denegado" || codigo == "ddns_lectura_fallida";
        }

        /// <summary>
        /// The stabilizing code is informative and is also listed in EsEspera, so both
        /// classifications hold for it.
        /// </summary>
        internal static bool EsInformativa(string codigo)
        {
            return codigo == "ddns_estabilizando_direccion";
        }

        /// <summary>
        /// Waiting codes. A resolution carrying one of these does not stop the policy from being
        /// evaluated again.
        /// </summary>
        internal static bool EsEspera(string codigo)
        {
            return codigo == "ddns_fuente_no_disponible" ||
                codigo == "ddns_interfaz_ausente" ||
                codigo == "ddns_direccion_no_elegible" ||
                codigo == "ddns_direccion_no_disponible" ||
                codigo == "ddns_seleccion_ambigua" ||
                codigo == "ddns_estabilizando_direccion" ||
                codigo == "ddns_estabilidad_no_determinada";
        }

        /// <summary>
        /// Both providers are optional. Without them, non-observed policies never get an address
        /// and stay in the waiting state.
        /// </summary>
        internal TrabajadorDdns(CoordinadorConfiguracion coordinador, IReloj reloj,
            Func<FotografiaDireccionesDdns> consultarFuente = null,
            Func<string> consultarErrorFuente = null)
        {
            this.coordinador = coordinador;
            this.reloj = reloj;
            this.consultarFuente = consultarFuente;
            this.consultarErrorFuente = consultarErrorFuente;
        }

        /// <summary>
        /// The global code first. Otherwise any stored local failure, with no defined choice among
        /// several because Dictionary value order is unspecified.
        /// </summary>
        internal string Codigo
        {
            get
            {
                lock (puertaObjetivos)
                {
                    return codigo ?? fallosLocales.Values.FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Advances reconciliation by at most one decision or one send per call. The order matters:
        /// power or suspension changes invalidate targets before anything else, the failure backoff
        /// can cut the call short, and a pending send is only collected. Then the connection,
        /// catalog, client and generation gates run, the indexes are refreshed, and the policies
        /// are walked.
        /// </summary>
        internal void Procesar(PropietarioSdk propietario, bool suspendida = false, long energia = 0)
        {
            if (versionEnergia != energia || ultimaSuspension != suspendida)
            {
                versionEnergia = energia;
                ultimaSuspension = suspendida;
                InvalidarObjetivos();
            }

            // This early return also postpones collecting a completed send until the backoff ends.
            if (reloj.TiempoMonotonico < siguientePersistencia)
            {
                return;
            }

            PoliticaDdns falloPolitica = null;
            try
            {
                // Collection uses the whole step. Evaluation resumes on the next call, against a
                // catalog the owner was just asked to refresh.
                if (envio != null)
                {
                    if (!envio.IsCompleted)
                    {
                        return;
                    }

                    Recoger();
                    codigo = null;
                    siguientePersistencia = TimeSpan.Zero;
                    return;
                }

                // No owner, suspended, or not connected: cached targets are dropped so stale
                // addresses are never sent later.
                if (propietario == null || suspendida ||
                    propietario.ConsultarEstadoSdk().Conexion != EstadoConexion.Conectado)
                {
                    InvalidarObjetivos();
                    return;
                }

                CatalogoDdns catalogo = propietario.ConsultarCatalogoDdns();
                if (catalogo == null || !catalogo.Vigente)
                {
                    // A catalog that is merely not current keeps its targets, since a fresh one is
                    // expected. A missing catalog, or one that is invalid for another reason,
                    // discards them.
                    if (catalogo == null || catalogo.Codigo != "ddns_catalogo_no_vigente")
                    {
                        InvalidarObjetivos();
                    }

                    return;
                }
                if (ultimoCliente != catalogo.Cliente)
                {
                    ultimoCliente = catalogo.Cliente;
                    InvalidarObjetivos();
                }

                ConfiguracionPersistida tenencia = coordinador.ConsultarConfiguracion();
                // The persisted configuration and the catalog must describe the same generation.
                // Until they do, the step waits without changing anything.
                if (tenencia.GeneracionBuffer != catalogo.Generacion)
                {
                    return;
                }

                EstadoPersistidoDdns estado = coordinador.ConsultarDdns(tenencia);
                if (estado == null)
                {
                    return;
                }
                // The target generation is set before indexing, so targets from an older
                // generation are gone before any new target is computed.
                EstablecerGeneracionObjetivos(catalogo.Generacion);
                Indexar(catalogo);
                IndexarTrabajo(estado, catalogo.Generacion);
                PoliticaDdns[] politicas = politicasIndexadas;
                // Round-robin order: concessions after the cursor come first, then those at or
                // before it. With sorted a, b, c, d and ultima "b", the order is c, d, a, b. With
                // a null cursor, the second part is empty.
                string inicio = ultima;
                int evaluaciones = 0;
                foreach (PoliticaDdns politica in politicas.Where(p => inicio == null ||
                    StringComparer.Ordinal.Compare(p.Concesion, inicio) > 0)
                    .Concat(politicas.Where(p => inicio != null &&
                    !(StringComparer.Ordinal.Compare(p.Concesion, inicio) > 0))))
                {
                    if (evaluaciones++ == MaximoEvaluacionesPorTurno)
                    {
                        break;
                    }

                    // The cursor advances even for policies that are skipped with continue, so the
                    // next call does not revisit them first.
                    ultima = politica.Concesion;
                    // Remembered so that an exception thrown while handling this policy is stored
                    // as its local failure.
                    falloPolitica = politica;
                    Dictionary<string, object> remoto;
                    if (!remotas.TryGetValue(politica.Concesion, out remoto))
                    {
                        continue;
                    }

                    // Records of any type other than A or AAAA are skipped without a decision.
                    string tipo = (string)((Dictionary<string, object>)remoto["registro"])["tipo"];
                    if (tipo != "A" && tipo != "AAAA")
                    {
                        continue;
                    }
                    // Each decision branch from here on moves the cursor, clears the policy's
                    // local failure, clears the global code and returns, so one call records at
                    // most one such decision.
                    if (!((System.Collections.IList)remoto["modos"]).Cast<object>().Any(m => object.Equals(m, politica.Modo)))
                    {
                        coordinador.ResolverDdns(politica.Generacion, politica.Concesion, politica.Revision,
                            "rechazada", "ddns_modo_no_admitido", null, false);
                        ultima = politica.Concesion;
                        LimpiarFalloLocal(politica.Generacion, politica.Concesion, politica.Revision);
                        codigo = null;
                        return;
                    }
                    Dictionary<string, object> progresoRemoto =
                        (Dictionary<string, object>)remoto["progreso"];
                    // The remote record can no longer be operated on, or its target is
                    // incompatible or deleted. The policy is rejected.
                    if (object.Equals(remoto["condicion"], "registro_no_operable") ||
                        object.Equals(progresoRemoto["terminal"], "objetivo_incompatible") ||
                        object.Equals(progresoRemoto["terminal"], "objetivo_eliminado"))
                    {
                        coordinador.ResolverDdns(politica.Generacion, politica.Concesion, politica.Revision,
                            "rechazada", "ddns_registro_no_operable", null, false);
                        ultima = politica.Concesion;
                        LimpiarFalloLocal(politica.Generacion, politica.Concesion, politica.Revision);
                        codigo = null;
                        return;
                    }

                    FichaIntencionDdns conocida;
                    fichasIndexadas.TryGetValue(politica.Concesion, out conocida);
                    ControlReconciliacionDdns control;
                    // Without a stored control, the control parsed from null stands in, so the
                    // field checks below still have an object to read.
                    if (!controlesIndexados.TryGetValue(politica.Concesion, out control))
                    {
                        control = ControlReconciliacionDdns.Leer(null);
                    }
                    // Declared mode requires the source family to match the record type: A with
                    // ipv4, AAAA with ipv6.
                    if (politica.Modo == "declarada" &&
                        politica.Fuente.Familia != (tipo == "A" ? "ipv4" : "ipv6"))
                    {
                        coordinador.ResolverDdns(politica.Generacion, politica.Concesion, politica.Revision,
                            "rechazada", "ddns_familia_incompatible", null, false);
                        ultima = politica.Concesion;
                        LimpiarFalloLocal(politica.Generacion, politica.Concesion, politica.Revision);
                        codigo = null;
                        return;
                    }
                    if (object.Equals(progresoRemoto["terminal"], "publicacion_fallida") ||
                        object.Equals(remoto["condicion"], "publicacion_fallida") ||
                        object.Equals(remoto["condicion"], "publicacion_bloqueada"))
                    {
                        coordinador.ResolverDdns(politica.Generacion, politica.Concesion, politica.Revision,
                            "rechazada", "ddns_publicacion_fallida", null, false);
                        ultima = politica.Concesion;
                        LimpiarFalloLocal(politica.Generacion, politica.Concesion, politica.Revision);
                        codigo = null;
                        return;
                    }

                    string espera;
                    bool invalidaConocida;
                    // Computed before the branches below because it can also drop the cached
                    // target.
                    ObjetivoDdns objetivo = CalcularObjetivo(politica, tipo, out espera, out invalidaConocida);
                    // True when the last resolution for this revision was "version_obsoleta" for
                    // the same request as the known intention record. Recoger produces exactly
                    // that resolution when a send is answered with HTTP 409.
                    bool rebaseDeclaradoFuente = conocida != null &&
                        control.RevisionResolucion == politica.Revision &&
                        control.Resultado == "version_obsoleta" &&
                        control.SolicitudResuelta == conocida.Solicitud;
                    // There is no address to publish.
                    if (objetivo == null)
                    {
                        // Without an intention record, a final resolution already stored for this
                        // revision is left in place. Final means it is not transport, not waiting,
                        // and not a source-failure wait.
                        if (conocida == null && control.RevisionResolucion == politica.Revision &&
                            control.Codigo != null && !EsTransporte(control.Codigo) &&
                            !EsEspera(control.Codigo) &&
                            !(control.Resultado == "espera_fuente" && EsFalloFuente(control.Codigo)))
                        {
                            continue;
                        }
                        // A pending intention whose address is now known to be gone cannot be
                        // confirmed, so its result becomes indeterminate, except in the rebase
                        // case.
                        if (conocida != null && invalidaConocida && !rebaseDeclaradoFuente)
                        {
                            coordinador.ResolverDdns(politica.Generacion, politica.Concesion, politica.Revision,
                                "indeterminada", "ddns_resultado_indeterminado", conocida, false, true);
                        }
                        else
                        {
                            // Waits for the source. The intention record is passed only for a
                            // rebase, so that record is released together with the wait.
                            coordinador.ResolverDdns(politica.Generacion, politica.Concesion, politica.Revision,
                                "espera_fuente", espera, rebaseDeclaradoFuente ? conocida : null,
                                rebaseDeclaradoFuente, false);
                        }

                        ultima = politica.Concesion;
                        LimpiarFalloLocal(politica.Generacion, politica.Concesion, politica.Revision);
                        codigo = null;
                        return;
                    }

                    bool cumpleObjetivo = CumpleObjetivo(remoto, objetivo);
                    // After a 409, the remote state decides: it already matches the target, it
                    // still follows this worker's decision, or it was changed elsewhere, which is
                    // a conflict.
                    if (rebaseDeclaradoFuente)
                    {
                        if (cumpleObjetivo)
                        {
                            coordinador.ResolverDdns(politica.Generacion, politica.Concesion, politica.Revision,
                                "convergencia_sin_atribucion", objetivo.Advertencia, conocida, true);
                        }
                        else if (SigueDecisionPropia(remoto, control))
                        {
                            coordinador.ResolverDdns(politica.Generacion, politica.Concesion, politica.Revision,
                                "rebase_admitido", null, conocida, true);
                        }
                        else
                        {
                            coordinador.ResolverDdns(politica.Generacion, politica.Concesion, politica.Revision,
                                "conflicto", "ddns_conflicto_remoto", conocida, true, true);
                        }
                        ultima = politica.Concesion;
                        LimpiarFalloLocal(politica.Generacion, politica.Concesion, politica.Revision);
                        codigo = null;
                        return;
                    }
                    // A pending intention is reused only if its epoch, policy revision, source
                    // reference and desired state all still match the current target. Any drift
                    // makes its outcome indeterminate.
                    if (conocida != null)
                    {
                        bool coincideConocida = conocida.Epoca == tenencia.Epoca &&
                            conocida.RevisionPolitica == politica.Revision &&
                            conocida.ReferenciaFuente == objetivo.Referencia &&
                            EstadoCoincide((Dictionary<string, object>)JsonEstricto.Leer(
                                    System.Text.Encoding.UTF8.GetBytes(conocida.DeseadoJson)),
                                (Dictionary<string, object>)JsonEstricto.Leer(
                                    System.Text.Encoding.UTF8.GetBytes(objetivo.Json)));
                        if (!coincideConocida)
                        {
                            coordinador.ResolverDdns(politica.Generacion, politica.Concesion, politica.Revision,
                                "indeterminada", "ddns_resultado_indeterminado", conocida, false, true);
                            ultima = politica.Concesion;
                            LimpiarFalloLocal(politica.Generacion, politica.Concesion, politica.Revision);
                            codigo = null;
                            return;
                        }
                    }
                    // Already converged without a send of our own. Because && binds tighter than
                    // ||, a decision is recorded when the code differs for this revision, or
                    // whenever there is a warning. There is no return here, so the loop moves on
                    // to the next policy.
                    if (conocida == null && cumpleObjetivo)
                    {
                        if (control.Codigo != objetivo.Advertencia &&
                            control.RevisionResolucion == politica.Revision ||
                            objetivo.Advertencia != null)
                        {
                            coordinador.ResolverDdns(politica.Generacion, politica.Concesion, politica.Revision,
                                "convergencia_sin_atribucion", objetivo.Advertencia, null, false);
                        }
                        LimpiarFalloLocal(politica.Generacion, politica.Concesion, politica.Revision);
                    }
                    else if (conocida == null && control.RevisionResolucion == politica.Revision &&
                        control.Codigo != null && !EsTransporte(control.Codigo) &&
                        !EsEspera(control.Codigo) &&
                        !(control.Resultado == "espera_fuente" && EsFalloFuente(control.Codigo)))
                    {
                        continue;
                    }
                    else
                    {
                        // The remote progress reports the intention as replaced elsewhere, which
                        // is treated as a remote conflict.
                        if (object.Equals(progresoRemoto["terminal"], "sustituida"))
                        {
                            coordinador.ResolverDdns(politica.Generacion, politica.Concesion, politica.Revision,
                                "conflicto", "ddns_conflicto_remoto", null, false, true);
                            ultima = politica.Concesion;
                            LimpiarFalloLocal(politica.Generacion, politica.Concesion, politica.Revision);
                            codigo = null;
                            return;
                        }
                        // A new intention is sent only once the address has been stable long
                        // enough. A pending one is resent regardless.
                        if (conocida == null && !objetivo.Estable)
                        {
                            coordinador.ResolverDdns(politica.Generacion, politica.Concesion, politica.Revision,
                                "espera_estabilidad", "ddns_estabilizando_direccion", null, false);
                            ultima = politica.Concesion;
                            LimpiarFalloLocal(politica.Generacion, politica.Concesion, politica.Revision);
                            codigo = null;
                            return;
                        }
                        // The remote base moved, either a different revision or a different
                        // version than the one recorded. Sending continues only if the remote
                        // state still follows this worker's own decision.
                        if (conocida == null && (control.RevisionBase != politica.Revision ||
                            control.VersionBase != ((string)remoto["version"])))
                        {
                            if (!SigueDecisionPropia(remoto, control))
                            {
                                coordinador.ResolverDdns(politica.Generacion, politica.Concesion, politica.Revision,
                                    "conflicto", "ddns_conflicto_remoto", null, false, true);
                                ultima = politica.Concesion;
                                LimpiarFalloLocal(politica.Generacion, politica.Concesion, politica.Revision);
                                codigo = null;
                                return;
                            }
                        }

                        string clave = ClaveTrabajo(politica.Generacion, politica.Concesion,
                            politica.Revision);
                        TimeSpan proxima;
                        // Indeterminate retries wait until the backoff time that Recoger set for
                        // this work key.
                        if (proximas.TryGetValue(clave, out proxima) && reloj.TiempoMonotonico < proxima)
                        {
                            continue;
                        }
                        DdnsIntention intencion;
                        // A new intention expects the remote version currently seen. The stored
                        // record keeps the canonical desired JSON and its SHA-256, written as 64
                        // lowercase hex characters with no dashes.
                        if (conocida == null)
                        {
                            intencion = objetivo.Intencion(
                                politica.Concesion, (string)remoto["version"], null);
                            string deseadoCanonico = objetivo.Json;
                            string huella;
                            using (var sha = System.Security.Cryptography.SHA256.Create())
                            {
                                huella = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(deseadoCanonico)))
                                    .Replace("-", "").ToLowerInvariant();
                            }
                            conocida = new FichaIntencionDdns(politica.Generacion, politica.Concesion,
                                intencion.RequestId, intencion.ExpectedVersion, deseadoCanonico, huella,
                                tenencia.Epoca, politica.Revision, objetivo.Referencia, "registrada");
                        }
                        else
                        {
                            // A resend reuses the record's concession, expected version and
                            // request id, so the remote side sees the same request again.
                            intencion = objetivo.Intencion(conocida.Concesion,
                                conocida.VersionEsperada, conocida.Solicitud);
                        }
                        Task<ResultadoIntencionDdns> tarea = null;
                        // The coordinator receives a guard and a send action. The guard requires
                        // the same catalog instance, still current, and the same selected address.
                        // The send action fills tarea through the closure's out parameter.
                        bool abierto = coordinador.IntentarEnviarFichaDdns(conocida, () =>
                            propietario.ConsultarCatalogoDdns() == catalogo && catalogo.Vigente &&
                            ContextoObjetivoVigente(objetivo, politica),
                            () => propietario.IntentarEnviarDdns(intencion, out tarea));
                        // The pending-send fields are set only if the coordinator actually sent.
                        // Without them, the next call would not collect the task.
                        if (abierto)
                        {
                            envio = tarea;
                            enviada = conocida;
                            propietarioEnvio = propietario;
                            ultima = politica.Concesion;
                            LimpiarFalloLocal(politica.Generacion, politica.Concesion, politica.Revision);
                            codigo = null;
                        }
                        // Returns whether or not anything was sent, so each call makes at most one
                        // send attempt.
                        return;
                    }
                }

                // All evaluated policies passed without a stopping decision, so no global problem
                // remains to report.
                codigo = null;
            }
            catch (ErrorConfiguracion error)
                when (error.Codigo == "ocupado" || error.Codigo == "operacion_no_disponible" ||
                    error.Codigo == "ddns_politica_conflictiva" ||
                    error.Codigo == "ddns_intencion_pendiente")
            {
            }
            catch (Exception error)
            {
                // The pending-intention limit is reported as its own code. Every other failure is
                // reported as persistence unavailable, attributed to the policy being handled, or
                // made global when no policy had been picked yet.
                GuardarFalloLocal(falloPolitica, error is ErrorConfiguracion &&
                    ((ErrorConfiguracion)error).Codigo == "ddns_limite_pendientes"
                    ? "ddns_limite_pendientes" : "ddns_persistencia_no_disponible");
                // The whole worker waits for the retry interval, not just the failing policy.
                siguientePersistencia = reloj.TiempoMonotonico + TimeSpan.FromSeconds(PredeterminadosDdns.ReintentoPersistenciaSegundos);
            }
        }

        /// <summary>
        /// Collects a send that has already finished. One still running is left alone. If
        /// collecting throws, the global code is set instead of letting the exception escape.
        /// </summary>
        internal void Finalizar()
        {
            if (envio != null && envio.IsCompleted)
            {
                try
                {
                    Recoger();
                }
                catch (Exception)
                {
                    codigo = "ddns_persistencia_no_disponible";
                }
            }
        }

        /// <summary>
        /// Reparses the catalog rows only when the catalog instance changes. The new map replaces
        /// remotas only after every row parsed, so a failure leaves the previous index in place. A
        /// repeated concession_id makes Add throw.
        /// </summary>
        private void Indexar(CatalogoDdns catalogo)
        {
            if (ReferenceEquals(vistaRemota, catalogo))
            {
                return;
            }

            var indexadas = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            foreach (string fila in catalogo.FilasJson)
            {
                Dictionary<string, object> g = (Dictionary<string, object>)
                    JsonEstricto.Leer(System.Text.Encoding.UTF8.GetBytes(fila));
                indexadas.Add((string)g["concesion_id"], (Dictionary<string, object>)g["remoto"]);
            }

            remotas = indexadas;
            vistaRemota = catalogo;
        }

        /// <summary>
        /// Turns the finished send into a recorded decision. GetResult rethrows a faulted task's
        /// exception before the pending fields are cleared, so a failing collection leaves the send
        /// pending.
        /// </summary>
        private void Recoger()
        {
            ResultadoIntencionDdns resultado = envio.GetAwaiter().GetResult();
            FichaIntencionDdns ficha = enviada;
            string clave = ClaveTrabajo(ficha.Generacion, ficha.Concesion, ficha.RevisionPolitica);
            if (resultado.Recibo != null)
            {
                DdnsIntentionResult r = resultado.Recibo;
                // A receipt that does not echo the intention, or reports a version older than the
                // one expected, is replaced with ResultadoIntencionDdns.RespuestaInvalida(). The
                // classification below then reads the replacement's fields.
                if (!ReciboCoincide(r, ficha) || ulong.Parse(r.Version, CultureInfo.InvariantCulture) <
                    ulong.Parse(ficha.VersionEsperada, CultureInfo.InvariantCulture))
                {
                    resultado = ResultadoIntencionDdns.RespuestaInvalida();
                }
                else
                {
                    coordinador.ResolverDdns(ficha.Generacion, ficha.Concesion, ficha.RevisionPolitica,
                        r.Outcome, null, ficha, true, false, false,
                        r.Outcome == "aceptada" || r.Outcome == "repetida", r.Version);
                    // A valid receipt ends the retry history for this work key.
                    fallos.Remove(clave);
                    proximas.Remove(clave);
                }
            }
            if (resultado.Recibo == null)
            {
                // Reuse of the same request id with different content is recorded as a conflict.
                if (resultado.Codigo == "ddns_idempotencia_conflictiva")
                {
                    coordinador.ResolverDdns(ficha.Generacion, ficha.Concesion, ficha.RevisionPolitica,
                        "conflicto", resultado.Codigo, ficha, false, true);
                }
                else if (resultado.Indeterminada)
                {
                    // The invalid-response code is kept. Every other indeterminate code is
                    // reported as transport unavailable.
                    coordinador.ResolverDdns(ficha.Generacion, ficha.Concesion, ficha.RevisionPolitica,
                        "indeterminada", resultado.Codigo == "ddns_respuesta_invalida"
                            ? resultado.Codigo : "ddns_transporte_no_disponible", ficha, false);
                    int intento;
                    fallos.TryGetValue(clave, out intento);
                    // Backoff doubles from 5 s with the attempt count capped at 5: 5, 10, 20, 40,
                    // then min(60, 80) = 60 s.
                    intento = Math.Min(5, intento + 1);
                    fallos[clave] = intento;
                    proximas[clave] = reloj.TiempoMonotonico + TimeSpan.FromSeconds(
                        Math.Min(60, 5 * (1 << (intento - 1))));
                }
                else if (resultado.Codigo == "ddns_sin_autoridad")
                {
                    coordinador.ResolverDdns(ficha.Generacion, ficha.Concesion, ficha.RevisionPolitica,
                        "sin_autoridad", resultado.Codigo, ficha, false, false, true);
                }
                else if (resultado.EstadoHttp == 409)
                {
                    // A version mismatch is recorded as "version_obsoleta". Procesar later detects
                    // this as rebaseDeclaradoFuente and rebases on the new remote version.
                    coordinador.ResolverDdns(ficha.Generacion, ficha.Concesion,
                        ficha.RevisionPolitica, "version_obsoleta",
                        "ddns_catalogo_no_vigente", ficha, false);
                }
                else
                {
                    coordinador.ResolverDdns(ficha.Generacion, ficha.Concesion, ficha.RevisionPolitica,
                        "rechazada", resultado.Codigo ?? "ddns_valor_rechazado", ficha, true);
                }
            }
            // The outcome has been recorded through the coordinator, so any failure stored earlier
            // for this work key no longer applies.
            LimpiarFalloLocal(ficha.Generacion, ficha.Concesion, ficha.RevisionPolitica);
            // Asks for a fresh catalog so the next step sees the remote effect of this send.
            propietarioEnvio.SolicitarRefrescoDdns();
            envio = null;
            enviada = null;
            propietarioEnvio = null;
        }

        /// <summary>
        /// Matches only when the remote mode is observed and the remote record has the requested
        /// type, which must be A or AAAA.
        /// </summary>
        internal static bool CumpleObservado(Dictionary<string, object> remoto, string tipo)
        {
            if (!object.Equals(remoto["modo"], "observada"))
            {
                return false;
            }

            Dictionary<string, object> registro = remoto["registro"] as Dictionary<string, object>;
            return (tipo == "A" || tipo == "AAAA") && registro != null &&
                object.Equals(registro["tipo"], tipo);
        }

        /// <summary>
        /// Transport and stale-catalog codes are transient. A resolution carrying one of them does
        /// not stop the policy from being evaluated again.
        /// </summary>
        internal static bool EsTransporte(string codigo)
        {
            return codigo == "ddns_transporte_no_disponible" ||
                codigo == "ddns_catalogo_no_vigente";
        }
    }
}

/*
 * Collects disk activity readings for every "disco_actividad" setting. Each Procesar call matches
 * the settings to inventory units, tells the source which tags to sample and whether the inventory
 * changed, then updates one EstadoActividad per setting and sends window evaluations or failures
 * to the admission actor. A state is created the first time its setting appears and is registered
 * with the actor, whose callback can force it into "error" and reset its window. Configuration
 * reaches the states through Configurar, during Procesar or via AplicarConfiguracion.
 * PublicarVista rebuilds a read-only snapshot and swaps it into a volatile field that Consultar
 * returns.
 */
using System.Collections.ObjectModel;
using System.Text;
using Renvedor.Comunicacion;
using Renvedor.Contratos;
using Renvedor.Medicion;
using Renvedor.Persistencia;

namespace Renvedor.Servicio;

internal sealed class RecopiladorActividad : IDisposable
{
    private readonly IFuenteActividad fuente;
    private readonly IReloj reloj;
    private readonly ActorAdmision actor;
    /// <summary>
    /// One state per signal identity, added in Procesar and removed only when Dispose clears the
    /// dictionary.
    /// </summary>
    private readonly Dictionary<IdentidadSenal, EstadoActividad> estados = new();
    /// <summary>
    /// Signature of the inventory resources seen by the previous Procesar; it is null before the
    /// first call, so the first cycle always reports a change to the source.
    /// </summary>
    private string? firmaInventario;
    /// <summary>
    /// Replaced as a whole by PublicarVista rather than mutated; it starts empty.
    /// </summary>
    private volatile IReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>> vista =
        new ReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>>(new Dictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>>());

    internal RecopiladorActividad(IFuenteActividad fuente, IReloj reloj, ActorAdmision actor)
    {
        this.fuente = fuente;
        this.reloj = reloj;
        this.actor = actor;
    }

    internal IReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>> Consultar()
    {
        return vista;
    }

    internal void Procesar(
        ConfiguracionPersistida configuracion,
        VistaInventario? inventario)
    {
        var ajustes = configuracion.Ajustes
            .Where(a => a.Identidad.Clave == "disco_actividad")
            .ToArray();
        var recursos = new Dictionary<string, RecursoInventariado>(StringComparer.Ordinal);
        // A setting with no Unidad entry in the inventory, or any setting when inventario is null,
        // gets no entry in recursos; a later duplicate NombreOriginal overwrites an earlier one.
        foreach (var ajuste in ajustes)
        {
            if (inventario is not null &&
                inventario.Recursos.TryGetValue(VistaInventario.Clave(TipoRecursoSenal.Unidad, ajuste.NombreOriginal),
                    out var recurso))
            {
                recursos[ajuste.NombreOriginal] = recurso;
            }
        }
        // Keys are sorted ordinally so the same resources always yield the same string, e.g. units
        // B then A give "A:estado:id:ctx|B:estado:id:ctx".
        string firmaRegistro = string.Join("|", recursos.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + ":" + p.Value.Estado + ":" + p.Value.Recurso.IdentidadNativa + ":" +
                p.Value.Recurso.ContextoJson));
        // Only enabled settings whose unit is inventoried and not ausente, desconocido or
        // identidad_conflictiva are sampled.
        IEnumerable<string> seleccionadas = ajustes.Where(a => a.Configuracion.Habilitada &&
                recursos.ContainsKey(a.NombreOriginal) &&
                recursos[a.NombreOriginal].Estado != "ausente" &&
                recursos[a.NombreOriginal].Estado != "desconocido" &&
                recursos[a.NombreOriginal].Estado != "identidad_conflictiva")
            .Select(a => a.Identidad.Tag);
        // The flag is true when the inventory signature differs from the previous cycle, which
        // includes the first cycle.
        fuente.IniciarCiclo(seleccionadas, firmaInventario != firmaRegistro);
        firmaInventario = firmaRegistro;
        foreach (var ajuste in ajustes)
        {
            // On first sight the state is built, stored and registered with the actor before it is
            // configured.
            if (!estados.TryGetValue(ajuste.Identidad, out var estado))
            {
                estado = new EstadoActividad(ajuste, reloj, fuente);
                estados.Add(estado.Identidad, estado);
                // The actor callback marks this state as failed with the given code, clears detail
                // and Windows code and resets its window.
                var observada = estado;
                actor.Registrar(estado.Identidad, new SelectorObservaciones(
                    estado.Identidad,
                    estado.Configuracion,
                    c =>
                    {
                        observada.Error = c;
                        observada.UltimoError = c;
                        observada.Detalle = null;
                        observada.CodigoWindows = null;
                        observada.Estado = "error";
                        observada.Ventana.Reiniciar();
                    }));
            }
            // Configuration is applied before evaluation on every cycle, so a changed setting
            // affects the unit in the same pass.
            Configurar(estado, ajuste.Configuracion);
            recursos.TryGetValue(ajuste.NombreOriginal, out var recurso);
            ProcesarUnidad(estado, recurso);
        }
    }

    internal void AplicarConfiguracion(ConfiguracionPersistida actual)
    {
        foreach (var ajuste in actual.Ajustes.Where(a => a.Identidad.Clave == "disco_actividad"))
        {
            if (estados.TryGetValue(ajuste.Identidad, out var estado))
            {
                Configurar(estado, ajuste.Configuracion);
            }
        }
    }

    /// <summary>
    /// Toggling Habilitada or changing VentanaSegundos zeroes ProximaEvaluacion so the next
    /// evaluation runs at once. A toggle also wipes the cached reference, signature, topology,
    /// label and disk, but UltimoError is kept.
    /// </summary>
    private void Configurar(EstadoActividad estado, ConfiguracionSenal nueva)
    {
        bool cambio = estado.Configuracion.Habilitada != nueva.Habilitada;
        if (cambio || estado.Configuracion.VentanaSegundos != nueva.VentanaSegundos)
        {
            estado.ProximaEvaluacion = TimeSpan.Zero;
        }
        if (cambio)
        {
            estado.CompletaObservada = false;
            estado.Error = null;
            estado.Detalle = null;
            estado.CodigoWindows = null;
            estado.Referencia = null;
            estado.Firma = null;
            estado.Topologia = null;
            estado.Etiqueta = null;
            estado.Disco = null;
            estado.Estado = nueva.Habilitada ? "inicializando" : "desactivada";
        }
        estado.Configuracion = nueva;
        estado.Ventana.Configurar(nueva);
        actor.Configurar(estado.Identidad, nueva);
        // A disabled signal always ends with an empty window, state "desactivada" and no active
        // error, whatever the toggle branch set.
        if (!nueva.Habilitada)
        {
            estado.Ventana.Reiniciar();
            estado.Estado = "desactivada";
            estado.Error = null;
        }
    }

    /// <summary>
    /// Skips work unless the inventory signature or source topology changed, the window needs
    /// closing, or ProximaEvaluacion has passed. It then refreshes label and disk context, rejects
    /// unusable inventory states and, when a sample is due, feeds it to the window and reports the
    /// outcome.
    /// </summary>
    private void ProcesarUnidad(EstadoActividad estado, RecursoInventariado? recurso)
    {
        var instante = reloj.TiempoMonotonico;
        if (!estado.Configuracion.Habilitada)
        {
            return;
        }
        string firmaEstado = recurso is null
            ? "sin_inventario"
            : recurso.Estado + "|" + recurso.Recurso.IdentidadNativa + "|" +
              recurso.Recurso.ContextoJson;
        bool firmaCambio = estado.Firma != firmaEstado;
        bool topologia = estado.Topologia != fuente.VersionTopologia;
        if (!firmaCambio && !topologia && !estado.Ventana.NecesitaCierre &&
            instante < estado.ProximaEvaluacion)
        {
            return;
        }
        estado.Firma = firmaEstado;
        estado.Topologia = fuente.VersionTopologia;
        // Forces a re-evaluation at least every 30 s of monotonic time, e.g. an evaluation at 100
        // s schedules the next at 130 s.
        estado.ProximaEvaluacion = instante + TimeSpan.FromSeconds(30);
        var cambios = new List<CambioContexto>();
        Dictionary<string, object?>? contextoEtiqueta = recurso is null
            ? null
            : (Dictionary<string, object?>)JsonEstricto.Leer(Encoding.UTF8.GetBytes(recurso.Recurso.ContextoJson));
        // A label change is recorded only when an earlier label existed; the first label is just
        // stored. The label is refreshed before the state checks below, so failures carry it in
        // context.
        if (contextoEtiqueta is not null && contextoEtiqueta.TryGetValue("etiqueta", out object? etiqueta))
        {
            string nueva = (string)etiqueta!;
            if (estado.Etiqueta is not null && estado.Etiqueta != nueva)
            {
                cambios.Add(new CambioContexto("etiqueta", estado.Etiqueta, nueva));
            }
            estado.Etiqueta = nueva;
            estado.Contexto["etiqueta"] = nueva;
        }
        // A missing resource or one in state desconocido fails as lectura_fallida, and each of
        // these failures resets the window.
        if (recurso is null || recurso.Estado == "desconocido")
        {
            Fallar(estado, "lectura_fallida",
                "El inventario todavía no permite confirmar el recurso de actividad.", cambios);
            return;
        }
        if (recurso.Estado == "ausente")
        {
            Fallar(estado, "recurso_ausente", "La unidad ya no está presente en Windows.", cambios);
            return;
        }
        if (recurso.Estado == "identidad_conflictiva")
        {
            Fallar(estado, "identidad_conflictiva", "La identidad de la unidad es conflictiva.", cambios);
            return;
        }
        // Resolver and Capturar run inside the try, so an ErrorFuenteActividad from either becomes
        // a failure carrying its code and Windows code.
        try
        {
            var asociacion = fuente.Resolver(estado.Identidad.Tag);
            // As with the label, a disk number change counts only when a previous disk was known.
            if (estado.Disco is not null && estado.Disco != asociacion.Disco)
            {
                cambios.Add(new CambioContexto("disco_numero", estado.Disco, asociacion.Disco));
            }
            estado.Disco = asociacion.Disco;
            estado.Contexto["disco_numero"] = asociacion.Disco;
            string referencia = asociacion.Recurso + "|" + asociacion.Consulta.ToString("D") + "|" +
                                recurso.Recurso.IdentidadNativa;
            // Only a change from an existing reference counts. It discards the window and restarts
            // the actor's reference so activity is not carried across media or counters.
            bool cambioReferencia = estado.Referencia is not null && estado.Referencia != referencia;
            estado.Referencia = referencia;
            if (cambioReferencia)
            {
                estado.Ventana.Reiniciar();
                actor.ReiniciarReferencia(estado.Identidad);
            }
            // A sample is taken when the window has no scheduled close, must close now, or context
            // or reference changed; otherwise only an active error is reported again.
            if (estado.Ventana.ProximoCierre is null || estado.Ventana.NecesitaCierre ||
                cambios.Count > 0 || cambioReferencia)
            {
                var muestra = fuente.Capturar(asociacion.Disco);
                var candidata = new MuestraVentana<MuestraActividad>(
                    muestra,
                    muestra.Instante,
                    referencia,
                    muestra.Tipo.ToString(System.Globalization.CultureInfo.InvariantCulture));
                var evaluacion = estado.Ventana.Observar(candidata, cambios.Count > 0 || cambioReferencia);
                string? nota = cambioReferencia
                    ? "El medio o su contador Windows ha cambiado; comienza una nueva ventana de actividad."
                    : null;
                // A window failure keeps the window (invalidar: false) and reports the window's
                // own cause.
                if (evaluacion.Tipo == TipoEvaluacionVentana.Fallo)
                {
                    Fallar(estado, evaluacion.Causa!, "El intervalo de actividad no es utilizable.",
                        cambios, invalidar: false);
                }
                else if (evaluacion.Tipo != TipoEvaluacionVentana.Ninguna)
                {
                    // Completa clears the active error; other outcomes change the status only when
                    // no error is active, but the reading is still sent to the actor.
                    if (evaluacion.Tipo == TipoEvaluacionVentana.Completa)
                    {
                        estado.Error = null;
                        estado.Estado = "valida";
                        estado.CompletaObservada = true;
                    }
                    else if (estado.Error is null)
                    {
                        estado.Estado = evaluacion.Tipo == TipoEvaluacionVentana.Parcial ? "parcial" : "inicializando";
                    }
                    actor.Observar(estado.Identidad,
                        LecturaObservable.DesdeVentana(evaluacion, muestra.Instante, estado.Contexto, cambios, nota));
                }
                else if (estado.Error is not null)
                {
                    MantenerFallo(estado, cambios);
                }
            }
            else if (estado.Error is not null)
            {
                MantenerFallo(estado, cambios);
            }
        }
        catch (ErrorFuenteActividad error)
        {
            Fallar(estado, error.Codigo, error.Message, cambios, error.CodigoWindows);
        }
    }

    /// <summary>
    /// Resets the window unless told not to, records the code as both active and last error, maps
    /// recurso_ausente to state "ausente" and every other code to "error", then reports through
    /// MantenerFallo.
    /// </summary>
    private void Fallar(
        EstadoActividad estado,
        string codigo,
        string detalle,
        IEnumerable<CambioContexto>? cambios,
        long? codigoWindows = null,
        bool invalidar = true)
    {
        if (invalidar)
        {
            estado.Ventana.Reiniciar();
        }
        estado.Error = codigo;
        estado.UltimoError = codigo;
        estado.Detalle = detalle;
        estado.CodigoWindows = codigoWindows;
        estado.Estado = codigo == "recurso_ausente" ? "ausente" : "error";
        MantenerFallo(estado, cambios);
    }

    /// <summary>
    /// Sends a Fallo reading timestamped now, carrying the state's current error, detail, context
    /// and Windows code plus any context changes.
    /// </summary>
    private void MantenerFallo(EstadoActividad estado, IEnumerable<CambioContexto>? cambios)
    {
        actor.Observar(estado.Identidad, new LecturaObservable(
            TipoEvaluacionVentana.Fallo,
            InstanteMedicion.Tomar(reloj),
            null,
            null,
            estado.Error,
            estado.Detalle,
            false,
            estado.Contexto,
            cambios,
            estado.CodigoWindows));
    }

    /// <summary>
    /// For each enabled state the window is reset, ventana_interrumpida is recorded only when no
    /// error is already active, and ProximaEvaluacion is zeroed so the next Procesar re-evaluates
    /// at once.
    /// </summary>
    internal void Interrumpir()
    {
        foreach (var estado in estados.Values.Where(e => e.Configuracion.Habilitada))
        {
            estado.Ventana.Reiniciar();
            if (estado.Error is null)
            {
                Fallar(estado, "ventana_interrumpida",
                    "Windows ha interrumpido la recopilación por un cambio de energía.", null, invalidar: true);
            }
            estado.ProximaEvaluacion = TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Builds a new dictionary per state from its fields and the actor's pending-delivery data,
    /// parsing the last admitted payload as JSON; one reference assignment then publishes the
    /// snapshot.
    /// </summary>
    internal void PublicarVista()
    {
        var nueva = new Dictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>>();
        foreach (var estado in estados.Values)
        {
            var pendientes = actor.Consultar(estado.Identidad);
            nueva.Add(estado.Identidad, new ReadOnlyDictionary<string, object?>(new Dictionary<string, object?>
            {
                ["completa_observada"] = estado.CompletaObservada,
                ["estado"] = estado.Estado,
                ["error_activo"] = estado.Error,
                ["ultimo_error"] = estado.UltimoError,
                ["ultima_observacion_admitida"] = pendientes.UltimaAdmitida is null
                    ? null
                    : JsonEstricto.Leer(Encoding.UTF8.GetBytes(pendientes.UltimaAdmitida.Payload)),
                ["entrega_pendiente"] = new Dictionary<string, object?>
                {
                    ["especiales"] = pendientes.Especiales,
                    ["ordinaria"] = pendientes.Ordinaria,
                    ["codigo"] = pendientes.UltimoCodigo,
                    ["conflicto"] = pendientes.BloqueadaPorConflicto,
                    ["auditoria"] = pendientes.CodigoAuditoria,
                },
            }));
        }
        vista = new ReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>>(nueva);
    }

    public void Dispose()
    {
        fuente.Dispose();
        estados.Clear();
    }
}

/*
 * Collects global CPU usage as the single cpu_uso signal. The first Procesar builds the extremes
 * window and registers the signal with the admission actor. Each call then applies the settings,
 * rereads processor topology at most every 30 s and, when a sample is due, captures one, feeds it
 * to the window and reports the evaluation or failure. Topology changes become context changes and
 * restart the actor's reference. Failures postpone the next attempt by 30 s, and PublicarVista
 * swaps a read-only snapshot into a volatile field returned by Consultar.
 */
using System.Collections.ObjectModel;
using System.Text;
using Renvedor.Comunicacion;
using Renvedor.Contratos;
using Renvedor.Medicion;
using Renvedor.Persistencia;

namespace Renvedor.Servicio;

internal sealed class RecopiladorCpu : IDisposable
{
    private readonly IFuenteCpu fuente;
    private readonly IReloj reloj;
    private readonly ActorAdmision actor;
    private readonly IdentidadSenal identidad = CatalogoBasico.CrearIdentidad("cpu_uso");
    /// <summary>
    /// Null until the first Procesar; AplicarConfiguracion, Interrumpir and PublicarVista do
    /// nothing while it is null.
    /// </summary>
    private VentanaExtremos<MuestraCpu>? ventana;
    private ConfiguracionSenal configuracion;
    /// <summary>
    /// Monotonic deadlines; TimeSpan.Zero makes the next Procesar read topology and sample
    /// immediately.
    /// </summary>
    private TimeSpan proximaTopologia;
    private TimeSpan proximoIntento;
    private bool completaObservada;
    /// <summary>
    /// Topology signature; null means no topology has been read since start or the last toggle,
    /// forcing a read.
    /// </summary>
    private string? firma;
    private string estado = "inicializando";
    private string? error;
    private string? ultimoError;
    private string? detalle;
    private long? codigoWindows;
    private readonly Dictionary<string, object?> contexto = new();
    private volatile IReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>> vista =
        new ReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>>(new Dictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>>());

    internal RecopiladorCpu(IFuenteCpu fuente, IReloj reloj, ActorAdmision actor)
    {
        this.fuente = fuente;
        this.reloj = reloj;
        this.actor = actor;
    }

    internal IReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>> Consultar()
    {
        return vista;
    }

    internal void Procesar(ConfiguracionPersistida actual)
    {
        // Single throws unless exactly one setting carries this identity.
        var ajuste = actual.Ajustes.Single(a => a.Identidad.Equals(identidad));
        if (ventana is null)
        {
            configuracion = ajuste.Configuracion;
            // A sample with Estado above 1 gives contador_no_disponible and one with a negative
            // Primero or Segundo gives lectura_inconsistente. A pair needs Primero not to decrease
            // and Segundo to rise strictly: Segundo 50 then 60 passes, while 60 then 60 gives
            // contador_reiniciado. Samples match when Consulta and Tipo are equal, and
            // fuente.Calcular derives the value.
            ventana = new VentanaExtremos<MuestraCpu>(
                configuracion,
                reloj,
                () => throw new InvalidOperationException("El coordinador aporta los extremos CPU."),
                m => m.Datos.Estado <= 1 ? (m.Datos.Primero >= 0 && m.Datos.Segundo >= 0
                    ? null
                    : "lectura_inconsistente") : "contador_no_disponible",
                (a, b) => b.Datos.Primero >= a.Datos.Primero && b.Datos.Segundo > a.Datos.Segundo
                    ? null
                    : "contador_reiniciado",
                (a, b) => a.Consulta == b.Consulta && a.Tipo == b.Tipo,
                (a, b, _) => fuente.Calcular(a, b));
            // The actor callback puts the signal into "error" with the given code, clears detail
            // and Windows code and resets the window.
            actor.Registrar(identidad, new SelectorObservaciones(identidad, configuracion,
                c =>
                {
                    error = c;
                    ultimoError = c;
                    detalle = null;
                    codigoWindows = null;
                    estado = "error";
                    ventana!.Reiniciar();
                }));
        }
        // On the first call configuracion already equals the setting, so nothing is toggled or
        // reset here.
        AplicarConfiguracion(actual);
        TimeSpan instante = reloj.TiempoMonotonico;
        if (!configuracion.Habilitada)
        {
            return;
        }
        // Unless the window must close, nothing happens before proximoIntento.
        if (instante < proximoIntento && !ventana.NecesitaCierre)
        {
            return;
        }
        var cambios = new List<CambioContexto>();
        // Copied before the topology refresh, so a reading taken after a topology change can still
        // carry the previous core counts.
        var contextoObservacion = new Dictionary<string, object?>(contexto);
        try
        {
            bool cambioTopologia = false;
            // For example, 4 physical cores, 8 logical processors and one group of 8 give the
            // signature "4|8|8".
            if (firma is null || instante >= proximaTopologia)
            {
                var topologia = fuente.LeerTopologia();
                string firmaTopologia = topologia.CoresFisicos + "|" + topologia.ProcesadoresLogicos + "|" +
                    string.Join<uint>(",", topologia.ProcesadoresPorGrupo);
                // The first read after start or a toggle sets the signature without counting as a
                // change.
                cambioTopologia = firma is not null && firma != firmaTopologia;
                if (cambioTopologia)
                {
                    if (!Equals(contexto["cores_fisicos"], topologia.CoresFisicos))
                    {
                        cambios.Add(new CambioContexto("cores_fisicos", contexto["cores_fisicos"],
                            topologia.CoresFisicos));
                    }
                    if (!Equals(contexto["procesadores_logicos"], topologia.ProcesadoresLogicos))
                    {
                        cambios.Add(new CambioContexto("procesadores_logicos", contexto["procesadores_logicos"],
                            topologia.ProcesadoresLogicos));
                    }
                }
                firma = firmaTopologia;
                contexto["cores_fisicos"] = topologia.CoresFisicos;
                contexto["procesadores_logicos"] = topologia.ProcesadoresLogicos;
                proximaTopologia = instante + TimeSpan.FromSeconds(30);
            }
            // Attempts follow the topology schedule, so without a pending window close sampling
            // happens about every 30 s.
            proximoIntento = proximaTopologia;
            if (ventana.ProximoCierre is null || ventana.NecesitaCierre || cambioTopologia)
            {
                var candidata = fuente.Capturar();
                var evaluacion = ventana.Observar(
                    new MuestraVentana<MuestraCpu>(candidata, candidata.Instante, "cpu_global", firma),
                    cambioTopologia);
                if (evaluacion.Tipo == TipoEvaluacionVentana.Fallo)
                {
                    Fallar(evaluacion.Causa!, "El intervalo CPU no es utilizable.", null, cambios, reiniciar: false);
                    return;
                }
                // Completa always clears the error. For other outcomes an active error takes
                // precedence and is reported again instead of a Parcial or initial reading.
                if (evaluacion.Tipo == TipoEvaluacionVentana.Completa)
                {
                    error = null;
                    estado = "valida";
                    completaObservada = true;
                    actor.Observar(identidad, LecturaObservable.DesdeVentana(evaluacion, candidata.Instante,
                        cambioTopologia ? contextoObservacion : contexto, cambios));
                }
                else if (error is not null)
                {
                    MantenerFallo(cambios);
                }
                else if (evaluacion.Tipo != TipoEvaluacionVentana.Ninguna)
                {
                    estado = evaluacion.Tipo == TipoEvaluacionVentana.Parcial ? "parcial" : "inicializando";
                    actor.Observar(identidad, LecturaObservable.DesdeVentana(evaluacion, candidata.Instante,
                        cambioTopologia && evaluacion.Tipo == TipoEvaluacionVentana.Parcial ? contextoObservacion : contexto,
                        cambios));
                }
                // The reference restarts only after the observation for this sample has been sent.
                if (cambioTopologia)
                {
                    actor.ReiniciarReferencia(identidad);
                }
            }
            else if (error is not null)
            {
                MantenerFallo(cambios);
            }
        }
        catch (ErrorFuenteCpu error)
        {
            Fallar(error.Codigo, error.Message, error.CodigoWindows, cambios);
        }
    }

    /// <summary>
    /// A toggle clears status, signature and context. A toggle or new window length zeroes both
    /// deadlines and restarts the actor's reference, and a disabled signal ends with an empty
    /// window and no active error.
    /// </summary>
    internal void AplicarConfiguracion(ConfiguracionPersistida actual)
    {
        if (ventana is null)
        {
            return;
        }
        var ajuste = actual.Ajustes.Single(a => a.Identidad.Equals(identidad));
        bool cambio = configuracion.Habilitada != ajuste.Configuracion.Habilitada;
        bool tiempos = cambio || configuracion.VentanaSegundos != ajuste.Configuracion.VentanaSegundos;
        if (cambio)
        {
            completaObservada = false;
            error = null;
            detalle = null;
            codigoWindows = null;
            firma = null;
            contexto.Clear();
            estado = ajuste.Configuracion.Habilitada ? "inicializando" : "desactivada";
        }
        configuracion = ajuste.Configuracion;
        ventana.Configurar(ajuste.Configuracion);
        actor.Configurar(identidad, ajuste.Configuracion);
        if (tiempos)
        {
            proximoIntento = TimeSpan.Zero;
            proximaTopologia = TimeSpan.Zero;
            actor.ReiniciarReferencia(identidad);
        }
        if (!ajuste.Configuracion.Habilitada)
        {
            ventana.Reiniciar();
            estado = "desactivada";
            error = null;
        }
    }

    /// <summary>
    /// Besides recording the failure, it pushes the next attempt 30 s past the current monotonic
    /// time.
    /// </summary>
    private void Fallar(
        string causa,
        string? explicacion,
        long? codigo = null,
        IEnumerable<CambioContexto>? cambios = null,
        bool reiniciar = true)
    {
        if (reiniciar)
        {
            ventana!.Reiniciar();
        }
        error = causa;
        ultimoError = causa;
        detalle = explicacion;
        codigoWindows = codigo;
        estado = "error";
        proximoIntento = reloj.TiempoMonotonico + TimeSpan.FromSeconds(30);
        MantenerFallo(cambios);
    }

    private void MantenerFallo(IEnumerable<CambioContexto>? cambios)
    {
        actor.Observar(identidad, new LecturaObservable(
            TipoEvaluacionVentana.Fallo,
            InstanteMedicion.Tomar(reloj),
            null,
            null,
            error,
            detalle,
            false,
            contexto,
            cambios,
            codigoWindows));
    }

    /// <summary>
    /// Records ventana_interrumpida only when no error is active. It then zeroes both deadlines,
    /// overriding the 30 s delay set by Fallar, so the next Procesar rereads topology and samples
    /// at once.
    /// </summary>
    internal void Interrumpir()
    {
        if (ventana is null || !configuracion.Habilitada)
        {
            return;
        }
        ventana.Reiniciar();
        if (error is null)
        {
            Fallar("ventana_interrumpida", "Windows ha interrumpido la recopilación por un cambio de energía.");
        }
        proximoIntento = TimeSpan.Zero;
        proximaTopologia = TimeSpan.Zero;
    }

    /// <summary>
    /// Before the first Procesar nothing is published, so Consultar keeps returning the empty
    /// snapshot.
    /// </summary>
    internal void PublicarVista()
    {
        if (ventana is null)
        {
            return;
        }
        var pendientes = actor.Consultar(identidad);
        vista = new ReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>>(new Dictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>>
        {
            [identidad] = new ReadOnlyDictionary<string, object?>(new Dictionary<string, object?>
            {
                ["completa_observada"] = completaObservada,
                ["estado"] = estado,
                ["error_activo"] = error,
                ["ultimo_error"] = ultimoError,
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
            }),
        });
    }

    public void Dispose()
    {
        fuente.Dispose();
        ventana?.Reiniciar();
    }
}

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using Renvedor.Comunicacion;
using Renvedor.Contratos;
using Renvedor.Medicion;
using Renvedor.Persistencia;

namespace Renvedor.Servicio;

/// <summary>Recopila el espacio usado por unidad como lectura puntual (volumen menos libre), cada 30 s.</summary>
internal sealed class RecopiladorEspacio
{
    /// <summary>
    /// Spacing in seconds between readings of one drive.
    /// </summary>
    private const int CadenciaSegundos = 30;
    private readonly IFuenteEspacio fuente;
    private readonly IReloj reloj;
    private readonly ActorAdmision actor;
    /// <summary>
    /// Optional hooks. observar receives the percentage before the actor does; fallar receives
    /// every failure code.
    /// </summary>
    private readonly Action<IdentidadSenal, decimal, InstanteMedicion>? observar;
    private readonly Action<IdentidadSenal, string>? fallar;
    private readonly Dictionary<IdentidadSenal, EstadoEspacio> estados = new();
    private volatile IReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>> vista =
        new ReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>>(new Dictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>>());

    internal RecopiladorEspacio(
        IFuenteEspacio fuente,
        IReloj reloj,
        ActorAdmision actor,
        Action<IdentidadSenal, decimal, InstanteMedicion>? observar = null,
        Action<IdentidadSenal, string>? fallar = null)
    {
        this.fuente = fuente;
        this.reloj = reloj;
        this.actor = actor;
        this.observar = observar;
        this.fallar = fallar;
    }

    internal IReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>> Consultar()
    {
        return vista;
    }

    internal void Procesar(ConfiguracionPersistida configuracion, VistaInventario? inventario, bool forzar)
    {
        foreach (var ajuste in configuracion.Ajustes.Where(a => a.Identidad.Clave == "disco_espacio"))
        {
            if (!estados.TryGetValue(ajuste.Identidad, out var estado))
            {
                estado = new EstadoEspacio(ajuste);
                estados.Add(estado.Identidad, estado);
                var observada = estado;
                // No window exists here, so a rejection only moves the state to error.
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
                    }));
            }
            Configurar(estado, ajuste.Configuracion);
            // forzar skips the cadence but never a disabled setting.
            if (!estado.Configuracion.Habilitada || (!forzar && reloj.TiempoMonotonico < estado.ProximaEvaluacion))
            {
                continue;
            }
            // Rescheduled before reading, so failed readings also wait the full cadence.
            estado.ProximaEvaluacion = reloj.TiempoMonotonico + TimeSpan.FromSeconds(CadenciaSegundos);
            RecursoInventariado? recurso = null;
            inventario?.Recursos.TryGetValue(VistaInventario.Clave(TipoRecursoSenal.Unidad, ajuste.NombreOriginal), out recurso);
            ProcesarUnidad(estado, recurso);
        }
    }

    internal void AplicarConfiguracion(ConfiguracionPersistida actual)
    {
        foreach (var ajuste in actual.Ajustes.Where(a => a.Identidad.Clave == "disco_espacio"))
        {
            if (estados.TryGetValue(ajuste.Identidad, out var estado))
            {
                Configurar(estado, ajuste.Configuracion);
            }
        }
    }

    private void Configurar(EstadoEspacio estado, ConfiguracionSenal nueva)
    {
        if (estado.Configuracion.Habilitada != nueva.Habilitada)
        {
            estado.ProximaEvaluacion = TimeSpan.Zero;
            estado.CompletaObservada = false;
            estado.Error = null;
            estado.Detalle = null;
            estado.CodigoWindows = null;
            estado.Estado = nueva.Habilitada ? "inicializando" : "desactivada";
        }
        estado.Configuracion = nueva;
        actor.Configurar(estado.Identidad, nueva);
        if (!nueva.Habilitada)
        {
            estado.Estado = "desactivada";
            estado.Error = null;
        }
    }

    private void ProcesarUnidad(EstadoEspacio estado, RecursoInventariado? recurso)
    {
        // The label is copied whenever present, even when the drive is about to be reported as
        // failed.
        if (recurso is not null &&
            ((Dictionary<string, object?>)JsonEstricto.Leer(Encoding.UTF8.GetBytes(recurso.Recurso.ContextoJson)))
                .TryGetValue("etiqueta", out object? etiqueta))
        {
            estado.Contexto["etiqueta"] = etiqueta;
        }
        if (recurso is null || recurso.Estado == "desconocido")
        {
            Fallar(estado, "lectura_fallida", "El inventario todavía no permite confirmar la unidad.");
            return;
        }
        if (recurso.Estado == "ausente" || recurso.Estado == "identidad_conflictiva")
        {
            Fallar(estado, recurso.Estado == "ausente" ? "recurso_ausente" : "identidad_conflictiva",
                "La unidad no está disponible con una identidad única.");
            return;
        }
        try
        {
            var (total, libre) = fuente.Leer(estado.Identidad.Tag);
            var instante = InstanteMedicion.Tomar(reloj);
            // A total of 0 would divide by zero, and free above total would give a negative usage.
            if (total == 0 || libre > total)
            {
                Fallar(estado, "lectura_inconsistente", "Windows devuelve una capacidad incoherente.");
                return;
            }
            // Usage as a percentage: total 500 with 125 free gives 100 × 375 / 500 = 75.
            decimal valor = 100m * (total - libre) / total;
            estado.Contexto["total_bytes"] = total;
            estado.Contexto["usado_bytes"] = total - libre;
            observar?.Invoke(estado.Identidad, valor, instante);
            estado.Error = null;
            estado.Estado = "valida";
            estado.CompletaObservada = true;
            actor.Observar(estado.Identidad, new LecturaObservable(
                TipoEvaluacionVentana.Completa, instante, valor, contexto: estado.Contexto));
        }
        catch (Win32Exception error)
        {
            // Known codes map to specific causes, and the rest map to "lectura_fallida". The
            // native code is kept in CodigoWindows. Only Win32Exception is caught here.
            int codigo = error.NativeErrorCode;
            Fallar(estado, codigo == 21 ? "medio_no_listo" :
                codigo == 5 ? "acceso_denegado" :
                codigo == 2 || codigo == 3 || codigo == 15 || codigo == 1167 ? "recurso_ausente" : "lectura_fallida",
                "Windows no pudo leer el espacio de la unidad.", codigo);
        }
    }

    /// <summary>
    /// Every failure sends a failure observation with no context changes. No window exists to
    /// discard.
    /// </summary>
    private void Fallar(EstadoEspacio estado, string codigo, string detalle, long? codigoWindows = null)
    {
        fallar?.Invoke(estado.Identidad, codigo);
        estado.Error = codigo;
        estado.UltimoError = codigo;
        estado.Detalle = detalle;
        estado.CodigoWindows = codigoWindows;
        estado.Estado = codigo == "recurso_ausente" ? "ausente" : "error";
        actor.Observar(estado.Identidad, new LecturaObservable(
            TipoEvaluacionVentana.Fallo,
            InstanteMedicion.Tomar(reloj),
            null,
            null,
            estado.Error,
            estado.Detalle,
            false,
            estado.Contexto,
            null,
            estado.CodigoWindows));
    }

    /// <summary>Tras un cambio de energía, la siguiente lectura puntual se toma sin esperar la cadencia.</summary>
    internal void Interrumpir()
    {
        // Only the cadence is cleared; no error is raised, and disabled states are still skipped
        // by Procesar.
        foreach (var estado in estados.Values)
        {
            estado.ProximaEvaluacion = TimeSpan.Zero;
        }
    }

    internal void PublicarVista()
    {
        var nueva = new Dictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>>();
        foreach (var estado in estados.Values)
        {
            nueva.Add(estado.Identidad, new ReadOnlyDictionary<string, object?>(VistaRecopilador.Fila(
                actor, estado.Identidad, estado.CompletaObservada, estado.Estado, estado.Error, estado.UltimoError)));
        }
        vista = new ReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>>(nueva);
    }

    internal void Detener()
    {
        // The next Procesar recreates the states and registers them with the actor again.
        estados.Clear();
    }

    private sealed class EstadoEspacio
    {
        internal readonly IdentidadSenal Identidad;
        internal readonly Dictionary<string, object?> Contexto;
        internal ConfiguracionSenal Configuracion;
        internal string Estado = "inicializando";
        internal bool CompletaObservada;
        internal string? Error, UltimoError, Detalle;
        internal long? CodigoWindows;
        internal TimeSpan ProximaEvaluacion;

        internal EstadoEspacio(AjustePersistido ajuste)
        {
            Identidad = ajuste.Identidad;
            Configuracion = ajuste.Configuracion;
            // These two keys are present from the start, before any label or byte counts are
            // added.
            Contexto = new() { ["unidad"] = Identidad.Tag, ["metodo"] = "volumen_menos_libre" };
        }
    }
}

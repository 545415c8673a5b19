/*
 * Captures system RAM usage, feeds each sample into a window and passes the result, or a failure,
 * to an admission actor under the fixed "ram_uso" identity. Procesar drives the cycle. On its
 * first call it creates the window and registers a selector with the actor. On every call it
 * reapplies configuration and captures only when due. AplicarConfiguracion, Interrumpir and
 * PublicarVista do nothing until that first Procesar call. PublicarVista swaps in a fresh
 * immutable snapshot that Consultar returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvedor.Comunicacion;
using Renvedor.Contratos;
using Renvedor.Medicion;
using PersistenciaConfiguracion = Renvedor.Persistencia.ConfiguracionPersistida;
using Senales = Renvedor.Contratos.CatalogoBasico;

namespace Renvedor.Servicio;

/// <summary>Recopila el uso de la RAM de sistema y entrega mediciones válidas.</summary>
internal sealed class RecopiladorRam
{
    /// <summary>
    /// After a successful capture, the next due time is counted from the sample's own monotonic
    /// instant.
    /// </summary>
    const int CadenciaLecturaSegundos = 5;

    readonly IFuenteRam fuente;
    readonly IReloj reloj;
    readonly ActorAdmision actor;
    readonly Action<MuestraVentana<LecturaRam>>? publicarLectura;
    readonly Action<string>? publicarFallo;
    readonly IdentidadSenal identidad = Senales.CrearIdentidad("ram_uso");
    readonly Dictionary<string, object?> contexto = [];
    /// <summary>
    /// This field is replaced whole by PublicarVista, so a reader sees either the old or the new
    /// complete snapshot. It starts empty.
    /// </summary>
    volatile IReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>> vista = new System.Collections.ObjectModel.ReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>>(new Dictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>>());
    string estado = "inicializando";
    VentanaRam? ventana;
    /// <summary>
    /// Stays null until the first Procesar call assigns it. The other entry points check ventana
    /// for null first.
    /// </summary>
    ConfiguracionSenal configuracion = null!;
    /// <summary>
    /// Monotonic time at which the next capture is due. Zero forces a capture on the next Procesar
    /// call.
    /// </summary>
    TimeSpan siguiente;
    /// <summary>
    /// Last total memory seen. It is null before the first sample and after enabling is toggled.
    /// </summary>
    ulong? total;
    bool completaObservada;
    string? error, ultimoError, detalle;
    long? codigoWindows;

    internal RecopiladorRam(
        IFuenteRam fuente,
        IReloj reloj,
        ActorAdmision actor,
        Action<MuestraVentana<LecturaRam>>? publicarLectura = null,
        Action<string>? publicarFallo = null)
    {
        this.fuente = fuente;
        this.reloj = reloj;
        this.actor = actor;
        this.publicarLectura = publicarLectura;
        this.publicarFallo = publicarFallo;
    }

    /// <summary>Abandona la agregación tras un cambio observado de estado energético.</summary>
    internal void Interrumpir()
    {
        if (ventana is null || !configuracion.Habilitada)
        {
            return;
        }
        ventana.Reiniciar();
        // An error that is already active keeps its cause instead of being replaced by the
        // interruption cause.
        if (error is null)
        {
            Fallar("ventana_interrumpida", "Windows ha interrumpido la recopilación por un cambio de energía.");
        }
        siguiente = TimeSpan.Zero;
    }

    internal IReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>> Consultar() => vista;

    internal void Procesar(PersistenciaConfiguracion actual)
    {
        // Single throws unless the configuration holds exactly one setting for this identity.
        var programado = actual.Ajustes.Single(a => a.Identidad.Equals(identidad));
        if (ventana is null)
        {
            configuracion = programado.Configuracion;
            ventana = new(configuracion, reloj, fuente.Capturar);
            // When the selector reports a cause, the collector enters the error state and its
            // window is reset. No Windows code is recorded on this path.
            actor.Registrar(identidad, new SelectorObservaciones(identidad, configuracion, c =>
            {
                error = c;
                ultimoError = c;
                detalle = null;
                estado = "error";
                ventana.Reiniciar();
            }));
        }

        AplicarConfiguracion(actual);
        if (!configuracion.Habilitada)
        {
            return;
        }
        // Capture only when the cadence has elapsed or the window must be closed.
        if (reloj.TiempoMonotonico < siguiente && !ventana.NecesitaCierre)
        {
            return;
        }

        // This provisional due time makes a failed capture wait a full cadence, e.g. a failure at
        // 100 s next retries at 105 s.
        siguiente = reloj.TiempoMonotonico + TimeSpan.FromSeconds(CadenciaLecturaSegundos);
        var cambios = new List<CambioContexto>();
        try
        {
            var muestra = fuente.Capturar();
            // Replaces the provisional time with one based on the sample's instant, e.g. a sample
            // at 100.2 s gives 105.2 s.
            siguiente = muestra.Instante.Monotonico + TimeSpan.FromSeconds(CadenciaLecturaSegundos);
            publicarLectura?.Invoke(muestra);
            if (total is ulong capacidad && capacidad != muestra.Datos.TotalBytes)
            {
                cambios.Add(new("total_bytes", total.Value, muestra.Datos.TotalBytes));
            }
            var evaluacion = ventana.Observar(muestra, cambios.Count > 0);
            var totalLeido = total ?? muestra.Datos.TotalBytes;
            total = muestra.Datos.TotalBytes;
            contexto["total_bytes"] = evaluacion.Calculo is not null && cambios.Count > 0 ? totalLeido : total.Value;
            if (evaluacion.Calculo?.UsadaMediaBytes is not null)
            {
                contexto["usada_media_bytes"] = evaluacion.Calculo.UsadaMediaBytes.Value;
            }
            else
            {
                contexto.Remove("usada_media_bytes");
            }
            if (evaluacion.Tipo == TipoEvaluacionVentana.Fallo)
            {
                // The window is not reset here, unlike other failures.
                Fallar(evaluacion.Causa!, "El intervalo RAM no es utilizable.", cambios: cambios, reiniciar: false);
                return;
            }
            if (evaluacion.Tipo == TipoEvaluacionVentana.Completa)
            {
                error = null;
                estado = "valida";
                completaObservada = true;
            }
            // With no evaluation and no error, nothing is sent. With an active error, the failure
            // is repeated instead of any data. A complete evaluation has already cleared the
            // error, so it always reaches the final branch.
            if (evaluacion.Tipo == TipoEvaluacionVentana.Ninguna)
            {
                if (error is not null)
                {
                    MantenerFallo(cambios);
                }
            }
            else if (error is not null)
            {
                MantenerFallo(cambios);
            }
            else
            {
                if (evaluacion.Tipo != TipoEvaluacionVentana.Completa)
                {
                    // A complete evaluation keeps "valida". Any other non-failure type except
                    // partial reports "inicializando".
                    estado = evaluacion.Tipo == TipoEvaluacionVentana.Parcial ? "parcial" : "inicializando";
                }
                actor.Observar(identidad, LecturaObservable.DesdeVentana(evaluacion, muestra.Instante, contexto, cambios));
            }
            contexto["total_bytes"] = total.Value;
            if (cambios.Count > 0)
            {
                // Any change of total restarts the actor's reference for this signal.
                actor.ReiniciarReferencia(identidad);
            }
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Windows error 5 maps to "acceso_denegado" and every other Win32 code maps to
            // "lectura_fallida". Exceptions of any other type propagate to the caller.
            var codigo = ex.NativeErrorCode == 5 ? "acceso_denegado" : "lectura_fallida";
            publicarFallo?.Invoke(codigo);
            Fallar(codigo, ex.Message, ex.NativeErrorCode, cambios);
        }
        catch (ErrorFuenteRam ex)
        {
            publicarFallo?.Invoke(ex.Codigo);
            Fallar(ex.Codigo, ex.Message, ex.CodigoWindows, cambios);
        }
    }

    internal void AplicarConfiguracion(PersistenciaConfiguracion actual)
    {
        if (ventana is null)
        {
            return;
        }
        var nuevo = actual.Ajustes.Single(a => a.Identidad.Equals(identidad));
        // Toggling enablement also counts as a window change, as does a new window length.
        var cambioHabilitacion = configuracion.Habilitada != nuevo.Configuracion.Habilitada;
        var cambioVentana = cambioHabilitacion || configuracion.VentanaSegundos != nuevo.Configuracion.VentanaSegundos;
        // Toggling enablement clears failure, context and total, so the next sample never reports
        // a change of total.
        if (cambioHabilitacion)
        {
            completaObservada = false;
            error = null;
            detalle = null;
            codigoWindows = null;
            total = null;
            contexto.Clear();
            estado = nuevo.Configuracion.Habilitada ? "inicializando" : "desactivada";
        }
        configuracion = nuevo.Configuracion;
        // Window and actor receive the settings on every call, even when they are unchanged.
        ventana.Configurar(configuracion);
        actor.Configurar(identidad, configuracion);
        if (cambioVentana)
        {
            siguiente = TimeSpan.Zero;
            actor.ReiniciarReferencia(identidad);
        }
        // While disabled, the window stays reset and the state is always "desactivada".
        if (!configuracion.Habilitada)
        {
            ventana.Reiniciar();
            estado = "desactivada";
            error = null;
        }
    }

    /// <summary>
    /// The cause is stored both as the active error and as ultimoError. Only the active error is
    /// cleared later. By default the window is reset before the failure is sent.
    /// </summary>
    void Fallar(string causa, string explicacion, long? codigo = null, IEnumerable<CambioContexto>? cambios = null, bool reiniciar = true)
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
        MantenerFallo(cambios);
    }

    /// <summary>
    /// Sends a failure observation stamped with the current clock. It carries the active error,
    /// detail, context and Windows code, and no measured values.
    /// </summary>
    void MantenerFallo(IEnumerable<CambioContexto>? cambios)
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
    /// The last admitted payload is decoded as UTF-8 JSON into the snapshot. Pending delivery
    /// counters come straight from the actor.
    /// </summary>
    internal void PublicarVista()
    {
        if (ventana is null)
        {
            return;
        }
        var entrega = actor.Consultar(identidad);
        vista = new System.Collections.ObjectModel.ReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>>(new Dictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>>
        {
            [identidad] = new System.Collections.ObjectModel.ReadOnlyDictionary<string, object?>(new Dictionary<string, object?>
            {
                ["completa_observada"] = completaObservada,
                ["estado"] = estado,
                ["error_activo"] = error,
                ["ultimo_error"] = ultimoError,
                ["ultima_observacion_admitida"] = entrega.UltimaAdmitida is null
                    ? null
                    : JsonEstricto.Leer(System.Text.Encoding.UTF8.GetBytes(entrega.UltimaAdmitida.Payload)),
                ["entrega_pendiente"] = new Dictionary<string, object?>
                {
                    ["especiales"] = entrega.Especiales,
                    ["ordinaria"] = entrega.Ordinaria,
                    ["codigo"] = entrega.UltimoCodigo,
                    ["conflicto"] = entrega.BloqueadaPorConflicto,
                    ["auditoria"] = entrega.CodigoAuditoria
                }
            })
        });
    }
}

using System.Collections.ObjectModel;
using System.Globalization;
using Renvedor.Contratos;
using Renvedor.Medicion;
using Renvedor.Persistencia;

namespace Renvedor.Servicio;

/// <summary>Recopila el tráfico de cada NIC programada (recepción y transmisión) con una EstadoRed por señal.</summary>
internal sealed class RecopiladorRed
{
    /// <summary>
    /// Cadence per NIC. The next evaluation is timed from the local clock before reading, not from
    /// the sample instant.
    /// </summary>
    private const int CadenciaSegundos = 10;
    private readonly IFuenteRed fuente;
    private readonly IReloj reloj;
    private readonly ActorAdmision actor;
    private readonly CoordinadorConfiguracion coordinador;
    private readonly Action<IdentidadSenal, MuestraNic>? observar;
    private readonly Action<IdentidadSenal, string>? fallar;
    private readonly Dictionary<IdentidadSenal, EstadoRed> estados = new();
    private volatile IReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>> vista =
        new ReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>>(new Dictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>>());

    internal RecopiladorRed(
        IFuenteRed fuente,
        IReloj reloj,
        ActorAdmision actor,
        CoordinadorConfiguracion coordinador,
        Action<IdentidadSenal, MuestraNic>? observar = null,
        Action<IdentidadSenal, string>? fallar = null)
    {
        this.fuente = fuente;
        this.reloj = reloj;
        this.actor = actor;
        this.coordinador = coordinador;
        this.observar = observar;
        this.fallar = fallar;
    }

    internal IReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>> Consultar()
    {
        return vista;
    }

    internal void Procesar(ConfiguracionPersistida configuracion, VistaInventario? inventario)
    {
        // Runs once per pass, before any NIC in that pass is read.
        fuente.IniciarCiclo();
        foreach (var ajuste in configuracion.Ajustes.Where(a => a.Configuracion.EsRed))
        {
            if (!estados.TryGetValue(ajuste.Identidad, out var estado))
            {
                // A state is created the first time its signal is seen. Nothing here removes it,
                // so it stays in the view afterwards.
                estado = new EstadoRed(ajuste, reloj);
                estados.Add(estado.Identidad, estado);
                // Locals fix the state and identity that the callbacks capture.
                var observada = estado;
                var identidad = estado.Identidad;
                actor.Registrar(identidad, new SelectorObservaciones(
                    identidad,
                    estado.Configuracion,
                    c =>
                    {
                        observada.Error = c;
                        observada.UltimoError = c;
                        observada.Detalle = null;
                        observada.CodigoWindows = null;
                        observada.Estado = "error";
                        observada.Ventana.Reiniciar();
                    },
                    ajuste.PublicacionRed,
                    () => Reservar(identidad)));
            }
            Configurar(estado, ajuste.Configuracion);
            RecursoInventariado? recurso = null;
            // If there is no inventory or no entry for the NIC, recurso stays null, and
            // ProcesarNic reports lectura_fallida.
            inventario?.Recursos.TryGetValue(VistaInventario.Clave(TipoRecursoSenal.Nic, ajuste.NombreOriginal), out recurso);
            ProcesarNic(estado, recurso);
        }
    }

    // La primera publicación de una NIC queda reservada de forma durable antes de admitirse.
    private void Reservar(IdentidadSenal identidad)
    {
        // Configuration and persistence errors leave as ErrorReservaPublicacion with the same
        // code. Other exceptions propagate.
        try
        {
            coordinador.ReservarPublicacionRed(identidad);
        }
        catch (ErrorConfiguracion error)
        {
            throw new ErrorReservaPublicacion(error.Codigo);
        }
        catch (ErrorPersistencia error)
        {
            throw new ErrorReservaPublicacion(error.Codigo);
        }
    }

    /// <summary>
    /// Only NICs already seen by Procesar are updated. New ones wait for the next Procesar.
    /// </summary>
    internal void AplicarConfiguracion(ConfiguracionPersistida actual)
    {
        foreach (var ajuste in actual.Ajustes.Where(a => a.Configuracion.EsRed))
        {
            if (estados.TryGetValue(ajuste.Identidad, out var estado))
            {
                Configurar(estado, ajuste.Configuracion);
            }
        }
    }

    private void Configurar(EstadoRed estado, ConfiguracionSenal nueva)
    {
        bool cambio = estado.Configuracion.Habilitada != nueva.Habilitada;
        if (cambio || estado.Configuracion.VentanaSegundos != nueva.VentanaSegundos)
        {
            estado.ProximaEvaluacion = TimeSpan.Zero;
        }
        // Clearing Referencia stops the first sample after re-enabling from counting as an
        // identity change.
        if (cambio)
        {
            estado.CompletaObservada = false;
            estado.Error = null;
            estado.Detalle = null;
            estado.CodigoWindows = null;
            estado.Referencia = null;
            estado.Estado = nueva.Habilitada ? "inicializando" : "desactivada";
        }
        estado.Configuracion = nueva;
        estado.Ventana.Configurar(nueva);
        actor.Configurar(estado.Identidad, nueva);
        if (!nueva.Habilitada)
        {
            estado.Ventana.Reiniciar();
            estado.Estado = "desactivada";
            estado.Error = null;
        }
    }

    private void ProcesarNic(EstadoRed estado, RecursoInventariado? recurso)
    {
        var instante = reloj.TiempoMonotonico;
        if (!estado.Configuracion.Habilitada ||
            (!estado.Ventana.NecesitaCierre && instante < estado.ProximaEvaluacion))
        {
            return;
        }
        // The deadline is set before the inventory checks, so inventory failures are also retried
        // only once per cadence.
        estado.ProximaEvaluacion = instante + TimeSpan.FromSeconds(CadenciaSegundos);
        if (recurso is null || recurso.Estado == "desconocido")
        {
            Fallar(estado, "lectura_fallida", "El inventario todavía no permite confirmar la NIC.");
            return;
        }
        if (recurso.Estado == "ausente" || recurso.Estado == "identidad_conflictiva")
        {
            Fallar(estado, recurso.Estado == "ausente" ? "recurso_ausente" : "identidad_conflictiva",
                "La NIC no está disponible con una identidad única.");
            return;
        }
        try
        {
            var muestra = fuente.Leer(recurso.Recurso.IdentidadNativa);
            observar?.Invoke(estado.Identidad, muestra);
            // Any operational state other than 1 is reported as a disconnected link.
            if (muestra.Datos.EstadoOperativo != 1)
            {
                Fallar(estado, "enlace_desconectado", "La interfaz de red está desconectada.");
                return;
            }
            // The key combines the native identity and the local identifier, written in invariant
            // culture. A change resets the window and the admission reference. The first key never
            // does.
            string referencia = recurso.Recurso.IdentidadNativa + "|" +
                muestra.Datos.IdentificadorLocal.ToString(CultureInfo.InvariantCulture);
            if (estado.Referencia is not null && estado.Referencia != referencia)
            {
                estado.Ventana.Reiniciar();
                actor.ReiniciarReferencia(estado.Identidad);
            }
            estado.Referencia = referencia;
            // Recepcion chooses the inbound or the outbound counters and speed for this signal.
            var evaluacion = estado.Ventana.Observar(new MuestraVentana<LecturaRed>(
                new LecturaRed(
                    estado.Recepcion ? muestra.Datos.OctetosEntrada : muestra.Datos.OctetosSalida,
                    estado.Recepcion ? muestra.Datos.VelocidadRecepcion : muestra.Datos.VelocidadTransmision),
                muestra.Instante,
                recurso.Recurso.IdentidadNativa,
                referencia));
            if (evaluacion.Tipo == TipoEvaluacionVentana.Fallo)
            {
                // The window reported this failure itself, so it is not reset.
                Fallar(estado, evaluacion.Causa!, "El intervalo de red no es utilizable.", invalidar: false);
                return;
            }
            if (evaluacion.Tipo == TipoEvaluacionVentana.Ninguna)
            {
                if (estado.Error is not null)
                {
                    MantenerFallo(estado);
                }
                // Ninguna returns before the context is touched, so the fields from the previous
                // calculation stay.
                return;
            }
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
            var calculo = evaluacion.Calculo;
            // Old fields are removed first, so a result without a calculation carries no stale
            // figures.
            foreach (var campo in new[] { "velocidad_bps", "velocidad_minima_bps", "velocidad_maxima_bps", "octetos_periodo" })
            {
                estado.Contexto.Remove(campo);
            }
            if (calculo is not null)
            {
                estado.Contexto["velocidad_bps"] = calculo.VelocidadMaximaBitsSegundo;
                estado.Contexto["velocidad_minima_bps"] = calculo.VelocidadMinimaBitsSegundo;
                estado.Contexto["velocidad_maxima_bps"] = calculo.VelocidadMaximaBitsSegundo;
                estado.Contexto["octetos_periodo"] = calculo.Octetos;
            }
            actor.Observar(estado.Identidad, LecturaObservable.DesdeVentana(evaluacion, muestra.Instante, estado.Contexto));
        }
        catch (ErrorFuenteRed error)
        {
            Fallar(estado, error.Codigo, error.Message, error.CodigoWindows);
        }
    }

    private void Fallar(EstadoRed estado, string codigo, string detalle, long? codigoWindows = null, bool invalidar = true)
    {
        // The callback hears every failure, including repeats during an interruption.
        fallar?.Invoke(estado.Identidad, codigo);
        if (invalidar)
        {
            estado.Ventana.Reiniciar();
        }
        estado.Error = codigo;
        estado.UltimoError = codigo;
        estado.Detalle = detalle;
        estado.CodigoWindows = codigoWindows;
        // A missing resource is shown as "ausente". Every other code is shown as "error".
        estado.Estado = codigo == "recurso_ausente" ? "ausente" : "error";
        MantenerFallo(estado);
    }

    private void MantenerFallo(EstadoRed estado)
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
            null,
            estado.CodigoWindows));
    }

    internal void Interrumpir()
    {
        // Only enabled NICs are interrupted. Each one is read again on the next pass.
        foreach (var estado in estados.Values.Where(e => e.Configuracion.Habilitada))
        {
            estado.Ventana.Reiniciar();
            if (estado.Error is null)
            {
                Fallar(estado, "ventana_interrumpida", "Windows ha interrumpido la recopilación por un cambio de energía.");
            }
            estado.ProximaEvaluacion = TimeSpan.Zero;
        }
    }

    internal void PublicarVista()
    {
        var nueva = new Dictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>>();
        foreach (var estado in estados.Values)
        {
            var fila = VistaRecopilador.Fila(
                actor, estado.Identidad, estado.CompletaObservada, estado.Estado, estado.Error, estado.UltimoError);
            fila["publicacion_red"] = actor.ConsultarPublicacionRed(estado.Identidad);
            fila["motivo_espera_publicacion"] = actor.ConsultarEsperaPublicacion(estado.Identidad);
            nueva.Add(estado.Identidad, new ReadOnlyDictionary<string, object?>(fila));
        }
        // The view is rebuilt from scratch and swapped as a whole for readers of Consultar.
        vista = new ReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object?>>(nueva);
    }
}

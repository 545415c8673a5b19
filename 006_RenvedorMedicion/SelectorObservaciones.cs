/*
 * Decides, for one signal, which window readings become observations worth admitting, and
 * remembers what was last observed and what was last admitted. Evaluar turns a reading into a
 * candidate or null and records only the observed quality and cause. The admission state (last
 * comparable value, last admission time, admitted version) changes only in ConfirmarAdmision, when
 * the caller reports acceptance. SigueNecesaria rechecks a held candidate against that state, and
 * PrepararPublicacion reserves the first NIC publication through the injected callback.
 * CancelarSeleccionInicio undoes a start selection that was not published, and versionCompleta is
 * a counter bumped on configuration, reference and degradation changes so older comparable
 * candidates can be recognised as stale.
 */
using System;
using Renvedor.Contratos;
using JalnevexTelemetryQuality = Jalnevex.SDK.TelemetryQuality;

namespace Renvedor.Medicion
{
    public sealed class SelectorObservaciones
    {
        private readonly IdentidadSenal identidad;
        private readonly Action<string> incidencia;
        private readonly Action reservarInicio;
        private ConfiguracionSenal configuracion;
        /// <summary>
        /// Quality and cause of the last candidate Evaluar returned, not necessarily admitted; they
        /// suppress repeated degradations and keep a read error visible until a complete window
        /// arrives.
        /// </summary>
        private JalnevexTelemetryQuality? calidadObservada;
        private string causaObservada;
        private decimal? ultimoComparable;
        private TimeSpan? ultimaAdmision;
        /// <summary>
        /// versionCompleta counts breaks in comparability; completaAdmitida holds the version of
        /// the last admitted comparable value and starts at -1, which never equals this counter
        /// because it starts at 0 and only increments.
        /// </summary>
        private long versionCompleta;
        private bool tuvoCompleta;
        private long completaAdmitida = -1;
        /// <summary>
        /// For NIC signals one of pendiente, iniciada or anterior_desconocida; null for every other
        /// resource type.
        /// </summary>
        private string publicacionRed;
        /// <summary>
        /// Set once Evaluar lets a candidate through the first NIC publication gate; cleared by
        /// CancelarSeleccionInicio or by toggling Habilitada.
        /// </summary>
        private bool inicioSeleccionado;
        /// <summary>Persistencia durable de la publicación inicial de NIC; no se usa en señales CPU o RAM.</summary>
        public string PublicacionRed => publicacionRed;
        /// <summary>
        /// Null unless the NIC publication is still pending; it then tells whether the wait is for
        /// a first valid measurement or for the reservation step.
        /// </summary>
        public string MotivoEsperaPublicacion =>
            publicacionRed == "pendiente"
                ? (!inicioSeleccionado && !configuracion.EmitirSinMedicionValida
                    ? "primera_medicion_valida_pendiente"
                    : "reserva_publicacion_pendiente")
                : null;
        internal bool Habilitada => configuracion.Habilitada;
        internal bool InicioRedPendiente => publicacionRed == "pendiente";
        internal bool PermiteInicioSinValida => configuracion.EmitirSinMedicionValida;

        public SelectorObservaciones(
            IdentidadSenal identidad,
            ConfiguracionSenal configuracion,
            Action<string> incidencia,
            string publicacionRed = null,
            Action reservarInicio = null)
        {
            this.identidad = identidad ?? throw new ArgumentNullException(nameof(identidad));
            this.configuracion = configuracion ?? throw new ArgumentNullException(nameof(configuracion));
            this.incidencia = incidencia ?? throw new ArgumentNullException(nameof(incidencia));
            this.reservarInicio = reservarInicio;
            // Only NIC signals track the first publication; a null antecedent defaults to
            // pendiente, and an antecedent given for any other resource type is rejected.
            if (CatalogoBasico.Obtener(identidad.Clave).TipoRecurso == TipoRecursoSenal.Nic)
            {
                this.publicacionRed = publicacionRed ?? "pendiente";
                if (this.publicacionRed != "pendiente"
                    && this.publicacionRed != "iniciada"
                    && this.publicacionRed != "anterior_desconocida")
                {
                    throw new ArgumentException("Antecedente de publicación NIC inválido.");
                }
            }
            else if (publicacionRed != null)
            {
                throw new ArgumentException("La publicación inicial solo se controla para NIC.");
            }
        }

        internal bool CorrespondeA(IdentidadSenal candidata) => identidad.Equals(candidata);
        /// <summary>
        /// Bumping the version makes comparable candidates built earlier stale in SigueNecesaria,
        /// and it makes the next complete reading a recuperacion.
        /// </summary>
        internal void ReiniciarReferencia() => versionCompleta++;

        public void Configurar(ConfiguracionSenal nueva)
        {
            if (nueva == null) throw new ArgumentNullException(nameof(nueva));
            // A new window length or an enable toggle breaks comparability with earlier values;
            // toggling Habilitada also forgets the observed degradation and the start selection,
            // so a re-enabled signal starts again with no observed state.
            if (nueva.VentanaSegundos != configuracion.VentanaSegundos ||
                nueva.Habilitada != configuracion.Habilitada) versionCompleta++;
            if (nueva.Habilitada != configuracion.Habilitada)
            {
                calidadObservada = null;
                causaObservada = null;
                inicioSeleccionado = false;
            }
            configuracion = nueva;
        }

        /// <summary>Produce la observación sin tocar el store ni la pendiente local.</summary>
        public CandidataObservacion Evaluar(LecturaObservable lectura)
        {
            if (lectura == null) throw new ArgumentNullException(nameof(lectura));
            if (!configuracion.Habilitada) return null;
            bool cambio = lectura.Cambios.Count > 0 || lectura.ReiniciaReferencia;
            JalnevexTelemetryQuality calidad;
            decimal valor;
            string causa = lectura.Causa;
            bool completa = lectura.Tipo == TipoEvaluacionVentana.Completa;
            // True when the last returned candidate was a read error; partial windows and windows
            // without a result then keep repeating that error and its cause, so only a complete
            // window can clear it.
            bool degradadaOculta = calidadObservada == JalnevexTelemetryQuality.ReadError;
            if (lectura.Tipo == TipoEvaluacionVentana.Fallo)
            {
                calidad = JalnevexTelemetryQuality.ReadError;
                valor = ValoresSenales.FallbackPorcentual;
                causa = causa ?? "lectura_fallida";
            }
            else if (completa || lectura.Tipo == TipoEvaluacionVentana.Parcial)
            {
                if (degradadaOculta && !completa)
                {
                    calidad = JalnevexTelemetryQuality.ReadError;
                    valor = ValoresSenales.FallbackPorcentual;
                    causa = causaObservada;
                }
                else
                {
                // A missing value becomes -1 so it fails the range check below and is reported as
                // lectura_inconsistente.
                valor = lectura.Valor ?? -1;
                if (valor < -0.01m ||
                    valor > 100.01m)
                {
                    calidad = JalnevexTelemetryQuality.ReadError;
                    valor = ValoresSenales.FallbackPorcentual;
                    causa = "lectura_inconsistente";
                    // An out-of-range value no longer counts as a complete measurement, so it can
                    // never become comparable.
                    completa = false;
                }
                else
                {
                    // Values up to 0.01 outside 0..100 are clamped, then rounded to two decimals
                    // with banker's rounding: 100.005 becomes 100.00, and 12.345 becomes 12.34.
                    valor = decimal.Round(Math.Max(0m, Math.Min(100m, valor)), 2,
                        MidpointRounding.ToEven);
                    calidad = completa ? JalnevexTelemetryQuality.Valid
                        : JalnevexTelemetryQuality.Partial;
                    causa = null;
                }
                }
            }
            else if (degradadaOculta)
            {
                calidad = JalnevexTelemetryQuality.ReadError;
                valor = ValoresSenales.FallbackPorcentual;
                causa = causaObservada;
            }
            else if (cambio || lectura.Tipo == TipoEvaluacionVentana.SinIntervalo)
            {
                calidad = JalnevexTelemetryQuality.Unknown;
                valor = ValoresSenales.FallbackPorcentual;
                causa = "sin_intervalo";
            }
            else return null;
            // Sin permiso explícito, solo una medición completa válida abre la primera publicación de red.
            if (InicioRedPendiente && !inicioSeleccionado && !configuracion.EmitirSinMedicionValida
                && (!completa || calidad != JalnevexTelemetryQuality.Valid)) return null;
            // mismaDegradada compares against the last returned candidate, not the last admitted
            // one.
            bool mismaDegradada = calidadObservada == calidad && causaObservada == causa;
            // A reference restart, or a non-valid candidate that changes the observed state or
            // arrives with a context change, bumps the version so comparable candidates from
            // before become stale.
            if (lectura.ReiniciaReferencia ||
                (!mismaDegradada && calidad != JalnevexTelemetryQuality.Valid) ||
                (cambio && calidad != JalnevexTelemetryQuality.Valid)) versionCompleta++;
            // False until something has been admitted; with TrazabilidadSegundos 300 and the last
            // admission at 1000 s, a reading at 1300 s or later qualifies.
            bool trazabilidad = ultimaAdmision.HasValue &&
                lectura.Instante.Monotonico - ultimaAdmision.Value >=
                    TimeSpan.FromSeconds(configuracion.TrazabilidadSegundos);
            // Recovery is pending for a complete reading when the last admitted comparable value
            // belongs to an older version or was cleared by a non-comparable admission.
            bool recuperacionPendiente = completa &&
                (completaAdmitida != versionCompleta || !ultimoComparable.HasValue);
            // Criteria are tried in priority order; with HisteresisPuntos 5 and a last admitted
            // 40.00, a complete 45.00 yields cambio_valor, while 44.99 yields mantenimiento only
            // once traceability has elapsed and null otherwise.
            string criterio;
            if (calidad == JalnevexTelemetryQuality.ReadError)
            {
                // A repeated read error with the same cause is suppressed unless the context
                // changed or the traceability interval elapsed.
                if (mismaDegradada && !cambio && !trazabilidad) return null;
                criterio = !mismaDegradada ? "fallo" : (cambio ? "cambio_contexto" : "mantenimiento");
            }
            else if (cambio) criterio = "cambio_contexto";
            else if (completa && !tuvoCompleta) criterio = "primera";
            else if (recuperacionPendiente) criterio = "recuperacion";
            else if (completa && ultimoComparable.HasValue &&
                Math.Abs(valor - ultimoComparable.Value) >= configuracion.HisteresisPuntos)
                criterio = "cambio_valor";
            else if (completa && trazabilidad) criterio = "mantenimiento";
            else if (calidad == JalnevexTelemetryQuality.Unknown && !mismaDegradada)
                criterio = "cambio_contexto";
            else return null;

            // Criterion to use if the metadata turn out invalid: a repeated metadatos_invalidos
            // state reports a context change or maintenance, and a new one reports fallo.
            string criterioInvalido = calidadObservada == JalnevexTelemetryQuality.ReadError
                && causaObservada == "metadatos_invalidos"
                    ? (cambio ? "cambio_contexto" : "mantenimiento") : "fallo";
            ConstruccionObservacion construida = MetadatosObservacion.Construir(
                identidad, lectura, valor, calidad, criterio, causa, criterioInvalido);
            // Invalid metadata downgrade the candidate to a read error with its own cause;
            // exceptions from the incident callback are swallowed so reporting cannot stop
            // evaluation, and the same suppression and version rules as other read errors apply.
            if (construida.MetadatosInvalidos)
            {
                calidad = JalnevexTelemetryQuality.ReadError;
                causa = "metadatos_invalidos";
                valor = ValoresSenales.FallbackPorcentual;
                criterio = criterioInvalido;
                completa = false;
                mismaDegradada = calidadObservada == calidad && causaObservada == causa;
                try { incidencia("metadatos_invalidos"); } catch (Exception) { }
                if (mismaDegradada && !cambio && !trazabilidad) return null;
                if (!mismaDegradada || cambio) versionCompleta++;
            }
            // The start gate is checked again because a metadata downgrade may have turned a valid
            // complete reading into a read error; passing it marks the start as selected.
            if (InicioRedPendiente && !inicioSeleccionado)
            {
                if (!configuracion.EmitirSinMedicionValida &&
                    (!completa || calidad != JalnevexTelemetryQuality.Valid)) return null;
                inicioSeleccionado = true;
            }
            // Observed state is recorded as soon as a candidate is returned, before any admission;
            // CancelarSeleccionInicio clears it again while the NIC start is pending.
            calidadObservada = calidad;
            causaObservada = causa;
            // A complete reading that arrives with a reference restart was measured against the
            // old reference, so it carries the version from before the bump above; once admitted,
            // the next complete reading under the new reference becomes a recuperacion.
            long versionAdmitida = lectura.ReiniciaReferencia && completa
                ? versionCompleta - 1 : versionCompleta;
            // The flag after the cause is true for a new degraded state or any context change, and
            // the next flag marks only a complete valid value as comparable.
            return new CandidataObservacion(this, construida.Observacion, valor, calidad,
                criterio, causa, !mismaDegradada || cambio, versionAdmitida,
                completa && calidad == JalnevexTelemetryQuality.Valid, lectura.Instante.Monotonico);
        }

        /// <summary>
        /// Acts only while the NIC start is pending: it needs a comparable candidate or explicit
        /// permission, plus a reservation callback. It calls that callback before marking the
        /// publication as iniciada, so a throwing callback leaves the publication pending.
        /// </summary>
        internal void PrepararPublicacion(CandidataObservacion candidata)
        {
            if (!configuracion.Habilitada)
                throw new InvalidOperationException("La señal está desactivada; no permite nueva admisión.");
            if (!InicioRedPendiente) return;
            if (!candidata.Comparable && !configuracion.EmitirSinMedicionValida)
                throw new InvalidOperationException("No existe una primera válida ni permiso de publicación.");
            if (reservarInicio == null)
                throw new InvalidOperationException("Falta el propietario durable del inicio de publicación NIC.");
            reservarInicio();
            publicacionRed = "iniciada";
        }

        /// <summary>
        /// Undoes the start selection and forgets the observed state, so the next Evaluar faces the
        /// start gate and degradation checks again; it does nothing once publication has started.
        /// </summary>
        internal void CancelarSeleccionInicio()
        {
            if (!InicioRedPendiente) return;
            inicioSeleccionado = false;
            calidadObservada = null;
            causaObservada = null;
        }

        /// <summary>
        /// Rechecks a candidate against the admission state at call time. While the signal is
        /// enabled, special candidates always pass and comparable ones from an older version never
        /// do. A comparable one passes when no comparable value of the current version is admitted
        /// or when it moved by at least the hysteresis; anything else passes only after the
        /// traceability interval.
        /// </summary>
        internal bool SigueNecesaria(CandidataObservacion candidata)
        {
            if (candidata.Propietario != this)
                throw new ArgumentException("Candidata de otra señal.");
            if (!configuracion.Habilitada) return false;
            if (candidata.Especial) return true;
            if (candidata.Comparable && candidata.VersionCompleta != versionCompleta) return false;
            if (candidata.Comparable && (!tuvoCompleta || completaAdmitida != versionCompleta || !ultimoComparable.HasValue)) return true;
            if (candidata.Comparable &&
                Math.Abs(candidata.ValorContractual - ultimoComparable.Value) >= configuracion.HisteresisPuntos) return true;
            return ultimaAdmision.HasValue &&
                candidata.ObservadaEn - ultimaAdmision.Value >=
                    TimeSpan.FromSeconds(configuracion.TrazabilidadSegundos);
        }

        /// <summary>Acepta la candidata solo después de comprometer el almacén y la pendiente.</summary>
        public void ConfirmarAdmision(CandidataObservacion candidata, bool aceptada,
            TimeSpan admitidaEn)
        {
            // Only an accepted candidate changes state; admission times must be non-negative and
            // must never go backwards.
            if (candidata == null || candidata.Propietario != this)
                throw new ArgumentException("La candidata no pertenece a esta señal.");
            if (!aceptada) return;
            if (admitidaEn < TimeSpan.Zero ||
                (ultimaAdmision.HasValue && admitidaEn < ultimaAdmision.Value))
                throw new ArgumentOutOfRangeException(nameof(admitidaEn));
            ultimaAdmision = admitidaEn;
            // A non-comparable admission clears the last comparable value, so the next complete
            // reading is treated as recuperacion.
            if (candidata.Comparable)
            {
                ultimoComparable = candidata.ValorContractual;
                completaAdmitida = candidata.VersionCompleta;
                tuvoCompleta = true;
            }
            else ultimoComparable = null;
        }
    }
}

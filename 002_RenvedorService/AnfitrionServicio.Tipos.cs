using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using Renvedor.Contratos;

namespace Renvedor.Servicio
{
    /// <summary>Identidad y almacenamiento temporal del proceso del servicio.</summary>
    internal interface IEntornoServicio
    {
        SecurityIdentifier ComprobarPerfil();
        void PrepararTemporal();
    }

    /// <summary>Destino de los eventos del servicio.</summary>
    internal interface IEmisorEventos : IDisposable
    {
        void Emitir(EventoServicio evento);
    }

    /// <summary>Reloj del sistema: hora UTC y tiempo monotónico del contador de alto rendimiento.</summary>
    internal sealed class RelojSistema : IReloj
    {
        public DateTimeOffset AhoraUtc => DateTimeOffset.UtcNow;
        /// <summary>
        /// Converts Stopwatch ticks to TimeSpan ticks so the value is independent of the counter
        /// frequency. At a frequency of 10,000,000 the factor is 1.0. At 3,000,000 each counter
        /// tick is about 3.33 TimeSpan ticks. The value does not follow wall-clock changes.
        /// </summary>
        public TimeSpan TiempoMonotonico => TimeSpan.FromTicks(
            (long)(Stopwatch.GetTimestamp() * ((double)TimeSpan.TicksPerSecond / Stopwatch.Frequency)));
    }

    /// <summary>Último intento retenido en memoria de una señal externa propuesta o rechazada.</summary>
    internal sealed class EntradaExterna
    {
        internal SenalExterna Senal;
        internal string Sid;
        internal string[] Grupos;
        internal DateTimeOffset VistaEn;
        internal string Resultado;
        internal long Intentos;

        /// <summary>
        /// ultima_vez uses the round-trip "o" format so clients get an unambiguous ISO 8601 instant
        /// with offset.
        /// </summary>
        internal object Proyectar() => new Dictionary<string, object>
        {
            ["usuario_sid"] = Sid,
            ["grupos"] = Grupos.Cast<object>().ToArray(),
            ["ultima_vez"] = VistaEn.ToString("o"),
            ["resultado"] = Resultado,
            ["intentos"] = Intentos
        };
    }

    /// <summary>Estado de suspensión publicado por los avisos de energía y tomado por los recopiladores.</summary>
    internal sealed class BuzonEnergia
    {
        private readonly IReloj reloj;
        private readonly object puerta = new object();
        private bool suspendida;
        private long version;
        private TimeSpan? transicion;

        internal BuzonEnergia(IReloj reloj) => this.reloj = reloj ?? throw new ArgumentNullException(nameof(reloj));

        internal bool Suspendida { get { lock (puerta) return suspendida; } }
        internal long Version { get { lock (puerta) return version; } }

        /// <summary>Registra una transición; <paramref name="desde"/> es el instante estimado en que ocurrió.</summary>
        internal void Publicar(bool suspendida, TimeSpan? desde = null)
        {
            lock (puerta)
            {
                // Republishing the current state is a no-op, so Version only counts real changes
                // between suspended and active.
                if (this.suspendida == suspendida) return;
                this.suspendida = suspendida;
                version++;
                TimeSpan instante = desde ?? reloj.TiempoMonotonico;
                // Keeps the earliest transition not yet taken, even if a later publish carries an
                // older estimated instant. Publishing at 10 s and then with desde = 8 s leaves 8 s
                // pending.
                if (transicion == null || instante < transicion) transicion = instante;
            }
        }

        /// <summary>Devuelve el estado actual y la transición más antigua aún no tomada.</summary>
        internal bool Tomar(out TimeSpan? transicion)
        {
            lock (puerta)
            {
                transicion = this.transicion;
                // Taking consumes the pending transition. A second call returns null until the
                // next real change is published.
                this.transicion = null;
                return suspendida;
            }
        }
    }

    /// <summary>Un aviso de entrada o salida de espera moderna (S0) tal como se recibió.</summary>
    internal sealed class HechoEnergiaS0
    {
        internal bool Suspendida { get; }
        internal long? Registro { get; }
        internal DateTimeOffset? EventoUtc { get; }
        internal DateTimeOffset RecibidoUtc { get; }
        internal TimeSpan Referencia { get; }
        internal bool ReferenciaEstimada { get; }
        internal bool ReferenciaIncierta { get; }
        internal HechoEnergiaS0(bool suspendida, long? registro, DateTimeOffset? eventoUtc,
            DateTimeOffset recibidoUtc, TimeSpan referencia, bool estimada, bool incierta)
        {
            Suspendida = suspendida; Registro = registro; EventoUtc = eventoUtc; RecibidoUtc = recibidoUtc;
            Referencia = referencia; ReferenciaEstimada = estimada; ReferenciaIncierta = incierta;
        }
    }
}

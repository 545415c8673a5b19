using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.InteropServices;
using Renvedor.Contratos;

namespace Renvedor.Servicio
{
    /// <summary>
    /// Observa la entrada (506) y la salida (507) de la espera moderna S0 en el registro System
    /// (Microsoft-Windows-Kernel-Power). El aviso llega de forma asíncrona: la transición se sitúa
    /// en el instante del evento, estimado sobre el reloj monotónico, y es incierta si llega más
    /// tarde que el límite.
    /// </summary>
    internal sealed class ObservadorEnergiaS0 : IDisposable
    {
        /// <summary>
        /// An event received more than this long after its timestamp is uncertain, and its delay is
        /// capped at this value.
        /// </summary>
        internal static readonly TimeSpan LimiteAsincrono = TimeSpan.FromMinutes(2);
        private const string Consulta =
            "*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and (EventID=506 or EventID=507)]]";
        private readonly object puerta = new object();
        private readonly IReloj reloj;
        private readonly BuzonEnergia buzon;
        private readonly Action avisarDescubrimiento;
        private readonly Action<HechoEnergiaS0> observar;
        private readonly IDisposable vigilante;
        private string codigo;
        private int? codigoNativo;
        private long recibidos;
        private bool afectadas;
        private HechoEnergiaS0 ultimo;

        internal ObservadorEnergiaS0(IReloj reloj, BuzonEnergia buzon, Action avisarDescubrimiento,
            Action<HechoEnergiaS0> observar)
        {
            this.reloj = reloj; this.buzon = buzon;
            this.avisarDescubrimiento = avisarDescubrimiento; this.observar = observar;
            try
            {
                // If the System log cannot be subscribed, the observer stays usable, reporting
                // "available" false and keeping the HResult.
                var observador = new EventLogWatcher(new EventLogQuery("System", PathType.LogName, Consulta));
                vigilante = observador;
                observador.EventRecordWritten += Recibir;
                observador.Enabled = true;
            }
            catch (Exception error)
            {
                vigilante?.Dispose();
                vigilante = null;
                codigo = "energia_s0_no_disponible";
                codigoNativo = error.HResult;
            }
        }

        /// <summary>
        /// Runs on the event log's callback thread.
        /// </summary>
        private void Recibir(object origen, EventRecordWrittenEventArgs aviso)
        {
            using (EventRecord registro = aviso.EventRecord)
            {
                if (registro == null) return;
                TimeSpan ahora = reloj.TiempoMonotonico;
                DateTimeOffset recibido = reloj.AhoraUtc;
                DateTimeOffset? evento = registro.TimeCreated?.ToUniversalTime();
                // A missing timestamp, or one later than reception, counts as zero delay. Example:
                // an event at 10:00:00 received at 10:03:00 gives 3 min, which exceeds the limit.
                // The fact is then uncertain and its reference is monotonic now minus 2 min. A
                // missing timestamp is uncertain, with the reference at now.
                TimeSpan retraso = evento.HasValue && evento.Value < recibido ? recibido - evento.Value : TimeSpan.Zero;
                bool incierta = !evento.HasValue || retraso > LimiteAsincrono;
                if (incierta && retraso > LimiteAsincrono) retraso = LimiteAsincrono;
                var hecho = new HechoEnergiaS0(registro.Id == 506, registro.RecordId, evento, recibido,
                    ahora - retraso, evento.HasValue, incierta);
                // Only the counters change under the lock; the mailbox and the callbacks run
                // outside it.
                lock (puerta)
                {
                    recibidos++;
                    // Sticky: once any event arrives late or uncertain, this stays true for the
                    // life of the observer.
                    afectadas |= retraso > TimeSpan.Zero || incierta;
                    ultimo = hecho;
                }
                buzon.Publicar(hecho.Suspendida, hecho.Referencia);
                // Only the resume event (507) triggers rediscovery.
                if (!hecho.Suspendida) avisarDescubrimiento?.Invoke();
                observar?.Invoke(hecho);
            }
        }

        internal IDictionary<string, object> Consultar()
        {
            lock (puerta)
                return new Dictionary<string, object>
                {
                    ["available"] = vigilante != null,
                    ["code"] = codigo,
                    ["nativeCode"] = codigoNativo,
                    ["received"] = recibidos,
                    ["asynchronousAdmissionLimit"] = (long)LimiteAsincrono.TotalSeconds,
                    ["previousAdmissionsMayBeAffected"] = afectadas,
                    ["lastEvent"] = ultimo == null ? null : new Dictionary<string, object>
                    {
                        ["suspended"] = ultimo.Suspendida,
                        ["recordId"] = ultimo.Registro,
                        ["eventAtUtc"] = ultimo.EventoUtc?.ToString("o"),
                        ["receivedAtUtc"] = ultimo.RecibidoUtc.ToString("o"),
                        ["pendingReferenceEstimated"] = ultimo.ReferenciaEstimada,
                        ["uncertainPendingReference"] = ultimo.ReferenciaIncierta
                    }
                };
        }

        public void Dispose() => vigilante?.Dispose();
    }

    /// <summary>Avisos de llegada y retirada de interfaces de dispositivo (volúmenes, discos, NIC) por CM_Register_Notification.</summary>
    internal sealed class AvisosDispositivos : IDisposable
    {
        private const int CM_NOTIFY_FILTER_TYPE_DEVICEINTERFACE = 0;
        private const uint CM_NOTIFY_FILTER_FLAG_ALL_INTERFACE_CLASSES = 1;
        private const uint CR_SUCCESS = 0;
        private readonly Action alCambiar;
        /// <summary>
        /// The delegate is held in a field so it is not collected while native code holds its
        /// pointer.
        /// </summary>
        private readonly Retrollamada retrollamada;
        private IntPtr registro;
        private long recibidos;

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate uint Retrollamada(IntPtr notificacion, IntPtr contexto, int accion, IntPtr datos, int tamano);

        [StructLayout(LayoutKind.Sequential)]
        private struct Filtro
        {
            internal uint Tamano, Indicadores;
            internal int Tipo;
            internal uint Reservado;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 400)] internal byte[] Union;
        }

        [DllImport("cfgmgr32.dll")]
        private static extern uint CM_Register_Notification(ref Filtro filtro, IntPtr contexto,
            Retrollamada retrollamada, out IntPtr notificacion);

        [DllImport("cfgmgr32.dll")]
        private static extern uint CM_Unregister_Notification(IntPtr notificacion);

        internal AvisosDispositivos(Action alCambiar)
        {
            this.alCambiar = alCambiar ?? throw new ArgumentNullException(nameof(alCambiar));
            retrollamada = Recibir;
            // Tamano must equal the native structure size. With the all-interface-classes flag,
            // the zeroed union selects no particular class.
            var filtro = new Filtro
            {
                Tamano = (uint)Marshal.SizeOf(typeof(Filtro)),
                Indicadores = CM_NOTIFY_FILTER_FLAG_ALL_INTERFACE_CLASSES,
                Tipo = CM_NOTIFY_FILTER_TYPE_DEVICEINTERFACE,
                Union = new byte[400]
            };
            try
            {
                // A failure leaves a null handle and sets Codigo, and the object still disposes
                // without unregistering.
                uint resultado = CM_Register_Notification(ref filtro, IntPtr.Zero, retrollamada, out registro);
                if (resultado != CR_SUCCESS) { registro = IntPtr.Zero; Codigo = "avisos_dispositivos_no_disponibles"; }
            }
            catch (Exception) { registro = IntPtr.Zero; Codigo = "avisos_dispositivos_no_disponibles"; }
        }

        internal string Codigo { get; }
        internal long Recibidos => System.Threading.Interlocked.Read(ref recibidos);

        /// <summary>
        /// Called on a system thread for each arrival or removal of any interface. Handler
        /// exceptions are swallowed so none crosses back into native code, and success is always
        /// returned.
        /// </summary>
        private uint Recibir(IntPtr notificacion, IntPtr contexto, int accion, IntPtr datos, int tamano)
        {
            System.Threading.Interlocked.Increment(ref recibidos);
            try { alCambiar(); } catch (Exception) { }
            return CR_SUCCESS;
        }

        public void Dispose()
        {
            // Clearing the handle makes a second Dispose a no-op.
            if (registro != IntPtr.Zero) CM_Unregister_Notification(registro);
            registro = IntPtr.Zero;
        }
    }
}

/*
 * Declares the shared contract vocabulary: a contract version number, result and state
 * enumerations for connection, service function, individual signals and delivery, the resource
 * kind a signal is keyed by, a clock abstraction, and default timing limits in seconds and size
 * limits.
 */
using System;

namespace Renvedor.Contratos {
    public static class ContratoLocal { public const int Version = 1; }
    public enum ResultadoOperacion { Correcto, ErrorValidacion, Prohibido, Conflicto, NoDisponible, EnCurso, Fallido, ConfirmadoConIncidencia }
    public enum EstadoConexion { SinConfigurar, Conectando, Conectado, Reintentando, AutenticacionSuspendida, FalloControl, Detenido }
    public enum EstadoFuncional { ConfiguracionInvalida, Degradado, Inicializando, Operativo, SinSenalesActivas }
    public enum EstadoSenal { Inicializando, Valida, Parcial, Error, Ausente, Desactivada }
    public enum EstadoEntrega { Disponible, Reintentando, Pausada, BufferNoDisponible }
    /// <summary>
    /// CatalogoBasico.CrearIdentidad uses this kind to choose between no tag, a drive-letter tag
    /// and a network interface tag.
    /// </summary>
    public enum TipoRecursoSenal { Global, Unidad, Nic }
    /// <summary>
    /// Separates a UTC wall-clock timestamp from a monotonic elapsed-time value; the interface
    /// fixes only these two properties.
    /// </summary>
    public interface IReloj { DateTimeOffset AhoraUtc { get; } TimeSpan TiempoMonotonico { get; } }
    public static class PredeterminadosDdns {
        public const int ConsultaSegundos = 60, VigenciaSegundos = 75, SolicitudSegundos = 15, RecorridoSegundos = 60, DireccionesSegundos = 10, EstabilidadSegundos = 30, ReintentoPersistenciaSegundos = 5;
        public const int Pagina = 100, Concesiones = 10000, Politicas = 10000, BytesCatalogo = 8388608, BytesFichas = 8388608, Detalle = 256, MaximoLote = 200;
    }
}

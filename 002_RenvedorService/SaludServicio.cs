using Renvedor.Comunicacion;
using Renvedor.Contratos;
using Renvedor.Persistencia;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Renvedor.Servicio
{
    // Fotografía inmutable de la salud del servicio: estados, código de configuración y último diagnóstico.
    internal sealed class SaludServicio
    {
        /// <summary>
        /// Immutable. Changes produce a new instance.
        /// </summary>
        internal Guid Instancia { get; }
        internal EstadoFuncional Funcional { get; }
        internal EstadoConexion Conexion { get; }
        internal EstadoEntrega Entrega { get; }
        internal string CodigoConfiguracion { get; }
        internal string CodigoDiagnostico { get; }
        internal Guid? Epoca { get; }
        internal string Revision { get; }
        internal bool Inicializada { get; }
        internal bool Deteniendo { get; }
        internal int? CodigoSqlite { get; }
        internal int? CodigoExtendidoSqlite { get; }

        internal SaludServicio(Guid instancia, EstadoFuncional funcional, EstadoConexion conexion,
            EstadoEntrega entrega, string codigoConfiguracion, string codigoDiagnostico, Guid? epoca,
            string revision, bool inicializada, bool deteniendo, int? codigoSqlite = null,
            int? codigoExtendidoSqlite = null)
        {
            Instancia = instancia; Funcional = funcional; Conexion = conexion; Entrega = entrega;
            CodigoConfiguracion = codigoConfiguracion; CodigoDiagnostico = codigoDiagnostico;
            Epoca = epoca; Revision = revision; Inicializada = inicializada; Deteniendo = deteniendo;
            CodigoSqlite = codigoSqlite; CodigoExtendidoSqlite = codigoExtendidoSqlite;
        }

        /// <summary>
        /// Copies everything except the diagnostic code and deteniendo.
        /// </summary>
        internal SaludServicio ConDiagnostico(string codigo, bool deteniendo)
            => new SaludServicio(Instancia, Funcional, Conexion, Entrega, CodigoConfiguracion, codigo,
                Epoca, Revision, Inicializada, deteniendo, CodigoSqlite, CodigoExtendidoSqlite);
    }

    // Estado funcional por prioridad: configuración, incidencias, señales activas y su recopilación.
    internal static class PrioridadSalud
    {
        /// <summary>
        /// The checks run in priority order, and earlier results win. Example: 3 enabled, 1
        /// complete, 2 waiting gives Inicializando. With 1 waiting it gives Degradado. With waiting
        /// null it gives Inicializando.
        /// </summary>
        internal static EstadoFuncional Calcular(bool configurada, bool hayIncidencia, int habilitadas,
            int completadas, int? esperando)
        {
            if (!configurada) return EstadoFuncional.ConfiguracionInvalida;
            if (hayIncidencia) return EstadoFuncional.Degradado;
            if (habilitadas == 0) return EstadoFuncional.SinSenalesActivas;
            if (completadas >= habilitadas) return EstadoFuncional.Operativo;
            // Sin filas confirmadas, o con señales aún llenando su ventana, se inicializa; el resto
            // (habilitadas que no completan ni esperan) degrada.
            if (esperando == null || completadas + esperando.Value >= habilitadas)
                return EstadoFuncional.Inicializando;
            return EstadoFuncional.Degradado;
        }
    }

    // Resumen de la recopilación confirmada para la salud del informe de estado.
    internal sealed class SaludPaquete
    {
        internal IncidenciasSalud Incidencias { get; } = new IncidenciasSalud();
        internal int ExternasConfiguradas { get; private set; }
        internal bool Disponible { get; private set; }
        internal int Habilitadas { get; private set; }
        internal int Completadas { get; private set; }
        internal int? Esperando { get; private set; }

        /// <summary>
        /// A null configuration gives zeros and Disponible false. A missing or non-list
        /// senales_externas counts as 0 external signals.
        /// </summary>
        internal static SaludPaquete Calcular(ConfiguracionPersistida configuracion,
            IReadOnlyDictionary<IdentidadSenal, IReadOnlyDictionary<string, object>> confirmados)
        {
            var salida = new SaludPaquete();
            if (configuracion == null) return salida;
            if (JsonEstricto.Leer(System.Text.Encoding.UTF8.GetBytes(configuracion.ConfiguracionGlobalJson))
                    is Dictionary<string, object> global
                && global.TryGetValue("senales_externas", out object externas) && externas is IList lista)
                salida.ExternasConfiguradas = lista.Count;
            var habilitados = configuracion.Ajustes.Where(a => a.Configuracion.Habilitada).ToArray();
            salida.Habilitadas = habilitados.Length;
            // With no confirmed rows, Disponible stays false and Esperando stays null, which
            // PrioridadSalud treats as initialising.
            if (confirmados == null) return salida;
            salida.Disponible = true;
            int esperando = 0;
            foreach (AjustePersistido ajuste in habilitados)
            {
                // An enabled signal with no confirmed row counts as waiting.
                if (!confirmados.TryGetValue(ajuste.Identidad, out var fila)) { esperando++; continue; }
                // completa_observada counts as complete even when an error is also active. The
                // error is still recorded below.
                if (fila.TryGetValue("completa_observada", out object completa) && Equals(completa, true))
                    salida.Completadas++;
                else if (fila.TryGetValue("estado", out object estado)
                    && (Equals(estado, "inicializando") || Equals(estado, "parcial")))
                    esperando++;
                if (fila.TryGetValue("error_activo", out object error) && error is string codigo)
                {
                    // Whether an error is a warning or a failure depends on the resource type of
                    // the signal in the catalogue.
                    if (IncidenciasSalud.EsAdvertencia(CatalogoBasico.Obtener(ajuste.Identidad.Clave).TipoRecurso, codigo))
                        salida.Incidencias.Advertir(codigo);
                    else salida.Incidencias.Fallar(codigo);
                }
            }
            salida.Esperando = esperando;
            return salida;
        }
    }
}

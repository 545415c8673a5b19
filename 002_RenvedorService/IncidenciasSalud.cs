using Renvedor.Contratos;
using Renvedor.Persistencia;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvedor.Servicio
{
    // Incidencias con códigos estables y acotados para el informe de salud, con la
    // clasificación entre fallo y advertencia de los recursos de almacenamiento y de red.
    internal sealed class IncidenciasSalud
    {
        const int LimiteCodigos = 32;
        readonly SortedSet<string> fallos = new SortedSet<string>(StringComparer.Ordinal);
        readonly SortedSet<string> advertencias = new SortedSet<string>(StringComparer.Ordinal);
        bool truncado;

        /// <summary>
        /// Ordinal-smallest failure code, or null when there is none.
        /// </summary>
        internal string Codigo { get { return fallos.FirstOrDefault(); } }
        internal string Advertencia { get { return advertencias.FirstOrDefault(); } }

        internal void Fallar(string codigo) { Agregar(fallos, codigo); }
        internal void Advertir(string codigo) { Agregar(advertencias, codigo); }

        void Agregar(SortedSet<string> destino, string codigo)
        {
            // Null codes are ignored and repeats collapse.
            if (codigo == null) return;
            destino.Add(codigo);
            // Past 32 codes the ordinal-greatest is dropped, so each set keeps the 32 smallest
            // codes and truncado records the loss.
            if (destino.Count > LimiteCodigos) { destino.Remove(destino.Max); truncado = true; }
        }

        /// <summary>
        /// Merging goes through Agregar, so the cap applies to the union and an earlier truncation
        /// carries over.
        /// </summary>
        internal void Incorporar(IncidenciasSalud otra)
        {
            foreach (var c in otra.fallos) Fallar(c);
            foreach (var c in otra.advertencias) Advertir(c);
            truncado |= otra.truncado;
        }

        internal Dictionary<string, object> Consultar()
        {
            return new Dictionary<string, object> {
                { "degradationCodes", fallos.ToArray() },
                { "warningCodes", advertencias.ToArray() },
                { "truncated", truncado }
            };
        }

        // Un recurso ausente o con el medio aún no listo es una advertencia; en un adaptador
        // también lo son el enlace o la interfaz desconectados y la capacidad desconocida, y
        // en los demás tipos una topología no soportada.
        internal static bool EsAdvertencia(TipoRecursoSenal tipo, string codigo)
        {
            // For Global, every code counts as a failure.
            if (tipo == TipoRecursoSenal.Global) return false;
            if (codigo == "recurso_ausente" || codigo == "medio_no_listo") return true;
            if (tipo == TipoRecursoSenal.Nic)
                return codigo == "enlace_desconectado" || codigo == "interfaz_desconectada" || codigo == "capacidad_desconocida";
            return codigo == "topologia_no_soportada";
        }

        // Qué recursos habilitados están degradados o advertidos según el último inventario.
        internal static IncidenciasSalud Inventario(ConfiguracionPersistida configuracion, VistaInventario inventario)
        {
            var salida = new IncidenciasSalud();
            if (inventario == null) return salida;
            var habilitados = new HashSet<TipoRecursoSenal>();
            if (configuracion != null)
                foreach (var ajuste in configuracion.Ajustes)
                {
                    if (!ajuste.Configuracion.Habilitada) continue;
                    var tipo = CatalogoBasico.Obtener(ajuste.Identidad.Clave).TipoRecurso;
                    // Global adjustments neither report an incident nor count as an enabled type.
                    if (tipo == TipoRecursoSenal.Global) continue;
                    habilitados.Add(tipo);
                    RecursoInventariado r;
                    if (!inventario.Recursos.TryGetValue(VistaInventario.Clave(tipo, ajuste.NombreOriginal), out r)) continue;
                    var codigo = r.Codigo;
                    // A resource missing from the inventory, or still pending, produces no
                    // incident.
                    if (codigo == null || codigo == "inventario_pendiente") continue;
                    if (EsAdvertencia(tipo, codigo)) { salida.Advertir(codigo); continue; }
                    // Sin identidad nativa, la falta de identidad solo se advierte.
                    if ((codigo == "identidad_nic_no_disponible" || codigo == "identidad_volumen_no_disponible") && r.Recurso.IdentidadNativa.Length == 0)
                        { salida.Advertir(codigo); continue; }
                    salida.Fallar(codigo);
                }
            // El descubrimiento puede haber fallado para un tipo de recurso que no está
            // habilitado: en ese caso solo se advierte.
            foreach (var codigo in new[] { inventario.CodigoUnidades, inventario.CodigoNics, inventario.Codigo })
            {
                // Conflicting identity is never reported from these codes, and a missing NIC
                // identity here only warns.
                if (codigo == null || codigo == "identidad_conflictiva") continue;
                if (codigo == "identidad_nic_no_disponible") { salida.Advertir(codigo); continue; }
                // With no configuration no type is enabled, so every discovery failure only warns.
                if ((codigo == "descubrimiento_unidades_fallido" && !habilitados.Contains(TipoRecursoSenal.Unidad))
                    || (codigo == "descubrimiento_nics_fallido" && !habilitados.Contains(TipoRecursoSenal.Nic))) { salida.Advertir(codigo); continue; }
                salida.Fallar(codigo);
            }
            return salida;
        }
    }
}

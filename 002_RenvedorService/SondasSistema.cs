/*
 * Defines the contracts between collectors and their measurement sources: error types that carry a
 * contract code and an optional Windows error code, and source interfaces for CPU, disk activity,
 * network, RAM, space and resource discovery. Sample structs pair native data with the instant it
 * was taken. The inventory types validate and normalize each discovered resource in
 * RecursoDescubierto, add a state in RecursoInventariado, and freeze a set of them in
 * VistaInventario under keys built by Clave.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Renvedor.Comunicacion;
using Renvedor.Contratos;
using Renvedor.Medicion;
using Renvedor.Persistencia;

namespace Renvedor.Servicio
{
    /// <summary>
    /// Codigo is the contract error code, CodigoWindows holds a native error number when there is
    /// one, and the detail becomes the exception message.
    /// </summary>
    internal sealed class ErrorFuenteActividad : Exception
    {
        internal string Codigo { get; }
        internal long? CodigoWindows { get; }

        internal ErrorFuenteActividad(
            string codigo, string detalle, long? codigoWindows = null) : base(detalle)
        {
            Codigo = codigo;
            CodigoWindows = codigoWindows;
        }
    }

    internal sealed class AsociacionActividad
    {
        internal uint Disco { get; }
        internal string Recurso { get; }
        internal Guid Consulta { get; }

        /// <summary>
        /// Consulta is Guid.Empty when no query identifier is given.
        /// </summary>
        internal AsociacionActividad(uint disco, string recurso, Guid consulta = default)
        {
            Disco = disco;
            Recurso = recurso;
            Consulta = consulta;
        }
    }

    internal interface IFuenteCpu : IDisposable
    {
        TopologiaCpu LeerTopologia();
        MuestraCpu Capturar();
        CalculoIntervalo Calcular(MuestraCpu anterior, MuestraCpu actual);
    }

    /// <summary>
    /// Keeps the native CPU sample together with its type, query identifier and measurement
    /// instant, so two samples can be passed to Calcular.
    /// </summary>
    internal struct MuestraCpu
    {
        internal NativasCpu.Muestra Datos;
        internal uint Tipo;
        internal Guid Consulta;
        internal InstanteMedicion Instante;
    }

    internal interface IFuenteActividad : IDisposable
    {
        string VersionTopologia { get; }
        void IniciarCiclo(IEnumerable<string> unidades, bool forzar);
        AsociacionActividad Resolver(string unidad);
        MuestraActividad Capturar(uint disco);
        CalculoIntervalo Calcular(MuestraActividad anterior, MuestraActividad actual);
    }

    internal struct MuestraActividad
    {
        internal ContadorActividad.Muestra Datos;
        internal uint Tipo;
        internal uint Disco;
        internal Guid Consulta;
        internal InstanteMedicion Instante;
    }

    internal interface IFuenteRed
    {
        void IniciarCiclo();
        MuestraNic Leer(string identidadNativa);
    }

    internal struct MuestraNic
    {
        internal NativasRed.Fila Datos;
        internal InstanteMedicion Instante;
    }

    internal interface IFuenteRam
    {
        MuestraVentana<LecturaRam> Capturar();
    }

    internal sealed class ErrorFuenteRam : Exception
    {
        internal string Codigo { get; }
        internal long? CodigoWindows { get; }

        internal ErrorFuenteRam(string codigo, string detalle, long? codigoWindows = null) : base(detalle)
        {
            Codigo = codigo;
            CodigoWindows = codigoWindows;
        }
    }

    /// <summary>Capacidad total y bytes libres del volumen de una unidad; falla con Win32Exception.</summary>
    internal interface IFuenteEspacio
    {
        (ulong Total, ulong Libre) Leer(string unidad);
    }

    internal interface IOrigenDescubrimiento
    {
        IReadOnlyList<RecursoDescubierto> LeerUnidades();
        IReadOnlyList<RecursoDescubierto> LeerNics();
    }

    /// <summary>Identidades nativas de NIC conocidas que siguen presentes pero sin GUID legible.</summary>
    internal interface IIncidenciasDescubrimiento
    {
        IReadOnlyList<string> NicsSinIdentidad { get; }
    }

    internal sealed class RecursoDescubierto
    {
        internal TipoRecursoSenal Tipo { get; }
        internal string Nombre { get; }
        internal string IdentidadNativa { get; }
        internal string ContextoJson { get; }
        internal string Codigo { get; }

        internal RecursoDescubierto(
            TipoRecursoSenal tipo,
            string nombre,
            string identidadNativa,
            Dictionary<string, object> contexto,
            string codigo = null)
        {
            // Rejects the Global type, a null native identity and an identity longer than 1024
            // characters before any property is set.
            if (tipo == TipoRecursoSenal.Global ||
                identidadNativa == null ||
                identidadNativa.Length > 1024)
            {
                throw new ArgumentException("Recurso de inventario inválido.");
            }
            Tipo = tipo;
            // Unidad names go through unit normalization; every other type, not only NICs, goes
            // through NIC alias normalization.
            Nombre = tipo == TipoRecursoSenal.Unidad
                ? TextoContractual.NormalizarUnidad(nombre)
                : TextoContractual.NormalizarAliasNic(nombre);
            IdentidadNativa = identidadNativa;
            // The context is serialized by JsonEstricto to UTF-8 and kept as a string. The 8192
            // limit below counts the UTF-16 characters of that string, and throwing there means
            // the object is never returned.
            ContextoJson = System.Text.Encoding.UTF8.GetString(
                JsonEstricto.Escribir(contexto));
            Codigo = codigo;
            if (ContextoJson.Length > 8192)
                throw new ArgumentException("Contexto local excesivo.");
        }
    }

    /// <summary>
    /// Pairs a discovered resource with its inventory state and an optional code.
    /// </summary>
    internal sealed class RecursoInventariado
    {
        internal RecursoDescubierto Recurso { get; }
        internal string Estado { get; }
        internal string Codigo { get; }

        internal RecursoInventariado(
            RecursoDescubierto recurso, string estado, string codigo = null)
        {
            Recurso = recurso;
            Estado = estado;
            Codigo = codigo;
        }
    }

    internal sealed class VistaInventario
    {
        internal string Version { get; }
        internal string Codigo { get; }
        internal IReadOnlyDictionary<string, RecursoInventariado> Recursos { get; }
        internal string CodigoUnidades { get; }
        internal string CodigoNics { get; }
        internal long Barridos { get; }

        internal VistaInventario(
            string version,
            string codigo,
            IDictionary<string, RecursoInventariado> recursos,
            long barridos,
            string codigoUnidades = null,
            string codigoNics = null)
        {
            Version = version;
            Codigo = codigo;
            // The map is copied into a new ordinal-keyed dictionary and wrapped read-only, so
            // later changes to the caller's dictionary do not reach the view.
            Recursos = new ReadOnlyDictionary<string, RecursoInventariado>(
                new Dictionary<string, RecursoInventariado>(recursos, StringComparer.Ordinal));
            Barridos = barridos;
            CodigoUnidades = codigoUnidades;
            CodigoNics = codigoNics;
        }

        /// <summary>
        /// Joins the enum's numeric value and the name with a colon, using invariant culture.
        /// Example: a type whose value is 2 with the name "C:" gives "2:C:".
        /// </summary>
        internal static string Clave(TipoRecursoSenal tipo, string nombre)
        {
            return ((int)tipo).ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ":" + nombre;
        }
    }
}

/*
 * Maps drive units to physical disks and keeps one activity counter per disk, which it uses to
 * take samples and compute the value for the interval between two of them. IniciarCiclo must run
 * first in each cycle. It always clears the sample cache. It rebuilds the unit map, per-unit
 * errors and counters when forzar is set, the unit set changed, or 30 seconds have passed.
 * Resolver, Capturar and Calcular only read that state. Windows and counter failures become
 * ErrorFuenteActividad objects, stored per unit so that Resolver rethrows them for the rest of the
 * cycle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Renvedor.Contratos;
using Renvedor.Medicion;

namespace Renvedor.Servicio;

internal sealed class FuenteActividadWindows : IFuenteActividad, IDisposable
{
    private readonly IReloj reloj;
    /// <summary>
    /// Optional hook that receives both samples, the computed value and the counter's own reading
    /// of the last interval, or null when that reading fails.
    /// </summary>
    private readonly Action<MuestraActividad, MuestraActividad, decimal, decimal?> observarCalculo;
    private readonly Dictionary<string, AsociacionActividad> asociaciones = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ErrorFuenteActividad> errores = new(StringComparer.Ordinal);
    private readonly Dictionary<uint, ContadorActividad> contadores = new();
    /// <summary>
    /// Per-cycle cache, so a disk sampled twice in one cycle returns the same sample.
    /// </summary>
    private readonly Dictionary<uint, MuestraActividad> capturas = new();
    private TimeSpan proximaTopologia;
    private string letras;
    public string VersionTopologia { get; private set; }

    internal FuenteActividadWindows(IReloj reloj, Action<MuestraActividad, MuestraActividad, decimal, decimal?> observarCalculo = null)
    { this.reloj = reloj ?? throw new ArgumentNullException("reloj"); this.observarCalculo = observarCalculo; }

    public void IniciarCiclo(IEnumerable<string> unidades, bool forzar)
    {
        capturas.Clear();
        // Deduplicating and sorting makes the key independent of order: {"D:","C:","C:"} gives
        // "C:|D:".
        string[] resueltas = unidades.Distinct(StringComparer.Ordinal).OrderBy(u => u, StringComparer.Ordinal).ToArray();
        string completas = String.Join("|", resueltas);
        if (!forzar && completas == letras && reloj.TiempoMonotonico < proximaTopologia)
            return;
        letras = completas;
        Guid generacion = Guid.NewGuid();
        // A new version string is set on every rebuild, even when the resulting map is unchanged.
        VersionTopologia = generacion.ToString("D");
        proximaTopologia = reloj.TiempoMonotonico + TimeSpan.FromSeconds(30);
        asociaciones.Clear(); errores.Clear();
        // Only Win32Exception and ErrorFuenteActividad are recorded per unit. Any other exception
        // leaves IniciarCiclo with the rebuild half done.
        foreach (string unidad in resueltas)
            try { asociaciones.Add(unidad, AsociacionVolumen.Resolver(unidad)); } catch (Exception error) when (error is Win32Exception || error is ErrorFuenteActividad) { errores[unidad] = Traducir(error); }

        HashSet<uint> usados = new();
        // One counter per distinct disk, even when several units share that disk.
        foreach (uint disco in asociaciones.Values.Select(a => a.Disco).Distinct())
        {
            ContadorActividad nuevo = null;
            try
            {
                nuevo = new ContadorActividad(disco);
                // A counter with the same Ruta is kept, so its Generacion and any samples tied to
                // it stay valid, and the fresh one is disposed. Setting nuevo to null in both
                // branches stops the finally block from disposing a counter that is now stored.
                if (contadores.TryGetValue(disco, out ContadorActividad anterior) && anterior.Ruta == nuevo.Ruta) { nuevo.Dispose(); nuevo = null; }
                else { anterior?.Dispose(); contadores[disco] = nuevo; nuevo = null; }
                usados.Add(disco);
            }
            catch (InvalidOperationException e)
            {
                // A counter that cannot be created marks every unit on that disk. The disk is also
                // left out of usados, so its older counter is disposed below.
                foreach (string unidad in asociaciones.Where(p => p.Value.Disco == disco).Select(p => p.Key))
                    errores[unidad] = Traducir(e);
            }
            finally { nuevo?.Dispose(); }
        }
        // ToArray snapshots the keys because the loop removes entries from the dictionary.
        foreach (uint sobrante in contadores.Keys.Where(d => !usados.Contains(d)).ToArray())
        { contadores[sobrante].Dispose(); contadores.Remove(sobrante); }
    }

    public AsociacionActividad Resolver(string unidad)
    {
        // The error stored during IniciarCiclo is thrown again as the same instance.
        if (errores.TryGetValue(unidad, out ErrorFuenteActividad error)) throw error;
        AsociacionActividad asociacion;
        if (!asociaciones.TryGetValue(unidad, out asociacion)) throw new ErrorFuenteActividad("recurso_ausente", "La unidad no tiene una asociación activa.");
        ContadorActividad contador;
        if (!contadores.TryGetValue(asociacion.Disco, out contador)) throw new ErrorFuenteActividad("contador_no_disponible", "No existe un contador activo para la asociación.");
        // The result carries the current counter's Generacion, so samples can later be matched to
        // the counter that produced them.
        return new AsociacionActividad(asociacion.Disco, asociacion.Recurso, contador.Generacion);
    }

    public MuestraActividad Capturar(uint disco)
    {
        MuestraActividad existente;
        if (capturas.TryGetValue(disco, out existente)) return existente;
        ContadorActividad contador;
        // A disk with no counter fails here. This includes a disk whose counter could not be
        // created during IniciarCiclo.
        if (!contadores.TryGetValue(disco, out contador)) throw new ErrorFuenteActividad("contador_no_disponible", "No existe un contador utilizable para el dispositivo.");
        try
        {
            uint tipo;
            ContadorActividad.Muestra datos = contador.Capturar(out tipo);
            var salida = new MuestraActividad { Datos = datos, Tipo = tipo, Disco = disco, Consulta = contador.Generacion, Instante = InstanteMedicion.Tomar(reloj) };
            capturas.Add(disco, salida); return salida;
        }
        catch (InvalidOperationException despues) { throw Traducir(despues); }
    }

    public CalculoIntervalo Calcular(MuestraActividad anterior, MuestraActividad actual)
    {
        // Returns null instead of throwing when the samples differ in disk, counter generation or
        // counter type, or when the counter has been replaced since they were taken.
        if (anterior.Disco != actual.Disco || anterior.Consulta != actual.Consulta || anterior.Tipo != actual.Tipo || !contadores.TryGetValue(actual.Disco, out ContadorActividad contador) || contador.Generacion != actual.Consulta)
            return null;
        try
        {
            decimal valor = contador.Calcular(anterior.Datos, actual.Datos);
            if (observarCalculo != null)
            {
                decimal? referencia = null;
                // A failed reference reading is ignored, and the computed value is still returned.
                try { referencia = contador.ReferenciaUltimoIntervalo(); } catch (InvalidOperationException) { }
                observarCalculo(anterior, actual, valor, referencia);
            }
            return new CalculoIntervalo(valor);
        }
        catch (Exception error) when (error is InvalidOperationException || error is OverflowException) { return null; }
    }

    private static ErrorFuenteActividad Traducir(Exception error)
    {
        if (error is ErrorFuenteActividad contractual) return contractual;
        if (error is Win32Exception nativo)
        {
            int codigo = nativo.NativeErrorCode;
            // Native codes are sorted into four classes; any code not listed falls back to
            // lectura_fallida.
            string clase = codigo == 21 ? "medio_no_listo" :
                codigo == 5 ? "acceso_denegado" :
                codigo == 2 || codigo == 3 || codigo == 15 || codigo == 1167 ? "recurso_ausente" : "lectura_fallida";
            return new ErrorFuenteActividad(clase, "Windows no pudo resolver el dispositivo de la unidad.", codigo);
        }
        // Other exceptions are classified by message prefix. Any PDH code stored under
        // "codigo_pdh" in the exception's Data is passed on.
        string tecnico = error.Message.StartsWith("topologia_no_soportada", StringComparison.Ordinal) ? "topologia_no_soportada" :
            error.Message.StartsWith("lectura_inconsistente", StringComparison.Ordinal) ? "lectura_inconsistente" : "contador_no_disponible";
        long? hresult = error.Data.Contains("codigo_pdh") ? Convert.ToInt64(error.Data["codigo_pdh"]) : default(long?);
        return new ErrorFuenteActividad(tecnico, "El proveedor PDH no ofrece un contador unívoco y válido para este dispositivo.", hresult);
    }
    public void Dispose()
    {
        // The finally block empties all maps even if disposing one counter throws.
        try { foreach (ContadorActividad contador in contadores.Values) contador.Dispose(); }
        finally { contadores.Clear(); capturas.Clear(); asociaciones.Clear(); errores.Clear(); }
    }
}

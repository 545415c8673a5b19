/*
 * Reads statistics rows for network interfaces named by GUID strings. It keeps a map from GUID to
 * local interface index across cycles. IniciarCiclo clears each cycle's samples and errors and
 * allows one full inventory per cycle. Within a cycle, Leer returns the stored sample or rethrows
 * the stored error for an identity it has already seen. A stale index is detected by a GUID
 * mismatch, which triggers at most one rebuild of the map from the inventory per cycle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Renvedor.Contratos;
using Renvedor.Medicion;

namespace Renvedor.Servicio;

internal sealed class ErrorFuenteRed : Exception
{
    internal string Codigo { get; }
    internal long? CodigoWindows { get; }
    internal ErrorFuenteRed(string codigo, string detalle, long? codigoWindows = null) : base(detalle)
    { Codigo = codigo; CodigoWindows = codigoWindows; }
}

internal sealed class FuenteRedWindows : IFuenteRed
{
    private readonly IReloj reloj;
    private readonly Action<MuestraNic> observar;
    /// <summary>
    /// GUID to local interface index; this map survives IniciarCiclo.
    /// </summary>
    private readonly Dictionary<Guid, ulong> asociaciones = new();
    private readonly Dictionary<string, MuestraNic> muestras = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ErrorFuenteRed> errores = new(StringComparer.Ordinal);
    /// <summary>
    /// Limits the full inventory to one read per cycle.
    /// </summary>
    private bool tablaLeida;
    internal FuenteRedWindows(IReloj reloj, Action<MuestraNic> observar = null)
    { this.reloj = reloj ?? throw new ArgumentNullException("reloj"); this.observar = observar; }
    public void IniciarCiclo() { muestras.Clear(); errores.Clear(); tablaLeida = false; }
    public MuestraNic Leer(string identidadNativa)
    {
        MuestraNic existente; if (muestras.TryGetValue(identidadNativa, out existente)) return existente;
        ErrorFuenteRed previo; if (errores.TryGetValue(identidadNativa, out previo)) throw previo;
        try
        {
            Guid identidad;
            if (!Guid.TryParse(identidadNativa, out identidad) || identidad == Guid.Empty)
                throw new ErrorFuenteRed("lectura_inconsistente", "La NIC no tiene un GUID nativo utilizable.");
            NativasRed.Fila fila = default;
            ulong local;
            if (asociaciones.TryGetValue(identidad, out local))
            {
                // If reading the cached index fails, the entry is dropped and fila keeps its
                // default Guid.Empty. That never equals the parsed identity, so the fallback below
                // runs.
                try { fila = NativasRed.Leer(local); }
                catch (Win32Exception) { asociaciones.Remove(identidad); }
            }
            // A mismatch means there was no cached index, the read failed, or the index now
            // belongs to another interface.
            if (fila.Identificador != identidad)
            {
                if (!tablaLeida)
                {
                    tablaLeida = true;
                    // The map is rebuilt only from rows that pass EsNic. tablaLeida is set first,
                    // so a duplicate GUID that throws here is not retried in this cycle.
                    asociaciones.Clear();
                    foreach (NativasRed.Fila visible in NativasRed.Inventariar().Where(NativasRed.EsNic))
                    {
                        if (asociaciones.ContainsKey(visible.Identificador))
                            throw new ErrorFuenteRed("lectura_inconsistente", "Windows devuelve más de una interfaz con el mismo GUID.");
                        asociaciones.Add(visible.Identificador, visible.IdentificadorLocal);
                    }
                }
                // If the inventory was already read this cycle, a missing GUID fails without
                // another read.
                if (!asociaciones.TryGetValue(identidad, out local))
                    throw new ErrorFuenteRed("recurso_ausente", "La interfaz conocida ya no está presente en Windows.");
                fila = NativasRed.Leer(local);
            }
            // Both the cached path and the inventory path must pass this final check.
            if (fila.Identificador != identidad || fila.IdentificadorLocal == 0 || !NativasRed.EsNic(fila))
                throw new ErrorFuenteRed("lectura_inconsistente", "La consulta no corresponde a la NIC esperada.");
            MuestraNic salida = new MuestraNic { Datos = fila, Instante = InstanteMedicion.Tomar(reloj) };
            muestras.Add(identidadNativa, salida);
            // The observer sees only fresh reads, not repeats served from the cache.
            observar?.Invoke(salida);
            return salida;
        }
        catch (Win32Exception nativo)
        {
            // 5 is classed acceso_denegado, 2 and 1168 recurso_ausente, and any other code
            // lectura_fallida.
            ErrorFuenteRed traducido = new ErrorFuenteRed(nativo.NativeErrorCode == 5 ? "acceso_denegado" :
                nativo.NativeErrorCode == 2 || nativo.NativeErrorCode == 1168 ? "recurso_ausente" : "lectura_fallida",
                "Windows no pudo leer la interfaz de red.", nativo.NativeErrorCode);
            // Storing the error makes a repeat read of this identity in the same cycle rethrow it
            // without calling Windows.
            errores[identidadNativa] = traducido; throw traducido;
        }
        catch (ErrorFuenteRed conocido)
        { errores[identidadNativa] = conocido; throw; }
        catch (InvalidOperationException)
        {
            ErrorFuenteRed traducido = new ErrorFuenteRed("lectura_inconsistente", "La tabla nativa no permite identificar la interfaz de forma coherente.");
            errores[identidadNativa] = traducido; throw traducido;
        }
    }
}

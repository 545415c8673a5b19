/*
 * Reads total processor time through a single PDH query that opens on the first capture and lasts
 * until Dispose or a failed capture. Each opening gets a new generation Guid that is stamped on
 * samples. Calcular rejects any pair not from the current generation, so samples taken before and
 * after a reopen are never combined. ErrorFuenteCpu carries a class code and, when known, the
 * Windows or PDH code.
 */
using System;
using System.ComponentModel;
using Renvedor.Contratos;
using Renvedor.Medicion;

namespace Renvedor.Servicio;

internal sealed class ErrorFuenteCpu : Exception
{
    internal string Codigo { get; }
    internal long? CodigoWindows { get; }

    internal ErrorFuenteCpu(string codigo, string detalle, long? codigoWindows = null) : base(detalle)
    {
        Codigo = codigo;
        CodigoWindows = codigoWindows;
    }
}

internal sealed class FuenteCpuWindows : IFuenteCpu, IDisposable
{
    /// <summary>
    /// The counter is added with PdhAddEnglishCounterW, so this English path is used whatever the
    /// system language.
    /// </summary>
    internal const string Ruta = @"\Processor Information(_Total)\% Processor Time";
    private readonly IReloj reloj;
    private readonly Action<MuestraCpu, MuestraCpu, decimal, decimal?> observarCalculo;
    private IntPtr consulta;
    private IntPtr contador;
    private Guid generacion;

    internal FuenteCpuWindows(IReloj reloj, Action<MuestraCpu, MuestraCpu, decimal, decimal?> observarCalculo = null)
    { this.reloj = reloj ?? throw new ArgumentNullException("reloj"); this.observarCalculo = observarCalculo; }

    public TopologiaCpu LeerTopologia()
    {
        try { return TopologiaCpu.Leer(); }
        catch (Win32Exception error) { throw new ErrorFuenteCpu(error.NativeErrorCode == 5 ? "acceso_denegado" : "lectura_fallida", "Windows no pudo leer la topología CPU.", error.NativeErrorCode); }
        catch (InvalidOperationException) { throw new ErrorFuenteCpu("topologia_no_soportada", "Windows devuelve una topología CPU incoherente."); }
    }

    public MuestraCpu Capturar()
    {
        uint tipo; NativasCpu.Muestra muestra;
        try
        {
            if (consulta == IntPtr.Zero)
            {
                Exigir(NativasCpu.PdhOpenQueryW(IntPtr.Zero, UIntPtr.Zero, out consulta));
                Exigir(NativasCpu.PdhAddEnglishCounterW(consulta, Ruta, UIntPtr.Zero, out contador));
                generacion = Guid.NewGuid();
            }
            Exigir(NativasCpu.PdhCollectQueryData(consulta));
            Exigir(NativasCpu.PdhGetRawCounterValue(contador, out tipo, out muestra));
            ExigirEstado(muestra.Estado);
            return new MuestraCpu { Datos = muestra, Tipo = tipo, Consulta = generacion, Instante = InstanteMedicion.Tomar(reloj) };
        }
        catch (ErrorFuenteCpu) { Dispose(); throw; }
    }

    public CalculoIntervalo Calcular(MuestraCpu anterior, MuestraCpu actual)
    {
        // Status values 0 and 1 are accepted; anything higher throws.
        ExigirEstado(anterior.Datos.Estado); ExigirEstado(actual.Datos.Estado);
        if (consulta == IntPtr.Zero || anterior.Consulta != generacion || actual.Consulta != generacion || anterior.Tipo != actual.Tipo)
            throw new ErrorFuenteCpu("contador_reiniciado", "Los extremos CPU pertenecen a consultas o tipos distintos.");
        // The first accumulator may stay equal, but the second must strictly increase; two samples
        // with equal second values define no interval and are rejected.
        if (actual.Datos.Primero < anterior.Datos.Primero || actual.Datos.Segundo <= anterior.Datos.Segundo)
            throw new ErrorFuenteCpu("contador_reiniciado", "Los acumuladores CPU han retrocedido o no definen un intervalo.");
        // The current sample is passed first and the earlier one second. The same format flags are
        // used for the reference reading below.
        Exigir(NativasCpu.PdhCalculateCounterFromRawValue(contador, 0x8200u, ref actual.Datos, ref anterior.Datos, out NativasCpu.Resultado resultado));
        ExigirEstado(resultado.Estado);
        decimal valor = Porcentaje(resultado.Valor);
        if (observarCalculo != null)
        {
            decimal? referencia = null;
            NativasCpu.Resultado formateado;
            uint tipoReferencia;
            // A failed reference reading leaves referencia null and does not throw.
            if (NativasCpu.PdhGetFormattedCounterValue(contador, 0x8200u, out tipoReferencia, out formateado) == 0u && formateado.Estado <= 1u)
                referencia = Porcentaje(formateado.Valor);
            observarCalculo(anterior, actual, valor, referencia);
        }
        return new CalculoIntervalo(valor);
    }

    internal static decimal Porcentaje(double valor)
    {
        // Allows 0.01 beyond each bound: 100.005 is clamped to 100, -0.005 to 0, and 100.02
        // throws.
        if (Double.IsNaN(valor) || Double.IsInfinity(valor) || valor < -0.01d || valor > 100.01d)
            throw new ErrorFuenteCpu("lectura_inconsistente", "El porcentaje CPU no está dentro del rango contractual.");
        return (decimal)Math.Max(0d, Math.Min(100d, valor));
    }
    private static void Exigir(uint codigo)
    {
        if (codigo == 0u) return;
        // 5 and 0xC0000BDB are classed acceso_denegado; any other nonzero code becomes
        // contador_no_disponible.
        string clase = codigo == 5u || codigo == 0xC0000BDBu ? "acceso_denegado" : "contador_no_disponible";
        throw new ErrorFuenteCpu(clase, "El proveedor PDH no ofrece una lectura CPU utilizable.", codigo);
    }
    private static void ExigirEstado(uint codigo)
    {
        if (codigo > 1u) throw new ErrorFuenteCpu("contador_no_disponible", "La muestra CPU tiene un estado PDH inválido.", codigo);
    }
    public void Dispose()
    {
        // The fields are cleared before the close, so a second Dispose closes nothing. The counter
        // handle belongs to the query and goes with it.
        IntPtr liberar = consulta;
        consulta = IntPtr.Zero; contador = IntPtr.Zero;
        if (liberar != IntPtr.Zero) NativasCpu.PdhCloseQuery(liberar);
    }
}

/*
 * Turns a measured reading of a percentage signal into a telemetry observation with a bounded JSON
 * metadata string; the signal keys are CPU, RAM, disk space, disk activity and network.
 * InstanteMedicion pairs a monotonic time with a UTC time, and PeriodoVentana takes a window's
 * duration from the monotonic difference and flags wall-clock jumps. CalculoIntervalo and
 * EvaluacionVentana carry the results of an interval. MetadatosObservacion.Construir checks the
 * cause, the period and the context against per-signal rules, then adds normalized change records
 * and serializes. If the text exceeds 2048 code points it removes optional fields, and on a
 * validation failure it returns a ReadError observation with the fallback value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvedor.Contratos;
using Jalnevex.SDK;

namespace Renvedor.Medicion
{
/// <summary>
/// One moment read twice: the monotonic value serves for durations and the UTC value for dates.
/// </summary>
public sealed class InstanteMedicion {
    public InstanteMedicion(TimeSpan monotonico, DateTimeOffset utc) {
        if (monotonico < TimeSpan.Zero) throw new ArgumentOutOfRangeException("monotonico");
        // The UTC value is stored with a zero offset, so the "o" format in Base writes the start
        // time with a +00:00 offset.
        Monotonico = monotonico; Utc = utc.ToUniversalTime();
    }
    /// <summary>
    /// Reads the monotonic time first and the wall-clock time second from the same clock.
    /// </summary>
    public static InstanteMedicion Tomar(IReloj reloj) {
        if (reloj == null) throw new ArgumentNullException("reloj");
        return new InstanteMedicion(reloj.TiempoMonotonico, reloj.AhoraUtc);
    }
    public TimeSpan Monotonico { get; } public DateTimeOffset Utc { get; }
}
/// <summary>
/// Only the error text may be null; the instant, resource and reference must be present or the
/// constructor throws.
/// </summary>
public sealed class MuestraVentana<T> where T : struct {
    public MuestraVentana(T datos, InstanteMedicion instante, string recurso, string referencia, string error = null) {
        Datos = datos; Instante = instante ?? throw new ArgumentNullException("instante");
        Recurso = recurso ?? throw new ArgumentNullException("recurso");
        Referencia = referencia ?? throw new ArgumentNullException("referencia"); Error = error;
    }
    public T Datos { get; } public InstanteMedicion Instante { get; } public string Recurso { get; }
    public string Referencia { get; } public string Error { get; }
}
public sealed class PeriodoVentana {
    internal PeriodoVentana(InstanteMedicion inicio, InstanteMedicion fin) {
        // The duration comes from the monotonic clock, so a wall-clock change during the window
        // does not alter it.
        TimeSpan delta = fin.Monotonico - inicio.Monotonico;
        // Ticks are divided as decimals to keep fractions, for example 15,000,000 ticks give 1.5
        // seconds.
        InicioUtc = inicio.Utc; FinUtc = fin.Utc; DuracionSegundos = (decimal)delta.Ticks / TimeSpan.TicksPerSecond;
        // Duration() takes the absolute gap between UTC time and monotonic time, so a jump in
        // either direction counts. For example, 10 s monotonic against 12 s UTC gives 2 s, which
        // marks the clock as adjusted.
        RelojAjustado = ((fin.Utc - inicio.Utc) - delta).Duration() > TimeSpan.FromSeconds(1);
    }
    public DateTimeOffset InicioUtc { get; } public DateTimeOffset FinUtc { get; }
    public decimal DuracionSegundos { get; } public bool RelojAjustado { get; }
}
public sealed class CalculoIntervalo {
    public CalculoIntervalo(decimal porcentaje, decimal? usadaMediaBytes = null, ulong? octetos = null,
        ulong? velocidadMinimaBitsSegundo = null, ulong? velocidadMaximaBitsSegundo = null) {
        Porcentaje = porcentaje; UsadaMediaBytes = usadaMediaBytes; Octetos = octetos;
        VelocidadMinimaBitsSegundo = velocidadMinimaBitsSegundo; VelocidadMaximaBitsSegundo = velocidadMaximaBitsSegundo;
    }
    /// <summary>
    /// Returns a copy with only the percentage replaced; the byte, octet and speed values are
    /// carried over unchanged.
    /// </summary>
    internal CalculoIntervalo ConPorcentaje(decimal porcentaje) {
        return new CalculoIntervalo(porcentaje, UsadaMediaBytes, Octetos,
            VelocidadMinimaBitsSegundo, VelocidadMaximaBitsSegundo);
    }
    public decimal Porcentaje { get; }
    public decimal? UsadaMediaBytes { get; }
    public ulong? Octetos { get; }
    public ulong? VelocidadMinimaBitsSegundo { get; }
    public ulong? VelocidadMaximaBitsSegundo { get; }
}
public sealed class EvaluacionVentana {
    internal EvaluacionVentana(TipoEvaluacionVentana tipo, CalculoIntervalo calculo = null, PeriodoVentana periodo = null,
        string causa = null, string recurso = null, string referencia = null, bool reinicia = false) {
        Tipo = tipo; Calculo = calculo; Periodo = periodo; Causa = causa; RecursoIntervalo = recurso;
        ReferenciaIntervalo = referencia; ReiniciaReferencia = reinicia;
    }
    public TipoEvaluacionVentana Tipo { get; } public CalculoIntervalo Calculo { get; }
    public PeriodoVentana Periodo { get; } public string Causa { get; }
    public string RecursoIntervalo { get; } public string ReferenciaIntervalo { get; }
    public bool ReiniciaReferencia { get; }
}
public struct LecturaRam {
    public LecturaRam(ulong totalBytes, ulong usadaBytes) { TotalBytes = totalBytes; UsadaBytes = usadaBytes; }
    public ulong TotalBytes { get; }
    public ulong UsadaBytes { get; }
}
public struct LecturaRed {
    public LecturaRed(ulong octetos, ulong velocidadBitsSegundo) { Octetos = octetos; VelocidadBitsSegundo = velocidadBitsSegundo; }
    public ulong Octetos { get; }
    public ulong VelocidadBitsSegundo { get; }
}
internal static class MetadatosObservacion
{
    /// <summary>
    /// Construir returns a result instead of throwing for argument, invalid-operation and overflow
    /// errors. In those cases it builds a fallback observation whose reason is
    /// motivoFalloMetadatos.
    /// </summary>
    internal static ConstruccionObservacion Construir(IdentidadSenal identidad, LecturaObservable lectura,
        decimal valor, TelemetryQuality calidad, string motivo, string causa, string motivoFalloMetadatos)
    {
        try {
            // A null cause is allowed; a non-null cause must be in the ordinal set below.
            if (causa != null && !causas.Contains(causa)) throw new ArgumentException("Causa no contractual.");
            // Only Valid and Partial readings carry a magnitude, and only they must satisfy the
            // period and context rules.
            bool conMagnitud = calidad == TelemetryQuality.Valid || calidad == TelemetryQuality.Partial;
            if (conMagnitud && identidad.Clave != "disco_espacio" && lectura.Periodo == null)
                throw new ArgumentException("Falta periodo temporal.");
            // Disk space is a point reading: it must have no period and cannot be Partial.
            if (conMagnitud && identidad.Clave == "disco_espacio") {
                if (lectura.Periodo != null || calidad == TelemetryQuality.Partial)
                    throw new ArgumentException("Espacio requiere lectura puntual.");
            }
            if (conMagnitud && lectura.Periodo != null) {
                // A measured window must last at least one second and must end exactly at the
                // reading's instant.
                if (lectura.Periodo.DuracionSegundos < 1m || lectura.Periodo.FinUtc != lectura.Instante.Utc)
                    throw new ArgumentException("Periodo o fecha incoherente.");
            }
            // A reference reset has to be explained by at least one recorded change.
            if (lectura.ReiniciaReferencia && lectura.Cambios.Count == 0)
                throw new ArgumentException("Cambio de referencia sin explicación.");

            Dictionary<string, object> contexto = Contexto(identidad, lectura.Contexto);
            if (conMagnitud) ExigirContextoMedido(identidad, contexto);
            // Readings without a magnitude pass false here, so their metadata omits the period
            // even when one exists.
            var datos = Base(lectura, motivo, causa, conMagnitud);
            datos.Add("contexto", contexto);
            // An explicit detail takes precedence. Otherwise the cause picks a default text, and
            // with neither there is no detalle key.
            string detalle = lectura.Detalle ?? DetallePredeterminado(causa);
            if (detalle != null) datos.Add("detalle", Acotar(detalle, 256));

            // More than eight changes is rejected before any of them is examined, which sends the
            // call to the fallback.
            if (lectura.Cambios.Count > 8) throw new ArgumentException("Más de ocho cambios.");
            var cambiosNormalizados = new List<object>(); var campos = new HashSet<string>(StringComparer.Ordinal);
            foreach (CambioContexto cambio in lectura.Cambios) {
                // Each change field must be admitted for this signal and may appear only once,
                // compared ordinally.
                if (cambio == null || !Admitidos(identidad.Clave).Contains(cambio.Campo) || !campos.Add(cambio.Campo))
                    throw new ArgumentException("Cambio no contractual.");
                var entrada = new Dictionary<string, object> { { "campo", cambio.Campo }, { "anterior", ValorCambio(cambio.Campo, cambio.Anterior) },
                    { "nuevo", ValorCambio(cambio.Campo, cambio.Nuevo) } };
                // For NIC changes, an old or new alias that is over 128 code points, or already in
                // hashed tag form, also gets a SHA-256 hash entry.
                if (cambio.Campo == "nic") {
                    var aliases = new Dictionary<string, object> { { "anterior", cambio.Anterior }, { "nuevo", cambio.Nuevo } };
                    foreach (var alias in aliases)
                        if (alias.Value is string txt) {
                            string normalizado = TextoContractual.NormalizarAliasNic(txt);
                            if (TextoContractual.ContarPuntosDeCodigo(normalizado) > 128 || normalizado.StartsWith("~nic-sha256:", StringComparison.Ordinal))
                                entrada.Add(alias.Key + "_hash", Huella(normalizado));
                        }
                }
                cambiosNormalizados.Add(entrada);
            }
            // One change is written as a single "cambio" object, several as a "cambios" list, and
            // none adds neither key.
            if (cambiosNormalizados.Count == 1) datos.Add("cambio", cambiosNormalizados[0]);
            else if (cambiosNormalizados.Count > 1) datos.Add("cambios", cambiosNormalizados);

            string serializado = Serializar(datos);
            // contexto is the same dictionary stored under "contexto", so removing its keys
            // changes the next serialization. The required-field check has already run, so this
            // pass can drop fields it demanded.
            if (TextoContractual.ContarPuntosDeCodigo(serializado) > 2048) {
                datos.Remove("detalle"); contexto.Remove("etiqueta");
                foreach (string campo in new[] { "cores_fisicos", "usada_media_bytes", "usado_bytes", "octetos_periodo" }) contexto.Remove(campo);
                serializado = Serializar(datos);
            }
            // If the text is still over the limit after trimming, the error sends the call to the
            // same fallback as any other validation failure.
            if (TextoContractual.ContarPuntosDeCodigo(serializado) > 2048) throw new ArgumentException("Metadatos no representables en el límite.");
            return new ConstruccionObservacion { Observacion = Crear(identidad, lectura, valor, calidad, serializado, detalle) };
        } catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is OverflowException) {
            // The fallback always includes the period when one exists, whatever the quality of the
            // original reading.
            var datos = Base(lectura, motivoFalloMetadatos, "metadatos_invalidos", true);
            datos.Add("detalle", "No se pudo representar el contexto de la medición.");
            // The original cause is kept only when it is contractual, so an unknown cause that
            // triggered the failure is dropped.
            if (causa != null && causas.Contains(causa)) datos.Add("causa_original", causa);
            return new ConstruccionObservacion { MetadatosInvalidos = true,
                Observacion = Crear(identidad, lectura, ValoresSenales.FallbackPorcentual, TelemetryQuality.ReadError, Serializar(datos), "No se pudo representar el contexto de la medición.") };
        }
    }
    /// <summary>
    /// The causes accepted by Construir, compared ordinally.
    /// </summary>
    private static readonly HashSet<string> causas = new HashSet<string>(new[] {
        "lectura_fallida", "lectura_inconsistente", "acceso_denegado", "recurso_ausente", "medio_no_listo", "enlace_desconectado",
        "capacidad_desconocida", "contador_reiniciado", "topologia_no_soportada", "contador_no_disponible", "sin_intervalo",
        "ventana_interrumpida", "identidad_conflictiva", "metadatos_invalidos" }, StringComparer.Ordinal);
    /// <summary>
    /// Writes version 1 and the reason. The period holds the ISO start, the duration in seconds and
    /// a completeness flag. reloj_ajustado appears only when true, and codigo_windows only when a
    /// code is present.
    /// </summary>
    private static Dictionary<string, object> Base(LecturaObservable lectura, string motivo, string causa, bool incluirPeriodo = true)
    {
        var datos = new Dictionary<string, object> { { "v", 1 }, { "motivo", motivo } };
        if (incluirPeriodo && lectura.Periodo != null) {
            var periodo = new Dictionary<string, object> { { "inicio_utc", lectura.Periodo.InicioUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture) },
                { "duracion_s", lectura.Periodo.DuracionSegundos }, { "completa", lectura.Tipo == TipoEvaluacionVentana.Completa } };
            if (lectura.Periodo.RelojAjustado) periodo.Add("reloj_ajustado", true);
            datos.Add("periodo", periodo);
        }
        if (causa != null) datos.Add("causa", causa);
        if (lectura.CodigoWindows.HasValue) datos.Add("codigo_windows", lectura.CodigoWindows.Value);
        return datos;
    }
    /// <summary>
    /// Causes without their own case, such as lectura_fallida or medio_no_listo, get the generic
    /// text; a null cause gives null.
    /// </summary>
    private static string DetallePredeterminado(string causa) {
        switch (causa) {
            case "acceso_denegado": return "Windows denegó el acceso al recurso de medición.";
            case "recurso_ausente": return "El recurso ya no está presente en el equipo.";
            case "enlace_desconectado": return "La interfaz de red está desconectada.";
            case "sin_intervalo": return "Todavía no existe un intervalo de medición utilizable.";
            case "capacidad_desconocida": return "No se dispone de una capacidad válida para calcular el porcentaje.";
            case "contador_reiniciado": return "El contador se reinició; se requiere una nueva ventana.";
            case "ventana_interrumpida": return "El intervalo quedó interrumpido y no representa una ventana válida.";
            case "topologia_no_soportada": return "La topología del recurso no permite una medición inequívoca.";
            case "contador_no_disponible": return "El contador requerido no está disponible.";
            case "lectura_inconsistente": return "Los valores obtenidos no son coherentes para calcular la señal.";
            case "identidad_conflictiva": return "La identidad del recurso entra en conflicto con otra existente.";
            case "metadatos_invalidos": return "No se pudo representar el contexto de la medición.";
            default: return causa == null ? null : "No se pudo obtener una lectura válida del recurso.";
        }
    }
    /// <summary>
    /// Required context keys depend on the signal key; every unrecognized key falls to the network
    /// set.
    /// </summary>
    private static void ExigirContextoMedido(IdentidadSenal identidad, Dictionary<string, object> contexto) {
        string[] requeridos;
        switch (identidad.Clave) {
            case "cpu_uso": requeridos = new[] { "cores_fisicos", "procesadores_logicos" }; break;
            case "ram_uso": requeridos = new[] { "total_bytes", "usada_media_bytes" }; break;
            case "disco_espacio": requeridos = new[] { "unidad", "total_bytes", "usado_bytes", "metodo" }; break;
            case "disco_actividad": requeridos = new[] { "unidad", "disco_numero", "metodo" }; break;
            default: requeridos = new[] { "nic", "velocidad_bps", "velocidad_minima_bps", "velocidad_maxima_bps", "octetos_periodo" }; break;
        }
        if (System.Linq.Enumerable.Any(requeridos, campo => !contexto.ContainsKey(campo)))
            throw new ArgumentException("Contexto medido incompleto.");
        // For network keys, the minimum must be positive and not above the maximum, and the
        // maximum must equal the reported speed. For example, min 100, max 1000 and speed 1000
        // pass, while speed 100 fails.
        if (identidad.Clave == "red_recepcion" || identidad.Clave == "red_transmision") {
            decimal minimo = System.Convert.ToDecimal(contexto["velocidad_minima_bps"], System.Globalization.CultureInfo.InvariantCulture);
            decimal maximo = System.Convert.ToDecimal(contexto["velocidad_maxima_bps"], System.Globalization.CultureInfo.InvariantCulture);
            if (minimo <= 0 || maximo < minimo || maximo != System.Convert.ToDecimal(contexto["velocidad_bps"], System.Globalization.CultureInfo.InvariantCulture))
                throw new ArgumentException("Extremos de velocidad incoherentes.");
        }
    }
    /// <summary>
    /// Every observation uses the "%" unit, direct origin and info severity, and its human detail
    /// is cut to 256 code points.
    /// </summary>
    private static TelemetryObservation Crear(IdentidadSenal identidad, LecturaObservable lectura, decimal valor, TelemetryQuality calidad, string metadatos, string detalle) {
        return TelemetryObservation.Number(identidad.Categoria, identidad.Clave, valor, lectura.Instante.Utc,
            new TelemetryObservationOptions { Tag = identidad.Tag, Unit = "%", Quality = calidad, Origin = TelemetryOrigin.Direct,
                Severity = TelemetrySeverity.Info, SignalDefinition = CatalogoBasico.Obtener(identidad.Clave).CrearDefinicionSdk(identidad),
                MetadataJson = metadatos, HumanDetail = detalle == null ? null : Acotar(detalle, 256) });
    }
    /// <summary>
    /// Copies the input context into an ordinal dictionary and rejects any key not admitted for the
    /// signal. It also rejects a value whose string-or-number kind does not match its field.
    /// </summary>
    private static Dictionary<string, object> Contexto(IdentidadSenal identidad, IReadOnlyDictionary<string, object> entrada) {
        var resultado = new Dictionary<string, object>(StringComparer.Ordinal);
        string[] admitidos = Admitidos(identidad.Clave);
        foreach (KeyValuePair<string, object> item in entrada) {
            if (!admitidos.Contains(item.Key)) throw new ArgumentException("Campo de contexto no contractual.");
            if ((item.Key == "unidad" || item.Key == "etiqueta" || item.Key == "metodo" || item.Key == "nic") != (item.Value is string))
                throw new ArgumentException("Tipo de campo de contexto incorrecto.");
            if (item.Value is string valor) {
                // The drive field must equal the signal's tag exactly.
                if (item.Key == "unidad" && valor != identidad.Tag) throw new ArgumentException("Unidad incoherente.");
                if (item.Key == "metodo") {
                    // Disk space expects the volume-minus-free method, and disk activity expects
                    // the physicaldisk idle method.
                    string esperado = identidad.Clave == "disco_espacio" ? "volumen_menos_libre" : "physicaldisk_idle";
                    if (valor != esperado) throw new ArgumentException("Método no contractual.");
                }
                if (item.Key == "nic") {
                    string normalizado = TextoContractual.NormalizarAliasNic(valor);
                    // The normalized alias must produce the signal's tag. A hash is added when the
                    // alias is long or the tag itself is in hashed form.
                    if (TextoContractual.CrearTagNic(normalizado) != identidad.Tag) throw new ArgumentException("Alias incoherente.");
                    if (TextoContractual.ContarPuntosDeCodigo(normalizado) > 128 || identidad.Tag.StartsWith("~nic-sha256:", StringComparison.Ordinal))
                        resultado.Add("nic_hash", Huella(normalizado));
                    valor = normalizado;
                }
                resultado.Add(item.Key, Acotar(valor, 128));
            } else {
                // Numbers are stored as decimals, and a negative value is rejected.
                object numero = Numero(item.Value);
                if (System.Convert.ToDecimal(numero, System.Globalization.CultureInfo.InvariantCulture) < 0) throw new ArgumentException("Contexto numérico negativo.");
                resultado.Add(item.Key, numero);
            }
        }
        return resultado;
    }
    /// <summary>
    /// Returns a new array on each call; the disk keys admit an optional etiqueta beyond their
    /// required fields.
    /// </summary>
    private static string[] Admitidos(string clave) {
        switch (clave) {
            case "cpu_uso": return new[] { "cores_fisicos", "procesadores_logicos" };
            case "ram_uso": return new[] { "total_bytes", "usada_media_bytes" };
            case "disco_espacio": return new[] { "unidad", "etiqueta", "total_bytes", "usado_bytes", "metodo" };
            case "disco_actividad": return new[] { "unidad", "etiqueta", "disco_numero", "metodo" };
            default: return new[] { "nic", "velocidad_bps", "velocidad_minima_bps", "velocidad_maxima_bps", "octetos_periodo" };
        }
    }
    /// <summary>
    /// A null old or new value passes through as null. Otherwise text fields must hold strings and
    /// the other fields numbers, and NIC aliases are normalized before truncation.
    /// </summary>
    private static object ValorCambio(string campo, object valor) {
        if (valor == null) return null;
        bool texto = campo == "unidad" || campo == "etiqueta" || campo == "metodo" || campo == "nic";
        if (texto != (valor is string)) throw new ArgumentException("Tipo de cambio incorrecto.");
        return texto ? Acotar(campo == "nic" ? TextoContractual.NormalizarAliasNic((string)valor) : (string)valor, 128) : Numero(valor);
    }
    private static object Numero(object valor) {
        // Booleans and strings are rejected here because Convert.ToDecimal would otherwise turn
        // them into numbers.
        if (valor == null || valor is bool || valor is string) throw new ArgumentException("Se requiere número.");
        if (valor is double && (double.IsNaN((double)valor) || double.IsInfinity((double)valor))
            || valor is float && (float.IsNaN((float)valor) || float.IsInfinity((float)valor)))
            throw new ArgumentException("Número no finito.");
        // A finite double too large for decimal makes Convert.ToDecimal throw OverflowException,
        // which Construir catches.
        return System.Convert.ToDecimal(valor, System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Cuts the text to the given number of code points, stepping over both halves of a surrogate
    /// pair. For example, limit 2 on "a", an emoji and "b" advances 1 and then 2 chars and keeps
    /// "a" plus the emoji.
    /// </summary>
    internal static string Acotar(string texto, int limite) {
        if (TextoContractual.ContarPuntosDeCodigo(texto) <= limite) return texto;
        int n = 0;
        for (int i = 0; i < limite; i++)
            {
                if (char.IsHighSurrogate(texto[n])) n++;
                n++;
            }
        return texto.Substring(0, n);
    }
    /// <summary>
    /// Produces the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters.
    /// </summary>
    private static string Huella(string texto) {
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(texto))).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Serializes, parses the text back and serializes again, so the returned string is written
    /// from the parsed JSON form.
    /// </summary>
    private static string Serializar(object datos) {
        var serializador = new System.Web.Script.Serialization.JavaScriptSerializer();
        return serializador.Serialize(serializador.DeserializeObject(serializador.Serialize(datos)));
    }
}
}

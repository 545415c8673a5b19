/*
 * Defines the basic system signal catalogue, the rules that turn loosely typed configuration
 * fields and resource names into validated settings and identities, and externally defined
 * forwarded signals. CatalogoBasico holds six DefinicionSenal entries; CrearIdentidad looks up a
 * key and builds an IdentidadSenal whose tag depends on the resource kind, normalized through
 * TextoContractual. ConfiguracionSenal.DesdeCampos checks a field dictionary against a
 * definition's defaults and limits. RegistroNombresNic keeps a tag-to-alias map so two different
 * aliases cannot share one tag. SenalExterna validates an external definition, derives a hash Id
 * from category, key and tag, and converts raw values into SDK observations according to its
 * declared type.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Security.Cryptography;
using Jalnevex.SDK;

namespace Renvedor.Contratos {
public static class ValoresSenales {
    /// <summary>
    /// Window and traceability bounds are in seconds and DesdeCampos treats both ends as inclusive;
    /// the initial values 300 and 5400 lie inside their ranges.
    /// </summary>
    public const int VentanaInicialSegundos = 300, VentanaMinimaSegundos = 60, VentanaMaximaSegundos = 86400;
    public const int TrazabilidadInicialSegundos = 5400, TrazabilidadMinimaSegundos = 60, TrazabilidadMaximaSegundos = 604800;
    public static readonly decimal HisteresisCpu = 7m, HisteresisRam = 5m, HisteresisEspacio = 2m, HisteresisActividad = 7m, HisteresisRed = 7m, HisteresisMaxima = 100m, FallbackPorcentual = -1m;
}

/// <summary>
/// Describes one catalogue signal; the constructor is internal, and in this file instances are
/// created only by the catalogue's static list.
/// </summary>
public sealed class DefinicionSenal {
    public string Clave { get; }
    public TipoRecursoSenal TipoRecurso { get; }
    public decimal HisteresisInicial { get; }
    public int VentanaMinimaSegundos { get; }
    /// <summary>
    /// Every definition gets the global 60-second minimum window, and DesdeCampos reads the minimum
    /// from here rather than from the constant.
    /// </summary>
    internal DefinicionSenal(string clave, TipoRecursoSenal tipoRecurso, decimal histeresisInicial) { Clave=clave; TipoRecurso=tipoRecurso; HisteresisInicial=histeresisInicial; VentanaMinimaSegundos=ValoresSenales.VentanaMinimaSegundos; }
    public TelemetrySignalDefinition CrearDefinicionSdk(IdentidadSenal identidad) {
        // Rejects an identity built for another key, so a drive or interface tag cannot be
        // attached to the wrong definition; Clave is compared with ordinal string equality.
        if (identidad == null || identidad.Clave != Clave) throw new ArgumentException("La identidad no corresponde a esta métrica.", "identidad");
        // Category, data type and unit come from the identity, which fixes them to sistema, Number
        // and %.
        return new TelemetrySignalDefinition(identidad.Categoria, identidad.Clave, identidad.TipoDato, identidad.Tag, identidad.Unidad, null, null, null);
    }
}

public static class CatalogoBasico {
    public static IReadOnlyList<DefinicionSenal> Definiciones { get { return definiciones; } }

    /// <summary>
    /// Linear search over the six entries; an unknown key, including null, throws instead of
    /// returning null.
    /// </summary>
    public static DefinicionSenal Obtener(string clave) {
        foreach (DefinicionSenal d in definiciones) if (d.Clave == clave) return d;
        throw new ArgumentException("La clave no pertenece al paquete básico.", "clave");
    }

    /// <summary>
    /// Example: CrearIdentidad("disco_espacio", "c:") yields tag C:, CrearIdentidad("cpu_uso")
    /// yields no tag, and a Global key with any non-null recurso throws.
    /// </summary>
    public static IdentidadSenal CrearIdentidad(string clave, string recurso = null) {
        switch (Obtener(clave).TipoRecurso) {
            case TipoRecursoSenal.Global:
                if (recurso != null) throw new ArgumentException("La métrica global no admite tag.", "recurso");
                return new IdentidadSenal(clave, null);
            case TipoRecursoSenal.Unidad: return new IdentidadSenal(clave, TextoContractual.NormalizarUnidad(recurso));
            // Nic keys get their tag through CrearTagNic, so a null or empty recurso throws.
            default: return new IdentidadSenal(clave, TextoContractual.CrearTagNic(recurso));
        }
    }
    /// <summary>
    /// The static initializer runs before the first use of this field, so the methods above can
    /// read it even though it is declared after them; the entry order is the order Definiciones
    /// exposes.
    /// </summary>
    private static readonly ReadOnlyCollection<DefinicionSenal> definiciones = Array.AsReadOnly(new[] {
        new DefinicionSenal("cpu_uso", TipoRecursoSenal.Global, ValoresSenales.HisteresisCpu),
        new DefinicionSenal("ram_uso", TipoRecursoSenal.Global, ValoresSenales.HisteresisRam),
        new DefinicionSenal("disco_espacio", TipoRecursoSenal.Unidad, ValoresSenales.HisteresisEspacio),
        new DefinicionSenal("disco_actividad", TipoRecursoSenal.Unidad, ValoresSenales.HisteresisActividad),
        new DefinicionSenal("red_recepcion", TipoRecursoSenal.Nic, ValoresSenales.HisteresisRed),
        new DefinicionSenal("red_transmision", TipoRecursoSenal.Nic, ValoresSenales.HisteresisRed) });
}

/// <summary>
/// Holds validated settings for one signal; the constructor is private, so every instance comes
/// from DesdeCampos and has passed its range checks.
/// </summary>
public sealed class ConfiguracionSenal {
    public bool Habilitada { get; }
    public bool EmitirSinMedicionValida { get; }
    public bool EsRed { get; }
    public int VentanaSegundos { get; }
    public decimal HisteresisPuntos { get; }
    public int TrazabilidadSegundos { get; }
    private ConfiguracionSenal(bool habilitada,int ventana,decimal histeresis,int trazabilidad,bool esRed=false,bool emitirSinMedicionValida=false) { EsRed=esRed; EmitirSinMedicionValida=emitirSinMedicionValida; Habilitada=habilitada; VentanaSegundos=ventana; HisteresisPuntos=histeresis; TrazabilidadSegundos=trazabilidad; }

    public static ConfiguracionSenal Predeterminada(DefinicionSenal definicion) { return DesdeCampos(definicion, new Dictionary<string, object>()); }
    public static ConfiguracionSenal DesdeCampos(DefinicionSenal definicion, IDictionary<string, object> campos) {
        if (definicion == null) throw new ArgumentNullException("definicion");
        if (campos == null) throw new ArgumentNullException("campos");
        // Any key outside the five known names is rejected, so a misspelt field fails instead of
        // being ignored; the comparison is ordinal and case-sensitive.
        foreach (string c in campos.Keys) if (c != "habilitada" && c != "ventana_segundos" && c != "histeresis_puntos" && c != "trazabilidad_segundos" && c != "emitir_sin_medicion_valida") throw new ArgumentException("Campo de configuración desconocido: " + c, "campos");
        bool red = definicion.TipoRecurso == TipoRecursoSenal.Nic;
        bool emitir = false;
        object autorizarSalida;
        if (campos.TryGetValue("emitir_sin_medicion_valida", out autorizarSalida)) {
            // emitir_sin_medicion_valida is accepted only for Nic signals and only as a bool; for
            // every other signal it stays false.
            if (!red || !(autorizarSalida is bool)) throw new ArgumentException("El permiso de primera publicación requiere una señal de red y un booleano.", "emitir_sin_medicion_valida");
            emitir = (bool)autorizarSalida;
        }
        // Network signals start disabled and all others enabled, unless habilitada overrides the
        // default.
        bool habilitada = !red;
        object habilitadaValor;
        if (campos.TryGetValue("habilitada", out habilitadaValor)) { if (!(habilitadaValor is bool)) throw new ArgumentException("Se requiere un booleano.", "habilitada"); habilitada = (bool)habilitadaValor; }
        decimal ventana = LeerNumero(campos, "ventana_segundos", ValoresSenales.VentanaInicialSegundos);
        decimal histeresis = LeerNumero(campos, "histeresis_puntos", definicion.HisteresisInicial), trazabilidad = LeerNumero(campos, "trazabilidad_segundos", ValoresSenales.TrazabilidadInicialSegundos);
        // Example: 90.5 fails the whole-number test, 30 is below the 60-second minimum, 86401
        // exceeds the maximum, and 300 passes.
        if (ventana != decimal.Truncate(ventana) || ventana < definicion.VentanaMinimaSegundos || ventana > ValoresSenales.VentanaMaximaSegundos) throw new ArgumentOutOfRangeException("ventana_segundos", "La duración debe ser entera y respetar los límites de la señal.");
        // Zero or negative hysteresis is rejected; the upper bound of 100 is inclusive, and
        // fractions such as 2.5 are allowed.
        if (histeresis <= decimal.Zero || histeresis > ValoresSenales.HisteresisMaxima) throw new ArgumentOutOfRangeException("histeresis_puntos", "La histéresis debe ser mayor que cero y como máximo 100.");
        if (trazabilidad != decimal.Truncate(trazabilidad) || trazabilidad < ValoresSenales.TrazabilidadMinimaSegundos || trazabilidad > ValoresSenales.TrazabilidadMaximaSegundos) throw new ArgumentOutOfRangeException("trazabilidad_segundos", "La trazabilidad debe ser entera y respetar sus límites.");
        // The checked casts cannot overflow here because both values were already bounded well
        // inside the int range.
        return new ConfiguracionSenal(habilitada,checked((int)ventana),histeresis,checked((int)trazabilidad),red,emitir);
    }
    /// <summary>
    /// Returns the default when the field is absent; otherwise only the listed numeric CLR types
    /// are accepted, so a numeric string or a bool throws ArgumentException.
    /// </summary>
    private static decimal LeerNumero(IDictionary<string, object> campos, string campo, decimal predeterminado) {
        object valor; if (!campos.TryGetValue(campo, out valor)) return predeterminado;
        if (!(valor is byte)&&!(valor is sbyte)&&!(valor is short)&&!(valor is ushort)&&!(valor is int)&&!(valor is uint)&&!(valor is long)&&!(valor is ulong)&&!(valor is decimal)&&!(valor is double)&&!(valor is float)) throw new ArgumentException("Se requiere un número finito.", campo);
        // double and float are parsed from their round-trip text. NaN and infinities produce text
        // that decimal.Parse rejects with FormatException, and magnitudes beyond decimal's range
        // throw OverflowException; both are rethrown as ArgumentException naming the field.
        try { return valor is double ? decimal.Parse(((double)valor).ToString("R", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture) : valor is float ? decimal.Parse(((float)valor).ToString("R", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToDecimal(valor, CultureInfo.InvariantCulture); }
        catch (OverflowException) { throw new ArgumentException("El número no es finito o no es representable.", campo); }
        catch (FormatException) { throw new ArgumentException("El número no es finito o no es representable.", campo); }
    }
}

/// <summary>
/// Category, unit and data type are constant, so equality and hashing depend only on Clave and Tag,
/// both compared ordinally.
/// </summary>
public sealed class IdentidadSenal : IEquatable<IdentidadSenal> {
    public string Categoria { get { return "sistema"; } } public string Clave { get; } public string Tag { get; } public string Unidad { get { return "%"; } } public TelemetryDataType TipoDato { get { return TelemetryDataType.Number; } }
    internal IdentidadSenal(string clave,string tag) { Clave=clave; Tag=tag; }
    public bool Equals(IdentidadSenal otra) { return otra!=null && Categoria==otra.Categoria && Clave==otra.Clave && Tag==otra.Tag; }
    public override bool Equals(object otra) { return Equals(otra as IdentidadSenal); }
    /// <summary>
    /// The product wraps on overflow in the default unchecked context; a null Clave would throw in
    /// the ordinal hasher, but identities from CrearIdentidad always carry a catalogue key.
    /// </summary>
    public override int GetHashCode() { return StringComparer.Ordinal.GetHashCode(Clave)*397 ^ (Tag==null?0:StringComparer.Ordinal.GetHashCode(Tag)); }
    /// <summary>
    /// Example: disco_espacio on drive C: prints sistema/disco_espacio/C:, and global signals omit
    /// the third segment.
    /// </summary>
    public override string ToString() { return Categoria+"/"+Clave+(Tag==null?"":"/"+Tag); }
}

/// <summary>
/// Remembers which normalized alias produced each tag. Registering the same alias again returns the
/// same tag, but a different alias that maps to an occupied tag throws. The tag function defaults
/// to CrearTagNic and can be replaced inside the assembly.
/// </summary>
public sealed class RegistroNombresNic {
    private readonly Func<string, string> calcularTag;
    public RegistroNombresNic() : this(TextoContractual.CrearTagNic) { }
    internal RegistroNombresNic(Func<string, string> calcularTag) { this.calcularTag = calcularTag ?? throw new ArgumentNullException("calcularTag"); }
    private readonly Dictionary<string, string> nombresPorTag = new Dictionary<string, string>(StringComparer.Ordinal);
    public string Registrar(string alias) {
        // The alias is normalized to Form C before the tag is computed, so composed and decomposed
        // spellings of one name count as the same alias.
        string normalizado = TextoContractual.NormalizarAliasNic(alias), tag = calcularTag(normalizado), existente;
        if (nombresPorTag.TryGetValue(tag, out existente) && existente != normalizado) throw new InvalidOperationException("identidad_conflictiva: otro alias ya utiliza ese tag.");
        nombresPorTag[tag] = normalizado; return tag;
    }
}

/// <summary>
/// Holds an immutable, validated definition of a signal outside the sistema category, with optional
/// enablement for a list of SIDs.
/// </summary>
public sealed class SenalExterna {
    public const string SufijoFecha="_aceptada_en"; public string Categoria{get;} public string Clave{get;} public string Tag{get;} public string Tipo{get;} public string Unidad{get;} public bool Habilitada{get;} public IReadOnlyList<string> Sids{get;} public string Id{get;}
    public SenalExterna(string categoria,string clave,string tag,string tipo,string unidad,bool habilitada=false,IEnumerable<string> sids=null) {
        // Category is a lowercase letter followed by up to 63 of [a-z0-9_]. Key follows the same
        // pattern but is at most 52 characters and may not end in _aceptada_en. Tag and unit, when
        // present, are non-empty, free of control characters and at most 128 and 32 UTF-16 units.
        // \A and \z anchor the whole string, so a trailing newline fails.
        if (!System.Text.RegularExpressions.Regex.IsMatch(categoria??"","\\A[a-z][a-z0-9_]{0,63}\\z")||categoria=="sistema"||!System.Text.RegularExpressions.Regex.IsMatch(clave??"","\\A[a-z][a-z0-9_]{0,51}\\z")||clave.EndsWith(SufijoFecha,StringComparison.Ordinal)||(tag!=null&&(tag.Length==0||tag.Length>128||tag.Any(char.IsControl)))||(unidad!=null&&(unidad.Length==0||unidad.Length>32||unidad.Any(char.IsControl)))||!new[]{"numero","booleano","texto","datetime","duracion","estado","json"}.Contains(tipo)) throw new ArgumentException("Definición externa no válida; sistema y el sufijo de fecha están reservados.");
        if (unidad!=null&&tipo!="numero"&&tipo!="duracion") throw new ArgumentException("La unidad requiere un tipo numérico.");
        // SIDs are deduplicated and sorted ordinally, so the same set in any order gives the same
        // Sids list and the same Campos output.
        string[] s=(sids??new string[0]).Distinct(StringComparer.Ordinal).OrderBy(x=>x,StringComparer.Ordinal).ToArray();
        // Allows up to 32 distinct SIDs. Enabling requires at least one, while a disabled signal
        // may keep any list within the limit.
        if(s.Length>32||(habilitada&&s.Length==0)) throw new ArgumentException("Seleccione entre uno y32 usuarios o grupos para habilitar.");
        // Round-tripping through SecurityIdentifier rejects SIDs that parse but are not written in
        // their canonical form; unparseable text makes the constructor throw.
        foreach(string sid in s) if (new System.Security.Principal.SecurityIdentifier(sid).Value != sid) throw new ArgumentException("SID no canónico.");
        // Id is the lowercase hex SHA-256 of category, key and tag joined by NUL separators. A
        // null tag contributes nothing, and because empty tags are rejected it cannot collide with
        // one. Type, unit and permissions do not affect Id.
        Categoria=categoria;Clave=clave;Tag=tag;Tipo=tipo;Unidad=unidad;Habilitada=habilitada;Sids=Array.AsReadOnly(s);using(SHA256 h=SHA256.Create())Id=BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(categoria+"\0"+clave+"\0"+tag))).Replace("-","").ToLowerInvariant();
    }
    /// <summary>
    /// Produces exactly the key set Leer expects for the same permisos flag, so Leer(Campos(p), p)
    /// round-trips; sids is copied into a new array.
    /// </summary>
    public Dictionary<string,object> Campos(bool permisos=true){ var c=new Dictionary<string,object>{{"categoria",Categoria},{"clave",Clave},{"tag",Tag},{"tipo",Tipo},{"unidad",Unidad}}; if(permisos){c.Add("habilitada",Habilitada);c.Add("sids",Sids.ToArray());} return c; }
    /// <summary>
    /// Requires exactly the five or seven expected keys. Text fields must be strings, with tag and
    /// unit allowed to be null; habilitada must be a bool and sids a non-string enumerable of
    /// strings. Without permissions the signal is built disabled with no SIDs, and the
    /// constructor's checks then apply.
    /// </summary>
    public static SenalExterna Leer(IDictionary<string,object> campos,bool permisos=true){ string[] e=permisos?new[]{"categoria","clave","tag","tipo","unidad","habilitada","sids"}:new[]{"categoria","clave","tag","tipo","unidad"}; if(campos==null||campos.Count!=e.Length||e.Any(n=>!campos.ContainsKey(n)))throw new ArgumentException("Campos de señal incorrectos."); foreach(string campo in new[]{"categoria","clave","tipo"}) if(!(campos[campo] is string)) throw new ArgumentException("Campo textual requerido."); foreach(string campo in new[]{"tag","unidad"}) if(campos[campo]!=null&&!(campos[campo] is string)) throw new ArgumentException("Campo textual no válido."); if(permisos&&(!(campos["habilitada"] is bool)||!(campos["sids"] is System.Collections.IEnumerable)||campos["sids"] is string))throw new ArgumentException("Permisos incorrectos."); return new SenalExterna((string)campos["categoria"],(string)campos["clave"],(string)campos["tag"],(string)campos["tipo"],(string)campos["unidad"],permisos&&(bool)campos["habilitada"],permisos?((System.Collections.IEnumerable)campos["sids"]).Cast<object>().Select(s=>s as string??throw new ArgumentException("SID requerido.")):null); }
    /// <summary>
    /// Metadata records sid and entrega as JSON, with origin Forwarded. Values must match Tipo:
    /// numbers for numero and duracion, a bool for booleano, strings of at most 4096 UTF-16 units
    /// for estado, texto and json, and for datetime a string ending in Z or a ±hh:mm offset. The
    /// datetime value is truncated to whole UTC seconds, so 12:00:00.750+02:00 becomes 10:00:00
    /// UTC.
    /// </summary>
    public TelemetryObservation Observacion(object valor,DateTimeOffset ahora,string sid,string entrega=null){ var o=new TelemetryObservationOptions{Tag=Tag,Unit=Unidad,Origin=TelemetryOrigin.Forwarded,MetadataJson=new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new{sid=sid,entrega=entrega})}; switch(Tipo){case "numero":return TelemetryObservation.Number(Categoria,Clave,Numero(valor),ahora,o);case "duracion":return TelemetryObservation.Duration(Categoria,Clave,Numero(valor),ahora,o);case "booleano":if(!(valor is bool))throw new ArgumentException("Se requiere booleano.");return TelemetryObservation.Boolean(Categoria,Clave,(bool)valor,ahora,o);case "estado":case "texto":case "json":if(!(valor is string)||((string)valor).Length>4096)throw new ArgumentException("Texto no válido o demasiado largo.");return Tipo=="texto"?TelemetryObservation.Text(Categoria,Clave,(string)valor,ahora,o):Tipo=="estado"?TelemetryObservation.State(Categoria,Clave,(string)valor,ahora,o):TelemetryObservation.Json(Categoria,Clave,(string)valor,ahora,o);case "datetime":DateTimeOffset f;if(!(valor is string)||!System.Text.RegularExpressions.Regex.IsMatch((string)valor,"(Z|[+-]\\d\\d:\\d\\d)$")||!DateTimeOffset.TryParse((string)valor,CultureInfo.InvariantCulture,DateTimeStyles.None,out f))throw new ArgumentException("Indique una fecha ISO8601 con zona horaria.");return TelemetryObservation.UtcMoment(Categoria,Clave,DateTimeOffset.FromUnixTimeSeconds(f.ToUnixTimeSeconds()),ahora,o);default:throw new ArgumentException("Tipo no permitido.");}}
    /// <summary>
    /// Numero accepts only long, int, decimal, double and float, and a double NaN or infinity makes
    /// Convert.ToDecimal throw OverflowException. MismaDefinicion compares Id, type and unit and
    /// ignores enablement and SIDs.
    /// </summary>
    private static decimal Numero(object valor){ if(!(valor is long)&&!(valor is int)&&!(valor is decimal)&&!(valor is double)&&!(valor is float)) throw new ArgumentException("Número requerido.");return Convert.ToDecimal(valor,CultureInfo.InvariantCulture);}public bool MismaDefinicion(SenalExterna otra){return otra!=null&&Id==otra.Id&&Tipo==otra.Tipo&&Unidad==otra.Unidad;}
}
}

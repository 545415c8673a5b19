/*
 * Turns one service query result (`VistaWpf`) into the texts, levels, visibilities and percentages
 * shown on the WPF home screen. `ModeloInicioWpf` starts with placeholder texts. `Aplicar` then
 * rewrites every displayed value from a single result and raises one change notification, and
 * `MarcarConsulta` toggles the busy flag behind the refresh button. CPU and RAM figures come from
 * the first signal row with category "sistema", the matching key and a present but null tag;
 * `ProyectarGlobal` derives the texts and `PorcentajeAdmitido` the bar value. `OpcionNicDdnsWpf`
 * builds one network interface choice from an inventory row and address lists keyed by identifier
 * and family, and `TextoOpcionDdnsWpf` turns option keys into sentences, falling back to
 * `Humanizar`.
 */
using Renvedor.Comunicacion;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using Wpf.Ui.Controls;

namespace Renvedor.InterfazWpf;

/// <summary>Presentación explícita de los casos del resumen local.</summary>
internal sealed class ModeloInicioWpf : INotifyPropertyChanged
{
    /// <summary>
    /// Both series are cleared with Preparar(null) whenever a result does not offer recent
    /// readings, so stale curves never survive such a result.
    /// </summary>
    public SerieRecienteWpf CpuReciente { get; } = new();
    public SerieRecienteWpf RamReciente { get; } = new();
    public Visibility VisibilidadRecientes { get; private set; } = Visibility.Collapsed;
    /// <summary>
    /// The exact inverse of VisibilidadRecientes, so the recent-curves panel and the last-value
    /// panel are never shown together.
    /// </summary>
    public Visibility VisibilidadUltimoRegistro => VisibilidadRecientes != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
    public string ExplicacionActividad => VisibilidadRecientes == Visibility.Visible
        ? "Actividad reciente del equipo. Las curvas se mantienen también en bandeja."
        : "Último valor registrado. Esta versión del servicio no ofrece lecturas recientes.";
    internal string? CodigoFuncionamiento { get; private set; }
    public string Cabecera { get; private set; }
    public string Detalle { get; private set; }
    public string Funcionamiento { get; private set; }
    public string Conexion { get; private set; }
    public string Entrega { get; private set; }
    public double PorcentajeCpu { get; private set; }
    public double PorcentajeRam { get; private set; }
    /// <summary>
    /// Keyed on the level strings produced by EstadoVisualWpf.Clasificar; "Neutro" or any other
    /// unlisted level falls back to the information icon.
    /// </summary>
    public SymbolRegular IconoFuncionamiento => NivelFuncionamiento switch
    {
        "Correcto" => SymbolRegular.CheckmarkCircle24,
        "Error" => SymbolRegular.ErrorCircle24,
        "Advertencia" => SymbolRegular.Warning24,
        _ => SymbolRegular.Info24
    };
    public string Inventario { get; private set; }
    public string Configuracion { get; private set; }
    public string Causas { get; private set; }
    public string Advertencias { get; private set; }
    /// <summary>
    /// Hidden only when Codigos returned exactly "Ninguna comunicada"; the "not available"
    /// placeholders still show the panel.
    /// </summary>
    public Visibility VisibilidadCausas => Causas == "Ninguna comunicada" ? Visibility.Collapsed : Visibility.Visible;
    public Visibility VisibilidadAdvertencias => ResumenAdvertencias.Mostrar ? Visibility.Visible : Visibility.Collapsed;
    public string FechaConsulta { get; private set; }
    public string? FechaConsultaOriginal { get; private set; }
    public string? FechaCpuOriginal { get; private set; }
    public string? FechaRamOriginal { get; private set; }
    public string ValorCpu { get; private set; }
    public string EstadoCpu { get; private set; }
    public string FechaCpu { get; private set; }
    public string ValorRam { get; private set; }
    public string EstadoRam { get; private set; }
    public string FechaRam { get; private set; }
    /// <summary>
    /// All level strings start as "Neutro" and Aplicar resets them to it whenever the service is
    /// unavailable.
    /// </summary>
    public string NivelFuncionamiento { get; private set; } = "Neutro";
    public string NivelConexion { get; private set; } = "Neutro";
    public string NivelEntrega { get; private set; } = "Neutro";
    public string NivelCpu { get; private set; } = "Neutro";
    public string NivelRam { get; private set; } = "Neutro";
    /// <summary>
    /// Both values derive from the private flag and only refresh in the UI because MarcarConsulta
    /// raises a notification.
    /// </summary>
    public bool PuedeActualizar => !consultando;
    public string AccionConsulta => consultando ? "Consultando…" : "Actualizar";
    public string Equipo { get; } = Environment.MachineName;
    public string EstadoLateral { get; private set; } = "Consultando servicio";
    public string InventarioBreve { get; private set; } = "Inventario pendiente";
    public string SenalesActivas { get; private set; } = "Sin datos";
    // No representar porcentajes ausentes, inválidos o no admitidos.
    public Visibility VisibilidadBarraCpu { get; private set; } = Visibility.Collapsed;
    public Visibility VisibilidadBarraRam { get; private set; } = Visibility.Collapsed;
    /// <summary>
    /// Crear(null) seeds an initial warnings summary, so VisibilidadAdvertencias has a value before
    /// any query completes.
    /// </summary>
    public AdvertenciasInicioWpf ResumenAdvertencias { get; private set; } = AdvertenciasInicioWpf.Crear(null);
    public string ConsultaLocal { get; private set; } = "Todavía sin consultar";
    public string EstadoConfiguracion { get; private set; } = "Sin datos de consulta";
    public string RevisionAdministrativa { get; private set; } = "Revisión no disponible";
    public string DetallesConsulta { get; private set; } = "Aún no se ha recibido una respuesta del servicio.";
    public event PropertyChangedEventHandler? PropertyChanged;
    private bool consultando;

    internal ModeloInicioWpf()
    {
        Cabecera = "Consultando RenvedorAgent…";
        Detalle = "La información procede del servicio local.";
        Inventario = Configuracion = Conexion = Entrega = Funcionamiento = "Sin datos";
        Advertencias = Causas = "Clasificación todavía no disponible.";
        FechaConsulta = "Sin consulta completada";
        ValorCpu = ValorRam = "Sin registros";
        EstadoCpu = EstadoRam = "Esperando información del servicio";
        FechaCpu = FechaRam = "Sin fecha de registro";
    }

    /// <summary>
    /// Raises the all-properties notification so the button enablement and its caption update
    /// together.
    /// </summary>
    internal void MarcarConsulta(bool valor) { consultando = valor; Notificar(); }

    /// <summary>
    /// Every displayed property is overwritten from this one result and notification is raised only
    /// once at the end, so bindings never see a mix of old and new values.
    /// </summary>
    internal void Aplicar(VistaWpf vista, DateTimeOffset recibida)
    {
        Cabecera = vista.Disponible ? "RenvedorAgent disponible" : "RenvedorAgent no disponible";
        // Ambas capacidades de lectura global se negocian y se consumen
        // juntas. Una respuesta inválida no conserva ninguna curva antigua.
        object? latest;
        IReadOnlyDictionary<string, object?> capacidades = DatosWpf.Objeto(vista.Estado, "capabilities");
        // Equals also compares types, so the capability counts only when it is a boxed long 1; an
        // int 1 or a double 1.0 would hide the recent curves.
        bool recientes = vista.Disponible && capacidades.TryGetValue("latestReading", out latest) && Equals(latest, 1L);
        VisibilidadRecientes = recientes ? Visibility.Visible : Visibility.Collapsed;
        if (!recientes) { CpuReciente.Preparar(null); RamReciente.Preparar(null); }
        EstadoLateral = vista.Disponible ? "Servicio disponible" : "Sin respuesta del servicio";
        InventarioBreve = vista.Disponible && vista.Configuracion.Count > 0
            ? vista.Senales.Count.ToString(CultureInfo.CurrentCulture) + " señales"
            : "Inventario no disponible";
        // Only rows whose "habilitada" is a boxed true are counted; a missing key counts as not
        // enabled.
        SenalesActivas = vista.Disponible && vista.Configuracion.Count > 0
            ? vista.Senales.Count(f => Equals(f.ContainsKey("habilitada") ? f["habilitada"] : null, true)).ToString(CultureInfo.CurrentCulture) + " habilitadas"
            : "Sin datos de habilitación";
        // A null Codigo means a complete answer; otherwise the code is shown with the message, or
        // a generic text when the message is null.
        Detalle = vista.Codigo is null ? "Información recibida del servicio de este equipo."
            : vista.Codigo + " · " + (vista.Mensaje ?? "No se obtuvo información completa.");
        FechaConsulta = "Consulta recibida: " + FechasWpf.Local(recibida);
        FechaConsultaOriginal = FechasWpf.Original(recibida);
        // Kept as the raw code so it can be both humanized for display and classified into a
        // level.
        CodigoFuncionamiento = vista.Disponible ? ConsultorWpf.Texto(vista.Estado, "state") : null;
        Funcionamiento = vista.Disponible ? Humanizar(CodigoFuncionamiento) : "No disponible";
        Conexion = vista.Disponible ? Humanizar(ConsultorWpf.Texto(vista.Estado, "connectionState")) : "Sin datos del servicio";
        Entrega = vista.Disponible ? Humanizar(ConsultorWpf.Texto(vista.Estado, "deliveryState")) : "Sin datos del servicio";
        NivelFuncionamiento = vista.Disponible ? EstadoVisualWpf.Clasificar(CodigoFuncionamiento) : "Neutro";
        NivelConexion = vista.Disponible ? EstadoVisualWpf.Clasificar(ConsultorWpf.Texto(vista.Estado, "connectionState")) : "Neutro";
        NivelEntrega = vista.Disponible ? EstadoVisualWpf.Clasificar(ConsultorWpf.Texto(vista.Estado, "deliveryState")) : "Neutro";
        // Three cases: unavailable or no configuration, an empty inventory, or a count such as "4
        // señales locales".
        Inventario = !vista.Disponible || vista.Configuracion.Count == 0 ? "No disponible"
            : vista.Senales.Count == 0 ? "Sin señales en el inventario"
            : vista.Senales.Count.ToString(CultureInfo.CurrentCulture) + " señales locales";
        Configuracion = vista.Disponible && vista.Configuracion.Count > 0
            ? "Configuración local disponible · Revisión " + vista.Revision
            : "Configuración no disponible";
        ConsultaLocal = !vista.Disponible ? "Consulta no completada" : vista.Codigo is null ? "Respuesta recibida" : "Respuesta parcial";
        EstadoConfiguracion = !vista.Disponible ? "Sin datos de esta consulta"
            : vista.Configuracion.Count > 0 ? "Disponible para consulta" : "No disponible";
        RevisionAdministrativa = vista.Disponible && vista.Configuracion.Count > 0 && !string.IsNullOrEmpty(vista.Revision) ? "Revisión " + vista.Revision : "Revisión no disponible";
        // Each null part is replaced by its own placeholder, so the block always has five lines.
        DetallesConsulta = "Instancia del servicio: " + (vista.Instancia ?? "Sin información")
            + "\nÉpoca de configuración: " + (vista.Epoca ?? "Sin información")
            + "\nRevisión de configuración: " + (vista.Revision ?? "Sin información")
            + "\nCódigo de consulta: " + (vista.Codigo ?? "Ninguno comunicado")
            + "\nDetalle: " + (vista.Mensaje ?? "Sin detalle adicional comunicado.");
        ResumenAdvertencias = AdvertenciasInicioWpf.Crear(vista);
        IReadOnlyDictionary<string, object?> salud = DatosWpf.Objeto(vista.Estado, "health");
        // An empty or missing health object gives the same placeholder for causes and warnings.
        Causas = !vista.Disponible || salud.Count == 0 ? "Clasificación no disponible en esta respuesta." : Codigos(salud, "degradationCodes");
        Advertencias = !vista.Disponible || salud.Count == 0 ? "Clasificación no disponible en esta respuesta." : Codigos(salud, "warningCodes");
        // The note is added only when health carries "truncated" as a boxed true, so an empty
        // health never gets it.
        if (Equals(salud.ContainsKey("truncated") ? salud["truncated"] : null, true)) Advertencias += "\nResumen acotado por el servicio.";
        string valor, estado, fecha, originalFecha, nivel;
        // The same locals are reused for CPU and then RAM; each call assigns every out value
        // before returning.
        ProyectarGlobal(vista, "cpu_uso", out valor, out estado, out fecha, out originalFecha, out nivel);
        ValorCpu = valor; EstadoCpu = estado; FechaCpu = fecha; FechaCpuOriginal = originalFecha; NivelCpu = nivel;
        ProyectarGlobal(vista, "ram_uso", out valor, out estado, out fecha, out originalFecha, out nivel);
        ValorRam = valor; EstadoRam = estado; FechaRam = fecha; FechaRamOriginal = originalFecha; NivelRam = nivel;
        double porcentaje;
        // When the value is not admitted the out value is 0, so the bar is hidden and its
        // percentage reset.
        VisibilidadBarraCpu = PorcentajeAdmitido(vista, "cpu_uso", out porcentaje) ? Visibility.Visible : Visibility.Collapsed;
        PorcentajeCpu = porcentaje;
        VisibilidadBarraRam = PorcentajeAdmitido(vista, "ram_uso", out porcentaje) ? Visibility.Visible : Visibility.Collapsed;
        PorcentajeRam = porcentaje;
        Notificar();
    }

    /// <summary>
    /// Admits a bar value only from a valid or partial observation holding a boxed numeric value
    /// within 0 to 100 inclusive.
    /// </summary>
    private static bool PorcentajeAdmitido(VistaWpf vista, string clave, out double porcentaje)
    {
        porcentaje = 0;
        if (!vista.Disponible) return false;
        // The row must have a "tag" key whose value is null; rows without that key or with a tag
        // are ignored, and the first match wins.
        IReadOnlyDictionary<string, object?>? fila = vista.Senales.FirstOrDefault(f =>
            ConsultorWpf.Texto(f, "categoria") == "sistema" && ConsultorWpf.Texto(f, "clave") == clave
            && f.ContainsKey("tag") && f["tag"] is null);
        if (fila is null) return false;
        IReadOnlyDictionary<string, object?> observacion = DatosWpf.Objeto(fila, "ultima_observacion_admitida");
        string calidad = ConsultorWpf.Texto(observacion, "calidad");
        // && binds tighter than ||, so this rejects any other quality, a missing value, or a
        // non-numeric value such as a string.
        if (calidad != "valida" && calidad != "parcial"
            || !observacion.TryGetValue("valorNumero", out object? bruto)
            || bruto is not (decimal or int or long or double)) return false;
        double valor = Convert.ToDouble(bruto, CultureInfo.InvariantCulture);
        // A value of 100 is admitted and 100.5 is rejected; the NaN and infinity checks matter
        // only for boxed doubles.
        if (double.IsNaN(valor) || double.IsInfinity(valor) || valor < 0 || valor > 100) return false;
        porcentaje = valor;
        return true;
    }

    /// <summary>
    /// Starts every output from a default and returns early at each missing piece, so callers
    /// always get assigned texts.
    /// </summary>
    private static void ProyectarGlobal(VistaWpf vista, string clave, out string valor, out string estado, out string fecha, out string? originalUtc, out string nivel)
    {
        valor = vista.Disponible ? "Sin registros" : "Sin datos del servicio";
        estado = "Sin señal en el inventario consultado";
        fecha = "Sin fecha de registro";
        originalUtc = FechasWpf.Original(null);
        nivel = "Neutro";
        // An unavailable service keeps the defaults but replaces the state text.
        if (!vista.Disponible) { estado = "Consulta no disponible"; return; }
        IReadOnlyDictionary<string, object?>? fila = vista.Senales.FirstOrDefault(f =>
            ConsultorWpf.Texto(f, "categoria") == "sistema" && ConsultorWpf.Texto(f, "clave") == clave
            && f.ContainsKey("tag") && f["tag"] is null);
        if (fila is null) return;
        nivel = EstadoVisualWpf.Senal(fila);
        IReadOnlyDictionary<string, object?> observacion = DatosWpf.Objeto(fila, "ultima_observacion_admitida");
        // Precedence: disabled beats "collection pending", which beats the humanized row state.
        estado = Equals(fila.ContainsKey("habilitada") ? fila["habilitada"] : null, false) ? "Desactivada"
            : Equals(fila.ContainsKey("recopilacion_disponible") ? fila["recopilacion_disponible"] : null, false) ? "Recopilación pendiente de aplicación"
            : Humanizar(ConsultorWpf.Texto(fila, "estado"));
        if (observacion.Count == 0)
        {
            // The waiting note is added only to ordinary states, since a disabled or pending
            // signal is not expected to report.
            if (estado is not "Desactivada" and not "Recopilación pendiente de aplicación")
                estado += " · Esperando el primer registro";
            return;
        }
        if (observacion.TryGetValue("valorNumero", out object? v) && v is decimal or long or double or int)
        {
            // Formats with up to two decimals in the current culture, e.g. 42.5 gives "42,5 %"
            // under a Spanish culture and 42 gives "42 %"; a double outside the decimal range, NaN
            // or infinity throws OverflowException.
            try { valor = Convert.ToDecimal(v, CultureInfo.InvariantCulture).ToString("0.##", CultureInfo.CurrentCulture) + " %"; }
            catch (OverflowException) { valor = "Valor no representable"; }
        }
        else valor = "Valor no disponible";
        string ultimoEstado = Humanizar(ConsultorWpf.Texto(observacion, "calidad"));
        // The quality is appended only when it differs, ignoring case, e.g. state "Válida" with
        // quality "valida" adds nothing.
        if (!string.Equals(estado, ultimoEstado, StringComparison.CurrentCultureIgnoreCase)) estado += " · Último registro: " + ultimoEstado;
        // An unreadable timestamp leaves the default date texts in place.
        DateTimeOffset? referencia = FechasWpf.Leer(ConsultorWpf.Texto(observacion, "observadoEnUtc"));
        if (referencia is not null)
        {
            fecha = FechasWpf.Local(referencia.Value);
            originalUtc = FechasWpf.Original(referencia);
        }
    }

    /// <summary>
    /// Returns at most 32 codes, one per line.
    /// </summary>
    private static string Codigos(IReadOnlyDictionary<string, object?> salud, string campo)
    {
        // A string is rejected even though it is enumerable, so its characters are never listed as
        // codes.
        if (!salud.TryGetValue(campo, out object? bruto) || bruto is string || bruto is not System.Collections.IEnumerable lista) return "Clasificación no disponible.";
        // Non-string items are skipped without error.
        var valores = lista.Cast<object?>().OfType<string>().Take(32).ToArray();
        // An empty result gives "Ninguna comunicada", the exact text that hides the causes panel.
        return valores.Length == 0 ? "Ninguna comunicada" : string.Join("\n", valores);
    }

    /// <summary>
    /// Three keys have fixed accented texts; any other has underscores turned into spaces and its
    /// first letter capitalized, e.g. "sin_conexion" gives "Sin conexion".
    /// </summary>
    internal static string Humanizar(string? valor)
    {
        // This guard also keeps the later texto[0] from running on an empty string.
        if (string.IsNullOrEmpty(valor)) return "Sin datos";
        if (valor == "valida") return "Válida";
        if (valor == "error_lectura") return "Error de lectura";
        if (valor == "autenticacion_suspendida") return "Autenticación suspendida";
        string texto = valor.Replace('_', ' ');
        return char.ToUpper(texto[0], CultureInfo.CurrentCulture) + texto.Substring(1);
    }

    /// <summary>
    /// An empty property name tells WPF bindings that every property may have changed.
    /// </summary>
    private void Notificar() => PropertyChanged?.Invoke(this, new(string.Empty));
}

/// <summary>Opción de interfaz concreta reconstruida desde relaciones previas.</summary>
internal sealed class OpcionNicDdnsWpf
{
    public string Identificador { get; }
    public string Nombre { get; }
    public string ResumenIp { get; }
    public bool ConIp { get; }
    public bool DatosCompletos { get; }

    /// <summary>
    /// `direcciones` is keyed as identifier, "|", then "ipv4" or "ipv6".
    /// </summary>
    internal OpcionNicDdnsWpf(
        IReadOnlyDictionary<string, object?> fila,
        IDictionary<string, object?> direcciones)
    {
        Identificador = ConsultorWpf.Texto(fila, "nic_guid");
        Nombre = ConsultorWpf.Texto(fila, "alias");
        // The identifier stands in as the name when no alias is given.
        if (Nombre.Length == 0)
        {
            Nombre = Identificador;
        }

        List<string> visibles = new();
        int relacionesDisponibles = 0;
        foreach (string familia in new[] { "ipv4", "ipv6" })
        {
            // A family whose entry is missing or not a sequence of dictionaries is skipped and
            // does not count towards complete data.
            if (!direcciones.TryGetValue(Identificador + "|" + familia, out object? valor) ||
                valor is not IEnumerable<IReadOnlyDictionary<string, object?>> relaciones)
            {
                continue;
            }

            relacionesDisponibles++;
            foreach (IReadOnlyDictionary<string, object?> relacion in relaciones)
            {
                // Only relations marked explicitly false are skipped; a missing "vigente" keeps
                // the address.
                if (Equals(relacion.ContainsKey("vigente") ? relacion["vigente"] : null, false))
                {
                    continue;
                }

                string direccion = ConsultorWpf.Texto(relacion, "direccion");
                if (direccion.Length > 0)
                {
                    visibles.Add(direccion + " (" + (familia == "ipv4" ? "IPv4" : "IPv6") + ")");
                }
            }
        }

        // The interface itself counts as current only when its own "vigente" is a boxed true.
        bool vigente = Equals(fila.ContainsKey("vigente") ? fila["vigente"] : null, true);
        ConIp = vigente && visibles.Count > 0;
        // Complete data requires both families to be present for a current interface, even when
        // they hold no addresses.
        DatosCompletos = vigente && relacionesDisponibles == 2;

        // With five addresses the summary shows the first three joined by " · " and then " · +2
        // direcciones"; with none it tells an empty complete answer apart from missing lists.
        ResumenIp = vigente
            ? visibles.Count == 0
                ? DatosCompletos
                    ? "Sin IP en la última consulta"
                    : "No se han podido consultar las direcciones"
                : string.Join(" · ", visibles.Take(3)) +
                    (visibles.Count > 3 ? " · +" + (visibles.Count - 3).ToString() + " direcciones" : "")
            : "Información no disponible o pendiente de actualizar";
    }
}

/// <summary>Convierte la clave administrativa en una frase visible.</summary>
public sealed class TextoOpcionDdnsWpf : global::System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Non-string values reach Describir as null and come back as "Sin datos".
    /// </summary>
    public object Convert(object? valor, System.Type tipo, object? parametro, System.Globalization.CultureInfo cultura)
        => Describir(valor as string);

    internal static string Describir(string? valor) => valor switch
    {
        "observada" => "Usar la dirección que detecta Jalnevex",
        "declarada" => "Usar una conexión de red de este equipo",
        "unica" => "Usar la única dirección utilizable",
        "direccion_fijada" => "Elegir una dirección concreta",
        _ => ModeloInicioWpf.Humanizar(valor)
    };

    /// <summary>
    /// Returning Binding.DoNothing leaves the binding source unchanged, so this converter is
    /// one-way only.
    /// </summary>
    public object ConvertBack(object? valor, System.Type tipo, object? parametro, System.Globalization.CultureInfo cultura)
        => global::System.Windows.Data.Binding.DoNothing;
}

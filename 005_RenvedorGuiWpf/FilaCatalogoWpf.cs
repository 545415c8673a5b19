using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Renvedor.Comunicacion;
using Wpf.Ui.Controls;

namespace Renvedor.InterfazWpf;

/// <summary>Fila de las listas de señales y de concesiones DDNS. <see cref="Fecha"/> es la hora local de la
/// medida (o de la última actualización remota de la concesión), la columna «hora local» de la lista.
/// Las filas que siguen existiendo se conservan entre consultas y solo se actualizan.</summary>
internal sealed class FilaCatalogoWpf : INotifyPropertyChanged
{
    private SerieRecienteWpf? serieReciente;
    private GrupoCatalogoWpf familia = null!, relevancia = null!, recurso = null!;

    public string Identidad { get; }
    public string Nombre { get; private set; } = "";
    public string Estado { get; private set; } = "";
    public string Calidad { get; private set; } = "";
    public string Fecha { get; private set; } = "";
    public string Ruta { get; private set; } = "";
    public string Detalle { get; private set; } = "";
    public string NivelEstado { get; private set; } = "Neutro";
    public bool? Habilitada { get; private set; }
    public bool EsNicBasica { get; private set; }
    public bool TieneMedicionNic { get; private set; }
    public event PropertyChangedEventHandler? PropertyChanged;

    public SerieRecienteWpf? SerieReciente { get => serieReciente; set { serieReciente = value; Notificar(nameof(SerieReciente)); } }
    public GrupoCatalogoWpf Familia { get => familia; set { familia = value; Notificar(nameof(Familia)); } }
    public GrupoCatalogoWpf Relevancia { get => relevancia; set { relevancia = value; Notificar(nameof(Relevancia)); } }
    public GrupoCatalogoWpf Recurso { get => recurso; set { recurso = value; Notificar(nameof(Recurso)); } }

    private FilaCatalogoWpf(string identidad) => Identidad = identidad;

    internal static FilaCatalogoWpf Senal(IReadOnlyDictionary<string, object?> fila)
    {
        var categoria = ConsultorWpf.Texto(fila, "categoria");
        var clave = ConsultorWpf.Texto(fila, "clave");
        var tag = ConsultorWpf.Texto(fila, "tag");
        var observacion = DatosWpf.Objeto(fila, "ultima_observacion_admitida");
        var estado = ConsultorWpf.Texto(fila, "estado");
        var nombreRecurso = ConsultorWpf.Texto(DatosWpf.Objeto(fila, "recurso"), "nombre_original");
        // The resource name falls back to the tag. With no tag either, the row stands for the
        // whole machine.
        if (nombreRecurso.Length == 0) nombreRecurso = tag.Length > 0 ? tag : "Todo el equipo";
        // This identity is what lets the page match and keep this row across queries, so it has to
        // be stable for the same signal.
        var resultado = new FilaCatalogoWpf(CatalogoSeriesRecientesWpf.Identidad(fila))
        {
            Habilitada = fila.TryGetValue("habilitada", out var habilitada) && habilitada is bool valor ? valor : null,
            NivelEstado = EstadoVisualWpf.Senal(fila),
            EsNicBasica = categoria == "sistema" && clave is "red_recepcion" or "red_transmision",
            Ruta = categoria + " / " + clave + (tag.Length > 0 ? " / " + tag : ""),
            Fecha = observacion.Count == 0 ? "Sin fecha de registro" : FechasWpf.Local(ConsultorWpf.Texto(observacion, "observadoEnUtc")),
            Calidad = observacion.Count > 0 ? ModeloInicioWpf.Humanizar(ConsultorWpf.Texto(observacion, "calidad")) : ModeloInicioWpf.Humanizar(estado)
        };
        // System keys get fixed readable names; other rows show "categoria / clave". A tagged row
        // adds the resource name after " · ".
        resultado.Nombre = (categoria == "sistema" ? clave switch
        {
            "cpu_uso" => "Uso del procesador",
            "ram_uso" => "Uso de la memoria",
            "disco_espacio" => "Espacio usado",
            "disco_actividad" => "Actividad del disco",
            "red_recepcion" => "Recepción",
            "red_transmision" => "Transmisión",
            _ => ModeloInicioWpf.Humanizar(clave)
        } : categoria + " / " + clave) + (tag.Length > 0 ? " · " + nombreRecurso : "");
        // Desactivada outranks everything. Only boxed numeric types are formatted, and "0.##"
        // keeps at most two decimals, so 12.3456 shows as 12.35 followed by the unit.
        resultado.Estado = resultado.Habilitada == false ? "Desactivada"
            : observacion.Count == 0 ? "Sin registros"
            : observacion.TryGetValue("valorNumero", out var numero) && numero is decimal or int or long or double
                ? Convert.ToDecimal(numero, CultureInfo.InvariantCulture).ToString("0.##", CultureInfo.CurrentCulture) + " " + ConsultorWpf.Texto(observacion, "unidad")
                : "Valor no disponible";
        resultado.Detalle = ContextoSenalWpf.Describir(fila) + "\n\nEstado comunicado: " + ModeloInicioWpf.Humanizar(estado) +
            "\nIdentidad técnica: " + resultado.Ruta;
        // A usable measurement needs the row explicitly enabled, a last quality of valida or
        // parcial, and a state not classified as Error or Advertencia.
        var medicion = resultado.Habilitada == true && ConsultorWpf.Texto(observacion, "calidad") is "valida" or "parcial"
            && EstadoVisualWpf.Clasificar(estado) is not ("Error" or "Advertencia");
        // A NIC measurement is that same rule restricted to the two network keys.
        resultado.TieneMedicionNic = resultado.EsNicBasica && medicion;
        var nombreFamilia = categoria != "sistema" ? ModeloInicioWpf.Humanizar(categoria)
            : clave switch { "cpu_uso" => "Procesador", "ram_uso" => "Memoria", "disco_espacio" or "disco_actividad" => "Almacenamiento", "red_recepcion" or "red_transmision" => "Red", _ => "Sistema" };
        // NUL separators keep the parts from running into each other, so "a" + "b c" and "a b" +
        // "c" give different group identities.
        var idFamilia = "senal\0" + categoria + "\0" + nombreFamilia;
        // Each row builds fresh group objects. Sharing one instance per identity, and so keeping
        // what the user expanded, is up to the page.
        resultado.familia = new GrupoCatalogoWpf(idFamilia, nombreFamilia, SymbolRegular.Info24, true, false, true, 0, "");
        // Rows with a measurement sort first (order 0) and start open. The rest sort after (order
        // 1) and start collapsed.
        resultado.relevancia = medicion
            ? new GrupoCatalogoWpf(idFamilia + "\0disponibilidad\0con", "Con medición disponible", SymbolRegular.Gauge24, false, false, true, 0, "")
            : new GrupoCatalogoWpf(idFamilia + "\0disponibilidad\0otras", "Sin medición disponible", SymbolRegular.Info24, false, false, false, 1,
                "Desactivadas, ausentes o sin lecturas utilizables.");
        // An empty tag gives an identity ending in "\0recurso\0", so all untagged signals of a
        // family share one resource group.
        resultado.recurso = new GrupoCatalogoWpf(idFamilia + "\0recurso\0" + tag, nombreRecurso, SymbolRegular.Info24, false, true, true, 0, "");
        return resultado;
    }

    internal static FilaCatalogoWpf Ddns(IReadOnlyDictionary<string, object?> fila, VistaDdnsWpf datos)
    {
        var remoto = DatosWpf.Objeto(fila, "remoto");
        var registro = DatosWpf.Objeto(remoto, "registro");
        var local = DatosWpf.Objeto(fila, "local");
        var estado = ConsultorWpf.Texto(local, "estado");
        var modo = ConsultorWpf.Texto(local, "modo");
        var nic = ConsultorWpf.Texto(DatosWpf.Objeto(local, "fuente"), "nic_guid");
        // The interface is matched by nic_guid. If none matches or its alias is empty, the native
        // alias is used, and the route shows the raw GUID only when both are empty.
        var interfaz = datos.Interfaces.FirstOrDefault(i => ConsultorWpf.Texto(i, "nic_guid") == nic);
        var alias = interfaz is null ? "" : ConsultorWpf.Texto(interfaz, "alias");
        if (alias.Length == 0) alias = ConsultorWpf.Texto(local, "alias_nativo");
        var resultado = new FilaCatalogoWpf(ConsultorWpf.Texto(fila, "concesion_id"))
        {
            Nombre = registro.Count == 0 ? ConsultorWpf.Texto(fila, "concesion_id") : ConsultorWpf.Texto(registro, "tipo") + " · " + ConsultorWpf.Texto(registro, "nombre"),
            Ruta = modo.Length == 0 ? "Sin configurar en este equipo" : TextoOpcionDdnsWpf.Describir(modo) + (modo == "declarada" ? " · " + (alias.Length > 0 ? alias : nic) : ""),
            Estado = PresentacionDdnsWpf.Describir(estado),
            Calidad = Equals(remoto.ContainsKey("vigente") ? remoto["vigente"] : null, true) ? "Vigente" : "No vigente",
            Fecha = FechasWpf.Local(ConsultorWpf.Texto(DatosWpf.Objeto(remoto, "timestamps"), "actualizadaEnUtc")),
            NivelEstado = EstadoVisualWpf.Clasificar(estado)
        };
        // The detail ends with the whole row serialized, so support sees exactly what the service
        // sent.
        resultado.Detalle = "Autorización DNS: " + resultado.Identidad + "\nVersión remota: " + ConsultorWpf.Texto(remoto, "version") +
            "\nEstado: " + ModeloInicioWpf.Humanizar(estado) + (ConsultorWpf.Texto(local, "codigo").Length > 0 ? " · " + ConsultorWpf.Texto(local, "codigo") : "") +
            "\nDirección: " + resultado.Ruta + "\n\nDatos originales:\n" + Representar(fila);
        return resultado;
    }

    /// <summary>Texto técnico de un dato recibido, en el mismo JSON que viaja por el canal.</summary>
    internal static string Representar(object? valor)
    {
        // Null is shown as Sin datos. Only ErrorProtocolo falls back to plain text; any other
        // exception reaches the caller.
        if (valor is null) return "Sin datos";
        try { return System.Text.Encoding.UTF8.GetString(JsonEstricto.Escribir(valor)); }
        catch (ErrorProtocolo) { return Convert.ToString(valor, CultureInfo.InvariantCulture) ?? ""; }
    }

    /// <summary>
    /// Copies everything from a freshly built row into this kept instance, so existing bindings
    /// refresh instead of the list swapping items.
    /// </summary>
    internal void ActualizarDesde(FilaCatalogoWpf otra)
    {
        Nombre = otra.Nombre; Estado = otra.Estado; Calidad = otra.Calidad; Fecha = otra.Fecha; Ruta = otra.Ruta; Detalle = otra.Detalle;
        NivelEstado = otra.NivelEstado; Habilitada = otra.Habilitada; EsNicBasica = otra.EsNicBasica; TieneMedicionNic = otra.TieneMedicionNic;
        // Backing fields are set directly so that each property is notified exactly once, in the
        // loop below. The recent series is replaced too and may become null.
        serieReciente = otra.serieReciente; familia = otra.familia; relevancia = otra.relevancia; recurso = otra.recurso;
        foreach (var propiedad in new[] { nameof(Nombre), nameof(Estado), nameof(Calidad), nameof(Fecha), nameof(Ruta), nameof(Detalle), nameof(NivelEstado),
                     nameof(Habilitada), nameof(EsNicBasica), nameof(TieneMedicionNic), nameof(SerieReciente), nameof(Familia), nameof(Relevancia), nameof(Recurso) })
            Notificar(propiedad);
    }

    private void Notificar(string propiedad) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propiedad));
}

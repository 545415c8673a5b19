using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Renvedor.InterfazWpf;

/// <summary>Condiciones locales comunicadas por el servicio (health.warningCodes), agrupadas por su origen,
/// y los recursos de las señales habilitadas que tienen hoy un motivo propio.</summary>
internal sealed class AdvertenciasInicioWpf
{
    internal sealed class Apartado
    {
        public string Titulo { get; }
        public string Descripcion { get; }
        internal Apartado(string titulo, string descripcion) { Titulo = titulo; Descripcion = descripcion; }
    }

    public string Resumen { get; }
    public string Limitacion { get; }
    public bool Mostrar { get; }
    public IReadOnlyList<Apartado> Grupos { get; }
    public IReadOnlyList<Apartado> Recursos { get; }

    private AdvertenciasInicioWpf(string resumen, string limitacion, IReadOnlyList<Apartado> grupos, IReadOnlyList<Apartado> recursos)
    {
        Resumen = resumen;
        Limitacion = limitacion;
        Grupos = grupos;
        Recursos = recursos;
        // Nothing is shown when there are no codes and no resources, even though the summary text
        // is still set.
        Mostrar = grupos.Count > 0 || recursos.Count > 0;
    }

    internal static AdvertenciasInicioWpf Crear(VistaWpf? vista)
    {
        const string Limite = "Las advertencias describen condiciones de este equipo comunicadas por el servicio; no confirman ni descartan la recepción en Jalnevex.";
        if (vista?.Disponible != true)
            return new("Sin datos del servicio.", "Las condiciones locales se clasifican cuando el servicio responde.", Array.Empty<Apartado>(), Array.Empty<Apartado>());
        var salud = DatosWpf.Objeto(vista.Estado, "health");
        // A string is itself IEnumerable of chars, so it is rejected explicitly; a missing or
        // non-list value means the service did not classify, not that there are no warnings.
        if (!salud.TryGetValue("warningCodes", out var bruto) || bruto is string || bruto is not IEnumerable lista)
            return new("Clasificación no disponible en esta respuesta.", Limite, Array.Empty<Apartado>(), Array.Empty<Apartado>());
        // Non-string entries are dropped and duplicates removed by ordinal comparison; at most 32
        // codes count toward the summary.
        var codigos = lista.Cast<object?>().OfType<string>().Distinct(StringComparer.Ordinal).Take(32).ToArray();
        var grupos = codigos.GroupBy(Origen).Select(g => new Apartado(g.Key, string.Join("\n", g.Select(ModeloInicioWpf.Humanizar)))).ToArray();
        var recursos = vista.Senales
            .Where(f => Equals(f.ContainsKey("habilitada") ? f["habilitada"] : null, true) && ConsultorWpf.Texto(f, "ultimo_error").Length > 0)
            .GroupBy(f => ConsultorWpf.Texto(f, "clave").Split('_')[0] + "\0" + ConsultorWpf.Texto(f, "tag"), StringComparer.Ordinal)
            .Take(32)
            .Select(g => new Apartado(Recurso(g.First()), string.Join("\n", g.Select(f => ModeloInicioWpf.Humanizar(ConsultorWpf.Texto(f, "ultimo_error"))).Distinct())))
            .ToArray();
        var resumen = codigos.Length == 0 ? "No se han comunicado advertencias locales."
            : codigos.Length == 1 ? "1 advertencia local comunicada." : codigos.Length + " advertencias locales comunicadas.";
        if (recursos.Length > 0) resumen += " Recursos con motivos actuales: " + recursos.Length + ".";
        return new(resumen, Limite, grupos, recursos);
    }

    private static string Origen(string codigo) => codigo switch
    {
        _ when codigo.StartsWith("ddns_", StringComparison.Ordinal) => "DNS dinámico",
        "enlace_desconectado" or "interfaz_desconectada" or "capacidad_desconocida" or "identidad_nic_no_disponible"
            or "descubrimiento_nics_fallido" => "Conexiones de red",
        "medio_no_listo" or "topologia_no_soportada" or "identidad_volumen_no_disponible"
            or "descubrimiento_unidades_fallido" => "Unidades de almacenamiento",
        "recurso_ausente" => "Recursos ausentes",
        _ => "Otras condiciones"
    };

    private static string Recurso(IReadOnlyDictionary<string, object?> fila)
    {
        var nombre = ConsultorWpf.Texto(DatosWpf.Objeto(fila, "recurso"), "nombre_original");
        var tag = ConsultorWpf.Texto(fila, "tag");
        // Fallback order: the original resource name, then the tag, then a generic label.
        return nombre.Length > 0 ? nombre : tag.Length > 0 ? tag : "Este equipo";
    }
}

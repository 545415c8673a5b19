using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Renvedor.Comunicacion;
using Renvedor.Persistencia;

namespace Renvedor.Servicio;

/// <summary>Puntos observables del ciclo de un destino (pruebas).</summary>
internal enum EtapaDestino
{
    CandidatoPreparado, AntesDeManifest, ManifestConfirmado, AntesDeEliminar, GeneracionEliminada, LimpiezaConfirmada
}

/// <summary>
/// Buffers por generación bajo raiz/sdk/&lt;g:N&gt; (la carpeta que abre PropietarioSdk) y el manifest
/// raiz/sdk/manifest.json que atribuye la generación activa a su URL y agente, fuera de la base de
/// configuración, para reutilizar el buffer tras una reconstrucción.
/// </summary>
internal sealed class ArchivosDestino
{
    private const string Base = "telemetry.sqlite3";
    private readonly string carpeta;
    private readonly string manifest;

    /// <summary>
    /// Loads the generation listing and the manifest at once. Directory names are generation GUIDs
    /// in "N" format, and Actualizar reloads every public property from disk.
    /// </summary>
    internal ArchivosDestino(string raiz)
    {
        carpeta = Path.Combine(Path.GetFullPath(raiz), "sdk");
        manifest = Path.Combine(carpeta, "manifest.json");
        Actualizar();
    }

    internal Guid? GeneracionManifest { get; private set; }
    internal string? UrlManifest { get; private set; }
    internal Guid? AgenteManifest { get; private set; }
    internal IReadOnlyList<Guid> Generaciones { get; private set; } = [];

    internal string Ruta(Guid generacion) => Path.Combine(carpeta, generacion.ToString("N"));

    internal void ExigirExistente(Guid generacion)
    {
        if (!File.Exists(Path.Combine(Ruta(generacion), Base)))
            throw new ErrorPersistencia("buffer_ausente", "Falta el buffer de la generación configurada.");
    }

    /// <summary>
    /// Refuses the active generation. A directory that is already gone is not an error, and the
    /// listing is refreshed afterwards.
    /// </summary>
    internal void Eliminar(Guid generacion, Guid? activa)
    {
        if (generacion == activa)
            throw new InvalidOperationException("No se elimina el buffer de la generación activa.");
        string ruta = Ruta(generacion);
        if (Directory.Exists(ruta)) Directory.Delete(ruta, true);
        Actualizar();
    }

    internal void Guardar(ConfiguracionPersistida configuracion)
    {
        Directory.CreateDirectory(carpeta);
        var datos = new Dictionary<string, object?>
        {
            ["generacion"] = configuracion.GeneracionBuffer?.ToString("D"),
            ["url"] = configuracion.Url,
            ["agente"] = configuracion.Agente?.ToString("D")
        };
        // The manifest goes to a side file that is flushed to disk before being swapped in, so a
        // crash leaves either the old or the new manifest whole. FileMode.Create truncates any
        // leftover side file.
        string temporal = manifest + ".tmp";
        using (var archivo = new FileStream(temporal, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            byte[] contenido = JsonEstricto.Escribir(datos);
            archivo.Write(contenido, 0, contenido.Length);
            archivo.Flush(true);
        }
        if (File.Exists(manifest)) File.Replace(temporal, manifest, null);
        else File.Move(temporal, manifest);
        Actualizar();
    }

    internal void Actualizar()
    {
        // Subdirectories whose names do not parse as "N"-format GUIDs are ignored, and the list is
        // sorted.
        Generaciones = Directory.Exists(carpeta)
            ? [.. Directory.GetDirectories(carpeta)
                .Select(d => Guid.TryParseExact(Path.GetFileName(d), "N", out var g) ? g : Guid.Empty)
                .Where(g => g != Guid.Empty).OrderBy(g => g)]
            : [];
        GeneracionManifest = null; UrlManifest = null; AgenteManifest = null;
        if (!File.Exists(manifest)) return;
        // A malformed manifest or one missing a field leaves all three values null, which means no
        // attribution. I/O and access errors still propagate.
        try
        {
            var datos = (Dictionary<string, object>)JsonEstricto.Leer(File.ReadAllBytes(manifest));
            GeneracionManifest = Guid.Parse((string)datos["generacion"]);
            UrlManifest = (string)datos["url"];
            AgenteManifest = Guid.Parse((string)datos["agente"]);
        }
        catch (Exception error) when (error is not IOException and not UnauthorizedAccessException)
        {
            GeneracionManifest = null; UrlManifest = null; AgenteManifest = null;
        }
    }
}

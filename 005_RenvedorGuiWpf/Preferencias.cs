/*
 * Stores the GUI's own settings in a small versioned JSON file under the user's local application
 * data, and manages the current user's Windows startup entry. PreferenciasWpf holds validated
 * values. ArchivoPreferenciasWpf reads them strictly with a fallback to defaults, and writes
 * through a temporary file, refusing to overwrite a file it could not read. InicioUsuarioWpf
 * builds the quoted startup command, writes or deletes one value under the user's Run key, and
 * reads it back to confirm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using Microsoft.Win32;
using Renvedor.Comunicacion;

namespace Renvedor.InterfazWpf;

internal sealed class PreferenciasWpf
{
    internal bool InicioAutomatico { get; }
    internal bool Notificaciones { get; }
    internal string Tema { get; }

    internal PreferenciasWpf(bool inicioAutomatico = false, bool notificaciones = true, string tema = "sistema")
    {
        // Same four themes as EsTema; anything else, null included, throws, and the defaults are
        // what Leer returns on a missing or unreadable file.
        if (tema != "sistema" && tema != "claro" && tema != "oscuro" && tema != "contraste")
        {
            throw new ArgumentException("Tema no reconocido.");
        }

        InicioAutomatico = inicioAutomatico;
        Notificaciones = notificaciones;
        Tema = tema;
    }
}

/// <summary>Persistencia propia de la GUI.</summary>
internal sealed class ArchivoPreferenciasWpf
{
    private readonly string ruta;

    internal ArchivoPreferenciasWpf()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renvedor.Gui.Wpf", "gui.json"))
    {
    }

    internal ArchivoPreferenciasWpf(string ruta)
    {
        // Resolved to an absolute path once, against the current directory at construction.
        this.ruta = Path.GetFullPath(ruta);
    }

    internal PreferenciasWpf Leer(out string incidencia)
    {
        incidencia = null;
        try
        {
            if (!File.Exists(ruta))
            {
                // Opening a missing file throws FileNotFoundException, or
                // DirectoryNotFoundException when the folder is missing too, so both reach the
                // catches that return defaults without an incidence.
                using var inexistente = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read);
            }

            var bytes = File.ReadAllBytes(ruta);
            var leido = JsonEstricto.Leer(bytes) as Dictionary<string, object>;
            // Exactly these four keys are required: version 1 as a long, two booleans and a known
            // theme; an extra key or version 2 counts as incompatible.
            if (leido == null || leido.Count != 4 || !leido.ContainsKey("version") || !Equals(leido["version"], 1L) ||
                !leido.ContainsKey("inicio_automatico") || !(leido["inicio_automatico"] is bool) ||
                !leido.ContainsKey("notificaciones") || !(leido["notificaciones"] is bool) ||
                !leido.ContainsKey("tema") || !(leido["tema"] is string tema) || !EsTema(tema))
            {
                throw new InvalidDataException("Preferencias incompatibles.");
            }

            return new PreferenciasWpf((bool)leido["inicio_automatico"], (bool)leido["notificaciones"], (string)leido["tema"]);
        }
        catch (FileNotFoundException)
        {
            return new PreferenciasWpf();
        }
        catch (DirectoryNotFoundException)
        {
            return new PreferenciasWpf();
        }
        catch (Exception caso) when (caso is IOException || caso is InvalidDataException || caso is UnauthorizedAccessException || caso is SecurityException || caso is ErrorProtocolo)
        {
            incidencia = "No se pudieron leer las preferencias de esta cuenta; se utilizan los valores iniciales sin sobrescribir el archivo.";
            return new PreferenciasWpf();
        }
    }

    private static bool EsTema(string tema) => tema == "sistema" || tema == "claro" || tema == "oscuro" || tema == "contraste";

    internal void Guardar(PreferenciasWpf preferencias)
    {
        // Guardar tampoco convierte un archivo conflictivo en configuración limpia: se revisa justo antes del reemplazo.
        Leer(out var incidenciaAnterior);
        if (incidenciaAnterior != null)
        {
            throw new InvalidDataException("Se conserva el archivo de preferencias que no pudo leerse.");
        }

        var carpeta = Path.GetDirectoryName(ruta);
        Directory.CreateDirectory(carpeta);
        // Placed in the target's folder under a random name, so the final Replace or Move stays on
        // one volume.
        var temporalNombre = Path.Combine(carpeta, ".gui-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            var bytes = JsonEstricto.Escribir(new Dictionary<string, object>
            {
                ["version"] = 1L,
                ["inicio_automatico"] = preferencias.InicioAutomatico,
                ["notificaciones"] = preferencias.Notificaciones,
                ["tema"] = preferencias.Tema
            });
            // CreateNew fails rather than overwrite an existing name, and Flush(true) writes
            // through to disk before the swap.
            using (var temporal = new FileStream(temporalNombre, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                temporal.Write(bytes, 0, bytes.Length);
                temporal.Flush(true);
            }

            // File.Replace needs an existing destination, so the first save uses Move.
            if (File.Exists(ruta))
            {
                File.Replace(temporalNombre, ruta, null);
            }
            else
            {
                File.Move(temporalNombre, ruta);
            }
        }
        finally
        {
            // After a successful Replace or Move the temporary file is gone; this removes it only
            // when a step failed.
            if (File.Exists(temporalNombre))
            {
                File.Delete(temporalNombre);
            }
        }
    }
}

/// <summary>Entrada auténtica del Registro del usuario actual. Falta y corrupción se distinguen; nunca se autocorrigen sin acción explícita.</summary>
internal sealed class InicioUsuarioWpf
{
    private const string Clave = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly string linea;
    private readonly string claveRegistro;
    internal string ClaveRegistro => claveRegistro;

    internal InicioUsuarioWpf(string ejecutable) : this(ejecutable, Clave)
    {
    }

    private InicioUsuarioWpf(string ejecutable, string claveRegistro)
    {
        linea = ConstruirLinea(ejecutable);
        this.claveRegistro = claveRegistro;
    }

    /// <summary>
    /// Uses a per-round subkey in the user's hive instead of the real Run key, so the same read and
    /// write logic runs without touching the startup entry.
    /// </summary>
    internal static InicioUsuarioWpf CrearLaboratorio(string ejecutable, Guid ronda)
        => ronda == Guid.Empty ? throw new ArgumentException("La ronda debe tener identidad propia.") : new InicioUsuarioWpf(ejecutable, @"Software\Renvedor.Laboratorio\G09\" + ronda.ToString("N") + @"\Run");

    internal static string ConstruirLinea(string ejecutable)
    {
        if (string.IsNullOrWhiteSpace(ejecutable) || !Path.IsPathRooted(ejecutable) || ejecutable.IndexOf('"') >= 0)
        {
            throw new ArgumentException("La ruta del ejecutable debe ser absoluta y no contener comillas.");
        }

        // Two quotes plus " --tray" add 9 characters, so 251 + 9 = 260.
        if (ejecutable.Length > 251)
        {
            throw new ArgumentException("La línea de inicio supera los 260 caracteres admitidos por Windows.");
        }

        // Only "X:\", "X:/" and UNC roots pass; "C:folder" (root "C:") and "\folder" (root "\")
        // are rooted yet rejected here.
        var raiz = Path.GetPathRoot(ejecutable);
        if (!((raiz.Length >= 3 && raiz[1] == ':' && (raiz[2] == '\\' || raiz[2] == '/')) || raiz.StartsWith(@"\\", StringComparison.Ordinal)))
        {
            throw new ArgumentException("No se admiten rutas relativas a una unidad o al directorio actual.");
        }

        foreach (var caracter in ejecutable)
        {
            if (char.IsControl(caracter))
            {
                throw new ArgumentException("La ruta contiene caracteres de control.");
            }
        }

        // Checked again because GetFullPath can change the length, for instance by resolving ".."
        // segments.
        var total = '"' + Path.GetFullPath(ejecutable) + "\" --tray";
        if (total.Length > 260)
        {
            throw new ArgumentException("La línea de inicio supera los 260 caracteres admitidos por Windows.");
        }

        return total;
    }

    private static RegistryKey AbrirUsuario() => RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

    internal bool Consultar(out string incidencia)
    {
        incidencia = null;
        using var usuario = AbrirUsuario();
        using var entrada = usuario.OpenSubKey(claveRegistro, false);
        // Not expanded, so the stored text is compared exactly as written.
        var valor = entrada == null ? null : entrada.GetValue("RenvedorGuiWpf", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // A missing key or value just means startup is off, without an incidence.
        if (valor == null)
        {
            return false;
        }

        // Confirmed only for a plain string value equal to the expected line ignoring case;
        // anything else is reported, not rewritten.
        if (valor is string texto && entrada.GetValueKind("RenvedorGuiWpf") == RegistryValueKind.String && string.Equals(texto, linea, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        incidencia = "La entrada de inicio de Renvedor apunta a otra ubicación o tiene un formato no reconocido; no se ha confirmado su inicio automático.";
        return false;
    }

    internal void Establecer(bool habilitado)
    {
        using (var usuario = AbrirUsuario())
        using (var entrada = usuario.CreateSubKey(claveRegistro))
        {
            if (habilitado)
            {
                entrada.SetValue("RenvedorGuiWpf", linea, RegistryValueKind.String);
            }
            else
            {
                // With false, deleting an absent value is not an error.
                entrada.DeleteValue("RenvedorGuiWpf", false);
            }
        }

        // Reads the value back; a mismatch with the request or an unrecognized entry makes the
        // change fail.
        if (Consultar(out var incidencia) != habilitado || incidencia != null)
        {
            throw new IOException("No se pudo confirmar la preferencia en el registro del usuario.");
        }
    }
}

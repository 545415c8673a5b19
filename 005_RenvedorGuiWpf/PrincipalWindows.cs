/*
 * Represents a Windows security principal by its SID, with an optional account name for display.
 * Names seen by any instance are cached process-wide by SID, so Presentar can later show a name
 * beside a bare SID; otherwise only the SID appears. DesdeRutaSid builds a principal from an LDAP
 * SID binding path carrying the binary SID in hex.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using Wpf.Ui.Controls;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace Renvedor.InterfazWpf;

internal sealed class PrincipalWindows
{
    // Esta caché sólo traduce principales que la propia sesión ya manejó; si falta la entrada, se muestra el SID.
    private static readonly ConcurrentDictionary<string, string> nombres = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
    internal string Sid { get; }
    internal string Nombre { get; }
    public string NombreVisible => Nombre ?? Sid;
    public string Detalle => Nombre != null ? Nombre + " (" + Sid + ")" : Sid;

    internal PrincipalWindows(string sid, string nombre = null)
    {
        // Parsing validates the string form, throwing on malformed input, and keeps the normalized
        // text.
        Sid = new SecurityIdentifier(sid).Value;
        Nombre = string.IsNullOrWhiteSpace(nombre) ? null : nombre;
        // The cache stops accepting entries at 512; later names show only through their own
        // instance.
        if (Nombre != null && nombres.Count < 512)
        {
            nombres[Sid] = Nombre;
        }
    }

    internal static string Presentar(string sid)
        => nombres.TryGetValue(sid, out var nombre) ? nombre + " (" + sid + ")" : sid;

    public override string ToString() => NombreVisible;

    internal static PrincipalWindows DesdeRutaSid(string ruta)
    {
        const string Prefijo = "LDAP://<SID=";
        if (ruta == null || !ruta.StartsWith(Prefijo, StringComparison.OrdinalIgnoreCase) || !ruta.EndsWith(">", StringComparison.Ordinal))
        {
            throw new ArgumentException("Windows no devolvió el SID de la entidad seleccionada.");
        }
        var hex = ruta.Substring(Prefijo.Length, ruta.Length - Prefijo.Length - 1);
        // Allows 8 to 68 bytes: 8 for the fixed header with no sub-authorities, plus 4 for each of
        // up to 15 sub-authorities, 8 + 15 × 4 = 68.
        if (hex.Length < 16 || hex.Length > 136 || hex.Length % 2 != 0 || hex.Any(c => !Uri.IsHexDigit(c)))
        {
            throw new ArgumentException("SID binario no válido.");
        }
        var bytes = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        // Valida longitud y estructura sin convertirla a nombre.
        var sid = new SecurityIdentifier(bytes, 0);
        // Rejects bytes beyond what the SID's own sub-authority count covers.
        if (sid.BinaryLength != bytes.Length)
        {
            throw new ArgumentException("Longitud de SID incorrecta.");
        }
        return new PrincipalWindows(sid.Value);
    }
}

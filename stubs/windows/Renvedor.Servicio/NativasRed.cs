// Stand-in for the Windows host (stubs/windows), compiled in place of 002's NativasRed.cs when not building for Windows.
// Interface rows over Linux's /sys/class/net: the LUID is the ifindex, the GUID is derived from the interface name (the
// same on every run), a hardware interface is one with a "device" link, the speed is /speed (Mb/s; -1 or absent is
// unknown, 0), the operational state is /operstate mapped to IF_OPER_STATUS and the octets are statistics/{rx,tx}_bytes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Renvedor.Servicio;

/// <summary>Filas de interfaz con la forma de MIB_IF_ROW2, leídas de /sys/class/net; la fila y la regla de NIC, en NativasRed.Fila.cs.</summary>
internal static partial class NativasRed
{
    private const string Raiz = "/sys/class/net";
    private static readonly string[] Estados = { "up", "down", "testing", "unknown", "dormant", "notpresent", "lowerlayerdown" };

    internal static IEnumerable<Fila> Inventariar()
    {
        try { return Directory.GetDirectories(Raiz).Select(d => Convertir(Path.GetFileName(d))).ToList(); }
        catch (IOException) { throw new Win32Exception(2); }
    }

    /// <summary>Relee una interfaz por LUID (ifindex); 1168 significa que ya no existe.</summary>
    internal static Fila Leer(ulong luid)
    {
        foreach (Fila fila in Inventariar())
            if (fila.IdentificadorLocal == luid) return Convertir(fila.Alias);
        throw new Win32Exception(1168);
    }

    /// <summary>GUID estable derivado del nombre de la interfaz (UUID de versión 3 sobre MD5).</summary>
    internal static Guid Identidad(string nombre)
    {
        byte[] h;
        using (MD5 md5 = MD5.Create()) h = md5.ComputeHash(Encoding.UTF8.GetBytes("Renvedor.NIC/" + nombre));
        h[7] = (byte)((h[7] & 0x0F) | 0x30);
        h[8] = (byte)((h[8] & 0x3F) | 0x80);
        return new Guid(h.Take(16).ToArray());
    }

    private static Fila Convertir(string nombre)
    {
        string ruta = Path.Combine(Raiz, nombre);
        try
        {
            // Both directions get the one /speed value, converted from Mb/s to bits per second
            // (1000 becomes 1000000000); MIB_IF_ROW2 keeps separate transmit and receive speeds.
            long velocidad = long.TryParse(Leer(ruta, "speed"), out long mbps) && mbps > 0 ? mbps * 1000000L : 0L;
            int estado = Array.IndexOf(Estados, Leer(ruta, "operstate"));
            string tipo = Leer(ruta, "type");
            return new Fila
            {
                Identificador = Identidad(nombre),
                IdentificadorLocal = ulong.Parse(Leer(ruta, "ifindex")),
                Alias = nombre,
                Tipo = tipo == "772" ? 24u : Directory.Exists(Path.Combine(ruta, "wireless")) ? 71u : tipo == "1" ? 6u : 1u,
                Indicadores = (byte)(Directory.Exists(Path.Combine(ruta, "device")) ? 1 : 0),
                EstadoOperativo = estado < 0 ? 4u : (uint)estado + 1u,
                VelocidadTransmision = (ulong)velocidad,
                VelocidadRecepcion = (ulong)velocidad,
                OctetosEntrada = ulong.Parse(Leer(ruta, "statistics/rx_bytes")),
                OctetosSalida = ulong.Parse(Leer(ruta, "statistics/tx_bytes"))
            };
        }
        catch (IOException) { throw new Win32Exception(1168); }
        catch (FormatException) { throw new InvalidOperationException("Fila de interfaz ilegible: " + nombre); }
    }

    private static string Leer(string ruta, string archivo)
    {
        try { return File.ReadAllText(Path.Combine(ruta, archivo)).Trim(); }
        catch (IOException) when (archivo == "speed") { return ""; }
    }
}

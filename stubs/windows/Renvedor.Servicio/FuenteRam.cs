// Stand-in for the Windows host (stubs/windows), compiled in place of 002's FuenteRam.cs when not building for Windows.
// Physical memory over Linux's /proc/meminfo: total MemTotal, in use MemTotal - MemAvailable (bytes).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Renvedor.Contratos;
using Renvedor.Medicion;

namespace Renvedor.Servicio;

/// <summary>Memoria física total y en uso según /proc/meminfo.</summary>
internal sealed class FuenteRamWindows : IFuenteRam
{
    private readonly IReloj reloj;

    internal FuenteRamWindows(IReloj reloj) { this.reloj = reloj ?? throw new ArgumentNullException("reloj"); }

    public MuestraVentana<LecturaRam> Capturar()
    {
        var campos = new Dictionary<string, ulong>(StringComparer.Ordinal);
        try
        {
            foreach (string linea in File.ReadAllLines("/proc/meminfo"))
            {
                string[] partes = linea.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (partes.Length >= 2 && ulong.TryParse(partes[1], out ulong kib)) campos[partes[0]] = kib * 1024UL;
            }
        }
        catch (IOException) { throw new Win32Exception(2); }
        if (!campos.TryGetValue("MemTotal", out ulong total) || !campos.TryGetValue("MemAvailable", out ulong disponible)
            || total == 0 || disponible > total)
            throw new ErrorFuenteRam("lectura_inconsistente", "Linux devuelve una memoria física incoherente.");
        return new MuestraVentana<LecturaRam>(new LecturaRam(total, total - disponible),
            InstanteMedicion.Tomar(reloj), "ram_global", "memoria_fisica");
    }
}

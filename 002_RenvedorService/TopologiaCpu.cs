using System;
using System.Collections.Generic;

namespace Renvedor.Servicio;

/// <summary>Núcleos físicos y procesadores lógicos activos por grupo de procesadores; igual en Windows y fuera de él (Leer, en NativasCpu.cs).</summary>
internal sealed partial class TopologiaCpu
{
    internal uint CoresFisicos { get; }
    internal uint ProcesadoresLogicos { get; }
    internal IReadOnlyList<uint> ProcesadoresPorGrupo { get; }

    internal TopologiaCpu(uint cores, uint[] grupos)
    {
        CoresFisicos = cores;
        // Wraps the caller's array without copying it. ProcesadoresLogicos is summed once, here.
        ProcesadoresPorGrupo = Array.AsReadOnly(grupos);
        // Logical processors are the sum over groups. For example, groups {64, 32} give 96.
        foreach (uint grupo in grupos) ProcesadoresLogicos += grupo;
    }
}

/*
 * Holds one admitted observation with its sequence number, admission time in UTC and observation
 * JSON, set only by the internal constructor.
 */
using System;
using Renvedor.Contratos;

namespace Renvedor.Medicion
{
public sealed class RegistroAdmision {
    internal RegistroAdmision(long secuencia, DateTimeOffset fecha, string observacion) {
        Secuencia = secuencia; AdmitidaEnUtc = fecha; ObservacionJson = observacion;
    }
    public long Secuencia { get; } public DateTimeOffset AdmitidaEnUtc { get; }
    public string ObservacionJson { get; }
}
}

/*
 * Describes the endpoint of a local channel as a pipe path, a service name and a third value. The
 * parameterless form supplies the agent pipe and a null third value.
 */
using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Renvedor.Comunicacion
{
    internal sealed class DestinoCanal
    {
        internal DestinoCanal() : this(@"\\.\pipe\Renvedor.Agent.v1", "RenvedorAgent", null) { }
        internal DestinoCanal(String nombre, String servicio, String ejecutablePrueba)
        {
            Nombre = nombre;
            Servicio = servicio;
            EjecutablePrueba = ejecutablePrueba;
        }
        internal String Nombre { get; }
        internal String Servicio { get; }
        internal String EjecutablePrueba { get; }
    }
}

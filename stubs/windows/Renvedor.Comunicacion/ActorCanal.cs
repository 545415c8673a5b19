// Stand-in for the Windows host (stubs/windows), compiled in place of 003's ActorCanal.cs when not building for Windows.
// Linux has no tokens: the client's identity is the peer credentials that the transport's stand-in leaves in the thread's
// named data slot "Renvedor.Impersonacion" while it acts for the client. uid 0 stands for LocalSystem (S-1-5-18) and is an
// elevated administrator; any other uid is S-1-22-1-<uid>, its groups S-1-22-2-<gid>; every session is 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Renvedor.Comunicacion
{
    public sealed class ActorCanal
    {
        internal const string RanuraImpersonacion = "Renvedor.Impersonacion";

        public string Sid { get; private set; }
        public int Sesion { get; private set; }
        public int Proceso { get; private set; }
        public long Creacion { get; private set; }
        public bool Administrador { get; private set; }
        public bool Elevado { get; private set; }
        public IReadOnlyList<string> GruposHabilitados { get; private set; } = new string[0];

        private ActorCanal() { }

        internal static ActorCanal Capturar(int proceso, bool incluirGrupos = false)
        {
            object marca = Thread.GetData(Thread.GetNamedDataSlot(RanuraImpersonacion));
            using (var actor = System.Diagnostics.Process.GetProcessById(proceso))
            {
                if (!(marca is PrimitivasCanal.Credenciales)) throw new InvalidOperationException("No existe token impersonado.");
                var credenciales = (PrimitivasCanal.Credenciales)marca;
                if (credenciales.Proceso != proceso) throw new InvalidOperationException("Sesión de token y proceso incoherentes.");
                var tokenGrupos = incluirGrupos ? Grupos(credenciales) : new string[0];
                if (tokenGrupos.Length > 256)
                    throw new InvalidOperationException("Token con demasiados grupos.");
                return new ActorCanal
                {
                    Sid = SidDe(credenciales.Usuario),
                    Sesion = 1,
                    Proceso = proceso,
                    GruposHabilitados = Array.AsReadOnly(tokenGrupos),
                    Creacion = actor.StartTime.ToUniversalTime().Ticks,
                    Elevado = credenciales.Usuario == 0,
                    Administrador = credenciales.Usuario == 0
                };
            }
        }

        internal static string SidDe(uint usuario)
        {
            return usuario == 0 ? "S-1-5-18" : "S-1-22-1-" + usuario;
        }

        /// <summary>Grupo primario y suplementarios del proceso (/proc/pid/status); root suma BUILTIN\Administrators.</summary>
        private static string[] Grupos(PrimitivasCanal.Credenciales credenciales)
        {
            var grupos = new List<string> { "S-1-22-2-" + credenciales.Grupo };
            foreach (string linea in File.ReadAllLines("/proc/" + credenciales.Proceso + "/status"))
            {
                if (linea.StartsWith("Groups:", StringComparison.Ordinal))
                    grupos.AddRange(linea.Substring(7).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(g => "S-1-22-2-" + g));
            }
            if (credenciales.Usuario == 0) grupos.Add("S-1-5-32-544");
            return grupos.Distinct().ToArray();
        }

        public bool PuedeEjecutar()
        {
            return Administrador && Elevado;
        }

        internal static void ExigirReversion()
        {
            if (Thread.GetData(Thread.GetNamedDataSlot(RanuraImpersonacion)) != null)
            {
                throw new InvalidOperationException("El hilo conserva impersonación o no pudo comprobarse.");
            }
            if (SidDe(PrimitivasCanal.geteuid()) != "S-1-5-18")
            {
                throw new InvalidOperationException("No se recuperó LocalSystem.");
            }
        }
    }
}

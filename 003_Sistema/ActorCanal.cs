using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Renvedor.Comunicacion
{
    public sealed class ActorCanal
    {
        public string Sid { get; private set; }
        public int Sesion { get; private set; }
        public int Proceso { get; private set; }
        public long Creacion { get; private set; }
        public bool Administrador { get; private set; }
        public bool Elevado { get; private set; }
        public int TipoElevacion { get; private set; }
        public IReadOnlyList<string> GruposHabilitados { get; private set; } = new string[0];

        private ActorCanal() { }

        internal static ActorCanal Capturar(int proceso, bool incluirGrupos = false)
        {
            // Passing true makes GetCurrent return null when the thread is not impersonating, so
            // callers that were never impersonated are rejected below.
            using (var identidad = WindowsIdentity.GetCurrent(true))
            using (var actor = System.Diagnostics.Process.GetProcessById(proceso))
            {
                if (identidad == null) throw new InvalidOperationException("No existe token impersonado.");
                int sesionToken, elevado, tipoElevacion, obtenidaLongitud;
                PrimitivasCanal.Exigir(PrimitivasCanal.GetTokenInformation(identidad.Token, 12, out sesionToken, 4, out obtenidaLongitud));
                PrimitivasCanal.Exigir(PrimitivasCanal.GetTokenInformation(identidad.Token, 20, out elevado, 4, out obtenidaLongitud));
                PrimitivasCanal.Exigir(PrimitivasCanal.GetTokenInformation(identidad.Token, 18, out tipoElevacion, 4, out obtenidaLongitud));
                // The token must be authenticated and must not be the anonymous logon SID. Its
                // session must also match the session of the process at the other end.
                if (identidad == null || !identidad.IsAuthenticated ||
                    identidad.User.Value == "S-1-5-7" ||
                    sesionToken != actor.SessionId)
                    throw new InvalidOperationException(
                        "Sesión de token y proceso incoherentes.");
                var principalActual = new WindowsPrincipal(identidad);
                // Only groups the principal is in role for are kept, without duplicates. More than
                // 256 is rejected.
                var tokenGrupos = incluirGrupos ? Enumerable.ToArray(Enumerable.Distinct(
                    from grupo in Enumerable.OfType<SecurityIdentifier>(
                        identidad.Groups)
                    where principalActual.IsInRole(grupo) select grupo.Value))
                    : new string[0];
                if (tokenGrupos.Length > 256)
                    throw new InvalidOperationException("Token con demasiados grupos.");
                var e = new ActorCanal
                {
                    Sid = identidad.User.Value,
                    Sesion = sesionToken,
                    Proceso = proceso,
                    GruposHabilitados = Array.AsReadOnly(tokenGrupos),
                    Creacion = actor.StartTime.ToUniversalTime().Ticks,
                    Elevado = elevado != 0,
                    TipoElevacion = tipoElevacion
                };
                e.Administrador = new WindowsPrincipal(identidad)
                    .IsInRole(WindowsBuiltInRole.Administrator);
                return e;
            }
        }

        /// <summary>
        /// Requires both administrator membership and an elevated token.
        /// </summary>
        public bool PuedeEjecutar()
        {
            return Administrador && Elevado;
        }

        internal static void ExigirReversion()
        {
            Microsoft.Win32.SafeHandles.SafeAccessTokenHandle descriptor;
            var hayImpersonacion = PrimitivasCanal.OpenThreadToken(
                PrimitivasCanal.GetCurrentThread(), 8u, true, out descriptor);
            // The last error is read right after the call, before Dispose can overwrite it.
            var error = Marshal.GetLastWin32Error();
            if (descriptor != null) descriptor.Dispose();
            // Passes only when no thread token was opened and the error is 1008. Any other error
            // also throws, because reversion could not be confirmed.
            if (hayImpersonacion || error != 1008)
            {
                throw new System.ComponentModel.Win32Exception(
                    error, "El hilo conserva impersonación o no pudo comprobarse.");
            }
            using (var sistema = WindowsIdentity.GetCurrent())
            {
                if (sistema.User.Value != "S-1-5-18")
                {
                    throw new InvalidOperationException("No se recuperó LocalSystem.");
                }
            }
        }
    }
}

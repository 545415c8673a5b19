using System;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Renvedor.Persistencia
{
    /// <summary>Protege el secreto de conexión con DPAPI del perfil del servicio, ligado a su SID.</summary>
    public sealed class ProtectorDpapi : IProtectorSecreto
    {
        private readonly byte[] entropia;
        public ProtectorDpapi(SecurityIdentifier sid)
        {
            if (sid == null) throw new ArgumentNullException("sid");
            // The SID text is the DPAPI entropy. A blob only opens for the same user profile and
            // the same SID string.
            entropia = Encoding.UTF8.GetBytes(sid.Value);
        }
        public byte[] Proteger(string secreto)
        {
            // The strict encoder throws on an unpaired surrogate instead of silently replacing it.
            // The clear bytes are wiped even when Protect fails.
            var claro = new UTF8Encoding(false, true).GetBytes(secreto);
            try { return ProtectedData.Protect(claro, entropia, DataProtectionScope.CurrentUser); }
            finally { Array.Clear(claro, 0, claro.Length); }
        }
        public string Recuperar(byte[] cifrado)
        {
            byte[] claro = null;
            try
            {
                claro = ProtectedData.Unprotect(cifrado, entropia, DataProtectionScope.CurrentUser);
                return new UTF8Encoding(false, true).GetString(claro);
            }
            catch (Exception error) when (error is CryptographicException || error is ArgumentException)
            {
                throw new ErrorPersistencia("secreto_no_recuperable", "No se pudo recuperar el secreto con la identidad del servicio.", error);
            }
            finally { if (claro != null) Array.Clear(claro, 0, claro.Length); }
        }
    }
}

/*
 * Checks connection settings and throws ArgumentException at the first rule broken. The endpoint
 * must be an absolute http or https URL with no user info, query or fragment, the agent GUID must
 * be non-empty, and the secret must have 32 to 256 code points.
 */
using System;
namespace Renvedor.Contratos {
    public static class ValidadorConexion {
        public static void Validar(string url, Guid guidAgente, string secreto) {
            ValidarDestino(url, guidAgente);
            ValidarSecreto(secreto);
        }

        public static void ValidarDestino(string url, Guid guidAgente) {
            Uri destino;
            if (!Uri.TryCreate(url, UriKind.Absolute, out destino) ||
                (destino.Scheme != "http" && destino.Scheme != "https") ||
                destino.UserInfo.Length != 0 || destino.Query.Length != 0 || destino.Fragment.Length != 0)
                throw new ArgumentException("Se requiere una URL HTTP(S) absoluta sin credenciales, query ni fragmento.", "url");
            if (guidAgente == Guid.Empty)
                throw new ArgumentException("El GUID del agente no puede estar vacío.", "guidAgente");
        }

        public static void ValidarSecreto(string secreto) {
            if (secreto == null || TextoContractual.ContarPuntosDeCodigo(secreto) < 32 ||
                TextoContractual.ContarPuntosDeCodigo(secreto) > 256)
                throw new ArgumentException("El secreto debe contener entre 32 y 256 puntos de código.", "secreto");
        }
    }
}

/*
 * Maps a DDNS state code to the sentence shown to the user for it. Matching is exact and
 * case-sensitive on the listed codes.
 */
namespace Renvedor.InterfazWpf;

internal static class PresentacionDdnsWpf
{
    internal static string Describir(string estado)
    {
        switch (estado)
        {
            case "publicada":
                return "Publicación comunicada por Jalnevex.";
            case "inactiva_sin_autoridad":
                return "La actualización de este nombre DNS está inactiva.";
            case "pendiente_configuracion":
                return "Pendiente de configurar en este equipo.";
            case "conflicto_remoto":
                return "Los datos de Jalnevex han cambiado. Revisa y confirma de nuevo esta configuración.";
            case "resultado_indeterminado":
                return "No conocemos el resultado del último intento. Revisa sus detalles antes de volver a intentarlo.";
            case "esperando_catalogo":
                return "Esperando la lista actual de autorizaciones de Jalnevex.";
            case "esperando_observacion":
                return "Esperando que Jalnevex detecte la dirección. El DNS puede conservar la dirección anterior.";
            case "pendiente_envio":
                return "La actualización DNS está pendiente de envío.";
            case "publicando":
                return "Jalnevex indica que la actualización DNS está en curso.";
            case "fuera_de_alcance":
                return "Tipo visible, sin configuración local en esta versión. A y AAAA son los tipos configurables.";
            // Any other code, null included, falls back here instead of throwing, so every input
            // yields some text.
            default:
                return "Abre la información técnica para conocer más detalles de esta autorización.";
        }
    }
}

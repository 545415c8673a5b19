/*
 * Holds a Windows security identity, known by SID, for display as a user or an enabled group. It
 * shows a placeholder until Actualizar supplies the resolved principal. It then raises
 * PropertyChanged for NombreVisible so that bound views refresh.
 */
using System.ComponentModel;
using System.Windows;

namespace Renvedor.InterfazWpf;

internal sealed class ContextoSeguridadExterno : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    internal bool Resolviendo { get; private set; } = true;
    internal PrincipalWindows Principal { get; private set; }
    internal bool EsUsuario { get; }
    public string NombreVisible => (EsUsuario ? "Usuario: " : "Grupo habilitado: ") + (Resolviendo ? "Resolviendo nombre…" : Principal.NombreVisible);
    internal ContextoSeguridadExterno(string sid, bool usuario)
    {
        Principal = new PrincipalWindows(sid, null);
        EsUsuario = usuario;
    }
    internal void Actualizar(PrincipalWindows principal)
    {
        // Only the same SID may be supplied, so the displayed name can change but the identity
        // cannot.
        if (principal.Sid != Principal.Sid) throw new System.ArgumentException("No se puede sustituir la identidad observada.");
        Principal = principal;
        Resolviendo = false;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NombreVisible)));
    }
}

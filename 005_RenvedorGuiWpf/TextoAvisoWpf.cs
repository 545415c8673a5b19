/*
 * Announces changes of a visible text block to screen readers. Its live setting is polite, and it
 * raises a LiveRegionChanged event whenever the Text property takes a new, non-blank value.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Renvedor.InterfazWpf
{
    /// <summary>Expone a UI Automation únicamente los cambios reales de un mensaje visible.</summary>
    public sealed class TextoAvisoWpf : TextBlock
    {
        static TextoAvisoWpf()
        {
            TextProperty.OverrideMetadata(
                typeof(TextoAvisoWpf),
                new FrameworkPropertyMetadata(string.Empty, AlCambiarTexto));
        }

        public TextoAvisoWpf()
        {
            AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Polite);
        }

        private static void AlCambiarTexto(DependencyObject remitente, DependencyPropertyChangedEventArgs argumentos)
        {
            TextoAvisoWpf aviso = (TextoAvisoWpf)remitente;
            // Skips unloaded elements, unchanged or blank text, and the case where no automation
            // client listens for live-region events.
            if (!aviso.IsLoaded || Equals(argumentos.OldValue, argumentos.NewValue) ||
                string.IsNullOrWhiteSpace(argumentos.NewValue as string) ||
                !AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
            {
                return;
            }
            // Reuses the element's existing automation peer or creates one.
            AutomationPeer peer = UIElementAutomationPeer.FromElement(aviso) ??
                UIElementAutomationPeer.CreatePeerForElement(aviso);
            if (peer == null)
            {
                return;
            }
            peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }
}

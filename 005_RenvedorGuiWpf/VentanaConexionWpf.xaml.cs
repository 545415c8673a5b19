/*
 * Dialog for editing the connection URL, technical GUID and secret. It is filled from the current
 * configuration and can load all three values from a JSON file while nothing is configured yet. On
 * confirm it builds a request body and passes it to GuardarSolicitado; the dialog closes with a
 * true result only if that succeeds. The guardando flag blocks imports and repeated confirmations
 * while a save is awaited, and the password box is cleared when the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using Renvedor.Comunicacion;
using Wpf.Ui.Controls;

namespace Renvedor.InterfazWpf
{
    public partial class VentanaConexionWpf : FluentWindow
    {
        /// <summary>
        /// Optional save callback; a false result keeps the dialog open.
        /// </summary>
        internal Func<Dictionary<string, object>, Task<bool>> GuardarSolicitado;
        internal Dictionary<string, object> Cuerpo { get; private set; }
        private bool guardando;

        internal VentanaConexionWpf(VistaWpf vista)
        {
            InitializeComponent();
            AjusteVentanasWpf.Configurar(this);
            IReadOnlyDictionary<string, object> conexion = DatosWpf.Objeto(vista.Configuracion, "conexion");
            Url.Text = ConsultorWpf.Texto(conexion, "url");
            GuidTecnico.Text = ConsultorWpf.Texto(conexion, "guid");
            // Keeping the stored secret is offered only when secreto_configurado is the boolean
            // true, and in that case the secret box starts disabled.
            Conservar.IsEnabled = Equals(
                conexion.ContainsKey("secreto_configurado") ? conexion["secreto_configurado"] : null, true);
            Conservar.IsChecked = Conservar.IsEnabled;
            Secreto.IsEnabled = !Conservar.IsEnabled;
            // Import is offered only when no secret is stored and both URL and GUID are empty.
            ImportarAlta.Visibility = Conservar.IsEnabled ||
                !string.IsNullOrWhiteSpace(Url.Text) || !string.IsNullOrWhiteSpace(GuidTecnico.Text)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        private void AlImportarAlta(object remitente, RoutedEventArgs argumentos)
        {
            if (guardando || ImportarAlta.Visibility != Visibility.Visible)
            {
                return;
            }
            Microsoft.Win32.OpenFileDialog seleccion = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Archivo de alta de Renvedor",
                Filter = "Archivo de alta JSON (*.json)|*.json",
                CheckFileExists = true,
                Multiselect = false,
            };
            if (seleccion.ShowDialog(this) == true)
            {
                ImportarArchivo(seleccion.FileName);
            }
        }

        internal void ImportarArchivo(string ruta)
        {
            // Re-checks the same conditions as the button handler, since this method can also be
            // called directly.
            if (guardando || ImportarAlta.Visibility != Visibility.Visible)
            {
                return;
            }
            try
            {
                Dictionary<string, object> importado = ImportacionAltaWpf.Leer(ruta);
                Url.Text = (string)importado["url"];
                GuidTecnico.Text = (string)importado["guid"];
                Conservar.IsChecked = false;
                Secreto.Password = (string)importado["secreto"];
                // Clearing the dictionary drops its reference to the imported secret once the
                // fields hold the values.
                importado.Clear();
                ErrorEntrada.Text = "Datos cargados. Revisa los cambios y pulsa Guardar para solicitar autorización de Windows.";
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException ||
                error is SecurityException || error is ErrorProtocolo || error is ArgumentException)
            {
                ErrorEntrada.Text = "No se pudo importar el archivo de alta. Comprueba su formato y vuelve a intentarlo. No se ha guardado ningún cambio.";
            }
        }

        private void AlConservar(object remitente, RoutedEventArgs argumentos)
        {
            // Guards the case where the handler runs before the Secreto field has been assigned.
            if (Secreto == null)
            {
                return;
            }
            Secreto.IsEnabled = !Conservar.IsChecked.GetValueOrDefault();
            if (!Secreto.IsEnabled)
            {
                // A kept secret must not be sent, so anything typed is erased when Conservar is
                // checked.
                Secreto.Clear();
            }
        }

        private async void AlPreparar(object remitente, RoutedEventArgs argumentos)
        {
            // The flag stays set across the await, so a second click while saving is ignored.
            if (guardando) return;
            try
            {
                guardando = true;
                // Invalid input surfaces as an ArgumentException, and its message is shown below
                // the fields.
                Cuerpo = EdicionWpf.Conexion(Url.Text.Trim(), GuidTecnico.Text.Trim(),
                    Conservar.IsChecked.GetValueOrDefault(), Secreto.Password);
                // With no callback the dialog closes at once. IsVisible prevents setting
                // DialogResult on a window that was closed while the save was awaited.
                if ((GuardarSolicitado == null || await GuardarSolicitado(Cuerpo)) && IsVisible)
                {
                    DialogResult = true;
                }
            }
            catch (ArgumentException error)
            {
                ErrorEntrada.Text = error.Message;
            }
            finally
            {
                guardando = false;
            }
        }

        protected override void OnClosed(EventArgs argumentos)
        {
            // Erases the typed secret from the password box when the dialog closes.
            Secreto.Clear();
            base.OnClosed(argumentos);
        }
    }
}

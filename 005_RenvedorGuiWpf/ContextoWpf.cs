/*
 * Runs the tray side of the WPF client: a notification-area icon with a menu, the main window, a
 * one-second polling timer, balloons and user preferences. The constructor wires menu items,
 * window events, session ending and single-instance activation. It then either shows the window or
 * queues a first poll. Each tick polls through the window, and each published view updates the
 * tooltip, the icon image and the notifier. Closing the window only hides it; Cerrar sets
 * terminando, which stops further polls, opens and dispatches, then shuts the application down.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;

namespace Renvedor.InterfazWpf {
    internal sealed class ContextoWpf : IDisposable {
        private readonly Aplicacion aplicacion;
        private readonly InstanciaWpf instancia;
        private readonly NotifyIcon icono;
        private readonly ContextMenuStrip menu;
        private readonly DispatcherTimer temporizador = new DispatcherTimer();
        private readonly ToolStripMenuItem menuAvisos = new ToolStripMenuItem("Notificaciones");
        private readonly ToolStripMenuItem menuInicio = new ToolStripMenuItem("Iniciar al entrar en Windows");
        private readonly AvisosWpf avisos = new AvisosWpf();
        private readonly Icon imagen;
        private readonly Icon imagenAdvertencia;
        private readonly SesionPreferenciasWpf preferencias;
        /// <summary>
        /// Monotonic elapsed time handed to avisos.Tomar, so wall-clock changes do not affect it.
        /// </summary>
        private readonly Stopwatch reloj = Stopwatch.StartNew();
        internal event Action AvisoSolicitado;
        /// <summary>
        /// Set once by Cerrar; handlers check it so no poll, open or dispatch starts after shutdown
        /// has begun.
        /// </summary>
        private bool terminando;
        internal ContextoWpf(Aplicacion aplicacion, InstanciaWpf instancia, bool bandeja, IFuenteConsultaWpf fuente = null, SesionPreferenciasWpf preferencias = null) {
            this.aplicacion = aplicacion;
            this.instancia = instancia;
            Ventana = new VentanaPrincipalWpf(fuente ?? new FuenteConsultaWpf(), null);
            // The default preferences get the path of the running executable for the
            // start-with-Windows option.
            this.preferencias = preferencias ?? new SesionPreferenciasWpf(new ArchivoPreferenciasWpf(), new InicioUsuarioWpf(Process.GetCurrentProcess().MainModule.FileName));
            imagen = CargarIcono("Renvedor.ico");
            imagenAdvertencia = CargarIcono("Renvedor-advertencia.ico");
            menu = new ContextMenuStrip();
            menu.Items.Add("Abrir Renvedor", null, AlAbrir);
            menuAvisos.Name = "NotificacionesWpf";
            menuInicio.Name = "InicioWpf";
            menu.Items.Add(menuAvisos);
            menu.Items.Add(menuInicio);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Cerrar Renvedor", null, AlCerrar).Name = "CerrarWpf";
            menuAvisos.Click += AlCambiarAvisos;
            menuInicio.Click += AlCambiarInicio;
            Ventana.NotificacionesSolicitadas += CambiarAvisos;
            Ventana.InicioSolicitado += CambiarInicio;
            Ventana.TemaSolicitado += CambiarTema;
            // The notifier state comes from the saved preferences before the menu checks and the
            // theme are applied.
            avisos.Habilitar(this.preferencias.Actual.Notificaciones);
            SincronizarPreferencias();
            Ventana.EstablecerTema(this.preferencias.Actual.Tema);
            icono = new NotifyIcon { Icon = imagen, Text = "Renvedor · Consultando RenvedorAgent", ContextMenuStrip = menu, Visible = true };
            icono.DoubleClick += AlAbrir;
            Ventana.Closing += AlCerrarVentana;
            Ventana.VistaPublicada += AlPublicar;
            aplicacion.SessionEnding += AlCerrarSesion;
            instancia.AbrirSolicitado += SolicitarAbrir;
            instancia.FalloActivacion += InformarActivacion;
            instancia.Iniciar();
            temporizador.Interval = TimeSpan.FromSeconds(1);
            temporizador.Tick += AlVencer;
            temporizador.Start();
            // When starting in the tray, the window stays hidden and the first poll is queued to
            // run after the constructor returns.
            if (!bandeja) Abrir();
            else aplicacion.Dispatcher.BeginInvoke(new Action(ConsultarInicial));
        }

        internal VentanaPrincipalWpf Ventana { get; private set; }
        internal bool IconoVisible { get { return icono.Visible; } }
        internal ContextMenuStrip Menu { get { return menu; } }
        internal void Abrir() {
            if (terminando) return;
            Ventana.Show();
            if (Ventana.WindowState == WindowState.Minimized) Ventana.WindowState = WindowState.Normal;
            Ventana.Activate();
            // The poll is queued instead of awaited, so Abrir returns at once; the first argument
            // is false here, like AlVencer passes while the window is visible.
            aplicacion.Dispatcher.BeginInvoke(new Action(ConsultarAlAbrir));
        }
        private async void ConsultarInicial() { if (!terminando) await Ventana.Sondear(true, true); }
        private async void ConsultarAlAbrir() { if (!terminando) await Ventana.Sondear(false, true); }
        /// <summary>
        /// terminando is tested again after the await, because Cerrar may have run while the poll
        /// was pending.
        /// </summary>
        private async void AlVencer(object remitente, EventArgs argumentos) { if (!terminando) await Ventana.Sondear(!Ventana.IsVisible, false); if (!terminando) MostrarAviso(); }
        private void AlPublicar(VistaWpf vista) {
            string texto = "Renvedor · " + (vista.Disponible ? ModeloInicioWpf.Humanizar(ConsultorWpf.Texto(vista.Estado, "state")) : "RenvedorAgent no disponible");
            // NotifyIcon refuses tooltip text longer than 63 characters, so the text is cut to
            // that length.
            icono.Text = texto.Length > 63 ? texto.Substring(0, 63) : texto;
            string estado = ConsultorWpf.Texto(vista.Estado, "state");
            // The warning image is used when the agent is unavailable or the state is "degradado"
            // or "diagnostico".
            icono.Icon = !vista.Disponible || estado == "degradado" || estado == "diagnostico" ? imagenAdvertencia : imagen;
            avisos.Observar(vista);
            MostrarAviso();
        }
        private void MostrarAviso() {
            // Tomar returns null when no message is due; otherwise a five-second balloon is shown
            // and AvisoSolicitado is raised.
            string mensaje = avisos.Tomar(reloj.Elapsed);
            if (mensaje != null) {
                icono.ShowBalloonTip(5000, "Renvedor", mensaje, ToolTipIcon.Info);
                AvisoSolicitado?.Invoke();
            }
        }
        private void AlCambiarAvisos(object remitente, EventArgs argumentos) { CambiarAvisos(!preferencias.Actual.Notificaciones); }
        private void AlCambiarInicio(object remitente, EventArgs argumentos) { CambiarInicio(!preferencias.Actual.InicioAutomatico); }
        /// <summary>
        /// The notifier is updated only when Notificar reports success, but the menu and window are
        /// resynchronised either way.
        /// </summary>
        private void CambiarAvisos(bool valor) { if (preferencias.Notificar(valor)) avisos.Habilitar(preferencias.Actual.Notificaciones); SincronizarPreferencias(); }
        private void CambiarInicio(bool valor) { preferencias.Iniciar(valor); SincronizarPreferencias(); }
        private void CambiarTema(string tema) { if (preferencias.SeleccionarTema(tema)) Ventana.EstablecerTema(preferencias.Actual.Tema); SincronizarPreferencias(); }
        private void SincronizarPreferencias() {
            menuAvisos.Checked = preferencias.Actual.Notificaciones;
            menuInicio.Checked = preferencias.Actual.InicioAutomatico;
            // Both toggles are disabled when the preferences file cannot be read.
            menuAvisos.Enabled = menuInicio.Enabled = preferencias.ArchivoLegible;
            Ventana.InformarPreferencias(preferencias);
        }

        private static Icon CargarIcono(string nombre) {
            // The icon is read from the Recursos folder through a pack URI and cloned, so the
            // returned icon outlives the disposed stream and original.
            using (System.IO.Stream stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Renvedor.Gui.Wpf;component/Recursos/" + nombre)).Stream)
            using (Icon original = new Icon(stream)) return (Icon)original.Clone();
        }
        private void AlAbrir(object remitente, EventArgs argumentos) { Abrir(); }
        private void SolicitarAbrir() { EnHilo(Abrir); }
        private void InformarActivacion(string mensaje) {
            EnHilo(() => System.Windows.MessageBox.Show(Ventana, mensaje, "Renvedor", MessageBoxButton.OK, MessageBoxImage.Warning));
        }
        /// <summary>
        /// Queues work on the UI dispatcher and drops it once closing or dispatcher shutdown has
        /// started.
        /// </summary>
        private void EnHilo(Action accion) {
            if (!terminando && !aplicacion.Dispatcher.HasShutdownStarted) aplicacion.Dispatcher.BeginInvoke(DispatcherPriority.Normal, accion);
        }
        private void AlCerrarVentana(object remitente, CancelEventArgs argumentos) {
            if (terminando) return;
            // Cancelling the close keeps the application alive in the tray; only after Cerrar sets
            // terminando does a close go through.
            argumentos.Cancel = true;
            Ventana.Hide();
        }
        private void AlCerrar(object remitente, EventArgs argumentos) { Cerrar(); }
        private void AlCerrarSesion(object remitente, SessionEndingCancelEventArgs argumentos) { Cerrar(); }
        internal void Cerrar() {
            if (terminando) return;
            // The flag is set first so that Ventana.Close below passes AlCerrarVentana, and
            // polling stops before the window closes.
            terminando = true;
            temporizador.Stop();
            Ventana.DetenerConsultas();
            icono.Visible = false;
            Ventana.Close();
            aplicacion.Shutdown();
        }
        /// <summary>
        /// Detaches the constructor's handlers and stops polling before freeing the tray icon, menu
        /// and both images; it does not set terminando or shut the application down.
        /// </summary>
        public void Dispose() {
            aplicacion.SessionEnding -= AlCerrarSesion;
            instancia.AbrirSolicitado -= SolicitarAbrir;
            instancia.FalloActivacion -= InformarActivacion;
            Ventana.Closing -= AlCerrarVentana;
            Ventana.VistaPublicada -= AlPublicar;
            temporizador.Stop();
            temporizador.Tick -= AlVencer;
            Ventana.DetenerConsultas();
            Ventana.NotificacionesSolicitadas -= CambiarAvisos;
            Ventana.InicioSolicitado -= CambiarInicio;
            Ventana.TemaSolicitado -= CambiarTema;
            menuAvisos.Click -= AlCambiarAvisos;
            menuInicio.Click -= AlCambiarInicio;
            icono.Dispose();
            menu.Dispose();
            imagen.Dispose();
            imagenAdvertencia.Dispose();
        }
    }
}

/*
 * Main window code-behind: it polls a service through an `IFuenteConsultaWpf` source and publishes
 * each view it reads to the home model, the signals and DDNS pages, and the connection and
 * diagnostic panels. It also drives every administrative change. The flags `consultando`,
 * `administrando`, `editorDdnsAbierto`, `leyendoRechazados`, `operacionPendiente` and `terminando`
 * are shared state that each entry point checks, so polls, mutations, the DDNS editor and the
 * rejected-item read exclude one another. A mutation is prepared, reviewed in a dialog or editor,
 * executed, shown and followed by a reload; when it is not confirmed, the prepared ticket is
 * cancelled. One shared cancellation source stops all work on close, and history reads add a
 * linked source and a request counter so stale answers are dropped.
 */
using Renvedor.Comunicacion;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace Renvedor.InterfazWpf;

public partial class VentanaPrincipalWpf : FluentWindow
{
    /// <summary>
    /// Shared token passed to every query; it is cancelled only in DetenerConsultas, which ends all
    /// outstanding work at once.
    /// </summary>
    private readonly CancellationTokenSource cancelar = new();
    /// <summary>
    /// Started at construction; its elapsed time is the clock the updater receives.
    /// </summary>
    private readonly Stopwatch reloj = Stopwatch.StartNew();
    private readonly ActualizadorWpf actualizador;
    private readonly ConsultorDdnsWpf consultorDdns;
    private readonly MutacionesWpf mutaciones;
    private string temaActual = "sistema";
    /// <summary>
    /// Starts true so that preference controls changing during initialization raise no requests;
    /// InformarPreferencias sets it back to false once it finishes.
    /// </summary>
    private bool presentandoPreferencias = true;
    /// <summary>
    /// True while a mutation or a result reconciliation is running; it disables administrative
    /// buttons and makes new requests return early.
    /// </summary>
    private bool administrando;
    /// <summary>
    /// Identifier of an operation whose outcome is not yet confirmed; while it is set, no new
    /// mutation or diagnostic action is accepted.
    /// </summary>
    private string? operacionPendiente;
    private string? tipoOperacionPendiente;
    /// <summary>
    /// Marks that the pending operation ended as "resultado_indeterminado", which
    /// AlConsultarResultado handles by reloading rather than reconciling.
    /// </summary>
    private bool resultadoIndeterminado;
    private bool ddnsVisible;
    private bool diagnosticoVisible;
    private bool leyendoRechazados;
    private readonly IFuenteConsultaWpf fuente;
    private bool editorDdnsAbierto;
    /// <summary>
    /// Last DDNS view, paired with autoridadDdns, the main view it was read against; the DDNS
    /// diagnostic trusts it only while instance, epoch and revision still match UltimaVista.
    /// </summary>
    private VistaDdnsWpf? ultimaDdns;
    private VistaWpf? autoridadDdns;
    private bool senalesVisibles;
    /// <summary>
    /// Cancels the in-flight history read; solicitudHistorico is incremented on every cancel, so an
    /// answer whose captured number differs is discarded.
    /// </summary>
    private CancellationTokenSource? cancelarHistorico;
    private long solicitudHistorico;
    /// <summary>
    /// Scope key "instance/epoch/revision" of the history currently shown, or null when the service
    /// is unavailable.
    /// </summary>
    private string? ambitoHistorico;
    /// <summary>
    /// True while Sondear runs; a second poll returns false instead of overlapping.
    /// </summary>
    private bool consultando;
    /// <summary>
    /// Set once when closing; after that no handler touches the UI and no new work starts.
    /// </summary>
    private bool terminando;

    /// <summary>
    /// Builds the support text from what the controls currently show: version, query date, general
    /// diagnostic, then the DDNS section, separated by blank lines.
    /// </summary>
    internal string ObtenerInformacionSoporte() =>
        VersionSoporte.Text + Environment.NewLine + Modelo.FechaConsulta + Environment.NewLine + Environment.NewLine +
        DetalleDiagnostico.Text + Environment.NewLine + Environment.NewLine + "Detalle del DNS dinámico" +
        Environment.NewLine + DiagnosticoDdns.Text;

    private void AlCopiarInformacionSoporte(object remitente, RoutedEventArgs argumentos)
    {
        // Clipboard access can raise ExternalException when the clipboard is busy; the failure is
        // reported in the status text rather than propagated.
        try { Clipboard.SetText(ObtenerInformacionSoporte()); EstadoCopiaSoporte.Text = "Información copiada."; }
        catch (ExternalException) { EstadoCopiaSoporte.Text = "No se pudo copiar. Inténtalo de nuevo."; }
    }

    /// <summary>
    /// The page is switched first so that diagnosticoVisible is true before polling, which makes
    /// Sondear also read DDNS; the text is filled from the last view at once, then a forced poll
    /// refreshes it.
    /// </summary>
    private async void AlAbrirDiagnostico(object remitente, RoutedEventArgs argumentos)
    {
        Mostrar("diagnostico");
        ActualizarDiagnostico();
        await Sondear(!IsVisible, forzar: true);
    }

    private void ActualizarDiagnostico()
    {
        DetalleDiagnostico.Text = DiagnosticoWpf.Describir(UltimaVista);
        ActualizarDiagnosticoDdns();
    }

    /// <summary>
    /// Chooses one of three summaries: service unavailable, DDNS data missing or read against
    /// another view, or current DDNS data.
    /// </summary>
    private void ActualizarDiagnosticoDdns()
    {
        if (UltimaVista?.Disponible != true)
        {
            MostrarResumenDdns("Sin datos", "Neutro", "Servicio no disponible. No se puede consultar el DNS dinámico.");
            DiagnosticoDdns.Text = "Servicio no disponible; sin diagnóstico DDNS actual."; return;
        }
        // DDNS data read for an earlier instance, epoch or revision is not shown; the text waits
        // until Sondear publishes a matching read.
        if (ultimaDdns is null || autoridadDdns?.Instancia != UltimaVista.Instancia ||
            autoridadDdns.Epoca != UltimaVista.Epoca || autoridadDdns.Revision != UltimaVista.Revision)
        {
            MostrarResumenDdns("Esperando información", "Neutro", "Esperando información actualizada del DNS dinámico.");
            DiagnosticoDdns.Text = "Esperando información actualizada del DNS dinámico."; return;
        }
        var estado = ultimaDdns.Estado; var codigo = ConsultorWpf.Texto(estado, "estado");
        // A non-null Codigo means the DDNS query itself failed, so the state dictionary is not
        // summarized.
        if (ultimaDdns.Codigo is not null)
        {
            MostrarResumenDdns("Consulta no disponible", "Neutro",
                "No se ha podido consultar el estado actual. Actualiza el diagnóstico o consulta la información para soporte.");
        }
        else
        {
            // "vigente" gives three texts: true, false, or missing/non-boolean. For example,
            // vigente=false with empty "errores" and "advertencias" lists gives "Autorizaciones
            // pendientes de actualizar. No se han comunicado errores de gestión. No se han
            // comunicado condiciones locales."
            MostrarResumenDdns(ModeloInicioWpf.Humanizar(codigo), EstadoVisualWpf.Clasificar(codigo),
                (Equals(estado.ContainsKey("vigente") ? estado["vigente"] : null, true)
                    ? "Autorizaciones actualizadas. "
                    : Equals(estado.ContainsKey("vigente") ? estado["vigente"] : null, false)
                        ? "Autorizaciones pendientes de actualizar. "
                        : "Vigencia de las autorizaciones no disponible. ") +
                ResumenCondicionesDdns(estado, "errores", "errores de gestión") + " " +
                ResumenCondicionesDdns(estado, "advertencias", "condiciones locales"));
        }
        // The query-incident line is added only when the DDNS read failed; otherwise it
        // contributes an empty string.
        var incidenciaConsulta = ultimaDdns.Codigo is null ? "" : "\nConsulta: " + ultimaDdns.Codigo +
            " · " + ultimaDdns.Mensaje;
        DiagnosticoDdns.Text =
            "Estado: " + ModeloInicioWpf.Humanizar(ConsultorWpf.Texto(estado, "estado")) +
            " · Autorizaciones actualizadas: " + DatosWpf.Booleano(estado, "vigente") + incidenciaConsulta +
            "\nErrores de gestión: " + CodigosDdns(estado, "errores") +
            "\nAdvertencias locales: " + CodigosDdns(estado, "advertencias") +
            "\nUna lista de autorizaciones vacía puede ser normal. Consulta el estado de cada nombre en DNS dinámico. " +
            "Guardar cambios conserva la configuración en este equipo; Renvedor actualizará DNS cuando corresponda.";
    }

    /// <summary>
    /// Sets the headline, stores the level string in the Tag of the same element, and sets the
    /// description.
    /// </summary>
    private void MostrarResumenDdns(string texto, string nivel, string descripcion)
    {
        EstadoDdnsDiagnostico.Text = texto;
        EstadoDdnsDiagnostico.Tag = nivel;
        ResumenDiagnosticoDdns.Text = descripcion;
    }

    /// <summary>
    /// Only a non-string enumerable counts as a list, since a string is itself enumerable; only
    /// string elements are counted, so a list holding only non-strings reads as empty. A missing or
    /// non-list field gives "Sin clasificación de …".
    /// </summary>
    private static string ResumenCondicionesDdns(IReadOnlyDictionary<string, object> estado, string campo, string nombre) =>
        estado.TryGetValue(campo, out var valor) && valor is System.Collections.IEnumerable enumerable && valor is not string
            ? enumerable.Cast<object>().OfType<string>().Count() == 0
                ? "No se han comunicado " + nombre + "."
                : "El servicio comunica " + nombre + ". Consulta la información para soporte."
            : "Sin clasificación de " + nombre + ".";

    /// <summary>
    /// Lists at most 32 string codes. For example, ["a","b"] gives "a, b", an empty list gives
    /// "Ninguno comunicado", and a missing field gives "Sin clasificación".
    /// </summary>
    private static string CodigosDdns(IReadOnlyDictionary<string, object> estado, string campo) =>
        estado.TryGetValue(campo, out var valor) && valor is System.Collections.IEnumerable enumerable && valor is not string
            ? (enumerable.Cast<object>().OfType<string>().Take(32).ToArray() is { Length: > 0 } codigos
                ? string.Join(", ", codigos)
                : "Ninguno comunicado")
            : "Sin clasificación";

    private async void AlAccionDiagnostico(object remitente, RoutedEventArgs argumentos)
    {
        // The button's Tag holds the action type passed to the diagnostic rules; clicks from
        // disabled buttons are ignored.
        if (remitente is System.Windows.Controls.Button { IsEnabled: true } boton)
            await SolicitarAccionDiagnostico((string)boton.Tag);
    }

    internal async Task SolicitarAccionDiagnostico(string tipo)
    {
        var vista = UltimaVista;
        // The same guards as the button state are re-checked here, because the state may have
        // changed between enabling and clicking, and because this method is also internal.
        if (terminando || administrando || editorDdnsAbierto || leyendoRechazados ||
            operacionPendiente is not null || !DiagnosticoWpf.Permite(vista, tipo)) return;
        PanelDetalleResultado.Visibility = Visibility.Collapsed; DetalleResultadoOperacion.Text = "";
        Dictionary<string, object?> cuerpo;
        // Discarding rejected items first reads the current list (up to 100) and lets the user
        // choose ids in a dialog; every other action builds its body from the view alone.
        if (tipo == "DiscardRejected")
        {
            // Refused during a poll, because the read below would overlap it.
            if (consultando)
            {
                ResultadoOperacion.Text = "Espere a que termine la consulta actual antes de revisar rechazados."; return;
            }
            // While this flag is set, polls return early and every administrative button is
            // disabled, including during the selection dialog.
            leyendoRechazados = true;
            ActualizarDisponibilidadAdministrativa();
            try
            {
                var respuesta = await fuente.Consultar("GetRejected",
                    new Dictionary<string, object?> { ["limit"] = 100L }, cancelar.Token);
                // The window may have closed while awaiting; nothing is shown in that case.
                if (terminando) return;
                var elementos = DiagnosticoWpf.Rechazados(respuesta, vista);
                if (elementos.Count == 0)
                {
                    ResultadoOperacion.Text = "No hay elementos rechazados para descartar."; return;
                }
                var meta = DatosWpf.Objeto(respuesta, "data");
                var editor = new VentanaRechazadosWpf(elementos, ConsultorWpf.Texto(meta, "total"),
                    ConsultorWpf.Texto(meta, "consultedAtUtc")) { Owner = this };
                // Closing the dialog without accepting ends here, and no mutation is requested.
                if (editor.ShowDialog() != true) return;
                cuerpo = new Dictionary<string, object?> { ["ids"] = editor.Identificadores };
            }
            catch (ErrorConsultaWpf error)
            { if (!terminando) ResultadoOperacion.Text = error.Codigo + " · " + error.Message; return; }
            catch (Exception error) when (
                MutacionesWpf.EsFalloTransporte(error) ||
                error is ArgumentException or InvalidCastException or KeyNotFoundException)
            {
                if (!terminando) ResultadoOperacion.Text =
                    "No se pudo consultar la lista actual de rechazados; no se ha solicitado descarte.";
                return;
            }
            finally
            {
                // Always cleared, even on early return; buttons are refreshed only if the window
                // is not closing.
                leyendoRechazados = false;
                if (!terminando) ActualizarDisponibilidadAdministrativa();
            }
        }
        else cuerpo = DiagnosticoWpf.Cuerpo(vista, tipo);
        await SolicitarMutacion(vista, tipo, cuerpo);
    }

    private void ActualizarConexion()
    {
        // Uses the "conexion" object of the configuration; datos is false when the service is
        // unavailable or that object is empty, and every field then shows a placeholder.
        var conexion = UltimaVista is not null ? DatosWpf.Objeto(UltimaVista.Configuracion, "conexion") : new Dictionary<string, object>();
        bool datos = UltimaVista?.Disponible == true && conexion.Count > 0;
        var url = datos ? ConsultorWpf.Texto(conexion, "url") : null;
        var guid = datos ? ConsultorWpf.Texto(conexion, "guid") : null;
        // Compares with the identifier still displayed before it is replaced below, so a "copied"
        // message survives refreshes that keep the same GUID.
        if (GuidActual.Text != guid) EstadoCopiaIdentificador.Text = "";
        UrlActual.Text = !datos ? "Sin datos del servicio" : string.IsNullOrWhiteSpace(url) ? "Todavía no se ha indicado una dirección." : url;
        bool validaUrl = Uri.TryCreate(url, UriKind.Absolute, out var direccion) &&
            direccion.Scheme is "http" or "https";
        ServidorActual.Text = validaUrl ? direccion!.DnsSafeHost :
            !datos ? "Servidor no disponible" :
            string.IsNullOrWhiteSpace(url) ? "Servidor sin configurar" : "Dirección no reconocida";
        ProtocoloConexion.Text = validaUrl ? direccion!.Scheme.ToUpperInvariant() + " · Puerto " + direccion.Port :
            "Sin datos";
        GuidActual.Text = !datos ? "Sin datos del servicio" :
            string.IsNullOrWhiteSpace(guid) ? "Identificador sin configurar" : guid;
        // Copying is allowed only for a parseable, non-empty GUID.
        CopiarIdentificador.IsEnabled = datos && Guid.TryParse(guid, out var guidParseado) && guidParseado != Guid.Empty;
        // Only the boolean flag is read; the secret value itself is never shown.
        SecretoConfigurado.Text = !datos ? "Estado no disponible" :
            Equals(conexion.ContainsKey("secreto_configurado") ? conexion["secreto_configurado"] : null, true)
                ? "Secreto configurado; su valor no se muestra"
                : "Secreto todavía no configurado";
        ActualizarDisponibilidadAdministrativa();
    }

    private void AlCopiarIdentificador(object remitente, RoutedEventArgs argumentos)
    {
        // Re-checked because the click can arrive after the button state changed.
        if (!CopiarIdentificador.IsEnabled)
            return;
        try
        {
            Clipboard.SetText(GuidActual.Text);
            EstadoCopiaIdentificador.Text = "Identificador copiado.";
        }
        catch (ExternalException)
        {
            EstadoCopiaIdentificador.Text = "No se pudo copiar. Inténtalo de nuevo.";
        }
    }

    private void ActualizarDisponibilidadAdministrativa()
    {
        // Editing requires no busy flag, no pending operation, and an available view with
        // non-empty configuration.
        var habilitada = !terminando && !administrando && !editorDdnsAbierto && !leyendoRechazados && operacionPendiente is null &&
            UltimaVista?.Disponible == true && UltimaVista.Configuracion.Count > 0;
        EditarConexion.IsEnabled = habilitada;
        // The pending-result button is blocked only while another administrative task runs, so it
        // stays usable while an operation is pending.
        ConsultarResultado.IsEnabled = !administrando;
        PaginaSenales.Editar.IsEnabled = habilitada;
        // DDNS editing additionally requires a successful DDNS read whose "vigente" is exactly
        // true.
        PaginaDdns.Editar.IsEnabled = habilitada && ultimaDdns is not null && ultimaDdns.Codigo is null &&
            Equals(ultimaDdns.Estado.ContainsKey("vigente") ? ultimaDdns.Estado["vigente"] : null, true);
        // Each diagnostic button is enabled by the diagnostic rules for the action type in its own
        // Tag.
        foreach (var accion in new[] { ReintentarAutenticacion, ReintentarEntrega, ReiniciarSdk,
                     RevisarRechazados, ReconstruirConfiguracion })
            accion.IsEnabled = !terminando && !administrando && !editorDdnsAbierto && !leyendoRechazados &&
                operacionPendiente is null &&
                DiagnosticoWpf.Permite(UltimaVista, (string)accion.Tag);
    }

    private void AlAbrirConexion(object remitente, RoutedEventArgs argumentos) =>
        Mostrar("conexion");

    private async void AlEditarConexion(object remitente, RoutedEventArgs argumentos)
    {
        if (!EditarConexion.IsEnabled)
            return;
        // The view is captured when the editor opens, so saving prepares against the state the
        // user saw even if a later poll replaces UltimaVista.
        var vista = UltimaVista;
        var editor = new VentanaConexionWpf(vista) { Owner = this };
        editor.GuardarSolicitado = cuerpo => GuardarEnEditor(
            editor, editor.ErrorEntrada, vista, "ApplyConfiguration", cuerpo);
        editor.ShowDialog();
        // Reloads after the editor closes, whether it saved or not.
        await RecargarTrasOperacion();
    }

    /// <summary>
    /// Lets other windows request a configuration mutation through the same guarded path.
    /// </summary>
    internal Task SolicitarConfiguracion(VistaWpf vista, Dictionary<string, object?> cuerpo) =>
        SolicitarMutacion(vista, "ApplyConfiguration", cuerpo);

    private async void AlEditarSenales()
    {
        if (!PaginaSenales.Editar.IsEnabled) return;
        var vista = UltimaVista;
        // Identities are compared ordinally, and the set removes duplicates, so the count is of
        // distinct selections.
        var ids = new HashSet<string>(
            PaginaSenales.Lista.SelectedItems.Cast<FilaCatalogoWpf>().Select(f => f.Identidad), StringComparer.Ordinal);
        if (ids.Count is < 1 or > 200) { ResultadoOperacion.Text = "Seleccione entre1 y200 señales; el lote no se divide."; return; }
        // Rows of the captured view are matched by joining categoria, clave and tag with NUL
        // separators.
        var filas = vista.Senales.Where(f => ids.Contains(ConsultorWpf.Texto(f, "categoria") + "\0" + ConsultorWpf.Texto(f, "clave") + "\0" + ConsultorWpf.Texto(f, "tag"))).ToArray();
        // If any selected identity is not found in the captured view, the selection is stale and
        // editing is refused.
        if (filas.Length != ids.Count) { ResultadoOperacion.Text = "La selección cambió; recargue antes de editar."; return; }
        var editor = new VentanaSenalesWpf(filas, vista) { Owner = this };
        editor.GuardarSolicitado = cuerpo => GuardarEnEditor(
            editor, editor.ErrorEntrada, vista, "ApplyConfiguration", cuerpo);
        editor.ShowDialog();
        await RecargarTrasOperacion();
    }

    private async void AlEditarDdns()
    {
        if (!PaginaDdns.Editar.IsEnabled) return;
        // Refused during a poll, because opening the editor sets editorDdnsAbierto, which a
        // running poll does not expect.
        if (consultando)
        {
            ResultadoOperacion.Text = "Espere a que termine la consulta actual antes de abrir el editor DDNS.";
            return;
        }
        var ids = new HashSet<string>(
            PaginaDdns.Lista.SelectedItems.Cast<FilaCatalogoWpf>().Select(fila => fila.Identidad),
            StringComparer.Ordinal);
        if (ids.Count is < 1 or > 200)
        {
            ResultadoOperacion.Text = "Seleccione entre1 y200 concesiones; el lote no se divide."; return;
        }
        // The authority view is captured once and used both for source reads inside the editor and
        // for saving, so both refer to the same instance, epoch and revision.
        var autoridad = autoridadDdns;
        var filas = ultimaDdns.Concesiones
            .Where(fila => ids.Contains(ConsultorWpf.Texto(fila, "concesion_id"))).ToArray();
        if (filas.Length != ids.Count)
        {
            ResultadoOperacion.Text = "La selección DDNS cambió; recargue antes de editar."; return;
        }
        VentanaDdnsWpf? editor = null;
        try
        {
            var borradores = filas.Select(fila => new BorradorDdnsWpf(fila)).ToArray();
            // Set before the editor opens so that polls and other administrative actions stop
            // while it is open.
            editorDdnsAbierto = true; ActualizarDisponibilidadAdministrativa();
            // Source reads from the editor go through the DDNS consultant against the captured
            // authority and the editor's own token.
            editor = new VentanaDdnsWpf(borradores,
                (nic, familia, token) => consultorDdns.LeerFuente(autoridad, nic, familia, token))
            { Owner = this };
            editor.GuardarSolicitado = cuerpo => GuardarEnEditor(
                editor, editor.ErrorEntrada, autoridad, "ApplyDdnsConfiguration", cuerpo);
            editor.ShowDialog();
        }
        catch (ArgumentException error)
        {
            // An ArgumentException raised while building drafts or the editor is shown as a
            // message; the finally block still runs, but the reload below is skipped.
            ResultadoOperacion.Text = error.Message; return;
        }
        finally
        {
            // Any reads started by the editor are awaited; the inner finally clears the flag even
            // if FinalizarLectura throws.
            try { if (editor is not null) await editor.FinalizarLectura(); }
            finally
            {
                editorDdnsAbierto = false;
                if (!terminando) ActualizarDisponibilidadAdministrativa();
            }
        }
        await RecargarTrasOperacion();
    }

    /// <summary>
    /// Runs as an editor's save callback: the editor content is disabled during the mutation so
    /// nothing can be edited concurrently, and the main result text is copied into the editor
    /// notice when the change was not confirmed and the editor is still open.
    /// </summary>
    private async Task<bool> GuardarEnEditor(Window editor, System.Windows.Controls.TextBlock aviso, VistaWpf vista,
                                              string tipo, Dictionary<string, object?> cuerpo)
    {
        var formulario = editor.Content as UIElement;
        if (formulario is not null) formulario.IsEnabled = false;
        try { var confirmada = await SolicitarMutacion(vista, tipo, cuerpo, editor);
            if (!confirmada && editor.IsVisible) aviso.Text = ResultadoOperacion.Text;
            return confirmada; }
        finally { if (formulario is not null) formulario.IsEnabled = true; }
    }

    /// <summary>
    /// Prepara la mutación sobre la vista leída y pide la confirmación revisada; si se
    /// cancela, el ticket preparado se anula y la operación no se repite. Cuando se
    /// solicita desde un editor, la revisión se hace en ese editor, que sigue abierto
    /// si se cancela o hay un error recuperable.
    /// </summary>
    internal async Task<bool> SolicitarMutacion(VistaWpf vista, string tipo,
                                                Dictionary<string, object?> cuerpo,
                                                Window? editor = null)
    {
        // Allows an open DDNS editor only when the call comes from an editor. The body is cleared
        // on every path: on refusal, after preparation, and in the finally block.
        if (terminando || administrando || (editorDdnsAbierto && editor is null) || leyendoRechazados || operacionPendiente is not null)
        { cuerpo.Clear(); return false; }
        PanelDetalleResultado.Visibility = Visibility.Collapsed; DetalleResultadoOperacion.Text = "";
        ResultadoOperacion.Text = "Revisando los cambios…";
        administrando = true;
        ActualizarDisponibilidadAdministrativa();
        try
        {
            var preparacion = await mutaciones.Preparar(vista, tipo, cuerpo, cancelar.Token);
            cuerpo.Clear();
            // If the window is closing, or the editor was closed while preparing, the ticket is
            // cancelled instead of asking for confirmation.
            if (terminando || editor is not null && !editor.IsVisible)
            {
                await mutaciones.Cancelar(preparacion);
                return false;
            }
            var datos = new ConfirmacionWpf(preparacion.Datos, preparacion.Ticket);
            // With an editor, the review happens inside it and it stays open; otherwise a modal
            // confirmation dialog owned by this window is shown.
            var confirmada = editor is not null
                ? await RevisionEnEditorWpf.Revisar(editor, datos)
                : new VentanaConfirmacionWpf(datos) { Owner = this, Title = "Renvedor · Revisar cambio" }.ShowDialog() == true;
            if (!confirmada)
            {
                await mutaciones.Cancelar(preparacion);
                ResultadoOperacion.Text = editor is null
                    ? "Preparación cancelada; no se han solicitado cambios."
                    : "Puedes seguir editando. No se han guardado cambios.";
                return false;
            }
            var resultado = await mutaciones.Ejecutar(preparacion);
            MostrarResultado(resultado, tipo);
            // Callers that pass an editor reload after the editor closes, so the reload happens
            // here only without one.
            if (editor is null) await RecargarTrasOperacion();
            // Returns true for every executed result except "cancelada", including pending codes
            // such as "in_progress".
            return resultado.Codigo != "cancelada";
        }
        catch (ErrorConsultaWpf error)
        {
            if (terminando) return false;
            ResultadoOperacion.Text = error.Message;
            DetalleResultadoOperacion.Text = error.Codigo + " · " + error.Message;
            PanelDetalleResultado.Visibility = Visibility.Visible;
            // Conflicting revision or expired snapshot means the view is outdated; reloading lets
            // the next attempt prepare against fresh data.
            if (error.Codigo is "revision_conflictiva" or "snapshot_caducado") await RecargarTrasOperacion();
        }
        catch (Exception error) when (
            MutacionesWpf.EsFalloTransporte(error) || error is ArgumentException or InvalidCastException or KeyNotFoundException)
        {
            // After a transport or data failure the outcome is unknown, so the user is told to
            // check the state before repeating.
            if (!terminando) ResultadoOperacion.Text =
                "No se pudo comprobar el cambio. Puede haberse guardado; consulta el estado antes de repetirlo.";
        }
        finally
        {
            cuerpo.Clear();
            administrando = false;
            if (!terminando) ActualizarDisponibilidadAdministrativa();
        }
        // Reached only after a handled error, so those paths report no confirmation.
        return false;
    }

    private void MostrarResultado(ResultadoMutacionWpf resultado, string tipo)
    {
        if (terminando) return;
        var textoSup = resultado.Mensaje;
        // Two DDNS result codes replace the service message with a fixed summary; the detail panel
        // still shows the original message.
        if (tipo == "ApplyDdnsConfiguration" && resultado.Codigo == "ok") textoSup =
            "La configuración de DNS se ha guardado en este equipo. Renvedor actualizará los registros cuando corresponda.";
        if (tipo == "ApplyDdnsConfiguration" && resultado.Codigo == "committed_with_issue") textoSup =
            "La configuración de DNS se ha guardado, pero se ha detectado un problema. Revisa el estado antes de repetir el cambio.";
        // Only the first line is the summary. The detail panel opens only when the message has
        // more than one line.
        ResultadoOperacion.Text = textoSup.Split('\n')[0]; DetalleResultadoOperacion.Text = resultado.Mensaje;
        PanelDetalleResultado.Visibility =
            resultado.Mensaje.Contains('\n') ? Visibility.Visible : Visibility.Collapsed;
        // Three codes keep the operation identifier pending. For example, "in_progress" with id X
        // sets operacionPendiente to X and shows "Consultar resultado pendiente";
        // "resultado_indeterminado" shows the reconsult text; any other code clears the pending
        // state and hides the button.
        operacionPendiente = resultado.Codigo is "in_progress" or "resultado_no_disponible" or "resultado_indeterminado"
            ? resultado.Identificador : null;
        tipoOperacionPendiente = operacionPendiente is null ? null : tipo;
        resultadoIndeterminado = resultado.Codigo == "resultado_indeterminado";
        ConsultarResultado.Content = resultadoIndeterminado ? "Reconsultar estado tras resultado indeterminado" : "Consultar resultado pendiente";
        ConsultarResultado.Visibility = operacionPendiente is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void AlConsultarResultado(object remitente, RoutedEventArgs argumentos)
    {
        // administrando is set here too, so a second click or a mutation cannot run during the
        // check.
        if (terminando || administrando || operacionPendiente is null) return;
        administrando = true; ActualizarDisponibilidadAdministrativa();
        try
        {
            if (resultadoIndeterminado)
            {
                // For an indeterminate result nothing is reconciled; only a newer available view
                // (a different reference) clears the pending state, otherwise it stays so the user
                // can try again.
                var anterior = UltimaVista; await RecargarTrasOperacion();
                if (!terminando && !ReferenceEquals(UltimaVista, anterior) && UltimaVista?.Disponible == true)
                {
                    ResultadoOperacion.Text =
                        "Estado reconsultado tras el resultado indeterminado de " + operacionPendiente +
                        ". El efecto anterior sigue sin confirmación; no se ha repetido. Revise el diagnóstico " +
                        "antes de solicitar otra operación.";
                    operacionPendiente = null; tipoOperacionPendiente = null; resultadoIndeterminado = false;
                    ConsultarResultado.Visibility = Visibility.Collapsed; return;
                }
            }
            else
            {
                // The type is read before the await, then the reconciled result may keep or clear
                // the pending state.
                var tipo = tipoOperacionPendiente;
                MostrarResultado(await mutaciones.Reconciliar(operacionPendiente), tipo);
                await RecargarTrasOperacion();
            }
        }
        finally { administrando = false; if (!terminando) ActualizarDisponibilidadAdministrativa(); }
    }

    /// <summary>
    /// Tries up to 10 forced polls 100 ms apart and stops at the first that reads a view; Sondear
    /// returns false while another poll, the DDNS editor or a rejected read is busy, so the retries
    /// wait those out. Cancellation on close is swallowed.
    /// </summary>
    private async Task RecargarTrasOperacion()
    {
        try
        {
            for (var intento = 0; intento < 10 && !terminando; intento++)
            {
                if (await Sondear(bandeja: !IsVisible, forzar: true)) return;
                await Task.Delay(100, cancelar.Token);
            }
        }
        catch (OperationCanceledException) when (cancelar.IsCancellationRequested) { }
    }

    /// <summary>
    /// Reinicia el histórico cuando la vista publicada pertenece a otra instancia,
    /// época o revisión, o cuando el servicio no está disponible.
    /// </summary>
    private void PrepararHistorico(VistaWpf vista)
    {
        // An unavailable service gives a null scope, and the check below then always resets, even
        // when the previous scope was also null.
        var ambito = vista.Disponible
            ? vista.Instancia + "/" + vista.Epoca + "/" + vista.Revision : null;
        if (ambitoHistorico == ambito && vista.Disponible) return;
        ambitoHistorico = ambito;
        CancelarHistorico();
        PaginaSenales.Historico.Indicar("Esperando consulta del histórico local.");
    }

    private void CancelarHistorico()
    {
        // Incrementing the counter invalidates any in-flight read even if it ignores cancellation;
        // the field is cleared before cancelling, so nothing reuses the disposed source.
        solicitudHistorico++;
        var anterior = cancelarHistorico; cancelarHistorico = null; anterior?.Cancel(); anterior?.Dispose();
    }

    private async void AlCambiarDetalleHistorico()
    {
        // Cancels any previous read before showing the pending text, so an older answer cannot
        // overwrite it.
        CancelarHistorico();
        PaginaSenales.Historico.Indicar("Consultando registros para envío…");
        await LeerHistoricoSeleccionado();
    }

    internal async Task LeerHistoricoSeleccionado()
    {
        // Reads only while the signals page is visible; Mostrar and Sondear call it again when
        // that changes.
        if (terminando || !senalesVisibles) return;
        var identidad = PaginaSenales.IdentidadSeleccionada;
        var autoridad = UltimaVista;
        if (identidad is null || autoridad?.Disponible != true)
        { PaginaSenales.Historico.Indicar("Selecciona una señal disponible para consultar sus registros."); return; }
        // Services without the "signalReadings" capability get an explanatory text instead of a
        // query.
        if (!DatosWpf.Objeto(autoridad.Estado, "capabilities").ContainsKey("signalReadings"))
        { PaginaSenales.Historico.Indicar("Esta versión del servicio todavía no ofrece el histórico local."); return; }
        var fila = autoridad.Senales.FirstOrDefault(f => CatalogoSeriesRecientesWpf.Identidad(f) == identidad);
        if (fila is null)
        { PaginaSenales.Historico.Indicar("La señal ya no pertenece al catálogo consultado."); return; }
        // Cancels any earlier read and records this request's number after the increment.
        CancelarHistorico();
        var solicitud = solicitudHistorico;
        // Linked to the shared token, so closing the window or a newer request cancels it.
        var cancelacion = CancellationTokenSource.CreateLinkedTokenSource(cancelar.Token);
        cancelarHistorico = cancelacion;
        try
        {
            var consulta = new Dictionary<string, object?>
            { ["identity"] = new Dictionary<string, object?>
                { ["categoria"] = fila["categoria"], ["clave"] = fila["clave"], ["tag"] = fila["tag"] } };
            var respuesta = await fuente.Consultar("GetSignalReadings", consulta, cancelacion.Token);
            // The answer is dropped silently if a newer request started, the view changed, or the
            // selection changed during the await.
            if (terminando || solicitud != solicitudHistorico ||
                !ReferenceEquals(autoridad, UltimaVista) || identidad != PaginaSenales.IdentidadSeleccionada) return;
            // The answer must belong to the same instance, epoch and revision as the view it was
            // asked for.
            if (ConsultorWpf.Texto(respuesta, "serviceInstanceId") != autoridad.Instancia ||
                ConsultorWpf.Texto(respuesta, "configEpoch") != autoridad.Epoca ||
                ConsultorWpf.Texto(respuesta, "configRevision") != autoridad.Revision)
            { PaginaSenales.Historico.Indicar("El estado cambió; esperando una consulta nueva."); return; }
            if (ConsultorWpf.Texto(respuesta, "result") != "ok")
            { PaginaSenales.Historico.Indicar("Histórico no disponible: " +
                ModeloInicioWpf.Humanizar(ConsultorWpf.Texto(DatosWpf.Objeto(respuesta, "error"), "code"))); return; }
            PaginaSenales.Historico.Aplicar(DatosWpf.Objeto(respuesta, "data"), identidad);
        }
        catch (OperationCanceledException) when (cancelacion.IsCancellationRequested) { }
        catch (Exception error) when (
            error is ErrorProtocolo or System.ComponentModel.Win32Exception or UnauthorizedAccessException or
            ErrorConsultaWpf or System.IO.IOException or TimeoutException or ObjectDisposedException or SecurityException)
        { if (solicitud == solicitudHistorico && !terminando)
            PaginaSenales.Historico.Indicar("No se pudo consultar el histórico local. Se reintentará en la próxima actualización."); }
        finally
        { if (ReferenceEquals(cancelarHistorico, cancelacion)) cancelarHistorico = null; cancelacion.Dispose(); }
    }

    private void AlNavegarConTeclado(object remitente, KeyEventArgs argumentos)
    {
        // Only Control with no other modifier; Ctrl+Shift+1 is ignored because the comparison is
        // by equality.
        if (Keyboard.Modifiers != ModifierKeys.Control ||
            argumentos.Key is < Key.D1 or > Key.D6)
            return;
        Wpf.Ui.Controls.Button[] botones =
        {
            BotonInicio, BotonSenales, BotonDdns, BotonConexion, BotonDiagnostico, BotonPreferencias
        };
        // The key offset gives the index. For example, Ctrl+3 gives Key.D3 - Key.D1 = 2, which is
        // BotonDdns; raising Click runs the same handler as a mouse click.
        var destino = botones[argumentos.Key - Key.D1];
        destino.Focus();
        destino.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        argumentos.Handled = true;
    }

    private void ActualizarNavegacion(string pagina)
    {
        // Both arrays must keep the same order as the keyboard array, because the tooltip shortcut
        // number is derived from the index.
        var botones = new[] { BotonInicio, BotonSenales, BotonDdns, BotonConexion, BotonDiagnostico, BotonPreferencias };
        string[] paginas = { "inicio", "senales", "ddns", "conexion", "diagnostico", "preferencias" };
        for (var indice = 0; indice < botones.Length; indice++)
        {
            var actual = pagina == paginas[indice];
            botones[indice].Appearance = actual ? ControlAppearance.Primary : ControlAppearance.Secondary;
            System.Windows.Automation.AutomationProperties.SetItemStatus(
                botones[indice], actual ? "Vista actual" : "");
            var descripcion = "Ctrl+" + (indice + 1) + " · " + (actual ? "Vista actual" : "Abrir esta vista");
            botones[indice].ToolTip = descripcion;
            System.Windows.Automation.AutomationProperties.SetHelpText(botones[indice], descripcion);
        }
    }

    /// <summary>
    /// These events pass requested preference changes to the window's owner; the window only
    /// forwards them and waits for InformarPreferencias to present the result.
    /// </summary>
    internal event Action<bool>? NotificacionesSolicitadas;
    internal event Action<bool>? InicioSolicitado;
    internal event Action<string>? TemaSolicitado;

    internal void EstablecerTema(string tema)
    {
        // Before loading, the theme is only stored and AlCargar applies it; after loading it is
        // applied at once.
        if (IsLoaded) { AplicarTema(tema); return; }
        temaActual = tema;
    }

    private void AlAbrirPreferencias(object remitente, RoutedEventArgs argumentos) =>
        Mostrar("preferencias");

    internal void InformarPreferencias(SesionPreferenciasWpf sesion)
    {
        // Marks that control changes come from presenting the session, so the change handlers do
        // not echo them back as requests.
        presentandoPreferencias = true;
        try
        {
            PreferirNotificaciones.IsChecked = sesion.Actual.Notificaciones;
            PreferirInicio.IsChecked = sesion.Actual.InicioAutomatico;
            PreferirTema.SelectedValue = sesion.Actual.Tema;
            // All three controls are disabled when the preferences file could not be read.
            PreferirNotificaciones.IsEnabled = PreferirInicio.IsEnabled = PreferirTema.IsEnabled = sesion.ArchivoLegible;
            EstadoPreferencias.Text = string.IsNullOrEmpty(sesion.Incidencia)
                ? "Preferencias actuales. El registro determina el inicio real; archivo e inicio no constituyen una transacción."
                : sesion.Incidencia;
            IncidenciaPreferencias.Text = sesion.Incidencia ?? "";
        }
        finally { presentandoPreferencias = false; }
    }

    private void AlPreferirNotificaciones(object remitente, RoutedEventArgs argumentos)
    {
        if (!presentandoPreferencias) NotificacionesSolicitadas?.Invoke(PreferirNotificaciones.IsChecked == true);
    }

    private void AlPreferirInicio(object remitente, RoutedEventArgs argumentos)
    {
        if (!presentandoPreferencias) InicioSolicitado?.Invoke(PreferirInicio.IsChecked == true);
    }

    private void AlPreferirTema(object remitente, SelectionChangedEventArgs argumentos)
    {
        if (!presentandoPreferencias && PreferirTema.SelectedValue is string tema) TemaSolicitado?.Invoke(tema);
    }

    private async void AlSenalesExternas()
    {
        // The external-signal listing opens only with nothing running or pending and with an
        // available view.
        if (administrando || terminando || operacionPendiente is not null || UltimaVista?.Disponible != true) return;
        var listado = new VentanaListadoExternasWpf(fuente) { Owner = this };
        listado.RevisarSolicitado = async id =>
        {
            // Each review captures the current view, and the editor's save runs through
            // SolicitarMutacion with the editor so that the review happens inside it.
            var autoridad = UltimaVista;
            var editor = new VentanaExternasWpf(fuente, id) { Owner = listado };
            editor.GuardarSolicitado = cuerpo => SolicitarMutacion(autoridad, "ApplyExternalSignal", cuerpo, editor);
            editor.ShowDialog();
            await RecargarTrasOperacion();
        };
        listado.ShowDialog();
        // Reloads again after the listing closes, in addition to after each editor.
        await RecargarTrasOperacion();
    }

    /// <summary>
    /// Last published view; it is replaced only in Publicar and read by nearly every other method.
    /// </summary>
    internal VistaWpf? UltimaVista { get; private set; }
    internal CatalogoSeriesRecientesWpf SeriesRecientes { get; }
    internal event Action<VistaWpf>? VistaPublicada;
    internal event Action<VistaDdnsWpf>? DdnsPublicada;
    internal ModeloInicioWpf Modelo { get; } = new();

    internal VentanaPrincipalWpf(IFuenteConsultaWpf fuente, ILanzadorMutacionWpf? lanzador = null)
    {
        InitializeComponent();
        AjusteVentanasWpf.Configurar(this);
        DataContext = Modelo;
        this.fuente = fuente;
        SeriesRecientes = new CatalogoSeriesRecientesWpf(Modelo.CpuReciente, Modelo.RamReciente);
        // The signals page gets no recent series while the recent panel is hidden.
        PaginaSenales.BuscarSerieReciente = identidad =>
            Modelo.VisibilidadRecientes != Visibility.Visible ? null : SeriesRecientes.Buscar(identidad);
        // The updater reads through a ConsultorWpf wrapper, uses the stopwatch as its clock, and
        // calls Publicar with each view it reads.
        actualizador = new ActualizadorWpf(new ConsultorWpf(fuente), () => reloj.Elapsed, Publicar);
        consultorDdns = new ConsultorDdnsWpf(fuente);
        // When no launcher is given, one is built from the current executable's path.
        mutaciones = new MutacionesWpf(fuente,
            lanzador ?? new LanzadorElevacionWpf(Process.GetCurrentProcess().MainModule.FileName));
        ActualizarConexion();
        ActualizarNavegacion("inicio");
        PaginaSenales.Aplicar("Señales", "Esperando la primera consulta.", Array.Empty<FilaCatalogoWpf>());
        PaginaDdns.Aplicar("DDNS", "Consulta todavía no solicitada.", Array.Empty<FilaCatalogoWpf>());
        PaginaSenales.ActualizarSolicitado += SolicitarActualizacion;
        PaginaDdns.ActualizarSolicitado += SolicitarActualizacion;
        PaginaSenales.SeleccionDetalleCambiada += AlCambiarDetalleHistorico;
        PaginaSenales.Editar.Visibility = Visibility.Visible;
        PaginaSenales.EditarSolicitado += AlEditarSenales;
        PaginaSenales.Externas.Visibility = Visibility.Visible;
        PaginaSenales.ExternasSolicitado += AlSenalesExternas;
        PaginaDdns.Editar.Visibility = Visibility.Visible;
        PaginaDdns.EditarSolicitado += AlEditarDdns;
    }

    internal async Task<bool> Sondear(bool bandeja, bool forzar = false)
    {
        // Returns false without querying while closing, already polling, editing DDNS or reading
        // rejected items. Otherwise the return value is whether the updater read a view.
        if (terminando || consultando || editorDdnsAbierto || leyendoRechazados) return false;
        consultando = true;
        Modelo.MarcarConsulta(true);
        try
        {
            // The last argument is true only when called from the tray and the recent panel is
            // hidden.
            var leida = await actualizador.Actualizar(forzar, cancelar.Token,
                bandeja && Modelo.VisibilidadRecientes != Visibility.Visible);
            // After a successful read come recent readings if that panel is visible, then DDNS if
            // its page or the diagnostic is visible, then the selected signal's history.
            if (leida && Modelo.VisibilidadRecientes == Visibility.Visible) await LeerRecientes();
            if (leida && (ddnsVisible || diagnosticoVisible) && UltimaVista?.Disponible == true)
            {
                // The view used for the DDNS read is captured and published with the result, so
                // the diagnostic can check that they match.
                var autoridad = UltimaVista;
                try
                {
                    var ddns = await consultorDdns.Leer(autoridad, cancelar.Token);
                    if (!terminando) PublicarDdns(ddns, autoridad);
                }
                catch (OperationCanceledException) when (cancelar.IsCancellationRequested) { }
            }
            if (leida) await LeerHistoricoSeleccionado();
            return leida;
        }
        finally
        {
            // Always released; the model's query mark is cleared only if the window is still open.
            consultando = false;
            if (!terminando) Modelo.MarcarConsulta(false);
        }
    }

    private async Task LeerRecientes()
    {
        var autoridad = UltimaVista;
        if (autoridad is null || !autoridad.Disponible) return;
        var capacidades = DatosWpf.Objeto(autoridad.Estado, "capabilities");
        // When the service reports readings inside the signals themselves (capability equal to 1),
        // no separate reads are made.
        if (capacidades.ContainsKey("latestReadingsInSignals") && Equals(capacidades["latestReadingsInSignals"], 1L)) return;
        // The context key holds instance and epoch but not revision.
        var contexto = autoridad.Instancia + "/" + autoridad.Epoca;
        foreach (var clave in new[] { "cpu_uso", "ram_uso" })
        {
            var serie = clave == "cpu_uso" ? Modelo.CpuReciente : Modelo.RamReciente;
            // Looks for the system signal with an explicitly null tag; a row without a "tag" key
            // does not match.
            var fila = autoridad.Senales.FirstOrDefault(f =>
                ConsultorWpf.Texto(f, "clave") == clave && ConsultorWpf.Texto(f, "categoria") == "sistema" &&
                f.ContainsKey("tag") && f["tag"] is null);
            // A missing row or one whose "habilitada" is not exactly true is shown as disabled and
            // not queried.
            if (fila is null || !Equals(fila.ContainsKey("habilitada") ? fila["habilitada"] : null, true))
            {
                serie.Preparar(contexto + "/desactivada");
                serie.Indicar("Señal desactivada; no se recopilan datos.");
                continue;
            }
            try
            {
                var respuesta = await fuente.Consultar("GetLatestReading",
                    new Dictionary<string, object?> { ["categoria"] = "sistema", ["clave"] = clave, ["tag"] = null },
                    cancelar.Token);
                if (terminando) break;
                // The answer is ignored if the view changed or it belongs to another instance,
                // epoch or revision.
                if (!ReferenceEquals(autoridad, UltimaVista) ||
                    ConsultorWpf.Texto(respuesta, "serviceInstanceId") != autoridad.Instancia ||
                    ConsultorWpf.Texto(respuesta, "configEpoch") != autoridad.Epoca ||
                    ConsultorWpf.Texto(respuesta, "configRevision") != autoridad.Revision)
                { serie.Indicar("Estado cambiado; esperando la próxima consulta."); continue; }
                if (ConsultorWpf.Texto(respuesta, "result") != "ok")
                { serie.Indicar(ModeloInicioWpf.Humanizar(ConsultorWpf.Texto(DatosWpf.Objeto(respuesta, "error"), "code"))); continue; }
                var datos = DatosWpf.Objeto(respuesta, "data");
                var identidad = DatosWpf.Objeto(datos, "identity");
                // The returned identity must be the same system signal with a null tag before it
                // is applied.
                if (ConsultorWpf.Texto(identidad, "categoria") != "sistema" || ConsultorWpf.Texto(identidad, "clave") != clave ||
                    !identidad.ContainsKey("tag") || identidad["tag"] is not null)
                { serie.Indicar("La respuesta pertenece a otra señal."); continue; }
                serie.Aplicar(contexto, datos);
            }
            catch (OperationCanceledException) when (cancelar.IsCancellationRequested) { break; }
            catch (Exception error) when (
                error is ErrorProtocolo or System.ComponentModel.Win32Exception or UnauthorizedAccessException or
                ErrorConsultaWpf or System.IO.IOException or TimeoutException or ObjectDisposedException or SecurityException)
            { serie.Indicar("No se pudo consultar la lectura reciente."); }
        }
    }

    private void Publicar(VistaWpf vista)
    {
        if (terminando) return;
        // Throws if called off the UI thread, since everything below touches controls.
        Dispatcher.VerifyAccess();
        // Stored first, because the connection, diagnostic and button updates below read
        // UltimaVista.
        UltimaVista = vista;
        Modelo.Aplicar(vista, DateTimeOffset.UtcNow);
        VistaPublicada?.Invoke(vista);
        SeriesRecientes.Aplicar(vista);
        PrepararHistorico(vista);
        PaginaSenales.Aplicar("Señales",
            !vista.Disponible || vista.Configuracion.Count == 0
                ? "Inventario no disponible: " + (vista.Codigo ?? "sin configuración")
                : vista.Senales.Count + " señales locales",
            vista.Disponible ? vista.Senales.Select(FilaCatalogoWpf.Senal) : Enumerable.Empty<FilaCatalogoWpf>());
        // When the service is unavailable, DDNS data is cleared, so neither the page nor the
        // diagnostic keeps showing old values.
        if (!vista.Disponible)
        {
            ultimaDdns = null; autoridadDdns = null;
            PaginaDdns.Aplicar("DDNS", "Servicio no disponible; se retiran los datos anteriores.", Array.Empty<FilaCatalogoWpf>());
        }
        ActualizarConexion();
        ActualizarDiagnostico();
    }

    private async void AlActualizar(object remitente, RoutedEventArgs argumentos) =>
        await Sondear(!IsVisible, forzar: true);

    private void AlAbrirInicio(object remitente, RoutedEventArgs argumentos)
    {
        Mostrar("inicio");
        ContenidoInicio.ScrollToTop();
    }

    private async void AlAbrirSenales(object remitente, RoutedEventArgs argumentos)
    {
        Mostrar("senales");
        await LeerHistoricoSeleccionado();
    }

    private async void AlAbrirDdns(object remitente, RoutedEventArgs argumentos)
    {
        Mostrar("ddns");
        await Sondear(!IsVisible, forzar: true);
    }

    private void Mostrar(string pagina)
    {
        ActualizarNavegacion(pagina);
        senalesVisibles = pagina == "senales";
        // Leaving the signals page cancels any history read in progress.
        if (!senalesVisibles) CancelarHistorico();
        // These two flags decide whether Sondear also reads DDNS.
        ddnsVisible = pagina == "ddns";
        diagnosticoVisible = pagina == "diagnostico";
        ContenidoInicio.Visibility = pagina == "inicio" ? Visibility.Visible : Visibility.Collapsed;
        PaginaSenales.Visibility = pagina == "senales" ? Visibility.Visible : Visibility.Collapsed;
        PaginaDdns.Visibility = ddnsVisible ? Visibility.Visible : Visibility.Collapsed;
        PaginaConexion.Visibility = pagina == "conexion" ? Visibility.Visible : Visibility.Collapsed;
        PaginaDiagnostico.Visibility = diagnosticoVisible ? Visibility.Visible : Visibility.Collapsed;
        PaginaPreferencias.Visibility = pagina == "preferencias" ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void SolicitarActualizacion() =>
        await Sondear(!IsVisible, forzar: true);

    private void PublicarDdns(VistaDdnsWpf vista, VistaWpf autoridad)
    {
        // The DDNS view and the view it was read against are stored together. Buttons are
        // recomputed because DDNS editing depends on this read.
        ultimaDdns = vista;
        autoridadDdns = autoridad;
        PaginaDdns.Presentar(vista, DateTimeOffset.UtcNow);
        ActualizarDisponibilidadAdministrativa();
        ActualizarDiagnosticoDdns();
        DdnsPublicada?.Invoke(vista);
    }

    private void AlCargar(object remitente, RoutedEventArgs argumentos) =>
        AplicarTema(temaActual);

    /// <summary>
    /// Aplica un tema antes o después de mostrar la ventana y vigila el cambio
    /// de tema del sistema solo mientras está cargada.
    /// </summary>
    internal void AplicarTema(string tema)
    {
        temaActual = tema;
        // Stops watching the system theme first, so the watcher cannot override a fixed theme
        // chosen now.
        if (IsLoaded)
            SystemThemeWatcher.UnWatch(this);

        // The system high-contrast setting takes precedence over any chosen theme.
        if (SystemParameters.HighContrast || tema == "contraste")
        {
            ApplicationThemeManager.Apply(ApplicationTheme.HighContrast, WindowBackdropType.None);
            return;
        }

        if (tema == "sistema")
        {
            ApplicationThemeManager.ApplySystemTheme();
            ApplicationThemeManager.Apply(
                ApplicationThemeManager.GetAppTheme(),
                WindowBackdropType.None);
            // Only the "sistema" choice watches the system theme again.
            SystemThemeWatcher.Watch(this, WindowBackdropType.None);
            return;
        }

        // Any other value than "oscuro" falls back to the light theme.
        ApplicationThemeManager.Apply(
            tema == "oscuro" ? ApplicationTheme.Dark : ApplicationTheme.Light,
            WindowBackdropType.None);
    }

    /// <summary>
    /// Abandona el trabajo local sin deshacer la operación del servicio: una
    /// mutación aceptada puede continuar aplicándose aunque se cierre la ventana.
    /// </summary>
    internal void DetenerConsultas()
    {
        // Runs only once; later calls do nothing.
        if (terminando) return;
        // The flag is set before cancelling, so code resuming from cancelled awaits sees it and
        // leaves the UI alone.
        terminando = true; CancelarHistorico();
        cancelar.Cancel();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs argumentos)
    {
        // Base handlers may cancel the close; work stops only if the window is really closing.
        base.OnClosing(argumentos);
        if (argumentos.Cancel)
            return;
        DetenerConsultas();
        if (IsLoaded)
            SystemThemeWatcher.UnWatch(this);
    }
}

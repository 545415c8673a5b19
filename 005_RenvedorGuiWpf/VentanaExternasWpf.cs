/*
 * Builds and runs a WPF dialog for reviewing one external signal and choosing which Windows users
 * or groups may send it. When the window loads, Detalle fetches the signal's definition and its
 * recorded call attempts through IFuenteConsultaWpf. The attempts fill the left "observed" list,
 * and the definition's SIDs fill the right "allowed" list; account names are then resolved in
 * parallel. Principals can be added from the observed list, from the Windows picker, or by typed
 * name or SID, up to 32 in total. Guardar passes a copy of the definition, carrying the new SIDs
 * and enabled flag, to the GuardarSolicitado callback. The shared seleccion counter, the cargando
 * flag and the cerrada flag make late async results and overlapping actions do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using FluentWindow = Wpf.Ui.Controls.FluentWindow;
using TitleBar = Wpf.Ui.Controls.TitleBar;

namespace Renvedor.InterfazWpf {
    /// <summary>
    /// A borderless Fluent window whose whole visual tree is built in code by
    /// CrearContenidoCompacto, called from the constructor.
    /// </summary>
    sealed class VentanaExternasWpf : FluentWindow {
        readonly TextBlock identidadVisible = new TextBlock { Name = "IdentidadSenalExterna", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        /// <summary>
        /// Left list of SIDs seen in recorded calls; Multiple selection lets a plain click toggle
        /// each row, which the row checkbox then mirrors.
        /// </summary>
        readonly ListBox procedencia = new ListBox { Name = "ProcedenciaExterna", SelectionMode = SelectionMode.Multiple };
        /// <summary>
        /// Backs procedencia; Detalle fills it with user SIDs first and then group SIDs, each SID
        /// appearing only once.
        /// </summary>
        readonly System.Collections.ObjectModel.ObservableCollection<ContextoSeguridadExterno> contextos = new System.Collections.ObjectModel.ObservableCollection<ContextoSeguridadExterno>();
        readonly TextBlock resumenProcedencia = new TextBlock { Name = "ResumenProcedenciaExterna", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
        readonly Button agregarContexto = new Button { Name = "AgregarContextoObservado", Content = "Añadir seleccionados al contexto permitido", IsEnabled = false, Margin = new Thickness(0, 4, 0, 8) };
        readonly ListBox permisos = new ListBox { Name = "PermisosExternos", SelectionMode = SelectionMode.Multiple };
        /// <summary>
        /// Backs the right-hand list and is the only source of the SIDs that Guardar sends; every
        /// add path holds it at 32 entries or fewer and free of duplicate SIDs.
        /// </summary>
        readonly System.Collections.ObjectModel.ObservableCollection<PrincipalWindows> autorizados =
            new System.Collections.ObjectModel.ObservableCollection<PrincipalWindows>();
        readonly ResolutorPrincipalesWindows resolver = new ResolutorPrincipalesWindows(null);
        readonly TextBox cuentaManual = new TextBox {
            Name = "CuentaManualExterna",
            MinWidth = 180
        };
        /// <summary>
        /// Cancelled when the window closes, so every query and resolution that uses its token or a
        /// token linked to it stops.
        /// </summary>
        readonly CancellationTokenSource vida = new CancellationTokenSource();
        readonly CheckBox habilitar = new CheckBox {
            Content = "Habilitar el envío de esta señal y su fecha de aceptación"
        };
        readonly TextBlock mensaje = new TextBlock {
            TextWrapping = TextWrapping.Wrap
        };
        readonly Button guardar = new Button {
            Name = "GuardarContextoExterno",
            Content = "Aceptar señal con este contexto…",
            IsEnabled = false,
            Margin = new Thickness(4)
        };
        readonly IFuenteConsultaWpf fuente;
        readonly string identidad;
        /// <summary>
        /// Linked to vida and recreated on each Detalle run; cancelling it stops only the name
        /// resolutions started by the previous run.
        /// </summary>
        CancellationTokenSource consultaIdentidades;
        /// <summary>
        /// Stays null until the signal definition arrives; while it is null, saving, adding and
        /// picking principals are refused or disabled.
        /// </summary>
        Dictionary<string, object> definicion;
        /// <summary>
        /// Turn counter. Detalle and the window's Closed handler increment it; async methods
        /// capture it first and drop their results if it has changed by the time they resume.
        /// </summary>
        int seleccion;
        /// <summary>
        /// cargando stops a second save, picker or manual add from starting while one is still
        /// running; cerrada stops UI updates once the window has closed.
        /// </summary>
        bool cargando, cerrada;
        /// <summary>
        /// The form grid, disabled as a whole while an operation runs so the lists and buttons
        /// cannot change underneath it.
        /// </summary>
        FrameworkElement formulario;
        /// <summary>
        /// Called with the payload to save; a true result closes the dialog with DialogResult true,
        /// and false leaves it open.
        /// </summary>
        internal Func<Dictionary<string, object>, Task<bool>> GuardarSolicitado;

        /// <summary>
        /// Lays out three rows: a 40-pixel title bar, the star-sized form and an auto-sized button
        /// row. The form itself has four rows: header, the two side-by-side cards, the manual-entry
        /// expander and the enable checkbox with its message line.
        /// </summary>
        Grid CrearContenidoCompacto() {
            Grid marco = new Grid();
            marco.SetResourceReference(Panel.BackgroundProperty, "PanelPaginaBrush");
            marco.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            marco.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            marco.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            marco.Children.Add(new TitleBar {
                Name = "TituloExternas",
                Title = Title,
                ShowMinimize = false,
                ShowMaximize = false
            });

            Grid panel = new Grid { Margin = new Thickness(16, 8, 16, 0), Name = "FormularioContextoExterno" };
            foreach(GridLength altura in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
                panel.RowDefinitions.Add(new RowDefinition { Height = altura });

            StackPanel cabecera = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            cabecera.Children.Add(new TextBlock { Text = "Contexto de la señal", FontSize = 22, FontWeight = FontWeights.SemiBold });
            cabecera.Children.Add(Texto("Revisa la llamada y elige quién podrá enviar esta señal.", new Thickness(0, 4, 0, 0)));
            cabecera.Children.Add(identidadVisible);
            panel.Children.Add(cabecera);

            // Two equal star columns with a 12-pixel gap; the observed card goes in column 0 and
            // the allowed card in column 2.
            Grid paneles = new Grid { Name = "PanelesContextoExterno" };
            paneles.ColumnDefinitions.Add(new ColumnDefinition());
            paneles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            paneles.ColumnDefinitions.Add(new ColumnDefinition());

            Grid izq = new Grid();
            izq.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            izq.RowDefinitions.Add(new RowDefinition());
            izq.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            izq.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            StackPanel encabezadoObservado = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            encabezadoObservado.Children.Add(TituloSeccion("Contexto observado"));
            encabezadoObservado.Children.Add(Texto("Marca usuarios o grupos para añadirlos.", new Thickness(0, 4, 0, 0)));
            izq.Children.Add(encabezadoObservado);
            ConfigurarEntidades(procedencia);
            procedencia.ItemsSource = contextos;
            Grid listaProcedencia = ListaConVacio(procedencia, "Selecciona una llamada para ver sus entidades.");
            Grid.SetRow(listaProcedencia, 1);
            izq.Children.Add(listaProcedencia);
            resumenProcedencia.FontSize = 11;
            resumenProcedencia.SetResourceReference(TextBlock.ForegroundProperty, "PanelSecundarioBrush");
            resumenProcedencia.Margin = new Thickness(0, 6, 0, 4);
            Grid.SetRow(resumenProcedencia, 2); izq.Children.Add(resumenProcedencia);
            // Replaces the longer label set at declaration with this shorter arrow form.
            agregarContexto.Content = "Añadir seleccionados →";
            agregarContexto.HorizontalAlignment = HorizontalAlignment.Left;
            agregarContexto.Margin = new Thickness(0, 4, 0, 0);
            Grid.SetRow(agregarContexto, 3); izq.Children.Add(agregarContexto);
            procedencia.SelectionChanged += (s,e)=>ActualizarSeleccionContexto();
            // Skips items that are still resolving; a limit error thrown by AgregarPrincipales
            // goes to the message line, so no entries are added and nothing escapes the handler.
            agregarContexto.Click += (s,e)=> {
                try { AgregarPrincipales(procedencia.SelectedItems.Cast<ContextoSeguridadExterno>()
                    .Where(c => !c.Resolviendo).Select(c => c.Principal)); }
                catch(ArgumentException ex) { mensaje.Text = ex.Message; }
            };
            paneles.Children.Add(Tarjeta(izq));

            Grid der = new Grid { RowDefinitions = {
                new RowDefinition { Height = GridLength.Auto }, new RowDefinition(), new RowDefinition { Height = GridLength.Auto } } };
            StackPanel encabezadoPermitido = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            encabezadoPermitido.Children.Add(TituloSeccion("Contexto permitido"));
            encabezadoPermitido.Children.Add(Texto("Selecciona entidades para cambiar o quitar.", new Thickness(0, 4, 0, 0)));
            der.Children.Add(encabezadoPermitido);
            ConfigurarEntidades(permisos);
            permisos.ItemsSource = autorizados;
            Grid listaPermisos = ListaConVacio(permisos, "Todavía no has añadido ninguna entidad.");
            Grid.SetRow(listaPermisos, 1);
            der.Children.Add(listaPermisos);
            WrapPanel acciones = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            Button seleccionar = new Button { Name = "SeleccionarPrincipalesExternos", Content = "Seleccionar usuarios o grupos…", Margin = new Thickness(0, 0, 6, 4) };
            Button cambiar = new Button {
                Name = "CambiarPrincipalExterno",
                Content = "Cambiar…",
                IsEnabled = false,
                Margin = new Thickness(0, 0, 6, 0)
            };
            Button quitar = new Button { Name = "QuitarPrincipalExterno", Content = "Quitar", Margin = new Thickness(0) };
            // Cambiar needs at least one selected entry. Quitar stays enabled and simply removes
            // nothing when the selection is empty.
            permisos.SelectionChanged += (_, __)=>cambiar.IsEnabled=permisos.SelectedItems.Count>0;
            seleccionar.Click += async (_, __)=>await SeleccionarPrincipales();
            cambiar.Click += async (_, __)=>await SeleccionarPrincipales(true);
            // ToArray takes a snapshot first, because removing an item from autorizados also drops
            // it from SelectedItems while that collection is being enumerated.
            quitar.Click += (_, __) => {
                foreach(PrincipalWindows p in permisos.SelectedItems.Cast<PrincipalWindows>().ToArray())
                    autorizados.Remove(p);
            };
            acciones.Children.Add(seleccionar);
            acciones.Children.Add(cambiar);
            acciones.Children.Add(quitar);
            Grid.SetRow(acciones, 2); der.Children.Add(acciones);
            Border derecha = Tarjeta(der);
            Grid.SetColumn(derecha, 2);
            paneles.Children.Add(derecha);
            Grid.SetRow(paneles, 1);
            panel.Children.Add(paneles);

            Grid cuenta = new Grid { Margin = new Thickness(0, 6, 0, 8) };
            cuenta.ColumnDefinitions.Add(new ColumnDefinition());
            cuenta.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cuenta.Children.Add(cuentaManual);
            Button agregarCuenta = new Button { Name="AgregarCuentaExterna", Content="Añadir", Margin=new Thickness(8,0,0,0) };
            // Enter does not trigger this; only the Añadir button runs the manual lookup.
            agregarCuenta.Click += async (_, __)=>await AgregarManual();
            Grid.SetColumn(agregarCuenta, 1);
            cuenta.Children.Add(agregarCuenta);
            Expander expander = new Expander { Header = "Añadir por nombre Windows o SID", Content = cuenta,
                Margin = new Thickness(0, 8, 0, 0)
            };
            Grid.SetRow(expander, 2);
            panel.Children.Add(expander);

            StackPanel final = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            final.Children.Add(habilitar);
            mensaje.FontSize = 11;
            mensaje.Margin = new Thickness(0, 5, 0, 0);
            mensaje.SetResourceReference(TextBlock.ForegroundProperty, "PanelSecundarioBrush");
            final.Children.Add(mensaje);
            Grid.SetRow(final, 3);
            panel.Children.Add(final);
            formulario = panel;
            Grid.SetRow(panel, 1);
            marco.Children.Add(panel);

            WrapPanel botones = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(16, 8, 16, 12) };
            Button cerrar = new Button { Name = "CerrarExternas", Content = "Cerrar", MinWidth = 100, Margin = new Thickness(8, 4, 0, 4) };
            cerrar.Click += (_, __)=>Close();
            botones.Children.Add(guardar);
            botones.Children.Add(cerrar);
            Grid.SetRow(botones, 2);
            marco.Children.Add(botones);
            return marco;
        }
        /// <summary>
        /// Secondary-text block that takes its colour from the theme resource, so it follows theme
        /// changes at run time.
        /// </summary>
        static TextBlock Texto(string texto, Thickness margen) {
            TextBlock resultado = new TextBlock { Text = texto, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = margen };
            resultado.SetResourceReference(TextBlock.ForegroundProperty, "PanelSecundarioBrush");
            return resultado;
        }
        static TextBlock TituloSeccion(string texto) {
            return new TextBlock { Text=texto, FontSize=14, FontWeight=FontWeights.SemiBold };
        }
        /// <summary>
        /// Rounded card whose background and border come from dynamic theme resources.
        /// </summary>
        static Border Tarjeta(UIElement contenido) {
            Border resultado = new Border {
                Child = contenido,
                Padding = new Thickness(10), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1)
            };
            resultado.SetResourceReference(Border.BackgroundProperty, "PanelTarjetaBrush");
            resultado.SetResourceReference(Border.BorderBrushProperty, "PanelBordeBrush");
            return resultado;
        }

        /// <summary>El texto describe claramente una lista de usuarios o grupos todavía vacía.</summary>
        static Grid ListaConVacio(ListBox lista, string texto) {
            Grid resultado = new Grid { Children = { lista } };
            TextBlock vacío = Texto(texto, new Thickness(12));
            vacío.IsHitTestVisible = false;
            vacío.VerticalAlignment = VerticalAlignment.Center;
            Style estilo = new Style(typeof(TextBlock));
            // The style's default collapses the hint; only the DataTrigger below makes it visible.
            estilo.Setters.Add(new Setter(UIElement.VisibilityProperty, System.Windows.Visibility.Collapsed));
            DataTrigger mostrarSoloSinItems = new DataTrigger {
                Binding = new Binding("HasItems") { Source = lista }, Value = false
            };
            mostrarSoloSinItems.Setters.Add(new Setter(UIElement.VisibilityProperty, System.Windows.Visibility.Visible));
            estilo.Triggers.Add(mostrarSoloSinItems);
            vacío.Style = estilo;
            resultado.Children.Add(vacío);
            return resultado;
        }

        /// <summary>
        /// Styles an entity list: each item shows its NombreVisible text, and each row is drawn as
        /// a themed Border named FilaEntidad with a checkbox and the content.
        /// </summary>
        static void ConfigurarEntidades(ListBox lista) {
            lista.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            lista.BorderThickness = new Thickness(0);
            lista.Background = System.Windows.Media.Brushes.Transparent;
            lista.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            lista.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);

            FrameworkElementFactory texto = new FrameworkElementFactory(typeof(TextBlock));
            texto.SetBinding(TextBlock.TextProperty, new Binding("NombreVisible"));
            texto.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            texto.SetValue(TextBlock.FontSizeProperty, 13.0);
            // The item template binds NombreVisible, which both item types bound to these lists
            // must expose.
            lista.ItemTemplate = new DataTemplate { VisualTree = texto };

            FrameworkElementFactory borde = new FrameworkElementFactory(typeof(Border));
            borde.Name = "FilaEntidad";
            borde.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
            borde.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            borde.SetValue(Border.PaddingProperty, new Thickness(8, 6, 8, 6));
            borde.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 5));
            borde.SetResourceReference(Border.BackgroundProperty, "PanelTarjetaBrush");
            borde.SetResourceReference(Border.BorderBrushProperty, "PanelBordeBrush");

            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(DockPanel));
            FrameworkElementFactory casilla = new FrameworkElementFactory(typeof(CheckBox));
            // The checkbox can be neither clicked nor focused; a click lands on the row and
            // changes selection, and the TwoWay binding to the templated ListBoxItem's IsSelected
            // keeps the tick in step.
            casilla.SetValue(IsHitTestVisibleProperty, false);
            casilla.SetValue(FocusableProperty, false);
            casilla.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            casilla.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
            casilla.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                new Binding("IsSelected") { RelativeSource = RelativeSource.TemplatedParent, Mode = BindingMode.TwoWay });
            // Gives screen readers the entity name on the checkbox, which has no visible text of
            // its own.
            casilla.SetBinding(System.Windows.Automation.AutomationProperties.NameProperty, new Binding("NombreVisible"));
            panel.AppendChild(casilla);
            FrameworkElementFactory contenido = new FrameworkElementFactory(typeof(ContentPresenter));
            contenido.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            panel.AppendChild(contenido);
            borde.AppendChild(panel);

            // Setters below target FilaEntidad by name so that the triggers recolour the row
            // Border and not the item itself.
            ControlTemplate plantilla = new ControlTemplate(typeof(ListBoxItem)) { VisualTree = borde };
            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, new System.Windows.DynamicResourceExtension("PanelNavegacionHoverBrush"), "FilaEntidad"));
            plantilla.Triggers.Add(hover);
            // Added after the hover trigger, so in WPF it wins for the background when a row is
            // both hovered and selected.
            Trigger marcado = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            marcado.Setters.Add(new Setter(Border.BackgroundProperty, new System.Windows.DynamicResourceExtension("PanelAcentoSuaveBrush"), "FilaEntidad"));
            marcado.Setters.Add(new Setter(Border.BorderBrushProperty, new System.Windows.DynamicResourceExtension("PanelAcentoBrush"), "FilaEntidad"));
            plantilla.Triggers.Add(marcado);
            Trigger foco = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
            foco.Setters.Add(new Setter(Border.BorderBrushProperty, new System.Windows.DynamicResourceExtension("PanelAcentoBrush"), "FilaEntidad"));
            plantilla.Triggers.Add(foco);

            Style filas = new Style(typeof(ListBoxItem));
            filas.Setters.Add(new Setter(Control.TemplateProperty, plantilla));
            filas.Setters.Add(new Setter(Control.ForegroundProperty, new System.Windows.DynamicResourceExtension("PanelTintaBrush")));
            filas.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            lista.ItemContainerStyle = filas;
        }

        /// <summary>
        /// Throws ArgumentNullException when identidad is null; fuente is stored as given. The
        /// layout is built before ExtendsContentIntoTitleBar and the window adjustments are
        /// applied.
        /// </summary>
        internal VentanaExternasWpf(IFuenteConsultaWpf fuente, string identidad) {
            this.fuente = fuente;
            this.identidad = identidad ?? throw new ArgumentNullException(nameof(identidad));
            Title = "Renvedor · Contexto de la señal";
            Width = 850; Height = 650; MinWidth = 600; MinHeight = 640;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Grid marco = CrearContenidoCompacto();
            Content = marco;
            ExtendsContentIntoTitleBar = true;
            WindowBackdropType = Wpf.Ui.Controls.WindowBackdropType.None;
            AjusteVentanasWpf.Configurar(this);
            PreviewKeyDown += (_, e)=> {
                // Escape closes the window only while Content is still the frame built here; if
                // Content has been replaced, the key falls through.
                if(e.Key == System.Windows.Input.Key.Escape && Content == marco) {
                    e.Handled = true;
                    Close();
                }
            };
            // Loading starts only once the window is shown, so an exception from Detalle's fetch
            // appears in the message line rather than in the constructor.
            Loaded += async (_, __)=>await Detalle();
            // Setting cerrada and bumping seleccion makes every pending continuation return early;
            // cancelling vida also cancels the linked consultaIdentidades token.
            Closed += (_, __)=> {
                cerrada = true;
                seleccion++;
                vida.Cancel();
                consultaIdentidades?.Cancel();
            };
            guardar.Click += async (_, __)=>await Guardar();
        }

        /// <summary>
        /// Sends one operation through fuente with the window-lifetime token. Any response whose
        /// "result" is not "ok" becomes an ArgumentException with a fixed text, and otherwise the
        /// "data" entry is returned as a dictionary.
        /// </summary>
        async Task<Dictionary<string, object>> Consultar(string operacion, Dictionary<string, object> carga) {
            Dictionary<string, object> respuesta = await fuente.Consultar(operacion, carga, vida.Token);
            if(!Equals(respuesta["result"], "ok"))
                throw new ArgumentException("No se pudo consultar el catálogo externo; actualice el servicio y vuelva a intentarlo.");
            return (Dictionary<string, object>)respuesta["data"];
        }
        /// <summary>
        /// Reloads everything for identidad. It takes a new turn, replaces the linked cancellation
        /// source, clears both lists and the inputs, fetches the signal, and fills the lists with
        /// raw SIDs. It then enables saving and resolves all names in the background, and finally
        /// swaps in the resolved principals if the turn still matches.
        /// </summary>
        async Task Detalle() {
            int turno = ++seleccion;
            consultaIdentidades?.Cancel();
            consultaIdentidades?.Dispose();
            consultaIdentidades = CancellationTokenSource.CreateLinkedTokenSource(vida.Token);
            CancellationToken cancelar = consultaIdentidades.Token;
            // Saving stays off until the fresh definition is in place, so a save never mixes old
            // lists with a new definition.
            guardar.IsEnabled = false;
            definicion = null;
            contextos.Clear();
            resumenProcedencia.Text = "";
            autorizados.Clear();
            cuentaManual.Clear();
            try {
                Dictionary<string, object> ficha = await Consultar("GetExternalSignal",
                    new Dictionary<string, object> { ["id"] = identidad });
                // A second call or a close during the await has changed seleccion or cerrada, so
                // this older result is discarded.
                if(cerrada || turno != seleccion)
                    return;
                definicion = (Dictionary<string, object>)ficha["definicion"];
                // Example: categoria "Red", clave "x", tipo "t" and a null tag produce "Red / x ·
                // t"; a non-null tag appends " · " and the tag.
                identidadVisible.Text = Convert.ToString(definicion["categoria"]) + " / " + Convert.ToString(definicion["clave"]) +
                    " · " + Convert.ToString(definicion["tipo"]) +
                    (definicion["tag"] == null ? "" : " · " + Convert.ToString(definicion["tag"]));
                // Each stored SID is added with no resolved details yet and is replaced by its
                // resolved principal further down.
                foreach(string sid in ((System.Collections.IEnumerable)definicion["sids"]).Cast<object>().Select(Convert.ToString))
                    autorizados.Add(new PrincipalWindows(sid, null));
                // Ticked when the signal has not been approved yet, or when the stored definition
                // is already enabled; an approved but disabled signal starts unticked.
                habilitar.IsChecked = Equals(ficha["aprobada"], false) || Equals(definicion["habilitada"], true);

                Dictionary<string, object>[] intentos =
                    ((System.Collections.IEnumerable)ficha["intentos"]).Cast<Dictionary<string, object>>().ToArray();
                // User SIDs are collected first so that a SID that also appears among the groups
                // is listed once, as a user, by the loop below.
                HashSet<string> usuarios = new HashSet<string>(intentos.Select(i => (string)i["usuario_sid"]));
                foreach(string sid in usuarios)
                    contextos.Add(new ContextoSeguridadExterno(sid, true));
                foreach(string sid in intentos.SelectMany(i => ((System.Collections.IEnumerable)i["grupos"]).Cast<string>()).Distinct().Where(s => !usuarios.Contains(s)))
                    contextos.Add(new ContextoSeguridadExterno(sid, false));
                // The first entry of intentos is the one summarised as the latest attempt, with
                // its time localised and its result code turned into text by MotivoContexto.
                resumenProcedencia.Text = intentos.Length == 0 ? "No hay llamadas pendientes en memoria para esta señal. Puedes elegir otras entidades con el selector de Windows."
                    : "Último intento: " + FechasWpf.Local(Convert.ToString(intentos[0]["ultima_vez"])) + " · " + MotivoContexto(Convert.ToString(intentos[0]["resultado"])) + ".";
                // An approved signal shows a plain save label; any other state shows the accept
                // label.
                guardar.Content = Equals(ficha["aprobada"], true) ? "Guardar contexto permitido…" : "Aceptar señal con este contexto…";
                guardar.IsEnabled = true;
                // Every distinct SID from the allowed list, the calling users and their groups is
                // resolved at the same time under the per-load token. Saving is already enabled at
                // this point, so a save can happen while names are still resolving.
                PrincipalWindows[] resueltos = await Task.WhenAll(autorizados.Select(p => p.Sid)
                    .Concat(intentos.Select(i => (string)i["usuario_sid"]))
                    .Concat(intentos.SelectMany(i => ((System.Collections.IEnumerable)i["grupos"]).Cast<string>()))
                    .Distinct().ToArray()
                    .Select(sid => resolver.Resolver(sid, cancelar)));
                if(cerrada || turno != seleccion)
                    return;
                // Every SID placed in contextos was included in the resolution set above, so the
                // lookup below finds each of them.
                Dictionary<string, PrincipalWindows> porSid = resueltos.ToDictionary(p => p.Sid);
                // Entries are replaced by index rather than rebuilt, so entries added by the user
                // in the meantime are kept; only those with a matching SID are refreshed.
                for(int i = 0; i < autorizados.Count; i++)
                    if(porSid.ContainsKey(autorizados[i].Sid)) autorizados[i] = porSid[autorizados[i].Sid];
                foreach(ContextoSeguridadExterno c in contextos)
                    c.Actualizar(porSid[c.Principal.Sid]);
                ActualizarSeleccionContexto();
            } catch(OperationCanceledException) {
            } catch(Exception e) {
                // Errors are shown only for the current turn of an open window, so a stale load
                // never overwrites the message line.
                if(!cerrada && turno == seleccion) mensaje.Text = e.Message;
            }
        }
        /// <summary>
        /// Ignored while busy, before the definition loads, or when no callback is set. It
        /// validates the SIDs, then hands a shallow copy of definicion, with "sids" and
        /// "habilitada" replaced, to GuardarSolicitado.
        /// </summary>
        async Task Guardar() {
            if(cargando || definicion == null || GuardarSolicitado == null) return;
            cargando = true; formulario.IsEnabled = false; guardar.IsEnabled = false;
            try {
                string[] sids = autorizados.Select(p => p.Sid).Distinct().ToArray();
                // A limit of 32 distinct SIDs, the same one the add paths enforce.
                if(sids.Length > 32) throw new ArgumentException("Seleccione como máximo32 usuarios o grupos.");
                if(cerrada) return;
                // An enabled signal must name at least one principal; a disabled one may be saved
                // with an empty list.
                if(habilitar.IsChecked == true && sids.Length == 0) throw new ArgumentException("Indique al menos un usuario o grupo autorizado.");
                // Copying the dictionary keeps definicion unchanged, so a failed or refused save
                // leaves the loaded state intact for another try.
                Dictionary<string, object> carga = new Dictionary<string, object>(definicion);
                carga["sids"] = sids;
                carga["habilitada"] = habilitar.IsChecked == true;
                if(await GuardarSolicitado(carga))
                    DialogResult = true;
            } catch(Exception e) { if(!cerrada) mensaje.Text = e.Message; }
            finally { cargando = false; if(!cerrada) { formulario.IsEnabled = true; guardar.IsEnabled = definicion != null; } }
        }

        /// <summary>
        /// The add button needs a loaded definition and a non-empty selection in which no item is
        /// still resolving.
        /// </summary>
        void ActualizarSeleccionContexto() {
            agregarContexto.IsEnabled = definicion != null && procedencia.SelectedItems.Count > 0 &&
                procedencia.SelectedItems.Cast<ContextoSeguridadExterno>().All(c => !c.Resolviendo);
        }

        /// <summary>
        /// Maps the result codes shown in the summary to readable text; any unknown code falls back
        /// to the generic message.
        /// </summary>
        static string MotivoContexto(string codigo) {
            switch(codigo) {
                case "pendiente_aprobacion": return "Pendiente de aprobación";
                case "emisor_no_autorizado": return "Emisor sin autorización";
                case "senal_desactivada": return "Señal deshabilitada";
                case "definicion_conflictiva": return "La definición no coincide con la aprobada";
                default: return "Envío no admitido";
            }
        }

        /// <summary>
        /// Drops SIDs that are already allowed, keeps the first of any repeated SIDs in the new
        /// set, and checks the limit before adding anything, so the add is all or nothing. Example:
        /// with 30 allowed and 3 new distinct SIDs, 33 exceeds 32, so it throws and adds none.
        /// </summary>
        void AgregarPrincipales(IEnumerable<PrincipalWindows> nuevos) {
            PrincipalWindows[] resultado = nuevos.Where(p => !autorizados.Any(a => a.Sid == p.Sid))
                .GroupBy(p => p.Sid).Select(g => g.First()).ToArray();
            if(autorizados.Count + resultado.Length > 32)
                throw new ArgumentException("Seleccione como máximo32 usuarios o grupos.");
            foreach(PrincipalWindows principal in resultado) autorizados.Add(principal);
        }
        /// <summary>
        /// Opens the Windows picker and resolves each returned SID. Without reemplazar it appends
        /// through AgregarPrincipales; with reemplazar it swaps the selected allowed entries for
        /// the picked ones.
        /// </summary>
        async Task SeleccionarPrincipales(bool reemplazar = false) {
            if(cargando) return;
            if(definicion == null) { mensaje.Text = "Seleccione primero una señal."; return; }
            // The turn is captured without incrementing it, so a reload or close during the picker
            // turns the result into a no-op.
            int turno = seleccion;
            cargando = true; formulario.IsEnabled = false; guardar.IsEnabled = false;
            // The entries to replace are captured before the picker opens, while the selection is
            // still intact.
            string[] sustituidos = reemplazar ? permisos.SelectedItems.Cast<PrincipalWindows>().Select(p=>p.Sid).ToArray() : new string[0];
            try {
                PrincipalWindows[] seleccionados = await Task.WhenAll(SelectorPrincipalesWindows.Seleccionar(this)
                    .Select(p => resolver.Resolver(p.Sid, vida.Token)));
                if(cerrada || turno != seleccion || seleccionados.Length == 0) return;
                if(!reemplazar) { AgregarPrincipales(seleccionados); return; }
                // Example: allowed A, B, C with B selected, and the picker returns B and D; the
                // result is A, C, B, D, where B is the newly resolved object, since Last keeps the
                // picker's copy of a repeated SID.
                PrincipalWindows[] combinados = autorizados.Where(p => !sustituidos.Contains(p.Sid))
                    .Concat(seleccionados).GroupBy(p => p.Sid).Select(g => g.Last()).ToArray();
                // Checked before Clear, so a result over the limit leaves the current list
                // untouched.
                if(combinados.Length > 32) throw new ArgumentException("Seleccione como máximo32 usuarios o grupos.");
                autorizados.Clear();
                foreach(PrincipalWindows principal in combinados) autorizados.Add(principal);
            } catch(Exception e) {
                if(!cerrada) mensaje.Text = "No se pudo completar la selección: " + e.Message;
            } finally {
                cargando = false;
                if(!cerrada) { formulario.IsEnabled = true; guardar.IsEnabled = definicion != null; }
            }
        }
        /// <summary>
        /// Resolves one typed account, either a SID string or a Windows account name, into a
        /// principal and appends it. The input box is cleared only after the add succeeds.
        /// </summary>
        async Task AgregarManual() {
            if(cargando) return;
            if(definicion == null) { mensaje.Text = "Seleccione primero una señal."; return; }
            string cuenta = cuentaManual.Text.Trim();
            if(cuenta.Length == 0) return;
            int turno = seleccion;
            cargando = true; formulario.IsEnabled = false; guardar.IsEnabled = false;
            PrincipalWindows agregado = null;
            try {
                // Text starting with "S-1-" is parsed directly as a SID; anything else is
                // translated through NTAccount. This runs on the thread pool so that a slow
                // Windows lookup does not block the UI.
                string sid = await Task.Run(()=>cuenta.StartsWith("S-1-", StringComparison.Ordinal)
                    ? new SecurityIdentifier(cuenta).Value
                    : ((SecurityIdentifier)new NTAccount(cuenta).Translate(typeof(SecurityIdentifier))).Value);
                agregado = await resolver.Resolver(sid, vida.Token);
                if(!cerrada && turno == seleccion) { AgregarPrincipales(new[] { agregado }); cuentaManual.Clear(); }
            } catch(Exception e) {
                // agregado being null means the lookup or resolution failed, and a generic resolve
                // hint is shown; otherwise the failure came from adding, such as the 32 limit, and
                // its own message is shown.
                if(!cerrada) mensaje.Text = agregado != null ? "No se pudo añadir la cuenta: " + e.Message
                    : "Windows no pudo resolver la cuenta. Compruebe el nombre o añada su SID.";
            } finally {
                cargando = false;
                if(!cerrada) { formulario.IsEnabled = true; guardar.IsEnabled = definicion != null; }
            }
        }
    }
}

/*
 * Builds the client record window and wires its tabs, both for an existing client and for a new
 * one with no client. The constructor runs a fixed sequence: it creates the controls, sets the
 * current client, fills the enrolment and bank-account grids, assigns localized labels and then
 * attaches each secondary tab. The fees, vouchers, attendance and cards tabs load their data only
 * when selected, through handlers on the main tab control's SelectedIndexChanged event that pass
 * the current client's id. The static AbrirFicha and NuevaFicha methods are the entry points.
 * AbrirFicha reuses a window already showing the same client, and both methods forward the
 * ClienteGuardado event to an optional callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Models;
using Zalvolin.Repositories;
using OpenCvSharp;
using FontAwesome.Sharp;
using Zalvolin.Views;

namespace Zalvolin
{
    //FORMULARIO DE MANTENIMIENTIO DE CLIENTES 
    public partial class frmCliente : FormBase
{

       // --------------------------> Declaro variables globales
            private VideoCapture _capture;
            /// <summary>
            /// OpenCV frame buffer paired with the capture device above; along with the captured
            /// bitmap and capture flag, it is only declared in the code shown here.
            /// </summary>
            private Mat _frame;
            private Bitmap _fotoCapturada;
            private bool _isCapturing;
            private bool clienteActivo;
           
            /// <summary>
            /// Null for a new record; every tab loader below reads its Id at selection time, so
            /// they all see the same client.
            /// </summary>
            private Cliente clienteActual;
            public Cliente ClienteActual => clienteActual;
     
      // --------------------------> Cargo el formulario de cliente
         
            public frmCliente() : this(null)
            {
            }

            public frmCliente(Cliente cliente)
            {
                // Controls must exist before any of the following calls touch grids, labels or
                // tabs.
                InitializeComponent();
                ConstruirDisposicion();

                // The repository and the client are set before the grid and load calls, so all of
                // them run against the client passed in (null for a new record).
                _matriculasRepository = new MatriculasRepository();
                clienteActual = cliente;
                ConfigurarGridMatriculas();
                ConfigurarGridMatriculasHistorial();
                CargarDatosMatriculasActivas();
                CargarDatosMatriculasHistorial();
                // Labels are assigned after the grids are set up; lblActivo is worked out here
                // from clienteActual as it is at this moment.
                AsignarTextos();
                ProponerDescuentoMatricula();
                PermisosUi.Aplicar(btnMatriculaAnadir, "matriculas.gestionar");
                CargarComboActividades();
                CargarClienteEnFormulario();
                ConfigurarGridCuentas();
                CargarCuentasBancarias();
                // Each ConfigurarTab call adds its own SelectedIndexChanged handler; the handlers
                // all fire on every tab change and each one reacts only to its own page.
                ConfigurarTabCuotasFacturas();
                ConfigurarTabBonos();
                ConfigurarTabAsistencias();
                // Runs after the attendance tab exists, because it inserts the cards page right
                // after that page.
                ConfigurarTabTarjetas();
                ConfigurarTabCitas();
                ConfigurarTabHistorial();
                ConfigurarTabComunicacion();
                ConfigurarTabUtilidades();
                ConfigurarTabMoodle();
                ConfigurarResumenCuota();
                ActualizarResumenCuota();
                // Set last, after the combo has been filled; it throws ArgumentOutOfRangeException
                // if the combo has no items.
                cmbMatriculaFrecuencia.SelectedIndex = 0;

                // The title shows "Name Surname" for an existing client; a new record gets the
                // localized "new client" text instead.
                if (clienteActual != null)
                {
                    this.Text = $"{clienteActual.Nombre} {clienteActual.Apellidos}";
                }
                else
                {
                    this.Text = IdiomaManager.GetTexto("Texto_NuevoCliente", "Nuevo Cliente");
                }
            }


            /// <summary>
            /// Selects a top-level tab, and for NuevaMatricula also the inner add-enrolment page,
            /// which is looked up by the name "tabMatriculaAdd". General and any unlisted value
            /// fall back to the general-data tab. For Bonos and Citas, when the licence does not
            /// allow the module, the selection is left unchanged.
            /// </summary>
            public void IrAPestana(PestanaFicha pestana)
            {
                switch (pestana)
                {
                    case PestanaFicha.Matriculas:       tabCliente.SelectedTab = tabMatriculas; break;
                    case PestanaFicha.NuevaMatricula:   tabCliente.SelectedTab = tabMatriculas; tabMatriculasMatriculas.SelectedTab = tabMatriculasMatriculas.TabPages["tabMatriculaAdd"]; break;
                    case PestanaFicha.CuotasYFacturas:  tabCliente.SelectedTab = tabFacturas; break;
                    case PestanaFicha.Bonos:            if (LicenciaService.Permite("bonos")) tabCliente.SelectedTab = tabBonos; break;
                    case PestanaFicha.Asistencias:      tabCliente.SelectedTab = tabAsistencias; break;
                    case PestanaFicha.Citas:            if (LicenciaService.Permite("reservas")) tabCliente.SelectedTab = tabCitas; break;
                    case PestanaFicha.Historial:        tabCliente.SelectedTab = tabHistorial; break;
                    case PestanaFicha.Comunicacion:     tabCliente.SelectedTab = tabComunicacion; break;
                    case PestanaFicha.Utilidades:       tabCliente.SelectedTab = tabUtilidades; break;
                    default:                            tabCliente.SelectedTab = tabDatosGenerales; break;
                }
            }

            /// <summary>Punto único para abrir la ficha de un cliente desde TODA la aplicación.
            /// Si ya hay una ficha de ese cliente abierta, la reutiliza en vez de crear otra.</summary>
            public static frmCliente AbrirFicha(int clienteId, PestanaFicha pestana = PestanaFicha.General, Action<Cliente> alGuardar = null)
            {
                // An unknown id returns null without showing any window.
                var cliente = ClienteRepository.GetById(clienteId);
                if (cliente == null) return null;

                // ¿Ya hay una ficha de ese cliente?
                var yaAbierta = FichaAbiertaDe(Application.OpenForms.OfType<frmCliente>(),
                                               f => f.ClienteActual?.Id, clienteId);
                // Reuse path: the existing window is shown and moved to the requested tab, and
                // alGuardar is not attached to it, so only windows created here get the callback.
                if (yaAbierta != null)
                {
                    Mostrar(yaAbierta);
                    // For General the current tab is left as it is, so a reused window keeps the
                    // tab the user last had open.
                    if (pestana != PestanaFicha.General) yaAbierta.IrAPestana(pestana);
                    return yaAbierta;
                }

                var frm = new frmCliente(cliente);
                // The callback receives the saved Cliente from the event args, not the instance
                // loaded above.
                if (alGuardar != null) frm.ClienteGuardado += (s, e) => alGuardar(e.Cliente);
                Mostrar(frm);
                if (pestana != PestanaFicha.General) frm.IrAPestana(pestana);
                return frm;
            }

            /// <summary>Reutilizable y probable sin ventanas: devuelve la ficha abierta del
            /// cliente indicado, o null si no la hay.</summary>
            public static T FichaAbiertaDe<T>(IEnumerable<T> abiertas, Func<T, int?> idDe, int? clienteId) where T : class
            {
                // A null, zero or negative id never matches anything, so records with no stored id
                // are never reused. The sequence and the id selector are parameters so the lookup
                // works on any list, not just open forms.
                if (!clienteId.HasValue || clienteId <= 0) return null;
                if (abiertas == null) return null;
                // First match wins. Forms whose selector returns null (new records) never equal
                // the int id. Example: open windows with ids {null, 7, 12} and clienteId 12 → the
                // third one is returned.
                return abiertas.FirstOrDefault(f => idDe(f) == clienteId.Value);
            }

            /// <summary>Ficha "nueva" (sin cliente) para el alta manual.</summary>
            public static frmCliente NuevaFicha(Action<Cliente> alGuardar = null)
            {
                // Always a fresh window with no client; no search for an existing one is made.
                var frm = new frmCliente();
                if (alGuardar != null) frm.ClienteGuardado += (s, e) => alGuardar(e.Cliente);
                Mostrar(frm);
                return frm;
            }

            public event EventHandler<ClienteGuardadoEventArgs> ClienteGuardado;

            protected void OnClienteGuardado(Cliente cliente)
            {
                // The null-conditional invoke makes raising the event a no-op when nothing is
                // subscribed.
                ClienteGuardado?.Invoke(this, new ClienteGuardadoEventArgs { Cliente = cliente });
            }

        // --------------------------> Asignación de textos a formulario según el idioma
        
            private void AsignarTextos()
            {
                // Botones generales
                btnGuardar.Text = IdiomaManager.GetTexto("Texto_Guardar", "-Guardar");
                // Every label follows the same pattern: a resource key plus the text passed as the
                // second argument to IdiomaManager.GetTexto.
                btnCancelar.Text = IdiomaManager.GetTexto("Texto_Cancelar", "-Cancelar");
                btnSalir.Text = IdiomaManager.GetTexto("Texto_Salir", "-Salir");

                // Datos personales
                lblNif.Text = IdiomaManager.GetTexto("Cliente_Nif", "-NIF");
                lblNombre.Text = IdiomaManager.GetTexto("Cliente_Nombre", "-Nombre");
                lblApellidos.Text = IdiomaManager.GetTexto("Cliente_Apellidos", "-Apellidos");
                lblDireccion.Text = IdiomaManager.GetTexto("Cliente_Direccion", "-Dirección");
                lblCP.Text = IdiomaManager.GetTexto("Cliente_Cp", "-Código Postal");
                lblPoblacion.Text = IdiomaManager.GetTexto("Cliente_Poblacion", "-Población");
                lblProvincia.Text = IdiomaManager.GetTexto("Cliente_Provincia", "-Provincia");
                lblPais.Text = IdiomaManager.GetTexto("Cliente_Pais", "-País");
                lblFechaNacimiento.Text = IdiomaManager.GetTexto("Cliente_FechaNacimiento", "-Fecha de nacimiento");
                lblTelefonos.Text = IdiomaManager.GetTexto("Cliente_Telefono1", "Teléfono 1");
                lblTelefono2.Text = IdiomaManager.GetTexto("Cliente_Telefono2", "Teléfono 2");
                lblEmail.Text = IdiomaManager.GetTexto("Cliente_Email", "Correo");
                lblCodigo.Text = IdiomaManager.GetTexto("Cliente_Codigo", "Código");

                lblDato1.Text = IdiomaManager.GetTexto("Cliente_Dato1", "-Dato 1");
                lblDato2.Text = IdiomaManager.GetTexto("Cliente_Dato2", "-Dato 2");
                lblDato3.Text = IdiomaManager.GetTexto("Cliente_Dato3", "-Dato 3");
                lblDato4.Text = IdiomaManager.GetTexto("Cliente_Dato4", "-Dato 4");

                lblFormaPago.Text = IdiomaManager.GetTexto("Cliente_FormaPago", "-Forma de pago");
                btnCopiarDatos.Text = IdiomaManager.GetTexto("Cliente_CopiarDatos", "Copiar datos personales");

                // Datos Bancarios
                btnAgregarFila.Text = IdiomaManager.GetTexto("Texto_Anadir", "-Añadir");
                btnEliminarFila.Text = IdiomaManager.GetTexto("Texto_Eliminar", "-Eliminar");
                btnGuardarDatosBancarios.Text = IdiomaManager.GetTexto("Texto_Guardar", "-Guardar");

                // Otros datos
                lblPeso.Text = IdiomaManager.GetTexto("Cliente_Peso", "-Peso");
                lblAltura.Text = IdiomaManager.GetTexto("Cliente_Altura", "-Altura");

                // Pestañas principales
                tabDatosGenerales.Text = IdiomaManager.GetTexto("Texto_DatosGenerales", "-General");
                tabMatriculas.Text = IdiomaManager.GetTexto("Texto_Matriculas", "-Matriculas");
                tabFacturas.Text = IdiomaManager.GetTexto("Texto_CuotasFacturas", "Cuotas y facturas");
                tabUtilidades.Text = IdiomaManager.GetTexto("Texto_Utilidades", "-Utilidades");
                tabAsistencias.Text = IdiomaManager.GetTexto("Texto_Asistencia", "-Asistencias");
                tabCitas.Text = IdiomaManager.GetTexto("Texto_Citas", "-Citas");
                tabBonos.Text = IdiomaManager.GetTexto("Texto_Bonos", "-Bonos");
                tabHistorial.Text = IdiomaManager.GetTexto("Texto_Historial", "-Historial");
                tabComunicacion.Text = IdiomaManager.GetTexto("Texto_Comunicacion", "-Comunicación");
                tabDatosPersonales.Text = IdiomaManager.GetTexto("Texto_DatosPersonales", "-Datos personales");
                tabOtrosDatos.Text = IdiomaManager.GetTexto("Texto_OtrosDatos", "-Otros datos");
                tabDatosBancarios.Text = IdiomaManager.GetTexto("Texto_DatosBancarios", "-Datos bancarios");

                // Otros campos
                lblSexo.Text = IdiomaManager.GetTexto("Cliente_Sexo", "-Sexo");
                rbHombre.Text = IdiomaManager.GetTexto("Cliente_Hombre", "-Hombre");
                rbMujer.Text = IdiomaManager.GetTexto("Cliente_Mujer", "-Mujer");
                rbNoEspecificado.Text = IdiomaManager.GetTexto("Cliente_NoEspecificado", "-No especificado");

                // Textos barra de estado
                lblActivo.Text = (clienteActual?.Activo ?? false) ?
                    IdiomaManager.GetTexto("Cliente_Activo", "-Activo") :
                    IdiomaManager.GetTexto("Cliente_Inactivo", "-Inactivo");

                // Fechas, descuento, forma de pago y deuda
                lblAlta.Text = IdiomaManager.GetTexto("Cliente_FechaAlta", "-Fecha de alta");
                lblBaja.Text = IdiomaManager.GetTexto("Cliente_FechaBaja", "-Fecha de baja");
                lblDescuento.Text = IdiomaManager.GetTexto("Cliente_Descuento", "-Descuento");
                lblFormaPago.Text = IdiomaManager.GetTexto("Cliente_FormaPago", "-Forma de pago");
                lblDeudaMaxima.Text = IdiomaManager.GetTexto("Cliente_DeudaMaxima", "-Deuda máxima");

                // Pestañas de matrículas
                tabMatriculasMatriculas.TabPages["tabMatriculasActivas"].Text = IdiomaManager.GetTexto("Matriculas_Activas", "-Matrículas Activas");
                tabMatriculasMatriculas.TabPages["tabMatriculasHistorial"].Text = IdiomaManager.GetTexto("Matriculas_Historial", "-Historial de Matrículas");
                tabMatriculasMatriculas.TabPages["tabMatriculaAdd"].Text = IdiomaManager.GetTexto("Matriculas_Nueva", "-Nueva Matrícula");

                lblMatriculaActividad.Text = IdiomaManager.GetTexto("Matricula_Actividad", "-Actividad");
                lblMatriculaDesde.Text = IdiomaManager.GetTexto("Matricula_FechaAlta", "Fecha de alta");
                lblMatriculaHasta.Text = IdiomaManager.GetTexto("Matricula_FechaFin", "Fecha de fin");
                lblMatriculaDescuento.Text = IdiomaManager.GetTexto("Matricula_Descuento", "-Descuento");
                lblMatriculaFrecuencia.Text = IdiomaManager.GetTexto("Matricula_Frecuencia", "-Frecuencia");
                lblMatriculaPrecio.Text = IdiomaManager.GetTexto("Matricula_PrecioPactado", "Precio pactado (sin IVA)");
                btnMatriculaAnadir.Text = " " + IdiomaManager.GetTexto("Matricula_Matricular", "Matricular");
            }

        // --------------------------> Pestaña de cuotas y bonos
        // Pestaña "Cuotas y facturas": se carga al seleccionarla.
            private Views.ucCuotasFacturasCliente _ucCuotasFacturas;
            private bool _resumenCuotasEsError;

            private void ConfigurarTabCuotasFacturas()
            {
                // Kept in a field, unlike the other tab controls, which are held only by their
                // handler closures.
                _ucCuotasFacturas = new Views.ucCuotasFacturasCliente();
                tabFacturas.Controls.Add(_ucCuotasFacturas);
                tabCliente.SelectedIndexChanged += (s, e) =>
                {
                    // Reloads on every selection of the tab, so returning to it shows fresh data;
                    // a new record passes a null id.
                    if (tabCliente.SelectedTab == tabFacturas)
                        _ucCuotasFacturas.Cargar(clienteActual?.Id);
                };
            }

            // Pestaña "Bonos": los bonos del cliente, sólo si la licencia lo permite.
            private void ConfigurarTabBonos()
            {
                // Without the licence the tab stays visible but only holds an explanatory label;
                // no vouchers control and no handler are added.
                if (!LicenciaService.Permite("bonos"))
                {
                    tabBonos.Controls.Add(new System.Windows.Forms.Label
                    {
                        Dock = System.Windows.Forms.DockStyle.Top,
                        Height = 60,
                        Padding = new System.Windows.Forms.Padding(12, 14, 12, 0),
                        ForeColor = System.Drawing.Color.DimGray,
                        Text = $"El módulo «{LicenciaUi.Nombre("bonos")}» no está incluido en su licencia actual " +
                               $"({LicenciaService.Descripcion()}). Pida una licencia que lo incluya para vender y gestionar bonos."
                    });
                    // Leaving here means later tab changes never try to load vouchers for this
                    // window.
                    return;
                }

                var uc = new Views.ucBonosCliente();
                tabBonos.Controls.Add(uc);
                tabCliente.SelectedIndexChanged += (s, e) =>
                {
                    if (tabCliente.SelectedTab == tabBonos)
                        uc.Cargar(clienteActual?.Id);
                };
            }

        // --------------------------> Pestaña de asistencias del cliente
        // Pestaña "Asistencias": historial de entradas del cliente.
        private void ConfigurarTabAsistencias()
            {
                // Created once per window and reloaded on each selection of the tab, like the
                // other lazy tabs.
                var uc = new Views.ucAsistenciasCliente(fichaCliente: true);
                tabAsistencias.Controls.Add(uc);
                tabCliente.SelectedIndexChanged += (s, e) =>
                {
                    if (tabCliente.SelectedTab == tabAsistencias)
                        uc.Cargar(clienteActual?.Id);
                };
            }

        // --------------------------> Pestaña de tarjetas del cliente
        // Pestaña "Tarjetas": las tarjetas con las que el cliente entra por la puerta.
        // Está detrás de la licencia: sin "accesos" no se muestra.
        private void ConfigurarTabTarjetas()
        {
            // Unlike vouchers, an unlicensed install gets no cards tab at all.
            if (!Zalvolin.Licencias.LicenciaService.Permite("accesos")) return;

            var lista = tabCliente.ImageList;
            // The icon is added only once per image list, keyed "tarjetas"; this requires the tab
            // control to have an ImageList assigned.
            if (!lista.Images.ContainsKey("tarjetas"))
            {
                using var ico = new FontAwesome.Sharp.IconPictureBox
                {
                    IconChar = FontAwesome.Sharp.IconChar.IdCard,
                    IconColor = System.Drawing.Color.FromArgb(70, 95, 140),
                    IconSize = 24, Size = new System.Drawing.Size(24, 24),
                    BackColor = System.Drawing.Color.Transparent
                };
                // The 24-pixel icon is scaled to the list's own size, for example a 16×16 list
                // gets a 16×16 bitmap.
                var tamano = lista.ImageSize;
                var bmp = new System.Drawing.Bitmap(tamano.Width, tamano.Height);
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    // Magenta fills the background so that the Add overload below can treat that
                    // colour as transparent.
                    g.Clear(System.Drawing.Color.Magenta);
                    g.DrawImage(ico.Image, new System.Drawing.Rectangle(0, 0, tamano.Width, tamano.Height));
                }
                lista.Images.Add(bmp, System.Drawing.Color.Magenta);
                // The new image is the last one in the list, so its index is Count - 1 when it is
                // given its key.
                lista.Images.SetKeyName(lista.Images.Count - 1, "tarjetas");
            }

            // The page looks up its image by key rather than by index, so it finds the icon
            // whether it was just added or already present.
            var pagina = new System.Windows.Forms.TabPage(Zalvolin.Infrastructure.IdiomaManager.GetTexto("Texto_Tarjetas", "Tarjetas"))
            {
                UseVisualStyleBackColor = true,
                ForeColor = System.Drawing.SystemColors.ControlText,
                ImageIndex = lista.Images.IndexOfKey("tarjetas")
            };
            var tarjetas = new Views.ucTarjetasCliente();
            pagina.Controls.Add(tarjetas);

            var i = tabCliente.TabPages.IndexOf(tabAsistencias);
            // Inserted right after the attendance page: if that page is at index 4, the cards page
            // goes to 5. When the attendance page is missing (IndexOf returns -1), the cards page
            // is appended at the end.
            tabCliente.TabPages.Insert(i >= 0 ? i + 1 : tabCliente.TabPages.Count, pagina);

            tabCliente.SelectedIndexChanged += (s, e) =>
            {
                // Compares against the page created here, captured by the closure, because this
                // page has no designer field.
                if (tabCliente.SelectedTab == pagina) tarjetas.Cargar(clienteActual?.Id);
            };
        }
    }
}

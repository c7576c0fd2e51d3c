using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Properties;
using FontAwesome.Sharp;
namespace Zalvolin.Views

//Ficha «Acerca de»: identidad de ZalvoLin, licencia, productor, enlaces y créditos.
{
    public class frmAbout : FormBase

#region Definición de datos

    {
        //Color corporativo de cabeceras y títulos de sección.
        private static readonly Color ColorTitulo = Color.FromArgb(20, 40, 110);
        //Color de las etiquetas de cada fila (valores a la derecha).
        private static readonly Color ColorEtiqueta = Color.FromArgb(105, 105, 105);
        //Color de los separadores horizontales.
        private static readonly Color ColorLinea = Color.FromArgb(224, 226, 230);

        //Ancho máximo (px) de la columna de valores, para ajustar las etiquetas largas.
        private const int AnchoValor = 400;
        //Maquetación de pares etiqueta/valor en dos columnas.
        private readonly TableLayoutPanel tabla;
        #endregion

        private static String T(String clave, String defecto) => IdiomaManager.GetTexto(clave, defecto);

        #region Constructor: Acerca de Zalvolin

        #region Procesamiento
        public frmAbout()
        {
            RecordarPosicion = false;
            Text = T("About_AcercaDe", "Acerca de Zalvolin");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            ClientSize = new Size(620, 600);
            // KeyPreview lets the form see key presses before the focused child control does, so
            // the Ctrl+Alt+O shortcut works even when a link or the close button has focus.
            KeyPreview = true;
            KeyDown += frmAbout_KeyDown;

            // Cabecera fija: logotipo, identidad y lema.
            var cabecera = new Panel
            {
                Dock = DockStyle.Top,
                Height = 104,
                BackColor = Color.FromArgb(246, 248, 250),
                Padding = new Padding(20, 16, 20, 12),
            };
            var logo = new PictureBox
            {
                Image = Resources.logo_zalvolin,
                SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(20, 22),
                Size = new Size(150, 56),
            };
            // Header children use absolute positions inside the 104-pixel panel; the text column
            // starts at x 186–188, just right of the 150-pixel-wide logo placed at x 20.
            var lblNombre = new Label
            {
                Text = T("Nombre_Software", "Zalvolin"),
                AutoSize = true,
                Font = new Font(Font.FontFamily, 16f, FontStyle.Bold),
                ForeColor = ColorTitulo,
                Location = new Point(186, 14),
            };
            // The version comes from SistemaInformatico.Version, the same source as the Sistema
            // row in SeccionProductor, so both places show the same value.
            var lblVersion = new Label
            {
                Text = T("Texto_Version", "Versión") + " " + SistemaInformatico.Version,
                AutoSize = true,
                ForeColor = ColorEtiqueta,
                Location = new Point(188, 48),
            };
            // A maximum width of 410 with height 0 lets the tagline wrap onto more lines; 188 +
            // 410 = 598 keeps it inside the 620-pixel client width.
            var lblLema = new Label
            {
                Text = T("About_Lema", "Gestión de centros con socios y cuotas: academias, gimnasios y clubes."),
                AutoSize = true,
                MaximumSize = new Size(410, 0),
                ForeColor = Color.FromArgb(60, 60, 60),
                Location = new Point(188, 68),
            };
            cabecera.Controls.AddRange(new Control[] { logo, lblNombre, lblVersion, lblLema });

            // Área desplazable con las distintas secciones de la tabla.
            var linea = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = ColorLinea };
            var desplaz = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(20, 6, 20, 10),
            };
            // The table is docked to the top and grows and shrinks with its rows, so once its
            // height exceeds the visible area the AutoScroll panel around it shows a scroll bar.
            tabla = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
            };
            // The first column sizes to its widest label and the second takes all remaining width,
            // where values wrap at AnchoValor.
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            desplaz.Controls.Add(tabla);

            // The order of these calls is the order of the sections on screen, because each one
            // appends its rows at tabla.RowCount.
            SeccionLicencia();
            SeccionProductor();
            SeccionEnlaces();
            SeccionCreditos();

            // Pie fijo: copyright y cierre.
            var pie = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Color.FromArgb(246, 248, 250) };
            var pieLinea = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = ColorLinea };
            // The year is read from the clock when the dialog is built.
            var lblCopy = new Label
            {
                Text = $"© {DateTime.Now.Year} " + "Lucía Ramos Ortega" + " · " + T("About_Copyright", "Todos los derechos reservados."),
                AutoSize = true,
                ForeColor = ColorEtiqueta,
                Location = new Point(20, 18),
            };
            // With DialogResult set to Cancel, a click closes the form when it is shown modally.
            var cerrar = new Button { Text = T("Texto_Cerrar", "Cerrar"), Size = new Size(96, 30), Anchor = AnchorStyles.Right | AnchorStyles.Top, DialogResult = DialogResult.Cancel };
            // Keeps the button 18 px from the right edge and centred vertically; with a 620×52
            // footer it lands at x 620 − 96 − 18 = 506 and y (52 − 30) / 2 = 11, and Math.Max
            // stops x going negative when the footer is narrower than 114 px.
            void Centrar()
            {
                cerrar.Location = new Point(Math.Max(0, pie.ClientSize.Width - cerrar.Width - 18), (pie.ClientSize.Height - cerrar.Height) / 2);
            }
            // The footer's final width is known only after docking, so the position is
            // recalculated on every resize and button size change; the direct call below gives a
            // position before the first layout.
            pie.Resize += (s, e) => Centrar();
            cerrar.SizeChanged += (s, e) => Centrar();
            Centrar();
            pie.Controls.Add(lblCopy);
            pie.Controls.Add(cerrar);
            // Enter and Esc both trigger the close button.
            AcceptButton = CancelButton = cerrar;

            //Añade zona desplazable, separador y pie en orden de apilado Dock.
            Controls.Add(desplaz);
            Controls.Add(linea);
            Controls.Add(cabecera);
            Controls.Add(pieLinea);
            Controls.Add(pie);
        }
        #endregion

        #endregion

        #region Métodos auxiliares de superficie

        //– Secciones: encabezados, filas y enlaces de la tabla.

        //Añade una cabecera de sección (fila de dos columnas).
        private void Seccion(String titulo)
        {
            // The first control in the table gets a 6 px top margin and every later heading 16 px,
            // which sets sections apart.
            var lbl = new Label
            {
                Text = titulo,
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold),
                ForeColor = ColorTitulo,
                Margin = new Padding(0, tabla.Controls.Count == 0 ? 6 : 16, 0, 4),
            };
            // The label goes into the row numbered RowCount, spans both columns, and then RowCount
            // is incremented, so RowCount always names the next empty row; Fila and Enlace follow
            // the same add-then-increment step.
            tabla.Controls.Add(lbl, 0, tabla.RowCount);
            tabla.SetColumnSpan(lbl, 2);
            tabla.RowCount++;
        }

        //Añade una fila "etiqueta / valor"; devuelve el label de valor (para actualizarlo).
        private Label Fila(String etiqueta, String valor, Color? color = null)
        {
            var lblEtiqueta = new Label
            {
                Text = etiqueta,
                AutoSize = true,
                ForeColor = ColorEtiqueta,
                Margin = new Padding(0, 3, 16, 3),
            };
            // The value label is limited to AnchoValor in width with no height limit, so long
            // values wrap onto more lines.
            var lblValor = new Label
            {
                Text = valor,
                AutoSize = true,
                MaximumSize = new Size(AnchoValor, 0),
                Margin = new Padding(0, 3, 0, 3),
            };
            // Without a colour, the value keeps the inherited foreground colour.
            if (color.HasValue) lblValor.ForeColor = color.Value;
            tabla.Controls.Add(lblEtiqueta, 0, tabla.RowCount);
            tabla.Controls.Add(lblValor, 1, tabla.RowCount);
            tabla.RowCount++;
            // Returns the value label so a caller can change its text later.
            return lblValor;
        }

        //Añade una fila con un enlace clicable y lo abre con el navegador.
        private void Enlace(String etiqueta, String url)
        {
            var lblEtiqueta = new Label
            {
                Text = etiqueta,
                AutoSize = true,
                ForeColor = ColorEtiqueta,
                Margin = new Padding(0, 3, 16, 3),
            };
            var enlace = new LinkLabel
            {
                Text = url,
                AutoSize = true,
                Margin = new Padding(0, 3, 0, 3),
            };
            // The lambda captures this row's URL, and the form is passed as owner to AbrirUrl for
            // its error display.
            enlace.LinkClicked += (s, e) => frmAyuda.AbrirUrl(url, this);
            tabla.Controls.Add(lblEtiqueta, 0, tabla.RowCount);
            tabla.Controls.Add(enlace, 1, tabla.RowCount);
            tabla.RowCount++;
        }

        #endregion

        #region Métodos auxiliares de datos

        //– Datos: licencia local y atajo al panel de desarrollador.

        //Sección de la licencia activa y su estado.
        private void SeccionLicencia()
        {
            Seccion(T("About_Licencia", "Licencia"));
            try
            {
                // The Estado row is added before the null check, so with no licence object the
                // section shows only the status.
                var l = LicenciaService.Actual;
                // An active licence is green; otherwise a read-only state is crimson, and any
                // other state is dark orange.
                var color = LicenciaService.Estado == EstadoLicencia.Valida
                    ? Color.SeaGreen
                    : LicenciaService.SoloLectura ? Color.Crimson : Color.DarkOrange;
                Fila(T("About_Estado", "Estado"), LicenciaService.Descripcion(), color);
                if (l == null) return;

                // The NIF is appended after a middle dot only when it is not blank.
                Fila(T("About_Titular", "Titular"),
                    String.IsNullOrWhiteSpace(l.Nif) ? l.Cliente : l.Cliente + " · " + l.Nif);
                // The d format prints both dates as short dates in the current culture.
                Fila(T("About_Vigencia", "Vigencia"), String.Format(T("About_VigenciaValor", "Del {0:d} al {1:d}"), l.Desde, l.Hasta));
                Fila(T("About_Clientes", "Clientes"), String.Format(T("About_ClientesValor", "Hasta {0}"), l.MaxClientes));

                //Sólo los módulos del plan base (no los adicionales), en castellano; los adicionales aparte.
                var incluidos = (l.Modulos ?? new List<String>()).Where(m => !Modulo.Adicionales.Contains(m)).Select(NombreModulo).ToList();
                Fila(T("About_Modulos", "Módulos"), incluidos.Count == 0 ? "—" : String.Join(", ", incluidos));

                var extra = (l.Modulos ?? new List<String>()).Where(m => Modulo.Adicionales.Contains(m)).Select(NombreModulo).ToList();
                Fila(T("About_Servicios", "Servicios adicionales"), extra.Count == 0 ? T("About_Ninguno", "Ninguno") : String.Join(", ", extra));
            }
            catch (Exception ex)
            {
                // Any exception while reading the licence becomes a crimson Estado row carrying
                // its message; rows added before the failure stay, so the section can be left
                // partly filled.
                Fila(T("About_Estado", "Estado"), ex.Message, Color.Crimson);
            }
        }

        //Sección del productor del sistema de facturación.
        private void SeccionProductor()
        {
            Seccion(T("About_Productor", "Productor del sistema de facturación"));
            // These producer values are constant text and are not read from the licence.
            Fila(T("About_ProductorNombre", "Nombre"), "Lucía Ramos Ortega · NIF 00000000T");
            Fila(T("About_Sistema", "Sistema"), $"Zalvolin (Id CG) · {T("Texto_Version", "Versión")} {SistemaInformatico.Version}");
        }

        //Sección de enlaces web y soporte.
        private void SeccionEnlaces()
        {
            Seccion(T("About_Enlaces", "Web y soporte"));
            Enlace(T("Ayuda_Web", "Web"), "https://producto.example/");
            Enlace(T("Ayuda_Manual", "Manual"), "https://producto.example/ayuda");
            Enlace(T("Ayuda_Contacto", "Contacto"), "https://producto.example/contacto");
        }

        //Sección de créditos: bibliotecas y componentes de terceros.
        private void SeccionCreditos()
        {
            Seccion(T("About_Creditos", "Créditos"));
            // Credit rows are fixed text; only the QuestPDF value goes through translation.
            Fila(".NET · Windows Forms", "Microsoft (MIT)");
            Fila("SQLite", "System.Data.SQLite (dominio público)");
            Fila("QuestPDF", T("About_QuestPdf", "Licencia Community"));
            Fila("QRCoder · FontAwesome.Sharp", "MIT");
            Fila("MailKit · OpenCvSharp", "MIT · Apache 2.0");
            Fila("Velopack", "MIT");
        }

        //Traduce un código de módulo de licencia al nombre castellano (reusa las claves Modulo_*).
        private static String NombreModulo(String m) => m switch
        {
            "clientes" => T("Modulo_Clientes", "Clientes"),
            "actividades" => T("Modulo_Actividades", "Actividades"),
            "facturacion" => T("Modulo_Facturacion", "Facturación"),
            "matriculas" => T("Modulo_Matriculas", "Matrículas"),
            "productos" => T("Modulo_Productos", "Productos"),
            "caja" => T("Modulo_Caja", "Caja"),
            "reservas" => T("Modulo_Reservas", "Reservas y citas"),
            "bonos" => T("Modulo_Bonos", "Bonos"),
            "accesos" => T("Modulo_Accesos", "Control de accesos"),
            "prevision" => T("Modulo_Prevision", "Previsión"),
            "domiciliacion" => T("Modulo_Domiciliacion", "Domiciliación SEPA"),
            "marketing" => T("Modulo_Marketing", "Marketing"),
            "moodle" => T("Modulo_Moodle", "Aula virtual (Moodle)"),
            "informes" => T("Modulo_Informes", "Informes"),
            "backups" => T("Modulo_Backups", "Copias de seguridad"),
            "importar" => T("Modulo_Importar", "Importar"),
            "historial" => T("Modulo_Historial", "Historial"),
            "soporte" => T("Modulo_Soporte", "Soporte"),
            "nube" => T("Modulo_Nube", "Copia en la nube"),
            "rgpd" => T("Modulo_Rgpd", "Kit RGPD"),
            _ => m,
        };

        //Ctrl+Alt+O: acceso directo al panel de desarrollador del programa.
        private void frmAbout_KeyDown(Object sender, KeyEventArgs e)
        {
            // Ctrl, Alt and O must all be down; setting Handled keeps the key from reaching the
            // focused control.
            if (e.Control && e.Alt && e.KeyCode == Keys.O)
            {
                ActivarPanel();
                e.Handled = true;
            }
        }

        //Lleva el panel de desarrollador al frente; lo crea si no está abierto.
        private static void ActivarPanel()
        {
            // Checking Application.OpenForms keeps a single instance, so an open panel is brought
            // forward and focused instead of a second one being created.
            var abierto = Application.OpenForms.OfType<frmDebug>().FirstOrDefault();
            if (abierto != null)
            {
                abierto.BringToFront();
                abierto.Focus();
                return;
            }
            // The panel is shown non-modally and without an owner, so it does not block this
            // dialog and stays open after this dialog closes.
            new frmDebug { StartPosition = FormStartPosition.CenterScreen }.Show();
        }

        #endregion
    }
}

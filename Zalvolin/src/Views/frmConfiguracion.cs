/*
 * Builds a settings window by taking the five controls created in InitializeComponent (two font
 * combos, a reset button and two check boxes) and moving them into white cards. The cards also
 * hold shortcuts, shown according to the user's permissions, and sit on a two-column grid inside a
 * scrolling panel. The constructor must run InitializeComponent before ConstruirPanel, because
 * ConstruirPanel removes those controls from the form and re-parents them. On Load the combos and
 * check boxes are filled from ConfigManager, and every later change reloads the stored
 * configuration, edits one field and saves it back. Card, row and grid heights are never
 * automatic: AjustarPanel recomputes them from the column width on every resize and font change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Properties;
using Zalvolin.Services;

namespace Zalvolin.Views
{
    /// <summary>
    /// Apart from the five controls built in InitializeComponent, every control on this form is
    /// created in code by ConstruirPanel.
    /// </summary>
    public class frmConfiguracion : FormBase
    {
        /// <summary>
        /// Stays null until ConstruirPanel runs; AjustarPanel and AplicarFuenteAFormularios test
        /// for that before touching the grid.
        /// </summary>
        private System.Windows.Forms.TableLayoutPanel _rejillaGrupos = null!;
        private System.Windows.Forms.Label _lblCabecera = null!;
        private System.Windows.Forms.Label _lblSubcabecera = null!;
        private System.ComponentModel.IContainer? components = null;

        // --------------------------------------------------------------
        //  Panel de configuracion en formato de parrilla.
        // --------------------------------------------------------------
        private static readonly Color ColorFondoPanel     = Color.FromArgb(243, 244, 246);
        private static readonly Color ColorBordeTarjeta   = Color.FromArgb(222, 225, 230);
        private static readonly Color ColorDescripcion    = Color.FromArgb(105, 105, 105);
        /// <summary>
        /// Shared by the group title bitmaps and the shortcut card icons, so both use the same
        /// blue.
        /// </summary>
        private static readonly Color ColorIcono          = Color.FromArgb(0, 120, 212);

        /// <summary>
        /// Looks up a translated text by key and passes the Spanish default, which is used when the
        /// key has no translation.
        /// </summary>
        private static string T(string clave, string defecto) =>
            IdiomaManager.GetTexto(clave, defecto);

        /// <summary>
        /// Los controles que ya existen (combos, casillas, boton) se reparten en grupos
        /// tematicos, y las opciones que abrian un formulario aparte se convierten en
        /// entradas de este mismo panel:
        /// Opciones generales, Datos del centro, Series, SMTP, Usuarios y Sistema.
        /// Las ventanas no se copian (serian dos sitios a mantener): cada entrada abre la
        /// misma.
        /// </summary>
        private void ConstruirPanel()
        {
            // Fuera los controles sueltos: ahora viven dentro de un grupo.
            foreach (System.Windows.Forms.Control c in new System.Windows.Forms.Control[]
            { cmbFuentes, cmbFuenteTamano, btnResetFont, chkMayusculasVisuales, chkMatriculasDuplicadas })
                Controls.Remove(c);

            // The grid below is docked to the top with an explicit height, so AutoScroll shows
            // scrollbars as soon as that height exceeds the panel.
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true,
                                     BackColor = ColorFondoPanel, Padding = new Padding(24, 16, 24, 16) };

            _lblCabecera = new Label
            { Dock = DockStyle.Top, AutoSize = false, Height = 34,
              Text = T("Configuracion_Titulo", "Opciones y configuración"), TextAlign = ContentAlignment.MiddleLeft };
            _lblSubcabecera = new Label
            { Dock = DockStyle.Top, AutoSize = false, Height = 26, ForeColor = ColorDescripcion,
              TextAlign = ContentAlignment.TopLeft,
              Text = T("Configuracion_Subtitulo", "Elija qué quiere ajustar. Los cambios de apariencia se aplican al momento.") };

            // The height of 400 is only a starting value; AjustarPanel replaces it with the sum of
            // the row heights.
            _rejillaGrupos = new TableLayoutPanel
            { Dock = DockStyle.Top, ColumnCount = 2, BackColor = ColorFondoPanel, Height = 400 };
            _rejillaGrupos.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 50f));
            _rejillaGrupos.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 50f));

            // ---------------- Centro y facturacion ----------------
            var gCentro = NuevoGrupo(FontAwesome.Sharp.IconChar.Building,
                                     T("Configuracion_GrupoCentro", "Centro y facturación"));
            // Cards stack in the order of these calls; this one passes visible true, so every user
            // sees it.
            Entrada(gCentro, FontAwesome.Sharp.IconChar.IdCard,
                T("Opciones_DatosCentro", "Datos del centro y bancarios…"),
                T("Configuracion_DatosCentroInfo", "Nombre fiscal, NIF, dirección y datos del acreedor SEPA."),
                visible: true, crear: () => new frmDatosCentro());
            Entrada(gCentro, FontAwesome.Sharp.IconChar.ListOl,
                T("Opciones_Series", "Series y numeración…"),
                T("Configuracion_SeriesInfo", "Series de factura y formato del número."),
                visible: PermisosService.Puede("opciones.avanzadas"),
                crear: () => new frmSeries());
            Entrada(gCentro, FontAwesome.Sharp.IconChar.ShieldHalved,
                T("Opciones_Verifactu", "VERI*FACTU (modalidad, envíos y exportación)…"),
                T("Configuracion_VerifactuInfo", "Modalidad, certificado, envío a la AEAT y exportación de los registros de facturación."),
                visible: PermisosService.Puede("opciones.avanzadas"),
                crear: () => new frmVerifactu());
            Entrada(gCentro, FontAwesome.Sharp.IconChar.Sliders,
                T("Opciones_Generales", "Opciones generales…"),
                T("Configuracion_GeneralesInfo", "Moneda, IVA, cuotas automáticas, avisos de bonos y base de datos."),
                visible: PermisosService.Puede("opciones.avanzadas"),
                crear: () => new frmOpcionesGenerales());
            // Several cards open the same options window type, each preselecting a different
            // section through the enum argument.
            Entrada(gCentro, FontAwesome.Sharp.IconChar.Clock,
                T("Configuracion_HorarioCentro", "Horario del centro…"),
                T("Configuracion_HorarioCentroInfo", "Días y horas de apertura y días cerrados: limitan las citas."),
                visible: PermisosService.Puede("opciones.basicas"),
                crear: () => new frmOpcionesGenerales(frmOpcionesGenerales.SeccionOpciones.Horario));
            Entrada(gCentro, FontAwesome.Sharp.IconChar.BellConcierge,
                T("Configuracion_RecordatoriosCitas", "Recordatorios de citas…"),
                T("Configuracion_RecordatoriosCitasInfo", "Texto del email y del SMS con el que se avisa a los clientes de sus citas."),
                visible: PermisosService.Puede("opciones.basicas"),
                crear: () => new frmOpcionesGenerales(frmOpcionesGenerales.SeccionOpciones.Recordatorios));
            Entrada(gCentro, FontAwesome.Sharp.IconChar.IdCardClip,
                T("Configuracion_ControlAccesos", "Control de accesos y lector de tarjetas…"),
                T("Configuracion_ControlAccesosInfo", "Reglas de entrada, margen de tiempo, lector RFID de este equipo (acceso o recepción) y modo de lectura."),
                visible: PermisosService.Puede("opciones.basicas"),
                crear: () => new frmOpcionesGenerales(frmOpcionesGenerales.SeccionOpciones.ControlAcceso));
            Entrada(gCentro, FontAwesome.Sharp.IconChar.UserShield,
                T("Configuracion_Rgpd", "Protección de datos (RGPD)…"),
                T("Configuracion_RgpdInfo", "Kit RGPD: responsable y DPD, consentimientos que se piden y textos con versiones."),
                visible: PermisosService.Puede("rgpd.gestionar"),
                crear: () => new frmOpcionesGenerales(frmOpcionesGenerales.SeccionOpciones.ProteccionDatos));

            // ---------------- Correo y usuarios ----------------
            var gCorreo = NuevoGrupo(FontAwesome.Sharp.IconChar.Envelope,
                                     T("Configuracion_GrupoCorreo", "Correo y usuarios"));
            Entrada(gCorreo, FontAwesome.Sharp.IconChar.PaperPlane,
                T("Opciones_Smtp", "Correo saliente (SMTP)…"),
                T("Configuracion_SmtpInfo", "Servidor y cuenta con los que se envían facturas y avisos."),
                visible: PermisosService.Puede("opciones.basicas"),
                crear: () => new frmSmtp());
            Entrada(gCorreo, FontAwesome.Sharp.IconChar.CommentSms,
                T("Configuracion_Sms", "Mensajes SMS…"),
                T("Configuracion_SmsInfo", "Proveedor de SMS, remitente y SMS de prueba (el simulado sirve para probar sin coste)."),
                visible: PermisosService.Puede("opciones.basicas"),
                crear: () => new frmOpcionesGenerales(frmOpcionesGenerales.SeccionOpciones.Sms));
            Entrada(gCorreo, FontAwesome.Sharp.IconChar.Users,
                T("Opciones_Usuarios", "Usuarios…"),
                T("Configuracion_UsuariosInfo", "Altas, roles y contraseñas de quienes usan el programa."),
                visible: PermisosService.Puede("usuarios.gestionar"),
                crear: () => new frmUsuarios());
            // Only the note depends on this check; the Users card is governed by a separate
            // permission and can appear next to the note.
            if (!PermisosService.Puede("opciones.basicas"))
                NotaGrupo(gCorreo, T("Configuracion_SoloGestor",
                    "Las opciones de correo y usuarios solo están disponibles para gestores y administradores."));

            // ---------------- Apariencia ----------------
            var gApariencia = NuevoGrupo(FontAwesome.Sharp.IconChar.Palette,
                                         T("Configuracion_GrupoApariencia", "Apariencia"));
            // The height of 40 is provisional; AjustarPanel sets it from the preferred size at the
            // column width, so wrapped controls get a second row.
            var fila = new FlowLayoutPanel
            { Dock = DockStyle.Top, Height = 40, WrapContents = true,
              BackColor = Color.White, Padding = new Padding(0, 6, 0, 0) };
            // The top margin of 6 lowers the label so its text lines up with the combo text beside
            // it.
            fila.Controls.Add(new Label { Text = T("Configuracion_Fuente", "Fuente"),
                                          AutoSize = true, Margin = new Padding(0, 6, 8, 0) });
            // The sizes and margins from InitializeComponent are replaced so the two combos and
            // the button fit on one row of a half-width card.
            cmbFuentes.Margin = new Padding(0, 2, 6, 0);
            cmbFuenteTamano.Margin = new Padding(0, 2, 6, 0);
            cmbFuentes.Width = 160;
            cmbFuenteTamano.Width = 70;
            btnResetFont.Text = T("Configuracion_Restablecer", "Restablecer");
            btnResetFont.TextAlign = ContentAlignment.MiddleCenter;
            btnResetFont.TextImageRelation = TextImageRelation.ImageBeforeText;
            // AutoSize lets the button widen to fit the translated text instead of keeping the
            // fixed size set in InitializeComponent.
            btnResetFont.AutoSize = true;
            btnResetFont.Margin = new Padding(0, 1, 0, 0);
            fila.Controls.AddRange(new System.Windows.Forms.Control[] { cmbFuentes, cmbFuenteTamano, btnResetFont });
            AnadirAGrupo(gApariencia, fila);
            DescripcionGrupo(gApariencia, T("Configuracion_FuenteInfo",
                "Tipo y tamaño de letra de todas las ventanas."));
            // With AutoSize off, the check box keeps the height that AjustarPanel computes from
            // the column width, so long text wraps instead of running off the card.
            chkMayusculasVisuales.Dock = DockStyle.Top;
            chkMayusculasVisuales.AutoSize = false;
            chkMayusculasVisuales.Height = 30;
            AnadirAGrupo(gApariencia, chkMayusculasVisuales);

            // ---------------- Matriculas y sistema ----------------
            var gSistema = NuevoGrupo(FontAwesome.Sharp.IconChar.Gears,
                                      T("Configuracion_GrupoSistema", "Matrículas y sistema"));
            // Same sizing as the capitals check box; its value feeds the duplicate enrolment
            // setting saved in chkMatriculasDuplicadas_CheckedChanged.
            chkMatriculasDuplicadas.Dock = DockStyle.Top;
            chkMatriculasDuplicadas.AutoSize = false;
            chkMatriculasDuplicadas.Height = 30;
            AnadirAGrupo(gSistema, chkMatriculasDuplicadas);
            DescripcionGrupo(gSistema, T("Configuracion_DuplicadasInfo",
                "Si se desmarca, un cliente no puede tener dos matrículas activas en la misma actividad."));
            Entrada(gSistema, FontAwesome.Sharp.IconChar.GraduationCap,
                T("Configuracion_Moodle", "Moodle (aula virtual)…"),
                T("Configuracion_MoodleInfo", "Conexión con Moodle: crea los usuarios de los socios y los matricula en los cursos de sus actividades."),
                visible: PermisosService.Puede("moodle.usar"),
                crear: () => new frmOpcionesGenerales(frmOpcionesGenerales.SeccionOpciones.Moodle));
            Entrada(gSistema, FontAwesome.Sharp.IconChar.CircleInfo,
                T("Configuracion_Sistema", "Sistema e información…"),
                T("Configuracion_SistemaInfo", "Versión, licencia y carpetas de la base de datos, la configuración y las copias."),
                visible: PermisosService.Puede("opciones.avanzadas"),
                crear: () => new frmOpcionesGenerales(frmOpcionesGenerales.SeccionOpciones.Sistema));
            Entrada(gSistema, FontAwesome.Sharp.IconChar.FloppyDisk,
                T("Configuracion_Copias", "Copias de seguridad…"),
                T("Configuracion_CopiasInfo", "Carpeta (disco externo, red, OneDrive…), copias automáticas, cuántas se conservan y aviso."),
                visible: PermisosService.Puede("opciones.avanzadas"),
                crear: () => new frmOpcionesGenerales(frmOpcionesGenerales.SeccionOpciones.Copias));
            Entrada(gSistema, FontAwesome.Sharp.IconChar.CloudArrowUp,
                T("Configuracion_Nube", "Copia en la nube…"),
                T("Configuracion_NubeInfo", "Servicio adicional: copia diaria cifrada en los servidores de copias-nube.example."),
                visible: PermisosService.Puede("opciones.avanzadas"),
                crear: () => new frmOpcionesGenerales(frmOpcionesGenerales.SeccionOpciones.Nube));
            Entrada(gSistema, FontAwesome.Sharp.IconChar.Print,
                T("Configuracion_ImpresoraTickets", "Impresora de tickets…"),
                T("Configuracion_ImpresoraTicketsInfo", "Impresión directa del ticket de caja (ESC/POS), cajón portamonedas y página de prueba."),
                visible: PermisosService.Puede("opciones.basicas"),
                crear: () => new frmOpcionesGenerales(frmOpcionesGenerales.SeccionOpciones.ImpresoraTickets));
            Entrada(gSistema, FontAwesome.Sharp.IconChar.FileImport,
                T("Configuracion_ImportarVb6", "Importar datos del Zalvolin antiguo (VB6)…"),
                T("Configuracion_ImportarVb6Info", "Copia los datos del programa anterior (db.mdb) a una base de datos nueva y la deja lista para usar."),
                visible: PermisosService.Puede("opciones.avanzadas"),
                crear: () => new frmImportarVb6());

            // ---------------- Ensamblado ----------------
            for (int i = 0; i < _grupos.Count; i++)
                _rejillaGrupos.Controls.Add(_grupos[i], i % 2, i / 2);

            // Top docking is laid out in reverse collection order, so the control added last docks
            // first: the header ends up on top, then the subheader, then the grid.
            scroll.Controls.Add(_rejillaGrupos);
            scroll.Controls.Add(_lblSubcabecera);
            scroll.Controls.Add(_lblCabecera);
            Controls.Add(scroll);
            // At the front, the fill panel is the last docked control laid out, so it takes only
            // the area left by any other docked controls of the form.
            scroll.BringToFront();

            // The resize hook recalculates heights whenever the panel width changes; the direct
            // call sizes everything once before the form is shown.
            scroll.Resize += (s, e) => AjustarPanel();
            AjustarPanel();
        }

        /// <summary>
        /// These lists keep the controls that AplicarEstilosPanel restyles and AjustarPanel
        /// resizes; they are filled only while ConstruirPanel builds the cards.
        /// </summary>
        private readonly List<Panel> _grupos = new();
        private readonly List<Label> _titulosGrupo = new();
        private readonly List<Label> _descripciones = new();
        private readonly List<Label> _titulosEntrada = new();

        /// <summary>Fuente y tamanos de los rotulos: se recalculan a partir de la elegida.</summary>
        private void AplicarEstilosPanel()
        {
            // Every font is derived from the form's current Font, so after a font change the
            // labels scale with it rather than keeping their old fixed sizes.
            var f = Font;
            // For example, a 10-point base font gives a 15-point bold header, and the header
            // height follows from PreferredHeight plus 6.
            _lblCabecera.Font = new Font(f.FontFamily, f.Size + 5f, FontStyle.Bold);
            _lblCabecera.Height = _lblCabecera.PreferredHeight + 6;
            _lblSubcabecera.Height = _lblSubcabecera.PreferredHeight + 10;

            // Group titles use the base size plus one point; card titles keep the base size but
            // turn bold.
            foreach (var l in _titulosGrupo)
                l.Font = new Font(f.FontFamily, f.Size + 1f, FontStyle.Bold);
            foreach (var l in _titulosEntrada)
                l.Font = new Font(f, FontStyle.Bold);
            // Descriptions use one point less than the base, with a floor of 7: base 8 gives 7,
            // and base 10 gives 9.
            foreach (var l in _descripciones)
                l.Font = new Font(f.FontFamily, Math.Max(7f, f.Size - 1f));

            // New fonts change preferred heights, so every card and row must be measured again.
            AjustarPanel();
        }

        private void AjustarPanel()
        {
            // Returns when the method is called before ConstruirPanel has created the grid.
            if (_rejillaGrupos == null) return;
            // Suspending layout stops the grid from relaying out after each height change inside
            // the loop; ResumeLayout at the end does it once.
            _rejillaGrupos.SuspendLayout();

            // Each card's usable width is half the grid minus its margin, its padding and 2, with
            // a floor of 200. For an 800-pixel grid that is 400 − 14 − 32 − 2 = 352.
            foreach (var g in _grupos)
            {
                // Cada tarjeta toma el ancho de su columna; las descripciones envuelven en
                // el. Asi ninguna tarjeta se corta por la derecha aunque la ventana, con
                // la fuente grande, tenga menos sitio del que pedian al maquetar.
                int ancho = Math.Max(200, _rejillaGrupos.Width / 2 - g.Margin.Horizontal
                                          - g.Padding.Horizontal - 2);
                foreach (System.Windows.Forms.Control c in g.Controls)
                {
                    // The Tag strings set in NuevoGrupo and DescripcionGrupo tell title labels
                    // apart from description labels; shortcut cards size themselves through
                    // Ajustar.
                    if (c is TarjetaEntrada te)
                        te.Ajustar(ancho);
                    else if (c is Label l && c.Tag as string == "titulo")
                        l.Height = l.PreferredHeight + 12;
                    else if (c is Label d && c.Tag as string == "desc")
                        d.Height = d.GetPreferredSize(new System.Drawing.Size(ancho, 0)).Height + 8;
                    else if (c is CheckBox ch)
                        ch.Height = ch.GetPreferredSize(new System.Drawing.Size(ancho, 0)).Height + 8;
                    else if (c is FlowLayoutPanel fl)
                        fl.Height = fl.GetPreferredSize(new System.Drawing.Size(ancho, 0)).Height + 4;
                }
                // Children are docked to the top and stacked, so the card's height is the sum of
                // its visible children plus the vertical padding. Before the card is shown every
                // child reports itself hidden, so then all of them count.
                g.Height = g.Controls.Cast<System.Windows.Forms.Control>()
                                     .Where(c => c.Visible || !g.Visible).Sum(c => c.Height) + g.Padding.Vertical;
            }

            // Row styles are rebuilt from scratch on each pass so that old row heights don't
            // accumulate.
            _rejillaGrupos.RowStyles.Clear();
            // Rounds up: 4 cards give 2 rows, and 5 cards give 3, with the last row holding one
            // card.
            int filas = (_grupos.Count + 1) / 2;
            int altura = 0;
            for (int fila = 0; fila < filas; fila++)
            {
                // ConstruirPanel places card i at column i % 2 and row i / 2, so row r holds cards
                // 2r and 2r+1, and the row takes the taller one plus its margin. Take never
                // returns an empty sequence here because filas rounds up.
                int alto = _grupos.Skip(fila * 2).Take(2)
                                  .Max(g => g.Height + g.Margin.Vertical);
                _rejillaGrupos.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.Absolute, alto));
                altura += alto;
            }
            _rejillaGrupos.RowCount = filas;
            // An absolute height equal to the sum of the rows is what makes the scrolling panel
            // scroll.
            _rejillaGrupos.Height = altura;
            _rejillaGrupos.ResumeLayout();
        }

        private Panel NuevoGrupo(FontAwesome.Sharp.IconChar icono, string titulo)
        {
            // The right and bottom margins of 14 separate the cards; AjustarPanel subtracts the
            // right margin from the usable width and adds the bottom margin to each row height.
            var grupo = new Panel { Dock = DockStyle.Top, BackColor = Color.White,
                                    Padding = new Padding(16, 10, 16, 12), Margin = new Padding(0, 0, 14, 14) };
            // Borde de tarjeta dibujado (sin archivos de recursos añadidos).
            grupo.Paint += (s, e) =>
            {
                // The pen is disposed after each paint; the rectangle is drawn one pixel inside
                // because the width and height are exclusive bounds.
                using var lapiz = new Pen(ColorBordeTarjeta);
                e.Graphics.DrawRectangle(lapiz, 0, 0, grupo.Width - 1, grupo.Height - 1);
            };

            // The leading spaces push the text past the 18-pixel icon bitmap, which is drawn at
            // the left edge of the label.
            var l = new Label
            { Text = "      " + titulo, Dock = DockStyle.Top, AutoSize = false, Height = 30,
              TextAlign = ContentAlignment.MiddleLeft, Tag = "titulo",
              Image = FontAwesome.Sharp.FormsIconHelper.ToBitmap(
                          icono, FontAwesome.Sharp.IconFont.Auto, 18, ColorIcono, 0),
              ImageAlign = ContentAlignment.MiddleLeft };
            _titulosGrupo.Add(l);
            grupo.Controls.Add(l);
            // Los grupos se colocan de ARRIBA ABAJO por orden de coleccion: lo que se
            // acopla al pie (Bottom) se apilaba en el orden contrario y pisaba el
            // titulo. TableLayoutPanel ya decide la posicion y el tamano.
            grupo.Dock = DockStyle.Fill;
            // The grid position comes from the index in this list, so groups appear in the order
            // they are created: left, right, then the next row.
            _grupos.Add(grupo);
            return grupo;
        }

        /// <summary>
        /// Each new child is brought to the front, so it docks after those added earlier and sits
        /// below them; the visual order matches the call order, with the title first.
        /// </summary>
        private static void AnadirAGrupo(Panel grupo, System.Windows.Forms.Control c)
        {
            c.Dock = DockStyle.Top;
            grupo.Controls.Add(c);
            c.BringToFront(); // debajo del titulo
        }

        private void DescripcionGrupo(Panel grupo, string texto)
        {
            // Tag "desc" makes AjustarPanel resize this label to its wrapped height at the card
            // width; the height of 22 holds only until then.
            var d = new Label { Text = texto, Dock = DockStyle.Top, AutoSize = false, Height = 22,
                                ForeColor = ColorDescripcion, Tag = "desc" };
            _descripciones.Add(d);
            AnadirAGrupo(grupo, d);
        }

        private void NotaGrupo(Panel grupo, string texto)
        {
            // A note is drawn exactly like a group description, so it wraps and restyles the same
            // way.
            DescripcionGrupo(grupo, texto);
        }

        private void Entrada(Panel grupo, FontAwesome.Sharp.IconChar icono, string titulo, string descripcion,
                             bool visible, Func<Form> crear)
        {
            // A hidden entry creates nothing at all, so it is never measured and leaves no empty
            // space in the card.
            if (!visible) return;

            var tarjeta = new TarjetaEntrada(icono, titulo, descripcion);
            // The card's labels are registered with the form so that font changes restyle them
            // together with the other labels.
            _titulosEntrada.Add(tarjeta.Titulo);
            _descripciones.Add(tarjeta.Descripcion);
            // A factory is stored rather than a window, so each click opens a fresh instance,
            // shown modally with this form as owner and disposed when it closes.
            tarjeta.Pulsada += () =>
            {
                using var ventana = crear();
                ventana.ShowDialog(this);
            };
            AnadirAGrupo(grupo, tarjeta);
        }

        /// <summary>
        /// Tarjeta-acceso fiel a la composicion de Windows 11 (capturas): icono en azul,
        /// titulo en negrita y subtitulo gris debajo. Al pasar el puntero se
        /// ilumina el fondo -seña tipica del propio Windows- y al pulsar se abre la ventana.
        /// </summary>
        private sealed class TarjetaEntrada : Panel
        {
            /// <summary>
            /// Background colour used while the pointer is over the card or any of its children.
            /// </summary>
            private static readonly Color Hover = Color.FromArgb(235, 243, 252);
            private readonly FontAwesome.Sharp.IconPictureBox _icono;
            /// <summary>
            /// Public so the owning form can add these labels to its restyle lists; the card
            /// positions them itself in Ajustar.
            /// </summary>
            public readonly Label Titulo;
            public readonly Label Descripcion;

            /// <summary>
            /// Raised by a click on the card or on any of its children; the form subscribes in
            /// Entrada.
            /// </summary>
            public event Action? Pulsada;

            public TarjetaEntrada(FontAwesome.Sharp.IconChar icono, string titulo, string descripcion)
            {
                Height = 56;
                Cursor = Cursors.Hand;
                BackColor = Color.White;
                Margin = Padding.Empty;

                // The icon keeps a fixed position at the left; the labels start at x = 44 to leave
                // room for it.
                _icono = new FontAwesome.Sharp.IconPictureBox
                {
                    IconChar = icono,
                    IconColor = ColorIcono,
                    IconSize = 24,
                    Size = new Size(28, 28),
                    Location = new Point(6, 10),
                    BackColor = Color.Transparent
                };
                // Trailing ellipsis characters and dots are trimmed, so "Usuarios…" is shown as
                // "Usuarios".
                Titulo = new Label
                {
                    Text = titulo.TrimEnd('…', '.'),
                    AutoSize = true,
                    Location = new Point(44, 7),
                    BackColor = Color.Transparent
                };
                // AutoSize is off because Ajustar sets the width from the column and then takes
                // the wrapped height.
                Descripcion = new Label
                {
                    Text = descripcion,
                    AutoSize = false,
                    Location = new Point(44, 28),
                    ForeColor = ColorDescripcion,
                    BackColor = Color.Transparent
                };

                Controls.AddRange(new System.Windows.Forms.Control[] { _icono, Titulo, Descripcion });
                // Every child forwards clicks and hover, so clicking the icon or either label
                // opens the window just as clicking the card does.
                foreach (System.Windows.Forms.Control c in new System.Windows.Forms.Control[] { this, _icono, Titulo, Descripcion })
                {
                    c.Cursor = Cursors.Hand;
                    c.Click += (s, e) => Pulsada?.Invoke();
                    c.MouseEnter += (s, e) => { BackColor = Hover; };
                    // El fondo se ilumina al pasar el puntero y vuelve con el, que es como
                    // resuelve Windows 11 su lista de configuracion.
                    c.MouseLeave += (s, e) =>
                    {
                        // Moving from the card onto one of its own labels raises MouseLeave on the
                        // card while the pointer is still inside, so the highlight is cleared only
                        // once the pointer is really outside the card's client area.
                        if (!ClientRectangle.Contains(PointToClient(MousePosition)))
                            BackColor = Color.White;
                    };
                }
            }

            /// <summary>
            /// La descripcion envuelve en las lineas que pida el ancho de la columna de la
            /// parrilla y la tarjeta crece con ella.
            /// </summary>
            public void Ajustar(int ancho)
            {
                // The description goes just under the title's current preferred height, so a
                // larger font pushes it down instead of overlapping it.
                Titulo.Top = 7;
                Descripcion.Top = Titulo.Top + Titulo.PreferredHeight + 1;
                // The right gap is 4 pixels and the floor is 100. With a width of 352, the
                // description gets 352 − 44 − 4 = 304 pixels.
                Descripcion.Width = Math.Max(100, ancho - Descripcion.Left - 4);
                Descripcion.Height = Descripcion.GetPreferredSize(
                    new Size(Descripcion.Width, 0)).Height;
                // Takes the larger of the icon bottom plus 8 (38 + 8 = 46) and the description
                // bottom plus 9, so a one-line description never makes the card shorter than its
                // icon.
                Height = Math.Max(_icono.Bottom + 8, Descripcion.Bottom + 9);
            }
        }

        /// <summary>
        /// Created in InitializeComponent and later moved into cards by ConstruirPanel; their event
        /// handlers are wired there too.
        /// </summary>
        private System.Windows.Forms.ComboBox cmbFuentes = null!;
        private System.Windows.Forms.ComboBox cmbFuenteTamano = null!;
        private System.Windows.Forms.Button btnResetFont = null!;
        private System.Windows.Forms.CheckBox chkMayusculasVisuales = null!;
        private System.Windows.Forms.CheckBox chkMatriculasDuplicadas = null!;

        /// <summary>
        /// The order matters: ConstruirPanel removes and re-parents the controls that
        /// InitializeComponent creates.
        /// </summary>
        public frmConfiguracion()
        {
            InitializeComponent();
            ConstruirPanel();
        }


        /// <summary>
        /// Texts and stored values are loaded before AplicarEstilosPanel, because the heights it
        /// computes depend on the final text and font.
        /// </summary>
        private void frmConfiguracion_Load(object sender, EventArgs e)
        {
            CargarFuentes();
            AsignarTextos();
            CargarOpciones();
		    AplicarEstilosPanel();
        }

        private void CargarFuentes()
        {
            // Lists every installed font family by name; these names are what the stored
            // configuration is matched against.
            foreach (FontFamily ff in FontFamily.Families)
                cmbFuentes.Items.Add(ff.Name);

            // Clearing replaces the 8–16 list from InitializeComponent with sizes 8 to 20, all
            // stored as strings.
            cmbFuenteTamano.Items.Clear();
            for (int s = 8; s <= 20; s++)
                cmbFuenteTamano.Items.Add(s.ToString());

            var config = ConfigManager.Cargar();
            // A stored font that is not installed falls back to "Segoe UI". Setting SelectedItem
            // raises the change handler, which saves the selected value back.
            if (cmbFuentes.Items.Contains(config.config.fuente))
                cmbFuentes.SelectedItem = config.config.fuente;
            else
                cmbFuentes.SelectedItem = "Segoe UI";

            // The stored float is compared as text. A stored 12 becomes "12" and is selected; a
            // stored 10.5 matches no item, so 10 is selected.
            if (cmbFuenteTamano.Items.Contains(config.config.tamano_fuente.ToString()))
                cmbFuenteTamano.SelectedItem = config.config.tamano_fuente.ToString();
            else
                cmbFuenteTamano.SelectedItem = 10.ToString();
        }

        /// <summary>
        /// Setting Checked raises CheckedChanged whenever the value differs from the unchecked
        /// start state, and that handler saves the same value again.
        /// </summary>
        private void CargarOpciones()
        {
            var config = ConfigManager.Cargar();
            chkMayusculasVisuales.Checked     = config.config.mayusculas_visuales;
            chkMatriculasDuplicadas.Checked   = config.config.matriculas_duplicadas;
        }

        private void AsignarTextos()
        {
            // The window title and the capitals check box get translated texts; the duplicates
            // check box keeps the text set in InitializeComponent.
            Text = IdiomaManager.GetTexto("Configuracion_Titulo", "-Configuración");
            chkMayusculasVisuales.Text = IdiomaManager.GetTexto("Configuracion_Mayusculas", "-Mayusculas Visuales");
        }

        private void cmbFuentes_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The configuration is reloaded rather than cached, so values changed by other
            // handlers since Load are kept when this one saves.
            var config = ConfigManager.Cargar();
            config.config.fuente = cmbFuentes.SelectedItem.ToString();
            // The stored size is kept and only the family changes; the new font is applied
            // everywhere before the configuration is saved.
            AplicarFuenteAFormularios(new Font(config.config.fuente, config.config.tamano_fuente));
            ConfigManager.Guardar(config);
        }

        private void cmbFuenteTamano_SelectedIndexChanged(object sender, EventArgs e)
        {
            var config = ConfigManager.Cargar();
            // The item is always one of the strings written by CargarFuentes, so parsing yields a
            // whole size between 8 and 20.
            config.config.tamano_fuente = float.Parse(cmbFuenteTamano.SelectedItem.ToString());
            AplicarFuenteAFormularios(new Font(config.config.fuente, config.config.tamano_fuente));
            ConfigManager.Guardar(config);
        }

        private void AplicarFuenteAFormularios(Font fuente)
        {
            // Only open forms derived from FormBase are restyled; other open windows keep their
            // font.
            foreach (Form f in Application.OpenForms)
                if (f is FormBase fb)
                    Zalvolin.Helpers.FontHelper.AplicarFuente(fb, fuente);

            // La fuente nueva ya esta aplicada a los controles, pero los tamanos
            // absolutos de los rotulos y de la rejilla se fijaron antes: hay que
            // recalcularlos a partir de la fuente elegida.
            if (_rejillaGrupos != null)
                AplicarEstilosPanel();
        }

        /// <summary>
        /// Changing the combos may raise their own handlers, which save separately; the final save
        /// writes both defaults from the configuration loaded here.
        /// </summary>
        private void btnResetFont_Click(object sender, EventArgs e)
        {
            var config = ConfigManager.Cargar();
            config.config.fuente = "Segoe UI";
            config.config.tamano_fuente = 10f;
            cmbFuentes.SelectedItem = "Segoe UI";
            cmbFuenteTamano.SelectedItem = 10.ToString();
            AplicarFuenteAFormularios(new Font("Segoe UI", 10f));
            ConfigManager.Guardar(config);
        }

        /// <summary>
        /// Saves the value immediately; nothing on this form reapplies it.
        /// </summary>
        private void chkMayusculasVisuales_CheckedChanged(object sender, EventArgs e)
        {
            var config = ConfigManager.Cargar();
            config.config.mayusculas_visuales = chkMayusculasVisuales.Checked;
            ConfigManager.Guardar(config);
        }

        /// <summary>
        /// Stores whether a client may hold more than one active enrolment in the same activity;
        /// nothing on this form uses the value.
        /// </summary>
        private void chkMatriculasDuplicadas_CheckedChanged(object sender, EventArgs e)
        {
            var config = ConfigManager.Cargar();
            config.config.matriculas_duplicadas = chkMatriculasDuplicadas.Checked;
            ConfigManager.Guardar(config);
        }

        /// <summary>
        /// Only components is disposed here; the child controls are disposed through the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Positions, widths, fonts and some texts set here are overwritten later: ConstruirPanel
        /// re-docks and resizes the controls, CargarFuentes refills the size list, and
        /// AsignarTextos and ConstruirPanel replace texts.
        /// </summary>
        private void InitializeComponent()
        {
            this.cmbFuentes = new ComboBox();
            this.cmbFuenteTamano = new ComboBox();
            this.btnResetFont = new Button();
            this.chkMayusculasVisuales = new CheckBox();
            this.chkMatriculasDuplicadas = new CheckBox();
            this.SuspendLayout();
            //
            // cmbFuentes
            //
            this.cmbFuentes.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbFuentes.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cmbFuentes.FormattingEnabled = true;
            this.cmbFuentes.Location = new System.Drawing.Point(191, 70);
            this.cmbFuentes.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.cmbFuentes.Name = "cmbFuentes";
            this.cmbFuentes.Size = new System.Drawing.Size(228, 28);
            this.cmbFuentes.TabIndex = 18;
            this.cmbFuentes.SelectedIndexChanged += new System.EventHandler(this.cmbFuentes_SelectedIndexChanged);
            //
            // cmbFuenteTamano
            //
            this.cmbFuenteTamano.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbFuenteTamano.FormattingEnabled = true;
            this.cmbFuenteTamano.Items.AddRange(new object[] {
            "8",
            "9",
            "10",
            "11",
            "12",
            "13",
            "14",
            "15",
            "16"});
            this.cmbFuenteTamano.Location = new System.Drawing.Point(428, 70);
            this.cmbFuenteTamano.Margin = new System.Windows.Forms.Padding(4);
            this.cmbFuenteTamano.Name = "cmbFuenteTamano";
            this.cmbFuenteTamano.Size = new System.Drawing.Size(95, 28);
            this.cmbFuenteTamano.TabIndex = 19;
            this.cmbFuenteTamano.SelectedIndexChanged += new System.EventHandler(this.cmbFuenteTamano_SelectedIndexChanged);
            //
            // btnResetFont
            //
            this.btnResetFont.Font = new System.Drawing.Font("Cambria", 9F, FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnResetFont.Image = global::Zalvolin.Properties.Resources.icons8_history_24;
            this.btnResetFont.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnResetFont.Location = new System.Drawing.Point(530, 70);
            this.btnResetFont.Name = "btnResetFont";
            this.btnResetFont.Size = new System.Drawing.Size(113, 24);
            this.btnResetFont.TabIndex = 20;
            this.btnResetFont.Text = "Reestablecer";
            this.btnResetFont.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnResetFont.UseVisualStyleBackColor = true;
            this.btnResetFont.Click += new System.EventHandler(this.btnResetFont_Click);
            //
            // chkMayusculasVisuales
            //
            this.chkMayusculasVisuales.AutoSize = true;
            this.chkMayusculasVisuales.Font = new System.Drawing.Font("Cambria", 9F, FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.chkMayusculasVisuales.Location = new System.Drawing.Point(191, 117);
            this.chkMayusculasVisuales.Name = "chkMayusculasVisuales";
            this.chkMayusculasVisuales.Size = new System.Drawing.Size(191, 21);
            this.chkMayusculasVisuales.TabIndex = 21;
            this.chkMayusculasVisuales.Text = "Listados en MAYUSCULAS";
            this.chkMayusculasVisuales.UseVisualStyleBackColor = true;
            this.chkMayusculasVisuales.CheckedChanged += new System.EventHandler(this.chkMayusculasVisuales_CheckedChanged);
            //
            // chkMatriculasDuplicadas
            //
            this.chkMatriculasDuplicadas.AutoSize = true;
            this.chkMatriculasDuplicadas.Font = new System.Drawing.Font("Cambria", 9F, FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.chkMatriculasDuplicadas.Location = new System.Drawing.Point(191, 144);
            this.chkMatriculasDuplicadas.Name = "chkMatriculasDuplicadas";
            this.chkMatriculasDuplicadas.Size = new System.Drawing.Size(330, 21);
            this.chkMatriculasDuplicadas.TabIndex = 22;
            this.chkMatriculasDuplicadas.Text = "Permitir varias matriculas en la misma actividad";
            this.chkMatriculasDuplicadas.UseVisualStyleBackColor = true;
            this.chkMatriculasDuplicadas.CheckedChanged += new System.EventHandler(this.chkMatriculasDuplicadas_CheckedChanged);
            //
            // frmConfiguracion
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(11f, 20f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1067, 554);
            this.Controls.Add(this.chkMatriculasDuplicadas);
            this.Controls.Add(this.chkMayusculasVisuales);
            this.Controls.Add(this.btnResetFont);
            this.Controls.Add(this.cmbFuenteTamano);
            this.Controls.Add(this.cmbFuentes);
            this.Font = new System.Drawing.Font("Verdana", 10f);
            this.Name = "frmConfiguracion";
            this.Text = "Configuración";
            this.Load += new System.EventHandler(this.frmConfiguracion_Load);
            this.Controls.SetChildIndex(this.cmbFuentes, 0);
            this.Controls.SetChildIndex(this.cmbFuenteTamano, 0);
            this.Controls.SetChildIndex(this.btnResetFont, 0);
            this.Controls.SetChildIndex(this.chkMayusculasVisuales, 0);
            this.Controls.SetChildIndex(this.chkMatriculasDuplicadas, 0);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

/*
 * Builds the client's pack tab entirely in code. When the client id is positive, Cargar fills a
 * strip of sale cards from the active pack types and a docked list of the client's packs;
 * otherwise only the save-first label shows. Every card and row action is posted through Diferir
 * to a later message-loop turn, runs a BonosService call behind a prompt, then asks
 * RecargarDiferido for one merged reload, which the static BonosService.Cambiado event also
 * triggers. Font, height and padding snapshots taken in the constructor let RestaurarEstilo undo
 * theme changes before each load. Colours, fonts, button factories and the rounded-path helper are
 * internal static so other views share them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Services;
using FontAwesome.Sharp;

namespace Zalvolin.Views
{
    /// <summary>
    /// Pestaña «Bonos» de la ficha de cliente. Dos zonas: vender uno nuevo con tarjetas
    /// por tipo (venta o cortesía) y la lista de sus bonos, de la que se descuentan sesiones.
    /// </summary>
    public class ucBonosCliente : UserControl
    {
        /// <summary>
        /// Positive id of the loaded client, or null while the client is unsaved. Every action and
        /// every reload checks it first.
        /// </summary>
        private int? _clienteId;
        /// <summary>
        /// True while a posted reload is waiting. Cargar clears it, so all requests that arrive
        /// before then collapse into a single load.
        /// </summary>
        private bool _recargaPendiente;
        private readonly Label lblSinGuardar;
        private readonly Panel pnlContenido;
        private readonly Panel pnlSinTipos;
        private readonly Panel pnlLista;
        private readonly FlowLayoutPanel flpTipos;
        private readonly Label lblResumen;
        private readonly Label lblVacio;
        private readonly CheckBox chkTerminados;
        /// <summary>
        /// Kept in a field so that the same delegate instance can be removed from the static event
        /// on dispose.
        /// </summary>
        private readonly Action _alCambiar;

        /// <summary>
        /// Looks up a localised text by key and passes the built-in default along.
        /// </summary>
        private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

        /// <summary>
        /// One service instance serves every load and every action of this control.
        /// </summary>
        private readonly BonosService _svc = new BonosService();
        private readonly ToolTip _tips = new ToolTip { AutoPopDelay = 8000 };

        // ---- Paleta y recursos (escala de grises con azul de acento) -----------------
        internal static readonly Color ColFondo = Color.FromArgb(243, 245, 248);
        internal static readonly Color ColTarjeta = Color.White;
        internal static readonly Color ColBorde = Color.FromArgb(222, 226, 232);
        internal static readonly Color ColTexto = Color.FromArgb(33, 37, 41);
        internal static readonly Color ColSuave = Color.FromArgb(108, 117, 125);
        internal static readonly Color ColAcento = Color.FromArgb(38, 110, 200);
        internal static readonly Color ColAcentoOscuro = Color.FromArgb(28, 88, 166);
        internal static readonly Color ColVerde = Color.FromArgb(40, 148, 72);
        internal static readonly Color ColAmbar = Color.FromArgb(214, 130, 10);
        internal static readonly Color ColRojo = Color.FromArgb(200, 45, 55);
        internal static readonly Color ColGris = Color.FromArgb(150, 155, 162);
        internal static readonly Color ColPista = Color.FromArgb(233, 236, 240);
        /// <summary>
        /// Fonts are created once per process and shared by all instances and by other views that
        /// use these members.
        /// </summary>
        internal static readonly Font FNormal = new Font("Segoe UI", 9f);
        internal static readonly Font FNormalNegrita = new Font("Segoe UI", 9f, FontStyle.Bold);
        internal static readonly Font FPequena = new Font("Segoe UI", 8.25f);
        internal static readonly Font FNegrita = new Font("Segoe UI", 10f, FontStyle.Bold);
        internal static readonly Font FTitulo = new Font("Segoe UI Semibold", 11f);
        internal static readonly Font FPrecio = new Font("Segoe UI", 13f, FontStyle.Bold);
        internal static readonly Font FInsignia = new Font("Segoe UI", 7.5f, FontStyle.Bold);

        /// <summary>
        /// Builds both zones, snapshots the baseline style and subscribes to change events. No data
        /// is loaded until an outside call to Cargar sets the client, because RecargarDiferido
        /// ignores requests while _clienteId is null.
        /// </summary>
        public ucBonosCliente()
        {
            Dock = DockStyle.Fill;
            BackColor = ColFondo;
            Font = FNormal;
            ForeColor = ColTexto;
            DoubleBuffered = true;

            lblSinGuardar = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Visible = false,
                ForeColor = ColSuave,
                Font = new Font("Segoe UI", 11f),
                Text = T("BonosFicha_GuardeCliente", "Guarde el cliente para venderle bonos.")
            };

            // Hidden until Cargar receives a positive client id; lblSinGuardar is shown in the
            // opposite case.
            pnlContenido = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 8, 14, 6), Visible = false };

            // --- Venta de bonos ----------------------------------------------------
            Panel cabVenta = new Panel { Dock = DockStyle.Top, Height = 30 };
            cabVenta.Controls.Add(new Label
            {
                Text = T("BonosFicha_VenderUnBono", "Vender un bono"), Font = FTitulo, AutoSize = true,
                Location = new Point(0, 4)
            });
            LinkLabel lnkTipos = new LinkLabel
            {
                Text = T("BonosFicha_GestionarTipos", "Tipos de bono…"), AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Right, LinkColor = ColAcento,
                ActiveLinkColor = ColAcentoOscuro, LinkBehavior = LinkBehavior.HoverUnderline
            };
            // After the types dialog closes, the callback reloads with the current client so new
            // or changed types appear as cards.
            lnkTipos.LinkClicked += (s, e) => ucBonos.AbrirTipos(this, () => Cargar(_clienteId));
            cabVenta.Controls.Add(lnkTipos);
            // The link is anchored right but is placed by hand on every resize, 2 px from the
            // header's right edge.
            cabVenta.Resize += (s, e) => lnkTipos.Location = new Point(cabVenta.Width - lnkTipos.Width - 2, 8);
            _tips.SetToolTip(lnkTipos,
                T("BonosFicha_GestionarTiposTip", "Crear o cambiar los tipos de bono (sesiones, precio y caducidad)."));

            // Fixed height for one row of cards. WrapContents is false, so extra cards scroll
            // sideways instead of wrapping.
            Panel pnlVenta = new Panel { Dock = DockStyle.Top, Height = 142 };
            FlowLayoutPanel flpTipos = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                AutoScroll = true, Padding = new Padding(0, 2, 0, 0)
            };
            this.flpTipos = flpTipos;
            // The notice and the card strip fill the same panel; CargarTipos makes exactly one of
            // them visible.
            pnlSinTipos = CrearAvisoSinTipos();
            pnlVenta.Controls.Add(flpTipos);
            pnlVenta.Controls.Add(pnlSinTipos);

            // --- Bonos del cliente -------------------------------------------------
            Panel cabBonos = new Panel { Dock = DockStyle.Top, Height = 32 };
            Label lblBonos = new Label
            {
                Text = T("BonosFicha_SusBonos", "Bonos del cliente"), Font = FTitulo, AutoSize = true,
                Location = new Point(0, 6)
            };
            cabBonos.Controls.Add(lblBonos);
            lblResumen = new Label { AutoSize = true, ForeColor = ColSuave, Location = new Point(150, 10) };
            cabBonos.Controls.Add(lblResumen);
            chkTerminados = new CheckBox
            {
                AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right, ForeColor = ColSuave,
                Text = T("BonosFicha_VerTerminados", "Ver también los terminados")
            };
            // CargarBonos filters the list by this check box, so toggling it triggers a full
            // reload.
            chkTerminados.CheckedChanged += (s, e) => Cargar(_clienteId);
            cabBonos.Controls.Add(chkTerminados);
            cabBonos.Resize += (s, e) =>
            {
                // Places the summary 10 px after the title's right edge, so it follows the width
                // of the localised title.
                lblResumen.Left = lblBonos.Right + 10;
                chkTerminados.Location = new Point(cabBonos.Width - chkTerminados.Width - 2, 8);
            };
            _tips.SetToolTip(chkTerminados,
                T("BonosFicha_VerTerminadosTip", "Muestra también los bonos agotados, caducados y anulados."));

            // Scrollable container for the pack rows. CargarBonos keeps its scroll offset across
            // reloads.
            Panel pnlLstContenedor = new Panel { Dock = DockStyle.Fill };
            pnlLstContenedor.AutoScroll = true;
            pnlLista = pnlLstContenedor;
            // Created once and reused on every reload. CargarBonos removes it from the list but
            // never disposes it.
            lblVacio = new Label
            {
                Dock = DockStyle.Top, Height = 70, TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = ColSuave, Visible = false
            };

            // Orden de inserción: los controles se acoplan de arriba abajo, el último añadido arriba.
            pnlContenido.Controls.Add(pnlLista);                       // Fill
            pnlContenido.Controls.Add(cabBonos);                       // cabecera de los bonos
            // 6 px spacer between the sale area and the pack list header.
            pnlContenido.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 6 });
            pnlContenido.Controls.Add(pnlVenta);
            pnlContenido.Controls.Add(cabVenta);

            Controls.Add(pnlContenido);
            // Both children fill the control; Cargar keeps exactly one of them visible.
            Controls.Add(lblSinGuardar);

            // Se recarga sola al vender, consumir, anular o cambiar algún tipo.
            _alCambiar = () => RecargarDiferido();
            // Subscribes to a static event, so each instance stays registered until it is
            // disposed.
            BonosService.Cambiado += _alCambiar;
            Disposed += (s, e) => { BonosService.Cambiado -= _alCambiar; _tips.Dispose(); };

            // Estado de referencia para deshacer los cambios que aplique el tema.
            _fuentes = Descendientes(this).Select(c => (c, c.Font)).ToList();
            // Records heights only for Top-docked bands, because Fill panels size themselves. The
            // snapshot is taken before any card or row exists, so controls added later are never
            // restored.
            _alturas = Descendientes(pnlContenido).Where(c => c.Dock == DockStyle.Top).Select(c => (c, c.Height)).ToList();
            _relleno = pnlContenido.Padding;

            // Al volver a verse se restaura el estilo y se recarga.
            VisibleChanged += (s, e) =>
            {
                // Restores the style and asks for a reload each time the tab is shown. The reload
                // does nothing until a client has been set and the handle exists.
                if (Visible)
                {
                    RestaurarEstilo();
                    RecargarDiferido();
                }
            };
        }

        /// <summary>
        /// Assigned in the constructor above and never changed afterwards.
        /// </summary>
        private readonly List<(Control Control, Font Fuente)> _fuentes;
        private readonly List<(Control Control, int Altura)> _alturas;
        private readonly Padding _relleno;

        /// <summary>
        /// Yields the control itself and then every descendant, depth first, in Controls order.
        /// Enumeration is lazy, so the constructor's ToList fixes the set at construction time.
        /// </summary>
        private static IEnumerable<Control> Descendientes(Control c)
        {
            yield return c;
            foreach (Control hijo in c.Controls)
                foreach (Control d in Descendientes(hijo)) yield return d;
        }

        /// <summary>Devuelve fuentes, alturas y rellenos a lo que definió el control. Sin
        /// esto, cada cambio de tema deja la ficha un poco más apretada.</summary>
        private void RestaurarEstilo()
        {
            // Reassigns only when the value differs, which avoids needless layout passes. Controls
            // that are already disposed are skipped.
            foreach (var (control, fuente) in _fuentes)
                if (!control.IsDisposed && !Equals(control.Font, fuente)) control.Font = fuente;
            foreach (var (control, altura) in _alturas)
                if (!control.IsDisposed && control.Height != altura) control.Height = altura;
            if (pnlContenido.Padding != _relleno) pnlContenido.Padding = _relleno;
        }

        /// <summary>
        /// Builds the notice shown when no active pack types exist. The label takes the panel's
        /// Fondo colour so it blends in, and the button opens the same types dialog as the header
        /// link, then reloads.
        /// </summary>
        private Panel CrearAvisoSinTipos()
        {
            PanelRedondeado pnl = new PanelRedondeado
            {
                Dock = DockStyle.Fill, Visible = false, Margin = new Padding(0),
                Fondo = Color.FromArgb(255, 249, 235), Borde = Color.FromArgb(240, 216, 160)
            };
            pnl.Controls.Add(new Label
            {
                Text = T("BonosFicha_SinTipos", "Aún no hay tipos de bono. Cree el primero (nº de sesiones, precio y caducidad) para poder venderlos."),
                AutoSize = false, Location = new Point(16, 22), Size = new Size(620, 40),
                ForeColor = ColTexto, BackColor = pnl.Fondo
            });
            IconButton btn = BotonPrimario(T("BonosFicha_CrearTipos", "Crear tipos de bono"), IconChar.Tags, 170);
            btn.Location = new Point(16, 66);
            btn.Click += (s, e) => ucBonos.AbrirTipos(this, () => Cargar(_clienteId));
            pnl.Controls.Add(btn);
            return pnl;
        }

        /// <summary>Carga los tipos de bono y los bonos del cliente. Un <c>clienteId</c>
        /// nulo o no positivo (cliente sin guardar) oculta el contenido.</summary>
        public void Cargar(int? clienteId)
        {
            // Clearing the flag first means a posted reload that runs after this direct call finds
            // it false and skips a second load.
            _recargaPendiente = false;
            // The pattern turns both null and non-positive ids into null. For example, 0 for a new
            // client hides the content, while 17 loads that client.
            _clienteId = clienteId is > 0 ? clienteId : null;
            lblSinGuardar.Visible = !_clienteId.HasValue;
            pnlContenido.Visible = _clienteId.HasValue;
            // Runs before the early return, so the style is reset even when the content stays
            // hidden.
            RestaurarEstilo();
            if (!_clienteId.HasValue) return;
            try
            {
                // SuspendLayout is inside the try block so that the finally block always resumes
                // layout, even when the service throws.
                SuspendLayout();
                // Only active types are offered for sale. The list below shows packs of any type.
                CargarTipos(_svc.Tipos(soloActivos: true));
                CargarBonos(_svc.Bonos(_clienteId.Value));
            }
            catch (Exception ex)
            {
                // If the types loaded but the packs failed, the new cards sit above the previous
                // list until the next successful load.
                UiKit.Error(this, ex);
            }
            finally
            {
                ResumeLayout(true);
            }
        }

        /// <summary>Programa una recarga para el próximo ciclo del bucle de mensajes;
        /// las peticiones que llegan mientras hay una pendiente se agrupan en ella.</summary>
        private void RecargarDiferido()
        {
            // Drops the request if a reload is already queued, the control is disposed, no handle
            // exists for BeginInvoke, or no client is set.
            if (_recargaPendiente || IsDisposed || !IsHandleCreated || !_clienteId.HasValue) return;
            _recargaPendiente = true;
            try
            {
                // The posted call checks again for disposal and for the flag, because a direct
                // Cargar may have run in between and cleared it.
                BeginInvoke(new Action(() =>
                {
                    if (!IsDisposed && _recargaPendiente) Cargar(_clienteId);
                }));
            }
            catch (InvalidOperationException)
            {
                // BeginInvoke throws if the handle has gone since the check. Resetting the flag
                // keeps later requests from being blocked forever.
                _recargaPendiente = false;
            }
        }

        /// <summary>Lanza una acción al próximo ciclo del bucle de mensajes, ya fuera del
        /// evento del botón que la pidió (Vender, Cobrar, Anular…).</summary>
        private void Diferir(Action accion)
        {
            // Without a handle the action is silently dropped.
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(() =>
            {
                // If the control was disposed before the posted call runs, the action is skipped.
                if (IsDisposed) return;
                accion();
            }));
        }

        // ---- Tipos y tarjetas --------------------------------------------------------

        private void CargarTipos(List<TipoBono> tipos)
        {
            flpTipos.SuspendLayout();
            // ToList copies the collection first, because disposing a child removes it from
            // Controls during the loop.
            foreach (Control vieja in flpTipos.Controls.Cast<Control>().ToList())
                vieja.Dispose();
            foreach (TipoBono t in tipos)
            {
                TarjetaTipo tarjeta = new TarjetaTipo(t, _tips);
                // Each iteration captures its own t, so every card sells its own type. false means
                // a normal sale and true means a complimentary pack.
                tarjeta.Vender += () => Diferir(() => Vender(t, false));
                tarjeta.Regalar += () => Diferir(() => Vender(t, true));
                flpTipos.Controls.Add(tarjeta);
            }
            flpTipos.ResumeLayout(true);
            pnlSinTipos.Visible = tipos.Count == 0;
            flpTipos.Visible = tipos.Count > 0;
        }

        private void CargarBonos(List<Bono> todos)
        {
            // One value of today is used for every status and alert, so all of them agree within a
            // load.
            DateTime hoy = DateTime.Today;
            (int diasAviso, int saldoAviso) = BonosService.UmbralesAviso();
            List<Bono> listado = BonosService.OrdenarParaFicha(todos, hoy, chkTerminados.Checked);
            // Counts the packs that are hidden while finished ones are excluded. For example, 5
            // packs with finished ones and 3 without gives 2, which is shown in the check box
            // text.
            int ocultos = BonosService.OrdenarParaFicha(todos, hoy, true).Count
                        - BonosService.OrdenarParaFicha(todos, hoy, false).Count;
            // Counts only Activo packs, taken from all packs regardless of the check box.
            List<Bono> activos = todos.Where(b => b.EstadoA(hoy) == EstadoBono.Activo).ToList();
            var avisos = BonosService.CalcularAvisos(todos, hoy, diasAviso, saldoAviso);

            // For example, two active packs with balances 3 and 4 give "2 activo(s) · 7 sesión(es)
            // disponibles", followed by the alert summary when there are alerts.
            lblResumen.Text = activos.Count == 0
                ? T("BonosFicha_SinActivos", "Sin bonos activos")
                : string.Format(T("BonosFicha_Resumen", "{0} activo(s) · {1} sesión(es) disponibles"), activos.Count, activos.Sum(b => b.Saldo))
                + (avisos.Hay ? " · " + avisos.Resumen : "");
            lblResumen.ForeColor = avisos.Hay ? ColAmbar : ColSuave;
            chkTerminados.Text = string.Format(T("BonosFicha_VerTerminadosN", "Ver también los terminados ({0})"), ocultos);
            // Stays enabled while checked even if nothing is hidden, so the user can always clear
            // it.
            chkTerminados.Enabled = ocultos > 0 || chkTerminados.Checked;

            // Se conserva la posición del scroll al repintar.
            Point scroll = pnlLista.AutoScrollPosition;
            pnlLista.SuspendLayout();
            foreach (Control vieja in pnlLista.Controls.Cast<Control>().ToList())
            {
                pnlLista.Controls.Remove(vieja);
                // lblVacio is kept for reuse; every other old row is disposed.
                if (!ReferenceEquals(vieja, lblVacio)) vieja.Dispose();
            }
            // Acoplados en DockStyle.Top el último añadido queda arriba: insertar de
            // abajo arriba deja la lista como la ordena el servicio.
            for (int i = listado.Count - 1; i >= 0; i--)
            {
                FilaBono fila = new FilaBono(listado[i], hoy, diasAviso, saldoAviso, _tips);
                // A fresh local per iteration, so each row's handlers act on their own pack;
                // capturing i instead would leave every handler with -1.
                Bono b = listado[i];
                fila.Descontar += () => Diferir(() => Descontar(b));
                // The collect flow receives RecargarDiferido as its callback, so the list
                // refreshes once it finishes.
                fila.FacturarCobrar += () => Diferir(() => { ucBonos.FacturarYCobrar(this, b.Id, _svc, RecargarDiferido); });
                // The row passes a value that is forwarded as the extracto argument of the print
                // call.
                fila.Imprimir += extracto => Diferir(() => ucBonos.Imprimir(this, b.Id, extracto));
                fila.VerSesiones += () => Diferir(() => VerSesiones(b));
                fila.DevolverUltima += () => Diferir(() => DevolverUltima(b));
                fila.Anular += () => Diferir(() => AnularBono(b));
                fila.Eliminar += () => Diferir(() => EliminarBono(b));
                pnlLista.Controls.Add(fila);
            }
            if (listado.Count == 0)
            {
                // With no packs at all, the text invites a sale only when cards exist. When packs
                // exist but all are hidden, it points to the check box instead.
                lblVacio.Text = todos.Count == 0
                    ? T("BonosFicha_Vacio", "Este cliente todavía no tiene bonos.") + (flpTipos.Controls.Count > 0 ? " " + T("BonosFicha_VacioVender", "Véndale uno con las tarjetas de arriba.") : "")
                    : T("BonosFicha_SinVigentes", "No tiene bonos vigentes. Marque «Ver también los terminados» para ver los anteriores.");
                lblVacio.Visible = true;
                pnlLista.Controls.Add(lblVacio);
            }
            pnlLista.ResumeLayout(true);
            pnlLista.AutoScrollPosition = new Point(-scroll.X, -scroll.Y);
        }

        /// <summary>
        /// Owner for the dialogs: the containing form, or the control itself while it is not yet on
        /// a form.
        /// </summary>
        private IWin32Window Dueno => (IWin32Window?)FindForm() ?? this;

        // ---- Acciones de un bono -----------------------------------------------------

        private void Vender(TipoBono tipo, bool cortesia)
        {
            if (!_clienteId.HasValue) return;
            try
            {
                // A false result means nothing was done, so there is no message and no reload. A
                // true result with an error shows a warning instead of success but still reloads.
                // The card's type id is passed as the preselected type.
                if (!ucBonos.ElegirVenta(Dueno, _clienteId, cortesia, _svc, out string? error, tipo.Id)) return;
                if (error is not null) Avisos.Aviso(this, error);
                else Avisos.Exito(this, string.Format(cortesia
                    ? T("BonosFicha_RegaladoOk", "Bono «{0}» dado de cortesía.")
                    : T("BonosFicha_VendidoOk", "Bono «{0}» vendido."), tipo.Nombre));
                RecargarDiferido();
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private void Descontar(Bono b)
        {
            // A null result cancels. An empty note still deducts the session.
            string? notas = UiKit.PedirTexto(Dueno, T("BonosFicha_DescontarTitulo", "Descontar sesión"),
                string.Format(T("BonosFicha_DescontarPregunta", "Bono «{0}»: quedan {1}. Nota (opcional):"), b.Nombre, b.Saldo));
            if (notas is null) return;
            try
            {
                // Passes DateTime.Now with its time part, which is what DevolverUltima sorts on to
                // find the latest session.
                _svc.Consumir(b.Id, cuando: DateTime.Now, notas: notas);
                string msg = string.Format(T("BonosFicha_DescontadoOk", "Sesión descontada de «{0}»."), b.Nombre);
                // Asked after the deduction so the alert reflects the new balance.
                string? aviso = _svc.AvisoTrasConsumo(b.Id);
                if (aviso is null) Avisos.Exito(this, msg);
                else Avisos.Aviso(this, msg + " " + aviso); // el descuento se hizo: la alerta no se tapa
                RecargarDiferido();
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private void DevolverUltima(Bono b)
        {
            try
            {
                // Takes the latest session that is not voided, with ties on FechaHora broken by
                // the higher Id. For example, two sessions at the same time with ids 8 and 9 yield
                // 9.
                BonoConsumo? ultima = _svc.Consumos(b.Id).Where(c => !c.Anulado)
                    .OrderByDescending(c => c.FechaHora).ThenByDescending(c => c.Id).FirstOrDefault();
                if (ultima is null) { Avisos.Info(this, T("BonosFicha_SinSesiones", "Este bono no tiene sesiones descontadas.")); return; }
                // The {1:g} format shows the session's date and time in the general short pattern.
                if (!UiKit.Confirmar(Dueno, string.Format(T("BonosFicha_DevolverPregunta", "¿Devolver al bono «{0}» la sesión del {1:g}?"), b.Nombre, ultima.FechaHora))) return;
                // Returns the session by voiding its consumption record rather than deleting it.
                _svc.AnularConsumo(ultima.Id);
                Avisos.Exito(this, T("BonosFicha_DevueltaOk", "Sesión devuelta al bono."));
                RecargarDiferido();
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private void AnularBono(Bono b)
        {
            string? motivo = UiKit.PedirTexto(Dueno, T("BonosFicha_AnularTitulo", "Anular bono"),
                string.Format(T("BonosFicha_AnularPregunta", "Motivo de la anulación de «{0}»:"), b.Nombre));
            // Cancelling or entering a blank reason aborts; unlike a deducted session's note, a
            // reason is required here.
            if (string.IsNullOrWhiteSpace(motivo)) return;
            try
            {
                _svc.Anular(b.Id, motivo);
                Avisos.Exito(this, string.Format(T("BonosFicha_AnuladoOk", "Bono «{0}» anulado."), b.Nombre));
                RecargarDiferido();
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private void EliminarBono(Bono b)
        {
            // The confirmation warns of the conditions for deletion; any exception the service
            // raises is shown through UiKit.Error.
            if (!UiKit.Confirmar(Dueno, string.Format(T("BonosFicha_EliminarPregunta", "¿Eliminar «{0}»? Solo es posible si no tiene factura ni consumos."), b.Nombre))) return;
            try
            {
                _svc.Eliminar(b.Id);
                Avisos.Exito(this, string.Format(T("BonosFicha_EliminadoOk", "Bono «{0}» eliminado."), b.Nombre));
                RecargarDiferido();
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        /// <summary>
        /// Builds the modal on each call. The using declaration disposes it once ShowDialog
        /// returns.
        /// </summary>
        private void VerSesiones(Bono b)
        {
            using Form f = new Form
            {
                Text = string.Format(T("BonosFicha_SesionesTitulo", "Sesiones descontadas de «{0}»"), b.Nombre), StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.Sizable, MinimizeBox = false, MaximizeBox = false,
                ShowInTaskbar = false, ClientSize = new Size(620, 340), MinimumSize = new Size(460, 260),
                Font = FNormal
            };
            DataGridView dg = UiKit.Rejilla(true);
            // Columns bind to BonoConsumo members by name, including display-only ones such as
            // OrigenMostrar and EstadoMostrar.
            dg.Columns.Add(UiKit.Col("FechaHora", T("BonosFicha_ColFecha", "Fecha y hora"), 130, "g"));
            dg.Columns.Add(UiKit.Col("OrigenMostrar", T("BonosFicha_ColOrigen", "Origen"), 80));
            dg.Columns.Add(UiKit.Col("Notas", T("BonosFicha_ColNotas", "Notas"), 200, rellenar: true));
            dg.Columns.Add(UiKit.Col("Usuario", T("BonosFicha_ColUsuario", "Usuario"), 90));
            dg.Columns.Add(UiKit.Col("EstadoMostrar", T("BonosFicha_ColEstado", "Estado"), 90));
            // Greys out voided sessions. The index check skips header rows, which use negative
            // indices.
            dg.RowPrePaint += (s, e) =>
            {
                if (e.RowIndex >= 0 && dg.Rows[e.RowIndex].DataBoundItem is BonoConsumo c)
                    dg.Rows[e.RowIndex].DefaultCellStyle.ForeColor = c.Anulado ? ColGris : ColTexto;
            };
            Panel pie = new Panel { Dock = DockStyle.Bottom, Height = 44 };
            Button btnDevolver = new Button { Text = T("BonosFicha_DevolverSesion", "Devolver sesión"), Width = 130, Height = 28, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            Button btnCerrar = new Button { Text = T("Texto_Cerrar", "Cerrar"), Width = 90, Height = 28, DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            pie.Controls.Add(btnDevolver);
            pie.Controls.Add(btnCerrar);
            // Cerrar sits 102 px from the right edge (90 px wide plus a 12 px margin), and
            // Devolver sits 138 px left of it (130 px wide plus an 8 px gap).
            pie.Resize += (s, e) => { btnCerrar.Location = new Point(pie.Width - 102, 8); btnDevolver.Location = new Point(btnCerrar.Left - 138, 8); };
            f.Controls.Add(dg);
            f.Controls.Add(pie);
            // Escape triggers the Cancel button, which closes the dialog.
            f.CancelButton = btnCerrar;
            // A local function that shadows the Cargar method. It rebinds the grid from the
            // service and enables the button whenever any row exists; voided rows count too, which
            // is why the click handler checks Anulado.
            void Cargar() { dg.DataSource = _svc.Consumos(b.Id); btnDevolver.Enabled = dg.Rows.Count > 0; }
            btnDevolver.Click += (s, e) =>
            {
                if (dg.CurrentRow?.DataBoundItem is not BonoConsumo c || c.Anulado)
                {
                    Avisos.Info(f, T("BonosFicha_EligeSesion", "Elija una sesión descontada (no anulada).")); return;
                }
                if (!UiKit.Confirmar(f, string.Format(T("BonosFicha_DevolverPregunta", "¿Devolver al bono «{0}» la sesión del {1:g}?"), b.Nombre, c.FechaHora))) return;
                // Refreshes only this grid; the pack list behind the dialog is not reloaded from
                // here.
                try { _svc.AnularConsumo(c.Id); Avisos.Exito(f, T("BonosFicha_DevueltaOk", "Sesión devuelta al bono.")); Cargar(); } catch (Exception ex) { UiKit.Error(f, ex); }
            };
            Cargar();
            f.ShowDialog(Dueno);
        }

        // ---- Fábricas de tarjetas y controles visuales -------------------------------

        internal static IconButton BotonPrimario(string texto, IconChar icono, int ancho)
        {
            // Primary style: accent fill, white text and icon, no border, darker fill on hover and
            // press.
            IconButton b = BotonBase(texto, icono, ancho);
            b.BackColor = ColAcento; b.ForeColor = Color.White; b.IconColor = Color.White;
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = ColAcentoOscuro;
            b.FlatAppearance.MouseDownBackColor = ColAcentoOscuro;
            return b;
        }

        internal static IconButton BotonSecundario(string texto, IconChar icono, int ancho)
        {
            // Secondary style: white fill, 1 px grey border, muted icon.
            IconButton b = BotonBase(texto, icono, ancho);
            b.BackColor = Color.White; b.ForeColor = ColTexto; b.IconColor = ColSuave;
            b.FlatAppearance.BorderSize = 1; b.FlatAppearance.BorderColor = ColBorde;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(244, 246, 249);
            b.FlatAppearance.MouseDownBackColor = Color.FromArgb(232, 236, 241);
            return b;
        }

        /// <summary>
        /// A leading space separates the icon from the text. Empty text leaves only the icon,
        /// centred as an overlay, and the height is always 28 px.
        /// </summary>
        private static IconButton BotonBase(string texto, IconChar icono, int ancho)
        {
            IconButton b = new IconButton
            {
                Text = string.IsNullOrEmpty(texto) ? "" : " " + texto, IconChar = icono,
                IconSize = 15, FlatStyle = FlatStyle.Flat, Font = FNormal,
                Size = new Size(ancho, 28), Cursor = Cursors.Hand,
                TextImageRelation = string.IsNullOrEmpty(texto) ? TextImageRelation.Overlay : TextImageRelation.ImageBeforeText,
                ImageAlign = ContentAlignment.MiddleCenter, TextAlign = ContentAlignment.MiddleCenter,
                UseVisualStyleBackColor = false
            };
            return b;
        }

        /// <summary>
        /// Returns a closed path with four quarter-circle corners; the caller owns it and must
        /// dispose it. When the rectangle is not larger than the diameter in both directions, a
        /// plain rectangle is returned. For example, radio 6 gives dia 12, so a rectangle 10 px
        /// wide stays square-cornered.
        /// </summary>
        internal static GraphicsPath Redondeado(Rectangle r, int radio)
        {
            int dia = radio * 2;
            GraphicsPath path = new GraphicsPath();
            if (r.Width <= dia || r.Height <= dia)
            {
                path.AddRectangle(r);
                return path;
            }
            // Corners run clockwise from the top left, with start angles 180, 270, 0 and 90, each
            // sweeping 90 degrees. The figure joins consecutive arcs with straight edges, and
            // CloseFigure closes the last side.
            path.AddArc(r.X, r.Y, dia, dia, 180, 90);
            path.AddArc(r.Right - dia, r.Y, dia, dia, 270, 90);
            path.AddArc(r.Right - dia, r.Bottom - dia, dia, dia, 0, 90);
            path.AddArc(r.X, r.Bottom - dia, dia, dia, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Pending-invoice packs show amber, packs without an invoice show red, and every state
        /// other than the three listed falls back to grey.
        /// </summary>
        internal static Color ColorEstado(EstadoBono e) => e switch
        {
            EstadoBono.Activo => ColVerde,
            EstadoBono.PendienteFactura => ColAmbar,
            EstadoBono.SinFactura => ColRojo,
            _ => ColGris
        };

        /// <summary>Aclara un color para fondos tenues.</summary>
        internal static Color Tenue(Color c, double cantidad = 0.88) =>
            Color.FromArgb((int)(c.R + (255 - c.R) * cantidad), (int)(c.G + (255 - c.G) * cantidad), (int)(c.B + (255 - c.B) * cantidad));
    }
}

/*
 * Lists a saved member's access cards and lets staff assign, label, revoke and reactivate them,
 * with a footer showing the reader state. Every action goes through TarjetasAccesoService, and
 * none of them reloads the grid itself. Reloads come from the service's static Cambiado event,
 * which, like GestorAcceso.EstadoCambiado for the footer, is moved onto the control's thread with
 * BeginInvoke and unsubscribed when the control is disposed. Cargar must receive a valid member id
 * before any button acts.
 */
namespace Zalvolin.Views
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using Zalvolin.Infrastructure;
    using Zalvolin.Models;
    using Zalvolin.Services;

    /// <summary>
    /// Pestaña «Tarjetas de acceso» del cliente: asignar (leyendo la tarjeta en el lector RFID),
    /// etiquetar y dar de baja. Al añadir una tarjeta se activa el lector por sí solo.
    /// </summary>
    public class ucTarjetasCliente : UserControl
    {
        /// <summary>
        /// Looks up the localized text for a key and falls back to the given Spanish default.
        /// </summary>
        static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

        private readonly TarjetasAccesoService _svc = new TarjetasAccesoService();
        private readonly DataGridView dg;
        private readonly Label lblSinGuardar, lblLector;
        private readonly Panel pnlContenido;
        private readonly CheckBox chkBajas;
        /// <summary>
        /// The handlers are kept in fields so the same delegate instances can be removed on
        /// Disposed, since a static event would otherwise keep referencing this control.
        /// </summary>
        private readonly Action? _alCambiar;
        private readonly Action<string>? _alCambiarLector;
        /// <summary>
        /// Null while no saved member is shown. Anadir checks it, and the other actions depend on a
        /// selected row.
        /// </summary>
        private int? _clienteId;

        public ucTarjetasCliente()
        {
            Dock = DockStyle.Fill;
            lblSinGuardar = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Visible = false,
                ForeColor = SystemColors.GrayText, Text = T("Tarjetas_GuardeCliente", "Guarde el cliente para asignarle tarjetas.")
            };
            pnlContenido = new Panel { Dock = DockStyle.Fill };

            var barra = UiKit.BarraHerramientas();
            var btnAnadir = UiKit.BotonBarra(barra, FontAwesome.Sharp.IconChar.IdCard, T("Tarjetas_Anadir", "Añadir tarjeta…"), (s, e) => Anadir(), 140);
            var btnEtiqueta = UiKit.BotonBarra(barra, FontAwesome.Sharp.IconChar.Pen, T("Tarjetas_Etiqueta", "Etiqueta…"), (s, e) => CambiarEtiqueta(), 110);
            var btnBaja = UiKit.BotonBarra(barra, FontAwesome.Sharp.IconChar.Ban, T("Tarjetas_DarDeBaja", "Dar de baja"), (s, e) => DarDeBaja(), 120);
            var btnReactivar = UiKit.BotonBarra(barra, FontAwesome.Sharp.IconChar.RotateLeft, T("Tarjetas_Reactivar", "Reactivar"), (s, e) => Reactivar(), 120);
            // Checked by default, so revoked cards are listed too. Toggling it reloads the current
            // member.
            chkBajas = new CheckBox { Text = T("Tarjetas_VerBajas", "Ver también las dadas de baja"), AutoSize = true, ForeColor = Color.White, Checked = true };
            barra.Controls.Add(chkBajas);
            chkBajas.CheckedChanged += (s, e) => Cargar(_clienteId);
            PermisosUi.Aplicar(btnAnadir, "tarjetas.gestionar");
            PermisosUi.Aplicar(btnEtiqueta, "tarjetas.gestionar");
            PermisosUi.Aplicar(btnBaja, "tarjetas.gestionar");
            PermisosUi.Aplicar(btnReactivar, "tarjetas.gestionar");

            dg = UiKit.Rejilla(true);
            dg.Columns.Add(UiKit.Col("Etiqueta", T("Tarjetas_ColEtiqueta", "Etiqueta"), 180));
            dg.Columns.Add(UiKit.Col("Codigo", T("Tarjetas_ColCodigo", "Código (UID)"), 160));
            dg.Columns.Add(UiKit.Col("Alta", T("Tarjetas_ColAlta", "Alta"), 90, "dd/MM/yyyy"));
            dg.Columns.Add(UiKit.Col("Estado", T("Tarjetas_ColEstado", "Estado"), 90));
            dg.Columns.Add(UiKit.Col("Baja", T("Tarjetas_ColBaja", "Baja"), 90, "dd/MM/yyyy"));
            dg.Columns.Add(UiKit.Col("MotivoBaja", T("Tarjetas_ColMotivo", "Motivo de la baja"), 200, null, false, false, true));
            // Greys out the cells of inactive cards as each cell is formatted.
            dg.CellFormatting += (s, e) =>
            {
                if (e.RowIndex >= 0 && dg.Rows[e.RowIndex].DataBoundItem is Zalvolin.Models.TarjetaAcceso t && !t.Activa)
                    e.CellStyle.ForeColor = SystemColors.GrayText;
            };
            // Double-clicking a data row edits the label of the current row. The header row (index
            // -1) is ignored.
            dg.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) CambiarEtiqueta(); };

            lblLector = new Label { Dock = DockStyle.Bottom, Height = 26, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0), ForeColor = SystemColors.GrayText };
            // The grid is added first, so it docks last and fills whatever the toolbar and the
            // bottom footer leave.
            pnlContenido.Controls.Add(dg);
            pnlContenido.Controls.Add(lblLector);
            pnlContenido.Controls.Add(barra);
            Controls.Add(pnlContenido);
            Controls.Add(lblSinGuardar);

            // BeginInvoke runs the reload on the control's thread, whatever thread raised the
            // event. BeginInvoke throws without a window handle, hence the handle and disposal
            // check.
            _alCambiar = () =>
            {
                if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => Cargar(_clienteId)));
            };
            // The event argument is ignored, because the footer reads the current state straight
            // from GestorAcceso.
            _alCambiarLector = e =>
            {
                if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(ActualizarLector));
            };
            TarjetasAccesoService.Cambiado += _alCambiar;
            GestorAcceso.EstadoCambiado += _alCambiarLector;
            Disposed += (s, e) =>
            {
                TarjetasAccesoService.Cambiado -= _alCambiar;
                GestorAcceso.EstadoCambiado -= _alCambiarLector;
            };
        }

        public void Cargar(int? clienteId)
        {
            // Zero or negative ids are treated like null. For example, Cargar(0) shows the notice
            // and leaves the grid as it was.
            _clienteId = clienteId == null || clienteId.Value <= 0 ? null : clienteId;
            lblSinGuardar.Visible = _clienteId == null;
            pnlContenido.Visible = _clienteId != null;
            if (_clienteId == null) return;
            // Lists the cards with or without the revoked ones, according to the checkbox.
            dg.DataSource = _svc.Listar(_clienteId.Value, chkBajas.Checked);
            ActualizarLector();
        }

        private void ActualizarLector()
        {
            // When the reader is off, the text also says that adding a card turns it on.
            lblLector.Text = T("Tarjetas_Lector", "Lector RFID") + ": " + (GestorAcceso.Activo
                ? GestorAcceso.Estado
                : T("Tarjetas_LectorOff", "desactivado (Control de accesos › Opciones). Al añadir una tarjeta se activa para leerla."));
        }

        /// <summary>
        /// Returns the card bound to the current row, or null when there is no current row.
        /// </summary>
        private TarjetaAcceso? Seleccionada() => dg.CurrentRow?.DataBoundItem as TarjetaAcceso;

        private void Anadir()
        {
            if (_clienteId == null || !PermisosUi.Exigir(this, "tarjetas.gestionar")) return;
            var datos = DialogoTarjeta.Pedir(this, _svc);
            // A null result from the dialog ends here. Otherwise both values go to Asignar as they
            // were returned.
            if (datos == null) return;
            try
            {
                var t = _svc.Asignar(_clienteId.Value, datos.Item1, datos.Item2);
                // The card is assigned even when the member is revoked. Only the message changes,
                // warning that access waits until the member is reactivated.
                if (_svc.ClienteActivo(_clienteId.Value))
                    Avisos.Exito(this, string.Format(T("Tarjetas_Asignada", "Tarjeta {0} asignada."), t.Codigo));
                else
                    Avisos.Aviso(this, string.Format(T("Tarjetas_AsignadaDeBaja", "Tarjeta {0} asignada, pero el cliente está de baja: no podrá entrar hasta que se reactive."), t.Codigo));
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private void CambiarEtiqueta()
        {
            var t = Seleccionada();
            // Without a selected row nothing happens, not even the permission prompt.
            if (t == null || !PermisosUi.Exigir(this, "tarjetas.gestionar")) return;
            var etiqueta = UiKit.PedirTexto(this, T("Tarjetas_EtiquetaTitulo", "Etiqueta de la tarjeta"),
                T("Tarjetas_EtiquetaPregunta", "Nombre para reconocerla (p. ej. «llavero azul»):"), t.Etiqueta ?? "");
            // A null answer stops here. An empty text is still passed to the service.
            if (etiqueta == null) return;
            try { _svc.CambiarEtiqueta(t.Id, etiqueta); }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private void Reactivar()
        {
            var t = Seleccionada();
            if (t == null || !PermisosUi.Exigir(this, "tarjetas.gestionar")) return;
            // The state is read from the loaded row, so an active card only gets a notice.
            if (t.Activa) { Avisos.Info(this, T("Tarjetas_YaActiva", "Esa tarjeta ya está activa.")); return; }
            // Asks for confirmation because the card will grant this member access again.
            if (!UiKit.Confirmar(this, string.Format(T("Tarjetas_ConfirmarReactivar", "¿Reactivar la tarjeta {0}? Volverá a dar acceso a este cliente."), t.Codigo))) return;
            try { _svc.Reactivar(t.Id); Avisos.Exito(this, T("Tarjetas_Reactivada", "Tarjeta reactivada.")); }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private void DarDeBaja()
        {
            var t = Seleccionada();
            if (t == null || !PermisosUi.Exigir(this, "tarjetas.gestionar")) return;
            // A card that is already revoked only gets a notice.
            if (!t.Activa) { Avisos.Info(this, T("Tarjetas_YaDeBaja", "Esa tarjeta ya está de baja.")); return; }
            var motivo = UiKit.PedirTexto(this, T("Tarjetas_BajaTitulo", "Dar de baja la tarjeta"),
                string.Format(T("Tarjetas_BajaPregunta", "Motivo de la baja de la tarjeta {0} (perdida, sustituida…):"), t.Codigo), "");
            // A null answer stops here. An empty reason is still accepted.
            if (motivo == null) return;
            try { _svc.DarDeBaja(t.Id, motivo); Avisos.Exito(this, T("Tarjetas_Baja", "Tarjeta dada de baja.")); }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }
    }
}

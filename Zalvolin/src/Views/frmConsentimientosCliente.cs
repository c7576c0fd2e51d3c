/*
 * Shows and edits one client's data-protection consents in three tabs: a status grid, a full
 * history grid and the guardian's details. Every action writes through the single RgpdService
 * instance, then calls Cargar to re-read the client and rebind every tab, then raises Cambiado so
 * the owner can refresh its own view. FormularioPdf asks the service for a form model, writes the
 * file and opens it. The status grid binds Fila wrappers, so its cells show ready-formatted text
 * while the colouring handler still reaches the raw situation. The constructor throws when the
 * client id does not exist, so callers must expect that exception.
 */
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Infrastructure;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Zalvolin.Views;

/// <summary>
/// Panel de protección de datos de un cliente: sus consentimientos (otorgado,
/// revocado, no autorizado, pendiente…), el formulario de recogida para firmar
/// y el historial completo. También recoge los datos del tutor si es menor.
/// </summary>
public class frmConsentimientosCliente : Form
{
    /// <summary>
    /// Fixed at construction; every load, registration, form and guardian save targets this client.
    /// </summary>
    private readonly int _clienteId;
    private readonly Label lblCliente;
    private readonly DataGridView dgEstado, dgHistorial;
    private readonly TextBox txtTutorNombre, txtTutorNif, txtTutorTelefono, txtTutorEmail;
    private readonly ComboBox cmbTutorRelacion;
    private readonly TabControl tabs;
    private readonly TabPage tabTutor;
    /// <summary>
    /// One service instance shared by all reads and writes of this form.
    /// </summary>
    private readonly RgpdService _svc = new();

    /// <summary>Avisa de que han cambiado los consentimientos o el tutor del cliente.</summary>
    public event Action Cambiado;

    // Idioma: los textos salen del idioma del programa.
    private static string T(string clave, string defecto)
        => IdiomaManager.GetTexto(clave, defecto);

    public frmConsentimientosCliente(int clienteId)
    {
        _clienteId = clienteId;
        // Throws before any control is built when GetById returns null; Cargar later re-reads the
        // client without a null check and relies on this earlier guard.
        Cliente c = ClienteRepository.GetById(clienteId)
            ?? throw new ReglaNegocioException("El cliente no existe.");
        Text = T("Rgpd_ConsentimientosTitulo", "Protección de datos") + " · "
             + (c.Nombre + " " + c.Apellidos).Trim();
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(900, 560);
        MinimumSize = new Size(700, 460);
        // The application font replaces the default only when FormBase.FuenteAplicacion is set.
        Font f = FormBase.FuenteAplicacion; if (f != null) Font = f;

        lblCliente = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 48,
            Padding = new Padding(8, 8, 8, 0) };

        tabs = new TabControl { Dock = DockStyle.Fill };
        TabPage tabEstado = new(T("Rgpd_TabEstado", "Consentimientos")) { Padding = new Padding(6) };
        TabPage tabHist = new(T("Rgpd_TabHistorial", "Historial")) { Padding = new Padding(6) };
        tabTutor = new TabPage(T("Rgpd_TabTutor", "Tutor (menores)")) { Padding = new Padding(10) };
        tabs.TabPages.AddRange(new[] { tabEstado, tabHist, tabTutor });

        // ── Estado: una fila por consentimiento ──
        dgEstado = UiKit.Rejilla(soloLectura: true);
        // The colouring handler finds the status column by the name "Estado", so the first
        // argument of these columns must stay in step with it.
        dgEstado.Columns.Add(UiKit.Col("Consentimiento", T("Rgpd_ColConsentimiento", "Consentimiento"), 280));
        dgEstado.Columns.Add(UiKit.Col("Estado", T("Rgpd_ColEstado", "Estado"), 170));
        dgEstado.Columns.Add(UiKit.Col("Fecha", T("Rgpd_ColFecha", "Fecha"), 85));
        dgEstado.Columns.Add(UiKit.Col("Version", T("Rgpd_ColVersion", "Versión"), 110));
        dgEstado.Columns.Add(UiKit.Col("Medio", T("Rgpd_ColMedio", "Medio"), 150, rellenar: true));
        dgEstado.Columns.Add(UiKit.Col("Pedido", T("Rgpd_ColPedido", "Lo pide el centro"), 90));
        dgEstado.Columns[0].MinimumWidth = 200;
        // The first column sizes itself to its contents but never narrower than 200 pixels.
        dgEstado.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
        dgEstado.CellFormatting += (s, e) =>
        {
            // Header cells (row index -1) and every column other than the status column keep their
            // default style.
            if (e.RowIndex < 0 || dgEstado.Columns[e.ColumnIndex].Name != "Estado") return;
            if (!(dgEstado.Rows[e.RowIndex].DataBoundItem is Fila fila)) return;
            // The first matching case wins: not applicable is gray, missing is crimson, an
            // outdated version is orange, granted is green, anything else is dim gray. A consent
            // granted on an outdated version therefore shows orange, because VersionAntigua is
            // tested before Estado.
            e.CellStyle.ForeColor =
                !fila.S.Aplica ? Color.Gray :
                fila.S.Falta ? Color.Crimson :
                fila.S.VersionAntigua ? Color.DarkOrange :
                fila.S.Estado == EstadoConsentimiento.Otorgado ? Color.SeaGreen :
                Color.DimGray;
        };
        // Double-clicking a data row opens the grant dialog for the current row; header
        // double-clicks (row -1) do nothing.
        dgEstado.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Registrar(true); };

        FlowLayoutPanel acc = UiKit.PanelFiltros(DockStyle.Bottom);
        UiKit.Fila(acc, new Button { Text = T("Rgpd_Otorgar", "Otorga…") })
            .Click += (s, e) => Registrar(true);
        UiKit.Fila(acc, new Button { Text = T("Rgpd_Revocar", "Revoca o no autoriza…") })
            .Click += (s, e) => Registrar(false);
        UiKit.Fila(acc, new Button { Text = T("Rgpd_FormularioPdf", "Formulario para firmar (PDF)") })
            .Click += (s, e) => FormularioPdf();

        tabEstado.Controls.Add(dgEstado);
        tabEstado.Controls.Add(acc);

        // ── Historial completo ──
        dgHistorial = UiKit.Rejilla(soloLectura: true);
        // The history grid is bound straight to what Historial returns; only its date column gets
        // a format string.
        dgHistorial.Columns.Add(UiKit.Col("Fecha", T("Rgpd_ColFecha", "Fecha"), 85, "dd/MM/yyyy"));
        dgHistorial.Columns.Add(UiKit.Col("TipoMostrar", T("Rgpd_ColConsentimiento", "Consentimiento"), 220));
        dgHistorial.Columns.Add(UiKit.Col("EstadoMostrar", T("Rgpd_ColEstado", "Estado"), 90));
        dgHistorial.Columns.Add(UiKit.Col("VersionMostrar", T("Rgpd_ColVersion", "Versión"), 65));
        dgHistorial.Columns.Add(UiKit.Col("MedioMostrar", T("Rgpd_ColMedio", "Medio"), 140));
        dgHistorial.Columns.Add(UiKit.Col("Firmante", T("Rgpd_ColFirmante", "Firmante"), 140));
        dgHistorial.Columns.Add(UiKit.Col("Usuario", T("Rgpd_ColUsuario", "Usuario"), 90));
        dgHistorial.Columns.Add(UiKit.Col("Notas", T("Rgpd_ColNotas", "Notas"), 150, rellenar: true));
        tabHist.Controls.Add(dgHistorial);

        // ── Tutor ──
        TableLayoutPanel tabla = new()
        {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2
        };
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 340));
        // Each call appends a label and then a text box, filling one row of the two-column table,
        // so the order of the calls sets the order of the fields on screen.
        TextBox Campo(string etiqueta)
        {
            tabla.Controls.Add(new Label { Text = etiqueta, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 12, 6) });
            TextBox t = new() { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 3) };
            tabla.Controls.Add(t);
            return t;
        }
        txtTutorNombre = Campo(T("Rgpd_TutorNombre", "Nombre y apellidos"));
        txtTutorNif = Campo(T("Rgpd_TutorNif", "NIF"));
        // The relationship is built by hand because it is a ComboBox; its default style is
        // editable, so text outside the four items can be typed and is saved as typed.
        tabla.Controls.Add(new Label { Text = T("Rgpd_TutorRelacion", "Relación"), AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 12, 6) });
        cmbTutorRelacion = new ComboBox { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 3) };
        cmbTutorRelacion.Items.AddRange(new object[] { "madre", "padre", "tutor legal", "tutora legal" });
        tabla.Controls.Add(cmbTutorRelacion);
        txtTutorTelefono = Campo(T("Rgpd_TutorTelefono", "Teléfono"));
        txtTutorEmail = Campo(T("Rgpd_TutorEmail", "Email"));
        Label aviso = new()
        {
            Dock = DockStyle.Top, AutoSize = false, Height = 56, ForeColor = Color.DimGray,
            Padding = new Padding(0, 0, 0, 8),
            Text = T("Rgpd_TutorAyuda", "Con menores de 14 años, el consentimiento lo da su padre, madre o tutor legal (art. 7 LOPDGDD). Sus datos salen en el formulario y quedan como firmante de los consentimientos que se registren mientras el socio sea menor.")
        };
        FlowLayoutPanel accTut = UiKit.PanelFiltros(DockStyle.Top);
        UiKit.Fila(accTut, new Button { Text = T("Rgpd_TutorGuardar", "Guardar tutor") })
            .Click += (s, e) => GuardarTutor(false);
        UiKit.Fila(accTut, new Button { Text = T("Rgpd_TutorQuitar", "Quitar tutor") })
            .Click += (s, e) => GuardarTutor(true);
        // Top-docked controls are docked in reverse order of adding, so the help label, added
        // last, sits at the very top, the table below it and the buttons under the table.
        tabTutor.Controls.Add(accTut);
        tabTutor.Controls.Add(tabla);
        tabTutor.Controls.Add(aviso);

        // ── Pie: solo cerrar ──
        Panel pie = new() { Dock = DockStyle.Bottom, Height = 44 };
        Button cerrar = new()
        {
            Text = T("Cerrar", "Cerrar"), DialogResult = DialogResult.Cancel,
            AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        pie.Controls.Add(cerrar);
        // The close button is repositioned on every layout pass, 10 pixels from the footer's right
        // edge.
        pie.Layout += (s, e) => cerrar.Location = new Point(pie.ClientSize.Width - cerrar.Width - 10, 8);
        // Esc or the close button ends the dialog with Cancel; no button returns OK.
        CancelButton = cerrar;

        // The Fill control is added first so it is docked last and takes only the space left by
        // the top label, the bottom notice and the footer.
        Controls.Add(tabs);
        Controls.Add(lblCliente);
        Controls.Add(KitRgpdUi.EtiquetaAviso(DockStyle.Bottom));
        Controls.Add(pie);

        // Runs after every control exists, because Cargar writes into all of them.
        Cargar();
    }

    /// <summary>
    /// Re-reads the client and replaces everything shown; called at construction and after every
    /// successful change.
    /// </summary>
    private void Cargar()
    {
        Cliente c = ClienteRepository.GetById(_clienteId);
        DateTime hoy = DateTime.Today;
        // Without a birth date the age part becomes a translated note.
        string edad = c.FechaNacimiento.HasValue
            ? RgpdTextos.Edad(c.FechaNacimiento.Value, hoy) + " años"
            : T("Rgpd_SinNacimiento", "sin fecha de nacimiento");
        // The minor flag drives the orange label colour, the "MENOR DE EDAD" tag and the warning
        // mark on the guardian tab.
        bool menor = RgpdTextos.EsMenor(c.FechaNacimiento, hoy);
        lblCliente.Text = (c.Nombre + " " + c.Apellidos).Trim()
            + (string.IsNullOrWhiteSpace(c.Nif) ? "" : " · " + c.Nif)
            + " · " + edad + (menor ? " · " + T("Rgpd_EsMenor", "MENOR DE EDAD") : "")
            + (RgpdTextos.NecesitaTutorParaConsentir(c.FechaNacimiento, hoy)
                ? Environment.NewLine + T("Rgpd_Menor14", "Menor de 14 años: consiente su padre, madre o tutor (pestaña Tutor).") : "");
        lblCliente.ForeColor = menor ? Color.FromArgb(160, 80, 0) : SystemColors.ControlText;

        // Each situation is wrapped in a Fila so the grid binds its formatted properties.
        dgEstado.DataSource = _svc.Situacion(_clienteId).Select(s => new Fila { S = s }).ToList();
        dgHistorial.DataSource = _svc.Historial(_clienteId);

        // A null guardian clears every box.
        TutorCliente tut = _svc.Tutor(_clienteId);
        txtTutorNombre.Text = tut?.Nombre ?? "";
        txtTutorNif.Text = tut?.Nif ?? "";
        cmbTutorRelacion.Text = tut?.Relacion ?? "";
        txtTutorTelefono.Text = tut?.Telefono ?? "";
        txtTutorEmail.Text = tut?.Email ?? "";
        // The tab title is rebuilt on every load, so the warning mark disappears once a guardian
        // is saved for a minor.
        tabTutor.Text = T("Rgpd_TabTutor", "Tutor (menores)") + (menor && tut == null ? " ⚠" : "");
    }

    /// <summary>
    /// Null when there is no current row or the row is not bound to a Fila.
    /// </summary>
    private SituacionConsentimiento Seleccionada()
        => (dgEstado.CurrentRow?.DataBoundItem as Fila)?.S;

    /// <summary>Registra un otorgamiento o una revocación para el consentimiento elegido.</summary>
    private void Registrar(bool otorgar)
    {
        try
        {
            SituacionConsentimiento s = Seleccionada();
            if (s == null)
            {
                Avisos.Info(this, T("Rgpd_ElijaConsentimiento", "Elija un consentimiento de la lista."));
                return;
            }
            // A consent that does not apply to this client is refused with a notice instead of
            // opening the dialog.
            if (!s.Aplica)
            {
                Avisos.Info(this, T("Rgpd_NoAplica", "Este consentimiento solo se aplica a los menores de edad."));
                return;
            }
            // The dialog shows the text and version the service produces for this client and
            // consent type; the centre data is null when the configuration yields none.
            TextoRgpd txt = _svc.TextoConsentimiento(_clienteId, s.Tipo,
                ConfigManager.Cargar()?.datosCentro);
            using (frmRegistrarConsentimiento dlg = new(s.Nombre, txt.Texto, txt.Version, otorgar))
            {
                // Cancelling the dialog leaves without writing, reloading or raising Cambiado.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Everything stored, including whether it is a grant, is read back from the
                // dialog.
                _svc.Registrar(_clienteId, s.Tipo, dlg.Otorgado, dlg.Medio, dlg.Fecha, dlg.Notas);
            }
            // Reload first and notify after, so listeners react to data that is already saved.
            Cargar();
            Cambiado?.Invoke();
            Avisos.Exito(this, (otorgar
                ? T("Rgpd_Otorgado", "Consentimiento registrado:")
                : T("Rgpd_Revocado", "Revocación registrada:")) + " " + s.Nombre + ".");
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void FormularioPdf()
    {
        try
        {
            DatosCentro centro = ConfigManager.Cargar()?.datosCentro;
            FormularioConsentimiento f = _svc.Formulario(_clienteId, centro);
            // Confirmation is asked only for a minor without a guardian; declining stops before
            // any file is written.
            if (f.Menor && f.Tutor == null &&
                !UiKit.Confirmar(this, T("Rgpd_FormularioSinTutor",
                "El socio es menor y no tiene los datos del tutor: el formulario saldrá con esos huecos en blanco para rellenar a mano. ¿Generarlo igualmente?")))
                return;
            // The generated file's path is used both to open it and for the success notice.
            string ruta = ImpresionRgpd.GenerarFormulario(f, centro);
            ImpresionFacturas.Abrir(ruta);
            Avisos.ExitoArchivo(this,
                T("Rgpd_FormularioGenerado", "Formulario de consentimiento generado: imprímalo para que lo firme y regístrelo después aquí."), ruta);
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void GuardarTutor(bool quitar)
    {
        try
        {
            // Removal asks for confirmation first; saving does not.
            if (quitar && !UiKit.Confirmar(this, T("Rgpd_TutorConfirmarQuitar", "¿Quitar los datos del tutor? Los consentimientos ya registrados conservan quién los firmó.")))
                return;
            // On removal only Nombre is sent empty; NIF, relationship, phone and email still carry
            // whatever the boxes hold.
            _svc.GuardarTutor(new TutorCliente
            {
                ClienteId = _clienteId,
                Nombre = quitar ? "" : txtTutorNombre.Text,
                Nif = txtTutorNif.Text,
                Relacion = cmbTutorRelacion.Text,
                Telefono = txtTutorTelefono.Text,
                Email = txtTutorEmail.Text
            });
            // Reloading replaces the boxes with what was actually stored.
            Cargar();
            Cambiado?.Invoke();
            Avisos.Exito(this, quitar ? T("Rgpd_TutorQuitado", "Datos del tutor quitados.") : T("Rgpd_TutorGuardado", "Datos del tutor guardados."));
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    /// <summary>Lleva a la pestaña del tutor.</summary>
    public void IrATutor() => tabs.SelectedTab = tabTutor;

    /// <summary>Fila del estado de consentimientos con los valores ya presentados.</summary>
    private sealed class Fila
    {
        /// <summary>
        /// Raw situation, read by the colouring handler and by Seleccionada; the other properties
        /// only format it.
        /// </summary>
        public SituacionConsentimiento S;
        public string Consentimiento => S.Nombre;
        public string Estado => S.EstadoTexto;
        public string Fecha => S.Fecha?.ToString("dd/MM/yyyy") ?? "";
        /// <summary>
        /// Version 2 with current version 3 gives "v2 (vigente v3)"; equal versions give "v2"; no
        /// version gives an empty cell.
        /// </summary>
        public string Version => S.Version.HasValue
            ? $"v{S.Version}" + (S.Version < S.VersionVigente ? $" (vigente v{S.VersionVigente})" : "")
            : "";
        /// <summary>
        /// The medium's name, followed by the signer after " · firma " when a signer is recorded.
        /// </summary>
        public string Medio => MedioConsentimiento.Nombre(S.Medio) +
            (string.IsNullOrEmpty(S.Firmante) ? "" : " · firma " + S.Firmante);
        public string Pedido => S.Pedido ? "Sí" : "No";
    }
}

/*
 * Shows one member's front-desk record (name, account status, presence, photo, today's
 * appointments and usable passes) and lets staff act on it. Mostrar reuses an open window and
 * calls Cargar, which stores the client id in _clienteId and refills every label and grid. Each
 * action (Registrar, MarcarCita, Descontar) checks the stored id and a permission, calls a
 * service, reports the outcome and then calls Cargar again so the screen shows the change. Buttons
 * are gated by permission keys when built and again on click. License flags hide the appointment
 * and pass panels, and Cargar only fills grids whose panel is visible.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Services;
using Zalvolin.Models;
using Zalvolin.Controls;
using Zalvolin.Infrastructure;

namespace Zalvolin.Views;

/// <summary>
/// Recepción: la ficha de quien acaba de pasar por el lector, con sus bonos y sus
/// citas del día, para registrar la entrada, descontar una sesión o abrir la puerta.
/// Atiende a una sola persona.
/// </summary>
public class frmRecepcion : FormBase
{
    /// <summary>
    /// Every visible string goes through this lookup, with the text written here passed as the
    /// default.
    /// </summary>
    static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    /// <summary>
    /// The three services live as long as the form and are shared by loading and by every action.
    /// </summary>
    private readonly AccesosService _acc = new(null, null, null, null);
    private readonly ReservasService _citas = new(null);
    private readonly BonosService _bonos = new(null, null);
    /// <summary>
    /// Stays null until Cargar runs, and every action returns early while it is null.
    /// </summary>
    private int? _clienteId;

    private readonly PictureBox picFoto;
    private readonly Label lblNombre, lblEstado, lblPresencia, lblPie;
    private readonly Button btnEntrada, btnSalida, btnFicha, btnPuerta;
    private readonly DataGridView dgCitas, dgBonos;
    private readonly Button btnAsistio, btnFalto, btnDescontar;
    private readonly Panel pnlCitas, pnlBonos;

    /// <summary>El cliente que está ahora en la ficha.</summary>
    public int? ClienteId => _clienteId;

    public frmRecepcion()
    {
        Text = T("Recepcion_Titulo", "Recepción");
        Size = new Size(780, 680);
        MinimumSize = new Size(640, 560);
        Font = new Font("Segoe UI", 10F);

        // La cabecera: la foto a la izquierda y, al lado, el nombre, el estado y los
        // botones del día (entrada, salida, ficha, la puerta).
        var cab = new Panel { Dock = DockStyle.Top, Height = 150, Padding = new Padding(12) };
        picFoto = new PictureBox
        {
            Dock = DockStyle.Left, Width = 110, SizeMode = PictureBoxSizeMode.Zoom,
            BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White
        };
        var info = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 0, 0, 0) };
        lblNombre = new Label { Dock = DockStyle.Top, Height = 40, Font = new Font("Segoe UI Semibold", 17F), AutoEllipsis = true };
        lblEstado = new Label { Dock = DockStyle.Top, Height = 26, Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
        lblPresencia = new Label { Dock = DockStyle.Top, Height = 24, ForeColor = SystemColors.GrayText };
        var acc = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.LeftToRight };
        btnEntrada = Boton(acc, T("Recepcion_Entrada", "Registrar entrada"), (_, _) => Registrar(true), 150);
        btnSalida = Boton(acc, T("Recepcion_Salida", "Registrar salida"), (_, _) => Registrar(false), 140);
        // Does nothing until a client has been loaded.
        btnFicha = Boton(acc, T("Recepcion_Ficha", "Abrir ficha"),
            (_, _) => { if (_clienteId is { } c) frmCliente.AbrirFicha(c, frmCliente.PestanaFicha.General, null); }, 120);
        btnPuerta = Boton(acc, T("Apertura_Boton", "Abrir puerta…"), (_, _) => AperturaManualUi.Abrir(this, null), 130);
        // Docking lays out the last-added control first, so this order puts the name on top, then
        // the status, then the presence, with the buttons on the bottom edge; picFoto is added
        // after the Fill panel so it claims the left edge first.
        info.Controls.Add(acc);
        info.Controls.Add(lblPresencia);
        info.Controls.Add(lblEstado);
        info.Controls.Add(lblNombre);
        cab.Controls.Add(info);
        cab.Controls.Add(picFoto);

        // Las citas de hoy: con asistió/no vino para los que ya están.
        pnlCitas = new Panel { Dock = DockStyle.Top, Height = 190, Padding = new Padding(12, 6, 12, 0) };
        var accionesCitas = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40 };
        btnAsistio = Boton(accionesCitas, T("Recepcion_Asistio", "Asistió"), (_, _) => MarcarCita(EstadoReserva.Asistio), 120);
        btnFalto = Boton(accionesCitas, T("Recepcion_Falto", "No vino"), (_, _) => MarcarCita(EstadoReserva.Falto), 110);
        // Column names match FilaCita's property names, which is how the grid binds to the rows
        // Cargar supplies.
        dgCitas = UiKit.Rejilla(true);
        dgCitas.Columns.Add(UiKit.Col("Franja", T("Recepcion_ColHora", "Hora"), 110));
        dgCitas.Columns.Add(UiKit.Col("Actividad", T("Recepcion_ColActividad", "Actividad"), 200, null, false, false, true));
        dgCitas.Columns.Add(UiKit.Col("EstadoTexto", T("Recepcion_ColEstado", "Estado"), 110));
        pnlCitas.Controls.Add(dgCitas);
        pnlCitas.Controls.Add(accionesCitas);
        pnlCitas.Controls.Add(Titulo(T("Recepcion_CitasHoy", "Citas de hoy")));

        // Los bonos con sesiones.
        pnlBonos = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 6, 12, 0) };
        var accionesBonos = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40 };
        btnDescontar = Boton(accionesBonos, T("Recepcion_Descontar", "Descontar 1 sesión"), (_, _) => Descontar(), 180);
        dgBonos = UiKit.Rejilla(true);
        dgBonos.Columns.Add(UiKit.Col("Nombre", T("Recepcion_ColBono", "Bono"), 200, null, false, false, true));
        dgBonos.Columns.Add(UiKit.Col("ActividadTexto", T("Recepcion_ColActividad", "Actividad"), 150));
        dgBonos.Columns.Add(UiKit.Col("Saldo", T("Recepcion_ColSaldo", "Sesiones"), 80, null, true));
        dgBonos.Columns.Add(UiKit.Col("FechaCaducidad", T("Recepcion_ColCaduca", "Caduca"), 100, "dd/MM/yyyy"));
        pnlBonos.Controls.Add(dgBonos);
        pnlBonos.Controls.Add(accionesBonos);
        pnlBonos.Controls.Add(Titulo(T("Recepcion_Bonos", "Bonos con sesiones")));

        lblPie = new Label { Dock = DockStyle.Bottom, Height = 28, Padding = new Padding(12, 4, 0, 0), ForeColor = SystemColors.GrayText };

        // By the same docking rule, lblPie and the header take the bottom and top edges first,
        // pnlCitas sits under the header and pnlBonos fills what is left.
        Controls.Add(pnlBonos);
        Controls.Add(pnlCitas);
        Controls.Add(cab);
        Controls.Add(lblPie);

        // The same keys are checked again with Exigir inside each handler before any service call.
        PermisosUi.Aplicar(btnEntrada, "asistencia.usar");
        PermisosUi.Aplicar(btnSalida, "asistencia.usar");
        PermisosUi.Aplicar(btnPuerta, "asistencia.usar");
        PermisosUi.Aplicar(btnAsistio, "citas.gestionar");
        PermisosUi.Aplicar(btnFalto, "citas.gestionar");
        PermisosUi.Aplicar(btnDescontar, "bonos.gestionar");

        // Sin «reservas» en la licencia no hay citas que mostrar; sin «bonos» no hay
        // sesiones que descontar.
        pnlCitas.Visible = Zalvolin.Licencias.LicenciaService.Permite("reservas");
        // Visibility is fixed here once; Cargar reads it to decide whether to query appointments
        // and passes at all.
        pnlBonos.Visible = Zalvolin.Licencias.LicenciaService.Permite("bonos");
    }

    /// <summary>
    /// Builds a fixed-size button, wires its click and adds it to the flow panel; the caller keeps
    /// the returned button for the permission calls.
    /// </summary>
    private static Button Boton(FlowLayoutPanel padre, string texto, EventHandler click, int ancho)
    {
        var b = new Button { Text = texto, Width = ancho, Height = 34, AutoSize = false };
        b.Click += click;
        padre.Controls.Add(b);
        return b;
    }

    /// <summary>
    /// Docked to the top and added last in each panel, so it sits above the grid and its button
    /// row.
    /// </summary>
    private static Label Titulo(string texto) => new()
    {
        Text = texto, Dock = DockStyle.Top, Height = 28, Font = new Font("Segoe UI Semibold", 11F)
    };

    /// <summary>Abre (o reutiliza) la recepción para un cliente que acaba de pasar.</summary>
    public static frmRecepcion Mostrar(int clienteId)
    {
        // Reutiliza una recepción abierta en lugar de abrir otra ventana.
        var f = AbrirVentana<frmRecepcion>(null, null);
        // Loading happens before activation so the window comes forward already showing the new
        // client.
        f.Cargar(clienteId);
        f.Activate();
        return f;
    }

    /// <summary>Carga los datos del cliente en la pantalla.</summary>
    public void Cargar(int clienteId)
    {
        // Stored before the lookup, so the id is kept even when no record is found.
        _clienteId = clienteId;
        var f = _acc.Ficha(clienteId, null);
        // For a missing client the name label says so and the previous client's details, photo
        // and rows are cleared before returning.
        if (f == null)
        {
            lblNombre.Text = T("Recepcion_NoExiste", "El cliente no existe.");
            lblEstado.Text = "";
            lblPresencia.Text = "";
            CargarFoto(clienteId);
            dgCitas.DataSource = null;
            dgBonos.DataSource = null;
            Text = T("Recepcion_Titulo", "Recepción");
            return;
        }
        lblNombre.Text = f.NombreCompleto;
        lblEstado.Text = f.EstadoTexto ?? "";
        // Inactive always gives Firebrick; active and AlCorriente gives SeaGreen; any other
        // account state gives DarkOrange.
        lblEstado.ForeColor = !f.Activo ? Color.Firebrick
            : f.EstadoCuenta == EstadoCuentaSocio.AlCorriente ? Color.SeaGreen : Color.DarkOrange;
        // The prefix is added after the colour is set, giving "Cliente inactivo · <estado>", or a
        // trailing separator when EstadoTexto was null.
        if (!f.Activo)
            lblEstado.Text = T("Recepcion_DeBaja", "Cliente inactivo") + " · " + lblEstado.Text;
        // Blank parts are dropped, so with one part there is no separator and with none the label
        // is empty.
        lblPresencia.Text = string.Join(" · ", new[] { f.PresenciaTexto, f.UltimaEntradaTexto }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        CargarFoto(clienteId);

        // The option is read again on each load, so a change takes effect on the next card scan.
        bool soloEntrada = OpcionesAcceso.Cargar().SoloEntrada;
        btnSalida.Visible = !soloEntrada;

        // Lo que el cliente tiene para hoy y sus bonos: se rellenan cada vez que se
        // carga la ficha.
        if (pnlCitas.Visible)
        {
            // Today as both bounds limits the list to today's bookings, shown in start-time order.
            var hoy = DateTime.Today;
            dgCitas.DataSource = _citas.Reservas(hoy, hoy, clienteId, null, false)
                .OrderBy(c => c.HoraInicio)
                .Select(c => new FilaCita(c))
                .ToList();
        }
        if (pnlBonos.Visible)
        {
            dgBonos.DataSource = _bonos.Utilizables(clienteId, null, null)
                .Select(b => new FilaBono(b))
                .ToList();
        }
        lblPie.Text = T("Recepcion_Pie", "Pase otra tarjeta para cambiar de cliente.");
        Text = T("Recepcion_Titulo", "Recepción") + " · " + f.NombreCompleto;
    }

    /// <summary>La foto del socio, si guardó una; si no, el cuadro se queda en blanco.</summary>
    private void CargarFoto(int clienteId)
    {
        // The old image is detached before being disposed so the box never holds a disposed image.
        var anterior = picFoto.Image;
        picFoto.Image = null;
        anterior?.Dispose();
        try
        {
            // A null or empty array leaves the box blank.
            var bytes = _acc.Repositorio.Foto(clienteId);
            if (bytes is { Length: > 0 })
                picFoto.Image = Image.FromStream(new MemoryStream(bytes));
        }
        catch
        {
            // Una foto que no se abre no estorba al acceso: la pantalla sigue sin ella.
        }
    }

    /// <summary>Registra la entrada (o la salida) del cliente de la ficha.</summary>
    private void Registrar(bool entrada)
    {
        // The id is checked first so a click with no client loaded never triggers a permission
        // prompt.
        if (_clienteId is not { } id || !PermisosUi.Exigir(this, "asistencia.usar"))
            return;
        try
        {
            // Con SoloEntrada la entrada se registra sin indicar el sentido.
            string sentido = entrada
                ? (OpcionesAcceso.Cargar().SoloEntrada ? null : "entrada")
                : "salida";
            var r = _acc.ValidarYRegistrar(id, sentido, "Recepción", null, null);
            // After showing the result the record is reloaded so presence and status reflect the
            // new access.
            ResultadoAccesoUi.Mostrar(this, _acc, r);
            Cargar(id);
        }
        catch (Exception ex)
        {
            UiKit.Error(this, ex);
        }
    }

    /// <summary>Marca la cita seleccionada como asistida o no vino.</summary>
    private void MarcarCita(EstadoReserva estado)
    {
        // CurrentRow is null when nothing is selected, and the bound item must be a FilaCita row.
        if (_clienteId is null || dgCitas.CurrentRow?.DataBoundItem is not FilaCita fila)
            return;
        if (!PermisosUi.Exigir(this, "citas.gestionar"))
            return;
        try
        {
            _citas.CambiarEstado(fila.Id, estado, null);
            // The message uses the state text in lower case, for example "Cita de <actividad>:
            // <estado>."
            Avisos.Exito(this, string.Format(T("Recepcion_CitaMarcada", "Cita de {0}: {1}."),
                fila.Actividad, ReservasService.TextoEstado(estado).ToLowerInvariant()));
            // Reloading refreshes the Estado column with the new state.
            Cargar(_clienteId.Value);
        }
        catch (Exception ex)
        {
            UiKit.Error(this, ex);
        }
    }

    /// <summary>Descuenta una sesión del bono seleccionado.</summary>
    private void Descontar()
    {
        if (_clienteId is null || dgBonos.CurrentRow?.DataBoundItem is not FilaBono fila)
            return;
        if (!PermisosUi.Exigir(this, "bonos.gestionar"))
            return;
        try
        {
            // The row's ActividadId is passed along with the pass id; it may be null for a pass
            // listed as "Cualquiera".
            _bonos.Consumir(fila.Id, null, null, "Recepción", fila.ActividadId);
            // The balance is read again from the service after consuming, since the row still
            // holds the old value; if the pass no longer appears among the usable ones the message
            // shows 0.
            var actual = _bonos.Utilizables(_clienteId.Value, null, null).FirstOrDefault(b => b.Id == fila.Id);
            Avisos.Exito(this, string.Format(T("Recepcion_Descontada", "Sesión descontada de «{0}»: quedan {1}."),
                fila.Nombre, actual?.Saldo ?? 0));
            Cargar(_clienteId.Value);
        }
        catch (Exception ex)
        {
            UiKit.Error(this, ex);
        }
    }

    /// <summary>Una fila de la retícula de citas.</summary>
    private sealed class FilaCita
    {
        /// <summary>
        /// Copies the fields once, including the state text, so the grid shows a fixed snapshot
        /// until the next Cargar.
        /// </summary>
        public FilaCita(ReservaDetalle c)
        {
            Id = c.Id;
            Franja = c.Franja;
            Actividad = c.Actividad;
            EstadoTexto = ReservasService.TextoEstado(c.Estado);
        }
        public int Id { get; }
        public string Franja { get; }
        public string Actividad { get; }
        public string EstadoTexto { get; }
    }

    /// <summary>Una fila de la retícula de bonos.</summary>
    private sealed class FilaBono
    {
        /// <summary>
        /// A pass with no activity shows the localized "Cualquiera" text, while ActividadId stays
        /// null for Consumir.
        /// </summary>
        public FilaBono(Bono b)
        {
            Id = b.Id;
            Nombre = b.Nombre;
            ActividadId = b.ActividadId;
            ActividadTexto = b.Actividad ?? T("Recepcion_Cualquiera", "Cualquiera");
            Saldo = b.Saldo;
            FechaCaducidad = b.FechaCaducidad;
        }
        public int Id { get; }
        public string Nombre { get; }
        public int? ActividadId { get; }
        public string ActividadTexto { get; }
        public int Saldo { get; }
        public DateTime? FechaCaducidad { get; }
    }
}

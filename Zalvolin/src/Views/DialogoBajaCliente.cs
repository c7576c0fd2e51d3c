/*
 * Shows a modal confirmation for deregistering a named client. The explanation is built from the
 * PrevisionBaja figures: active enrollments, pending debt and an optional extra notice. The user
 * picks a date no later than today and, only when the client has draft fees, whether to delete
 * them. The form sizes itself to its content. OK returns the chosen options, and any other result
 * returns null.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Services;

namespace Zalvolin.Views;

/// <summary>Decisiones que toma quien da de baja a un cliente.</summary>
public sealed class OpcionesBajaCliente
{
    /// <summary>Fecha con la que se cierran las matrículas y arranca la baja.</summary>
    public DateTime Fecha { get; set; }

    /// <summary>
    /// Borrar además sus cuotas aún en borrador (sin emitir): natural en una
    /// baja anticipada, cuando no se le deben facturar periodos a los que no
    /// acudirá.
    /// </summary>
    public bool EliminarBorradores { get; set; }
}

/// <summary>
/// Confirmación de baja con fecha elegida. Devuelve null si el usuario cancela.
/// </summary>
public static class DialogoBajaCliente
{
    private static string T(string clave, string defecto) =>
        IdiomaManager.GetTexto(clave, defecto);

    public static OpcionesBajaCliente Mostrar(IWin32Window owner, string nombre,
                                              PrevisionBaja prev)
    {
        // With 2 active enrollments, for instance, the text reads "Se cerrarán sus 2 matrícula(s)
        // activa(s)…". With none, only the short sentence is shown.
        string explicacion = prev.MatriculasActivas > 0
            ? $"Se cerrarán sus {prev.MatriculasActivas} matrícula(s) activa(s) con la fecha de baja y se anularán las cuotas pendientes cuyo periodo empiece en esa fecha o después."
            : "No tiene matrículas activas.";

        // The debt is formatted as currency with two decimals in the current culture. It is shown
        // only when greater than zero.
        if (prev.DeudaPendiente > 0)
            explicacion += $"\n\nTiene {prev.DeudaPendiente:C2} pendiente de cobro: la baja no lo borra.";

        if (prev.AvisoMoodle != null)
            explicacion += "\n\n" + prev.AvisoMoodle;

        // The using declaration disposes the form at the end of the method, which is after the
        // return value has read dtp and chkBorradores.
        using var dlg = new Form
        {
            Text = T("Baja_Titulo", "Dar de baja"),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            ShowInTaskbar = false,
            AutoScaleMode = AutoScaleMode.Font,
            Width = 480,
        };

        // Contenido + botones. El recuadro se ajusta a este panel.
        var cuerpo = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12),
        };

        var titulo = new Label
        {
            Text = "¿Dar de baja a " + nombre + "?", AutoSize = true,
            Font = new Font(dlg.Font, FontStyle.Bold), Margin = new Padding(0, 0, 0, 8),
        };
        // A MaximumSize width of 440 with height 0 makes the auto-sized label wrap at 440 pixels
        // and grow downward as needed.
        var expl = new Label
        {
            Text = explicacion, AutoSize = true, MaximumSize = new Size(440, 0),
            Margin = new Padding(0, 0, 0, 10),
        };

        // Fecha
        var fila = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 6),
        };
        fila.Controls.Add(new Label
        {
            Text = T("Baja_Fecha", "Fecha de baja:"), AutoSize = true,
            Margin = new Padding(0, 6, 6, 0),
        });
        // MaxDate rules out future dates, and the date starts at today.
        var dtp = new DateTimePicker
        {
            Format = DateTimePickerFormat.Short, Width = 110,
            MaxDate = DateTime.Today, Value = DateTime.Today,
        };
        fila.Controls.Add(dtp);

        // Borradores: solo si los tiene, y desmarcado por defecto — es la opción
        // que más cuesta deshacer sin mirarla.
        CheckBox chkBorradores = null;

        cuerpo.Controls.AddRange(new Control[] { titulo, expl, fila });
        // The checkbox exists only when there are draft fees. Otherwise chkBorradores stays null.
        if (prev.CuotasEnBorradores > 0)
        {
            chkBorradores = new CheckBox
            {
                Text = $"Eliminar también sus borradores pendientes ({prev.CuotasEnBorradores} cuota(s) sin emitir)",
                AutoSize = true, Checked = false, Margin = new Padding(0, 4, 0, 0),
            };
            var ayuda = new Label
            {
                Text = "Desmarcado, las cuotas de periodos anteriores a la baja se conservan como deuda. Márquelo si la baja es anticipada y no se le deben facturar.",
                AutoSize = true, MaximumSize = new Size(440, 0),
                ForeColor = SystemColors.GrayText, Margin = new Padding(18, 0, 0, 6),
            };
            cuerpo.Controls.Add(chkBorradores);
            cuerpo.Controls.Add(ayuda);
        }

        // With RightToLeft flow, Cancelar is added first and sits at the far right, with the
        // deregister button to its left.
        var botones = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            Anchor = AnchorStyles.Right, Margin = new Padding(0, 10, 0, 0),
        };
        var btnCancelar = new Button
        {
            Text = T("Texto_Cancelar", "Cancelar"), DialogResult = DialogResult.Cancel, Width = 90,
        };
        var btnBaja = new Button
        {
            Text = T("Baja_Boton", "Dar de baja"), DialogResult = DialogResult.OK, Width = 110,
        };
        botones.Controls.Add(btnCancelar);
        botones.Controls.Add(btnBaja);
        cuerpo.Controls.Add(botones);

        dlg.Controls.Add(cuerpo);
        // Enter confirms the deregistration and Esc cancels it, through the buttons' DialogResult
        // values.
        dlg.AcceptButton = btnBaja;
        dlg.CancelButton = btnCancelar;

        // Ajustar el recuadro al contenido real, en lugar de suponerle una anchura.
        dlg.AutoSize = true;
        // GrowAndShrink lets the form shrink below the initial Width of 480 as well as grow, so it
        // follows the panel's real size.
        dlg.AutoSizeMode = AutoSizeMode.GrowAndShrink;

        if (dlg.ShowDialog(owner) != DialogResult.OK)
            return null;

        // .Date drops the time of day. chkBorradores?.Checked == true yields false when the
        // checkbox was never created.
        return new OpcionesBajaCliente
        {
            Fecha = dtp.Value.Date,
            EliminarBorradores = chkBorradores?.Checked == true,
        };
    }
}

/*
 * Builds a modal dialog that previews charging a client several upcoming fees of one active
 * recurring enrolment in advance, and hands the result back to the caller. The constructor fills
 * the enrolment list from the service and sets a default fee count. After that, every change to
 * the enrolment, the count or the overdue checkbox runs Recalcular. Recalcular asks the service
 * for a forecast and rebuilds the grid, the summary, the error text and the state of the accept
 * button. The `_cargando` flag mutes these change handlers while the code itself is setting
 * control values. After OK, the caller reads MatriculaId, NumCuotas, IncluirAtrasadas and
 * Prevision.
 */
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Repositories;
using Zalvolin.Services;

using UK = Zalvolin.Views.UiKit;

namespace Zalvolin.Views;

/// <summary>
/// Pre-cobro (anticipo) de varias cuotas futuras de una matrícula recurrente.
/// </summary>
public class frmCobroAdelantado : Form
{
    /// <summary>
    /// Every visible text goes through this helper, passing a resource key and a Spanish default
    /// text.
    /// </summary>
    static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    private readonly CuotasAutomaticasService _auto;
    private readonly ComboBox cmbMatricula;
    private readonly NumericUpDown numCuotas;
    private readonly CheckBox chkAtrasadas;
    private readonly DataGridView dgPeriodos;
    private readonly Label lblResumen;
    private readonly Label lblErrores;
    private readonly Button btnAceptar;
    /// <summary>
    /// Set while the code changes controls itself, so their change handlers skip Recalcular or
    /// don't reset the count again.
    /// </summary>
    private bool _cargando;

    /// <summary>
    /// Returns 0 when nothing is selected, for example when the client has no active enrolments.
    /// </summary>
    public int MatriculaId => Matricula?.Id ?? 0;
    public int NumCuotas => (int)numCuotas.Value;
    public bool IncluirAtrasadas => chkAtrasadas.Checked;
    /// <summary>
    /// Written only by Recalcular, which nulls it first. It stays null when nothing is selected or
    /// the service threw.
    /// </summary>
    public PrevisionAdelanto? Prevision { get; private set; }
    private CuotasRepository.MatriculaParaCuotas? Matricula
        => (cmbMatricula.SelectedItem as UK.Item<CuotasRepository.MatriculaParaCuotas>)?.Valor;

    public frmCobroAdelantado(CuotasAutomaticasService auto, int clienteId, int? matriculaPreferida = null)
    {
        _auto = auto;
        Text = T("Adelanto_Titulo", "Cobrar cuotas por adelantado");
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; ShowInTaskbar = false;
        if (FormBase.FuenteAplicacion is { } fuente) Font = fuente;
        ClientSize = new System.Drawing.Size(680, 470);
        MinimumSize = new System.Drawing.Size(560, 400);

        var raiz = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(12, 10, 12, 10) };
        raiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var filaMatricula = Fila();
        filaMatricula.Controls.Add(EtiquetaFila(T("Adelanto_Matricula", "Matrícula:")));
        cmbMatricula = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
        filaMatricula.Controls.Add(cmbMatricula);

        var filaCuotas = Fila();
        filaCuotas.Controls.Add(EtiquetaFila(T("Adelanto_NumCuotas", "Cuotas a cobrar:")));
        // Allowed range is 1 to 36. The initial 3 is replaced right away by PonerCuotasPorDefecto.
        numCuotas = new NumericUpDown { Minimum = 1, Maximum = 36, Value = 3, Width = 70 };
        filaCuotas.Controls.Add(numCuotas);
        filaCuotas.Controls.Add(Atajo(T("Adelanto_Trimestre", "Trimestre"), 3));
        filaCuotas.Controls.Add(Atajo(T("Adelanto_Semestre", "Semestre"), 6));
        filaCuotas.Controls.Add(Atajo(T("Adelanto_Anio", "Año"), 12));

        // Starts checked and hidden. Recalcular shows it only when the forecast reports overdue
        // fees. Its checked value is passed to the service either way.
        chkAtrasadas = new CheckBox { AutoSize = true, Checked = true, Visible = false, Margin = new Padding(3, 4, 3, 4) };

        dgPeriodos = UK.Rejilla(true);
        dgPeriodos.DataBindingComplete += (_, _) => dgPeriodos.ClearSelection();
        dgPeriodos.Columns.Add(UK.Col("Concepto", T("Adelanto_ColCuota", "Cuota"), 220, null, false, false, true));
        dgPeriodos.Columns.Add(UK.Col("Desde", T("Adelanto_ColDesde", "Desde"), 85, "d"));
        dgPeriodos.Columns.Add(UK.Col("Hasta", T("Adelanto_ColHasta", "Hasta"), 85, "d"));
        dgPeriodos.Columns.Add(UK.Col("Importe", T("Adelanto_ColImporte", "Importe"), 85, "C2", derecha: true));
        dgPeriodos.Columns.Add(UK.Col("Estado", T("Adelanto_ColEstado", "Estado"), 110));

        lblResumen = new Label { AutoSize = true, Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold), Margin = new Padding(3, 8, 3, 2) };
        lblErrores = new Label { AutoSize = true, ForeColor = System.Drawing.Color.Firebrick, Margin = new Padding(3, 2, 3, 2) };
        var lblNota = new Label
        {
            AutoSize = true, ForeColor = System.Drawing.SystemColors.GrayText, Margin = new Padding(3, 2, 3, 6),
            MaximumSize = new System.Drawing.Size(640, 0),
            Text = T("Adelanto_Nota", "Se generarán las cuotas que falten y se emitirá una sola factura con todas (recibirá número y ya no se podrá modificar); después se abrirá el cobro.")
        };

        var botonera = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false
        };
        var cancelar = new Button { Text = T("Texto_Cancelar", "Cancelar"), DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new System.Drawing.Size(90, 30) };
        // DialogResult OK closes the dialog. Recalcular decides whether this button is enabled.
        btnAceptar = new Button { Text = T("Adelanto_Aceptar", "Facturar y cobrar"), DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new System.Drawing.Size(140, 30) };
        botonera.Controls.Add(cancelar);
        botonera.Controls.Add(btnAceptar);
        AcceptButton = btnAceptar;
        CancelButton = cancelar;

        // Gives the three input rows auto-sized rows and the grid the single percent row, so only
        // the grid stretches. The four rows below it are auto-sized again.
        int fila = 0;
        foreach (var c in new Control[] { filaMatricula, filaCuotas, chkAtrasadas })
        {
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            raiz.Controls.Add(c, 0, fila++);
        }
        raiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        raiz.Controls.Add(dgPeriodos, 0, fila++);
        foreach (var c in new Control[] { lblResumen, lblErrores, lblNota, botonera })
        {
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            raiz.Controls.Add(c, 0, fila++);
        }
        raiz.RowCount = fila;

        Controls.Add(raiz);
        // Keeps the long note wrapping to the current width, never narrower than 200 pixels.
        Resize += (_, _) => lblNota.MaximumSize = new System.Drawing.Size(Math.Max(200, raiz.ClientSize.Width - 30), 0);

        // The change handlers are attached only after this block, so the initial selection
        // triggers no recalculation. The single initial Recalcular runs at the end of the
        // constructor.
        _cargando = true;
        foreach (var mat in auto.MatriculasActivas(clienteId))
            cmbMatricula.Items.Add(new UK.Item<CuotasRepository.MatriculaParaCuotas>(
                $"{mat.Actividad} · {TextoFrecuencia(mat.Frecuencia)} · {FacturacionService.ImporteCuota(mat):C2}", mat));
        // An int Id compared with a null matriculaPreferida is never equal, so with no preference
        // the first enrolment is selected.
        var elegida = cmbMatricula.Items.OfType<UK.Item<CuotasRepository.MatriculaParaCuotas>>()
            .FirstOrDefault(i => i.Valor.Id == matriculaPreferida);
        if (elegida != null) cmbMatricula.SelectedItem = elegida;
        else if (cmbMatricula.Items.Count > 0) cmbMatricula.SelectedIndex = 0;
        PonerCuotasPorDefecto();
        _cargando = false;

        // Resets the count for the new enrolment's frequency with the flag set. This stops
        // numCuotas.ValueChanged from recalculating, so only one Recalcular runs per selection
        // change.
        cmbMatricula.SelectedIndexChanged += (_, _) => { if (_cargando) return; _cargando = true; PonerCuotasPorDefecto(); _cargando = false; Recalcular(); };
        numCuotas.ValueChanged += (_, _) => { if (!_cargando) Recalcular(); };
        chkAtrasadas.CheckedChanged += (_, _) => { if (!_cargando) Recalcular(); };

        Recalcular();
    }

    private static FlowLayoutPanel Fila() => new()
    {
        Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        WrapContents = true, Margin = new Padding(0, 2, 0, 2)
    };

    /// <summary>
    /// The 120-pixel minimum width lines up the input controls of both rows.
    /// </summary>
    private static Label EtiquetaFila(string texto) => new()
    {
        Text = texto, AutoSize = true, Anchor = AnchorStyles.Left,
        MinimumSize = new System.Drawing.Size(120, 0), Margin = new Padding(3, 7, 6, 3)
    };

    /// <summary>Enlace «Trimestre / Semestre / Año»: {meses} de cobertura los convierte a cuotas según la frecuencia de la matrícula.</summary>
    private LinkLabel Atajo(string texto, int meses)
    {
        var ln = new LinkLabel
        {
            Text = texto, AutoSize = true, Anchor = AnchorStyles.Left,
            Margin = new Padding(8, 7, 3, 3)
        };
        ln.LinkClicked += (_, _) =>
        {
            // Clamped to at least 1, so a missing or non-positive frequency cannot divide by zero.
            int frecuencia = Math.Max(1, Matricula?.Frecuencia ?? 1);
            // Ceiling division of months by frequency. Year on a quarterly enrolment gives
            // (12+2)/3 = 4. Semester on a yearly one gives (6+11)/12 = 1. Quarter on a monthly one
            // gives 3.
            int cuotas = Math.Max(1, (meses + frecuencia - 1) / frecuencia);
            // Capped at the 36 maximum. Setting Value raises ValueChanged, which recalculates.
            numCuotas.Value = Math.Min(numCuotas.Maximum, cuotas);
        };
        return ln;
    }

    /// <summary>
    /// A monthly enrolment, or no selection, defaults to 3 fees; any other frequency defaults to 1.
    /// </summary>
    private void PonerCuotasPorDefecto() => numCuotas.Value =
        (Matricula?.Frecuencia ?? 1) == 1 ? 3 : 1;

    /// <summary>
    /// Frequencies outside 1, 3, 6 and 12 use the generic wording, for example 2 gives "cada 2
    /// meses".
    /// </summary>
    public static string TextoFrecuencia(int meses) => meses switch
    {
        1 => T("Adelanto_FrecMensual", "mensual"),
        3 => T("Adelanto_FrecTrimestral", "trimestral"),
        6 => T("Adelanto_FrecSemestral", "semestral"),
        12 => T("Adelanto_FrecAnual", "anual"),
        _ => string.Format(T("Adelanto_FrecMeses", "cada {0} meses"), meses)
    };

    /// <summary>
    /// The only place that derives the forecast and updates the grid, the labels and the accept
    /// button from the current inputs.
    /// </summary>
    private void Recalcular()
    {
        // Cleared first so that a failed forecast cannot leave an older one enabling the accept
        // button.
        Prevision = null;
        var errores = new List<string>();
        var filas = new List<FilaPeriodo>();
        if (Matricula == null)
            errores.Add(T("Adelanto_SinMatriculas", "El cliente no tiene matrículas activas."));
        else
        {
            // Forecasts from today's date. Any exception becomes a visible error message instead
            // of escaping the event handler.
            try { Prevision = _auto.PrevisualizarAdelanto(MatriculaId, NumCuotas, DateTime.Today, chkAtrasadas.Checked); }
            catch (ReglaNegocioException ex) { errores.Add(ex.Message); }
            catch (Exception ex) { errores.Add(ex.Message); }
        }

        if (Prevision is { } p)
        {
            // The status follows a fixed precedence: overdue, then draft, then to be generated,
            // otherwise not invoiced. An overdue draft therefore shows as overdue.
            filas = p.Periodos.Select(x => new FilaPeriodo
            {
                Concepto = x.Concepto, Desde = x.PeriodoDesde, Hasta = x.PeriodoHasta,
                Importe = x.Importe,
                Estado = x.Atrasada ? T("Adelanto_EstadoAtrasada", "Atrasada")
                       : x.EnBorrador ? T("Adelanto_EstadoBorrador", "En borrador")
                       : x.Nueva ? T("Adelanto_EstadoNueva", "Se generará")
                       : T("Adelanto_EstadoSinFacturar", "Sin facturar")
            }).ToList();
            // Business errors from the forecast are added to the exception messages, and any error
            // blocks billing.
            errores.AddRange(p.Errores);

            // Only Visible and Text change here. The flag still guards the checkbox handler, as
            // with other changes the code makes itself.
            _cargando = true;
            chkAtrasadas.Visible = p.AtrasadasDisponibles > 0;
            chkAtrasadas.Text = string.Format(
                T("Adelanto_IncluirAtrasadas", "Incluir también las {0} cuota(s) atrasadas sin facturar ({1:C2})"),
                p.AtrasadasDisponibles, p.ImporteAtrasadas);
            _cargando = false;

            // The start date is the earliest PeriodoDesde across periods, and the end is the
            // forecast's own Hasta. The note about the enrolment ending early is appended only
            // when the forecast is Incompleta.
            lblResumen.Text = p.Periodos.Count == 0
                ? T("Adelanto_NadaQueCobrar", "No quedan cuotas por cobrar en esta matrícula.")
                : string.Format(T("Adelanto_Resumen", "{0} cuota(s) · del {1:d} al {2:d} · Total {3:C2}"),
                    p.Periodos.Count, p.Periodos.Min(x => x.PeriodoDesde), p.Hasta, p.Total)
                  + (p.Incompleta ? "  " + T("Adelanto_Incompleta", "(la matrícula termina antes)") : "");
        }
        else
            lblResumen.Text = "";

        // The grid columns were created with the same names as FilaPeriodo's properties. An empty
        // list clears the grid.
        dgPeriodos.DataSource = filas;
        dgPeriodos.ClearSelection();
        lblErrores.Text = errores.Count == 0 ? "" : T("Adelanto_NoSePuede", "No se puede emitir la factura:") + " " + string.Join(" ", errores);
        lblErrores.Visible = errores.Count > 0;
        // Billing needs a forecast with at least one period and no errors at all.
        btnAceptar.Enabled = Prevision is { Periodos.Count: > 0 } && errores.Count == 0;
    }

    /// <summary>
    /// Display-only row for the grid, built from each forecast period with the status already
    /// turned into text.
    /// </summary>
    private sealed class FilaPeriodo
    {
        public string Concepto { get; set; }
        public DateTime Desde { get; set; }
        public DateTime Hasta { get; set; }
        public decimal Importe { get; set; }
        public string Estado { get; set; }
    }
}

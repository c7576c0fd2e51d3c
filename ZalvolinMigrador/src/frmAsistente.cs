/*
 * A Windows Forms wizard that collects the migration settings, runs a read-only analysis and then
 * the migration on background tasks, and shows the outcome. The preset combo and the block list
 * feed BloquesMarcados, whose result is widened with dependencies before use. The passwords to try
 * are the typed ones plus those found in the remembered or nearby VB6 sources. Migrar runs
 * Programa.Analizar, shows the review dialog if the analysis reports anything, and then runs
 * Programa.Migrar. The result kept in _ultimo drives the report button and the status colour. It
 * also leads either to switching the configured database path or to writing a result file for the
 * calling application.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Services;

namespace Zalvolin.Migrador;

public class frmAsistente : Form
{
    readonly TextBox txtOrigen, txtDestino, txtContrasenas, txtInforme;
    readonly CheckBox chkSobrescribir, chkConfig;
    readonly Button btnMigrar, btnUsar, btnAbrirInforme;
    readonly Label lblEstado;
    /// <summary>
    /// Path of the result file for the calling Zalvolin instance, or null when the wizard runs on
    /// its own. It sets the text and action of btnUsar and decides whether Migrar writes a result
    /// after success.
    /// </summary>
    readonly string _archivoResultado;
    /// <summary>
    /// Result of the last successful migration, read by the report button and by UsarEnZalvolin. A
    /// later run that is cancelled or fails leaves it unchanged.
    /// </summary>
    Programa.Resultado _ultimo;
    readonly Label lblFuentes;
    readonly ComboBox cmbQue;
    readonly CheckedListBox clbBloques;
    /// <summary>
    /// True only while MarcarBloques sets the check marks, so that BloquesCambiados returns without
    /// re-marking if it is reached in the meantime.
    /// </summary>
    bool _cambiandoBloques;
    readonly DateTimePicker dtpFacturarDesde;
    readonly Label lblFacturarDesde;
    readonly CheckBox chkNormalizar, chkPoblaciones, chkDirecciones, chkDatos;
    readonly TextBox txtSiglas;
    List<Incidencia> _decisiones;          // null si aún no se ha revisado/guardado una BD concreta
    /// <summary>
    /// Name changes from the last review, passed back to the analysis of the next run in the same
    /// way as _decisiones.
    /// </summary>
    List<CambioNombre> _cambiosRevisados;
    /// <summary>
    /// Source paths remembered from earlier sessions. LeerFuentes adds to this list and saves it
    /// back.
    /// </summary>
    readonly List<string> _fuentesVb6 = FuentesRecordadas.Cargar();

    public frmAsistente(string archivoResultado = null)
    {
        // A blank or whitespace argument counts as no result file, so the wizard behaves as if it
        // were started on its own.
        _archivoResultado = string.IsNullOrWhiteSpace(archivoResultado) ? null : archivoResultado;
        Text = "Zalvolin · Migración de datos desde el VB6";
        ClientSize = new Size(760, 850);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9F);

        var y = 12;
        Etiqueta("1. Base de datos del VB6 (.mdb)", ref y);
        y += 22;
        txtOrigen = new TextBox { Location = new Point(12, y), Width = 620 };
        var btnOrigen = new Button { Text = "Examinar…", Location = new Point(640, y - 1), Width = 105 };
        btnOrigen.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog { Filter = "Access (*.mdb)|*.mdb|Todos|*.*" };
            if (dlg.ShowDialog(this) == DialogResult.OK) txtOrigen.Text = dlg.FileName;
        };
        Controls.AddRange([txtOrigen, btnOrigen]);
        y += 36;

        Etiqueta("2. Contraseña de la base de datos antigua, si tiene (una por línea). Se prueban también las de los fuentes del VB6:", ref y);
        y += 22;
        txtContrasenas = new TextBox { Location = new Point(12, y), Size = new Size(620, 54), Multiline = true, ScrollBars = ScrollBars.Vertical, UseSystemPasswordChar = true };
        var btnFuentes = new Button { Text = "Fuentes del VB6 (Modulo.bas, frmImport.frm)…", Location = new Point(640, y - 1), Size = new Size(105, 54) };
        btnFuentes.Click += (_, _) => LeerFuentes();
        Controls.AddRange([txtContrasenas, btnFuentes]);
        y += 58;
        lblFuentes = new Label { Location = new Point(12, y), AutoSize = true, ForeColor = SystemColors.GrayText };
        Controls.Add(lblFuentes);
        txtOrigen.TextChanged += (_, _) => MostrarFuentes();
        MostrarFuentes();
        y += 22;

        Etiqueta("3. Base de datos de destino (nueva)", ref y);
        y += 22;
        txtDestino = new TextBox { Location = new Point(12, y), Width = 620, Text = Path.Combine(Db.CarpetaPorDefecto, "zalvolin_migrada.db") };
        var btnDestino = new Button { Text = "Examinar…", Location = new Point(640, y - 1), Width = 105 };
        btnDestino.Click += (_, _) =>
        {
            using var dlg = new SaveFileDialog { Filter = "SQLite (*.db)|*.db", FileName = Path.GetFileName(txtDestino.Text) };
            if (dlg.ShowDialog(this) == DialogResult.OK) txtDestino.Text = dlg.FileName;
        };
        Controls.AddRange([txtDestino, btnDestino]);
        y += 32;

        chkSobrescribir = new CheckBox { Text = "Sobrescribir el destino si ya existe", Location = new Point(12, y), AutoSize = true };
        chkConfig = new CheckBox { Text = "Copiar los datos del centro (tabla EMPRESA) a la configuración si están vacíos", Location = new Point(12, y + 24), AutoSize = true, Checked = true };
        Controls.AddRange([chkSobrescribir, chkConfig]);
        y += 56;

        Etiqueta("4. Qué importar", ref y);
        cmbQue = new ComboBox { Location = new Point(130, y), Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
        cmbQue.Items.AddRange(["Todo", "Solo datos maestros (sin facturación)", "Personalizado"]);
        Controls.Add(cmbQue);
        y += 28;
        clbBloques = new CheckedListBox { Location = new Point(12, y), Size = new Size(358, 160), CheckOnClick = true, IntegralHeight = false };
        // Every block starts checked. The preset selected at the end of the constructor sets the
        // final marks.
        foreach (var b in Bloques.Todos) clbBloques.Items.Add(new ElementoBloque(b), true);
        // ItemCheck fires before the new state is applied, so BloquesCambiados is queued with
        // BeginInvoke and reads the updated marks. BeginInvoke needs a window handle, hence the
        // handle test.
        clbBloques.ItemCheck += (_, _) => { if (IsHandleCreated) BeginInvoke(new Action(BloquesCambiados)); };
        cmbQue.SelectedIndexChanged += (_, _) => PresetCambiado();
        Controls.Add(clbBloques);

        lblFacturarDesde = new Label { Text = "Sin facturación, las matrículas generarán cuotas a partir de:", Location = new Point(385, y), AutoSize = true };
        // Defaults to the first day of the current month.
        dtpFacturarDesde = new DateTimePicker { Location = new Point(385, y + 20), Width = 130, Format = DateTimePickerFormat.Short, Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1) };
        Controls.AddRange([lblFacturarDesde, dtpFacturarDesde]);

        chkNormalizar = new CheckBox { Text = "Pasar a mayúscula inicial los nombres escritos en mayúsculas", Location = new Point(385, y + 52), AutoSize = true };
        chkPoblaciones = new CheckBox { Text = "También poblaciones y provincias", Location = new Point(405, y + 72), AutoSize = true, Enabled = false };
        chkDirecciones = new CheckBox { Text = "También direcciones", Location = new Point(405, y + 92), AutoSize = true, Enabled = false };
        chkDatos = new CheckBox { Text = "También datos adicionales (dato1 a dato4)", Location = new Point(405, y + 112), AutoSize = true, Enabled = false };
        // txtSiglas is created below, but this handler only runs after construction, when it
        // exists. The three sub-options and the acronym box are enabled only while the main box is
        // checked.
        chkNormalizar.CheckedChanged += (_, _) => { chkPoblaciones.Enabled = chkDirecciones.Enabled = chkDatos.Enabled = txtSiglas.Enabled = chkNormalizar.Checked; };
        var lblSiglas = new Label { Text = "Siglas que se conservan en las actividades:", Location = new Point(405, y + 134), AutoSize = true };
        txtSiglas = new TextBox { Location = new Point(405, y + 151), Width = 340, Enabled = false, Text = string.Join(", ", Zalvolin.Domain.NormalizadorNombres.SiglasPorDefecto) };
        Controls.AddRange([chkNormalizar, chkPoblaciones, chkDirecciones, chkDatos, lblSiglas, txtSiglas]);
        // Selecting the preset runs PresetCambiado and then BloquesCambiados, which touches
        // dtpFacturarDesde and lblFacturarDesde. For that reason it must come after those controls
        // are created.
        cmbQue.SelectedIndex = 0;   // marca por defecto (los bloques ya están creados arriba)
        y += 182;

        btnMigrar = new Button { Text = "Migrar", Location = new Point(12, y), Size = new Size(120, 32), Font = new Font(Font, FontStyle.Bold) };
        btnMigrar.Click += async (_, _) => await Migrar();
        btnUsar = new Button { Text = _archivoResultado == null ? "Usar esta BD en Zalvolin" : "Cerrar y volver a Zalvolin", Location = new Point(140, y), Size = new Size(200, 32), Enabled = false };
        // When a result file was given, Migrar has already written the result, so this button only
        // closes the wizard.
        btnUsar.Click += (_, _) => { if (_archivoResultado == null) UsarEnZalvolin(); else Close(); };
        btnAbrirInforme = new Button { Text = "Abrir informe", Location = new Point(348, y), Size = new Size(120, 32), Enabled = false };
        // UseShellExecute opens the report with whatever program Windows associates with its file
        // type.
        btnAbrirInforme.Click += (_, _) => { if (_ultimo != null) Process.Start(new ProcessStartInfo(_ultimo.RutaInforme) { UseShellExecute = true }); };
        lblEstado = new Label { Location = new Point(480, y + 8), AutoSize = true };
        Controls.AddRange([btnMigrar, btnUsar, btnAbrirInforme, lblEstado]);
        y += 42;

        // The height fills the rest of the client area, and anchoring on all four sides lets the
        // box grow with the window.
        txtInforme = new TextBox
        {
            Location = new Point(12, y),
            Size = new Size(733, ClientSize.Height - y - 12),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Font = new Font(FontFamily.GenericMonospace, 8.5F),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(txtInforme);
    }

    /// <summary>
    /// Adds the chosen files to the remembered list, skipping paths already there regardless of
    /// case. It then saves the whole list and refreshes the label so the password count includes
    /// the new files.
    /// </summary>
    void LeerFuentes()
    {
        using var dlg = new OpenFileDialog { Filter = "Fuentes VB6 (*.bas;*.frm)|*.bas;*.frm", Multiselect = true, Title = "Modulo.bas y frmImport.frm del VB6" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        foreach (var f in dlg.FileNames)
            if (!_fuentesVb6.Contains(f, StringComparer.OrdinalIgnoreCase)) _fuentesVb6.Add(f);
        FuentesRecordadas.Guardar(_fuentesVb6);
        MostrarFuentes();
    }

    // Las guardadas + las que estén junto a la BD elegida (por si el VB6 estaba instalado allí).
    List<string> FuentesDisponibles() => _fuentesVb6.Concat(FuenteAccess.RutasFuentesVb6Cercanas(txtOrigen.Text.Trim()))
        .Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Runs again on every change to the origin path, because the sources found next to the
    /// database depend on that path. The count shown is the number of passwords the sources yield,
    /// not the number of files.
    /// </summary>
    void MostrarFuentes()
    {
        var fuentes = FuentesDisponibles();
        var posibles = FuenteAccess.ContrasenasDeFuentesVb6(fuentes).Count;
        lblFuentes.Text = fuentes.Count == 0
            ? "No hay fuentes del VB6 disponibles: solo se probarán las contraseñas escritas (y sin contraseña)."
            : $"Se probarán también {posibles} contraseña(s) de {fuentes.Count} fuente(s) del VB6: {string.Join(", ", fuentes.Select(Path.GetFileName))}.";
    }

    /// <summary>
    /// ORs together the flags of every checked item. With nothing checked the result is Ninguno.
    /// </summary>
    BloquesVb6 BloquesMarcados()
    {
        var b = BloquesVb6.Ninguno;
        for (var i = 0; i < clbBloques.Items.Count; i++)
            if (clbBloques.GetItemChecked(i)) b |= ((ElementoBloque)clbBloques.Items[i]).Bloque;
        return b;
    }

    /// <summary>
    /// Checks each item exactly when b contains its flag and unchecks the rest, so a preset
    /// replaces the previous selection.
    /// </summary>
    void MarcarBloques(BloquesVb6 b)
    {
        _cambiandoBloques = true;
        for (var i = 0; i < clbBloques.Items.Count; i++)
            clbBloques.SetItemChecked(i, b.HasFlag(((ElementoBloque)clbBloques.Items[i]).Bloque));
        _cambiandoBloques = false;
    }

    /// <summary>
    /// Presets 0 and 1 overwrite the marks. Preset 2 (custom) keeps the current marks and is the
    /// only one that lets the user edit the list. Preset 1 marks four blocks; because Facturacion
    /// is absent and Matriculas is present, BloquesCambiados then enables the billing start date.
    /// </summary>
    void PresetCambiado()
    {
        if (cmbQue.SelectedIndex == 0) MarcarBloques(BloquesVb6.Todo);
        else if (cmbQue.SelectedIndex == 1) MarcarBloques(BloquesVb6.Clientes | BloquesVb6.Actividades | BloquesVb6.Matriculas | BloquesVb6.Usuarios);
        clbBloques.Enabled = cmbQue.SelectedIndex == 2;
        BloquesCambiados();
    }

    // Que cada uno añada las dependencias que necesita y mostrarlo en las casillas.
    void BloquesCambiados()
    {
        if (_cambiandoBloques) return;
        var b = BloquesMarcados();
        // When the dependencies add blocks the user did not check, the list is re-marked so the
        // boxes show what will really be imported.
        var conDep = Bloques.ConDependencias(b);
        if (conDep != b) MarcarBloques(conDep);
        // The start date only matters when enrolments are imported without billing, as its label
        // says. In every other combination it is disabled.
        var soloMaestros = !conDep.HasFlag(BloquesVb6.Facturacion) && conDep.HasFlag(BloquesVb6.Matriculas);
        dtpFacturarDesde.Enabled = lblFacturarDesde.Enabled = soloMaestros;
    }

    async Task Migrar()
    {
        // Dependencies are applied again from the current marks instead of relying on the list
        // having already been updated.
        var bloques = Bloques.ConDependencias(BloquesMarcados());
        if (bloques == BloquesVb6.Ninguno)
        {
            MessageBox.Show(this, "Elija qué importar.", "Migración");
            return;
        }
        // Typed passwords come first, then those from the VB6 sources, with empty lines and
        // repeats removed. Acronyms are split on commas, semicolons and spaces with empty pieces
        // dropped, so "A, B;C" gives A, B and C. The normalisation sub-options only count when the
        // main box is checked. The decisions and name changes from the previous review are passed
        // along.
        var opciones = new Programa.Opciones
        {
            Origen = txtOrigen.Text.Trim(),
            Destino = txtDestino.Text.Trim(),
            Sobrescribir = chkSobrescribir.Checked,
            ActualizarConfig = chkConfig.Checked,
            Contrasenas = txtContrasenas.Lines.Where(l => l.Length > 0).Concat(FuenteAccess.ContrasenasDeFuentesVb6(FuentesDisponibles())).Distinct().ToList(),
            Bloques = bloques,
            FacturarDesde = dtpFacturarDesde.Value.Date,
            NormalizarNombres = chkNormalizar.Checked,
            NormalizarPoblaciones = chkNormalizar.Checked && chkPoblaciones.Checked,
            NormalizarDirecciones = chkNormalizar.Checked && chkDirecciones.Checked,
            NormalizarDatos = chkNormalizar.Checked && chkDatos.Checked,
            Siglas = txtSiglas.Text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
            Decisiones = _decisiones,
            CambiosNombre = _cambiosRevisados
        };
        if (!File.Exists(opciones.Origen))
        {
            MessageBox.Show(this, "Elija la base de datos del VB6.", "Migración");
            return;
        }
        if (string.IsNullOrWhiteSpace(opciones.Destino))
        {
            MessageBox.Show(this, "Indique el destino.", "Migración");
            return;
        }
        // Refuses a destination that is the database Zalvolin is configured to use, comparing
        // full paths and ignoring case. The check applies only when that file already exists.
        if (string.Equals(Path.GetFullPath(opciones.Destino), Db.ResolverRuta(ConfigManager.Cargar()?.config?.rutaBD), StringComparison.OrdinalIgnoreCase)
            && File.Exists(opciones.Destino))
        {
            MessageBox.Show(this, "El destino es la base de datos que usa ahora Zalvolin. Elija otro archivo: la migración crea una BD nueva.", "Migración", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // All three action buttons are disabled during the run. The finally block re-enables only
        // Migrar; the other two come back only after a successful migration.
        btnMigrar.Enabled = btnUsar.Enabled = btnAbrirInforme.Enabled = false;
        lblEstado.ForeColor = SystemColors.ControlText;
        lblEstado.Text = "Revisando los datos del VB6…";
        txtInforme.Clear();
        UseWaitCursor = true;
        try
        {
            // El análisis solo lee: si hay nombres raros se pregunta, sin tocar aún la BD destino.
            var analisis = await Task.Run(() => Programa.Analizar(opciones));
            // The review dialog appears only when the analysis reports incidents or name changes,
            // and the wait cursor is off while it is open. Closing it without OK stops here,
            // before the migration runs, and finally restores the form.
            if (analisis.Incidencias.Count > 0 || analisis.CambiosNombre.Count > 0)
            {
                UseWaitCursor = false;
                using var rev = new frmRevisionMigracion(analisis);
                if (rev.ShowDialog(this) != DialogResult.OK)
                {
                    lblEstado.Text = "Migración cancelada.";
                    return;
                }
                UseWaitCursor = true;
            }
            // The analysed lists, as the review dialog left them, go into these options and are
            // also kept in the fields for the next run.
            _decisiones = opciones.Decisiones = analisis.Incidencias;
            _cambiosRevisados = opciones.CambiosNombre = analisis.CambiosNombre;
            lblEstado.Text = "Migrando… (puede tardar unos segundos)";
            // Runs off the UI thread. The await resumes on the UI thread, so the controls below
            // can be updated directly.
            _ultimo = await Task.Run(() => Programa.Migrar(opciones));
            // Normalises line endings for the TextBox. A "\r\n" first becomes "\r\r\n" and the
            // second replace turns it back into "\r\n"; a lone "\n" ends up as "\r\n".
            txtInforme.Text = _ultimo.Texto.Replace("\n", Environment.NewLine).Replace("\r\r", "\r");
            // Without billing the text is the same either way, and only the colour shows whether
            // the totals match. With billing the text itself says whether they match.
            if (!_ultimo.Informe.FacturacionImportada)
            {
                lblEstado.Text = "✔ Migración terminada (sin facturación)";
                lblEstado.ForeColor = _ultimo.Informe.TotalesCuadran ? Color.SeaGreen : Color.Crimson;
            }
            else if (_ultimo.Informe.TotalesCuadran)
            {
                lblEstado.Text = "✔ Migración correcta: los totales cuadran";
                lblEstado.ForeColor = Color.SeaGreen;
            }
            else
            {
                lblEstado.Text = "⚠ Revise el informe: hay diferencias";
                lblEstado.ForeColor = Color.Crimson;
            }
            btnUsar.Enabled = btnAbrirInforme.Enabled = true;

            // Lanzado desde Zalvolin (Opciones › Base de datos › Importar datos del VB6): se avisa a
            // la app principal y se queda ofreciendo volver, sin pasar por la decisión de copiar la
            // ruta a mano.
            if (_archivoResultado != null)
                try
                {
                    // Only I/O and access errors are caught here; they become a note appended to
                    // the report. Any other exception reaches the outer catch, which replaces the
                    // report text with the error message.
                    ImportacionVb6Service.Escribir(_archivoResultado, new ResultadoMigracionVb6
                    {
                        Destino = Path.GetFullPath(_ultimo.Informe.Destino),
                        Informe = _ultimo.RutaInforme,
                        TotalesCuadran = _ultimo.Informe.TotalesCuadran,
                        FacturacionImportada = _ultimo.Informe.FacturacionImportada,
                        Fecha = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    });
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    txtInforme.AppendText(Environment.NewLine + "No se ha podido avisar a Zalvolin (" + ex.Message + "): use la BD desde Opciones › Base de datos.");
                }
        }
        catch (Exception ex)
        {
            // Any failure in analysis or migration ends here. _ultimo keeps the previous result,
            // but btnUsar and btnAbrirInforme stay disabled.
            lblEstado.Text = "Error";
            lblEstado.ForeColor = Color.Crimson;
            txtInforme.Text = ex.Message;
        }
        finally
        {
            UseWaitCursor = false;
            btnMigrar.Enabled = true;
        }
    }

    /// <summary>
    /// Reached only when no result file was given. After confirmation it writes the last
    /// destination into the saved configuration. The running main application is not notified,
    /// which is why the message refers to its next start.
    /// </summary>
    void UsarEnZalvolin()
    {
        if (_ultimo == null) return;
        var destino = _ultimo.Informe.Destino;
        if (MessageBox.Show(this, $"Zalvolin usará esta base de datos la próxima vez que se abra:\n{destino}\n\nLa base de datos actual no se borra (puede volver a ella cambiando la ruta en la configuración). ¿Continuar?",
                "Usar en Zalvolin", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
        var cfg = ConfigManager.Cargar();
        cfg.config.rutaBD = destino;
        ConfigManager.Guardar(cfg);
        MessageBox.Show(this, "Hecho. Abra Zalvolin para trabajar con los datos migrados.", "Usar en Zalvolin");
    }

    /// <summary>
    /// Adds a label at the left margin, 4 pixels below y. y is passed by reference but left
    /// unchanged, so callers advance it themselves.
    /// </summary>
    Label Etiqueta(string t, ref int y)
    {
        var l = new Label { Text = t, Location = new Point(12, y + 4), AutoSize = true };
        Controls.Add(l);
        return l;
    }

    // Ítem del listado de qué importar: muestra el nombre del bloque y guarda el valor de flag.
    sealed class ElementoBloque(BloquesVb6 b)
    {
        /// <summary>
        /// ToString supplies the text the CheckedListBox shows for each item.
        /// </summary>
        public readonly BloquesVb6 Bloque = b;
        public override string ToString() => Bloques.Nombre(Bloque);
    }
}

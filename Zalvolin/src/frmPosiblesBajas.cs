/*
 * Shows clients who may be about to leave and lets staff act on them. The constructor builds a
 * toolbar, a panel of three numeric thresholds plus a notice checkbox, and a grid of PosibleBaja
 * rows, starting from the saved criteria. Cargar reads the live control values through Criterios,
 * asks PosiblesBajasService for matches, binds them and writes a status line. It also reports the
 * count through the static Recontadas event. Toolbar buttons, the context menu and double-clicks
 * all go through one MenuClientes, which reads the selected row's ClienteId and is handed Cargar
 * as a callback. GuardarCriterios saves the criteria and reloads.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Services;
using Zalvolin.Views;
using FontAwesome.Sharp;

namespace Zalvolin;

/// <summary>
/// Listado de posibles bajas: alumnos que no vienen, no pagan o a los que el banco les devuelve
/// los recibos. Sirve para llamarles antes de dar la baja y recuperarlos si es posible.
/// </summary>
public class frmPosiblesBajas : FormBase
{
    private readonly DataGridView dg;
    private readonly NumericUpDown numDias, numImpagadas, numDevoluciones;
    private readonly CheckBox chkAviso;
    private readonly ToolStripStatusLabel lblEstado;
    /// <summary>
    /// Assigned only after the toolbar lambdas that use it are created. Those lambdas run on click,
    /// after the constructor has finished, so the field is set by then.
    /// </summary>
    private readonly MenuClientes _menu;

    private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    /// <summary>
    /// Static, so subscribers receive the count from any instance. It fires on every successful
    /// load, including the first one in the constructor.
    /// </summary>
    public static event Action<int>? Recontadas;

    public frmPosiblesBajas()
    {
        Text = T("PosiblesBajas_Titulo", "Posibles bajas");
        ClientSize = new Size(1050, 580);

        var herr = UiKit.BarraHerramientas();
        UiKit.BotonBarra(herr, IconChar.Rotate, T("PosiblesBajas_Actualizar", "Actualizar"), (s, e) => Cargar(), 110);
        PermisosUi.Aplicar(UiKit.BotonBarra(herr, IconChar.IdCard, T("Facturas_FichaCliente", "Ficha cliente"),
            (s, e) => _menu.AbrirFicha(frmCliente.PestanaFicha.General), 130), "clientes.ver");
        PermisosUi.Aplicar(UiKit.BotonBarra(herr, IconChar.UserXmark, T("Menu_BajaCliente", "Dar de baja al cliente…"),
            (s, e) => _menu.BajaOReactivar(), 190), "clientes.borrar");
        UiKit.BotonBarra(herr, IconChar.Xmark, T("Texto_Cerrar", "Cerrar"), (s, e) => Close(), 90);

        // Los criterios se guardan en la configuración y se recuerdan en la próxima apertura.
        var opc = ConfigManager.Cargar()?.posibles_bajas ?? new OpcionesPosiblesBajas();
        var panel = UiKit.PanelFiltros(DockStyle.Top);
        UiKit.Fila(panel, new Label { Text = T("PosiblesBajas_DiasSinVenir", "Días sin venir") }, 0);
        // Saved values are clamped before assignment because NumericUpDown throws when Value lies
        // outside Minimum and Maximum. A stored 400 becomes 365 and a stored -5 becomes 0.
        numDias = UiKit.Fila(panel, new NumericUpDown { Minimum = 0, Maximum = 365, Value = Math.Min(365, Math.Max(0, opc.dias_sin_asistir)) }, 60);

        UiKit.Fila(panel, new Label { Text = T("PosiblesBajas_FacturasVencidas", "Facturas vencidas") }, 0);
        numImpagadas = UiKit.Fila(panel, new NumericUpDown { Minimum = 0, Maximum = 24, Value = Math.Min(24, Math.Max(0, opc.facturas_impagadas)) }, 50);

        UiKit.Fila(panel, new Label { Text = T("PosiblesBajas_DevolucionesDias", "Devoluciones (días)") }, 0);
        numDevoluciones = UiKit.Fila(panel, new NumericUpDown { Minimum = 0, Maximum = 365, Value = Math.Min(365, Math.Max(0, opc.dias_devoluciones)) }, 60);

        chkAviso = UiKit.Fila(panel, new CheckBox { Text = T("PosiblesBajas_Aviso", "Avisar en la ventana principal"), AutoSize = true, Checked = opc.aviso }, 0);
        var btnGuardar = UiKit.Fila(panel, new Button { Text = T("PosiblesBajas_GuardarCriterios", "Guardar criterios"), AutoSize = true }, 0);
        btnGuardar.Click += (s, e) => GuardarCriterios();

        var ayuda = new ToolTip();
        ayuda.SetToolTip(numDias, T("PosiblesBajas_AyudaDias", "Solo si el centro registra la asistencia (accesos o citas). 0 = no se mira."));
        ayuda.SetToolTip(numImpagadas, T("PosiblesBajas_AyudaImpagadas", "Facturas emitidas vencidas con algo por cobrar. 0 = no se mira."));
        ayuda.SetToolTip(numDevoluciones, T("PosiblesBajas_AyudaDevoluciones", "Recibos devueltos en esos últimos días. 0 = no se mira."));

        dg = UiKit.Rejilla(true);
        dg.Columns.Add(UiKit.Col("Nombre", T("PosiblesBajas_Cliente", "Cliente"), 210, null, false, false, false));
        dg.Columns.Add(UiKit.Col("Telefono", T("Cliente_Telefono", "Teléfono"), 95, null, false, false, false));
        dg.Columns.Add(UiKit.Col("UltimaAsistencia", T("PosiblesBajas_UltimaAsistencia", "Último día"), 85, "d", false, false, false));
        dg.Columns.Add(UiKit.Col("UltimoCobro", T("PosiblesBajas_UltimoCobro", "Último cobro"), 85, "d", false, false, false));
        dg.Columns.Add(UiKit.Col("FacturasImpagadas", T("PosiblesBajas_Vencidas", "Vencidas"), 65, null, true, false, false));
        dg.Columns.Add(UiKit.Col("Pendiente", T("PosiblesBajas_Pendiente", "Pendiente"), 85, "C2", true, false, false));
        dg.Columns.Add(UiKit.Col("Devoluciones", T("PosiblesBajas_Devoluciones", "Devueltos"), 70, null, true, false, false));
        dg.Columns.Add(UiKit.Col("MotivosTexto", T("PosiblesBajas_Motivos", "Motivos"), 260, null, false, false, true));

        // The selector yields null when there is no current row or the bound item is not a
        // PosibleBaja.
        _menu = new MenuClientes(this, () => (dg.CurrentRow?.DataBoundItem as PosibleBaja)?.ClienteId, Cargar);
        UiKit.SeleccionarConBotonDerecho(dg);
        dg.ContextMenuStrip = _menu.Crear();
        // RowIndex is -1 for the header row, so double-clicking a column header does not open a
        // record.
        dg.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) _menu.AbrirFicha(frmCliente.PestanaFicha.General); };

        var barra = new StatusStrip();
        lblEstado = new ToolStripStatusLabel();
        barra.Items.Add(lblEstado);

        // Docked controls are laid out from the last added to the first. The toolbar therefore
        // sits above the filter panel, and the grid, added first, is laid out last.
        Controls.Add(dg); Controls.Add(barra); Controls.Add(panel); Controls.Add(herr);
        Cargar();
    }

    /// <summary>
    /// Built from the controls, not from the saved configuration, so unsaved edits already affect
    /// the search. The casts drop nothing because the controls hold whole numbers.
    /// </summary>
    private OpcionesPosiblesBajas Criterios() => new()
    {
        dias_sin_asistir = (int)numDias.Value,
        facturas_impagadas = (int)numImpagadas.Value,
        dias_devoluciones = (int)numDevoluciones.Value,
        aviso = chkAviso.Checked,
    };

    private void Cargar()
    {
        // Cargar is also handed to MenuClientes as a callback, so it can be reached after the form
        // has been closed.
        if (IsDisposed) return;
        try
        {
            var lista = PosiblesBajasService.Buscar(Criterios(), null);
            RejillaOrdenable.Asignar(dg, lista, null);
            // A count of 1 gives the singular text; 0 gives "0 posibles bajas".
            var texto = lista.Count == 1
                ? T("PosiblesBajas_Una", "1 posible baja")
                : $"{lista.Count} {T("PosiblesBajas_Varias", "posibles bajas")}";
            // The note appears only while the days threshold is active and the service reports
            // that the centre does not record attendance for today.
            if (numDias.Value > 0 && !PosiblesBajasService.CentroRegistraAsistencia(DateTime.Today))
                texto += " · " + T("PosiblesBajas_SinAsistencia", "el centro no registra la asistencia: no se mira cuánto hace que no vienen");
            lblEstado.Text = texto;
            // Raised only after a successful search; an exception skips it.
            Recontadas?.Invoke(lista.Count);
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void GuardarCriterios()
    {
        try
        {
            var cfg = ConfigManager.Cargar();
            // Only the posibles_bajas section is replaced, so the other settings loaded from the
            // file are written back unchanged.
            cfg.posibles_bajas = Criterios();
            ConfigManager.Guardar(cfg);
            Avisos.Exito(this, T("PosiblesBajas_CriteriosGuardados", "Criterios guardados."));
            // The grid, status line and Recontadas subscribers are refreshed with the criteria
            // just saved.
            Cargar();
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }
}

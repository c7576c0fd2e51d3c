/*
 * Windows Forms window that drives SEPA direct-debit batches through a single `SepaService`
 * instance. The first tab edits the creditor's bank details and lists pending receipts with
 * checkboxes. The second tab lists created batches and records a batch as collected or a receipt
 * as returned. The receipts grid is bound to a `BindingList`, so ticking a box writes
 * `Seleccionado` on the bound object, which `Resumir` and `Generar` then read. After every change
 * the form reloads the affected grid from the service rather than editing rows in place. On Load
 * the creditor, the receipts and the batches are filled, in that order.
 */
using System.ComponentModel;
using Zalvolin.Services;
using Zalvolin.Views;

namespace Zalvolin;

public class frmRemesas : Form
{
    private readonly TextBox txtTitular, txtIban, txtBic, txtIdAcreedor;
    private readonly DateTimePicker dtpCargo;
    private readonly DataGridView dgRecibos, dgRemesas;
    private readonly Label lblResumen;

    private readonly SepaService _sepa = new();
    /// <summary>
    /// Holds the receipts shown in the first grid; stays null until `CargarRecibos` succeeds, and
    /// `Resumir` does nothing while it is null.
    /// </summary>
    private BindingList<ReciboSepa>? _recibos;

    public frmRemesas()
    {
        Text = "Domiciliación SEPA (remesas)";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(960, 620);

        var tabs = new TabControl { Dock = DockStyle.Fill };

        // ── Nueva remesa ──
        var tabNueva = new TabPage("Nueva remesa");
        var cabecera = new Panel { Dock = DockStyle.Top, Height = 72 };
        UiKit.Etiqueta(cabecera, "Acreedor", 8, 8);
        txtTitular = UiKit.Poner(cabecera, new TextBox(), 80, 8, 230);
        UiKit.Etiqueta(cabecera, "IBAN", 320, 8);
        txtIban = UiKit.Poner(cabecera, new TextBox(), 355, 8, 220);
        UiKit.Etiqueta(cabecera, "BIC", 585, 8);
        txtBic = UiKit.Poner(cabecera, new TextBox(), 615, 8, 100);
        var bGuardarAcr = UiKit.Poner(cabecera, new Button { Text = "Guardar datos" }, 725, 7, 110);

        UiKit.Etiqueta(cabecera, "Id. acreedor", 8, 40);
        txtIdAcreedor = UiKit.Poner(cabecera, new TextBox
        {
            PlaceholderText = "vacío = se calcula del NIF del centro",
        }, 80, 40, 230);
        UiKit.Etiqueta(cabecera, "Fecha de cargo", 320, 40);
        // Defaults the debit date to three days after today, e.g. opening the window on the 10th
        // shows the 13th.
        dtpCargo = UiKit.Poner(cabecera, new DateTimePicker
        {
            Format = DateTimePickerFormat.Short,
            Value = DateTime.Today.AddDays(3),
        }, 420, 40, 105);
        var bGenerar = UiKit.Poner(cabecera, new Button { Text = "Generar remesa (XML)" }, 535, 39, 160);
        var bRecargar = UiKit.Poner(cabecera, new Button { Text = "Recargar" }, 705, 39, 80);

        bGuardarAcr.Click += (_, _) => GuardarAcreedor();
        bGenerar.Click += (_, _) => Generar();
        bRecargar.Click += (_, _) => CargarRecibos();

        dgRecibos = UiKit.Rejilla(soloLectura: false);
        dgRecibos.Columns.Add(new DataGridViewCheckBoxColumn
        {
            DataPropertyName = "Seleccionado", HeaderText = "", Width = 30,
        });
        dgRecibos.Columns.Add(UiKit.Col("NumeroFactura", "Factura", 120));
        dgRecibos.Columns.Add(UiKit.Col("Fecha", "Fecha", 85, "d"));
        dgRecibos.Columns.Add(UiKit.Col("Deudor", "Deudor", 200, rellenar: true));
        dgRecibos.Columns.Add(UiKit.Col("Iban", "IBAN", 190));
        dgRecibos.Columns.Add(UiKit.Col("Importe", "Importe", 85, "C2", derecha: true));
        dgRecibos.Columns.Add(UiKit.Col("Problema", "Aviso", 200));
        dgRecibos.CellValueChanged += (_, _) => Resumir();
        // Commits a dirty cell immediately, so a checkbox click raises `CellValueChanged` and
        // refreshes the summary at once instead of only when the cell loses focus.
        dgRecibos.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (dgRecibos.IsCurrentCellDirty) dgRecibos.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };

        lblResumen = new Label
        {
            Dock = DockStyle.Bottom, Height = 26, TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(6, 0, 0, 0),
        };

        // Order matters for docking: WinForms lays out the last-added docked controls first, so
        // the header and the summary label claim their edges before the grid added here gets the
        // remaining space.
        tabNueva.Controls.Add(dgRecibos);
        tabNueva.Controls.Add(lblResumen);
        tabNueva.Controls.Add(cabecera);

        // ── Remesas generadas ──
        var tabRemesas = new TabPage("Remesas generadas");
        var barra = new Panel { Dock = DockStyle.Top, Height = 36 };
        var bCobrada = UiKit.Poner(barra, new Button { Text = "Marcar cobrada" }, 6, 5, 120);
        var bDevolucion = UiKit.Poner(barra, new Button { Text = "Registrar devolución…" }, 132, 5, 160);
        var bAbrir = UiKit.Poner(barra, new Button { Text = "Abrir carpeta del XML" }, 298, 5, 160);
        bCobrada.Click += (_, _) => MarcarCobrada();
        bDevolucion.Click += (_, _) => Devolucion();
        bAbrir.Click += (_, _) =>
        {
            var r = Remesa;
            // Opens Explorer with the file highlighted only when a path is recorded and the file
            // still exists on disk; otherwise the click does nothing.
            if (r?.XmlPath != null && File.Exists(r.XmlPath))
                System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{r.XmlPath}\"");
        };

        dgRemesas = UiKit.Rejilla(soloLectura: true);
        dgRemesas.Columns.Add(UiKit.Col("Codigo", "Remesa", 140, null, false, false));
        dgRemesas.Columns.Add(UiKit.Col("FechaCreacion", "Creada", 90, "d", false, false));
        dgRemesas.Columns.Add(UiKit.Col("FechaCargo", "Cargo", 90, "d", false, false));
        dgRemesas.Columns.Add(UiKit.Col("Recibos", "Recibos", 70, null, true, false));
        dgRemesas.Columns.Add(UiKit.Col("Importe", "Importe", 100, "C2", true, false));
        dgRemesas.Columns.Add(UiKit.Col("Estado", "Estado", 100, null, false, false));
        dgRemesas.Columns.Add(UiKit.Col("XmlPath", "Fichero", 300, null, false, false, true));

        tabRemesas.Controls.Add(dgRemesas);
        tabRemesas.Controls.Add(barra);

        tabs.TabPages.Add(tabNueva);
        tabs.TabPages.Add(tabRemesas);
        Controls.Add(tabs);

        Load += (_, _) => { CargarAcreedor(); CargarRecibos(); CargarRemesas(); };
    }

    /// <summary>
    /// The batch bound to the current row, or null when no row is current; each use reads the
    /// current row again.
    /// </summary>
    private RemesaResumen? Remesa => dgRemesas.CurrentRow?.DataBoundItem as RemesaResumen;

    private void CargarAcreedor()
    {
        try
        {
            var a = _sepa.ObtenerAcreedor();
            // When no creditor is stored, the text boxes keep whatever they already contain.
            if (a == null) return;
            txtTitular.Text = a.Nombre;
            txtIban.Text = a.Iban;
            txtBic.Text = a.Bic;
            txtIdAcreedor.Text = a.Identificador;
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void GuardarAcreedor()
    {
        try
        {
            _sepa.GuardarAcreedor(new Acreedor
            {
                Nombre = txtTitular.Text.Trim(),
                Iban = txtIban.Text,
                Bic = txtBic.Text.Trim(),
                Identificador = txtIdAcreedor.Text.Trim(),
            });
            // Reloads from the service so the fields show the values as they were stored.
            CargarAcreedor();
            Avisos.Exito(this, "Datos bancarios del centro guardados.");
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void CargarRecibos()
    {
        try
        {
            // Replaces both the list and the grid's `DataSource`, so any ticks made before the
            // reload are lost.
            _recibos = new BindingList<ReciboSepa>(_sepa.RecibosPendientes());
            dgRecibos.DataSource = _recibos;
            Resumir();
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void Resumir()
    {
        if (_recibos == null) return;
        // Counts only ticked receipts without a warning: with 20, 30 and 50 ticked and the 50
        // carrying a `Problema`, the label reads 2 receipts for 50.00 in the current culture's
        // currency.
        var seleccionados = _recibos.Where(r => r.Seleccionado && r.Problema == null).ToList();
        lblResumen.Text = $"{_recibos.Count} recibo(s) pendientes · seleccionados {seleccionados.Count} por " +
                          $"{seleccionados.Sum(r => r.Importe):C2}" +
                          (_recibos.Any(r => r.Problema != null) ? " · hay recibos con avisos que no se incluirán" : "");
    }

    private void CargarRemesas()
    {
        dgRemesas.DataSource = _sepa.ObtenerRemesas();
    }

    private void Generar()
    {
        try
        {
            // Passes every ticked receipt, warnings included, to the service, while the
            // confirmation text counts only those without a `Problema`; e.g. 5 ticked with 1
            // warning asks about 4.
            var seleccion = _recibos!.Where(r => r.Seleccionado).ToList();
            if (!UiKit.Confirmar(this,
                $"¿Generar la remesa de {seleccion.Count(r => r.Problema == null)} recibo(s) " +
                $"con cargo el {dtpCargo.Value:d}?")) return;

            // `.Date` drops the time of day, so the batch carries only the chosen calendar day.
            var creada = _sepa.CrearRemesa(seleccion, dtpCargo.Value.Date);
            // Both grids are reloaded so the new batch appears and the receipts list shows what
            // the service still reports as pending.
            CargarRecibos();
            CargarRemesas();
            Avisos.ExitoArchivo(this,
                $"Remesa {creada.Codigo} generada ({creada.Recibos} recibos, {creada.Importe:C2}).\n" +
                $"Fichero para subir al banco:\n{creada.XmlPath}", creada.XmlPath);
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void MarcarCobrada()
    {
        // With no batch selected the button silently does nothing.
        if (Remesa == null) return;
        if (!UiKit.Confirmar(this, $"¿El banco ha cargado la remesa {Remesa.Codigo}? " +
                                   "Se registrará el cobro de sus recibos.")) return;
        try
        {
            // `n` is the number the service reports as collected, shown to the user as is.
            var n = _sepa.MarcarCobrada(Remesa.Id);
            // Only the batch grid is refreshed here; the pending-receipts tab keeps its current
            // list until reloaded.
            CargarRemesas();
            Avisos.Exito(this, $"{n} recibo(s) cobrados.");
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    /// <summary>
    /// Elegimos el recibo de entre los cobrados de la remesa. El motivo es el
    /// código de devolución que indica el banco.
    /// </summary>
    private void Devolucion()
    {
        if (Remesa == null) return;
        // Only receipts whose `estado` equals exactly "cobrada" can be returned, so receipts
        // already returned or not yet collected never reach the dialog.
        var recibos = _sepa.RecibosDeRemesa(Remesa.Id)
            .Where(r => r.estado == "cobrada").ToList();
        if (recibos.Count == 0)
        {
            MessageBox.Show(this, "No hay recibos cobrados en esta remesa.", "SEPA");
            return;
        }

        // A throwaway modal dialog built in code; `using` disposes it and its controls once the
        // method ends.
        using var frm = new Form
        {
            Text = "Recibo devuelto", ClientSize = new Size(520, 130),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
        };
        var combo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(12, 12), Width = 496,
        };
        // Each entry shows number, debtor and amount, but carries only `reciboId` as its value,
        // which is what the service later receives.
        foreach (var r in recibos)
            combo.Items.Add(new UiKit.Item<int>(
                $"{r.numero} · {r.deudor} · {r.importe:C2}", r.reciboId));
        // The empty case returned above, so index 0 always exists and the combo always has a
        // selection.
        combo.SelectedIndex = 0;
        var txtMotivo = new TextBox
        {
            Location = new Point(12, 46), Width = 496,
            PlaceholderText = "Motivo (p. ej. AC04 cuenta cancelada, MD06 devolución del cliente)",
        };
        // Setting `DialogResult` on the buttons makes them close the dialog and become the value
        // `ShowDialog` returns.
        var bOk = new Button { Text = "Registrar", DialogResult = DialogResult.OK,
            Location = new Point(342, 88), Width = 80 };
        var bCancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel,
            Location = new Point(428, 88), Width = 80 };
        frm.Controls.AddRange(new Control[] { combo, txtMotivo, bOk, bCancelar });

        // Cancel or closing the window leaves everything unchanged.
        if (frm.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The reason is passed trimmed and may be empty; the batch id comes from the row still
            // selected in the grid behind the dialog.
            _sepa.RegistrarDevolucion(Remesa.Id,
                ((UiKit.Item<int>)combo.SelectedItem!).Valor, txtMotivo.Text.Trim());
            CargarRemesas();
            Avisos.Exito(this, "Devolución registrada: la factura vuelve a estar pendiente.");
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }
}

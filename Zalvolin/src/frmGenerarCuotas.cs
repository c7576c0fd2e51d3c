/*
 * Lists the enrolment fees that are due and not yet invoiced up to a chosen date, lets the user
 * generate missing fees, and invoices the pending ones. Both steps go through the shared
 * FacturacionService and then call CargarPendientes again, so the grid and the summary reflect the
 * new state. Invoicing can group fees into one invoice per client and create the invoices either
 * as drafts or as issued invoices with a chosen date. The lower row edits two options in the
 * stored configuration that control automatic draft generation.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Services;
using Zalvolin.Views;

namespace Zalvolin
{
    /// <summary>
    /// Generación de cuotas de matrícula y facturación de las pendientes.
    /// </summary>
    public class frmGenerarCuotas : Form
    {
        private readonly DateTimePicker dtpHasta;
        private readonly DateTimePicker dtpEmision;
        private readonly CheckBox chkAgrupar;
        private readonly CheckBox chkEmitir;
        private readonly CheckBox chkAuto;
        private readonly NumericUpDown nudAntelacion;
        private readonly DataGridView dg;
        private readonly Label lblResumen;
        /// <summary>
        /// One FacturacionService instance, taken from ServiciosApp, serves loading, generating and
        /// invoicing.
        /// </summary>
        private readonly FacturacionService _svc = ServiciosApp.Facturacion;

        public frmGenerarCuotas()
        {
            Text = "Cuotas de matrícula";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(820, 520);
            MinimizeBox = false;

            var arriba = new Panel { Dock = DockStyle.Top, Height = 112 };
            UiKit.Etiqueta(arriba, "Periodos que empiezan hasta el", 10, 10);
            dtpHasta = UiKit.Poner(arriba, new DateTimePicker { Format = DateTimePickerFormat.Short },
                200, 10, 105);
            // Defaults to the last day of the current month: take day 1, add one month and go back
            // one day. For example, any day in a 30-day month gives day 30.
            dtpHasta.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).AddDays(-1);
            UiKit.Poner(arriba, new Button { Text = "1. Generar cuotas" }, 320, 9, 140).Click +=
                (s, e) => Generar();

            chkAgrupar = UiKit.Poner(arriba, new CheckBox
            { Text = "Una factura por cliente", Checked = true, AutoSize = true }, 10, 46, 170);
            chkEmitir = UiKit.Poner(arriba, new CheckBox { Text = "Emitir directamente con fecha", AutoSize = true }, 190, 46, 200);
            // Its date appears in the confirmation text only when chkEmitir is checked, although
            // Facturar always passes it to the service.
            dtpEmision = UiKit.Poner(arriba, new DateTimePicker { Format = DateTimePickerFormat.Short }, 395, 44, 105);
            UiKit.Poner(arriba, new Button { Text = "2. Facturar pendientes" }, 515, 43, 160).Click +=
                (s, e) => Facturar();

            // ---- Borradores automáticos (se generan al arrancar y al matricular) ----
            // Reads the saved options once, when the form is built, to set the initial state of
            // the checkbox and the day count.
            var opcAuto = OpcionesCuotasAuto.Desde(Zalvolin.Infrastructure.ConfigManager.Cargar());
            chkAuto = UiKit.Poner(arriba, new CheckBox
            {
                Text = "Generar borradores automáticamente al iniciar y al matricular",
                Checked = opcAuto.Activa,
                AutoSize = true
            }, 10, 80, 380);
            UiKit.Etiqueta(arriba, "Antelación (días)", 440, 79);
            nudAntelacion = UiKit.Poner(arriba, new NumericUpDown
            {
                Minimum = 0,
                Maximum = 60,
                Value = Math.Min(60, opcAuto.DiasAntelacion)
            }, 545, 79, 55);
            UiKit.Poner(arriba, new Button { Text = "Guardar" }, 610, 77, 80).Click += (s, e) => GuardarOpcionesAuto();

            dg = UiKit.Rejilla(true);
            dg.Columns.Add(UiKit.Col(nameof(Cuota.ClienteNombre), "Cliente", 200));
            dg.Columns.Add(UiKit.Col(nameof(Cuota.Concepto), "Concepto", 260, null, false, false, true));
            dg.Columns.Add(UiKit.Col(nameof(Cuota.PeriodoDesde), "Desde", 85, "d", false, false));
            dg.Columns.Add(UiKit.Col(nameof(Cuota.Precio), "Precio", 75, "N2", true));
            dg.Columns.Add(UiKit.Col(nameof(Cuota.DescuentoPct), "Dto. %", 60, "0.##", true));
            dg.Columns.Add(UiKit.Col(nameof(Cuota.TipoIva), "IVA %", 55, "0.##", true));

            lblResumen = new Label { Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
            Controls.Add(dg);
            Controls.Add(lblResumen);
            Controls.Add(arriba);
            // Pending fees are loaded on Load, using the default end-of-month date.
            Load += (s, e) => CargarPendientes();
        }

        private void GuardarOpcionesAuto()
        {
            try
            {
                // Loads the configuration again just before saving and changes only these two
                // fields, so the other stored settings are written back as they were read.
                var cfg = Zalvolin.Infrastructure.ConfigManager.Cargar();
                cfg.config.generar_borradores_cuotas = chkAuto.Checked;
                cfg.config.dias_antelacion_cuotas = (int)nudAntelacion.Value;
                Zalvolin.Infrastructure.ConfigManager.Guardar(cfg);
                Avisos.Exito(this, "Opciones guardadas. Se aplican la próxima vez que se inicie la aplicación o se matricule a un cliente.");
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
        }

        private void CargarPendientes()
        {
            // Date drops the time part, so the service receives a plain day as its limit.
            var cuotas = _svc.CuotasPendientes(hasta: dtpHasta.Value.Date);
            dg.DataSource = new BindingList<Cuota>(cuotas);
            // The client count is the number of distinct ClienteId values, and the total adds
            // TotalCuota for each fee. For example, three fees from two clients read "3 cuota(s) …
            // de 2 cliente(s)".
            lblResumen.Text = $"{cuotas.Count} cuota(s) pendientes de facturar de {cuotas.Select(q => q.ClienteId).Distinct().Count()} cliente(s) · " +
                              $"Total con IVA: {cuotas.Sum(Zalvolin.Domain.CalculadoraFactura.TotalCuota):C2}";
        }

        private void Generar()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // The service returns how many fees it created, and the grid is reloaded before
                // the message so the new fees are already listed.
                int creadas = _svc.GenerarCuotas(hasta: dtpHasta.Value.Date);
                CargarPendientes();
                if (creadas == 0) Avisos.Info(this, "No había cuotas nuevas que generar.");
                else Avisos.Exito(this, $"Se han generado {creadas} cuota(s).");
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
            finally { Cursor = Cursors.Default; }
        }

        private void Facturar()
        {
            // The list is reloaded for the chosen date first, so the empty check and the
            // confirmation message count the fees that will be invoiced.
            try { CargarPendientes(); } catch (Exception ex) { UiKit.Error(this, ex); return; }
            int n = dg.Rows.Count;
            if (n == 0) { MessageBox.Show(this, "No hay cuotas pendientes.", "Zalvolin"); return; }
            // Checking chkEmitir switches the confirmation text from draft mode to issuing with
            // the chosen date.
            string modo = chkEmitir.Checked ? $"crear y EMITIR con fecha {dtpEmision.Value:d}" : "crear como BORRADOR";
            if (!UiKit.Confirmar(this, $"Se van a {modo} las facturas de {n} cuota(s). ¿Continuar?")) return;
            try
            {
                // The finally block restores the cursor even when invoicing fails. The service
                // returns the ids of the created invoices, and their count is reported afterwards.
                Cursor = Cursors.WaitCursor;
                var ids = _svc.FacturarCuotasPendientes(hasta: dtpHasta.Value.Date,
                    agruparPorCliente: chkAgrupar.Checked, emitir: chkEmitir.Checked,
                    fechaEmision: dtpEmision.Value.Date);
                CargarPendientes();
                // The extra line about invoices left as drafts appears only when issuing was
                // requested.
                Avisos.Exito(this, $"Se han creado {ids.Count} factura(s)." +
                    (chkEmitir.Checked ? "\nLas que no cumplían los requisitos (p. ej. cliente sin NIF) quedan en borrador." : ""));
            }
            catch (Exception ex) { UiKit.Error(this, ex); }
            finally { Cursor = Cursors.Default; }
        }
    }
}

/*
 * The screens around FacturaEmailService. EnviarUna asks for the address (the client's email by
 * default, and first whether to send again when the invoice already went out), sends with a wait
 * cursor and reports the result. EnviarLote confirms what will be sent, asks whether to resend
 * the invoices already sent, then runs the batch on a background task behind a modal progress
 * dialog whose Cancel button stops it between invoices, and ends with the ResultadoLote summary:
 * a notice when everything went, or a list of what was not sent and why.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Services;

namespace Zalvolin.Views;

/// <summary>Envío de facturas por email desde la interfaz: una suelta o un lote con progreso.</summary>
public static class EnvioFacturasUi
{
    private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    private const string Titulo = "Enviar por email";

    /// <summary>Envía una factura emitida a la dirección que confirme el usuario.</summary>
    public static void EnviarUna(Control owner, Factura factura)
    {
        if (factura == null) return;
        if (factura.Estado != EstadoFactura.Emitida)
        {
            Avisos.Aviso(owner, T("Email_SoloEmitidas", "Solo se pueden enviar por email las facturas emitidas."));
            return;
        }
        try
        {
            var svc = new FacturaEmailService();
            var anterior = svc.Historial(factura.Id).Where(e => e.Correcto).OrderByDescending(e => e.FechaHora).FirstOrDefault();
            if (anterior != null && !UiKit.Confirmar(owner, string.Format(
                    T("Email_YaEnviada", "La factura {0} ya se envió el {1:g} a {2}.\n\n¿Enviarla de nuevo?"),
                    factura.NumeroMostrar, anterior.FechaHora, anterior.Destinatario)))
                return;

            var destino = UiKit.PedirTexto(owner, Titulo,
                string.Format(T("Email_Destinatario", "Email para la factura {0} (varios, separados por «;»):"), factura.NumeroMostrar),
                svc.DestinatarioPorDefecto(factura) ?? "");
            if (destino == null) return;

            var cursor = owner.Cursor;
            owner.Cursor = Cursors.WaitCursor;
            EnvioFactura registro;
            try { registro = svc.Enviar(factura.Id, destino); }
            finally { owner.Cursor = cursor; }
            Avisos.Exito(owner, string.Format(T("Email_Enviada", "Factura {0} enviada a {1}."), factura.NumeroMostrar, registro.Destinatario));
        }
        catch (Exception ex) { UiKit.Error(owner, ex); }
    }

    /// <summary>
    /// Envía cada factura de la lista a su cliente. Las no emitidas se omiten y las ya enviadas
    /// solo se reenvían si el usuario lo pide.
    /// </summary>
    public static void EnviarLote(Control owner, IEnumerable<Factura> facturas)
    {
        var lista = (facturas ?? Enumerable.Empty<Factura>()).Where(f => f != null).GroupBy(f => f.Id).Select(g => g.First()).ToList();
        var emitidas = lista.Where(f => f.Estado == EstadoFactura.Emitida).ToList();
        if (emitidas.Count == 0)
        {
            Avisos.Aviso(owner, T("Email_LoteSinEmitidas", "No hay ninguna factura emitida que enviar."));
            return;
        }

        var svc = new FacturaEmailService();
        HashSet<int> yaEnviadas;
        try { yaEnviadas = svc.FacturasYaEnviadas(); }
        catch (Exception ex) { UiKit.Error(owner, ex); return; }
        int repetidas = emitidas.Count(f => yaEnviadas.Contains(f.Id));

        var texto = string.Format(T("Email_LoteConfirmar", "Se van a enviar por email {0} factura(s) emitida(s), cada una a la dirección de su cliente."),
            emitidas.Count - repetidas);
        if (lista.Count > emitidas.Count)
            texto += "\n" + string.Format(T("Email_LoteNoEmitidas", "{0} no están emitidas y se omiten."), lista.Count - emitidas.Count);
        bool reenviar = false;
        if (repetidas > 0)
        {
            var r = MessageBox.Show(owner, texto + "\n\n" + string.Format(
                    T("Email_LoteReenviar", "{0} ya se enviaron antes. ¿Enviarlas también de nuevo?\n\nSí: todas · No: solo las que no se han enviado"), repetidas),
                Titulo, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel) return;
            reenviar = r == DialogResult.Yes;
            if (!reenviar && repetidas == emitidas.Count)
            {
                Avisos.Info(owner, T("Email_LoteTodasEnviadas", "Todas las facturas ya se habían enviado."));
                return;
            }
        }
        else if (!UiKit.Confirmar(owner, texto + "\n\n" + T("Texto_Continuar", "¿Continuar?"))) return;

        ResultadoLote? resultado = null;
        Exception? error = null;
        var ids = lista.Select(f => f.Id).ToList();
        using (var cancelar = new CancellationTokenSource())
        using (var dlg = new DialogoProgreso(ids.Count, cancelar))
        {
            // El lote corre en una tarea de fondo; el diálogo modal mantiene viva la interfaz y
            // se cierra en cuanto la tarea acaba, del todo o por cancelación.
            dlg.Shown += async (_, _) =>
            {
                try
                {
                    resultado = await Task.Run(() => svc.EnviarLote(ids, reenviar,
                        (hechas, total, item) => dlg.Progreso(hechas, total, item), cancelar.Token));
                }
                catch (Exception ex) { error = ex; }
                finally { dlg.Terminar(); }
            };
            dlg.ShowDialog(owner);
        }
        if (error != null) { UiKit.Error(owner, error); return; }
        if (resultado != null) MostrarResumen(owner, resultado);
    }

    private static string Texto(EstadoEnvioLote e) => e switch
    {
        EstadoEnvioLote.Enviada => T("Email_EstadoEnviada", "Enviada"),
        EstadoEnvioLote.YaEnviada => T("Email_EstadoYaEnviada", "Ya enviada"),
        EstadoEnvioLote.SinEmail => T("Email_EstadoSinEmail", "Sin email"),
        EstadoEnvioLote.NoEmitida => T("Email_EstadoNoEmitida", "No emitida"),
        EstadoEnvioLote.Cancelada => T("Email_EstadoCancelada", "Cancelada"),
        _ => T("Email_EstadoError", "Error"),
    };

    /// <summary>Todo enviado: un aviso. Si no, la lista de lo que no salió, con su motivo.</summary>
    private static void MostrarResumen(Control owner, ResultadoLote r)
    {
        var cabecera = string.Format(T("Email_LoteResumen", "Enviadas: {0} · Con error: {1} · Omitidas: {2}"), r.Enviadas, r.Errores, r.Omitidas);
        var pendientes = r.Items.Where(i => i.Estado != EstadoEnvioLote.Enviada).ToList();
        if (pendientes.Count == 0) { Avisos.Exito(owner, cabecera); return; }

        using var f = new Form
        {
            Text = Titulo,
            FormBorderStyle = FormBorderStyle.Sizable,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(560, 320),
        };
        var lbl = new Label { Text = cabecera, Dock = DockStyle.Top, Height = 28, Padding = new Padding(8, 8, 0, 0),
            Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };
        var txt = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, WordWrap = true,
            Text = string.Join(Environment.NewLine, pendientes.Select(i =>
                $"{(string.IsNullOrEmpty(i.Numero) ? "#" + i.FacturaId : i.Numero)} · {Texto(i.Estado)}: {i.Detalle}")),
        };
        var abajo = new Panel { Dock = DockStyle.Bottom, Height = 40 };
        var ok = new Button { Text = "Aceptar", DialogResult = DialogResult.OK, Width = 90, Anchor = AnchorStyles.Right | AnchorStyles.Top };
        ok.Location = new Point(abajo.Width - ok.Width - 10, 8);
        abajo.Controls.Add(ok);
        f.Controls.Add(txt);
        f.Controls.Add(lbl);
        f.Controls.Add(abajo);
        f.AcceptButton = ok;
        f.CancelButton = ok;
        f.ShowDialog(owner);
    }

    /// <summary>Ventanita con la barra del lote y el botón de cancelar.</summary>
    private sealed class DialogoProgreso : Form
    {
        private readonly ProgressBar _barra;
        private readonly Label _texto;
        private bool _terminado;

        public DialogoProgreso(int total, CancellationTokenSource cancelar)
        {
            Text = Titulo;
            // Sin botón de cerrar: se va con Cancelar (cuando el lote para) o al acabar.
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 110);

            _texto = UiKit.Poner(this, new Label { AutoSize = false, Height = 20, AutoEllipsis = true,
                Text = string.Format(T("Email_LotePreparando", "Enviando {0} factura(s)…"), total) }, 12, 12, 396);
            _barra = UiKit.Poner(this, new ProgressBar { Minimum = 0, Maximum = Math.Max(1, total), Height = 22 }, 12, 38, 396);
            var btn = UiKit.Poner(this, new Button { Text = T("Texto_Cancelar", "Cancelar") }, 323, 72, 85);
            btn.Click += (_, _) =>
            {
                btn.Enabled = false;
                _texto.Text = T("Email_LoteCancelando", "Cancelando: se termina la factura en curso…");
                cancelar.Cancel();
            };
        }

        /// <summary>Cierra el diálogo cuando acaba el lote (en el hilo de interfaz).</summary>
        public void Terminar()
        {
            _terminado = true;
            if (!IsDisposed) Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Solo se cierra al terminar el lote: Alt+F4 no lo deja a medias.
            if (!_terminado && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
            base.OnFormClosing(e);
        }

        /// <summary>Se llama desde el hilo del lote tras cada factura; pasa al de interfaz.</summary>
        public void Progreso(int hechas, int total, ResultadoEnvioFactura item)
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke((Action)(() =>
            {
                if (IsDisposed) return;
                _barra.Maximum = Math.Max(1, total);
                _barra.Value = Math.Max(0, Math.Min(_barra.Maximum, hechas));
                if (item.Estado != EstadoEnvioLote.Cancelada)
                    _texto.Text = $"{hechas} / {total} · {item.Numero} · {Texto(item.Estado)}";
            }));
        }
    }
}

/*
 * Builds a context menu for invoices and sends each item to an action that works through the
 * billing service, repositories or dialogs, then asks the caller to refresh its list. The owner
 * control gives the parent window for messages and carries the wait cursor. The selection delegate
 * is read again through Sel on every use, so items act on the current selection rather than on one
 * captured when the menu was built. Agregar must run before the menu is shown: it adds the items
 * and hooks Opening, which recomputes enabled state and tooltips from invoice state, amounts and
 * permissions before each display. The selection-based actions are public and reread the selection
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;

namespace Zalvolin.Views;

public sealed class MenuFacturas
{
    private readonly Control _dueno;
    private readonly Func<List<Factura>> _seleccion;  // las facturas del contexto
    /// <summary>
    /// Called only through Recargar, after any action that changes stored invoices or clients.
    /// </summary>
    private readonly Action _recargar;

    /// <summary>
    /// Read once at construction; most invoice reads and writes below go through this service
    /// instance.
    /// </summary>
    private readonly FacturacionService _svc = ServiciosApp.Facturacion;

    public MenuFacturas(Control dueno, Func<List<Factura>> seleccion, Action recargar)
    {
        _dueno = dueno;
        _seleccion = seleccion;
        _recargar = recargar;
    }

    private static string T(string clave, string defecto)
        => IdiomaManager.GetTexto(clave, defecto);

    /// <summary>
    /// Precondition: the owner must sit on a form when a message is shown, because FindForm returns
    /// null for a detached control and the ! only silences the compiler.
    /// </summary>
    private Form Ventana => _dueno.FindForm()!;
    /// <summary>
    /// A null list becomes empty and null entries are dropped, so callers only test Count. Each
    /// read calls the delegate again and builds a new list.
    /// </summary>
    private List<Factura> Sel => (_seleccion() ?? new List<Factura>()).Where(f => f != null).ToList();
    /// <summary>
    /// The guard stops the caller's refresh from running once the owner control is disposed, for
    /// example when an editor it opened closes after the list window is gone.
    /// </summary>
    private void Recargar() { if (!_dueno.IsDisposed) _recargar(); }
    private void Info(string texto) => MessageBox.Show(Ventana, texto, "Zalvolin");
    private void Exito(string texto) => Avisos.Exito(Ventana, texto);

    // ---- construccion -------------------------------------------------------------------

    public void Agregar(ContextMenuStrip menu, bool incluirAbrir = true, bool cancelarSinSeleccion = true,
        bool incluirFicha = true, bool incluirBajaCliente = false,
        bool incluirDuplicar = true, bool incluirRectificar = true, bool incluirAnular = true)
    {
        // Kept nullable and captured by the Opening handler, which skips optional items that were
        // never added.
        ToolStripItem? abrir = null;
        if (incluirAbrir)
        {
            abrir = menu.Items.Add(T("Menu_Abrir", "Abrir"), null, (s, e) => Abrir());
            abrir.Font = new Font(abrir.Font, FontStyle.Bold);
        }
        var pdf = menu.Items.Add(T("Menu_VerPdf", "Ver PDF"), null, (s, e) => VerPdf());
        var imprimir = menu.Items.Add(T("Menu_Imprimir", "Imprimir…"), null, (s, e) => Imprimir());
        var ticket = menu.Items.Add(T("Menu_ImprimirTicket", "Imprimir ticket"), null, (s, e) => ImprimirTicket());
        var email = menu.Items.Add(T("Menu_EnviarEmail", "Enviar por email…"), null, (s, e) => EnviarEmail());
        ToolStripItem? ficha = null;
        if (incluirFicha) ficha = menu.Items.Add(T("Menu_AbrirFichaCliente", "Abrir ficha del cliente"), null, (s, e) => AbrirFichaCliente());
        ToolStripItem? baja = null;
        if (incluirBajaCliente) baja = menu.Items.Add(T("Menu_BajaCliente", "Dar de baja al cliente…"), null, (s, e) => BajaOReactivarCliente());
        menu.Items.Add(new ToolStripSeparator());

        var emitir = menu.Items.Add(T("Menu_EmitirBorrador", "Emitir borrador…"), null, (s, e) => Emitir());
        var cobrar = menu.Items.Add(T("Menu_Cobrar", "Cobrar lo pendiente…"), null, (s, e) => Cobrar());
        var deshacer = menu.Items.Add(T("Menu_DeshacerCobro", "Deshacer cobro…"), null, (s, e) => DeshacerCobro());

        var duplicar = menu.Items.Add(T("Menu_Duplicar", "Duplicar como borrador"), null, (s, e) => Duplicar());
        duplicar.Available = incluirDuplicar;
        menu.Items.Add(new ToolStripSeparator());

        var rectificar = menu.Items.Add(T("Menu_Rectificar", "Rectificar…"), null, (s, e) => Rectificar());
        var anular = menu.Items.Add(T("Menu_Anular", "Anular…"), null, (s, e) => Anular());
        rectificar.Available = incluirRectificar; anular.Available = incluirAnular;
        var eliminar = menu.Items.Add(T("Menu_EliminarBorrador", "Eliminar borrador"), null, (s, e) => EliminarBorrador());

        // Al abrir el menú, los ítems se adaptan a la selección.
        menu.Opening += (s, e) =>
        {
            // Read once per opening so every item judges the same snapshot.
            var sel = Sel;
            // With cancelarSinSeleccion false the menu still opens on an empty selection. Open,
            // PDF, print and every Any-based item then come out disabled.
            if (sel.Count == 0 && cancelarSinSeleccion)
            {
                e.Cancel = true;
                return;
            }
            // una is set only for a single selection. Undo, duplicate, correct, void and delete
            // need exactly one invoice, while ticket, email, emit and collect enable if any
            // selected invoice qualifies. Example: a draft plus an issued invoice with 10 pending
            // enables Emitir and Cobrar but not Duplicar.
            Factura? una = sel.Count == 1 ? sel[0] : null;
            var hay = sel.Count > 0;

            if (abrir != null) abrir.Enabled = hay;
            pdf.Enabled = imprimir.Enabled = hay;
            if (ficha != null)
            {
                // FichaDesdeFactura decides availability from the selection and the clientes.ver
                // permission; only Disponible enables the item.
                var estadoFicha = FichaDesdeFactura.Estado(sel, PermisosService.Puede("clientes.ver"));
                ficha.Enabled = estadoFicha == EstadoFichaDesdeFactura.Disponible;
                ficha.ToolTipText = estadoFicha switch
                {
                    EstadoFichaDesdeFactura.SinPermiso => PermisosUi.TextoSinPermiso,
                    EstadoFichaDesdeFactura.SinCliente => T("Facturas_SinCliente", "Esta factura no tiene cliente."),
                    _ => null,
                };
            }
            if (baja != null) PrepararBajaCliente(baja, sel);
            ticket.Enabled = sel.Any(ImpresionTicketUi.Admite);
            email.Enabled = sel.Any(x => x.Estado == EstadoFactura.Emitida);
            emitir.Enabled = sel.Any(x => x.Estado == EstadoFactura.Borrador);
            cobrar.Enabled = sel.Any(x => x.Estado == EstadoFactura.Emitida && x.Pendiente > 0);
            // Any non-draft invoice qualifies as long as something has been collected.
            deshacer.Enabled = una != null && una.Estado != EstadoFactura.Borrador && una.Cobrado > 0;
            duplicar.Enabled = una != null;
            // Corrective invoices cannot be corrected again from here. Correcting and voiding
            // share the facturas.anular permission.
            rectificar.Enabled = una != null && una.Estado == EstadoFactura.Emitida && !una.EsRectificativa
                && PermisosService.Puede("facturas.anular");
            anular.Enabled = una != null && una.Estado == EstadoFactura.Emitida
                && PermisosService.Puede("facturas.anular");
            // The permission is combined with the state test already computed, so the item is
            // enabled only when both hold.
            cobrar.Enabled = cobrar.Enabled && PermisosService.Puede("facturas.cobrar");
            emitir.Enabled = emitir.Enabled && PermisosService.Puede("facturas.emitir");
            // Only a single draft qualifies.
            eliminar.Enabled = una != null && una.Estado == EstadoFactura.Borrador;
        };
    }

    /// <summary>
    /// Each call returns a new menu with the default options; the optional client-deactivation item
    /// is added only on request.
    /// </summary>
    public ContextMenuStrip Crear(bool incluirBajaCliente = false)
    {
        var menu = new ContextMenuStrip();
        Agregar(menu, incluirBajaCliente: incluirBajaCliente);
        return menu;
    }

    /// <summary>
    /// Ajusta texto y disponibilidad del ítem de baja antes de abrir el menú: si el cliente ya
    /// está de baja, el ítem ofrece reactivarlo.
    /// </summary>
    private void PrepararBajaCliente(ToolStripItem baja, List<Factura> sel)
    {
        // Text and tooltip are reset on every opening because the same item may still show
        // Reactivar or a tooltip from an earlier selection.
        baja.Text = T("Menu_BajaCliente", "Dar de baja al cliente…");
        baja.ToolTipText = null;
        // The clientes.borrar permission governs both deactivation and reactivation.
        var estadoFicha = FichaDesdeFactura.Estado(sel, PermisosService.Puede("clientes.borrar"));
        baja.Enabled = estadoFicha == EstadoFichaDesdeFactura.Disponible;
        if (estadoFicha == EstadoFichaDesdeFactura.SinPermiso)
            baja.ToolTipText = PermisosUi.TextoSinPermiso;
        else if (estadoFicha == EstadoFichaDesdeFactura.SinCliente)
            baja.ToolTipText = T("Facturas_SinCliente", "Esta factura no tiene cliente.");
        if (!baja.Enabled) return;
        try
        {
            // Reached only when Estado returned Disponible, which the code treats as exactly one
            // invoice with a ClienteId, so sel[0] and .Value are used directly.
            var cliente = ClienteRepository.GetById(sel[0].ClienteId!.Value);
            if (cliente == null) { baja.Enabled = false; return; }
            if (!cliente.Activo) baja.Text = T("Menu_ReactivarCliente", "Reactivar cliente…");
        }
        catch { baja.Enabled = false; }
    }

    public void BajaOReactivarCliente()
    {
        var sel = Sel;
        // Returns silently unless exactly one invoice with a positive client id is selected.
        if (sel.Count != 1 || sel[0].ClienteId is not int clienteId || clienteId <= 0)
            return;
        // Hands the fixed client id to the client menu and passes this class's guarded refresh.
        new MenuClientes(_dueno, () => clienteId, Recargar).BajaOReactivar();
    }

    // ---- acciones -----------------------------------------------------------------------

    public void Abrir()
    {
        // When several invoices are selected, only the first is opened.
        var f = Sel.FirstOrDefault();
        if (f == null) { Info(T("Facturas_SeleccioneUna", "Seleccione una factura.")); return; }
        AbrirEditor(f.Id);
    }

    public void AbrirEditor(int facturaId)
    {
        try
        {
            var frm = new frmEditarFactura(facturaId);
            // The list refreshes on each save and again on close, so it reflects edits while the
            // editor stays open.
            frm.FacturaGuardada += (s, e) => Recargar();
            frm.FormClosed += (s, e) => Recargar();
            FormBase.Mostrar(frm);
        }
        catch (Exception ex) { UiKit.Error(Ventana, ex); }
    }

    public void AbrirFichaCliente()
    {
        var sel = Sel;
        // Every listed state ends with a message; only the remaining state (Disponible) falls
        // through and opens the client record.
        switch (FichaDesdeFactura.Estado(sel, PermisosService.Puede("clientes.ver")))
        {
            case EstadoFichaDesdeFactura.SinSeleccion:
                Info(T("Facturas_SeleccioneUna", "Seleccione una factura."));
                return;
            case EstadoFichaDesdeFactura.VariasFacturas:
                Avisos.Aviso(Ventana, T("Facturas_SeleccioneSoloUna", "Seleccione una sola factura."));
                return;
            case EstadoFichaDesdeFactura.SinCliente:
                Avisos.Aviso(Ventana, T("Facturas_SinCliente", "Esta factura no tiene cliente."));
                return;
            case EstadoFichaDesdeFactura.SinPermiso:
                PermisosUi.Exigir(Ventana, "clientes.ver");
                return;
        }
        try
        {
            // Decisión previa ya hecha: hay exactamente una factura y tiene cliente.
            if (frmCliente.AbrirFicha(sel[0].ClienteId!.Value, frmCliente.PestanaFicha.General, null) == null)
                Avisos.Aviso(Ventana, T("Facturas_ClienteNoExiste", "El cliente de esta factura ya no existe."));
        }
        catch (Exception ex) { UiKit.Error(Ventana, ex); }
    }

    public void VerPdf()
    {
        var f = Sel.FirstOrDefault();
        if (f == null) return;
        try
        {
            // Loads the stored invoice by id instead of using the list object, and builds a PDF
            // for the first selected invoice only.
            var completa = _svc.Repositorio.Obtener(f.Id);
            var cfg = ConfigManager.Cargar();
            // If the configuration is null, null centre data is passed on.
            var ruta = ImpresionFacturas.GenerarPdf(completa, cfg?.datosCentro, null, ServiciosApp.UrlQrVerifactu(completa));
            ImpresionFacturas.Abrir(ruta);
        }
        catch (Exception ex) { UiKit.Error(Ventana, ex); }
    }

    public void Imprimir()
    {
        var sel = Sel;
        // An empty selection returns without a message, unlike the ticket action.
        if (sel.Count == 0) return;
        ImpresionUi.ImprimirFacturas(Ventana, sel);
    }

    public void ImprimirTicket()
    {
        var sel = Sel;
        if (sel.Count == 0) { Info(T("Facturas_SeleccioneUna", "Seleccione una factura.")); return; }

        // Filtering is silent: in a mixed selection, invoices the ticket printer does not accept
        // are skipped without notice.
        var imprimibles = sel.Where(ImpresionTicketUi.Admite).ToList();
        if (imprimibles.Count == 0)
        {
            Avisos.Aviso(Ventana, T("Ticket_SoloEmitidas", "El ticket solo se puede imprimir de una factura emitida."));
            return;
        }
        foreach (var f in imprimibles) ImpresionTicketUi.Imprimir(_dueno, f, null, false);
    }

    public void EnviarEmail()
    {
        var sel = Sel;
        if (sel.Count == 0) return;
        // Several invoices go to the batch sender; a single one goes to the one-invoice dialog.
        if (sel.Count > 1) { EnvioFacturasUi.EnviarLote(Ventana, sel); return; }
        EnvioFacturasUi.EnviarUna(Ventana, sel[0]);
    }

    public void Emitir()
    {
        // Invoices that are not drafts are ignored rather than rejected.
        var borradores = Sel.Where(f => f.Estado == EstadoFactura.Borrador).ToList();
        if (borradores.Count == 0) { Info(T("Facturas_SeleccioneBorradores", "Seleccione uno o varios borradores.")); return; }
        // Today's date is taken once so the confirmation text and the emission use the same date.
        var fecha = DateTime.Today;
        if (!UiKit.Confirmar(Ventana,
                $"Se van a EMITIR {borradores.Count} borrador(es) con fecha {fecha:d}. " +
                "Recibirán número correlativo y ya no se podrán modificar.\n\n¿Continuar?")) return;
        try
        {
            // Reset in finally, so the cursor comes back even when emission throws.
            _dueno.Cursor = Cursors.WaitCursor;
            // Partial success is possible: ok counts issued invoices, and errores lists the rest,
            // which the message reports as still drafts.
            var (ok, errores) = new CuotasAutomaticasService().EmitirBorradores(borradores.Select(f => f.Id), fecha);
            var msg = $"{ok} factura(s) emitidas.";
            if (errores.Count > 0) msg += "\n\nNo se han podido emitir (siguen en borrador):\n" + string.Join("\n", errores);
            // Refreshes before showing the message, so the list already shows the new state while
            // the dialog is open.
            Recargar();
            if (errores.Count > 0) MessageBox.Show(Ventana, msg, "Zalvolin", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else Exito(msg);
        }
        catch (Exception ex) { UiKit.Error(Ventana, ex); }
        finally { _dueno.Cursor = Cursors.Default; }
    }

    public void Cobrar()
        => Cobrar(Sel);

    /// <summary>
    /// Returns true only when the service reports at least one invoice collected. Example: pending
    /// amounts of 30 and 20 make the dialog propose 50, with the first invoice's payment method as
    /// default.
    /// </summary>
    public bool Cobrar(IEnumerable<Factura> facturas)
    {
        // A null argument is treated as empty; only issued invoices with something pending are
        // kept.
        var sel = (facturas ?? Enumerable.Empty<Factura>()).Where(f => f.Estado == EstadoFactura.Emitida && f.Pendiente > 0).ToList();
        if (sel.Count == 0) { Info(T("Facturas_SinPendiente", "Seleccione facturas emitidas con importe pendiente.")); return false; }

        using var dlg = new frmCobro(sel.Sum(f => f.Pendiente), sel[0].FormaPago, $"Cobrar {sel.Count} factura(s)");
        if (dlg.ShowDialog(Ventana) != DialogResult.OK) return false;
        try
        {
            // The dialog's method and date are passed with the ids; n is the count the service
            // reports collected.
            var n = _svc.CobrarPendiente(sel.Select(f => f.Id), dlg.Metodo, dlg.Fecha);
            Recargar();
            Exito($"{n} factura(s) cobradas por su importe pendiente.");
            return n > 0;
        }
        catch (Exception ex) { UiKit.Error(Ventana, ex); return false; }
    }

    public void DeshacerCobro()
    {
        var f = Sel.FirstOrDefault();
        if (f == null) return;
        // The dialog performs the undo and returns whether anything changed, which is the only
        // case that refreshes.
        if (DialogoDeshacerCobro.Mostrar(Ventana, f, _svc))
            Recargar();
    }

    public void Duplicar()
    {
        var orig = Sel.FirstOrDefault();
        if (orig == null) return;
        try
        {
            var f = _svc.Repositorio.Obtener(orig.Id);
            // A source in series LEG, or a corrective invoice, produces a draft in series FA; any
            // other invoice keeps its series.
            var nueva = _svc.NuevoBorrador(f.ClienteId, f.SerieCodigo == "LEG" || f.EsRectificativa ? "FA" : f.SerieCodigo);
            nueva.FormaPago = f.FormaPago;
            nueva.Notas = f.Notas;
            foreach (var l in f.Lineas)
            {
                var c = l.Clonar();
                // Ids are reset so the clones are not tied to the source invoice's rows.
                c.Id = 0; c.FacturaId = 0;
                c.CuotaId = null;                         // la copia no está ligada a ninguna cuota
                // Quota lines become free lines because they lost their quota link just above.
                if (c.Tipo == TipoLinea.Cuota) c.Tipo = TipoLinea.Libre;
                // Example: on a corrective source, a line with quantity -2 is copied with quantity 2.
                if (f.EsRectificativa) c.Cantidad = Math.Abs(c.Cantidad);
                nueva.Lineas.Add(c);
            }
            // Saved first because the editor is opened by the new invoice's Id.
            _svc.Guardar(nueva);
            AbrirEditor(nueva.Id);
        }
        catch (Exception ex) { UiKit.Error(Ventana, ex); }
    }

    public void Rectificar()
    {
        var f = Sel.FirstOrDefault();
        if (f == null) return;
        var motivo = UiKit.PedirTexto(Ventana, "Factura rectificativa", "Motivo de la rectificación:",
            $"Rectifica la factura {f.NumeroCompleto}");
        // A null reason ends the action with nothing created.
        if (motivo == null) return;
        try
        {
            // The new corrective invoice opens in the editor, whose events refresh the list.
            var rect = _svc.CrearRectificativa(f.Id, motivo);
            AbrirEditor(rect.Id);
        }
        catch (Exception ex) { UiKit.Error(Ventana, ex); }
    }

    public void Anular()
    {
        var f = Sel.FirstOrDefault();
        if (f == null) return;
        var motivo = UiKit.PedirTexto(Ventana, "Anular factura", $"Motivo de la anulación de {f.NumeroCompleto}:", "");
        if (motivo == null) return;
        // Refreshes only when voiding succeeded.
        try { _svc.Anular(f.Id, motivo); Recargar(); }
        catch (Exception ex) { UiKit.Error(Ventana, ex); }
    }

    public void EliminarBorrador()
    {
        var f = Sel.FirstOrDefault();
        // Asks for confirmation before any service call; declining changes nothing.
        if (f == null || !UiKit.Confirmar(Ventana, "¿Eliminar este borrador?")) return;
        try { _svc.EliminarBorrador(f.Id); Recargar(); }
        catch (Exception ex) { UiKit.Error(Ventana, ex); }
    }
}

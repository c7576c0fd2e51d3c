/*
 * Builds the shared right-click menu for one client and carries out each of its actions. The
 * client id is read from a callback at the moment of use. Each action checks that an id is
 * available and, for most, a licence or permission. It then calls a service, shows the outcome in
 * a dialog owned by the control's form, and calls the reload callback so the caller's view
 * refreshes. The menu's Opening handler reloads the client every time, so item states and the
 * deactivate or reactivate caption match the current record. Two helper classes provide the
 * dialogs: one shows an access result and repeats while the user forces a denied access, the other
 * composes an e-mail and sends it on a background task.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using FontAwesome.Sharp;

namespace Zalvolin.Views;

/// <summary>
/// Construye el menú contextual de un cliente: el mismo en la ficha y en
/// la lista de clientes, para que «cobrar una cuota» o «dar de baja» se hagan siempre
/// igual. La ventana de los diálogos se obtiene del control con
/// <see cref="Control.FindForm"/>.
/// </summary>
/// <param name="dueno">Un control cualquiera: de él salen la ventana (diálogos y avisos)
/// y el cursor de espera.</param>
/// <param name="clienteId">El cliente del que hablan las acciones, la ficha abierta o la
/// fila elegida en la lista; <c>null</c> si no hay ninguno, y entonces no se abre el menú.</param>
/// <param name="recargar">Qué hacer tras cambiar algo del cliente; se invoca como mucho
/// una vez por acción y sólo si <paramref name="dueno"/> sigue vivo.</param>
public sealed class MenuClientes
{
    private readonly Control _dueno;
    /// <summary>
    /// Called again by every action and by every menu opening, so it returns the client selected at
    /// that moment, not the one present when the menu was built.
    /// </summary>
    private readonly Func<int?> _clienteId;
    private readonly Action? _recargar;
    /// <summary>
    /// One service instance shared by all actions of this menu, used for the deactivation preview,
    /// the deactivation itself and reactivation.
    /// </summary>
    private readonly ClientesService _clientes = new();

    public MenuClientes(Control dueno, Func<int?> clienteId, Action? recargar = null)
    {
        _dueno = dueno;
        _clienteId = clienteId;
        _recargar = recargar;
    }

    /// <summary>Texto traducido, con su valor por defecto.</summary>
    private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    /// <summary>
    /// Looked up on each use, so dialogs attach to whatever form currently holds the control.
    /// </summary>
    private Form? Ventana => _dueno.FindForm();

    /// <summary>Avisa tras cambiar algo, salvo que el control ya no viva.</summary>
    private void Recargar()
    {
        // The callback usually refreshes the owner's own view, so it is skipped once the control
        // has been disposed.
        if (!_dueno.IsDisposed) _recargar?.Invoke();
    }

    /// <summary>Crea el menú; cada llamada devuelve una instancia nueva.</summary>
    public ContextMenuStrip Crear()
    {
        // Items that the Opening handler changes are kept in locals, and the handler closes over
        // them.
        var menu = new ContextMenuStrip();

        // Bold marks opening the record as the main action of the menu.
        var ficha = menu.Items.Add(T("MenuCliente_AbrirFicha", "Abrir ficha"), null, (s, e) => AbrirFicha(frmCliente.PestanaFicha.General));
        ficha.Font = new Font(ficha.Font, FontStyle.Bold);
        menu.Items.Add(new ToolStripSeparator());
        // The strings "entrada" and "salida" are passed on as the access type, and the result
        // dialog compares against "salida".
        var entrada = menu.Items.Add(T("MenuCliente_RegistrarAcceso", "Registrar acceso"), null, (s, e) => RegistrarAcceso("entrada"));
        var salida = menu.Items.Add(T("MenuCliente_RegistrarSalida", "Registrar salida"), null, (s, e) => RegistrarAcceso("salida"));
        menu.Items.Add(new ToolStripSeparator());
        var facturas = menu.Items.Add(T("MenuCliente_VerFacturas", "Ver facturas y cuotas"), null, (s, e) => VerFacturas());
        var facturar = menu.Items.Add(T("MenuCliente_Facturar", "Facturar cuotas pendientes…"), null, (s, e) => Facturar());
        menu.Items.Add(T("MenuCliente_VerMatriculas", "Ver matrículas"), null, (s, e) => AbrirFicha(frmCliente.PestanaFicha.Matriculas));
        var matricular = menu.Items.Add(T("MenuCliente_Matricular", "Matricular en una actividad…"), null, (s, e) => AbrirFicha(frmCliente.PestanaFicha.NuevaMatricula));
        var bono = menu.Items.Add(T("MenuCliente_VenderBono", "Vender bono…"), null, (s, e) => VenderBono());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(T("MenuCliente_EnviarEmail", "Enviar email…"), null, (s, e) => EnviarEmail());
        menu.Items.Add(T("MenuCliente_ImprimirCarne", "Imprimir carné…"), null, (s, e) => ImprimirCarne());
        menu.Items.Add(new ToolStripSeparator());
        // Left blank here because the Opening handler sets the caption from the client's current
        // state.
        var baja = menu.Items.Add("", null, (s, e) => BajaOReactivar());

        menu.Opening += (s, e) =>
        {
            // Read fresh from the repository on every opening, so a client deactivated elsewhere
            // shows correct item states the next time the menu opens.
            Cliente? c = _clienteId() is { } i ? ClienteRepository.GetById(i) : null;
            if (c is null)
            {
                // Cancelling the opening hides the menu entirely when no row is selected or the
                // client no longer exists.
                e.Cancel = true;
                return;
            }
            bool activo = c.Activo;
            // Only the actions that need an active client are disabled; viewing invoices, viewing
            // enrolments, e-mail and the card stay usable for a deactivated client.
            entrada.Enabled = salida.Enabled = activo;
            facturar.Enabled = matricular.Enabled = bono.Enabled = activo;
            baja.Text = activo ? T("MenuCliente_DarDeBaja", "Dar de baja…") : T("MenuCliente_Reactivar", "Reactivar cliente…");
            // Por qué no se puede matricular ni cobrar: si no, la opción aparece apagada
            // sin decir nada y parece un fallo del programa.
            entrada.ToolTipText = salida.ToolTipText = facturas.ToolTipText = facturar.ToolTipText = matricular.ToolTipText = bono.ToolTipText = "";
            // The same menu object is reused, so tooltips are cleared first and only then set,
            // ensuring a previously inactive client's hint does not remain for an active one.
            if (!activo)
                entrada.ToolTipText = salida.ToolTipText = facturar.ToolTipText = matricular.ToolTipText = bono.ToolTipText = T("MenuCliente_ClienteDeBaja", "El cliente está de baja: reactívelo para usar esta opción.");
        };
        return menu;
    }

    /// <summary>Abre la ficha del cliente en la pestaña indicada.</summary>
    public void AbrirFicha(frmCliente.PestanaFicha pestana)
    {
        if (_clienteId() is not { } id) return;
        // A null return means the client could not be loaded; the callback passed in triggers the
        // reload after the record reports a change.
        if (frmCliente.AbrirFicha(id, pestana, _ => Recargar()) is null)
            MessageBox.Show(Ventana, "El cliente ya no existe.", "Zalvolin");
    }

    private void VerFacturas()
    {
        // The invoicing licence is required even just to view invoices; without it the tab is not
        // opened.
        if (!LicenciaUi.Exigir(Ventana, "facturacion", "Facturación")) return;
        AbrirFicha(frmCliente.PestanaFicha.CuotasYFacturas);
    }

    /// <summary>Registra una entrada o salida manual del cliente y muestra el
    /// resultado, con la opción de forzarla si se deniega.</summary>
    public void RegistrarAcceso(string tipo)
    {
        if (_clienteId() is not { } id) return;
        if (!LicenciaUi.Exigir(Ventana, "accesos", "Control de accesos")) return;
        try
        {
            var svc = new AccesosService();
            // The result dialog is modal and may go through several forced attempts before it
            // returns, so the reload runs only after all of them have finished.
            ResultadoAccesoUi.Mostrar(Ventana, svc, svc.ValidarYRegistrar(id, tipo, "manual"));
            Recargar();
        }
        catch (Exception ex)
        {
            UiKit.Error(Ventana, ex);
        }
    }

    /// <summary>Genera las cuotas pendientes del cliente y las deja en un borrador de
    /// factura para revisarlo y emitirlo.
    /// </summary>
    public void Facturar()
    {
        if (_clienteId() is not { } id) return;
        if (!LicenciaUi.Exigir(Ventana, "facturacion", "Facturación")) return;
        try
        {
            // The cut-off date is derived from today and the configured number of days in advance,
            // and the confirmation message shows it in short date format.
            DateTime limite = CuotasAutomaticasService.FechaLimite(DateTime.Today,
                OpcionesCuotasAuto.Desde(ConfigManager.Cargar()).DiasAntelacion);

            if (!UiKit.Confirmar(Ventana, $"Se generarán las cuotas que falten hasta el {limite:d} y se dejarán en un borrador de factura para revisarlo y emitirlo.\n\n¿Continuar?")) return;

            _dueno.Cursor = Cursors.WaitCursor;
            // The wait cursor is reset here on success; if PrepararBorrador throws, the finally
            // block resets it instead.
            ResultadoGeneracion resultado = new CuotasAutomaticasService().PrepararBorrador(id, limite);
            _dueno.Cursor = Cursors.Default;

            // Zero fees in a draft has two causes: nothing was generated at all, or every
            // generated fee was already in an existing draft.
            if (resultado.CuotasEnBorrador == 0)
            {
                Avisos.Info(Ventana, resultado.CuotasCreadas == 0
                    ? "No hay cuotas pendientes de facturar: el cliente está al día (o no tiene matrículas activas)."
                    : "Se generaron cuotas, pero ya estaban todas en un borrador.");
                return;
            }

            // For example, 3 fees with BorradoresCreados 1 gives "3 cuota(s) en un borrador
            // nuevo." followed by the question.
            string mensaje = $"{resultado.CuotasEnBorrador} cuota(s) en "
                             + (resultado.BorradoresCreados > 0 ? "un borrador nuevo." : "su borrador de cuotas.")
                             + "\n\n¿Abrir el borrador ahora?";

            // Opening requires both a Yes and at least one draft id; only the first id in
            // FacturaIds is opened.
            if (MessageBox.Show(Ventana, mensaje, "Zalvolin",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes
                && resultado.FacturaIds.Count > 0)
            {
                var frm = new frmEditarFactura(resultado.FacturaIds[0]);
                // A save in the invoice editor triggers another reload, in addition to the reload
                // that runs straight after this dialog.
                frm.FacturaGuardada += (s, e) => Recargar();
                FormBase.Mostrar(frm);
            }

            Recargar();
        }
        catch (Exception ex)
        {
            UiKit.Error(Ventana, ex);
        }
        finally
        {
            // The disposal check protects the case where the owner was closed while the fees were
            // being prepared.
            if (!_dueno.IsDisposed) _dueno.Cursor = Cursors.Default;
        }
    }

    /// <summary>Venta de un bono al cliente de la ficha o de la fila elegida.</summary>
    public void VenderBono()
    {
        if (_clienteId() is not { } id) return;
        if (!LicenciaUi.Exigir(Ventana, "bonos", "Bonos de sesiones")) return;
        try
        {
            // A true return means a sale was completed; the out parameter carries an optional
            // extra message to show the user.
            if (ucBonos.ElegirVenta(Ventana, id, false, new BonosService(),
                                    out string? aviso, null))
            {
                if (aviso != null)
                    MessageBox.Show(Ventana, aviso, "Bonos");
                Recargar();
            }
        }
        catch (Exception ex)
        {
            UiKit.Error(Ventana, ex);
        }
    }

    /// <summary>Abre el diálogo de correo al cliente, si el envío está configurado.</summary>
    public void EnviarEmail()
    {
        if (_clienteId() is not { } id) return;
        if (!PermisosUi.Exigir(Ventana, "comunicaciones.email")) return;
        try
        {
            var svc = new ClienteEmailService();
            // A non-null result is the text explaining what is missing from the mail setup, and it
            // stops the action before the dialog opens.
            if (svc.ComprobarConfiguracion() is { } falta)
            { MessageBox.Show(Ventana, falta, "Enviar email", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return; }
            Cliente? c = ClienteRepository.GetById(id);
            if (c == null) return;
            // The name is trimmed so that an empty surname leaves no trailing space, and a missing
            // default address opens the dialog with an empty recipient.
            DialogoEmailCliente.Mostrar(Ventana, svc, $"{c.Nombre} {c.Apellidos}".Trim(), svc.DestinatarioPorDefecto(id) ?? "");
        }
        catch (Exception ex)
        {
            UiKit.Error(Ventana, ex);
        }
    }

    /// <summary>Misma hoja que <c>frmClientes.btnCarnet_Click</c>, pero sobre el cliente
    /// de la ficha en vez de sobre la fila marcada: una para no volver a la lista.</summary>
    public void ImprimirCarne()
    {
        if (_clienteId() is not { } id) return;
        if (!LicenciaUi.Exigir(Ventana, "informes", "Informes")) return;
        try
        {
            // The data is requested for this single id; an empty list means the client was not
            // found.
            var carnes = InformesService.DatosCarnes(null, false, new[] { id });
            if (carnes.Count == 0) { MessageBox.Show(Ventana, "El cliente ya no existe.", "Zalvolin"); return; }
            InformesService.CargarFotos(carnes);
            // The PDF file name combines the client's code, the first card's Codigo, with a
            // "Carne_" prefix.
            string ruta = ImpresionInformes.RutaPorDefecto("Carne_" + carnes[0].Codigo, ".pdf");
            // QR, barcode and photo are all turned on, and the centre data may be null when no
            // configuration loads.
            ImpresionInformes.GenerarCarnes(carnes, ConfigManager.Cargar()?.datosCentro, ruta, new OpcionesCarne { Qr = true, CodigoBarras = true, Foto = true });
            ImpresionFacturas.Abrir(ruta);
        }
        catch (Exception ex)
        {
            UiKit.Error(Ventana, ex);
        }
    }

    /// <summary>Da de baja al cliente activo o reactiva al que está de baja.</summary>
    public void BajaOReactivar()
    {
        if (_clienteId() is not { } id) return;
        try
        {
            Cliente? c = ClienteRepository.GetById(id);
            if (c == null) return;
            string nombre = $"{c.Nombre} {c.Apellidos}".Trim();
            if (c.Activo)
            {
                // The preview is computed before asking, so the dialog can show what the
                // deactivation will close and cancel.
                PrevisionBaja previsto = _clientes.Prever(id);
                OpcionesBajaCliente? baja = DialogoBajaCliente.Mostrar(Ventana, nombre, previsto);
                if (baja == null) return; // canceló

                // The date and the delete-drafts choice come straight from the dialog the user
                // just confirmed.
                ResultadoBajaCliente r = _clientes.DarDeBaja(id, baja.Fecha, baja.EliminarBorradores);
                // Called after the deactivation because the deactivation closes the client's
                // enrolments.
                MoodleUi.TrasCambioMatriculas(Ventana, id);
                string resumen = $"{nombre} está de baja.";
                // For example, 2 enrolments and 4 cancelled fees add the line "2 matrícula(s)
                // cerradas · 4 cuota(s) anuladas."; lines with a zero count are omitted.
                if (r.MatriculasDadasDeBaja > 0) resumen += $"\n{r.MatriculasDadasDeBaja} matrícula(s) cerradas · {r.CuotasAnuladas} cuota(s) anuladas.";
                if (r.BorradoresEliminados > 0) resumen += $"\n{r.BorradoresEliminados} borrador(es) eliminados.";
                if (r.CuotasYaFacturadas > 0) resumen += $"\n{r.CuotasYaFacturadas} cuota(s) posteriores ya estaban en facturas emitidas: revise si hay que rectificarlas.";
                // When fees were already on issued invoices, the summary goes in a MessageBox that
                // has to be dismissed, because it asks the user to review those invoices.
                if (r.CuotasYaFacturadas > 0)
                    MessageBox.Show(Ventana, resumen, "Dar de baja");
                else
                    Avisos.Exito(Ventana, resumen);
            }
            else
            {
                // Reactivation needs only a confirmation, with no options dialog, and leaves the
                // client's closed enrolments as they are.
                if (!UiKit.Confirmar(Ventana, $"¿Reactivar a {nombre}?\n\nSus matrículas dadas de baja no se reabren: tendrá que matricularlo de nuevo."))
                    return;
                _clientes.Reactivar(id);
                Avisos.Exito(Ventana, $"{nombre} vuelve a estar activo.");
            }
            Recargar();
        }
        catch (Exception ex)
        {
            UiKit.Error(Ventana, ex);
        }
    }
}

/// <summary>Cuenta la entrada o salida y, si el programa se la niega, ofrece forzarla:
/// lo mismo en las dos pestañas de accesos y en la ficha del cliente.</summary>
public static class ResultadoAccesoUi
{
    public static void Mostrar(IWin32Window owner, AccesosService svc, ResultadoAcceso r)
    {
        // Each pass shows one result. The loop ends when the user closes without forcing or
        // cancels the reason prompt; otherwise it shows the result returned by the forced attempt.
        while (r != null)
        {
            bool repetido = r.Motivo == MotivoAcceso.LecturaRepetida;
            // Orange takes priority for forced or repeated reads; otherwise green means allowed
            // and red means denied. A denied repeated read, for instance, is orange with the
            // heading "YA REGISTRADO".
            Color color = r.Forzado || repetido ? Color.Orange : (r.Permitido ? Color.MediumSeaGreen : Color.IndianRed);
            string titular = r.Permitido
                ? (r.Tipo == "salida" ? "SALIDA" : "ENTRADA")
                : (repetido ? "YA REGISTRADO" : "DENEGADO");

            // The message is followed by any warnings, one per line, and then at most five
            // candidate clients with their numbers.
            string detalle = r.Mensaje
                + (r.Avisos.Count > 0 ? "\n\n" + string.Join("\n", r.Avisos) : "")
                + (r.Candidatos.Count > 0
                    ? "\n\nCoincidencias: " + string.Join("; ", r.Candidatos.Take(5).Select(c => $"{c.NombreCompleto} (nº {c.Id})"))
                    : "");

            bool forzar = false;
            using (var dlg = new Form
            {
                Text = "Registrar " + (r.Tipo == "salida" ? "salida" : "acceso"),
                FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
                StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(520, 230)
            })
            {
                var panel = new Panel { Dock = DockStyle.Top, Height = 150, BackColor = color };
                panel.Controls.Add(new Label
                {
                    Text = titular + " · " + (r.Cliente ?? "No identificado"),
                    Location = new Point(14, 12), Size = new Size(492, 34),
                    Font = new Font("Microsoft Sans Serif", 14f, FontStyle.Bold), AutoEllipsis = true
                });
                panel.Controls.Add(new Label
                {
                    Text = detalle, Location = new Point(14, 52), Size = new Size(492, 92),
                    Font = new Font("Microsoft Sans Serif", 9.75f)
                });
                dlg.Controls.Add(panel);

                // Close is both the accept and the cancel button, so Enter and Escape both close
                // without forcing.
                var cerrar = UiKit.Poner(dlg, new Button { Text = "Cerrar", DialogResult = DialogResult.Cancel }, 420, 180, 90);
                dlg.CancelButton = cerrar;
                dlg.AcceptButton = cerrar;

                // The force button appears only for an identified client that can be forced, which
                // guarantees that ClienteId has a value when it is used below.
                if (r.PuedeForzarse && r.ClienteId.HasValue)
                {
                    var forz = UiKit.Poner(dlg, new Button { Text = "Forzar acceso…" }, 270, 180, 140);
                    // Setting DialogResult closes the modal dialog; the flag records that the
                    // close came from this button.
                    forz.Click += (s, e) => { forzar = true; dlg.DialogResult = DialogResult.OK; };
                }
                dlg.ShowDialog(owner);
            }

            if (!forzar) return;

            string? motivo = UiKit.PedirTexto(owner, "Forzar acceso", $"Motivo por el que se deja entrar a {r.Cliente}:");
            // A null reason means the prompt was cancelled, which ends the loop with nothing
            // forced.
            if (motivo == null) return;
            var previo = r;
            // The forced attempt keeps the original device, or "manual" when none was recorded,
            // and its result becomes the next one shown.
            r = svc.Forzar(previo.ClienteId!.Value, motivo,
                           string.IsNullOrEmpty(previo.Dispositivo) ? "manual" : previo.Dispositivo);
            // Receives the earlier, denied result rather than the new forced one.
            AperturaManualUi.AbrirTrasForzar(owner, previo);
        }
    }
}

public static class DialogoEmailCliente
{
    public static void Mostrar(IWin32Window owner, ClienteEmailService svc, string nombreCliente, string destinoInicial)
    {
        using var f = new Form
        {
            Text = "Enviar email a " + nombreCliente, FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(560, 380)
        };
        UiKit.Etiqueta(f, "Para (varias direcciones separadas por «;»)", 12, 8);
        // The recipients are sent as typed, so several addresses stay in a single
        // semicolon-separated string.
        var txtPara = UiKit.Poner(f, new TextBox { Text = destinoInicial }, 12, 32, 536);
        UiKit.Etiqueta(f, "Asunto", 12, 62);
        var txtAsunto = UiKit.Poner(f, new TextBox(), 12, 86, 536);
        UiKit.Etiqueta(f, "Mensaje", 12, 116);
        var txtCuerpo = UiKit.Poner(f, new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical }, 12, 140, 536);
        txtCuerpo.Height = 190;
        var lbl = UiKit.Poner(f, new Label { AutoSize = true, ForeColor = Color.DimGray }, 12, 346, 300);
        var enviar = UiKit.Poner(f, new Button { Text = "Enviar" }, 368, 342, 85);
        var cancelar = UiKit.Poner(f, new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel }, 459, 342, 89);
        f.CancelButton = cancelar;
        enviar.Click += async (s, e) =>
        {
            // The field values are copied on the UI thread before the send moves to a worker
            // thread.
            string para = txtPara.Text, asunto = txtAsunto.Text, cuerpo = txtCuerpo.Text;
            // Both buttons are disabled so a second send cannot start and the dialog cannot be
            // cancelled during the send.
            enviar.Enabled = cancelar.Enabled = false; lbl.Text = "Enviando…";
            try
            {
                // The send runs on the thread pool so the dialog keeps responding; the
                // continuation returns to the UI thread.
                await Task.Run(() => svc.Enviar(para, asunto, cuerpo));
                Avisos.Exito(f, "Mensaje enviado.");
                // Setting the result closes the dialog only after a successful send.
                f.DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // If the form was closed during the send, the error is dropped without touching
                // its disposed controls.
                if (f.IsDisposed) return;
                lbl.Text = ""; enviar.Enabled = cancelar.Enabled = true;
                UiKit.Error(f, ex);
            }
        };
        // The method blocks until the dialog closes, either through a successful send or through a
        // cancel.
        f.ShowDialog(owner);
    }
}

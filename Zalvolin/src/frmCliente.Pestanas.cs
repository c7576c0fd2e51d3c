/*
 * Builds and drives the tabs of the client record. A licence check decides whether each tab gets
 * its working control or only a notice label. Each working control reloads for clienteActual
 * whenever its tab is selected, so clienteActual is the state every tab reads. Events raised by
 * those controls flow back into the form to refresh the status bar, reload the enrolment grids,
 * open another record or close the window. The same code sets up the bank-account and enrolment
 * grids, fills the activity combo with tax-inclusive prices and builds the fee summaries shown
 * after an enrolment is created or ended. The photo path runs through _capture, _frame and
 * _isCapturing: a first click opens the camera and starts the preview timer, a second click keeps
 * the last frame and releases the device, and closing the form releases it too.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using FontAwesome.Sharp;
using OpenCvSharp;
using Zalvolin.Infrastructure;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Models;
using Zalvolin.Views;
using Zalvolin.Licencias;

namespace Zalvolin
{
    public partial class frmCliente : FormBase
    {
        /// <summary>
        /// Configura la pestaña «Citas»; sin el módulo de reservas muestra un aviso.
        /// </summary>
        private void ConfigurarTabCitas()
        {
            // The check runs once, when the tab is configured; the notice combines the module's
            // display name with the current licence description, so the user sees both what is
            // missing and what is licensed.
            if (!LicenciaService.Permite("reservas"))
            {
                tabCitas.Controls.Add(new Label
                {
                    Dock = DockStyle.Top, Height = 60, Padding = new Padding(12, 14, 12, 0),
                    ForeColor = Color.DimGray,
                    Text = $"El módulo «{LicenciaUi.Nombre("reservas")}» no está incluido en su licencia actual " +
                           $"({LicenciaService.Descripcion()}). Pida una licencia que lo incluya para dar citas."
                });
                // Returning here means no ucCitasCliente is created and no selection handler is
                // attached, so the tab shows only the notice.
                return;
            }

            var citas = new Views.ucCitasCliente();
            tabCitas.Controls.Add(citas);
            // Loading happens on every selection of the tab rather than once at setup, so coming
            // back to it reads the data again for whatever clienteActual is at that moment.
            tabCliente.SelectedIndexChanged += (s, e) =>
            {
                if (tabCliente.SelectedTab == tabCitas)
                {
                    // While clienteActual is null the control receives a null id instead of the
                    // form throwing.
                    citas.Cargar(clienteActual?.Id);
                }
            };
        }

        /// <summary>
        /// Adds the same kind of notice as the appointments tab to any tab. paraQue is appended
        /// after "lo incluya", so passing "para ver el historial del cliente" ends the text with
        /// "Pida una licencia que lo incluya para ver el historial del cliente."
        /// </summary>
        private static void PestanaSinModulo(TabPage pestana, string modulo, string paraQue)
        {
            // Docked to the top with a fixed height of 60, the label sits at the head of the tab
            // instead of filling it.
            pestana.Controls.Add(new Label
            {
                Dock = DockStyle.Top, Height = 60, Padding = new Padding(12, 14, 12, 0),
                ForeColor = Color.DimGray,
                Text = $"El módulo «{LicenciaUi.Nombre(modulo)}» no está incluido en su licencia actual " +
                       $"({LicenciaService.Descripcion()}). Pida una licencia que lo incluya {paraQue}."
            });
        }

        /// <summary>
        /// Follows the same pattern as the appointments tab, gated on the "historial" module, with
        /// one extra link: events picked in the history control move the form through
        /// IrAElementoDelHistorial.
        /// </summary>
        private void ConfigurarTabHistorial()
        {
            if (!LicenciaService.Permite("historial"))
            {
                PestanaSinModulo(tabHistorial, "historial", "para ver el historial del cliente");
                return;
            }

            var historial = new Views.ucHistorialCliente();
            // Pulsar un evento abre su sección y la pestaña que la contiene.
            historial.IrA += IrAElementoDelHistorial;
            tabHistorial.Controls.Add(historial);
            tabCliente.SelectedIndexChanged += (s, e) =>
            {
                if (tabCliente.SelectedTab == tabHistorial)
                {
                    // Reloading on each selection means changes made from other tabs show up when
                    // the user comes back here.
                    historial.Cargar(clienteActual?.Id);
                }
            };
        }

        /// <summary>
        /// El evento del historial indica qué pestaña interna contiene su registro original
        /// (matrícula, bono, cita o acceso); abrimos esa pestaña para verlo en su sitio.
        /// </summary>
        private void IrAElementoDelHistorial(Services.EventoHistorial ev)
        {
            // The reference kind alone chooses the destination, and the event type matters only
            // for enrolments. Kinds not listed fall to default and leave the current tab as it is.
            switch (ev.Referencia)
            {
                case Services.ReferenciaHistorial.Matricula:
                    IrAPestana(PestanaFicha.Matriculas);
                    // For example, an event of type MatriculaBaja selects the page named
                    // "tabMatriculasHistorial", while any other enrolment event selects
                    // "tabMatriculasActivas". The lookup uses the page Name, so those designer
                    // names must stay as written here.
                    tabMatriculasMatriculas.SelectedTab = tabMatriculasMatriculas.TabPages[
                        ev.Tipo == Services.TipoEventoHistorial.MatriculaBaja ? "tabMatriculasHistorial" : "tabMatriculasActivas"];
                    break;
                case Services.ReferenciaHistorial.Bono:
                    IrAPestana(PestanaFicha.Bonos);
                    break;
                case Services.ReferenciaHistorial.Cita:
                    IrAPestana(PestanaFicha.Citas);
                    break;
                case Services.ReferenciaHistorial.Acceso:
                    IrAPestana(PestanaFicha.Asistencias);
                    break;
                case Services.ReferenciaHistorial.Cliente:
                    IrAPestana(PestanaFicha.General);
                    break;
                // El resto no cambia de pestaña.
                default:
                    break;
            }
        }

        /// <summary>
        /// Gated on the "marketing" module. Without it the tab gets the notice; with it the control
        /// reloads for the current client each time the tab is shown.
        /// </summary>
        private void ConfigurarTabComunicacion()
        {
            if (!LicenciaService.Permite("marketing"))
            {
                PestanaSinModulo(tabComunicacion, "marketing", "para enviar comunicaciones desde la ficha");
                return;
            }

            var comunicacion = new Views.ucComunicacionCliente();
            tabComunicacion.Controls.Add(comunicacion);
            tabCliente.SelectedIndexChanged += (s, e) =>
            {
                if (tabCliente.SelectedTab == tabComunicacion)
                {
                    comunicacion.Cargar(clienteActual?.Id);
                }
            };
        }

        /// <summary>
        /// Unlike the other tabs, utilities are built with no licence check. This is where the
        /// control's change, duplicate and anonymise events are wired back into the form.
        /// </summary>
        private void ConfigurarTabUtilidades()
        {
            // The control docks itself Right (150 px wide); as this tab's only content it fills the page.
            var utilidades = new Views.ucUtilidadesCliente { Dock = DockStyle.Fill };
            // Si el cliente cambia, refrescamos lo editado en la ficha.
            utilidades.ClienteCambiado += RefrescarEstadoCliente;
            // Both handlers run on every ClienteCambiado, in subscription order: first the status
            // refresh, then SincronizarMoodle.
            utilidades.ClienteCambiado += SincronizarMoodle;
            // Al duplicar abrimos también la ficha del duplicado.
            utilidades.ClienteDuplicado += id => AbrirFicha(id);
            // Tras anonimizar, la ficha abierta estaba cacheada con los datos anteriores y, si se
            // guarda, los restauraría. Se recarga del registro (anonimizado) y se cierra la ficha.
            utilidades.ClienteAnonimizado += () =>
            {
                var anonimizado = ClienteRepository.GetById(clienteActual.Id);
                // If the record can no longer be read, the notification is skipped, but the window
                // still closes.
                if (anonimizado != null) OnClienteGuardado(anonimizado);
                // Close comes after OnClienteGuardado, so the anonymised data is passed on before
                // this form goes away.
                Close();
            };

            tabUtilidades.Controls.Add(utilidades);
            tabCliente.SelectedIndexChanged += (s, e) =>
            {
                if (tabCliente.SelectedTab == tabUtilidades)
                {
                    utilidades.Cargar(clienteActual?.Id);
                }
            };
        }

        /// <summary>
        /// Vuelve a leer el cliente y actualiza los controles de estado (barra y botón activar/baja),
        /// que no se redibujan solos al editar un campo desde otra pestaña u otro flujo.
        /// </summary>
        private void RefrescarEstadoCliente()
        {
            // A form with no client loaded has nothing to refresh. A client whose record can no
            // longer be read leaves the form untouched.
            if (clienteActual == null) return;
            var actualizado = ClienteRepository.GetById(clienteActual.Id);
            if (actualizado == null) return;

            // Only the two status fields are copied into the existing clienteActual instead of
            // replacing it, so every other field of that object keeps its current value.
            clienteActual.Activo = actualizado.Activo;
            clienteActual.FechaBaja = actualizado.FechaBaja;
            // clienteActivo is a separate flag from clienteActual.Activo and must be set as well,
            // because the label below reads the flag.
            clienteActivo = actualizado.Activo;

            lblActivo.Text = clienteActivo
                ? IdiomaManager.GetTexto("Cliente_Activo", "-Activo")
                : IdiomaManager.GetTexto("Cliente_Inactivo", "-Inactivo");
            lblActivo.ForeColor = clienteActivo ? Color.Green : Color.Red;

            // Checked mirrors whether an end date exists. Value is assigned only when there is
            // one, so with no date the picker keeps its old value but shows as unchecked.
            dtpBaja.Checked = actualizado.FechaBaja.HasValue;
            if (actualizado.FechaBaja.HasValue) dtpBaja.Value = actualizado.FechaBaja.Value;

            // Both enrolment grids are rebuilt from the repository, because each row's Estado
            // decides which grid it appears in, and another flow may have changed it.
            CargarDatosMatriculasActivas();
            CargarDatosMatriculasHistorial();
            // The updated clienteActual then goes to OnClienteGuardado, the same call used after
            // anonymising.
            OnClienteGuardado(clienteActual);
        }

        /// <summary>
        /// Genera las cuotas automáticas de una matrícula recién creada. Nunca interrumpe el alta:
        /// si falla devuelve el motivo, porque siempre se podrán generar desde la otra pestaña.
        /// </summary>
        private string GenerarCuotasDeAlta(int matriculaId, int clienteId)
        {
            // The flag is cleared at the start of every call, so a failure from an earlier
            // enrolment does not mark this one's summary; only the catch below sets it.
            _resumenCuotasEsError = false;
            try
            {
                // The options are read from the configuration on every call instead of being
                // cached.
                var opciones = OpcionesCuotasAuto.Desde(ConfigManager.Cargar());
                // The fees are worked out as of today's date. Each returned text starts with two
                // line breaks, so it can be appended straight after the creation message.
                var resultado = new CuotasAutomaticasService().AlDarDeAltaMatricula(
                    matriculaId, clienteId, DateTime.Today, opciones);

                // Generación desactivada o sin cuotas en borrador: no añadir nada.
                if (!opciones.Activa || resultado.CuotasEnBorrador == 0) return "";

                // For example, CuotasCreadas 3 and CuotasEnBorrador 2 give "Se han generado 3
                // cuota(s) y 2 están en el borrador de factura del cliente…".
                return $"\n\nSe han generado {resultado.CuotasCreadas} cuota(s) y {resultado.CuotasEnBorrador} " +
                       $"están en el borrador de factura del cliente (pestaña «Cuotas y facturas»).";
            }
            catch (Exception ex)
            {
                // El alta sí se hizo; solo informamos de que la generación automática falló.
                _resumenCuotasEsError = true;
                // Any exception, whether from reading the configuration or from the service, ends
                // here. Its message follows a pointer to the fees tab, and the caller still gets a
                // string.
                return "\n\nNo se pudieron generar las cuotas automáticamente " +
                       $"(puede hacerlo en la pestaña «Cuotas y facturas»):\n{ex.Message}";
            }
        }

        /// <summary>
        /// Texto que resume las cuotas anuladas por una baja y las que ya estaban facturadas.
        /// </summary>
        private static string TextoCuotasDeBaja(ResultadoBaja r)
        {
            // A null result gives the empty string, so the caller can append the outcome without
            // checking.
            if (r == null) return "";

            var sb = new System.Text.StringBuilder();
            // Each block is added only when its count is positive, so a result with every count at
            // zero also gives the empty string. For example, CuotasAnuladas 3,
            // LineasQuitadasDeBorradores 2 and CuotasYaFacturadas 1 give a sentence on the 3
            // cancelled fees, with the 2 removed lines in brackets, and then a separate warning
            // about the 1 invoiced fee.
            if (r.CuotasAnuladas > 0)
            {
                sb.Append($"\n\nSe han anulado {r.CuotasAnuladas} cuota(s) pendientes posteriores a la baja");
                // The bracket is only ever added inside the cancelled-fees sentence, before its
                // full stop, so removed draft lines are reported only when some fee was cancelled.
                if (r.LineasQuitadasDeBorradores > 0)
                    sb.Append($" (se quitaron {r.LineasQuitadasDeBorradores} línea(s) de borradores de factura)");
                sb.Append('.');
            }

            if (r.CuotasYaFacturadas > 0)
            {
                sb.Append($"\n\nAtención: {r.CuotasYaFacturadas} cuota(s) posteriores a la baja ya están en " +
                          $"facturas emitidas; anule o rectifique esas facturas si procede.");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds the bank-account grid by hand. AutoGenerateColumns is off and the columns are
        /// cleared first, so only the eight columns below exist, and cells are addressed by these
        /// Names.
        /// </summary>
        private void ConfigurarGridCuentas()
        {
            dgCuentas.AllowUserToAddRows = false;
            dgCuentas.AllowUserToDeleteRows = false;
            dgCuentas.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgCuentas.MultiSelect = false;
            dgCuentas.AutoGenerateColumns = false;
            // The grid stays editable so the user can toggle the checkbox columns.
            dgCuentas.ReadOnly = false;

            dgCuentas.Columns.Clear();

            // Commit del CheckBox de inmediato
            dgCuentas.CurrentCellDirtyStateChanged += (s, e) =>
            {
                // A checkbox edit normally commits only when the cell loses focus. Committing on
                // the dirty signal makes CellValueChanged fire at the click, and the
                // single-principal rule below relies on that.
                if (dgCuentas.IsCurrentCellDirty)
                    dgCuentas.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };

            dgCuentas.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "EsPrincipal",
                HeaderText = IdiomaManager.GetTexto("ClienteCuenta_EsPrincipal", "-Principal"),
                Width = 70
            });
            dgCuentas.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "IBAN",
                HeaderText = IdiomaManager.GetTexto("ClienteCuenta_IBAN", "-IBAN"),
                Width = 200
            });
            dgCuentas.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Titular",
                HeaderText = IdiomaManager.GetTexto("ClienteCuenta_Titular", "-Titular"),
                Width = 180
            });

            dgCuentas.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "NifTitular",
                HeaderText = IdiomaManager.GetTexto("Cliente_Nif", "-NIF"),
                Width = 110
            });

            dgCuentas.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Descripcion",
                HeaderText = IdiomaManager.GetTexto("ClienteCuenta_Descripcion", "-Descripción"),
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
            });
            dgCuentas.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "FechaAlta",
                HeaderText = IdiomaManager.GetTexto("ClienteCuenta_FechaAlta", "-Fecha Alta"),
                Width = 110
            });
            dgCuentas.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "FechaBaja",
                HeaderText = IdiomaManager.GetTexto("ClienteCuenta_FechaBaja", "-Fecha Baja"),
                Width = 110
            });
            dgCuentas.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "Activa",
                HeaderText = IdiomaManager.GetTexto("ClienteCuenta_Activa", "-Activa"),
                Width = 60
            });

            // ÚNICO UNO PRINCIPAL
            dgCuentas.CellValueChanged += (s, e) =>
            {
                // Header cells (row -1), the new-row placeholder and changes in any other column
                // are ignored.
                if (e.RowIndex < 0) return;
                if (dgCuentas.Rows[e.RowIndex].IsNewRow) return;
                if (dgCuentas.Columns[e.ColumnIndex].Name != "EsPrincipal") return;

                bool esPrincipal = Convert.ToBoolean(dgCuentas.Rows[e.RowIndex].Cells["EsPrincipal"].Value);
                // Unticking a principal does nothing, so the grid can end with no principal
                // account; only ticking one clears the others.
                if (!esPrincipal) return;

                // Clearing another row's box raises CellValueChanged again for that row. Its value
                // is then false, so the handler returns at the check above and there is no loop.
                // For example, ticking row 2 while row 0 was principal sets row 0 to false, and
                // row 2 becomes the only principal.
                foreach (DataGridViewRow row in dgCuentas.Rows)
                {
                    if (row.Index != e.RowIndex)
                        row.Cells["EsPrincipal"].Value = false;
                }
            };
        }

        /// <summary>
        /// Clearing first lets the combo be refilled without duplicates. Only active activities are
        /// listed, and each carries its Id as Value so a selection can be mapped back to its
        /// activity.
        /// </summary>
        private void CargarComboActividades()
        {
            cmbMatriculaActividad.Items.Clear();
            var actividades = ActividadesRepository.GetAll(soloActivas: true);

            foreach (var actividad in actividades)
            {
                double precioSinTax = actividad.Precio;
                double taxPorcentaje = actividad.Tax;
                // The shown price includes tax, with Tax taken as a percentage. For example,
                // Precio 50 with Tax 21 gives 50 + 50 × 0.21 = 60.5, shown in the current
                // culture's currency format with two decimals.
                double precioConTax = precioSinTax + (precioSinTax * (taxPorcentaje / 100));

                cmbMatriculaActividad.Items.Add(new ComboBoxItem
                {
                    Text = $"{actividad.Nombre} - {precioConTax:C2}",
                    Value = actividad.Id
                });
            }

            // With at least one activity the first one is preselected; with none the combo stays
            // empty with no selection.
            if (cmbMatriculaActividad.Items.Count > 0)
                cmbMatriculaActividad.SelectedIndex = 0;
        }

        // Propone el descuento del cliente en el alta de matrícula.
        private void ProponerDescuentoMatricula()
        {
            // A client with no discount leaves the numeric box as it was.
            if (clienteActual?.Descuento != null)
            {
                double descuento = clienteActual.Descuento.Value;
                // Only values above 0 and up to 100 are proposed. A 15 sets the box to 15, while
                // 0, negatives or 120 are ignored and the previous value stays.
                if (descuento > 0 && descuento <= 100)
                {
                    nudMatriculaDescuento.Value = (decimal)descuento;
                }
            }
        }

        private void btnSalir_Click(object sender, EventArgs e) => Close();

        private void btnEnviarEmail_Click(object sender, EventArgs e)
        {
            // Trimming before the check makes an address of only spaces count as missing, and
            // passes a valid one on without surrounding blanks.
            string email = txtEmail.Text.Trim();

            if (string.IsNullOrWhiteSpace(email))
            {
                MessageBox.Show(
                    IdiomaManager.GetTexto("Cliente_SinEmail", "No hay correo electrónico definido."),
                    IdiomaManager.GetTexto("Generico_Atencion", "Atención"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // UseShellExecute is false by default in .NET. It must be true for a mailto URI to
                // reach the system's default mail handler; otherwise Process.Start tries to run
                // the URI as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"mailto:{email}")
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A launch failure, such as having no mail handler registered, is reported with
                // the exception message, and the form is left as it was.
                MessageBox.Show(
                    IdiomaManager.GetTexto("Cliente_ErrorAbrirCorreo", "No se pudo abrir el cliente de correo.") +
                    "\n" + ex.Message,
                    IdiomaManager.GetTexto("Generico_Atencion", "Atención"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ====== FUNCIONALIDAD DE FOTO DEL CLIENTE ======

        private void btnFoto_Click(object sender, EventArgs e)
        {
            // _isCapturing makes the one button a toggle: the first click opens the camera, and
            // the next one keeps the current frame and closes it.
            if (!_isCapturing)
            {
                IniciarCamara();
            }
            else
            {
                TomarFotoYDetener();
            }
        }

        private void IniciarCamara()
        {
            try
            {
                // Device index 0 is the first camera the system lists, and VideoCaptureAPIs.ANY
                // lets OpenCV choose the capture backend.
                _capture = new VideoCapture(0, VideoCaptureAPIs.ANY);
                // If the device does not open, the method returns with _isCapturing still false
                // and no timer running, so the button stays idle and the next click tries again.
                if (!_capture.IsOpened())
                {
                    LiberarCamara();
                    MessageBox.Show(IdiomaManager.GetTexto("Cliente_ErrorAbrirCamara", "No se pudo abrir la cámara."));
                    return;
                }

                // A single Mat is allocated here and reused by every timer tick, which reads into
                // it instead of allocating a new one per frame.
                _frame = new Mat();
                _isCapturing = true;

                btnFoto.Image = Properties.Resources.icons8_webcam_20;
                btnFoto.BackColor = Color.LightGreen;

                // The preview starts only after both the capture and the Mat exist, because every
                // tick uses both.
                timerVistaPrevia.Enabled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        private void TomarFotoYDetener()
        {
            // The timer stops first so that no tick reads from the camera while it is released
            // below.
            timerVistaPrevia.Enabled = false;

            // The photo kept is the last frame the preview read. If no frame was ever read,
            // nothing is captured, but the camera is still released and the button reset.
            if (_frame != null && !_frame.Empty())
            {
                // A separate Bitmap is made from the Mat, because LiberarCamara disposes the Mat
                // right after; that bitmap becomes both _fotoCapturada and the shown image.
                _fotoCapturada = BitmapConverter.ToBitmap(_frame);
                picFoto.Image = _fotoCapturada;

                Avisos.Exito(this, IdiomaManager.GetTexto("Cliente_FotoCapturada", "Foto capturada. Lista para guardar en BD."));
            }

            LiberarCamara();

            btnFoto.Image = Properties.Resources.icons8_camera_20;
            btnFoto.BackColor = SystemColors.Control;
        }

        private void timerVistaPrevia_Tick(object sender, EventArgs e)
        {
            // The capture is checked on every tick, so a tick after LiberarCamara has set it to
            // null does nothing.
            if (_capture != null && _capture.IsOpened())
            {
                _capture.Read(_frame);
                // An empty Mat means the read produced no frame, and the previous image is kept.
                if (!_frame.Empty())
                {
                    Bitmap bmp = BitmapConverter.ToBitmap(_frame);
                    // Each tick creates a new Bitmap, so the one it replaces is disposed first;
                    // otherwise one GDI+ bitmap per tick would pile up until garbage collection.
                    if (picFoto.Image != null)
                        picFoto.Image.Dispose();
                    picFoto.Image = bmp;
                }
            }
        }

        private void LiberarCamara()
        {
            // Each step checks for null and resets its field, so a second call does nothing. That
            // happens after a photo is taken and the form later closes.
            if (_capture != null)
            {
                // Release closes the device, then Dispose frees the wrapper.
                _capture.Release();
                _capture.Dispose();
                _capture = null;
            }
            if (_frame != null)
            {
                _frame.Dispose();
                _frame = null;
            }
            // _isCapturing is reset even when nothing was open, so the next button click always
            // starts the camera.
            _isCapturing = false;
        }

        private void frmCliente_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing while the preview runs would otherwise leave the camera held by this form.
            LiberarCamara();
        }

        private void btnBuscarFoto_Click(object sender, EventArgs e)
        {
            // The using block disposes the dialog whether a file was chosen or the dialog was
            // cancelled; cancelling leaves the photo unchanged.
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Imágenes|*.jpg;*.jpeg;*.png;*.bmp";
                ofd.Title = "Selecciona una foto del cliente";

                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    // The same bitmap becomes both the shown image and _fotoCapturada, after the
                    // previously shown image is disposed.
                    Bitmap bmp = new Bitmap(ofd.FileName);
                    if (picFoto.Image != null)
                        picFoto.Image.Dispose();
                    picFoto.Image = bmp;
                    _fotoCapturada = bmp;
                }
            }
        }

        private void btnEliminarFoto_Click(object sender, EventArgs e)
        {
            // Nothing changes unless the user answers Yes.
            if (MessageBox.Show(IdiomaManager.GetTexto("Generico_EstaSeguro", "¿Está completamente seguro?"), IdiomaManager.GetTexto("Generico_Confirmar", "Confirmar"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                picFoto.Image?.Dispose();
                // The placeholder resource replaces the photo, and _fotoCapturada and
                // clienteActual.Foto are cleared, so no image remains on the client object.
                picFoto.Image = Properties.Resources.icons8_customer_96;
                _fotoCapturada = null;
                if (clienteActual != null)
                    clienteActual.Foto = null;
            }
        }

        // ✅ Carga matrículas ACTIVAS (Estado = "activa")
        private void CargarDatosMatriculasActivas()
        {
            // Rows are cleared before anything else, so a null client, a new client (Id 0) or a
            // failed load all leave the grid empty instead of showing the previous client's
            // enrolments.
            dgMatriculasActivas.Rows.Clear();

            if (clienteActual != null && clienteActual.Id > 0)
            {
                try
                {
                    // GetByCliente returns enrolments in every state. The filter keeps those whose
                    // Estado is "activa" in any letter case, so "Activa" and "ACTIVA" also match.
                    var matriculasActivas = _matriculasRepository
                        .GetByCliente(clienteActual.Id)
                        .Where(m => m.Estado.Equals("activa", StringComparison.OrdinalIgnoreCase));

                    foreach (var mat in matriculasActivas)
                    {
                        // Values are passed by position and must follow the column order of
                        // ConfigurarGridMatriculas; the final Eliminar column gets no value and
                        // shows the column's image. Descuento 15 becomes 0.15, which the P0 format
                        // shows as 15 %. FechaHasta arrives as short-date text, empty when there
                        // is no end date, so the column's "d" format does not apply to it.
                        dgMatriculasActivas.Rows.Add(
                            mat.Id,
                            mat.NombreActividad,
                            mat.Precio,
                            mat.Tax,
                            mat.Descuento / 100.0,   // 👈 porcentaje decimal
                            mat.Total,
                            mat.FechaDesde,
                            mat.FechaHasta?.ToShortDateString() ?? "",
                            mat.Frecuencia,
                            mat.Estado
                        );
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error al cargar matrículas: {ex.Message}", "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            // The fee summary is refreshed after every load, including empty and failed ones.
            ActualizarResumenCuota();
        }

        // ✅ Carga matrículas HISTORIAL (Estado = "baja")
        private void CargarDatosMatriculasHistorial()
        {
            // Works like the active grid, but keeps only "baja" enrolments and does not refresh
            // the fee summary.
            dgMatriculasHistorial.Rows.Clear();

            if (clienteActual != null && clienteActual.Id > 0)
            {
                try
                {
                    // An enrolment whose Estado is neither "activa" nor "baja" appears in neither
                    // grid.
                    var matriculasHistorial = _matriculasRepository
                        .GetByCliente(clienteActual.Id)
                        .Where(m => m.Estado.Equals("baja", StringComparison.OrdinalIgnoreCase));

                    foreach (var mat in matriculasHistorial)
                    {
                        dgMatriculasHistorial.Rows.Add(
                            mat.Id,
                            mat.NombreActividad,
                            mat.Precio,
                            mat.Tax,
                            mat.Descuento / 100.0,   // 👈 porcentaje decimal
                            mat.Total,
                            mat.FechaDesde,
                            mat.FechaHasta?.ToShortDateString() ?? "",
                            mat.Frecuencia,
                            mat.Estado
                        );
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error al cargar historial de matrículas: {ex.Message}", "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        // ✅ CONFIGURAR GRID MATRÍCULAS ACTIVAS
        private void ConfigurarGridMatriculas()
        {
            // The grid is read-only, with no rows added or deleted by the user, so its content
            // changes only through CargarDatosMatriculasActivas. Clicks go to
            // dgMatriculasActivas_CellClick, attached at the end.
            dgMatriculasActivas.AllowUserToAddRows = false;
            dgMatriculasActivas.AllowUserToDeleteRows = false;
            dgMatriculasActivas.ReadOnly = true;
            dgMatriculasActivas.AllowUserToResizeRows = false;
            dgMatriculasActivas.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgMatriculasActivas.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            dgMatriculasActivas.GridColor = Color.LightGray;
            dgMatriculasActivas.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 248, 248);
            dgMatriculasActivas.RowsDefaultCellStyle.BackColor = Color.White;

            dgMatriculasActivas.Columns.Clear();

            // Each Columns.Add(name, header) creates a text column. The names are the keys used
            // below for format and visibility, and their order is the order the loader fills.
            dgMatriculasActivas.Columns.Add("Id", "ID");
            dgMatriculasActivas.Columns.Add("Actividad", IdiomaManager.GetTexto("Actividades_Nombre", "-Actividad"));
            dgMatriculasActivas.Columns.Add("Precio", IdiomaManager.GetTexto("Actividades_Precio", "-Precio"));
            dgMatriculasActivas.Columns.Add("Tax", IdiomaManager.GetTexto("Actividades_Tax", "-Tax"));
            dgMatriculasActivas.Columns.Add("Descuento", IdiomaManager.GetTexto("Matricula_Descuento", "-Descuento"));
            dgMatriculasActivas.Columns.Add("Total", IdiomaManager.GetTexto("Matricula_Total", "-Total"));
            dgMatriculasActivas.Columns.Add("FechaDesde", IdiomaManager.GetTexto("Matricula_Desde", "-Desde"));
            dgMatriculasActivas.Columns.Add("FechaHasta", IdiomaManager.GetTexto("Matricula_Hasta", "-Hasta"));
            dgMatriculasActivas.Columns.Add("Frecuencia", IdiomaManager.GetTexto("Matricula_Frecuencia", "-Frecuencia"));
            dgMatriculasActivas.Columns.Add("Estado", IdiomaManager.GetTexto("Matricula_Estado", "-Estado"));

            DataGridViewImageColumn btnEliminar = new DataGridViewImageColumn
            {
                Name = "Eliminar",
                HeaderText = "",
                Width = 40,
                Image = Properties.Resources.icons8_delete_20,
                ImageLayout = DataGridViewImageCellLayout.Zoom
            };

            dgMatriculasActivas.Columns.Add(btnEliminar);

            // The Id column is hidden but kept, so each row still carries its enrolment id.
            dgMatriculasActivas.Columns["Id"].Visible = false;
            dgMatriculasActivas.Columns["Actividad"].Width = 250;
            dgMatriculasActivas.Columns["Precio"].DefaultCellStyle.Format = "C2";
            dgMatriculasActivas.Columns["Tax"].DefaultCellStyle.Format = "N2";
            // P0 multiplies by 100 and shows no decimals, which is why the loader passes Descuento
            // / 100.0: 0.15 shows as 15 %.
            dgMatriculasActivas.Columns["Descuento"].DefaultCellStyle.Format = "P0"; // 👈 100% en vez de 1
            dgMatriculasActivas.Columns["Total"].DefaultCellStyle.Format = "C2";
            dgMatriculasActivas.Columns["FechaDesde"].DefaultCellStyle.Format = "d";
            dgMatriculasActivas.Columns["FechaHasta"].DefaultCellStyle.Format = "d";
            dgMatriculasActivas.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgMatriculasActivas.RowHeadersVisible = false;

            dgMatriculasActivas.CellClick += dgMatriculasActivas_CellClick;
        }

        // ✅ CONFIGURAR GRID MATRÍCULAS HISTORIAL (sin botón eliminar)
        private void ConfigurarGridMatriculasHistorial()
        {
            // The history grid uses the same column names and order as the active grid, so
            // CargarDatosMatriculasHistorial fills it the same way. It has no delete column and no
            // click handler.
            dgMatriculasHistorial.AllowUserToAddRows = false;
            dgMatriculasHistorial.AllowUserToDeleteRows = false;
            dgMatriculasHistorial.ReadOnly = true;

            dgMatriculasHistorial.Columns.Clear();

            dgMatriculasHistorial.Columns.Add("Id", "ID");
            dgMatriculasHistorial.Columns.Add("Actividad", IdiomaManager.GetTexto("Actividades_Nombre", "-Actividad"));
            dgMatriculasHistorial.Columns.Add("Precio", IdiomaManager.GetTexto("Actividades_Precio", "-Precio"));
            dgMatriculasHistorial.Columns.Add("Tax", IdiomaManager.GetTexto("Actividades_Tax", "-Tax"));
            dgMatriculasHistorial.Columns.Add("Descuento", IdiomaManager.GetTexto("Matricula_Descuento", "-Descuento"));
            dgMatriculasHistorial.Columns.Add("Total", IdiomaManager.GetTexto("Matricula_Total", "-Total"));
            dgMatriculasHistorial.Columns.Add("FechaDesde", IdiomaManager.GetTexto("Matricula_Desde", "-Desde"));
            dgMatriculasHistorial.Columns.Add("FechaHasta", IdiomaManager.GetTexto("Matricula_Hasta", "-Hasta"));
            dgMatriculasHistorial.Columns.Add("Frecuencia", IdiomaManager.GetTexto("Matricula_Frecuencia", "-Frecuencia"));
            dgMatriculasHistorial.Columns.Add("Estado", IdiomaManager.GetTexto("Matricula_Estado", "-Estado"));

            dgMatriculasHistorial.Columns["Id"].Visible = false;
            dgMatriculasHistorial.Columns["Actividad"].Width = 250;
            dgMatriculasHistorial.Columns["Precio"].DefaultCellStyle.Format = "C2";
            dgMatriculasHistorial.Columns["Tax"].DefaultCellStyle.Format = "N2";
            // The same P0 rule as the active grid applies, so the loader divides the stored
            // percentage by 100.
            dgMatriculasHistorial.Columns["Descuento"].DefaultCellStyle.Format = "P0"; // 👈 100% en vez de 1
            dgMatriculasHistorial.Columns["Total"].DefaultCellStyle.Format = "C2";
            dgMatriculasHistorial.Columns["FechaDesde"].DefaultCellStyle.Format = "d";
            dgMatriculasHistorial.Columns["FechaHasta"].DefaultCellStyle.Format = "d";
            dgMatriculasHistorial.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgMatriculasHistorial.RowHeadersVisible = false;
        }
    }
}

/*
 * Edits a client record: it maps the form controls to a Cliente object and back, loads and saves
 * the client's bank accounts from a grid, and handles enrolment withdrawals and active/inactive
 * switching through the service classes. Saving runs through btnGuardar_Click, which creates the
 * client when clienteActual is null and updates it otherwise. clienteActual is the loaded or newly
 * created client, and clienteActivo is the on-screen active flag. Each bank account row carries
 * its database id in Row.Tag, so saving can tell existing accounts from new ones and deleting can
 * remove them from the database.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Models = Zalvolin.Models;
using Zalvolin.Views;
using System.Text.RegularExpressions;
using System.Data;

namespace Zalvolin
{

public partial class frmCliente : FormBase
{


        #region MÉTODOS
        //MÉTODOS PERSONALIZADOS

        private void dgMatriculasActivas_CellClick(object sender, DataGridViewCellEventArgs e)
        {

            // RowIndex >= 0 skips clicks on the header row, and only clicks in the "Eliminar"
            // column go on to the withdrawal.
            if (e.RowIndex >= 0 && e.ColumnIndex == dgMatriculasActivas.Columns["Eliminar"].Index)
            {
                // The permission check runs before the row is read or confirmation is asked, so a
                // user without "matriculas.gestionar" never sees the prompt.
                if (!PermisosUi.Exigir(this, "matriculas.gestionar")) { return; }

                DataGridViewRow fila = dgMatriculasActivas.Rows[e.RowIndex];
                int idMatricula = Convert.ToInt32(fila.Cells["Id"].Value);
                string actividad = fila.Cells["Actividad"].Value.ToString();

                if (!UiKit.Confirmar(this, string.Format(T("Matricula_ConfirmarBaja", "¿Dar de baja la matrícula en {0}?"), actividad)))
                    return;

                DarBajaMatricula(idMatricula);
            }
        }

        // Comprueba lo que pasa al dar de baja una matrícula y avisa en consecuencia (deuda, cuotas afectadas).
        // Si era la última activa, ofrece dar de baja también al cliente.
        private void DarBajaMatricula(int idMatricula)
        {
            ResultadoBajaMatricula resultado;
            try
            {
                // The withdrawal date is always today. If the service throws, the error is shown
                // and nothing below runs, so the client state is not refreshed.
                resultado = new MatriculasService().DarDeBaja(idMatricula, DateTime.Today);
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
                return;
            }

            // The notice text is built from the fees the service reports as affected. An empty
            // result means there is nothing extra to warn about.
            string aviso = TextoCuotasDeBaja(resultado.Cuotas);

            // The refresh and Moodle sync run right after the withdrawal, before any question is
            // asked, so the form already shows the new state while the user decides.
            RefrescarEstadoCliente();        // nuevo estado del cliente + sincronización con Moodle
            SincronizarMoodle();

            // Si era la última activa, ofrecemos el paso siguiente en vez de hacerlo en silencio.
            bool clienteDadoDeBaja = false;
            // The follow-up question is asked only when the service proposes it and a client is
            // loaded. Its first sentence depends on whether the client has just turned inactive.
            if (resultado.ProponerBajaCliente && clienteActual != null)
            {
                string pregunta = (resultado.ClienteQuedaInactivo
                                      ? T("Matricula_UltimaInactivo", "Era su última matrícula activa: el cliente pasa a inactivo.")
                                      : T("Matricula_SinMatriculas", "El cliente ya no tiene matrículas activas."))
                                  + "\n\n" + T("Matricula_PreguntaBajaCliente", "¿Quiere darlo también de baja como cliente, con fecha de hoy? (Se puede reactivar o volver a matricular cuando quiera.)");

                if (UiKit.Confirmar(this, pregunta))
                {
                    try
                    {
                        // Client deregistration also uses today's date. The state is refreshed
                        // again only if this call succeeds, and on failure clienteDadoDeBaja stays
                        // false.
                        new ClientesService().DarDeBaja(clienteActual.Id, DateTime.Today, false);
                        clienteDadoDeBaja = true;
                        RefrescarEstadoCliente();
                    }
                    catch (Exception ex)
                    {
                        UiKit.Error(this, ex);
                    }
                }
            }

            // The message is built from a base text plus at most one suffix, and deregistration
            // takes priority over inactivity. For example, clienteDadoDeBaja = true gives
            // "Matrícula dada de baja. El cliente queda de baja." even when ClienteQuedaInactivo
            // is also true.
            string mensaje = T("Matricula_BajaCorrecta", "Matrícula dada de baja.")
                             + (clienteDadoDeBaja ? " " + T("Matricula_ClienteDeBaja", "El cliente queda de baja.")
                                : resultado.ClienteQuedaInactivo ? " " + T("Matricula_ClienteInactivo", "El cliente pasa a inactivo.")
                                : "");

            // With no fee notice a plain success toast is enough. Otherwise a modal box shows the
            // message followed by the notice, so the user has to acknowledge it.
            if (string.IsNullOrEmpty(aviso)) { Avisos.Exito(this, mensaje); }
            else
            {
                MessageBox.Show(this, mensaje + aviso, IdiomaManager.GetTexto("Generico_Atencion", "Atención"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }


        private bool _guardadoCorrecto;

        private void btnGuardar_Click(object sender, EventArgs e)
        {
            _guardadoCorrecto = false;
            // A null clienteActual means the form was opened for a new client.
            if (clienteActual == null)
            {
                CrearCliente();
            }
            else
            {
                ActualizarCliente();
            }

            // Notificar a frmClientesAddEdit de que se guardó correctamente
            if (_guardadoCorrecto && clienteActual != null)
            {
                // Both save paths catch their own exceptions and set _guardadoCorrecto only when
                // the save succeeds, so a failed create or update raises nothing.
                OnClienteGuardado(clienteActual);
            }
        }


        private void CrearCliente()
        {
            try
            {
                // The mapper always sets Activo to true, so the next line overwrites it with the
                // on-screen toggle.
                var cliente = MapearFormularioACliente();
                cliente.Activo = clienteActivo;
                // clienteActual is assigned only after Crear returns without throwing, so a later
                // click on Guardar goes through ActualizarCliente.
                new ClientesService().Crear(cliente);
                clienteActual = cliente; // Asignar ID autogenerado
                _guardadoCorrecto = true;
                ActualizarResumenCuota();

                Avisos.Exito(this, IdiomaManager.GetTexto("Cliente_CreadoCorrectamente", "-Cliente creado correctamente"));

                // Actualizar título
                this.Text = clienteActual.Nombre + " " + clienteActual.Apellidos;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    string.Format(IdiomaManager.GetTexto("Cliente_ErrorCrear", "-Error al crear cliente: {0}"), ex.Message),
                    IdiomaManager.GetTexto("Generico_Atencion", "Atención"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }


        private void ActualizarCliente()
        {
            // This guard repeats the caller's check so that the method can be called on its own.
            if (clienteActual == null)
            {
                MessageBox.Show(IdiomaManager.GetTexto("Cliente_SinSeleccionActualizar", "-No hay cliente seleccionado para actualizar."), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                var cliente = MapearFormularioACliente();

                // The mapper builds a fresh object with no id. Activo and Id are copied here,
                // otherwise the update would save Activo = true and target the wrong record.
                cliente.Activo = clienteActivo;     // Mantener activo desde tu switch
                cliente.Id = clienteActual.Id;      // <-- Mantener el mismo ID

                // Updates go straight to the repository and not through ClientesService, which is
                // what creation uses.
                ClienteRepository.Update(cliente);
                _guardadoCorrecto = true;

                // The form closes before btnGuardar_Click raises OnClienteGuardado, so listeners
                // are notified after the close request.
                this.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    string.Format(IdiomaManager.GetTexto("Cliente_ErrorActualizar", "-Error al actualizar cliente: {0}"), ex.Message),
                    IdiomaManager.GetTexto("Generico_Atencion", "-Atención"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }




        private Cliente MapearFormularioACliente()
        {
            // Text fields are trimmed. Telefono1 and Telefono2 below are taken as typed, without
            // trimming.
            var cliente = new Cliente
            {
                Codigo = txtCodigo.Text.Trim(),
                Nif = txtNif.Text.Trim(),
                Nombre = txtNombre.Text.Trim(),
                Apellidos = txtApellidos.Text.Trim(),
                Direccion = txtDireccion.Text.Trim(),
                Cp = txtCP.Text.Trim(),
                Poblacion = txtPoblacion.Text.Trim(),
                Provincia = txtProvincia.Text.Trim(),
                Pais = txtPais.Text.Trim()
            };

            // Fecha de nacimiento
            cliente.FechaNacimiento = dtpNacimiento.Checked ? dtpNacimiento.Value : null;

            // Sexo
            cliente.Sexo = rbHombre.Checked ? "H" :
                           rbMujer.Checked ? "M" : "N";

            // Medidas físicas  Cuidado al poner a null.
            cliente.Peso = double.TryParse(txtPeso.Text, out double peso) ? peso : null;
            // TryParse uses the current culture, so the decimal separator must match the system
            // locale. An empty or unparsable box becomes null instead of 0.
            cliente.Altura = double.TryParse(txtAltura.Text, out double altura) ? altura : null;

            // Contacto
            cliente.Telefono1 = txtTelefono1.Text;
            cliente.Telefono2 = txtTelefono2.Text;
            cliente.Email = txtEmail.Text.Trim();

            // Datos bancarios
            cliente.Dato1 = txtDato1.Text.Trim();
            cliente.Dato2 = txtDato2.Text.Trim();
            cliente.Dato3 = txtDato3.Text.Trim();
            cliente.Dato4 = txtDato4.Text.Trim();

            // Estado
            cliente.Activo = true;

            // Alta y baja
            cliente.FechaAlta = dtpAlta.Value;
            // FechaBaja depends only on the picker's Checked state. A blank-looking picker that is
            // still checked would still store its Value.
            cliente.FechaBaja = dtpBaja.Checked ? dtpBaja.Value : null;

            // Forma de pago
            cliente.FormaPago = cmbFormaPago.SelectedItem?.ToString();

            // Deuda máxima y descuento
            cliente.DeudaMaxima = double.TryParse(txtDeudaMaxima.Text, out double deudaMax) ? deudaMax : null;
            // The discount is parsed from the control's text rather than its Value. Text that does
            // not parse gives null.
            cliente.Descuento = double.TryParse(nudDescuento.Text, out double desc) ? desc : null;

            cliente.Memo = txtMemo.Text.Trim();

            // A newly captured photo is encoded as JPEG. Otherwise the stored photo is kept, which
            // is null for a client that has not been saved yet.
            cliente.Foto = _fotoCapturada != null
                ? ConvertirBitmapABlob(_fotoCapturada)
                : clienteActual?.Foto;

            // Moodle: reseteamos el estado de sincronización local.
            cliente.MoodleUserId = 0;
            // Every save clears the Moodle link (id 0, empty username, not synced).
            cliente.MoodleUsername = string.Empty;
            cliente.MoodleSync = false;

            return cliente;
        }

        /// <summary>
        /// The bitmap is encoded as JPEG into memory, and the resulting byte array is what gets
        /// stored as the photo.
        /// </summary>
        private byte[] ConvertirBitmapABlob(Bitmap foto)
        {
            if (foto == null)
            {
                return null;
            }

            using (var ms = new MemoryStream())
            {
                foto.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }


        private void CargarClienteEnFormulario()
        {
            // With no client loaded the controls keep their current contents.
            if (clienteActual == null) return;

            // Datos básicos
            txtCodigo.Text = clienteActual.Codigo;
            txtNif.Text = clienteActual.Nif;
            txtNombre.Text = clienteActual.Nombre;
            txtApellidos.Text = clienteActual.Apellidos;


            // Both null and zero-length photo arrays fall through to the default image.
            if (clienteActual.Foto != null && clienteActual.Foto.Length > 0)
            {
                using (MemoryStream ms = new MemoryStream(clienteActual.Foto))
                {
                    using Image img = Image.FromStream(ms);
                    picFoto.Image?.Dispose();
                    // GDI+ needs the source stream to stay open for the life of an image loaded
                    // from it. Copying into a new Bitmap lets the MemoryStream be disposed at the
                    // end of the using block.
                    picFoto.Image = new Bitmap(img);
                }
            }
            else
            {
                // Si no hay foto, mostrar una por defecto
                picFoto.Image?.Dispose();
                picFoto.Image = Zalvolin.Properties.Resources.icons8_customer_96;
            }


            // Dirección
            txtDireccion.Text = clienteActual.Direccion;
            txtCP.Text = clienteActual.Cp;
            txtPoblacion.Text = clienteActual.Poblacion;
            txtProvincia.Text = clienteActual.Provincia;
            txtPais.Text = clienteActual.Pais;

            // Fecha nacimiento
            if (clienteActual.FechaNacimiento != null)
            {
                // Value is set before Checked so that MostrarEdad sees both the date and the
                // checked state.
                dtpNacimiento.Value = clienteActual.FechaNacimiento.Value;
                dtpNacimiento.Checked = true;
            }
            else
            {
                dtpNacimiento.Checked = false;
            }

            MostrarEdad();

            // Sexo
            switch (clienteActual.Sexo)
            {
                // Any code other than "H" or "M", including null, selects "not specified", which
                // matches the "N" the mapper writes back.
                case "H":
                    rbHombre.Checked = true;
                    break;
                case "M":
                    rbMujer.Checked = true;
                    break;
                default:
                    rbNoEspecificado.Checked = true;
                    break;
            }

            // Datos físicos
            txtPeso.Text = clienteActual.Peso?.ToString() ?? "";
            // Null measurements show as empty boxes, and the mapper turns empty boxes back into
            // null.
            txtAltura.Text = clienteActual.Altura?.ToString() ?? "";

            // Contacto
            txtTelefono1.Text = clienteActual.Telefono1;
            txtTelefono2.Text = clienteActual.Telefono2;
            txtEmail.Text = clienteActual.Email;

            // Datos guardados
            txtDato1.Text = clienteActual.Dato1;
            txtDato2.Text = clienteActual.Dato2;
            txtDato3.Text = clienteActual.Dato3;
            txtDato4.Text = clienteActual.Dato4;
            txtMemo.Text = clienteActual.Memo;

            // Fechas
            dtpAlta.Value = clienteActual.FechaAlta ?? DateTime.Now;
            // When there is no date the pickers still need a Value, so they get today. dtpBaja is
            // then unchecked, so the mapper saves FechaBaja as null.
            dtpBaja.Value = clienteActual.FechaBaja ?? DateTime.Now;

            dtpBaja.Checked = clienteActual.FechaBaja.HasValue;

            // Forma pago
            SeleccionarFormaPago(clienteActual.FormaPago);

            // Deuda máxima
            txtDeudaMaxima.Text = clienteActual.DeudaMaxima?.ToString() ?? "";

            // Descuento
            nudDescuento.Value = Math.Min(
                nudDescuento.Maximum,
                Math.Max(
                    decimal.Zero,
                    (decimal)(clienteActual.Descuento ?? 0)
                )
            );

            // Estado activo con actualización visual
            clienteActivo = clienteActual.Activo;
            // The label mirrors clienteActivo, and the same text and colour logic is repeated in
            // lblActivo_Click.
            lblActivo.Text = clienteActivo ? IdiomaManager.GetTexto("Cliente_Activo", "-Activo") : IdiomaManager.GetTexto("Cliente_Inactivo", "-Inactivo");
            lblActivo.ForeColor = clienteActivo ? System.Drawing.Color.Green : System.Drawing.Color.Red;
        }


        private void CargarCuentasBancarias()
        {
            // The grid is cleared before the client check, so it ends up empty when no client is
            // loaded.
            dgCuentas.Rows.Clear();

            if (clienteActual == null) return;

            // Each returned account becomes one grid row, added with an empty row first and then
            // filled cell by cell.
            var cuentas = ClienteCuentaBancariaRepository.GetByCliente(clienteActual.Id);

            foreach (var c in cuentas)
            {
                int rowIndex = dgCuentas.Rows.Add();
                var row = dgCuentas.Rows[rowIndex];

                row.Cells["IBAN"].Value = c.Iban;
                row.Cells["Titular"].Value = c.Titular;
                row.Cells["NifTitular"].Value = c.NifTitular;
                row.Cells["Descripcion"].Value = c.Descripcion;

                row.Cells["EsPrincipal"].Value = c.EsPrincipal;
                row.Cells["Activa"].Value = c.Activa;

                // Dates are shown as yyyy-MM-dd text, and missing dates as an empty string.
                row.Cells["FechaAlta"].Value = c.FechaAlta?.ToString("yyyy-MM-dd") ?? "";
                row.Cells["FechaBaja"].Value = c.FechaBaja?.ToString("yyyy-MM-dd") ?? "";

                // IMPORTANTÍSIMO: guardar el ID oculto en el Tag
                row.Tag = c.Id;

                // The IBAN cell is coloured by ValidateIBAN: red for a failed check, green for a
                // passing one. The colour is only a visual hint and does not block saving.
                if (!ValidateIBAN(c.Iban))
                {
                    // Pintar la celda IBAN de rojo
                    row.Cells["IBAN"].Style.BackColor = Color.Red;
                    row.Cells["IBAN"].Style.ForeColor = Color.White;
                }
                else
                {
                    row.Cells["IBAN"].Style.BackColor = Color.Green;
                    row.Cells["IBAN"].Style.ForeColor = Color.White;
                }
            }

            // Limpiar selección visual
            dgCuentas.ClearSelection();
        }



        /// <summary>
        /// Applies the standard IBAN mod-97 check. It moves the first four characters to the end,
        /// turns letters into two-digit numbers (A=10 … Z=35), and requires the remainder of the
        /// digit string divided by 97 to be 1.
        /// </summary>
        public static bool ValidateIBAN(string iban)
        {
            // This first regex checks only the first character, before spaces are removed. Null,
            // empty, or a leading space or lowercase letter fails here.
            if (String.IsNullOrEmpty(iban) || !Regex.IsMatch(iban, "^[A-Z0-9]")) return false;

            iban = iban.Replace(" ", String.Empty);
            // After spaces are removed only uppercase letters and digits are allowed. This also
            // guarantees that the loop below sees only 'A'-'Z' and '0'-'9'.
            if (iban.Length < 5 || !Regex.IsMatch(iban, "^[A-Z0-9]+$")) return false;
            // The four leading characters move to the end. For "AB12X" this gives "XAB12".
            string reordenado = iban.Substring(4, iban.Length - 4) + iban.Substring(0, 4);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            foreach (char c in reordenado)
            {
                int v;
                // c - 55 maps 'A' (code 65) to 10 and 'Z' to 35, so each letter adds two digits.
                // "XAB12" becomes "33101112".
                if (Char.IsLetter(c)) v = c - 55;
                else v = Int32.Parse(c.ToString());
                sb.Append(v);
            }
            string digitos = sb.ToString();

            int m = Int32.Parse(digitos.Substring(0, 1));

            // The remainder is taken one digit at a time, so m never goes above 96*10+9 and an int
            // is enough for IBANs of any length. For "33101112" m goes 3, 33, 40, 12, 24, 47, 83,
            // 56, so the result is false.
            for (int i = 1; i < digitos.Length; i++)
            {
                int n = Int32.Parse(digitos.Substring(i, 1));
                m *= 10;
                m += n;
                m %= 97;
            }
            return (m == 1);
        }

  

        private void CambiarEstadoGuardado()
        {

            try
            {
                // The new state is the opposite of the stored Activo, not of the on-screen
                // clienteActivo.
                bool activar = !clienteActual.Activo;
                string nombre = (clienteActual.Nombre + " " + clienteActual.Apellidos).Trim();

                // Activar no reabre las matrículas canceladas.
                string mensaje = activar
                    ? string.Format(T("Cliente_ConfirmarActivar", "¿Pasar a {0} a activo?\n\nSus matrículas dadas de baja no se reabren. Un cliente activo puede no tener matrículas (por ejemplo, solo bonos)."), nombre)
                    : string.Format(T("Cliente_ConfirmarInactivar", "¿Pasar a {0} a inactivo?\n\nDejará de poder entrar con su tarjeta hasta que se vuelva a activar."), nombre);

                if (!UiKit.Confirmar(this, mensaje))
                {
                    return;
                }

                // The state change goes through the service, and the refresh then reloads the
                // client's state so the label matches the database.
                new ClientesService().CambiarActivo(clienteActual.Id, activar);
                RefrescarEstadoCliente();

                Avisos.Exito(this, activar
                    ? string.Format(T("Cliente_YaActivo", "{0} vuelve a estar activo."), nombre)
                    : string.Format(T("Cliente_YaInactivo", "{0} pasa a inactivo."), nombre));
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
            }
         

        }


        #endregion

        #region EVENTOS

        #region BOTONES

        /// <summary>
        /// Clients with a positive Id are changed in the database right away. Unsaved clients only
        /// flip clienteActivo, which is applied when they are created.
        /// </summary>
        private void lblActivo_Click(object sender, EventArgs e)
        {
            // Con un cliente guardado el estado se cambia a través del ClientesService.
            if (clienteActual != null && clienteActual.Id > 0)
            {
                CambiarEstadoGuardado();
                return;
            }

            // Cliente todavía no guardado: solo se cambia el indicador.
            clienteActivo = !clienteActivo;
            // Same label rule as in CargarClienteEnFormulario. The fallback texts here have no
            // leading hyphen.
            lblActivo.Text = clienteActivo ? IdiomaManager.GetTexto("Cliente_Activo", "Activo") : IdiomaManager.GetTexto("Cliente_Inactivo", "Inactivo");
            lblActivo.ForeColor = clienteActivo ? System.Drawing.Color.Green : System.Drawing.Color.Red;
        }




        private void btnCancelar_Click(object sender, EventArgs e)
        {
            this.Close();
        }


        #region calendarFechaBaja
        /// <summary>
        /// A custom format of a single space makes the picker draw no date while it still holds a
        /// Value.
        /// </summary>
        private void InicializarDateTimePickers()
        {
            // Forzar que muestre campo vacío al inicio
            dtpBaja.Format = DateTimePickerFormat.Custom;
            dtpBaja.CustomFormat = " ";  // Espacio = vacío visual
        }

        private void BorrarFechaBaja()
        {
            dtpBaja.Format = DateTimePickerFormat.Custom;
            dtpBaja.CustomFormat = " ";  // Forzar borrado visual
        }


        /// <summary>
        /// Any change of value switches back to the short date format, so the blank look lasts only
        /// until the user picks a date.
        /// </summary>
        private void dtpBaja_ValueChanged(object sender, EventArgs e)
        {
            // Cuando el usuario cambia la fecha, restauramos el formato normal
            dtpBaja.Format = DateTimePickerFormat.Short;
        }
      
        #endregion


        private void picFoto_DoubleClick(object sender, EventArgs e)
        {

            // No preview opens while the picture box is empty.
            if (picFoto.Image == null) return;

            using (Form frmFoto = new Form())
            {
                frmFoto.Text = "Photo";
                frmFoto.StartPosition = FormStartPosition.CenterScreen;
                frmFoto.FormBorderStyle = FormBorderStyle.SizableToolWindow;
                frmFoto.AutoScaleMode = AutoScaleMode.None;
                frmFoto.MinimizeBox = false;
                frmFoto.MaximizeBox = true;

                frmFoto.ClientSize = new System.Drawing.Size(600, 600);

                // The preview shows the same Image instance as picFoto and adds no copy.
                PictureBox picPreview = new PictureBox
                {
                    Image = picFoto.Image,
                    Dock = DockStyle.Fill,
                    SizeMode = PictureBoxSizeMode.Zoom
                };

                frmFoto.Controls.Add(picPreview);
                // The dialog is modal, and the using block disposes the preview form when it is
                // closed.
                frmFoto.ShowDialog();
            }

        }


        private void btnCopiarDatos_Click(object sender, EventArgs e)
        {
            // Trimming the joined result removes the stray space when either the first name or the
            // surnames are empty.
            string Nombre = (txtNombre.Text.Trim() + " " + txtApellidos.Text.Trim()).Trim();
            // Empty parts are filtered out before joining, so no doubled separators appear. With
            // only the street and province filled, the address reads "street, province".
            string DatosCp = string.Join(" ",
                new[] { txtCP.Text.Trim(), txtPoblacion.Text.Trim() }.Where(x => x.Length > 0)
            );
            string Direccion = string.Join(", ",
                new[] { txtDireccion.Text.Trim(), DatosCp, txtProvincia.Text.Trim() }.Where(x => x.Length > 0)
            );
            string Telefono = string.Join(" / ",
                new[] { txtTelefono1.Text.Trim(), txtTelefono2.Text.Trim() }.Where(x => x.Length > 0)
            );

            // Each line has a translated label followed by ": " and the value. Labels are written
            // even when the value is empty, so the text is never empty.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(IdiomaManager.GetTexto("Cliente_Nombre", "Nombre") + ": " + Nombre);
            sb.AppendLine(IdiomaManager.GetTexto("Cliente_Nif", "NIF") + ": " + txtNif.Text.Trim());
            sb.AppendLine(IdiomaManager.GetTexto("Cliente_Direccion", "Dirección") + ": " + Direccion);
            sb.AppendLine(IdiomaManager.GetTexto("Cliente_Telefono", "Teléfono") + ": " + Telefono);
            sb.AppendLine(IdiomaManager.GetTexto("Cliente_Email", "Email") + ": " + txtEmail.Text.Trim());

            try
            {
                // Se copia como texto plano.
                Clipboard.SetText(sb.ToString());
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
            }
        }

        /// <summary>
        /// The new row has no Tag, so btnGuardarDatosBancarios inserts it as a new account.
        /// </summary>
        private void btnAgregarFila_Click(object sender, EventArgs e)
        {
           int rowIndex = dgCuentas.Rows.Add();
                      
            var row = dgCuentas.Rows[rowIndex];
             row.Cells["EsPrincipal"].Value = false;
            row.Cells["Activa"].Value = true;
            // The start date is today in the same yyyy-MM-dd text format used when accounts are
            // loaded.
            row.Cells["FechaAlta"].Value = DateTime.Now.ToString("yyyy-MM-dd");
            row.Cells["FechaBaja"].Value = "";  // Sin fecha al inicio

            // Limpiar selección visual
            dgCuentas.ClearSelection();
        }

        private void btnEliminarFila_Click(object sender, EventArgs e)
        {

            // Only a fully selected row counts. Selecting a single cell does not fill
            // SelectedRows.
            if (dgCuentas.SelectedRows.Count == 0)
            {
                MessageBox.Show(IdiomaManager.GetTexto("Generico_SeleccionFila", "-Seleccione la fila que desea eliminar."), IdiomaManager.GetTexto("Generico_Atencion", "-Atención"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            DialogResult r = MessageBox.Show(IdiomaManager.GetTexto("ClienteCuenta_ConfirmarEliminar", "-¿Desea eliminar la cuenta bancaria seleccionada?"),
                                             IdiomaManager.GetTexto("Generico_Confirmar", "-Confirmar"),
                                             MessageBoxButtons.YesNo,
                                             MessageBoxIcon.Question);

            if (r != DialogResult.Yes)
                return;

            // Tomamos la fila seleccionada
            DataGridViewRow fila = dgCuentas.SelectedRows[0];

            // A row that has never been saved has no int in its Tag and is only removed from the
            // grid. A saved row is deleted from the database first, and it stays in the grid if
            // that delete throws.
            try
            {
                // Si la fila tiene un ID en Tag, significa que es una cuenta guardada en BD
                if (fila.Tag is int id)
                {
                    // se puede hacer un DELETE de la cuenta :
                    ClienteCuentaBancariaRepository.Delete(id);
                }
              
                // Eliminar de la vista actualizada
                dgCuentas.Rows.Remove(fila);

                // The success toast shows whether or not a database delete happened.
                Avisos.Exito(this, IdiomaManager.GetTexto("Generico_RegistroEliminado", "-Registro eliminado correctamente."));
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(IdiomaManager.GetTexto("Generico_ErrorEliminarRegistro", "-Error al eliminar el registro: {0}"), ex.Message),
                                IdiomaManager.GetTexto("Generico_Atencion", "-Atención"),
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }


        }

        private void btnGuardarDatosBancarios_Click(object sender, EventArgs e)
        {
            // Accounts need a client id, so a client that has not been saved cannot save accounts.
            if (clienteActual == null)
            {
                MessageBox.Show(IdiomaManager.GetTexto("Cliente_ErrorNoCliente", "-No existe cliente."),
                    IdiomaManager.GetTexto("Generico_Error", "-Error"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Rows are saved one at a time. When a row is missing data or fails, the loop stops
            // and the rows before it stay saved.
            foreach (DataGridViewRow fila in dgCuentas.Rows)
            {
                // Skips the grid's blank new-entry row, if the grid shows one.
                if (fila.IsNewRow) continue;

                // Siempre obtenemos los datos de la fila
                string iban = fila.Cells["IBAN"].Value?.ToString().Trim();
                string titular = fila.Cells["Titular"].Value?.ToString().Trim();

                // Validar campos obligatorios
                if (string.IsNullOrEmpty(iban) || string.IsNullOrEmpty(titular))
                {
                    // IBAN and holder are the only required fields. NIF and description may be
                    // null.
                    MessageBox.Show(IdiomaManager.GetTexto("Generico_CamposObligatorios", "-Faltan campos obligatorios."),
                        IdiomaManager.GetTexto("Generico_Error", "-Error"),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // If a cell holds null the defaults apply: not main and active.
                bool esPrincipal = false;
                bool activa = true;

                string nif = fila.Cells["NifTitular"].Value?.ToString().Trim();
                string descripcion = fila.Cells["Descripcion"].Value?.ToString().Trim();

                // Convert.ToBoolean accepts bool values and "True"/"False" strings. Other values
                // throw here, outside the try block.
                if (fila.Cells["EsPrincipal"].Value != null)
                    esPrincipal = Convert.ToBoolean(fila.Cells["EsPrincipal"].Value);

                if (fila.Cells["Activa"].Value != null)
                    activa = Convert.ToBoolean(fila.Cells["Activa"].Value);


                // Comprobar si la cuenta ya existe (Tag = ID)
                int? cuentaId = fila.Tag as int?;

                try
                {
                    if (cuentaId.HasValue)
                    {
                        // UPDATE existente
                        ClienteCuentaBancariaRepository.Update(
                            cuentaId.Value, clienteActual.Id, iban, titular, nif, descripcion, activa, esPrincipal
                        );
                    }
                    else
                    {
                        // INSERT nueva
                        int nuevoId = ClienteCuentaBancariaRepository.Insert(clienteActual.Id,
                        iban, titular, nif, descripcion, activa, esPrincipal
                        );

                        // Storing the new id means that saving again updates this account instead
                        // of inserting it a second time.
                        fila.Tag = nuevoId;  // Guardar ID para futuras modificaciones
                    }
                }
                catch (Exception ex)
                {
                    // The error stops the whole save, so rows after the failing one are not tried.
                    MessageBox.Show(IdiomaManager.GetTexto("Cliente_DatosBancariosError", "-Error al guardar la cuenta bancaria.") + "\n" + ex.Message, IdiomaManager.GetTexto("Generico_Atencion", "-Atención"), 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            // The success message appears only when every row has been saved.
            Avisos.Exito(this, IdiomaManager.GetTexto("Cliente_DatosBancariosGuardados", "-Datos bancarios guardados correctamente."));
        }

        #endregion
        #endregion
    }
}

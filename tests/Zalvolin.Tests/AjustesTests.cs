/*
 * Tests the general-options window, user permissions and passwords, the centre-data window and
 * invoice series. Each test drives the real WinForms controls and then checks what was persisted
 * by reading it back through ConfigManager and the services. Pagina picks a section in the
 * window's ListBox and reaches its page through reflection on the item's Hoja.Panel fields.
 * Guardar clicks the window's save button. SinMensajes closes any message box on a timer and
 * records its text, so a validation error becomes something to assert on instead of a blocked
 * modal dialog. Each test starts with Entorno.Nuevo().
 */
using System.Collections.Generic;
using System.Linq;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Views;
using Seccion = Zalvolin.Views.frmOpcionesGenerales.SeccionOpciones;

namespace Zalvolin.Tests;

/// <summary>Opciones generales (guardar y releer lo guardado) y usuarios con sus permisos y su contraseña.</summary>
public class AjustesTests
{
    /// <summary>
    /// Cierra los MessageBox que abra la ventana (bajo Mono son formularios) y los apunta, para
    /// que un error no deje la prueba colgada en un diálogo modal.
    /// </summary>
    sealed class SinMensajes : IDisposable
    {
        /// <summary>
        /// A WinForms timer ticks on the UI thread only while messages are pumped, which includes
        /// the modal loop a MessageBox runs, so the 100 ms poll fires while the dialog is open.
        /// </summary>
        readonly System.Windows.Forms.Timer _t = new() { Interval = 100 };
        public List<string> Vistos { get; } = new();
        public SinMensajes()
        {
            _t.Tick += (s, e) =>
            {
                // Forms are matched by their runtime type name. ToList takes a copy first because
                // Close removes the form from Application.OpenForms during the loop.
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    // Reads the message body from the private msgbox_text field. If the field is
                    // missing or is not a string, the form caption is used instead, so each closed
                    // box adds exactly one entry to Vistos.
                    Vistos.Add(f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(f) as string ?? f.Text);
                    f.Close();
                }
            };
            _t.Start();
        }
        /// <summary>
        /// Disposing the timer also stops it, so boxes opened after the using block ends are no
        /// longer closed.
        /// </summary>
        public void Dispose() => _t.Dispose();
    }

    /// <summary>
    /// GetField with no binding flags finds only public fields. A missing name makes the !
    /// dereference throw instead of returning null.
    /// </summary>
    static object? Campo(object o, string nombre) => o.GetType().GetField(nombre)!.GetValue(o);

    /// <summary>Elige la sección en la lista de la ventana (así se construye su página) y devuelve la página.</summary>
    static Control Pagina(frmOpcionesGenerales f, Seccion id)
    {
        // Single requires exactly one ListBox directly on the form, so adding a second list to the
        // window breaks every test here.
        var lst = f.Controls.OfType<ListBox>().Single();
        // Equals compares the boxed Id with the enum value, so matching is by value, not by
        // reference.
        var s = lst.Items.Cast<object>().Single(o => Equals(Campo(o, "Id"), id));
        // The selection has to happen before Hoja.Panel is read, otherwise the page for that
        // section may not exist yet.
        lst.SelectedItem = s;
        return (Control)Campo(Campo(s, "Hoja")!, "Panel")!;
    }

    /// <summary>
    /// Picks the single bottom-bar button with DialogResult None. Its click runs the window's own
    /// validation and save handler instead of closing the form with a preset result.
    /// </summary>
    static void Guardar(frmOpcionesGenerales f)
        => f.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.DialogResult == DialogResult.None).PerformClick();

    [Fact]
    public void Opciones_generales_guardan_cada_seccion_y_el_programa_lee_lo_guardado()
    {
        // Writes a config with one closed day before the window opens, so the Horario page has a
        // stored date to show in dd/mm/yyyy form.
        Entorno.Nuevo();
        var antes = ConfigManager.Cargar();
        var fabrica = HorarioCentroService.De(antes);
        fabrica.Festivos.Add(new FestivoCentro { Fecha = "2030-12-25", Motivo = "Navidad" });
        HorarioCentroService.Aplicar(antes, fabrica);
        ConfigManager.Guardar(antes);
        // Created before the form so that any box raised during construction or saving is also
        // closed.
        using var avisos = new SinMensajes();
        using (var f = new frmOpcionesGenerales(Seccion.Recordatorios))
        {
            f.Show();
            // Text boxes are addressed by position: index 0 ends up as the email subject and index
            // 2 as the SMS text (see the asserts after saving). Reordering the page's controls
            // breaks these indexes.
            var rec = Pagina(f, Seccion.Recordatorios).Controls.OfType<TextBox>().ToList();
            rec[0].Text = "Cita de {actividad} a las {hora}";
            rec[2].Text = RecordatorioCitasService.TextoSmsPorDefecto;   // el de fábrica se guarda vacío

            var hor = Pagina(f, Seccion.Horario);
            hor.Controls.OfType<CheckBox>().First().Checked = true;       // aplicar el horario del centro
            var horas = hor.Controls.OfType<TextBox>().ToList();           // por día: apertura, cierre, tarde
            // With Monday open from 08:00 to 14:00, a 15:00–16:00 booking on Monday falls outside
            // opening hours, which is checked further down.
            horas[0].Text = "08:00"; horas[1].Text = "14:00";              // lunes
            // Los días cerrados se ven como dd/mm/aaaa y se guardan de nuevo como fecha.
            var festivos = hor.Controls.OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>();
            Assert.Equal("25/12/2030", festivos.Single().Cells[0].Value);

            var gen = Pagina(f, Seccion.General);
            gen.Controls.OfType<TextBox>().First().Text = "USD";
            var nums = gen.Controls.OfType<NumericUpDown>().ToList();      // IVA, antelación, meses, días y usos de bonos
            nums[0].Value = 10m;
            // Indexes 3 and 4 are read back by BonosService.UmbralesAviso as the pair (15, 3).
            nums[3].Value = 15; nums[4].Value = 3;

            Guardar(f);
            // An empty Vistos list shows that no validation message appeared during the save.
            Assert.Empty(avisos.Vistos);
            // The form sets DialogResult.OK only when the save succeeds; the later tests rely on
            // this too.
            Assert.Equal(DialogResult.OK, f.DialogResult);
        }

        var cfg = ConfigManager.Cargar();
        // The SMS text equal to the factory default is stored as null, yet Componer still produces
        // the default wording, as the SMS assert below shows.
        Assert.Null(cfg.citas.texto_sms);
        var cita = new ReservaDetalle { Cliente = "Marta", Actividad = "Yoga", Fecha = new DateTime(2030, 3, 4), HoraInicio = "18:00", HoraFin = "19:00" };
        var recordatorios = new RecordatorioCitasService();
        // The stored subject template has {actividad} and {hora} filled from the booking: Yoga and
        // its start time 18:00.
        Assert.Equal("Cita de Yoga a las 18:00", recordatorios.Componer(cita, CanalLote.Email).Asunto);
        Assert.Contains("le recordamos su cita de Yoga", recordatorios.Componer(cita, CanalLote.Sms).Texto);

        var horario = HorarioCentroService.Cargar();
        Assert.True(horario.Activo);
        Assert.NotNull(horario.MotivoFueraDeHorario(new DateTime(2030, 3, 4), "15:00", "16:00"));   // lunes por la tarde
        // Only Monday was edited, so Tuesday keeps the factory hours, which accept 15:00–16:00.
        Assert.Null(horario.MotivoFueraDeHorario(new DateTime(2030, 3, 5), "15:00", "16:00"));      // martes, de fábrica
        Assert.Equal("Navidad", horario.Festivo(new DateTime(2030, 12, 25))?.Motivo);

        Assert.Equal("USD", OpcionesService.Moneda());
        Assert.Equal(10m, OpcionesService.IvaPorDefecto());
        Assert.Equal((15, 3), BonosService.UmbralesAviso());
    }

    [Fact]
    public void Opciones_con_un_dato_no_valido_no_guardan_nada()
    {
        Entorno.Nuevo();
        using var avisos = new SinMensajes();
        // The window opens on the SMS section, but the Recordatorios page is also edited. This
        // checks that a valid section is not saved when another section fails.
        using var f = new frmOpcionesGenerales(Seccion.Sms);
        f.Show();
        var rec = Pagina(f, Seccion.Recordatorios).Controls.OfType<TextBox>().ToList();
        rec[0].Text = "Otro asunto";
        var sms = Pagina(f, Seccion.Sms);
        // The third text box on the SMS page is the sender. This value is long enough to be
        // rejected and to produce a message mentioning "remitente".
        sms.Controls.OfType<TextBox>().ToList()[2].Text = "Remitente demasiado largo";

        Guardar(f);
        Assert.NotEqual(DialogResult.OK, f.DialogResult);
        Assert.Contains(avisos.Vistos, m => m.Contains("remitente"));
        // citas may itself be null in a fresh configuration, hence the ?.; either way the valid
        // subject was not written.
        Assert.Null(ConfigManager.Cargar().citas?.asunto_email);   // ni la sección que sí valía

        // Un config.json dañado no pasa por uno nuevo, que al guardar borraría lo que tenía.
        f.Dispose();
        // Writes truncated JSON directly to the configuration path.
        File.WriteAllText(ConfigManager.RutaConfiguracion, "{ \"config\": {");
        // Cargar throws on unreadable JSON instead of returning a fresh default, which a later
        // Guardar would write over the damaged file.
        Assert.Throws<InvalidOperationException>(() => ConfigManager.Cargar());
    }

    [Fact]
    public void Usuario_nuevo_con_rol_limitado_por_sus_permisos_y_cambio_de_contrasena()
    {
        Entorno.Nuevo();
        var usuarios = new UsuariosService();
        // A newly created user starts with DebeCambiarPassword set.
        var u = usuarios.Crear("recepcion", "Mostrador.2024", "Usuario");
        Assert.True(u.DebeCambiarPassword);
        // A name that differs only in letter case is rejected as a duplicate.
        Assert.Throws<ReglaNegocioException>(() => usuarios.Crear("RECEPCION", "Mostrador.2024", "Usuario"));
        // "corta" fails the password length rule, and "Jefe" is rejected as a role name.
        Assert.Throws<ReglaNegocioException>(() => usuarios.Crear("otro", "corta", "Usuario"));
        Assert.Throws<ReglaNegocioException>(() => usuarios.Crear("otro", "Clave.Larga1", "Jefe"));

        // El administrador le quita la caja y el cobro de facturas al rol Usuario.
        var concedidos = PermisosService.Concedidos("Usuario");
        Assert.Contains("caja.usar", concedidos);
        concedidos.Remove("caja.usar");
        concedidos.Remove("facturas.cobrar");
        PermisosService.Guardar("Usuario", concedidos);
        // The Admin role's permissions cannot be overwritten, even with a valid set.
        Assert.Throws<ReglaNegocioException>(() => PermisosService.Guardar("Admin", concedidos));

        // Autenticar returns null on bad credentials (checked below), hence the !.
        var sesion = UsuariosRepository.Autenticar("recepcion", "Mostrador.2024")!;
        Assert.True(sesion.DebeCambiarPassword);
        // Permission checks read the role from Session, so it is filled in by hand here as the
        // login would do.
        Session.UserId = sesion.Id; Session.Username = sesion.Username; Session.Rol = sesion.Rol;
        Assert.False(PermisosService.Puede("caja.usar"));
        Assert.True(PermisosService.Puede("clientes.ver"));
        // The message shows that the refusal comes from the permission check, regardless of
        // whether invoice 1 exists.
        var ex = Assert.Throws<ReglaNegocioException>(() => new FacturacionService().RegistrarCobro(1, 10m, FormaPago.Efectivo));
        Assert.Contains("No tiene permiso", ex.Message);
        // Listing users and saving permissions both need user management, which the Usuario role
        // lacks.
        Assert.Throws<ReglaNegocioException>(() => usuarios.Listar());                  // no gestiona usuarios
        Assert.Throws<ReglaNegocioException>(() => PermisosService.Guardar("Usuario", concedidos));

        // Cambio de contraseña obligado, con la ventana del programa.
        using (var f = new frmCambiarPassword(sesion.Id, sesion.Username))
        {
            f.Show();
            // Index 0 is the new password and index 1 its confirmation.
            var cajas = f.Controls.OfType<TextBox>().ToList();
            var ok = f.Controls.OfType<Button>().Single(b => b.DialogResult == DialogResult.None);
            // "Recepcion" differs from the user name "recepcion" only in case and is still
            // refused, so this comparison ignores case.
            cajas[0].Text = "Recepcion"; cajas[1].Text = "Recepcion";
            ok.PerformClick();
            Assert.NotEqual(DialogResult.OK, f.DialogResult);                             // igual que el usuario
            cajas[0].Text = "Nueva.Clave9"; cajas[1].Text = "Nueva.Clave8";
            ok.PerformClick();
            Assert.NotEqual(DialogResult.OK, f.DialogResult);                             // no coinciden
            cajas[1].Text = "Nueva.Clave9";
            ok.PerformClick();
            Assert.Equal(DialogResult.OK, f.DialogResult);
        }
        // Once the password change succeeds, the old password no longer authenticates and the flag
        // to change it is cleared.
        Assert.Null(UsuariosRepository.Autenticar("recepcion", "Mostrador.2024"));
        var otra = UsuariosRepository.Autenticar("recepcion", "Nueva.Clave9")!;
        Assert.False(otra.DebeCambiarPassword);

        // Restablecer los permisos devuelve la caja al rol.
        Session.UserId = 1; Session.Username = "admin"; Session.Rol = "Admin";
        PermisosService.Restablecer("Usuario");
        // The two-argument Puede checks a named role rather than the session's role.
        Assert.True(PermisosService.Puede("Usuario", "caja.usar"));
    }

    [Fact]
    public void Dias_cerrados_se_anaden_editan_y_quitan_con_los_controles_de_la_ventana()
    {
        Entorno.Nuevo();
        using var avisos = new SinMensajes();
        using (var f = new frmOpcionesGenerales(Seccion.Horario))
        {
            f.Show();
            var hor = Pagina(f, Seccion.Horario);
            hor.Controls.OfType<CheckBox>().First().Checked = true;
            var fecha = hor.Controls.OfType<DateTimePicker>().Single();
            // The reason box is taken as the last TextBox on the page; the opening-hours boxes
            // come before it.
            var motivo = hor.Controls.OfType<TextBox>().Last();
            var anadir = hor.Controls.OfType<Button>().Single(b => b.Text == "Añadir");
            var dg = hor.Controls.OfType<DataGridView>().Single();
            fecha.Value = new DateTime(2030, 8, 15); motivo.Text = "Asunción"; anadir.PerformClick();
            fecha.Value = new DateTime(2030, 1, 6); motivo.Text = "Reyes"; anadir.PerformClick();
            fecha.Value = new DateTime(2030, 3, 19); motivo.Text = "San José"; anadir.PerformClick();
            // The grid keeps the order in which days were added: 15/08, 06/01, 19/03. So row 1 is
            // 06/01 and row 2 is 19/03.
            Assert.Equal(new object[] { "06/01/2030", "Reyes" }, new[] { dg.Rows[1].Cells[0].Value, dg.Rows[1].Cells[1].Value });
            dg.Rows[1].Cells[1].Value = "Reyes Magos";
            // Quitar removes the grid's current row, so 19/03 is the one dropped.
            dg.CurrentCell = dg.Rows[2].Cells[0];
            hor.Controls.OfType<Button>().Single(b => b.Text == "Quitar").PerformClick();

            // An impossible date makes the whole save fail, so the already valid rows are not
            // stored either.
            dg.Rows[0].Cells[0].Value = "31/02/2030";                         // fecha imposible: no se guarda
            Guardar(f);
            Assert.Contains(avisos.Vistos, m => m.Contains("fecha no válida"));
            Assert.Empty(HorarioCentroService.Cargar().Festivos);
            dg.Rows[0].Cells[0].Value = "15/08/2030";
            Guardar(f);
            Assert.Equal(DialogResult.OK, f.DialogResult);
        }
        var horario = HorarioCentroService.Cargar();
        // The stored dates use yyyy-MM-dd and come back in ascending order, even though the grid
        // listed 15/08 before 06/01.
        Assert.Equal(new[] { "2030-01-06", "2030-08-15" }, horario.Festivos.Select(x => x.Fecha));
        Assert.Equal("Reyes Magos", horario.Festivo(new DateTime(2030, 1, 6))?.Motivo);
        Assert.Null(horario.Festivo(new DateTime(2030, 3, 19)));
        // A closed day is outside opening hours at any time of day.
        Assert.NotNull(horario.MotivoFueraDeHorario(new DateTime(2030, 8, 15), "10:00", "11:00"));
    }

    [Fact]
    public void Datos_del_centro_con_su_logotipo_se_guardan_y_se_releen()
    {
        Entorno.Nuevo();
        byte[] png;
        // 1200×300 gives a 4:1 ratio; the 600×150 expected later keeps that ratio at the reduced
        // width.
        using (var bmp = new Bitmap(1200, 300))
        using (var ms = new System.IO.MemoryStream())
        {
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.SteelBlue);
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            png = ms.ToArray();
        }
        LogotipoCentroService.Guardar(png);                                 // lo que guarda «Cargar logotipo…»
        using var avisos = new SinMensajes();
        using (var f = new frmDatosCentro())
        {
            f.Show();
            // The second GroupBox is the logo group and the first holds the tax details.
            var logo = f.Controls.OfType<GroupBox>().ElementAt(1);
            Assert.Equal(new Size(600, 150), logo.Controls.OfType<PictureBox>().Single().Image.Size);   // reducido al ancho máximo
            var fiscales = f.Controls.OfType<GroupBox>().First().Controls.OfType<TextBox>().ToList();
            var guardar = f.Controls.OfType<Button>().Single(b => b.Text == "Guardar");
            fiscales[0].Text = "Academia Sol S.L.";
            guardar.PerformClick();
            Assert.NotEqual(DialogResult.OK, f.DialogResult);                 // falta el NIF
            Assert.Contains(avisos.Vistos, m => m.Contains("NIF"));
            // The NIF is stored upper-cased with hyphens and dots removed: "b-12.345.678" becomes
            // "B12345678".
            fiscales[2].Text = "b-12.345.678";
            guardar.PerformClick();
            Assert.Equal(DialogResult.OK, f.DialogResult);
        }
        var centro = ConfigManager.Cargar().datosCentro;
        Assert.Equal(("Academia Sol S.L.", "B12345678"), (centro.nombre_fiscal, centro.nif));
        // The size is read from the stored logo, so the reduction is saved and not only applied in
        // the preview.
        Assert.Equal(new Size(600, 150), LogotipoCentroService.Dimensiones(LogotipoCentroService.ParaTicket(new OpcionesTicket())!));

        using (var f = new frmDatosCentro())
        {
            f.Show();
            Assert.Equal("Academia Sol S.L.", f.Controls.OfType<GroupBox>().First().Controls.OfType<TextBox>().First().Text);
            // Quitar only clears the logo in the window; it is removed from storage once Guardar
            // succeeds.
            f.Controls.OfType<GroupBox>().ElementAt(1).Controls.OfType<Button>().Single(b => b.Text == "Quitar").PerformClick();
            f.Controls.OfType<Button>().Single(b => b.Text == "Guardar").PerformClick();
            Assert.Equal(DialogResult.OK, f.DialogResult);
        }
        Assert.Null(LogotipoCentroService.ObtenerOpcional());
    }

    [Fact]
    public void Serie_nueva_numera_las_facturas_con_el_formato_guardado_en_su_ventana()
    {
        Entorno.Nuevo();
        var series = new SeriesService();
        // The code is upper-cased ("ta" → "TA"), and an empty format falls back to
        // SeriesService.FormatoPorDefecto.
        var ta = series.Crear("ta", "Talleres", "ordinaria", "");              // lo que hace «Nueva serie…»
        Assert.Equal(("TA", SeriesService.FormatoPorDefecto), (ta.Codigo, ta.Formato));
        // A code that already exists is rejected. A format without {ejercicio} is also rejected,
        // as the window's message below shows.
        Assert.Throws<ReglaNegocioException>(() => series.Crear("TA", "Otra", "ordinaria", ""));
        Assert.Throws<ReglaNegocioException>(() => series.Crear("TB", "Otra", "ordinaria", "{serie}-{numero}"));

        using var avisos = new SinMensajes();
        using (var f = new frmSeries())
        {
            f.Show();
            var dg = f.Controls.OfType<DataGridView>().Single();
            // Making a TA cell current loads that series into the edit group.
            dg.CurrentCell = dg.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == "TA").Cells[0];
            // The second TextBox in the group is the number format.
            var formato = f.Controls.OfType<GroupBox>().Single().Controls.OfType<TextBox>().ElementAt(1);
            var guardar = f.Controls.OfType<Button>().Single(b => b.Text == "Guardar cambios");
            formato.Text = "{serie}-{numero:000}";
            // This first attempt is refused because {ejercicio} is missing; only the second format
            // is saved.
            guardar.PerformClick();
            Assert.Contains(avisos.Vistos, m => m.Contains("{ejercicio}"));
            formato.Text = "{serie}-{ejercicio}/{numero:000}";
            guardar.PerformClick();
        }

        // The current year is used because numbering takes the exercise from the issue date, which
        // is today.
        int anio = DateTime.Today.Year;
        var cli = new ClientesService().Crear(new Cliente { Nombre = "Ana", Apellidos = "López", Nif = "12345678Z", FechaAlta = DateTime.Today });
        var fact = ServiciosApp.Facturacion;
        string Emitir(string serie)
        {
            var b = fact.NuevoBorrador(cli, serie);
            b.Lineas.Add(new FacturaLinea { Concepto = "Taller", Cantidad = 1, PrecioUnitario = 30m, TipoIva = 21m });
            return fact.Emitir(b).NumeroCompleto!;
        }
        // {numero:000} pads to three digits, and numbering in series TA starts at 1, so the
        // numbers are 001 and then 002.
        Assert.Equal($"TA-{anio}/001", Emitir("TA"));
        Assert.Equal($"TA-{anio}/002", Emitir("TA"));
        // The default FA series keeps its own format and counter, unaffected by TA.
        Assert.Equal($"FA{anio}-00001", Emitir("FA"));                        // las demás series siguen a su aire
    }
}

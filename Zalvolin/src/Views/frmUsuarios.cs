/*
 * Manages user accounts and per-role permissions in one window with two tabs. The users tab
 * reloads its grid from the users service after every change and keeps the affected row selected.
 * Small modal dialogs collect the input, and each returns a result only after the service call
 * succeeds. The permissions tab builds a checkbox grid from the permission catalogue. A loading
 * flag and a modified flag decide whether closing the window asks before unsaved permission edits
 * are dropped.
 */
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Repositories;
using Zalvolin.Services;
using FontAwesome.Sharp;

namespace Zalvolin.Views;

/// <summary>
/// Gestión de usuarios y permisos por rol.
/// </summary>
public class frmUsuarios : Form
{
    /// <summary>
    /// Every user operation goes through this one service instance: listing, creating, changing
    /// roles, activating and resetting passwords.
    /// </summary>
    private readonly UsuariosService _svc = new();
    private readonly DataGridView dg;
    private DataGridView dgPermisos = null!;
    private IconButton btnGuardarPermisos = null!;
    private IconButton btnRestablecerPermisos = null!;
    /// <summary>
    /// Set by checkbox edits, and cleared after a fill, a save or a reset. OnFormClosing reads it
    /// to decide whether to warn.
    /// </summary>
    private bool _permisosModificados;

    private const string ColNombre = "Nombre";
    private const string ColAdmin = "Admin";
    private const string ColGestor = "Gestor";
    /// <summary>
    /// Doubles as the role name: the new-user dialog preselects the role with this text, and the
    /// permissions grid loads the grants for it.
    /// </summary>
    private const string ColUsuario = "Usuario";

    public frmUsuarios()
    {
        Text = "Usuarios";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(760, 520);
        MinimizeBox = false;
        ShowInTaskbar = false;

        var barra = UiKit.BarraHerramientas();
        UiKit.BotonBarra(barra, IconChar.UserPlus, "Nuevo", (_, _) => Nuevo(), 95);
        UiKit.BotonBarra(barra, IconChar.UserShield, "Cambiar rol", (_, _) => CambiarRol(), 125);
        UiKit.BotonBarra(barra, IconChar.UserSlash, "Activar/desact.", (_, _) => AlternarActivo(), 140);
        UiKit.BotonBarra(barra, IconChar.Key, "Restablecer clave", (_, _) => Restablecer(), 155);
        UiKit.BotonBarra(barra, IconChar.Xmark, "Cerrar", (_, _) => Close(), 90);

        dg = UiKit.Rejilla(true);
        dg.Columns.Add(UiKit.Col(nameof(UsuarioInfo.Username), ColUsuario, 220, null, false, false, true));
        dg.Columns.Add(UiKit.Col(nameof(UsuarioInfo.Rol), "Rol", 110, null, false, false, false));
        dg.Columns.Add(UiKit.Col(nameof(UsuarioInfo.Activo), "Estado", 110, null, false, false, false));
        dg.Columns.Add(UiKit.Col(nameof(UsuarioInfo.DebeCambiarPassword), "Debe cambiar clave", 140, null, false, false, false));

        // Replaces the raw booleans with display text. A false must-change flag shows as an empty
        // cell, so only the accounts that still have to change their password stand out.
        dg.CellFormatting += (_, e) =>
        {
            var col = dg.Columns[e.ColumnIndex].Name;
            if (col == nameof(UsuarioInfo.Activo) && e.Value is bool a)
            {
                e.Value = a ? "Activo" : "Desactivado";
                e.FormattingApplied = true;
            }
            if (col == nameof(UsuarioInfo.DebeCambiarPassword) && e.Value is bool d)
            {
                e.Value = d ? "Sí" : "";
                e.FormattingApplied = true;
            }
        };
        // Header rows have a negative index and no bound item, so they are skipped. Inactive
        // accounts are drawn in gray across the whole row.
        dg.RowPrePaint += (_, e) =>
        {
            if (e.RowIndex < 0 || dg.Rows[e.RowIndex].DataBoundItem is not UsuarioInfo u) return;
            dg.Rows[e.RowIndex].DefaultCellStyle.ForeColor = u.Activo ? SystemColors.ControlText : Color.Gray;
        };

        var pestanas = new TabControl { Dock = DockStyle.Fill };
        var paginaUsuarios = new TabPage(IdiomaManager.GetTexto("Usuarios_Pestana", "Usuarios"));
        paginaUsuarios.Controls.Add(dg);
        paginaUsuarios.Controls.Add(barra);

        var paginaPermisos = new TabPage(IdiomaManager.GetTexto("Permisos_Pestana", "Permisos por rol"));
        // Builds the permissions tab and fills it before Cargar loads the users.
        ConstruirPermisos(paginaPermisos);

        pestanas.TabPages.Add(paginaUsuarios);
        pestanas.TabPages.Add(paginaPermisos);
        Controls.Add(pestanas);
        Cargar();
    }

    /// <summary>
    /// Null when the grid has no current row, and every action returns early in that case.
    /// </summary>
    private UsuarioInfo? Seleccionado => dg.CurrentRow?.DataBoundItem as UsuarioInfo;

    private void Cargar(int? seleccionarId = null)
    {
        try
        {
            // The id must be read before rebinding, because the new DataSource resets the current
            // row. An explicit id wins: Cargar(7) selects user 7, and Cargar() reselects whoever
            // was current.
            var id = seleccionarId ?? Seleccionado?.Id;
            dg.DataSource = _svc.Listar();
            // If no listed user has the id, or the id is null, the grid keeps whatever position
            // the binding gave it.
            var fila = dg.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => ((UsuarioInfo)r.DataBoundItem).Id == id);
            if (fila != null)
            {
                dg.ClearSelection();
                fila.Selected = true;
                dg.CurrentCell = fila.Cells[0];
            }
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void Nuevo()
    {
        using var f = new Form
        {
            Text = "Nuevo usuario", FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(460, 190)
        };
        UiKit.Etiqueta(f, ColUsuario, 12, 14);
        var nombre = UiKit.Poner(f, new TextBox { MaxLength = 32 }, 130, 14, 200);
        UiKit.Etiqueta(f, "Contraseña inicial", 12, 46);
        // The dialog opens with a 12-character temporary password already filled in. Generar
        // replaces it, and the administrator can also type one.
        var clave = UiKit.Poner(f, new TextBox { Text = UsuariosService.GenerarPasswordTemporal(12) }, 130, 46, 200);
        UiKit.Poner(f, new Button { Text = "Generar" }, 338, 45, 80).Click += (_, _) =>
            clave.Text = UsuariosService.GenerarPasswordTemporal(12);
        UiKit.Etiqueta(f, "Rol", 12, 78);
        var rol = UiKit.Poner(f, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 130, 78, 120);
        foreach (var r in UsuariosService.Roles)
            rol.Items.Add(r);
        rol.SelectedItem = ColUsuario;
        UiKit.Poner(f, new Label
        {
            Text = "Deberá cambiar la contraseña en su primer acceso.",
            AutoSize = true,
            ForeColor = Color.DimGray
        }, 12, 112, 430);

        var aceptar = UiKit.Poner(f, new Button { Text = "Crear", DialogResult = DialogResult.OK }, 282, 148, 80);
        var cancelar = UiKit.Poner(f, new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel }, 370, 148, 80);
        f.AcceptButton = aceptar;
        f.CancelButton = cancelar;

        // In WinForms a DialogResult button sets the form's result before raising Click. Setting
        // None after an error therefore keeps the dialog open so the input can be corrected.
        aceptar.Click += (_, _) =>
        {
            try
            {
                var creado = _svc.Crear(nombre.Text, clave.Text, rol.SelectedItem!.ToString()!);
                // Tag carries the new account's id out of the dialog, so the grid can reload with
                // that row selected.
                f.Tag = creado.Id;
            }
            catch (Exception ex) { UiKit.Error(f, ex); f.DialogResult = DialogResult.None; }
        };
        if (f.ShowDialog(this) == DialogResult.OK && f.Tag is int id)
            Cargar(id);
    }

    private void CambiarRol()
    {
        if (Seleccionado is not { } u) return;
        using var f = new Form
        {
            Text = "Cambiar rol", FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(320, 110)
        };
        UiKit.Etiqueta(f, "Rol de " + u.Username, 12, 14);
        var rol = UiKit.Poner(f, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 140, 14, 160);
        foreach (var r in UsuariosService.Roles)
            rol.Items.Add(r);
        // Preselects the user's current role, so pressing Aceptar without a change sends the same
        // role back.
        rol.SelectedItem = u.Rol;
        var aceptar = UiKit.Poner(f, new Button { Text = "Aceptar", DialogResult = DialogResult.OK }, 142, 66, 80);
        var cancelar = UiKit.Poner(f, new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel }, 230, 66, 80);
        f.AcceptButton = aceptar;
        f.CancelButton = cancelar;
        aceptar.Click += (_, _) =>
        {
            try { _svc.CambiarRol(u.Id, rol.SelectedItem!.ToString()!); }
            catch (Exception ex) { UiKit.Error(f, ex); f.DialogResult = DialogResult.None; }
        };
        if (f.ShowDialog(this) == DialogResult.OK)
            Cargar();
    }

    private void AlternarActivo()
    {
        if (Seleccionado is not { } u) return;
        try
        {
            // Only deactivation asks for confirmation, because it blocks the user from signing in.
            // Activation happens at once.
            if (u.Activo)
            {
                if (!UiKit.Confirmar(this, "¿Desactivar al usuario «" + u.Username + "»? No podrá entrar en la aplicación."))
                    return;
                _svc.Desactivar(u.Id);
            }
            else
                _svc.Activar(u.Id);
            // Runs only when the service call did not throw. An error leaves the grid as it was.
            Cargar();
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void Restablecer()
    {
        if (Seleccionado is not { } u) return;
        if (!UiKit.Confirmar(this, "¿Restablecer la contraseña de «" + u.Username + "»?\r\nSe generará una contraseña temporal y deberá cambiarla al entrar."))
            return;
        try
        {
            // The returned temporary password exists only in this local variable, and the dialog
            // below is the only place it is shown.
            var temporal = _svc.RestablecerPassword(u.Id, null);
            // Reloads before the dialog opens, so the must-change column already reflects the
            // reset while the password is on screen.
            Cargar();
            MostrarTemporal(u.Username, temporal);
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void MostrarTemporal(string usuario, string temporal)
    {
        using var f = new Form
        {
            Text = "Contraseña temporal", FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(400, 150)
        };
        UiKit.Poner(f, new Label
        {
            Text = "Contraseña temporal de " + usuario + ":\r\n(solo se muestra ahora; entréguesela al usuario)",
            AutoSize = true
        }, 12, 12, 370);
        var txt = UiKit.Poner(f, new TextBox { Text = temporal, ReadOnly = true, Font = new Font(FontFamily.GenericMonospace, 11f) }, 12, 50, 270);
        UiKit.Poner(f, new Button { Text = "Copiar" }, 290, 49, 80).Click += (_, _) =>
        {
            // Clipboard access can fail with ExternalException when another process holds the
            // clipboard. The failure is ignored and the password stays visible in the read-only
            // box.
            try { Clipboard.SetText(temporal); } catch (ExternalException) { }
        };
        var cerrar = UiKit.Poner(f, new Button { Text = "Cerrar", DialogResult = DialogResult.OK }, 300, 106, 80);
        f.AcceptButton = cerrar;
        f.ShowDialog(this);
    }
    // ---------- permisos por rol ----------

    private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    /// <summary>
    /// The text key comes from the permission key with dots replaced by underscores; for example,
    /// key "a.b" looks up "Permiso_a_b". The catalogue name is passed as the default text.
    /// </summary>
    public static string NombrePermiso(DefinicionPermiso d) => T("Permiso_" + d.Clave.Replace('.', '_'), d.Nombre);

    public static string NombreGrupo(string grupo)
    {
        // The key uses the group's position among the distinct groups in catalogue order, not its
        // name. The third distinct group uses "PermisoGrupo_2", and a group missing from the
        // catalogue gets index -1.
        var indices = PermisosService.Catalogo.Select(x => x.Grupo).Distinct().ToList();
        return T("PermisoGrupo_" + indices.IndexOf(grupo), grupo);
    }

    private void ConstruirPermisos(TabPage pagina)
    {
        var admin = Session.EsAdmin;
        var barra = UiKit.BarraHerramientas();
        btnGuardarPermisos = UiKit.BotonBarra(barra, IconChar.FloppyDisk, T("Permisos_Guardar", "Guardar"),
            (_, _) => GuardarPermisos(), 110);
        btnRestablecerPermisos = UiKit.BotonBarra(barra, IconChar.RotateLeft,
            T("Permisos_Restablecer", "Restablecer valores por defecto"), (_, _) => RestablecerPermisos(), 290);
        UiKit.BotonBarra(barra, IconChar.Xmark, T("Cerrar", "Cerrar"), (_, _) => Close(), 90);
        // Only an administrator can save or restore permissions. Other users see the same grid
        // without these actions.
        btnGuardarPermisos.Enabled = btnRestablecerPermisos.Enabled = admin;

        var nota = new Label
        {
            Dock = DockStyle.Top, AutoSize = false, Height = 44, Padding = new Padding(6, 6, 6, 0),
            ForeColor = Color.DimGray,
            Text = admin
                ? T("Permisos_Nota", "Marque lo que puede hacer cada rol. El administrador siempre puede todo. Los cambios se aplican en este equipo al instante.")
                  + " " + T("Permisos_NotaOtrosEquipos", "Los cambios se aplican en otros equipos en menos de un minuto.")
                : T("Permisos_NotaSoloLectura", "Solo un administrador puede cambiar los permisos. Aquí se muestran los vigentes.")
        };

        dgPermisos = UiKit.Rejilla(soloLectura: false);
        dgPermisos.AllowUserToResizeRows = false;
        dgPermisos.SelectionMode = DataGridViewSelectionMode.CellSelect;
        dgPermisos.Columns.Add(UiKit.Col(ColNombre, T("Permisos_ColPermiso", "Permiso"), 380, null, false, true, true));
        foreach (var col in new[] { ColAdmin, ColGestor, ColUsuario })
        {
            var c = new DataGridViewCheckBoxColumn { Name = col, HeaderText = col, Width = 90, ThreeState = false };
            // The Admin column is always read-only because it is filled as all true. For
            // non-administrators every checkbox column is read-only.
            c.ReadOnly = col == ColAdmin || !admin;
            dgPermisos.Columns.Add(c);
        }

        // Hacer efectivo el clic en la casilla en el momento, no al salir de la fila.
        dgPermisos.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // Committing as soon as the cell turns dirty makes CellValueChanged fire on the click
            // itself, so the modified flag is accurate even if the window is closed right away.
            if (dgPermisos.IsCurrentCellDirty)
                dgPermisos.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        dgPermisos.CellValueChanged += (_, e) =>
        {
            // Programmatic fills also raise CellValueChanged. The loading flag keeps those from
            // counting as user edits.
            if (e.RowIndex >= 0 && !_cargandoPermisos)
                _permisosModificados = true;
        };

        LlenarPermisos();

        pagina.Controls.Add(dgPermisos);
        pagina.Controls.Add(nota);
        pagina.Controls.Add(barra);
        // Docking is applied from the highest child index down. The toolbar at index 2 takes the
        // top edge first, the note stacks under it, and the grid at index 0 is laid out last in
        // the space left.
        pagina.Controls.SetChildIndex(dgPermisos, 0);
        pagina.Controls.SetChildIndex(nota, 1);
        pagina.Controls.SetChildIndex(barra, 2);
    }

    /// <summary>
    /// True only while LlenarPermisos runs. The finally block resets it even when the fill throws.
    /// </summary>
    private bool _cargandoPermisos;

    private void LlenarPermisos()
    {
        _cargandoPermisos = true;
        try
        {
            // Clearing makes the method safe to call again, as RestablecerPermisos does after
            // restoring the defaults.
            dgPermisos.Rows.Clear();
            var concedidosGestor = PermisosService.Concedidos(ColGestor);
            var concedidosUsuario = PermisosService.Concedidos(ColUsuario);

            string? ultimoGrupo = null;
            foreach (var d in PermisosService.Catalogo)
            {
                // A header row is added whenever the group differs from the previous entry.
                // Entries of one group must be adjacent in the catalogue, or the group's header
                // appears more than once.
                if (d.Grupo != ultimoGrupo)
                {
                    ultimoGrupo = d.Grupo;
                    var ig = dgPermisos.Rows.Add(NombreGrupo(d.Grupo), false, false, false);
                    var cab = dgPermisos.Rows[ig];
                    // A null Tag marks a header row, and MarcadosDe ignores header rows when
                    // collecting granted keys.
                    cab.Tag = null;
                    cab.ReadOnly = true;
                    cab.DefaultCellStyle.BackColor = Color.FromArgb(230, 236, 245);
                    cab.DefaultCellStyle.Font = new Font(dgPermisos.Font, FontStyle.Bold);
                    cab.DefaultCellStyle.SelectionBackColor = cab.DefaultCellStyle.BackColor;
                    cab.DefaultCellStyle.SelectionForeColor = Color.Black;
                    // Swapping the three checkbox cells for empty text cells hides the boxes on
                    // header rows.
                    for (var c = 1; c <= 3; c++) cab.Cells[c] = new DataGridViewTextBoxCell { Value = "" };
                }

                // Values follow the column order: name, then Admin (always true), then Gestor and
                // Usuario taken from the stored grants.
                var i = dgPermisos.Rows.Add("    " + NombrePermiso(d), true,
                    concedidosGestor.Contains(d.Clave), concedidosUsuario.Contains(d.Clave));
                var fila = dgPermisos.Rows[i];
                // The permission key is stored in the row's Tag, and MarcadosDe reads it back when
                // saving.
                fila.Tag = d.Clave;
                fila.Cells[ColAdmin].Style.BackColor = Color.FromArgb(240, 240, 240);
                fila.Cells[ColAdmin].ToolTipText = T("Permisos_AdminFijo", "El administrador siempre tiene todos los permisos.");
            }
            // The grid now matches the stored state, so nothing counts as unsaved.
            _permisosModificados = false;
        }
        finally { _cargandoPermisos = false; }
    }

    /// <summary>
    /// Collects the Tag keys of permission rows whose checkbox in the given column is true. For
    /// example, if Gestor is ticked on rows tagged "a" and "c", the result is ["a", "c"].
    /// </summary>
    private List<string> MarcadosDe(string columna) =>
        dgPermisos.Rows.Cast<DataGridViewRow>()
            .Where(r => r.Tag is string && Equals(r.Cells[columna].Value, true))
            .Select(r => (string)r.Tag!)
            .ToList();

    private void GuardarPermisos()
    {
        try
        {
            // Only the two editable roles are saved. The Admin column is never written.
            PermisosService.Guardar(ColGestor, MarcadosDe(ColGestor));
            PermisosService.Guardar(ColUsuario, MarcadosDe(ColUsuario));
            // The flag is cleared only after both saves succeed. A failure leaves it set, so
            // closing still warns.
            _permisosModificados = false;
            Avisos.Exito(this, T("Permisos_Guardados", "Permisos guardados."));
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    private void RestablecerPermisos()
    {
        if (!UiKit.Confirmar(this, T("Permisos_ConfirmarRestablecer",
            "¿Devolver los permisos de Gestor y Usuario a los valores por defecto? Se pierden los cambios hechos.")))
            return;
        try
        {
            foreach (var rol in PermisosService.RolesEditables)
                PermisosService.Restablecer(rol);
            // Reloading from the service shows the restored defaults and also clears the modified
            // flag.
            LlenarPermisos();
            Avisos.Exito(this, T("Permisos_Restablecidos", "Permisos restablecidos a los valores por defecto."));
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The prompt appears only for a user who could have saved. Declining cancels the close and
        // keeps the edits in the grid.
        if (_permisosModificados && btnGuardarPermisos is { Enabled: true } &&
            !UiKit.Confirmar(this, T("Permisos_ConfirmarDescartar",
                "Hay cambios en los permisos sin guardar. ¿Cerrar y descartarlos?")))
            e.Cancel = true;
        base.OnFormClosing(e);
    }
}

/*
 * Modal record of one teacher, opened by frmProfesores for a new or an existing teacher. The
 * controls are filled from the Profesor passed in; Guardar writes them back into that same object
 * and saves it through ProfesoresService.Guardar, whose Validar normalises and checks the data. A
 * failed save shows the reason and keeps the dialog open; a good one closes it with OK, leaving
 * the saved Id in the object. The photo is only rewritten when it was changed here.
 */
using System.IO;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using static Zalvolin.Views.UiKit;

namespace Zalvolin.Views;

/// <summary>Ficha del profesor: datos, tarifa, actividades que imparte y foto.</summary>
public class frmFichaProfesor : Form
{
    static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    /// <summary>Lado mayor con el que se guarda la foto: basta para la ficha y no hincha la base.</summary>
    const int LadoFoto = 600;

    readonly ProfesoresService _svc;
    readonly Profesor _p;
    readonly TextBox txtNombre, txtApellidos, txtNif, txtTelefono, txtEmail, txtEspecialidad, txtNotas;
    readonly Panel pnlColor;
    readonly DateTimePicker dtpAlta;
    readonly CheckBox chkActivo;
    readonly ComboBox cmbTarifa;
    readonly NumericUpDown nudTarifa;
    readonly CheckedListBox lstActividades;
    readonly PictureBox picFoto;
    string? _color;
    byte[]? _foto;
    bool _fotoCambiada;

    public frmFichaProfesor(ProfesoresService svc, Profesor profesor)
    {
        _svc = svc ?? throw new ArgumentNullException(nameof(svc));
        _p = profesor ?? throw new ArgumentNullException(nameof(profesor));
        _color = _p.Color;
        _foto = _p.Foto;

        Text = _p.Id == 0 ? T("FichaProfesor_Nuevo", "Nuevo profesor") : T("FichaProfesor_Titulo", "Profesor") + " · " + _p.NombreCompleto;
        Font = FormBase.FuenteAplicacion ?? new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(720, 470);

        // ---- Datos (columna izquierda)
        UiKit.Etiqueta(this, T("FichaProfesor_Nombre", "Nombre"), 12, 14);
        txtNombre = UiKit.Poner(this, new TextBox { Text = _p.Nombre ?? "", MaxLength = 60 }, 110, 14, 300);
        UiKit.Etiqueta(this, T("FichaProfesor_Apellidos", "Apellidos"), 12, 44);
        txtApellidos = UiKit.Poner(this, new TextBox { Text = _p.Apellidos ?? "", MaxLength = 80 }, 110, 44, 300);
        UiKit.Etiqueta(this, "NIF", 12, 74);
        txtNif = UiKit.Poner(this, new TextBox { Text = _p.Nif ?? "", MaxLength = 20 }, 110, 74, 120);
        UiKit.Etiqueta(this, T("FichaProfesor_Telefono", "Teléfono"), 240, 74);
        txtTelefono = UiKit.Poner(this, new TextBox { Text = _p.Telefono ?? "", MaxLength = 30 }, 305, 74, 105);
        UiKit.Etiqueta(this, "Email", 12, 104);
        txtEmail = UiKit.Poner(this, new TextBox { Text = _p.Email ?? "", MaxLength = 120 }, 110, 104, 300);
        UiKit.Etiqueta(this, T("FichaProfesor_Especialidad", "Especialidad"), 12, 134);
        txtEspecialidad = UiKit.Poner(this, new TextBox { Text = _p.Especialidad ?? "", MaxLength = 80 }, 110, 134, 300);

        // The colour marks the teacher in the lists; the swatch shows it and the buttons set or clear it.
        UiKit.Etiqueta(this, T("FichaProfesor_Color", "Color"), 12, 164);
        pnlColor = UiKit.Poner(this, new Panel { Height = 23, BorderStyle = BorderStyle.FixedSingle }, 110, 164, 40);
        var btnColor = UiKit.Poner(this, new Button { Text = T("FichaProfesor_ElegirColor", "Elegir…") }, 158, 163, 80);
        var btnSinColor = UiKit.Poner(this, new Button { Text = T("FichaProfesor_SinColor", "Sin color") }, 244, 163, 80);
        btnColor.Click += (_, _) => ElegirColor();
        btnSinColor.Click += (_, _) => { _color = null; PintarColor(); };
        PintarColor();

        UiKit.Etiqueta(this, T("FichaProfesor_Alta", "Alta"), 12, 196);
        dtpAlta = UiKit.Poner(this, new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true,
            Value = _p.FechaAlta ?? DateTime.Today, Checked = _p.FechaAlta != null }, 110, 196, 130);
        chkActivo = UiKit.Poner(this, new CheckBox { Text = T("FichaProfesor_Activo", "Activo"), AutoSize = true, Checked = _p.Activo }, 260, 198, 100);

        // Rate: "sin tarifa" disables the amount. Manual is listed only for a teacher who already has it.
        UiKit.Etiqueta(this, T("FichaProfesor_Tarifa", "Tarifa"), 12, 228);
        cmbTarifa = UiKit.Poner(this, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 110, 228, 150);
        cmbTarifa.Items.Add(new Item<TipoTarifa>(T("FichaProfesor_SinTarifa", "Sin tarifa"), TipoTarifa.Ninguna));
        cmbTarifa.Items.Add(new Item<TipoTarifa>(T("FichaProfesor_PorHora", "Por hora"), TipoTarifa.Hora));
        cmbTarifa.Items.Add(new Item<TipoTarifa>(T("FichaProfesor_PorSesion", "Por sesión"), TipoTarifa.Sesion));
        if (_p.TipoTarifa == TipoTarifa.Manual)
            cmbTarifa.Items.Add(new Item<TipoTarifa>(T("FichaProfesor_Manual", "Manual"), TipoTarifa.Manual));
        cmbTarifa.SelectedItem = cmbTarifa.Items.OfType<Item<TipoTarifa>>().FirstOrDefault(i => i.Valor == _p.TipoTarifa) ?? cmbTarifa.Items[0];
        nudTarifa = UiKit.Poner(this, new NumericUpDown { DecimalPlaces = 2, Maximum = 100000, Increment = 0.5m,
            Value = Math.Min(100000, Math.Max(0, _p.Tarifa ?? 0)), ThousandsSeparator = true }, 270, 228, 100);
        cmbTarifa.SelectedIndexChanged += (_, _) => nudTarifa.Enabled = TipoElegido != TipoTarifa.Ninguna;
        nudTarifa.Enabled = TipoElegido != TipoTarifa.Ninguna;

        UiKit.Etiqueta(this, T("FichaProfesor_Notas", "Notas"), 12, 260);
        txtNotas = UiKit.Poner(this, new TextBox { Text = _p.Notas ?? "", Multiline = true, Height = 140, ScrollBars = ScrollBars.Vertical }, 110, 260, 300);

        // ---- Foto y actividades (columna derecha)
        picFoto = UiKit.Poner(this, new PictureBox { Height = 160, SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle }, 430, 14, 125);
        var btnFoto = UiKit.Poner(this, new Button { Text = T("FichaProfesor_CargarFoto", "Cargar foto…") }, 565, 14, 140);
        var btnSinFoto = UiKit.Poner(this, new Button { Text = T("FichaProfesor_QuitarFoto", "Quitar foto") }, 565, 44, 140);
        btnFoto.Click += (_, _) => CargarFoto();
        btnSinFoto.Click += (_, _) => { _foto = null; _fotoCambiada = true; MostrarFoto(); };
        MostrarFoto();

        UiKit.Etiqueta(this, T("FichaProfesor_Actividades", "Actividades que imparte"), 430, 184);
        lstActividades = UiKit.Poner(this, new CheckedListBox { CheckOnClick = true, Height = 216, IntegralHeight = false }, 430, 206, 275);
        // Active activities, plus any inactive one the teacher is already linked to so the link is kept.
        foreach (var a in ActividadesRepository.GetAll(soloActivas: false)
                     .Where(a => a.Activo || _p.ActividadIds.Contains(a.Id)).OrderBy(a => a.Nombre))
            lstActividades.Items.Add(new Item<int>(a.Nombre + (a.Activo ? "" : " (baja)"), a.Id), _p.ActividadIds.Contains(a.Id));

        var btnGuardar = UiKit.Poner(this, new Button { Text = T("Texto_Guardar", "Guardar") }, 530, 432, 85);
        var btnCancelar = UiKit.Poner(this, new Button { Text = T("Texto_Cancelar", "Cancelar"), DialogResult = DialogResult.Cancel }, 620, 432, 85);
        btnGuardar.Click += (_, _) => Guardar();
        AcceptButton = btnGuardar;
        CancelButton = btnCancelar;
    }

    TipoTarifa TipoElegido => (cmbTarifa.SelectedItem as Item<TipoTarifa>)?.Valor ?? TipoTarifa.Ninguna;

    void Guardar()
    {
        // The values go into the Profesor handed in, so the caller reads the saved Id and name.
        _p.Nombre = txtNombre.Text;
        _p.Apellidos = txtApellidos.Text;
        _p.Nif = txtNif.Text;
        _p.Telefono = txtTelefono.Text;
        _p.Email = txtEmail.Text;
        _p.Especialidad = txtEspecialidad.Text;
        _p.Color = _color;
        _p.FechaAlta = dtpAlta.Checked ? dtpAlta.Value.Date : null;
        _p.Activo = chkActivo.Checked;
        _p.Notas = txtNotas.Text;
        _p.TipoTarifa = TipoElegido;
        _p.Tarifa = TipoElegido == TipoTarifa.Ninguna ? null : nudTarifa.Value;
        _p.ActividadIds = lstActividades.CheckedItems.OfType<Item<int>>().Select(i => i.Valor).ToList();
        _p.Foto = _foto;
        try
        {
            _svc.Guardar(_p, guardarFoto: _p.Id == 0 || _fotoCambiada);
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    void ElegirColor()
    {
        using var dlg = new ColorDialog { FullOpen = true, Color = frmProfesores.ColorDe(_color, Color.White) };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _color = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";
        PintarColor();
    }

    void PintarColor() => pnlColor.BackColor = frmProfesores.ColorDe(_color, SystemColors.Control);

    /// <summary>Lee la imagen, la reduce si pasa de <see cref="LadoFoto"/> y la guarda en JPEG.</summary>
    void CargarFoto()
    {
        using var ofd = new OpenFileDialog
        {
            Filter = T("FichaProfesor_FiltroImagenes", "Imágenes") + "|*.jpg;*.jpeg;*.png;*.bmp",
            Title = T("FichaProfesor_ElegirFoto", "Foto del profesor")
        };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            using var original = Image.FromStream(new MemoryStream(File.ReadAllBytes(ofd.FileName)));
            double k = Math.Min(1.0, (double)LadoFoto / Math.Max(original.Width, original.Height));
            using var reducida = new Bitmap(original, Math.Max(1, (int)(original.Width * k)), Math.Max(1, (int)(original.Height * k)));
            using var ms = new MemoryStream();
            reducida.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
            _foto = ms.ToArray();
            _fotoCambiada = true;
            MostrarFoto();
        }
        catch (Exception ex) { UiKit.Error(this, ex); }
    }

    void MostrarFoto()
    {
        var anterior = picFoto.Image;
        picFoto.Image = null;
        anterior?.Dispose();
        if (_foto is { Length: > 0 })
        {
            try { picFoto.Image = Image.FromStream(new MemoryStream(_foto)); }
            catch (Exception) { picFoto.Image = null; }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) picFoto?.Image?.Dispose();
        base.Dispose(disposing);
    }
}

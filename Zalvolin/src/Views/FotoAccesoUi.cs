/*
 * Shows who just passed a card: a small window in the top right corner of the screen with the
 * member's photo, name and the result text, edged in the colour of the decision (green allowed,
 * amber allowed with a warning, red denied). There is one window, reused: a new pass replaces what
 * it shows and restarts its timer. It never takes the focus from the desk, closes by itself after
 * a few seconds (longer when something needs reading) and hides on a click. Mostrar must be called
 * on the UI thread.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Services;

namespace Zalvolin.Views;

/// <summary>La foto del socio al pasar la tarjeta, con el resultado del acceso.</summary>
public static class FotoAccesoUi
{
    private static VentanaFoto? _ventana;

    /// <summary>
    /// Muestra (o actualiza) la ventana con la foto del socio. <paramref name="foto"/> puede ser
    /// null o no ser una imagen: entonces se indica que no hay foto.
    /// </summary>
    public static void Mostrar(ResultadoAcceso r, byte[]? foto, string texto)
    {
        if (r is null) return;
        if (_ventana == null || _ventana.IsDisposed) _ventana = new VentanaFoto();
        _ventana.Poner(r, foto, texto);
    }

    private sealed class VentanaFoto : Form
    {
        private const int Borde = 6;
        private readonly PictureBox _foto;
        private readonly Label _sinFoto;
        private readonly Label _nombre;
        private readonly Label _texto;
        private readonly System.Windows.Forms.Timer _reloj = new();

        public VentanaFoto()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(420, 200);
            Padding = new Padding(Borde);

            var fondo = new Panel { Dock = DockStyle.Fill, BackColor = SystemColors.Window };
            Controls.Add(fondo);
            _foto = new PictureBox { Location = new Point(8, 8), Size = new Size(140, 172), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Gainsboro };
            _sinFoto = new Label
            {
                Text = IdiomaManager.GetTexto("FotoAcceso_SinFoto", "Sin foto"),
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = SystemColors.GrayText,
            };
            _foto.Controls.Add(_sinFoto);
            _nombre = new Label { Location = new Point(160, 10), Size = new Size(240, 52), Font = new Font(Font.FontFamily, 14f, FontStyle.Bold) };
            _texto = new Label { Location = new Point(160, 66), Size = new Size(240, 112), Font = new Font(Font.FontFamily, 10.5f) };
            fondo.Controls.AddRange(new Control[] { _foto, _nombre, _texto });

            // Any click on the window hides it; the next pass brings it back.
            foreach (Control c in new Control[] { this, fondo, _foto, _sinFoto, _nombre, _texto })
                c.Click += (_, _) => Ocultar();
            _reloj.Tick += (_, _) => Ocultar();
        }

        /// <summary>Shown on top without taking the focus from the desk's window.</summary>
        protected override bool ShowWithoutActivation => true;

        public void Poner(ResultadoAcceso r, byte[]? foto, string texto)
        {
            var senal = ControlPuerta.SenalDe(r);
            BackColor = senal switch
            {
                SenalAcceso.Permitido => Color.SeaGreen,
                SenalAcceso.Aviso => Color.DarkOrange,
                _ => Color.Firebrick,
            };

            var anterior = _foto.Image;
            Bitmap? imagen = null;
            // Bytes that are not an image count as no photo.
            try { imagen = FotosSocios.Cargar(foto); } catch { }
            _foto.Image = imagen;
            anterior?.Dispose();
            _sinFoto.Visible = imagen == null;

            _nombre.Text = string.IsNullOrWhiteSpace(r.Cliente) ? r.Identificador ?? "" : r.Cliente;
            _texto.Text = texto ?? r.Mensaje ?? "";

            var area = Screen.FromControl(FormBase.VentanaPrincipal ?? this).WorkingArea;
            Location = new Point(area.Right - Width - 16, area.Top + 16);

            // An allowed pass is seen at a glance; a warning or a denial stays longer to be read.
            _reloj.Stop();
            _reloj.Interval = senal == SenalAcceso.Permitido ? 4000 : 8000;
            _reloj.Start();
            if (!Visible) Show();
        }

        private void Ocultar()
        {
            _reloj.Stop();
            Hide();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _reloj.Dispose();
                _foto.Image?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

/*
 * The notices on screen. Each window keeps its own pile in the bottom right corner of its client
 * area, newest at the bottom; when one closes, the ones above it drop into its place. A notice
 * closes by itself after a few seconds (longer for warnings and for notices with an action), waits
 * while the mouse is over it and closes on a click. LineaEstado gives the one-line text of a notice
 * that the main window's status bar shows.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Zalvolin.Views;

/// <summary>Los avisos que se ven ahora, apilados en la esquina de cada ventana.</summary>
public static class PilaAvisos
{
    /// <summary>Como mucho, estos avisos a la vez en una ventana: el más antiguo deja sitio.</summary>
    private const int MaxVisibles = 4;
    private const int Margen = 12;
    private const int Ancho = 360;

    private static readonly Dictionary<Form, List<Form>> _pilas = new();

    /// <summary>
    /// El aviso en una sola línea para la barra de estado: hora y texto, sin saltos de línea y
    /// recortado con «…» a <paramref name="maximo"/> caracteres.
    /// </summary>
    public static string LineaEstado(RegistroAviso r, int maximo)
    {
        string linea = r.Fecha.ToString("HH:mm") + "  " + Regex.Replace(r.Texto ?? "", @"\s+", " ").Trim();
        return maximo > 1 && linea.Length > maximo ? linea.Substring(0, maximo - 1).TrimEnd() + "…" : linea;
    }

    /// <summary>Pone el aviso en la pila de la ventana (en su hilo).</summary>
    internal static void Mostrar(Form ventana, RegistroAviso r)
    {
        if (ventana.IsDisposed) return;
        if (!_pilas.TryGetValue(ventana, out var pila))
        {
            _pilas[ventana] = pila = new List<Form>();
            ventana.Move += (_, _) => Colocar(ventana);
            ventana.Resize += (_, _) => Colocar(ventana);
            ventana.FormClosed += (_, _) => _pilas.Remove(ventana);
        }
        while (pila.Count >= MaxVisibles)
        {
            var viejo = pila[0];
            pila.RemoveAt(0);
            viejo.Close();
        }

        var aviso = new VentanaAviso(r);
        aviso.FormClosed += (_, _) =>
        {
            pila.Remove(aviso);
            if (!ventana.IsDisposed) Colocar(ventana);
        };
        pila.Add(aviso);
        Colocar(ventana);
        aviso.Show(ventana);
    }

    /// <summary>De abajo arriba, el más reciente junto al borde inferior.</summary>
    private static void Colocar(Form ventana)
    {
        if (!_pilas.TryGetValue(ventana, out var pila) || ventana.IsDisposed) return;
        var zona = ventana.RectangleToScreen(ventana.ClientRectangle);
        int y = zona.Bottom - Margen;
        for (int i = pila.Count - 1; i >= 0; i--)
        {
            y -= pila[i].Height;
            pila[i].Location = new Point(zona.Right - Margen - pila[i].Width, y);
            y -= 6;
        }
    }

    /// <summary>Un aviso: franja de color por tipo, el texto y, si la hay, la acción.</summary>
    private sealed class VentanaAviso : Form
    {
        private readonly System.Windows.Forms.Timer _reloj = new();

        public VentanaAviso(RegistroAviso r)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(250, 250, 250);
            Padding = new Padding(1);
            Font = FormBase.FuenteAplicacion ?? SystemFonts.MessageBoxFont;
            Color color = r.Tipo == TipoAviso.Aviso ? Color.DarkOrange
                : r.Tipo == TipoAviso.Exito ? Color.SeaGreen : Color.SteelBlue;

            var franja = new Panel { Dock = DockStyle.Left, Width = 6, BackColor = color };
            var medida = TextRenderer.MeasureText(r.Texto, Font, new Size(Ancho - 30, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            var texto = new Label
            {
                Text = r.Texto, AutoSize = false, Size = new Size(Ancho - 26, medida.Height + 2),
                Location = new Point(16, 10), UseMnemonic = false
            };
            Controls.Add(texto);
            int alto = texto.Bottom + 10;
            if (r.Accion != null)
            {
                var enlace = new LinkLabel
                {
                    Text = r.TextoAccion, AutoSize = true, Location = new Point(16, alto - 4),
                    LinkColor = color, ActiveLinkColor = color
                };
                enlace.LinkClicked += (_, _) => { Close(); r.Accion?.Invoke(); };
                Controls.Add(enlace);
                alto += enlace.PreferredHeight + 6;
            }
            Controls.Add(franja);
            ClientSize = new Size(Ancho, alto);
            // Drawn border, since the window has none of its own.
            Paint += (_, e) => e.Graphics.DrawRectangle(Pens.Silver, 0, 0, Width - 1, Height - 1);

            // A click anywhere but the link closes the notice.
            foreach (Control c in Controls) if (c is not LinkLabel) c.Click += (_, _) => Close();
            Click += (_, _) => Close();

            _reloj.Interval = r.Tipo == TipoAviso.Aviso || r.Accion != null ? 9000 : 4500;
            _reloj.Tick += (_, _) =>
            {
                // While the mouse is over it, the notice waits.
                if (Bounds.Contains(MousePosition)) return;
                Close();
            };
            _reloj.Start();
        }

        /// <summary>Aparece sin quitar el foco a la ventana en la que se trabaja.</summary>
        protected override bool ShowWithoutActivation => true;

        protected override void Dispose(bool disposing)
        {
            if (disposing) _reloj.Dispose();
            base.Dispose(disposing);
        }
    }
}

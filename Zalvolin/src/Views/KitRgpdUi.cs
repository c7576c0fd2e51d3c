/*
 * Presents the data-protection add-on to centres whose licence lacks it, and supplies the legal
 * notice that goes with its texts. Presentacion builds a scrolling panel whose controls a local
 * routine repositions on every layout and font change. MostrarPresentacion hosts that panel in a
 * fixed modal dialog, and Exigir shows that dialog instead of the feature when
 * RgpdService.Contratado is false. EtiquetaAviso returns a label whose height follows the wrapped
 * notice.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Services;
using FontAwesome.Sharp;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Zalvolin.Views;

public static class KitRgpdUi
{
    static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    static readonly Color ColorAcento = Color.FromArgb(0, 120, 212); // #0078D4

    /// <summary>El texto de la ficha de contratación</summary>
    public static string TextoPresentacion => T("Rgpd_PresentacionTexto",
        "Un servicio adicional para que su centro cumpla el RGPD y la LOPDGDD con herramientas del propio programa:\n\n"
        + "•  Consentimientos de cada socio (tratamiento, comunicaciones comerciales, imagen, salud, menores) con registro de fecha, medio y versión del texto firmado.\n"
        + "•  Formulario de información y consentimiento en PDF, ya rellenado con los datos del socio y del centro, listo para firmar.\n"
        + "•  Plantillas editables con versiones: cláusula informativa, consentimientos y pies de facturas y emails.\n"
        + "•  Registro de actividades de tratamiento (art. 30) en PDF, informe de consentimientos y registro de solicitudes de derechos con aviso de plazos.\n"
        + "•  Anonimización de clientes (derecho de supresión) conservando las facturas que obliga a guardar la ley.\n\n"
        + "Su licencia actual no incluye este servicio. Si ya lo ha contratado, instale la licencia nueva que le enviamos (Ayuda › Ver licencia).");

    /// <summary>La ficha de presentación (panel, no ventana) para mostrar dentro de una pestaña o una ventana</summary>
    public static Panel Presentacion(Control dueno)
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, AutoScroll = true };
        var icono = new IconPictureBox { IconChar = IconChar.UserShield, IconColor = ColorAcento, IconSize = 48,
            Size = new Size(52, 52), Location = new Point(24, 24) };
        var titulo = new Label { Text = T("Rgpd_PresentacionTitulo", "Kit RGPD · Protección de datos"), AutoSize = true };
        // A MaximumSize of 720 by 0 makes the auto-sized label wrap at 720 pixels and grow
        // downward with no height limit.
        var texto = new Label { AutoSize = true, MaximumSize = new Size(720, 0), Text = TextoPresentacion };
        var aviso = new Label { AutoSize = true, MaximumSize = new Size(720, 0), ForeColor = Color.DimGray, Text = AvisoLegal };
        // With GrowOnly and the minimum size, the button never goes below 140 by 34 but widens for
        // a longer translated caption.
        var contratar = new Button { Text = T("Rgpd_Contratar", "Contratar"), Size = new Size(140, 34),
            MinimumSize = new Size(140, 34), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly,
            BackColor = ColorAcento, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false };
        // el título va en negrita, 4 puntos por encima de la fuente del panel
        void Maquetar()
        {
            // The font is replaced only when the title is not bold, or its size is off from the
            // panel's size plus 4 by more than 0.1 point, so repeated layout passes do not keep
            // creating new Font objects.
            if (titulo.Font.Bold != true || Math.Abs(titulo.Font.Size - (p.Font.Size + 4)) > 0.1f)
                titulo.Font = new Font(p.Font.FontFamily, p.Font.Size + 4, FontStyle.Bold);
            // Each control is placed from the one above it, so these lines must keep this order; a
            // longer text or a bigger font pushes the button and the notice further down.
            titulo.Location = new Point(icono.Right + 16, icono.Top + 4);
            // Mono no hace crecer en alto una etiqueta con MaximumSize: alto del texto envuelto al ancho del panel.
            int ancho = Math.Max(200, Math.Min(720, p.ClientSize.Width - titulo.Left - 24));
            foreach (var l in new[] { texto, aviso }) { l.AutoSize = false; l.Size = new Size(ancho, l.GetPreferredSize(new Size(ancho, 0)).Height); }
            texto.Location = new Point(titulo.Left, titulo.Bottom + 14);
            contratar.Location = new Point(titulo.Left, texto.Bottom + 18);
            aviso.Location = new Point(titulo.Left, contratar.Bottom + 18);
        }
        contratar.FlatAppearance.BorderSize = 0;
        contratar.Click += (_, _) => frmAyuda.AbrirUrl("https://zalvolin.example/kit-rgpd/", dueno.FindForm() ?? dueno);
        p.Controls.AddRange(new Control[] { icono, titulo, texto, aviso, contratar });
        // se recoloca en cada layout del panel y al cambiar su fuente
        p.Layout += (_, _) => Maquetar();
        p.FontChanged += (_, _) => Maquetar();
        return p;
    }

    /// <summary>Muestra la ficha de presentación en una ventana con un botón de cerrar al pie</summary>
    public static void MostrarPresentacion(IWin32Window owner)
    {
        // The dialog font is the application font when FormBase has one, otherwise the system
        // message box font, and the panel inherits it.
        using var ventana = new Form
        {
            Text = T("Rgpd_PresentacionTitulo", "Kit RGPD · Protección de datos"),
            StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            ClientSize = new Size(820, 470), Font = FormBase.FuenteAplicacion ?? SystemFonts.MessageBoxFont
        };
        var pie = new Button { Text = T("Cerrar", "Cerrar"), DialogResult = DialogResult.Cancel,
            Dock = DockStyle.Bottom, Height = 34 };
        // Adding the fill panel before the bottom-docked button makes the button dock first, so
        // the panel takes only the space above it.
        ventana.Controls.Add(Presentacion(ventana));
        ventana.Controls.Add(pie);
        ventana.CancelButton = pie;
        ventana.ShowDialog(owner);
    }

    /// <summary>
    /// El filtro de funciones para los puntos de entrada del Kit RGPD: si su licencia no lo permite no abre el editor directamente
    /// sino esta ficha, para que el socio vea qué ofrece y cómo contratarlo sin tener que ir a buscarlo por separado.
    /// </summary>
    public static bool Exigir(IWin32Window owner)
    {
        // When the add-on is contracted nothing is shown; otherwise the caller gets false only
        // after the user closes the dialog.
        if (RgpdService.Contratado) return true;
        MostrarPresentacion(owner);
        return false;
    }

    /// <summary>La advertencia legal que acompaña a los textos del kit, para mostrar tal cual y no repetirla en cada sitio</summary>
    public static string AvisoLegal => T("Rgpd_AvisoLegal",
        "Plantillas y herramientas de ayuda para cumplir el RGPD y la LOPDGDD. No constituyen asesoramiento legal: revise los textos con su asesor o con su delegado de protección de datos antes de usarlos.");

    /// <summary>
    /// La <see cref="AvisoLegal"/> en una etiqueta gris que ajusta su alto al texto envuelto cuando cambia de tamaño o de fuente.
    /// </summary>
    public static Label EtiquetaAviso(DockStyle dock = DockStyle.Bottom)
    {
        var l = new Label { Dock = dock, AutoSize = false, Height = 38, ForeColor = Color.DimGray,
            Padding = new Padding(6, 4, 6, 4), Text = AvisoLegal };
        void Ajustar()
        {
            if (l.Width <= 0) return;
            var alto = l.GetPreferredSize(new Size(l.Width, 0)).Height;
            // Setting Height raises Resize again, and the one-pixel tolerance ends that second
            // pass without another change; e.g. a preferred height of 55 on a 38-pixel label is
            // applied once, then the recheck finds no difference.
            if (Math.Abs(l.Height - alto) > 1) l.Height = alto;
        }
        l.Resize += (_, _) => Ajustar();
        l.FontChanged += (_, _) => Ajustar();
        return l;
    }
}

/*
 * Shows the billing system's declaration in a read-only rich text box and can save it as PDF. The
 * constructor builds a toolbar and the text box, then calls Cargar. Cargar rebuilds the text from
 * a fresh DatosDeclaracion: an optional warning, the heading, the version, each lettered section
 * and the signature line. All styled output goes through Escribir. The PDF is produced by
 * ImpresionDeclaracion from the chosen file name, not from the box's content.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Services;
using FontAwesome.Sharp;

namespace Zalvolin.Views;

/// <summary>
/// Consulta y archivo de la declaración responsable del sistema informático.
/// </summary>
public class frmDeclaracionResponsable : FormBase
{
    private readonly RichTextBox texto;

    private static string T(string clave, string defecto) =>
        IdiomaManager.GetTexto(clave, defecto);

    public frmDeclaracionResponsable()
    {
        RecordarPosicion = false;
        Text = T("Declaracion_Titulo", "Declaración responsable")
            + " · " + T("Texto_Version", "Versión") + " " + SistemaInformatico.Version;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        ClientSize = new Size(760, 600);

        Panel bar = UiKit.BarraHerramientas();
        UiKit.BotonBarra(bar, IconChar.FilePdf,
            T("Declaracion_GuardarPdf", "Guardar como PDF"), (s, e) => GuardarPdf(), 150);
        UiKit.BotonBarra(bar, IconChar.Xmark, T("Texto_Cerrar", "Cerrar"), (s, e) => Close(), 100);

        texto = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BackColor = Color.White,
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 10),
            DetectUrls = false
        };

        // The Fill text box is added before the bar so the bar docks first. The text then fills
        // only the space left below it, and swapping the order would let the bar cover the text.
        Controls.Add(texto);
        Controls.Add(bar);

        Cargar();
    }

    /// <summary>El texto que se muestra.</summary>
    public string TextoMostrado => texto.Text;

    private void Escribir(string s, bool negrita, Color? color = null)
    {
        // Setting the selection font and colour before appending gives the new text that style.
        // Each call sets both, so a bold or coloured run never carries over, and a null colour
        // means black.
        texto.SelectionFont = new Font(texto.Font,
            negrita ? FontStyle.Bold : FontStyle.Regular);
        texto.SelectionColor = color ?? Color.Black;
        texto.AppendText(s);
    }

    private void Cargar()
    {
        DatosDeclaracion datos = new();
        texto.Clear();

        string aviso = DeclaracionResponsable.Aviso(datos);
        // An empty warning writes nothing, so complete data shows no red block.
        if (aviso.Length > 0)
        {
            Escribir(aviso + "\n\n", true, Color.Firebrick);
        }

        Escribir("DECLARACIÓN RESPONSABLE DEL SISTEMA INFORMÁTICO DE FACTURACIÓN\n", true);
        // A null or whitespace version shows a bracketed marker instead of a blank.
        Escribir(T("Texto_Version", "Versión") + " "
                 + (string.IsNullOrWhiteSpace(datos.Version)
                     ? "[falta la versión]"
                     : datos.Version) + "\n\n", false, Color.DimGray);

        foreach (ApartadoDeclaracion ap in DeclaracionResponsable.Apartados(datos))
        {
            Escribir(ap.Letra + ") " + ap.Titulo + "\n", true);
            Escribir(ap.Texto + "\n\n", false);
        }

        Escribir("Fdo.: Nombre Apellido Ejemplo, NIF 00000000T\n", false);
        // Appending leaves the caret at the end, so it is moved back to make the view open at the
        // top.
        texto.SelectionStart = 0;
        texto.ScrollToCaret();
    }

    private void GuardarPdf()
    {
        try
        {
            using SaveFileDialog dlg = new()
            {
                Filter = "PDF (*.pdf)|*.pdf",
                DefaultExt = "pdf",
                AddExtension = true,
                FileName = "Declaracion responsable Zalvolin "
                           + SistemaInformatico.Version + ".pdf"
            };
            // Cancelling returns before the wait cursor is set, and the finally block still resets
            // it.
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            Cursor = Cursors.WaitCursor;
            ImpresionDeclaracion.Generar(dlg.FileName, null);
            Avisos.ExitoArchivo(this,
                T("Declaracion_PdfGuardado", "Declaración guardada en PDF."), dlg.FileName);
        }
        catch (Exception ex)
        {
            // Any failure, from the dialog, the PDF or the notice, is reported to the user here
            // instead of escaping the click handler.
            UiKit.Error(this, ex);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }
}

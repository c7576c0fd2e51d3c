/*
 * Applies the font chosen in the options to an open window. The form takes the new font, and the
 * controls that inherit it follow; controls that had a font of their own in the same family
 * (titles, bold labels, bigger figures) keep their size and style but take the new family, and
 * those in another family on purpose (monospaced columns, icon fonts) are left as they are.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Zalvolin.Helpers
{
    /// <summary>Fuente de la aplicación en los formularios.</summary>
    public static class FontHelper
    {
        /// <summary>Pone <paramref name="fuente"/> en el formulario y su familia en los controles con fuente propia.</summary>
        public static void AplicarFuente(Form form, Font fuente)
        {
            if (form == null || fuente == null) return;

            // Controls whose font differs from their parent's were given one explicitly; they are
            // collected before the form changes, since the inheriting ones change with it.
            var propios = new List<Control>();
            Recoger(form, propios);
            string familiaAnterior = form.Font.FontFamily.Name;

            form.SuspendLayout();
            try
            {
                form.Font = fuente;
                foreach (var c in propios)
                {
                    var actual = c.Font;
                    if (actual.FontFamily.Name == familiaAnterior && familiaAnterior != fuente.FontFamily.Name)
                        c.Font = new Font(fuente.FontFamily, actual.Size, actual.Style, actual.Unit);
                }
            }
            finally
            {
                form.ResumeLayout(true);
            }
        }

        private static void Recoger(Control padre, List<Control> propios)
        {
            foreach (Control c in padre.Controls)
            {
                if (!c.Font.Equals(padre.Font)) propios.Add(c);
                Recoger(c, propios);
            }
        }
    }
}

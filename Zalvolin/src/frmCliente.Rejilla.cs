/*
 * Lays out the client record form as a two-column grid of labelled fields and numbers the record's
 * tabs. Rejilla's constructor builds an outer three-column table whose outer columns each hold a
 * two-column sub-table, one per side. Callers then add rows with Seccion, Campo or Ancho, passing
 * side 0 for the left or 1 for the right. Every add goes through Fila, which appends an auto-sized
 * row at the end of that side, so rows appear in call order and the two sides grow independently
 * of each other.
 */
using Zalvolin.Models;
using Zalvolin.Services;
using Zalvolin.Views;
using static Zalvolin.Views.UiKit;
using FontAwesome.Sharp;

namespace Zalvolin;

/// <summary>
/// Ficha de cliente: un único formulario con la información dividida por
/// <b>pestañas</b>. Cada pestaña agrupa lo suyo (datos generales, matrículas,
/// cuotas y facturas, bonos, citas…) para que no haya una sola pantalla infinita.
/// </summary>
public partial class frmCliente : FormBase
{
    /// <summary>
    /// Rejilla doble de las secciones: dos columnas, una por lado (izquierda y
    /// derecha), con la MISMA anchura en todas las filas de cada lado, de modo
    /// que las secciones de izquierda se alinean entre sí y las de derecha
    /// también.
    ///
    /// La alineación se logra poniendo cada lado en su propia sub-tabla y dando a
    /// su columna de campos un ancho de <i>Percent 100</i>. El peso de cada
    /// lado se ajusta con <i>pesoIzquierda</i>.
    ///
    /// Cada sub-tabla tiene <c>AutoSizeMode.GrowAndShrink</c> y sus filas son
    /// <b>AutoSize</b>: cada fila nueva se añade al final de su lado.
    /// </summary>
    private sealed partial class Rejilla
    {
        /// <summary>
        /// Holds the two side sub-tables, index 0 for the left and 1 for the right; every public
        /// add method indexes it with lado, so any other value throws IndexOutOfRangeException.
        /// </summary>
        private readonly TableLayoutPanel[] _lados = new TableLayoutPanel[2];

        /// <param name="separacion">
        /// Anchura FIJA, en píxeles, de la columna que separa ambos lados. Se fija,
        /// y no se deja AutoSize, para que el hueco entre ambos lados no dependa
        /// de su contenido. Percent no sirve tampoco: repartiría el ancho entre las
        /// tres columnas.
        /// </param>
        /// <param name="pesoIzquierda">
        /// Ancho pedido por el lado IZQUIERDO, en porcentaje. El derecho se lleva
        /// el resto.
        /// </param>
        public Rejilla(int separacion = 28, float pesoIzquierda = 50f)
        {
            Tabla = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,                          // la tabla crece con su contenido sin dejar margen
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                RowCount = 1,
                Padding = new Padding(10, 0, 14, 4)       // margen respecto al formulario
            };
            // The Absolute gap is taken out before the two percentages share what is left, so the
            // defaults give 50 percent, 28 pixels and 50 percent, and pesoIzquierda 60 gives 60
            // percent, 28 pixels and 40 percent.
            Tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, pesoIzquierda));
            Tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, separacion));
            Tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f - pesoIzquierda));
            Tabla.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            for (int lado = 0; lado < 2; lado++)
            {
                var sub = new TableLayoutPanel
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    ColumnCount = 2,
                    RowCount = 0,
                    Margin = new Padding(0),
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                    GrowStyle = TableLayoutPanelGrowStyle.AddRows
                };
                sub.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));     // columna de etiquetas
                sub.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); // la de campos se estira
                _lados[lado] = sub;
                Tabla.Controls.Add(sub, lado * 2, 0);     // columnas 0 y 2; la 1 es la que separa
            }
        }

        /// <summary>
        /// Appends one row at the end of the side: the post-increment returns the old RowCount as
        /// the new row's index, so on an empty side the first call returns 0 and leaves RowCount at
        /// 1, and the added AutoSize style keeps RowStyles in step with the rows.
        /// </summary>
        private int Fila(TableLayoutPanel t)
        {
            int f = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            return f;
        }

        /// <summary>Título de una o varias secciones, en una fila propia de su lado.</summary>
        public void Seccion(int lado, Label titulo) => Ancho(lado, titulo);

        /// <summary>
        /// Una etiqueta y su campo en una fila de su lado. <b>rellenar</b> decide si
        /// el campo se estira hasta la anchura del lado o se queda a su anchura
        /// natural.
        /// </summary>
        public void Campo(int lado, Label etiqueta, Control campo, bool rellenar = true)
        {
            TableLayoutPanel t = _lados[lado];
            int f = Fila(t);
            t.Controls.Add(etiqueta, 0, f);
            // Anchoring to both edges makes the field widen with the Percent 100 column and so
            // with the side; otherwise it stays at its own width against the label column.
            if (rellenar)
            {
                campo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            }
            else if (campo is not FlowLayoutPanel) // FlowLayoutPanel respeta su Anchor propio, el resto no
            {
                campo.Anchor = AnchorStyles.Left;
            }
            t.Controls.Add(campo, 1, f);
        }

        /// <summary>Un control ocupando toda la anchura de su lado.</summary>
        public void Ancho(int lado, Control c)
        {
            TableLayoutPanel t = _lados[lado];
            int f = Fila(t);
            t.Controls.Add(c, 0, f);
            // Spanning both columns lets the control cover the label column and the field column,
            // so it takes the full width of its side.
            t.SetColumnSpan(c, 2);
        }
    }

    /// <summary>Pestañas de la ficha de cliente.</summary>
    public enum PestanaFicha
    {
        /// <summary>
        /// Explicit values fix each tab's number whatever the order in which the members are
        /// listed.
        /// </summary>
        General = 0,
        Matriculas = 1,
        NuevaMatricula = 2,
        CuotasYFacturas = 3,
        Bonos = 4,
        Asistencias = 5,
        Citas = 6,
        Historial = 7,
        Comunicacion = 8,
        Utilidades = 9
    }
}

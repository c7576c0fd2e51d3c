/*
 * Stand-in for QuestPDF (not used here: its licence is paid for larger companies), laying out through
 * PDFsharp. This file is the fluent API the documents call: page, column, row, table, layers and text
 * descriptors and the container extension methods. Each call only builds the element tree of
 * Maquetacion.cs; GeneratePdf / GenerateImages (Salida.cs) lay it out.
 */
using System;
using System.Collections.Generic;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Maquetacion;

namespace QuestPDF.Fluent
{
    public sealed class Document : IDocument
    {
        readonly Action<IDocumentContainer> composicion;

        Document(Action<IDocumentContainer> composicion) => this.composicion = composicion;

        public static Document Create(Action<IDocumentContainer> handler) => new(handler);

        public void Compose(IDocumentContainer container) => composicion(container);
    }

    /// <summary>Un conjunto de páginas con el mismo formato; el contenido se reparte en tantas hojas como haga falta.</summary>
    public sealed class PageDescriptor
    {
        internal float Ancho = PageSizes.A4.Width, Alto = PageSizes.A4.Height;
        internal bool Continua;
        internal float MargenIzq, MargenArr, MargenDer, MargenAba;
        internal TextStyle Estilo = new();
        internal readonly Contenedor Cabecera = new(), Contenido = new(), Pie = new(), PrimerPlano = new();

        public void Size(PageSize size) { Ancho = size.Width; Alto = size.Height; Continua = false; }

        /// <summary>Ancho fijo y alto que crece con el contenido: una sola hoja larga (tickets).</summary>
        public void ContinuousSize(float width) { Ancho = width; Continua = true; }

        public void Margin(float value) { MarginHorizontal(value); MarginVertical(value); }
        public void MarginHorizontal(float value) { MargenIzq = MargenDer = value; }
        public void MarginVertical(float value) { MargenArr = MargenAba = value; }
        public void MarginLeft(float value) => MargenIzq = value;
        public void MarginTop(float value) => MargenArr = value;
        public void MarginRight(float value) => MargenDer = value;
        public void MarginBottom(float value) => MargenAba = value;

        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Estilo = handler(Estilo) ?? Estilo;

        public IContainer Header() => Cabecera;
        public IContainer Content() => Contenido;
        public IContainer Footer() => Pie;
        /// <summary>Capa sobre toda la hoja (márgenes incluidos), dibujada en cada página.</summary>
        public IContainer Foreground() => PrimerPlano;
    }

    public sealed class ColumnDescriptor
    {
        internal readonly Columna Columna = new();

        public void Spacing(float value) => Columna.Espacio = value;

        public IContainer Item()
        {
            var hueco = new Contenedor();
            Columna.Elementos.Add(hueco);
            return hueco;
        }
    }

    public sealed class RowDescriptor
    {
        internal readonly Fila Fila = new();

        public void Spacing(float value) => Fila.Espacio = value;

        public IContainer RelativeItem(float size = 1) => Nuevo(TipoMedida.Relativa, size);
        public IContainer ConstantItem(float size) => Nuevo(TipoMedida.Constante, size);
        public IContainer AutoItem() => Nuevo(TipoMedida.Automatica, 0);

        IContainer Nuevo(TipoMedida tipo, float valor)
        {
            var hueco = new Contenedor();
            Fila.Elementos.Add((tipo, valor, hueco));
            return hueco;
        }
    }

    public sealed class TableDescriptor
    {
        internal readonly Tabla Tabla = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
            => handler(new TableColumnsDefinitionDescriptor(Tabla));

        /// <summary>Filas de cabecera: se repiten arriba de la tabla en cada página.</summary>
        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Tabla.Cabecera));

        public ITableCellContainer Cell()
        {
            var celda = new Celda();
            Tabla.Cuerpo.Add(celda);
            return celda;
        }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        readonly Tabla tabla;
        internal TableColumnsDefinitionDescriptor(Tabla tabla) => this.tabla = tabla;

        public void RelativeColumn(float size = 1) => tabla.Columnas.Add((true, size));
        public void ConstantColumn(float size) => tabla.Columnas.Add((false, size));
    }

    public sealed class TableCellDescriptor
    {
        readonly List<Celda> celdas;
        internal TableCellDescriptor(List<Celda> celdas) => this.celdas = celdas;

        public ITableCellContainer Cell()
        {
            var celda = new Celda();
            celdas.Add(celda);
            return celda;
        }
    }

    public sealed class LayersDescriptor
    {
        internal readonly Capas Capas = new();

        public IContainer PrimaryLayer() => Nueva(true);
        public IContainer Layer() => Nueva(false);

        IContainer Nueva(bool principal)
        {
            var hueco = new Contenedor();
            Capas.Lista.Add((principal, hueco));
            return hueco;
        }
    }

    public sealed class TextDescriptor
    {
        internal readonly Texto Texto = new();

        public TextSpanDescriptor Span(string text) => Nuevo(TipoTrozo.Fijo, text);
        public TextSpanDescriptor CurrentPageNumber() => Nuevo(TipoTrozo.Pagina, null);
        public TextSpanDescriptor TotalPages() => Nuevo(TipoTrozo.TotalPaginas, null);

        TextSpanDescriptor Nuevo(TipoTrozo tipo, string text)
        {
            var trozo = new Trozo { Tipo = tipo, Texto = text ?? "" };
            Texto.Trozos.Add(trozo);
            return new TextSpanDescriptor(trozo);
        }
    }

    /// <summary>Estilo de un tramo de texto; cada método lo cambia y devuelve el mismo descriptor.</summary>
    public class TextSpanDescriptor
    {
        internal readonly Trozo Trozo;
        internal TextSpanDescriptor(Trozo trozo) => Trozo = trozo;
    }

    /// <summary>Texto de un solo tramo (Text(string)); admite además ClampLines.</summary>
    public sealed class TextBlockDescriptor : TextSpanDescriptor
    {
        readonly Texto texto;
        internal TextBlockDescriptor(Texto texto) : base(texto.Trozos[0]) => this.texto = texto;

        /// <summary>Como mucho maxLines líneas; si sobra texto, la última acaba en ellipsis.</summary>
        public TextBlockDescriptor ClampLines(int maxLines, string ellipsis = "…")
        {
            texto.MaxLineas = Math.Max(0, maxLines);
            texto.Elipsis = ellipsis ?? "";
            return this;
        }
    }

    public static class TextSpanDescriptorExtensions
    {
        public static T FontSize<T>(this T descriptor, float value) where T : TextSpanDescriptor { descriptor.Trozo.Tamano = value; return descriptor; }
        public static T FontColor<T>(this T descriptor, string color) where T : TextSpanDescriptor { descriptor.Trozo.Color = color; return descriptor; }
        public static T Bold<T>(this T descriptor) where T : TextSpanDescriptor { descriptor.Trozo.Negrita = true; return descriptor; }
        /// <summary>Las fuentes disponibles no tienen seminegrita: se usa la negrita.</summary>
        public static T SemiBold<T>(this T descriptor) where T : TextSpanDescriptor { descriptor.Trozo.Negrita = true; return descriptor; }
        public static T Italic<T>(this T descriptor) where T : TextSpanDescriptor { descriptor.Trozo.Cursiva = true; return descriptor; }
        /// <summary>Alto de línea como múltiplo del tamaño de letra.</summary>
        public static T LineHeight<T>(this T descriptor, float factor) where T : TextSpanDescriptor { descriptor.Trozo.Interlineado = factor; return descriptor; }
    }

    public sealed class ImageDescriptor
    {
        readonly Imagen imagen;
        internal ImageDescriptor(Imagen imagen) => this.imagen = imagen;

        /// <summary>Escala la imagen para que quepa entera en el ancho y el alto disponibles.</summary>
        public ImageDescriptor FitArea() { imagen.Area = true; return this; }
        /// <summary>Ocupa todo el ancho disponible (lo que se hace si no se indica nada).</summary>
        public ImageDescriptor FitWidth() { imagen.Area = false; return this; }
    }

    public sealed class LineDescriptor
    {
        readonly Linea linea;
        internal LineDescriptor(Linea linea) => this.linea = linea;

        public LineDescriptor LineColor(string color) { linea.Color = color; return this; }
    }

    /// <summary>Métodos de IContainer: cada uno coloca un elemento en el hueco y devuelve el hueco siguiente.</summary>
    public static class ContainerExtensions
    {
        /// <summary>
        /// Poner writes the element into the hole's single Hijo slot, so a second element placed in
        /// the same hole silently replaces the first. QuestPDF instead throws when a single-child
        /// container is given a second child.
        /// </summary>
        static T Poner<T>(IContainer hueco, T elemento) where T : Elemento
        {
            ((Contenedor)hueco).Hijo = elemento;
            return elemento;
        }

        public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

        public static IContainer Padding(this IContainer c, float value) => Poner(c, new Relleno { Izq = value, Arr = value, Der = value, Aba = value });
        public static IContainer PaddingVertical(this IContainer c, float value) => Poner(c, new Relleno { Arr = value, Aba = value });
        public static IContainer PaddingHorizontal(this IContainer c, float value) => Poner(c, new Relleno { Izq = value, Der = value });
        public static IContainer PaddingTop(this IContainer c, float value) => Poner(c, new Relleno { Arr = value });
        public static IContainer PaddingBottom(this IContainer c, float value) => Poner(c, new Relleno { Aba = value });
        public static IContainer PaddingLeft(this IContainer c, float value) => Poner(c, new Relleno { Izq = value });
        public static IContainer PaddingRight(this IContainer c, float value) => Poner(c, new Relleno { Der = value });

        public static IContainer Border(this IContainer c, float value) => Poner(c, new Borde { Izq = value, Arr = value, Der = value, Aba = value });
        public static IContainer BorderTop(this IContainer c, float value) => Poner(c, new Borde { Arr = value });
        public static IContainer BorderBottom(this IContainer c, float value) => Poner(c, new Borde { Aba = value });

        /// <summary>Color del borde sobre el que se llama (el que acaba de crear Border/BorderTop/BorderBottom).</summary>
        public static IContainer BorderColor(this IContainer c, string color)
        {
            if (c is Borde borde) borde.Color = color;
            return c;
        }

        public static IContainer Background(this IContainer c, string color) => Poner(c, new Fondo { Color = color });

        public static IContainer Width(this IContainer c, float value) => Poner(c, new Restriccion { MinAncho = value, MaxAncho = value });
        public static IContainer Height(this IContainer c, float value) => Poner(c, new Restriccion { MinAlto = value, MaxAlto = value });
        public static IContainer MaxWidth(this IContainer c, float value) => Poner(c, new Restriccion { MaxAncho = value });
        public static IContainer MaxHeight(this IContainer c, float value) => Poner(c, new Restriccion { MaxAlto = value });

        public static IContainer AlignRight(this IContainer c) => Poner(c, new Alineacion { Horizontal = 1 });
        public static IContainer AlignCenter(this IContainer c) => Poner(c, new Alineacion { Horizontal = 0.5f });
        public static IContainer AlignMiddle(this IContainer c) => Poner(c, new Alineacion { Vertical = 0.5f });

        /// <summary>Si el contenido no cabe entero en lo que queda de página, pasa entero a la siguiente.</summary>
        public static IContainer ShowEntire(this IContainer c) => Poner(c, new Entero());

        public static IContainer OffsetX(this IContainer c, float value) => Poner(c, new Desplazamiento { X = value });
        public static IContainer OffsetY(this IContainer c, float value) => Poner(c, new Desplazamiento { Y = value });

        public static LineDescriptor LineHorizontal(this IContainer c, float thickness)
            => new(Poner(c, new Linea { Grosor = thickness }));

        public static ImageDescriptor Image(this IContainer c, byte[] imageData)
            => new(Poner(c, new Imagen(imageData)));

        public static TextBlockDescriptor Text(this IContainer c, string text)
        {
            var texto = Poner(c, new Texto());
            texto.Trozos.Add(new Trozo { Texto = text ?? "" });
            return new TextBlockDescriptor(texto);
        }

        public static void Text(this IContainer c, Action<TextDescriptor> content)
        {
            var d = new TextDescriptor();
            content(d);
            Poner(c, d.Texto);
        }

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
        {
            var d = new ColumnDescriptor();
            handler(d);
            Poner(c, d.Columna);
        }

        public static void Row(this IContainer c, Action<RowDescriptor> handler)
        {
            var d = new RowDescriptor();
            handler(d);
            Poner(c, d.Fila);
        }

        public static void Table(this IContainer c, Action<TableDescriptor> handler)
        {
            var d = new TableDescriptor();
            handler(d);
            Poner(c, d.Tabla);
        }

        public static void Layers(this IContainer c, Action<LayersDescriptor> handler)
        {
            var d = new LayersDescriptor();
            handler(d);
            Poner(c, d.Capas);
        }

        public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, uint columns)
        {
            ((Celda)cell).Span = (int)Math.Max(1, columns);
            return cell;
        }
    }
}

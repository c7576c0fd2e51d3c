/*
 * Stand-in for QuestPDF (not used here: its licence is paid for larger companies). It keeps only the
 * types and members Zalvolin's documents call, with QuestPDF's names and namespaces so the callers
 * compile unchanged. The layout is done by the elements in Maquetacion.cs and the pages are written
 * through PDFsharp (Salida.cs). This file holds the settings, the interfaces, the page sizes and the
 * named colours.
 */
using System;
using QuestPDF.Fluent;

namespace QuestPDF
{
    /// <summary>Solo para que compilen las llamadas existentes: aquí no hay ninguna lógica de licencia.</summary>
    public static class Settings
    {
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional }

    /// <summary>Hueco de la maqueta donde se coloca un elemento (lo implementa Maquetacion.Contenedor).</summary>
    public interface IContainer { }

    /// <summary>Celda de una tabla: un hueco que además admite ColumnSpan.</summary>
    public interface ITableCellContainer : IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<PageDescriptor> handler);
    }

    public interface IDocument
    {
        void Compose(IDocumentContainer container);
    }

    public enum ImageFormat { Png }

    public class ImageGenerationSettings
    {
        public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
        /// <summary>Puntos por pulgada de las imágenes generadas.</summary>
        public int RasterDpi { get; set; } = 288;
    }

    /// <summary>Estilo de texto por defecto de una página (solo el tamaño: es lo único que fijan los documentos).</summary>
    public sealed class TextStyle
    {
        internal float? Tamano { get; private set; }

        public TextStyle FontSize(float value) => new() { Tamano = value };
    }
}

namespace QuestPDF.Helpers
{
    /// <summary>Tamaño de página en puntos PDF (1/72 de pulgada).</summary>
    public sealed class PageSize
    {
        public float Width { get; }
        public float Height { get; }

        public PageSize(float width, float height) { Width = width; Height = height; }

        /// <summary>La misma hoja girada: el lado largo pasa a ser el ancho.</summary>
        public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
    }

    public static class PageSizes
    {
        private const float Mm = 72f / 25.4f;
        public static readonly PageSize A4 = new(210 * Mm, 297 * Mm);
        public static readonly PageSize A5 = new(148 * Mm, 210 * Mm);
    }

    /// <summary>Colores con nombre que usan los documentos (paleta Material, en #RRGGBB).</summary>
    public static class Colors
    {
        public const string Black = "#000000";

        public static class Grey
        {
            public const string Lighten4 = "#F5F5F5";
            public const string Lighten3 = "#EEEEEE";
            public const string Lighten2 = "#E0E0E0";
            public const string Lighten1 = "#BDBDBD";
            public const string Medium = "#9E9E9E";
            public const string Darken1 = "#757575";
            public const string Darken2 = "#616161";
        }

        public static class Blue
        {
            public const string Darken3 = "#1565C0";
        }

        public static class Red
        {
            public const string Darken2 = "#D32F2F";
        }
    }
}

using System.Drawing;

namespace Zalvolin.Infrastructure
{
    #region Zalvolin - TemaVisual
    /// <summary>
    /// Colores de la aplicación en una instancia mutable, en vez de constantes.
    /// </summary>
    public sealed class TemaVisual
    {
        /// <summary>Color de la barra.</summary>
        public Color Barra { get; set; }

        /// <summary>Color de acento.</summary>
        public Color Acento { get; set; }

        /// <summary>Variante oscura del acento.</summary>
        public Color AcentoOscuro { get; set; }

        /// <summary>Color del panel lateral.</summary>
        public Color Lateral { get; set; }

        /// <summary>Color de fondo del escritorio.</summary>
        public Color Escritorio { get; set; }
    }
    #endregion
}

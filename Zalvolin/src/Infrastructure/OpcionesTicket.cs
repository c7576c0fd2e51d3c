/*
 * Receipt printer settings. The initializers give an 80 mm width, code page PC858, tabla_escpos -1
 * and qr "nativo", with the drawer, printing on charge and the logo all switched on.
 */
using System.Text.Json.Serialization;

namespace Zalvolin.Infrastructure
{
    public class OpcionesTicket
    {
        public string impresora { get; set; }
        public int ancho_mm { get; set; } = 80;
        public string pagina_codigos { get; set; } = "PC858";
        public int tabla_escpos { get; set; } = -1;
        public string qr { get; set; } = "nativo";

        public bool abrir_cajon_efectivo { get; set; } = true;
        public bool imprimir_al_cobrar { get; set; } = true;
        public bool imprimir_logotipo { get; set; } = true;

        public string perfil { get; set; }
        public string fin_linea { get; set; }
        public int columnas { get; set; }
    }
}

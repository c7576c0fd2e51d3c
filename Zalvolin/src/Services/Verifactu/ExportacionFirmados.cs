/*
 * Writes signed XML records as loose files into a «Firmados» subfolder of a chosen folder.
 * ExportarRegistros and ExportarEventos share one flow: Nuevo validates the folder and creates the
 * subfolder, records without signed XML are only counted, and Escribir names each file and
 * collects its path. Names pass through Limpiar so that series numbers and timestamps become valid
 * file names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Zalvolin.Infrastructure;
using Zalvolin.Services.Verifactu;

namespace Zalvolin.Services.Verifactu
{
    /// <summary>
    /// Resultado de exportar los XML firmados a una carpeta como ficheros sueltos.
    /// </summary>
    public sealed class ResultadoFirmadosSueltos
    {
        /// <summary>Carpeta de destino real: la elegida más <see cref="ExportacionFirmados.SubcarpetaFirmados"/>.</summary>
        public string Carpeta { get; set; }
        /// <summary>Registros de la selección a los que aún no se les ha generado XML firmado.</summary>
        public int SinFirmar { get; set; }
        /// <summary>Rutas de los archivos escritos, por si la capa de presentación quiere listarlos.</summary>
        public List<string> Archivos { get; } = new List<string>();
    }

    public static class ExportacionFirmados
    {
        /// <summary>
        /// Subcarpeta de la carpeta elegida en la que se escriben los XML firmados.
        /// </summary>
        public const string SubcarpetaFirmados = "Firmados";

        /// <summary>
        /// Nombre de archivo de un registro de alta o de anulación: tipo + número de serie.
        /// </summary>
        public static string NombreRegistro(RegistroVerifactu r) =>
            (r.EsAlta ? "alta_" : "anulacion_") + Limpiar(r.NumSerie);

        /// <summary>«evento_&lt;fecha-hora&gt;_&lt;tipo&gt;», para un registro de evento.</summary>
        public static string NombreEvento(RegistroEventoSif e) =>
            $"evento_{Limpiar(e.FechaHoraHuso)}_{Limpiar(e.Tipo)}";

        /// <summary>
        /// Nombre de fichero derivado de un identificador (serie, número): se
        /// conservan letras, dígitos, «_», «.» y «+», y el resto se sustituye por «-».
        /// </summary>
        public static string Limpiar(string s)
        {
            // Null or empty input gives «sin-nombre» instead of an empty name.
            if (string.IsNullOrEmpty(s)) return "sin-nombre";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '+' ? c : '-');
            // Example: «A/24 001» becomes «A-24-001». Spaces are already replaced, so the trim
            // only strips leading and trailing dots, and «...» ends as «sin-nombre».
            string res = sb.ToString().Trim('.', ' ');
            return res.Length == 0 ? "sin-nombre" : res;
        }

        /// <summary>
        /// Escribe en <paramref name="carpeta"/> el XML firmado de cada registro que
        /// lo tenga, en claro.
        /// Los registros sin firmar no abortan la exportación; se cuentan aparte.
        /// </summary>
        public static ResultadoFirmadosSueltos ExportarRegistros(IEnumerable<RegistroVerifactu> registros, string carpeta)
        {
            // Nuevo runs first, so a blank folder throws before any record is read, and the
            // subfolder exists even when nothing gets written.
            var res = Nuevo(carpeta);
            foreach (var r in registros)
            {
                // A record without signed XML is counted in SinFirmar and skipped, never written
                // as an empty file.
                if (string.IsNullOrEmpty(r.XmlFirmado)) { res.SinFirmar++; continue; }
                Escribir(res, NombreRegistro(r), r.XmlFirmado);
            }
            return res;
        }

        /// <summary>
        /// Escribe en <paramref name="carpeta"/> el XML firmado de cada registro de
        /// evento de la SIF que lo tenga, también en claro. Mismo criterio que con
        /// las facturas: los sin firmar se cuentan aparte y no abortan la exportación.
        /// </summary>
        public static ResultadoFirmadosSueltos ExportarEventos(IEnumerable<RegistroEventoSif> eventos, string carpeta)
        {
            // Event names carry the timestamp through Limpiar, so «+01:00» turns into «+01-00».
            var res = Nuevo(carpeta);
            foreach (var e in eventos)
            {
                if (string.IsNullOrEmpty(e.XmlFirmado)) { res.SinFirmar++; continue; }
                Escribir(res, NombreEvento(e), e.XmlFirmado);
            }
            return res;
        }

        /// <summary>
        /// Prepara la carpeta de destino y abre el resultado. Lo escrito siempre va
        /// dentro de <see cref="SubcarpetaFirmados"/>.
        /// </summary>
        private static ResultadoFirmadosSueltos Nuevo(string carpeta)
        {
            if (string.IsNullOrWhiteSpace(carpeta)) throw new ArgumentException("Falta la carpeta de destino.", nameof(carpeta));
            string sub = Path.Combine(carpeta, SubcarpetaFirmados);
            // CreateDirectory does nothing if the folder exists, so repeat exports reuse it.
            Directory.CreateDirectory(sub);
            return new ResultadoFirmadosSueltos { Carpeta = sub };
        }

        private static void Escribir(ResultadoFirmadosSueltos res, string nombre, string xmlFirmado)
        {
            // Duplicates are checked only against files written in this call. Two records both
            // named alta_A-1 give alta_A-1.xml and alta_A-1_2.xml, while a same-named file from an
            // earlier export is overwritten.
            string path = Path.Combine(res.Carpeta, nombre + ".xml");
            // Dos registros con el mismo nombre no se pisan entre sí: el segundo
            // sale con un sufijo incremental.
            int n = 2;
            while (res.Archivos.Contains(path)) path = Path.Combine(res.Carpeta, $"{nombre}_{n++}.xml");

            // An XML declaration is added only when the text does not already start with one, so
            // every file declares UTF-8.
            string contenido = xmlFirmado.StartsWith("<?xml", StringComparison.Ordinal)
                ? xmlFirmado
                : "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + xmlFirmado;

            // Written without a byte-order mark, matching the declaration; the path is recorded
            // only after the write succeeds.
            File.WriteAllBytes(path, new UTF8Encoding(false).GetBytes(contenido));
            res.Archivos.Add(path);
        }
    }
}

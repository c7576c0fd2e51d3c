/*
 * Keeps the chained register of invoice records: each issue or cancellation becomes a row whose
 * hash is the SHA-256 of a field=value string that embeds the previous row's hash for the same
 * issuer NIF. InsertarAlta and InsertarAnulacion read that last hash and insert the new row inside
 * one serializable transaction. VerificarCadena later walks the rows in id order and recomputes
 * everything. Amounts, dates and timestamps go through the invariant formatters, because the
 * stored string must reproduce exactly. The QR link depends on the static mode and environment
 * flags, which VerifactuOpciones.Aplicar sets.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using QRCoder;

namespace Zalvolin.Services
{
    /// <summary>
    /// Servicio VERI*FACTU: registro de facturación con huella SHA-256 encadenada.
    /// Normativa: RD 1007/2023, Orden HAC/1177/2024.
    /// </summary>
    public static class VerifactuService
    {
        /// <summary>Entorno de pruebas de la AEAT (true) o producción (false).</summary>
        public static bool EntornoPruebas { get; set; } = true;

        /// <summary>Modo de funcionamiento: true = VERI*FACTU, false = No-VERI*FACTU.</summary>
        public static bool ModoVerifactu { get; set; } = true;

        /// <summary>Datos del registro recién creado, para crear a continuación su XML firmado.</summary>
        internal sealed class RegistroInsertado
        {
            public int Id { get; set; }
            public string Huella { get; set; }
        }

        /// <summary>
        /// Marcas de subsanación que se guardan con el registro de alta.
        /// </summary>
        internal sealed class MarcasSubsanacion
        {
            /// <summary>Marca de rechazo previo.</summary>
            public string RechazoPrevio { get; set; }
            /// <summary>Nombre y NIF del destinatario.</summary>
            public string DestNombre { get; set; }
            public string DestNif { get; set; }
            /// <summary>Id de lo sustituido (columna sustituye_a).</summary>
            public int SustituyeA { get; set; }
        }

        /// <summary>
        /// Invariant culture keeps the decimal point and digits independent of the Windows locale;
        /// any change here would change the strings and therefore every new hash.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Estado de firma con el que nace un registro: en modo No-VERI*FACTU queda
        /// «pendiente» de firma; en modo VERI*FACTU, sin estado.
        /// </summary>
        private static object FirmaInicial => ModoVerifactu ? (object)DBNull.Value : "pendiente";

        // =================================================================
        // Formatos de datos
        // =================================================================

        /// <summary>Importes con punto decimal y exactamente 2 decimales.</summary>
        public static string FormatoImporte(decimal d) => d.ToString("0.00", Inv);

        /// <summary>Fechas como dd-mm-aaaa.</summary>
        public static string FormatoFecha(DateTime d) => d.ToString("dd-MM-yyyy", Inv);

        /// <summary>Fecha-hora con huso: yyyy-mm-ddThh:mm:ss+01:00 (formato de XML dateTime).</summary>
        public static string FormatoFechaHoraHuso(DateTimeOffset d) => d.ToString("yyyy-MM-dd'T'HH:mm:sszzz", Inv);

        // =================================================================
        // Cadena y huella
        // =================================================================

        public static string CadenaAlta(string nifEmisor, string numSerie, string fechaExpedicion,
            string tipoFactura, string cuotaTotal, string importeTotal,
            string huellaAnterior, string fechaHoraHuso) =>
            $"IDEmisorFactura={nifEmisor?.Trim()}&NumSerieFactura={numSerie?.Trim()}&FechaExpedicionFactura={fechaExpedicion}" +
            $"&TipoFactura={tipoFactura}&CuotaTotal={cuotaTotal}&ImporteTotal={importeTotal}" +
            $"&Huella={huellaAnterior ?? ""}&FechaHoraHusoGenRegistro={fechaHoraHuso}";

        /// <summary>
        /// Same scheme as CadenaAlta but without type or amounts. NIF and number are trimmed, and a
        /// null previous hash leaves «&amp;Huella=&amp;», which is how the first record of an
        /// issuer looks and what VerificarCadena expects.
        /// </summary>
        public static string CadenaAnulacion(string nifEmisor, string numSerie, string fechaExpedicion,
            string huellaAnterior, string fechaHoraHuso) =>
            $"IDEmisorFacturaAnulada={nifEmisor?.Trim()}&NumSerieFacturaAnulada={numSerie?.Trim()}" +
            $"&FechaExpedicionFacturaAnulada={fechaExpedicion}&Huella={huellaAnterior ?? ""}" +
            $"&FechaHoraHusoGenRegistro={fechaHoraHuso}";

        /// <summary>
        /// Hashes the UTF-8 bytes of the string and returns 64 uppercase hex characters;
        /// VerificarCadena compares them ordinally with the stored value, so letter case matters.
        /// </summary>
        public static string Sha256Hex(string cadena)
        {
            using var sha = SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(cadena)));
        }

        // =================================================================
        // Registro (alta y anulación)
        // =================================================================

        // NIF del centro, limpio; null si no hay.
        private static string NifEmisor()
        {
            // The configuration is loaded on each call; a blank NIF yields null, which makes the
            // register and QR methods return null.
            string nif = ConfigManager.Cargar()?.datosCentro?.nif;
            return string.IsNullOrWhiteSpace(nif) ? null : Iban.Limpiar(nif);
        }

        /// <summary>Registra el alta de una factura emitida; devuelve la huella, o null si no se registra.</summary>
        public static string RegistrarAlta(Factura f, string nifEmisor = null, DateTimeOffset? ahora = null) =>
            InsertarAlta(f, nifEmisor, ahora, null)?.Huella;

        /// <summary>
        /// Inserta el registro de alta y devuelve su id además de la huella. El id
        /// sirve para localizar después el registro y su XML firmado.
        /// Las marcas de subsanación, si las hay, se guardan en el propio registro.
        /// </summary>
        internal static RegistroInsertado InsertarAlta(Factura f, string nifEmisor, DateTimeOffset? ahora,
            MarcasSubsanacion marcas)
        {
            // Only issued invoices are registered; any other state returns null and the caller
            // gets no hash.
            if (f == null || f.Estado != EstadoFactura.Emitida) return null;
            // Las facturas de la serie LEG no entran en la cadena.
            if (f.SerieCodigo == "LEG") return null;
            nifEmisor = nifEmisor ?? NifEmisor();
            // A missing NIF is not an error: it is logged and nothing is written. The invoice
            // keeps no hash, which later also stops its cancellation record and its QR link.
            if (nifEmisor == null) { Logger.Escribir("VERI*FACTU: sin NIF del centro; factura " + f.NumeroCompleto + " sin registrar."); return null; }
            // The timestamp is taken once, and the same text goes into the hashed string, the
            // record row and the invoice, so all three agree.
            string ts = FormatoFechaHoraHuso(ahora ?? DateTimeOffset.Now);
            // A missing type defaults to F1, and a missing issue date below falls back to today.
            string tipo = f.Tipo ?? "F1";
            string cuota = FormatoImporte(f.CuotaIva), total = FormatoImporte(f.Total);
            string fecha = FormatoFecha(f.FechaExpedicion ?? DateTime.Today);

            using var conn = Db.Abrir();
            // Serializable makes reading the last hash and inserting the new row one unit, so two
            // registrations cannot both chain from the same previous record.
            using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
            // Última huella de este emisor.
            string huellaAnterior = Sql.Escalar(conn, tx,
                "SELECT huella FROM Registros_Facturacion WHERE nif_emisor=@n ORDER BY id DESC LIMIT 1",
                ("@n", nifEmisor)) as string;

            // Example: for the first record of an NIF the previous hash is null, so the string
            // holds «&Huella=&» and huella_anterior is stored as NULL.
            string cadena = CadenaAlta(nifEmisor, f.NumeroCompleto, fecha, tipo, cuota, total, huellaAnterior, ts);
            string huella = Sha256Hex(cadena);

            // The full string is stored in cadena so VerificarCadena can rehash it as written.
            // subsanacion is «S» only when marks are passed, and without marks every mark column
            // stays NULL.
            Sql.Ejecutar(conn, tx,
                @"INSERT INTO Registros_Facturacion (factura_id, tipo, nif_emisor, num_serie, fecha_expedicion, tipo_factura,
                        cuota_total, importe_total, huella_anterior, huella, fecha_hora_huso, cadena,
                        subsanacion, rechazo_previo, dest_nombre, dest_nif, sustituye_a, firma_estado)
                    VALUES (@f, 'alta', @n, @s, @fe, @t, @c, @i, @ha, @h, @fh, @cad, @sub, @rp, @dn, @di, @su, @fi)",
                ("@f", f.Id), ("@n", nifEmisor), ("@s", f.NumeroCompleto), ("@fe", fecha), ("@t", tipo),
                ("@c", cuota), ("@i", total), ("@ha", Sql.Nulo(huellaAnterior)), ("@h", huella), ("@fh", ts), ("@cad", cadena),
                ("@sub", marcas == null ? (object)null : "S"),
                ("@rp", Sql.Nulo(marcas?.RechazoPrevio)),
                ("@dn", Sql.Nulo(marcas?.DestNombre)), ("@di", Sql.Nulo(marcas?.DestNif)),
                ("@su", marcas == null ? (object)null : marcas.SustituyeA),
                ("@fi", FirmaInicial));
            // last_insert_rowid on the same connection, before commit, returns the id of the row
            // just inserted.
            int idReg = Convert.ToInt32(Sql.Escalar(conn, tx, "SELECT last_insert_rowid()"),
                                        CultureInfo.InvariantCulture);

            // Updating the invoice in the same transaction keeps its hash, previous hash and
            // timestamp identical to the record's, and marks it pending for the tax office.
            Sql.Ejecutar(conn, tx,
                "UPDATE Facturas SET huella=@h, huella_anterior=@ha, fecha_hora_registro=@fh, estado_aeat='pendiente' WHERE id=@id",
                ("@h", huella), ("@ha", Sql.Nulo(huellaAnterior)), ("@fh", ts), ("@id", f.Id));

            // Nothing is committed until here; if any step throws, disposing the uncommitted
            // transaction rolls back both the insert and the invoice update.
            tx.Commit();
            return new RegistroInsertado { Id = idReg, Huella = huella };
        }

        /// <summary>Registra la anulación de una factura; devuelve la huella, o null si no se registra.</summary>
        public static string RegistrarAnulacion(Factura f, string nifEmisor = null, DateTimeOffset? ahora = null) =>
            InsertarAnulacion(f, nifEmisor, ahora, null)?.Huella;

        /// <summary>
        /// Inserta el registro de anulación. <paramref name="sustituyeA"/>, si lo hay,
        /// se guarda en el registro como lo sustituido.
        /// </summary>
        internal static RegistroInsertado InsertarAnulacion(Factura f, string nifEmisor, DateTimeOffset? ahora,
            int? sustituyeA)
        {
            // A cancellation needs the invoice to already carry the hash from its issue record;
            // its Estado is not checked.
            if (f == null || string.IsNullOrEmpty(f.Huella)) return null;
            nifEmisor = nifEmisor ?? NifEmisor();
            if (nifEmisor == null) return null;
            string ts = FormatoFechaHoraHuso(ahora ?? DateTimeOffset.Now);
            string fecha = FormatoFecha(f.FechaExpedicion ?? DateTime.Today);

            using var conn = Db.Abrir();
            using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
            // Issue and cancellation records share one chain per NIF, so this is the last hash of
            // either kind.
            string huellaAnterior = Sql.Escalar(conn, tx,
                "SELECT huella FROM Registros_Facturacion WHERE nif_emisor=@n ORDER BY id DESC LIMIT 1",
                ("@n", nifEmisor)) as string;
            string cadena = CadenaAnulacion(nifEmisor, f.NumeroCompleto, fecha, huellaAnterior, ts);
            string huella = Sha256Hex(cadena);
            // huella_anterior se guarda para poder verificar la cadena.
            Sql.Ejecutar(conn, tx,
                @"INSERT INTO Registros_Facturacion (factura_id, tipo, nif_emisor, num_serie, fecha_expedicion,
                        huella_anterior, huella, fecha_hora_huso, cadena, sustituye_a, firma_estado) VALUES (@f, 'anulacion', @n, @s, @fe, @ha, @h, @fh, @cad, @su, @fi)",
                ("@f", f.Id), ("@n", nifEmisor), ("@s", f.NumeroCompleto), ("@fe", fecha), ("@ha", Sql.Nulo(huellaAnterior)), ("@h", huella), ("@fh", ts), ("@cad", cadena),
                ("@su", sustituyeA == null ? (object)null : sustituyeA.Value), ("@fi", FirmaInicial));
            int idReg = Convert.ToInt32(Sql.Escalar(conn, tx, "SELECT last_insert_rowid()"),
                                        CultureInfo.InvariantCulture);
            // Only the register row is written; the invoice's columns are left as they were.
            tx.Commit();
            return new RegistroInsertado { Id = idReg, Huella = huella };
        }

        /// <summary>Comprueba la integridad de toda la cadena de un emisor (detecta manipulaciones).</summary>
        public static (bool integra, int registrosVerificados, string error) VerificarCadena(string nifEmisor = null)
        {
            // With no NIF the parameter is NULL, which matches no row under SQL comparison, so the
            // result is (true, 0, null).
            nifEmisor = nifEmisor ?? NifEmisor();
            int n = 0; string huellaAnt = null;
            using var conn = Db.Abrir();
                using var cmd = Sql.Cmd(conn,
                "SELECT * FROM Registros_Facturacion WHERE nif_emisor=@n ORDER BY id", null);
            cmd.Parameters.AddWithValue("@n", (object)nifEmisor ?? DBNull.Value);
            using var r = cmd.ExecuteReader();
            // Rows come in id order, the order of insertion, so each one is checked against the
            // row just before it.
            while (r.Read())
            {
                n++;
                string cadena = Sql.Str(r, "cadena");
                string ha = Sql.Str(r, "huella_anterior");
                // Null and empty count as equal here, so the first row passes with no previous
                // hash.
                if ((ha ?? "") != (huellaAnt ?? "")) return (false, n, $"Registro {Sql.Int(r, "id")}: la huella anterior no coincide (cadena rota).");
                // Example: for the first row huellaAnt is null and the test looks for «&Huella=&»;
                // for later rows it looks for the previous hash between «&Huella=» and the next
                // «&».
                if (!cadena.Contains("&Huella=" + huellaAnt + "&")) return (false, n, $"Registro {Sql.Int(r, "id")}: la cadena no incluye la huella anterior.");
                // Recomputing the hash from the stored string catches edits to either the string
                // or the hash column.
                if (Sha256Hex(cadena) != Sql.Str(r, "huella") || cadena != CadenaDeFila(r)) return (false, n, $"Registro {Sql.Int(r, "id")}: la huella no corresponde a su contenido.");
                huellaAnt = Sql.Str(r, "huella");
            }
            return (true, n, null);
        }

        /// <summary>Cadena rehecha con los campos guardados de una fila de Registros_Facturacion.</summary>
        internal static string CadenaDeFila(System.Data.IDataRecord r) => Sql.Str(r, "tipo") == "alta"
            ? CadenaAlta(Sql.Str(r, "nif_emisor"), Sql.Str(r, "num_serie"), Sql.Str(r, "fecha_expedicion"), Sql.Str(r, "tipo_factura"),
                Sql.Str(r, "cuota_total"), Sql.Str(r, "importe_total"), Sql.Str(r, "huella_anterior"), Sql.Str(r, "fecha_hora_huso"))
            : CadenaAnulacion(Sql.Str(r, "nif_emisor"), Sql.Str(r, "num_serie"), Sql.Str(r, "fecha_expedicion"),
                Sql.Str(r, "huella_anterior"), Sql.Str(r, "fecha_hora_huso"));

        // =================================================================
        // QR de la factura
        // =================================================================

        // ¿La URL del QR es de la sede de cotejo VERI*FACTU (y no de la No-VERI*FACTU)?
        public static bool EsQrVerifactu(string urlQr) =>
            !string.IsNullOrEmpty(urlQr) && urlQr.Contains("/ValidarQR?", StringComparison.Ordinal);

        /// <summary>
        /// EsQrVerifactu looks for «/ValidarQR?». UrlQr appends «?» straight after the base, so
        /// only these two VERI*FACTU bases match. The No-VERI*FACTU bases end in
        /// «ValidarQRNoVerifactu», so they never do.
        /// </summary>
        public const string UrlCotejoProduccion          =
            "https://www2.agenciatributaria.gob.es/wlpl/TIKE-CONT/ValidarQR";
        public const string UrlCotejoPruebas             =
            "https://prewww2.aeat.es/wlpl/TIKE-CONT/ValidarQR";
        public const string UrlCotejoNoVerifactuProduccion =
            "https://www2.agenciatributaria.gob.es/wlpl/TIKE-CONT/ValidarQRNoVerifactu";
        public const string UrlCotejoNoVerifactuPruebas  =
            "https://prewww2.aeat.es/wlpl/TIKE-CONT/ValidarQRNoVerifactu";

        public static string UrlQr(Factura f, string nifEmisor = null)
        {
            // Cancelled or unregistered invoices get no link, and the caller receives null.
            if (f == null || f.Estado == EstadoFactura.Anulada || string.IsNullOrEmpty(f.Huella)) return null;
            nifEmisor = nifEmisor ?? NifEmisor();
            if (nifEmisor == null) return null;
            // VERI*FACTU o No-VERI*FACTU según el modo, y pruebas o producción según el entorno.
            string baseUrl = ModoVerifactu
                ? (EntornoPruebas ? UrlCotejoPruebas : UrlCotejoProduccion)
                : (EntornoPruebas ? UrlCotejoNoVerifactuPruebas : UrlCotejoNoVerifactuProduccion);
            // NIF and number are escaped because a series number may carry characters such as «/»,
            // which becomes «%2F»; date and amount come from the formatters and need no escaping.
            return baseUrl
                 + "?nif=" + Uri.EscapeDataString(nifEmisor)
                 + "&numserie=" + Uri.EscapeDataString(f.NumeroCompleto)
                 + "&fecha=" + FormatoFecha(f.FechaExpedicion ?? DateTime.Today)
                 + "&importe=" + FormatoImporte(f.Total);
        }

        /// <summary>PNG del QR (corrección de errores M) listo para incrustar en la factura.</summary>
        public static byte[] QrPng(string url)
        {
            // Level M restores about 15 % of damaged modules; 6 is the pixel size of each module
            // in the PNG.
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
            return new PngByteQRCode(data).GetGraphic(6);
        }
    }
}

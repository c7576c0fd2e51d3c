/*
 * SEPA direct-debit batches (pain.008.001.02). The creditor (the centre) lives in the settings:
 * the account holder, IBAN, BIC and creditor identifier in datosBancarios, and the NIF the
 * identifier derives from in datosCentro. Receipts are the issued invoices paid by direct debit
 * that still have something pending and are not already in a batch waiting at the bank. A batch
 * is stored in Remesas and Remesa_Recibos and written as the XML file for the bank; marking it
 * collected adds one payment per receipt to Pagos with its remesa_id, and a returned receipt adds
 * the matching refund, so the invoice is pending again.
 */
using System.Data.SQLite;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using static Zalvolin.Infrastructure.Sql;

namespace Zalvolin.Services;

/// <summary>Remesas de adeudos directos SEPA (esquema básico CORE, fichero pain.008.001.02).</summary>
public class SepaService
{
    private const string EstadoPendiente = "pendiente", EstadoCobrada = "cobrada", EstadoDevuelta = "devuelta";
    private const string NsPain008 = "urn:iso:std:iso:20022:tech:xsd:pain.008.001.02";

    private static readonly Regex PatronBic = new(@"^[A-Z]{6}[A-Z2-9][A-NP-Z0-9]([A-Z0-9]{3})?$");

    /// <summary>Origen de la configuración (datos del centro y datos bancarios).</summary>
    private readonly Func<ConfiguracionApp> _config;

    public SepaService() : this(null) { }

    /// <param name="config">De dónde leer la configuración; null = <see cref="ConfigManager.Cargar"/>.</param>
    public SepaService(Func<ConfiguracionApp>? config) => _config = config ?? ConfigManager.Cargar;

    // ===================== Acreedor ======================

    /// <summary>
    /// Datos del acreedor guardados, o null si no hay ninguno. Sin titular se toma la razón social
    /// del centro y sin identificador, el que se calcula de su NIF.
    /// </summary>
    public Acreedor? ObtenerAcreedor()
    {
        var cfg = _config() ?? new ConfiguracionApp();
        var b = cfg.datosBancarios;
        if (b == null || (string.IsNullOrWhiteSpace(b.titular) && string.IsNullOrWhiteSpace(b.iban)
                          && string.IsNullOrWhiteSpace(b.identificador_acreedor)))
            return null;
        return new Acreedor
        {
            Nombre = string.IsNullOrWhiteSpace(b.titular) ? cfg.datosCentro?.nombre_fiscal : b.titular,
            Iban = b.iban,
            Bic = b.bic,
            Identificador = string.IsNullOrWhiteSpace(b.identificador_acreedor)
                ? IdentificadorAcreedor(cfg.datosCentro?.nif) : b.identificador_acreedor,
        };
    }

    /// <summary>
    /// Guarda los datos del acreedor en los datos bancarios de la configuración. Un identificador
    /// igual al que da el NIF del centro no se guarda, para que siga al NIF si este cambia.
    /// </summary>
    public void GuardarAcreedor(Acreedor acreedor)
    {
        string iban = Iban.Limpiar(acreedor.Iban);
        if (iban.Length > 0 && !Iban.IbanValido(iban))
            throw new ReglaNegocioException("El IBAN del centro no es válido.");
        string bic = Iban.Limpiar(acreedor.Bic);
        if (bic.Length > 0 && !PatronBic.IsMatch(bic))
            throw new ReglaNegocioException("El BIC del centro no es válido (8 u 11 caracteres).");
        string id = Iban.Limpiar(acreedor.Identificador);
        if (id.Length > 0 && !IdentificadorValido(id))
            throw new ReglaNegocioException("El identificador de acreedor SEPA no es válido (sus dígitos de control no cuadran).");

        var cfg = _config() ?? new ConfiguracionApp();
        if (id == IdentificadorAcreedor(cfg.datosCentro?.nif)) id = "";
        cfg.datosBancarios ??= new DatosBancarios();
        cfg.datosBancarios.titular = string.IsNullOrWhiteSpace(acreedor.Nombre) ? null : acreedor.Nombre.Trim();
        cfg.datosBancarios.iban = iban.Length > 0 ? iban : null;
        cfg.datosBancarios.bic = bic.Length > 0 ? bic : null;
        cfg.datosBancarios.identificador_acreedor = id.Length > 0 ? id : null;
        ConfigManager.Guardar(cfg);
    }

    /// <summary>
    /// Identificador de acreedor SEPA español a partir del NIF: "ES", dos dígitos de control
    /// (ISO 7064 mod 97-10 sobre el NIF seguido de "ES00"), el sufijo "000" y el NIF.
    /// B85626240 → ES77000B85626240. Null si no hay NIF.
    /// </summary>
    public static string? IdentificadorAcreedor(string? nif)
    {
        string n = Iban.Limpiar(nif);
        if (n.Length == 0) return null;
        return $"ES{DigitosControl(n + "ES00"):00}000{n}";
    }

    /// <summary>Comprueba los dígitos de control de un identificador de acreedor (el sufijo no cuenta).</summary>
    private static bool IdentificadorValido(string id)
        => id.Length > 7 && id.Length <= 35 && char.IsLetter(id[0]) && char.IsLetter(id[1])
           && int.TryParse(id.Substring(2, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int dc)
           && id.Substring(7).All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9')
           && dc == DigitosControl(id.Substring(7) + id.Substring(0, 2) + "00");

    /// <summary>98 menos el resto entre 97 del texto con las letras pasadas a 10..35 (A=10, Z=35).</summary>
    private static int DigitosControl(string texto)
    {
        int resto = 0;
        foreach (char c in texto)
        {
            int v = c >= '0' && c <= '9' ? c - '0' : c - 'A' + 10;
            resto = (v < 10 ? resto * 10 + v : resto * 100 + v) % 97;
        }
        return 98 - resto;
    }

    // ===================== Recibos pendientes ======================

    /// <summary>
    /// Facturas emitidas, con forma de pago domiciliación, con algo pendiente y que no están ya en
    /// una remesa sin cobrar, con la cuenta de cargo (la de la factura o, si no tiene, la de
    /// referencia del cliente) y su mandato. La referencia y la fecha del mandato son las del
    /// mandato impreso: las guardadas en la cuenta o, si faltan, "CG-cliente-cuenta" y la fecha de
    /// alta de la cuenta. <see cref="ReciboSepa.Problema"/> dice por qué no se puede remesar.
    /// </summary>
    public List<ReciboSepa> RecibosPendientes()
    {
        var lista = new List<ReciboSepa>();
        using var con = Db.Abrir();
        using (var cmd = Cmd(con, """
            SELECT f.id, f.numero_completo, f.fecha_expedicion, f.cliente_id, f.cliente_nombre, f.pendiente_cent,
                   TRIM(COALESCE(c.nombre, '') || ' ' || COALESCE(c.apellidos, '')) AS nombre_cliente,
                   cb.id AS cuenta_id, cb.iban, cb.bic, cb.titular, cb.activa,
                   cb.mandato_referencia, cb.mandato_fecha, cb.fecha_alta
              FROM v_facturas_estado f
              LEFT JOIN Clientes c ON c.id = f.cliente_id
              LEFT JOIN Cliente_Cuenta_Bancaria cb ON cb.id = COALESCE(f.cuenta_cargo_id,
                   (SELECT x.id FROM Cliente_Cuenta_Bancaria x WHERE x.cliente_id = f.cliente_id
                     ORDER BY x.activa DESC, x.es_principal DESC, x.id LIMIT 1))
             WHERE f.estado = 'emitida' AND f.forma_pago = @fp AND f.pendiente_cent > 0
               AND NOT EXISTS (SELECT 1 FROM Remesa_Recibos rr WHERE rr.factura_id = f.id AND rr.estado = @pend)
             ORDER BY f.fecha_expedicion, f.id
            """))
        {
            cmd.Parameters.AddWithValue("@fp", Codigo.De(FormaPago.Domiciliacion));
            cmd.Parameters.AddWithValue("@pend", EstadoPendiente);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                int clienteId = Int(r, "cliente_id");
                int? cuentaId = IntN(r, "cuenta_id");
                string? titular = Str(r, "titular");
                string? nombre = Str(r, "nombre_cliente");
                var recibo = new ReciboSepa
                {
                    FacturaId = Int(r, "id"),
                    NumeroFactura = Str(r, "numero_completo"),
                    Fecha = Fecha(r, "fecha_expedicion"),
                    ClienteId = clienteId,
                    Deudor = !string.IsNullOrWhiteSpace(titular) ? titular.Trim()
                           : !string.IsNullOrWhiteSpace(nombre) ? nombre : Str(r, "cliente_nombre"),
                    Importe = DeCent(r, "pendiente_cent"),
                    CuentaId = cuentaId ?? 0,
                    Iban = Iban.Limpiar(Str(r, "iban")),
                    Bic = Iban.Limpiar(Str(r, "bic")) is { Length: > 0 } bic ? bic : null,
                };
                DateTime? firma = null;
                try { firma = FechaN(r, "mandato_fecha") ?? FechaN(r, "fecha_alta"); }
                catch (FormatException) { }
                if (cuentaId != null)
                {
                    recibo.MandatoReferencia = Str(r, "mandato_referencia") is { } m && m.Trim().Length > 0
                        ? m.Trim() : $"CG-{clienteId}-{cuentaId}";
                    if (firma != null) recibo.MandatoFecha = firma.Value.Date;
                }

                if (cuentaId == null) recibo.Problema = "El cliente no tiene cuenta bancaria.";
                else if (Int(r, "activa") == 0) recibo.Problema = "La cuenta de cargo está dada de baja.";
                else if (!Iban.IbanValido(recibo.Iban)) recibo.Problema = "IBAN no válido.";
                else if (firma == null) recibo.Problema = "Falta la fecha de firma del mandato.";
                else if (firma.Value.Date > DateTime.Today) recibo.Problema = "El mandato tiene fecha de firma futura.";
                else if (!IdValido(recibo.MandatoReferencia)) recibo.Problema = "Referencia de mandato no válida.";
                else if (string.IsNullOrWhiteSpace(recibo.Deudor)) recibo.Problema = "Falta el titular de la cuenta.";
                lista.Add(recibo);
            }
        }

        // Primer adeudo (FRST) si el mandato aún no se ha usado con esa cuenta en ninguna remesa
        // que siga en el banco o se cobrase; tras una devolución del primero, vuelve a ser FRST.
        foreach (var recibo in lista.Where(x => x.Problema == null))
            recibo.PrimerAdeudo = Convert.ToInt64(Escalar(con, null, """
                SELECT COUNT(*) FROM Remesa_Recibos
                 WHERE mandato_referencia = @m AND iban = @i AND estado IN (@pend, @cob)
                """, ("@m", recibo.MandatoReferencia), ("@i", recibo.Iban),
                ("@pend", EstadoPendiente), ("@cob", EstadoCobrada))) == 0;
        return lista;
    }

    // ===================== Crear la remesa ======================

    /// <summary>
    /// Guarda la remesa con los recibos sin <see cref="ReciboSepa.Problema"/> y escribe su fichero
    /// pain.008.001.02 (un bloque de pago por tipo de secuencia, FRST y RCUR) en la carpeta
    /// "remesas" junto a la base de datos.
    /// </summary>
    public RemesaResumen CrearRemesa(IEnumerable<ReciboSepa> recibos, DateTime fechaCargo)
    {
        var validos = recibos.Where(r => r.Problema == null).GroupBy(r => r.FacturaId).Select(g => g.First()).ToList();
        if (validos.Count == 0) throw new ReglaNegocioException("No hay recibos que se puedan remesar.");
        if (fechaCargo.Date < DateTime.Today) throw new ReglaNegocioException("La fecha de cargo no puede ser anterior a hoy.");

        var acreedor = ObtenerAcreedor();
        if (acreedor == null || !Iban.IbanValido(acreedor.Iban))
            throw new ReglaNegocioException("Faltan los datos bancarios del centro (IBAN del acreedor).");
        if (string.IsNullOrWhiteSpace(acreedor.Identificador))
            throw new ReglaNegocioException("Falta el identificador de acreedor SEPA: indique el NIF del centro o el identificador.");
        if (string.IsNullOrWhiteSpace(acreedor.Nombre))
            throw new ReglaNegocioException("Falta el titular de la cuenta del centro.");

        var ahora = DateTime.Now;
        var resumen = new RemesaResumen
        {
            FechaCreacion = ahora,
            FechaCargo = fechaCargo.Date,
            Importe = validos.Sum(r => DeCentimos(Cent(r.Importe))),
            Recibos = validos.Count,
            Estado = "generada",
        };

        using var con = Db.Abrir();
        using var tx = con.BeginTransaction();
        resumen.Id = Convert.ToInt32(Escalar(con, tx, """
            INSERT INTO Remesas (codigo, fecha_creacion, fecha_cargo, importe_cent, num_recibos, estado, acreedor_id, usuario_id)
            VALUES (@c, @fc, @fg, @i, @n, @e, @a, @u); SELECT last_insert_rowid();
            """, ("@c", Guid.NewGuid().ToString("N")), ("@fc", FechaHora(ahora)), ("@fg", Fecha(fechaCargo.Date)),
            ("@i", validos.Sum(r => Cent(r.Importe))), ("@n", validos.Count), ("@e", resumen.Estado),
            ("@a", acreedor.Identificador), ("@u", Usuario())));
        resumen.Codigo = $"REM{ahora:yyyyMMdd}-{resumen.Id:00000}";

        var referencias = new List<string>();
        for (int i = 0; i < validos.Count; i++)
        {
            var r = validos[i];
            if (Convert.ToInt64(Escalar(con, tx, "SELECT COUNT(*) FROM Remesa_Recibos WHERE factura_id=@f AND estado=@e",
                    ("@f", r.FacturaId), ("@e", EstadoPendiente))) > 0)
                throw new ReglaNegocioException($"La factura {r.NumeroFactura} ya está en otra remesa pendiente de cobro.");
            string referencia = $"{resumen.Codigo}-{i + 1:0000}";
            referencias.Add(referencia);
            Ejecutar(con, tx, """
                INSERT INTO Remesa_Recibos (remesa_id, factura_id, cuenta_id, deudor, iban, bic, mandato_referencia,
                                            mandato_fecha, secuencia, importe_cent, referencia, estado)
                VALUES (@r, @f, @c, @d, @i, @b, @m, @mf, @s, @imp, @ref, @e)
                """, ("@r", resumen.Id), ("@f", r.FacturaId), ("@c", r.CuentaId > 0 ? r.CuentaId : null),
                ("@d", r.Deudor), ("@i", Iban.Limpiar(r.Iban)), ("@b", Nulo(r.Bic)), ("@m", r.MandatoReferencia),
                ("@mf", Fecha(r.MandatoFecha)), ("@s", r.PrimerAdeudo ? "FRST" : "RCUR"), ("@imp", Cent(r.Importe)),
                ("@ref", referencia), ("@e", EstadoPendiente));
        }

        string carpeta = Path.Combine(Path.GetDirectoryName(Db.RutaBaseDatos)!, "remesas");
        Directory.CreateDirectory(carpeta);
        resumen.XmlPath = Path.Combine(carpeta, resumen.Codigo + ".xml");
        Ejecutar(con, tx, "UPDATE Remesas SET codigo=@c, xml_path=@x WHERE id=@id",
            ("@c", resumen.Codigo), ("@x", resumen.XmlPath), ("@id", resumen.Id));
        EscribirXml(resumen, acreedor, validos, referencias, ahora);
        tx.Commit();
        return resumen;
    }

    /// <summary>Escribe el fichero pain.008.001.02 de la remesa.</summary>
    private static void EscribirXml(RemesaResumen remesa, Acreedor acreedor, List<ReciboSepa> recibos,
                                    List<string> referencias, DateTime ahora)
    {
        string idAcreedor = Iban.Limpiar(acreedor.Identificador);
        string bicAcreedor = Iban.Limpiar(acreedor.Bic);
        var ajustes = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
        using var w = XmlWriter.Create(remesa.XmlPath, ajustes);
        w.WriteStartDocument();
        w.WriteStartElement("Document", NsPain008);
        w.WriteStartElement("CstmrDrctDbtInitn");

        w.WriteStartElement("GrpHdr");
        w.WriteElementString("MsgId", remesa.Codigo);
        w.WriteElementString("CreDtTm", ahora.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture));
        w.WriteElementString("NbOfTxs", recibos.Count.ToString(CultureInfo.InvariantCulture));
        w.WriteElementString("CtrlSum", Importe(recibos.Sum(r => Cent(r.Importe))));
        w.WriteStartElement("InitgPty");
        w.WriteElementString("Nm", Texto(acreedor.Nombre, 70));
        w.WriteStartElement("Id"); w.WriteStartElement("OrgId"); w.WriteStartElement("Othr");
        w.WriteElementString("Id", idAcreedor);
        w.WriteEndElement(); w.WriteEndElement(); w.WriteEndElement();
        w.WriteEndElement(); // InitgPty
        w.WriteEndElement(); // GrpHdr

        var indices = Enumerable.Range(0, recibos.Count).ToList();
        foreach (var (secuencia, grupo) in new[]
                 {
                     ("FRST", indices.Where(i => recibos[i].PrimerAdeudo).ToList()),
                     ("RCUR", indices.Where(i => !recibos[i].PrimerAdeudo).ToList()),
                 })
        {
            if (grupo.Count == 0) continue;
            w.WriteStartElement("PmtInf");
            w.WriteElementString("PmtInfId", $"{remesa.Codigo}-{secuencia}");
            w.WriteElementString("PmtMtd", "DD");
            w.WriteElementString("BtchBookg", "true");
            w.WriteElementString("NbOfTxs", grupo.Count.ToString(CultureInfo.InvariantCulture));
            w.WriteElementString("CtrlSum", Importe(grupo.Sum(i => Cent(recibos[i].Importe))));
            w.WriteStartElement("PmtTpInf");
            w.WriteStartElement("SvcLvl"); w.WriteElementString("Cd", "SEPA"); w.WriteEndElement();
            w.WriteStartElement("LclInstrm"); w.WriteElementString("Cd", "CORE"); w.WriteEndElement();
            w.WriteElementString("SeqTp", secuencia);
            w.WriteEndElement(); // PmtTpInf
            w.WriteElementString("ReqdColltnDt", remesa.FechaCargo.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            w.WriteStartElement("Cdtr"); w.WriteElementString("Nm", Texto(acreedor.Nombre, 70)); w.WriteEndElement();
            Cuenta(w, "CdtrAcct", acreedor.Iban);
            Entidad(w, "CdtrAgt", bicAcreedor);
            w.WriteElementString("ChrgBr", "SLEV");
            w.WriteStartElement("CdtrSchmeId"); w.WriteStartElement("Id"); w.WriteStartElement("PrvtId");
            w.WriteStartElement("Othr");
            w.WriteElementString("Id", idAcreedor);
            w.WriteStartElement("SchmeNm"); w.WriteElementString("Prtry", "SEPA"); w.WriteEndElement();
            w.WriteEndElement(); w.WriteEndElement(); w.WriteEndElement(); w.WriteEndElement();

            foreach (int i in grupo)
            {
                var r = recibos[i];
                w.WriteStartElement("DrctDbtTxInf");
                w.WriteStartElement("PmtId"); w.WriteElementString("EndToEndId", referencias[i]); w.WriteEndElement();
                w.WriteStartElement("InstdAmt");
                w.WriteAttributeString("Ccy", "EUR");
                w.WriteString(Importe(Cent(r.Importe)));
                w.WriteEndElement();
                w.WriteStartElement("DrctDbtTx"); w.WriteStartElement("MndtRltdInf");
                w.WriteElementString("MndtId", r.MandatoReferencia);
                w.WriteElementString("DtOfSgntr", r.MandatoFecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                w.WriteEndElement(); w.WriteEndElement();
                Entidad(w, "DbtrAgt", Iban.Limpiar(r.Bic));
                w.WriteStartElement("Dbtr"); w.WriteElementString("Nm", Texto(r.Deudor, 70)); w.WriteEndElement();
                Cuenta(w, "DbtrAcct", r.Iban);
                w.WriteStartElement("RmtInf");
                w.WriteElementString("Ustrd", Texto($"Factura {r.NumeroFactura} de {r.Fecha:dd/MM/yyyy}", 140));
                w.WriteEndElement();
                w.WriteEndElement(); // DrctDbtTxInf
            }
            w.WriteEndElement(); // PmtInf
        }
        w.WriteEndElement(); // CstmrDrctDbtInitn
        w.WriteEndElement(); // Document
        w.WriteEndDocument();
    }

    private static void Cuenta(XmlWriter w, string elemento, string iban)
    {
        w.WriteStartElement(elemento); w.WriteStartElement("Id");
        w.WriteElementString("IBAN", Iban.Limpiar(iban));
        w.WriteEndElement(); w.WriteEndElement();
    }

    /// <summary>Entidad por su BIC, o "NOTPROVIDED" cuando no hay BIC válido (basta el IBAN).</summary>
    private static void Entidad(XmlWriter w, string elemento, string bic)
    {
        w.WriteStartElement(elemento); w.WriteStartElement("FinInstnId");
        if (PatronBic.IsMatch(bic ?? "")) w.WriteElementString("BIC", bic);
        else { w.WriteStartElement("Othr"); w.WriteElementString("Id", "NOTPROVIDED"); w.WriteEndElement(); }
        w.WriteEndElement(); w.WriteEndElement();
    }

    private static string Importe(long centimos) => DeCentimos(centimos).ToString("0.00", CultureInfo.InvariantCulture);

    private static decimal DeCentimos(long centimos) => Zalvolin.Domain.Dinero.DeCentimos(centimos);

    /// <summary>
    /// Texto en el juego de caracteres SEPA (letras latinas sin tildes, cifras y / - ? : ( ) . , ' +
    /// y espacio), recortado a <paramref name="maximo"/>: "Muñoz & Peña" → "Munoz Pena".
    /// </summary>
    private static string Texto(string? s, int maximo)
    {
        var sb = new StringBuilder();
        foreach (char c in (s ?? "").Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(c < 128 && (char.IsLetterOrDigit(c) || "/-?:().,'+ ".IndexOf(c) >= 0) ? c : ' ');
        }
        string t = Regex.Replace(sb.ToString(), " {2,}", " ").Trim();
        return t.Length > maximo ? t.Substring(0, maximo).TrimEnd() : t;
    }

    /// <summary>Identificador SEPA (mandato, referencias): hasta 35 caracteres del juego SEPA, sin "//" ni "/" en los extremos.</summary>
    private static bool IdValido(string? id)
        => !string.IsNullOrEmpty(id) && id.Length <= 35 && Texto(id, 35) == id
           && !id.Contains("//") && !id.StartsWith("/") && !id.EndsWith("/");

    private static object Usuario() => Session.UserId > 0 ? Session.UserId : null;

    // ===================== Historial, cobro y devoluciones ======================

    /// <summary>Remesas generadas, la más reciente primero.</summary>
    public List<RemesaResumen> ObtenerRemesas()
    {
        var lista = new List<RemesaResumen>();
        using var con = Db.Abrir();
        using var cmd = Cmd(con, """
            SELECT m.*, (SELECT COUNT(*) FROM Remesa_Recibos rr WHERE rr.remesa_id = m.id AND rr.estado = @dev) AS devueltos
              FROM Remesas m ORDER BY m.id DESC
            """);
        cmd.Parameters.AddWithValue("@dev", EstadoDevuelta);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            int devueltos = Int(r, "devueltos");
            lista.Add(new RemesaResumen
            {
                Id = Int(r, "id"),
                Codigo = Str(r, "codigo"),
                FechaCreacion = Fecha(r, "fecha_creacion"),
                FechaCargo = Fecha(r, "fecha_cargo"),
                Importe = DeCent(r, "importe_cent"),
                Recibos = Int(r, "num_recibos"),
                Estado = Str(r, "estado") + (devueltos > 0 ? $" ({devueltos} devuelto{(devueltos > 1 ? "s" : "")})" : ""),
                XmlPath = Str(r, "xml_path"),
            });
        }
        return lista;
    }

    /// <summary>
    /// El banco ha cargado la remesa: registra el cobro de cada recibo pendiente (un pago por
    /// domiciliación con la fecha de cargo y el remesa_id) y la marca cobrada. Devuelve cuántos.
    /// </summary>
    public int MarcarCobrada(int remesaId)
    {
        using var con = Db.Abrir();
        using var tx = con.BeginTransaction();
        var (codigo, estado, fechaCargo) = Remesa(con, tx, remesaId);
        if (estado == EstadoCobrada) throw new ReglaNegocioException($"La remesa {codigo} ya está cobrada.");

        var recibos = new List<(int id, int factura, long importe, string referencia)>();
        using (var cmd = Cmd(con, "SELECT id, factura_id, importe_cent, referencia FROM Remesa_Recibos WHERE remesa_id=@r AND estado=@e ORDER BY id", tx))
        {
            cmd.Parameters.AddWithValue("@r", remesaId);
            cmd.Parameters.AddWithValue("@e", EstadoPendiente);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                recibos.Add((Int(r, "id"), Int(r, "factura_id"), Convert.ToInt64(r["importe_cent"]), Str(r, "referencia")));
        }

        foreach (var x in recibos)
        {
            InsertarPago(con, tx, x.factura, TipoPago.Cobro, fechaCargo, x.importe, x.referencia, remesaId, $"Remesa SEPA {codigo}");
            Ejecutar(con, tx, "UPDATE Remesa_Recibos SET estado=@e WHERE id=@id", ("@e", EstadoCobrada), ("@id", x.id));
        }
        Ejecutar(con, tx, "UPDATE Remesas SET estado=@e, fecha_cobro=@f WHERE id=@id",
            ("@e", EstadoCobrada), ("@f", Fecha(DateTime.Today)), ("@id", remesaId));
        tx.Commit();
        return recibos.Count;
    }

    /// <summary>Recibos de una remesa con su factura, deudor, importe y estado (pendiente, cobrada o devuelta).</summary>
    public List<(int reciboId, string numero, string deudor, decimal importe, string estado)> RecibosDeRemesa(int remesaId)
    {
        var lista = new List<(int reciboId, string numero, string deudor, decimal importe, string estado)>();
        using var con = Db.Abrir();
        using var cmd = Cmd(con, """
            SELECT rr.id, f.numero_completo, rr.deudor, rr.importe_cent, rr.estado
              FROM Remesa_Recibos rr JOIN Facturas f ON f.id = rr.factura_id
             WHERE rr.remesa_id = @r ORDER BY rr.id
            """);
        cmd.Parameters.AddWithValue("@r", remesaId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            lista.Add((Int(r, "id"), Str(r, "numero_completo"), Str(r, "deudor"), DeCent(r, "importe_cent"), Str(r, "estado")));
        return lista;
    }

    /// <summary>
    /// El banco ha devuelto un recibo cobrado: anota la devolución en Pagos (con el remesa_id y
    /// el motivo) y marca el recibo devuelto, así que la factura vuelve a estar pendiente y sale
    /// otra vez entre los recibos para la próxima remesa.
    /// </summary>
    public void RegistrarDevolucion(int remesaId, int reciboId, string motivo)
    {
        using var con = Db.Abrir();
        using var tx = con.BeginTransaction();
        var (codigo, _, _) = Remesa(con, tx, remesaId);
        int facturaId; long importe; string estado, referencia;
        using (var cmd = Cmd(con, "SELECT factura_id, importe_cent, estado, referencia FROM Remesa_Recibos WHERE id=@id AND remesa_id=@r", tx))
        {
            cmd.Parameters.AddWithValue("@id", reciboId);
            cmd.Parameters.AddWithValue("@r", remesaId);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) throw new ReglaNegocioException("El recibo no pertenece a la remesa.");
            facturaId = Int(r, "factura_id"); importe = Convert.ToInt64(r["importe_cent"]);
            estado = Str(r, "estado"); referencia = Str(r, "referencia");
        }
        if (estado != EstadoCobrada) throw new ReglaNegocioException("Solo se puede devolver un recibo cobrado.");

        string? m = string.IsNullOrWhiteSpace(motivo) ? null : motivo.Trim();
        InsertarPago(con, tx, facturaId, TipoPago.Devolucion, DateTime.Today, importe, referencia, remesaId,
            $"Devolución del recibo de la remesa SEPA {codigo}" + (m != null ? ": " + m : ""));
        Ejecutar(con, tx, "UPDATE Remesa_Recibos SET estado=@e, fecha_devolucion=@f, motivo_devolucion=@m WHERE id=@id",
            ("@e", EstadoDevuelta), ("@f", Fecha(DateTime.Today)), ("@m", Nulo(m)), ("@id", reciboId));
        tx.Commit();
    }

    private static (string codigo, string estado, DateTime fechaCargo) Remesa(SQLiteConnection con, SQLiteTransaction tx, int id)
    {
        using var cmd = Cmd(con, "SELECT codigo, estado, fecha_cargo FROM Remesas WHERE id=@id", tx);
        cmd.Parameters.AddWithValue("@id", id);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new ReglaNegocioException("La remesa no existe.");
        return (Str(r, "codigo"), Str(r, "estado"), Fecha(r, "fecha_cargo"));
    }

    private static void InsertarPago(SQLiteConnection con, SQLiteTransaction tx, int facturaId, TipoPago tipo, DateTime fecha,
                                     long importeCent, string referencia, int remesaId, string notas)
        => Ejecutar(con, tx, """
            INSERT INTO Pagos (factura_id, tipo, fecha, importe_cent, metodo, referencia, remesa_id, usuario_id, notas)
            VALUES (@f, @t, @fe, @i, @m, @r, @rem, @u, @n)
            """, ("@f", facturaId), ("@t", Codigo.De(tipo)), ("@fe", Fecha(fecha)), ("@i", importeCent),
            ("@m", Codigo.De(FormaPago.Domiciliacion)), ("@r", referencia), ("@rem", remesaId), ("@u", Usuario()),
            ("@n", notas));
}

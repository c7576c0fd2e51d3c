/*
 * Builds the fiscal and administrative reports of the reports window (VAT summary, issued-invoice
 * book, expense book, Modelo 347, collections by payment method, debt ageing, income by activity,
 * member sign-ups and leavings) as plain Informe values, like InformesService does for the
 * listings. Only issued invoices count (drafts have no fiscal life and cancelled ones are left
 * out), dated by their issue date; expenses by their own date. The optional series filter applies
 * to invoices only, so with a series chosen the expense side is left out where it would mix in.
 * Amounts are read in cents and turned into euros through Sql.DeCent; dates are compared as the
 * first ten characters of the stored text. Only queries: nothing is written.
 */
using System.Data.SQLite;
using System.Globalization;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Models;

namespace Zalvolin.Services;

/// <summary>
/// Informes fiscales y de gestión que alimenta la facturación: IVA, libros registro, 347,
/// cobros, deuda, ingresos por actividad y altas y bajas. Solo consulta.
/// </summary>
public static class InformesFiscalesService
{
    private static readonly CultureInfo Es = new("es-ES");

    /// <summary>Importe anual con un tercero a partir del cual se declara en el 347 (IVA incluido).</summary>
    public const decimal Umbral347 = 3005.06m;

    /// <summary>Cobros en efectivo de un cliente en el año a partir de los cuales el 347 los detalla.</summary>
    public const decimal UmbralEfectivo347 = 6000m;

    // -------------------------------------------------------------- helpers

    private static string F(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static object Serie(int? serieId) => serieId is int s ? s : DBNull.Value;

    /// <summary>Ejecuta una consulta con el periodo (@d, @h) y la serie (@s) y entrega cada fila.</summary>
    private static void Leer(string sql, Action<SQLiteCommand> parametros, Action<SQLiteDataReader> fila)
    {
        using var db = Db.Abrir();
        using var cmd = Sql.Cmd(db, sql);
        parametros(cmd);
        using var r = cmd.ExecuteReader();
        while (r.Read()) fila(r);
    }

    private static void Periodo(SQLiteCommand cmd, PeriodoFiscal periodo, int? serieId)
    {
        cmd.Parameters.AddWithValue("@d", F(periodo.Desde));
        cmd.Parameters.AddWithValue("@h", F(periodo.Hasta));
        cmd.Parameters.AddWithValue("@s", Serie(serieId));
    }

    /// <summary>Texto de los filtros: el periodo y, si se eligió, la serie.</summary>
    private static string Filtros(string periodo, int? serieId)
    {
        if (serieId is null) return periodo + " · Todas las series";
        using var db = Db.Abrir();
        var serie = Sql.Escalar(db, null, "SELECT codigo || ' · ' || COALESCE(descripcion,'') FROM Series WHERE id=@i",
            ("@i", serieId.Value)) as string;
        return periodo + " · Serie " + (serie ?? serieId.Value.ToString(CultureInfo.InvariantCulture)).Trim(' ', '·');
    }

    private static string Persona(string? apellidos, string? nombre, string? respaldo)
    {
        var n = ((apellidos ?? "") + ", " + (nombre ?? "")).Trim(' ', ',');
        return n.Length > 0 ? n : (string.IsNullOrWhiteSpace(respaldo) ? "(sin cliente)" : respaldo!.Trim());
    }

    private static string Pct(decimal tipo) => tipo.ToString("0.##", Es) + " %";

    private static string TextoFormaPago(string? metodo) => Codigo.A(metodo, FormaPago.Efectivo) switch
    {
        FormaPago.Domiciliacion => "Domiciliación",
        FormaPago.Tarjeta => "Tarjeta",
        FormaPago.Transferencia => "Transferencia",
        FormaPago.Cheque => "Cheque",
        FormaPago.Financiado => "Financiado",
        FormaPago.Paypal => "PayPal",
        FormaPago.Otro => "Otro",
        _ => "Efectivo",
    };

    // SQL común: facturas emitidas del periodo y de la serie.
    private const string FacturasDelPeriodo =
        "f.estado = 'emitida' AND substr(f.fecha_expedicion,1,10) BETWEEN @d AND @h AND (@s IS NULL OR f.serie_id = @s)";

    // ------------------------------------------------------------ IVA

    /// <summary>
    /// IVA del periodo: lo devengado por tipo (o causa de exención) en las facturas emitidas,
    /// aparte las rectificativas, y lo soportado en los gastos. Las facturas sin desglose de
    /// impuestos (importadas) entran con los totales de su cabecera.
    /// </summary>
    public static ResumenIva CalcularResumenIva(PeriodoFiscal periodo, int? serieId)
    {
        var res = new ResumenIva
        {
            Periodo = periodo,
            Serie = serieId?.ToString(CultureInfo.InvariantCulture),
            // Los gastos no llevan serie: con una serie elegida el soportado no tiene a qué imputarse.
            IncluyeSoportado = serieId is null,
        };

        Leer(@"SELECT CASE WHEN f.tipo LIKE 'R%' THEN 1 ELSE 0 END AS rect, i.tipo_iva, i.causa_exencion,
                      SUM(i.base_cent) AS base, SUM(i.cuota_cent) AS cuota, COUNT(DISTINCT f.id) AS n
               FROM Factura_Impuestos i JOIN Facturas f ON f.id = i.factura_id
               WHERE " + FacturasDelPeriodo + @"
               GROUP BY rect, i.tipo_iva, i.causa_exencion
               ORDER BY rect, i.tipo_iva DESC, i.causa_exencion",
            cmd => Periodo(cmd, periodo, serieId),
            r => (Sql.Int(r, "rect") == 1 ? res.Rectificativas : res.Repercutido).Add(new LineaIva
            {
                TipoIva = Sql.Dec(r, "tipo_iva"), CausaExencion = Sql.Str(r, "causa_exencion") ?? "",
                Base = Sql.DeCent(r, "base"), Cuota = Sql.DeCent(r, "cuota"), Documentos = Sql.Int(r, "n"),
            }));

        // Sin filas de impuestos: la cabecera es todo lo que hay.
        Leer(@"SELECT CASE WHEN f.tipo LIKE 'R%' THEN 1 ELSE 0 END AS rect,
                      SUM(f.base_imponible_cent) AS base, SUM(f.cuota_iva_cent) AS cuota, COUNT(*) AS n
               FROM Facturas f
               WHERE " + FacturasDelPeriodo + @"
                 AND NOT EXISTS (SELECT 1 FROM Factura_Impuestos i WHERE i.factura_id = f.id)
               GROUP BY rect",
            cmd => Periodo(cmd, periodo, serieId),
            r => (Sql.Int(r, "rect") == 1 ? res.Rectificativas : res.Repercutido).Add(new LineaIva
            {
                SinDesglose = true, Base = Sql.DeCent(r, "base"), Cuota = Sql.DeCent(r, "cuota"), Documentos = Sql.Int(r, "n"),
            }));

        if (res.IncluyeSoportado)
        {
            Leer(@"SELECT tipo_iva, SUM(base_cent) AS base, SUM(cuota_iva_cent) AS cuota, COUNT(*) AS n,
                          SUM(CASE WHEN COALESCE(TRIM(proveedor_nif),'') = '' THEN 1 ELSE 0 END) AS sin_nif
                   FROM Gastos WHERE substr(fecha,1,10) BETWEEN @d AND @h
                   GROUP BY tipo_iva ORDER BY tipo_iva DESC",
                cmd => Periodo(cmd, periodo, null),
                r =>
                {
                    res.Soportado.Add(new LineaIva
                    {
                        TipoIva = Sql.Dec(r, "tipo_iva"), Base = Sql.DeCent(r, "base"),
                        Cuota = Sql.DeCent(r, "cuota"), Documentos = Sql.Int(r, "n"),
                    });
                    res.GastosSinNif += Sql.Int(r, "sin_nif");
                });
        }
        return res;
    }

    /// <summary>Resumen de IVA del trimestre o del año (la base de los modelos 303 y 390).</summary>
    public static Informe ResumenIva(PeriodoFiscal periodo, int? serieId)
    {
        var iva = CalcularResumenIva(periodo, serieId);
        var inf = new Informe { Titulo = "Resumen de IVA " + periodo.Texto, Filtros = Filtros(periodo.Texto, serieId) };
        inf.Columnas.AddRange(new[]
        {
            new InformeColumna("Concepto", false, 3f), new InformeColumna("Documentos", true, 0.8f),
            new InformeColumna("Base imponible", true, 1.2f), new InformeColumna("Cuota IVA", true, 1.2f),
        });

        void Lineas(IEnumerable<LineaIva> lineas)
        {
            foreach (var l in lineas) inf.Filas.Add(new object[] { "   " + l.Descripcion, l.Documentos, l.Base, l.Cuota });
        }

        inf.AgregarDestacada("IVA devengado: facturas emitidas", null!, null!, null!);
        Lineas(iva.Repercutido);
        if (iva.Repercutido.Count == 0) inf.Filas.Add(new object[] { "   Sin facturas emitidas en el periodo", null!, null!, null! });
        if (iva.Rectificativas.Count > 0)
        {
            inf.AgregarDestacada("IVA devengado: rectificativas", null!, null!, null!);
            Lineas(iva.Rectificativas);
        }
        inf.AgregarDestacada("Total devengado", null!, iva.BaseDevengada, iva.CuotaDevengada);
        if (iva.BaseExenta != 0) inf.Filas.Add(new object[] { "   de ella, base exenta o al 0 %", null!, iva.BaseExenta, null! });

        if (iva.IncluyeSoportado)
        {
            inf.AgregarDestacada("IVA soportado: gastos", null!, null!, null!);
            Lineas(iva.Soportado);
            if (iva.Soportado.Count == 0) inf.Filas.Add(new object[] { "   Sin gastos en el periodo", null!, null!, null! });
            inf.AgregarDestacada("Total deducible", null!, iva.BaseDeducible, iva.CuotaDeducible);
        }

        inf.Totales = new object[] { iva.Resultado >= 0 ? "RESULTADO: a ingresar" : "RESULTADO: a compensar o devolver", null!, null!, iva.Resultado };
        if (!iva.IncluyeSoportado)
            inf.Notas.Add("Con una serie elegida no entran los gastos: el resultado es solo el IVA devengado de esa serie.");
        if (iva.GastosSinNif > 0)
            inf.Notas.Add($"{iva.GastosSinNif} gasto(s) sin NIF del proveedor: su IVA solo es deducible con factura completa.");
        if (iva.Repercutido.Concat(iva.Rectificativas).Any(l => l.SinDesglose))
            inf.Notas.Add("Las facturas sin desglose de IVA (importadas) entran con los totales de su cabecera.");
        return inf;
    }

    // ------------------------------------------------------------ libros registro

    /// <summary>
    /// Libro registro de facturas expedidas: una fila por factura y tipo de IVA, en orden de
    /// expedición. El total de la factura va solo en su primera fila.
    /// </summary>
    public static Informe LibroFacturasExpedidas(PeriodoFiscal periodo, int? serieId)
    {
        var inf = new Informe { Titulo = "Libro de facturas expedidas " + periodo.Texto, Filtros = Filtros(periodo.Texto, serieId) };
        inf.Columnas.AddRange(new[]
        {
            new InformeColumna("Fecha", false, 0.9f), new InformeColumna("F. operación", false, 0.9f),
            new InformeColumna("Número", false, 1.3f), new InformeColumna("Tipo", false, 0.5f),
            new InformeColumna("Cliente", false, 2.4f), new InformeColumna("NIF", false, 1f),
            new InformeColumna("Base", true, 1f), new InformeColumna("IVA %", true, 0.6f),
            new InformeColumna("Cuota", true, 1f), new InformeColumna("Total", true, 1f),
            new InformeColumna("Exención", false, 0.7f),
        });

        decimal base_ = 0, cuota = 0, total = 0;
        int facturas = 0, ultima = 0;
        Leer(@"SELECT f.id, f.fecha_expedicion, f.fecha_operacion, f.numero_completo, f.tipo, f.cliente_nombre, f.cliente_nif,
                      f.base_imponible_cent, f.cuota_iva_cent, f.total_cent,
                      i.id AS imp_id, i.tipo_iva, i.causa_exencion, i.base_cent AS imp_base, i.cuota_cent AS imp_cuota
               FROM Facturas f LEFT JOIN Factura_Impuestos i ON i.factura_id = f.id
               WHERE " + FacturasDelPeriodo + @"
               ORDER BY f.fecha_expedicion, f.serie_id, f.numero, f.id, i.tipo_iva DESC",
            cmd => Periodo(cmd, periodo, serieId),
            r =>
            {
                int id = Sql.Int(r, "id");
                bool primera = id != ultima;
                ultima = id;
                bool desglose = Sql.IntN(r, "imp_id") is not null;
                decimal b = desglose ? Sql.DeCent(r, "imp_base") : Sql.DeCent(r, "base_imponible_cent");
                decimal c = desglose ? Sql.DeCent(r, "imp_cuota") : Sql.DeCent(r, "cuota_iva_cent");
                base_ += b; cuota += c;
                decimal? t = null;
                if (primera) { facturas++; t = Sql.DeCent(r, "total_cent"); total += t.Value; }
                DateTime? expedicion = Fecha(r, "fecha_expedicion"), operacion = Fecha(r, "fecha_operacion");
                string tipo = Sql.Str(r, "tipo") ?? "";
                var fila = new object[]
                {
                    expedicion!, operacion == expedicion ? null! : operacion!, Sql.Str(r, "numero_completo"), tipo,
                    Sql.Str(r, "cliente_nombre"), Sql.Str(r, "cliente_nif"), b,
                    desglose ? Pct(Sql.Dec(r, "tipo_iva")) : null!, c, t!, desglose ? Sql.Str(r, "causa_exencion") : null!,
                };
                // Las rectificativas se resaltan: restan y conviene verlas.
                if (tipo.StartsWith("R", StringComparison.Ordinal)) inf.AgregarDestacada(fila); else inf.Filas.Add(fila);
            });

        inf.Totales = new object[] { $"TOTAL ({facturas} facturas)", null!, null!, null!, null!, null!, base_, null!, cuota, total, null! };
        int anuladas = ContarAnuladas(periodo, serieId);
        if (anuladas > 0) inf.Notas.Add($"{anuladas} factura(s) anulada(s) del periodo no figuran en el libro.");
        if (inf.FilasDestacadas.Count > 0) inf.Notas.Add("Las rectificativas van resaltadas; sus importes restan.");
        return inf;
    }

    private static int ContarAnuladas(PeriodoFiscal periodo, int? serieId)
    {
        int n = 0;
        Leer("SELECT COUNT(*) AS n FROM Facturas f WHERE " + FacturasDelPeriodo.Replace("f.estado = 'emitida'", "f.estado = 'anulada'"),
            cmd => Periodo(cmd, periodo, serieId), r => n = Sql.Int(r, "n"));
        return n;
    }

    private static DateTime? Fecha(SQLiteDataReader r, string col)
    {
        try { return Sql.FechaN(r, col)?.Date; }
        catch (FormatException) { return null; }
    }

    /// <summary>Libro registro de facturas recibidas: los gastos del periodo en orden de fecha.</summary>
    public static Informe LibroGastos(PeriodoFiscal periodo)
    {
        var inf = new Informe { Titulo = "Libro de gastos " + periodo.Texto, Filtros = periodo.Texto };
        inf.Columnas.AddRange(new[]
        {
            new InformeColumna("Fecha", false, 0.9f), new InformeColumna("Proveedor", false, 2f),
            new InformeColumna("NIF", false, 1f), new InformeColumna("Nº factura", false, 1f),
            new InformeColumna("Concepto", false, 2f), new InformeColumna("Categoría", false, 1.1f),
            new InformeColumna("Base", true, 1f), new InformeColumna("IVA %", true, 0.6f),
            new InformeColumna("Cuota", true, 1f), new InformeColumna("Total", true, 1f),
            new InformeColumna("Pagado", false, 0.6f),
        });

        decimal base_ = 0, cuota = 0, total = 0, pendiente = 0;
        int sinNif = 0;
        Leer(@"SELECT fecha, proveedor, proveedor_nif, numero_factura, concepto, categoria, base_cent, tipo_iva,
                      cuota_iva_cent, total_cent, pagado
               FROM Gastos WHERE substr(fecha,1,10) BETWEEN @d AND @h ORDER BY fecha, id",
            cmd => Periodo(cmd, periodo, null),
            r =>
            {
                decimal b = Sql.DeCent(r, "base_cent"), c = Sql.DeCent(r, "cuota_iva_cent"), t = Sql.DeCent(r, "total_cent");
                bool pagado = Sql.Int(r, "pagado") != 0;
                base_ += b; cuota += c; total += t;
                if (!pagado) pendiente += t;
                string nif = Sql.Str(r, "proveedor_nif");
                if (string.IsNullOrWhiteSpace(nif)) sinNif++;
                inf.Filas.Add(new object[]
                {
                    Fecha(r, "fecha")!, Sql.Str(r, "proveedor"), nif, Sql.Str(r, "numero_factura"), Sql.Str(r, "concepto"),
                    Sql.Str(r, "categoria"), b, Pct(Sql.Dec(r, "tipo_iva")), c, t, pagado ? "Sí" : "No",
                });
            });

        inf.Totales = new object[] { $"TOTAL ({inf.Filas.Count} gastos)", null!, null!, null!, null!, null!, base_, null!, cuota, total, null! };
        if (sinNif > 0) inf.Notas.Add($"{sinNif} gasto(s) sin NIF del proveedor.");
        if (pendiente != 0) inf.Notas.Add("Pendiente de pago: " + Informe.Texto(pendiente) + " €.");
        return inf;
    }

    // ------------------------------------------------------------ modelo 347

    /// <summary>
    /// Modelo 347: terceros con los que el año suma más de 3.005,06 € (IVA incluido), por
    /// trimestre. Clave B, ventas a clientes (facturas emitidas, por NIF del destinatario); clave
    /// A, compras a proveedores (gastos, por NIF), solo sin serie elegida. Se detallan los cobros
    /// en efectivo de cada cliente.
    /// </summary>
    public static Informe Modelo347(int anio, int? serieId)
    {
        var periodo = PeriodoFiscal.Anual(anio);
        var inf = new Informe { Titulo = "Modelo 347 " + anio, Filtros = Filtros(periodo.Texto, serieId) };
        inf.Columnas.AddRange(new[]
        {
            new InformeColumna("Clave", false, 0.5f), new InformeColumna("NIF", false, 1f),
            new InformeColumna("Nombre", false, 2.6f), new InformeColumna("1T", true, 1f),
            new InformeColumna("2T", true, 1f), new InformeColumna("3T", true, 1f),
            new InformeColumna("4T", true, 1f), new InformeColumna("Total", true, 1.1f),
            new InformeColumna("Efectivo", true, 1f),
        });

        // Se agrupa por el NIF normalizado, para que «12345678-Z» y «12345678Z» sean el mismo tercero.
        static string Clave(string? nif) => Nif.Normalizar(nif);
        var ventas = new Dictionary<string, Declarado347>();
        var compras = new Dictionary<string, Declarado347>();
        int sinNif = 0;
        decimal importeSinNif = 0;

        Leer(@"SELECT f.cliente_nif AS nif, f.cliente_nombre AS nombre, f.cliente_id,
                      CAST(substr(f.fecha_expedicion,6,2) AS INTEGER) AS mes, f.total_cent
               FROM Facturas f WHERE " + FacturasDelPeriodo + " ORDER BY f.fecha_expedicion, f.id",
            cmd => Periodo(cmd, periodo, serieId),
            r =>
            {
                var nif = Clave(Sql.Str(r, "nif"));
                decimal total = Sql.DeCent(r, "total_cent");
                if (nif.Length == 0) { sinNif++; importeSinNif += total; return; }
                if (!ventas.TryGetValue(nif, out var d)) ventas[nif] = d = new Declarado347 { Nif = nif };
                // El nombre y el cliente, los de la factura más reciente.
                d.Nombre = Sql.Str(r, "nombre") ?? d.Nombre;
                d.ClienteId = Sql.IntN(r, "cliente_id") ?? d.ClienteId;
                int mes = Math.Max(1, Math.Min(12, Sql.Int(r, "mes")));
                d.Trimestres[(mes - 1) / 3] += total;
            });

        Leer(@"SELECT f.cliente_nif AS nif, SUM(CASE p.tipo WHEN 'cobro' THEN p.importe_cent ELSE -p.importe_cent END) AS c
               FROM Pagos p JOIN Facturas f ON f.id = p.factura_id
               WHERE p.metodo = 'efectivo' AND substr(p.fecha,1,10) BETWEEN @d AND @h
                 AND f.estado = 'emitida' AND (@s IS NULL OR f.serie_id = @s)
               GROUP BY f.cliente_nif",
            cmd => Periodo(cmd, periodo, serieId),
            r => { if (ventas.TryGetValue(Clave(Sql.Str(r, "nif")), out var d)) d.Efectivo += Sql.DeCent(r, "c"); });

        if (serieId is null)
            Leer(@"SELECT proveedor_nif AS nif, proveedor, CAST(substr(fecha,6,2) AS INTEGER) AS mes, total_cent
                   FROM Gastos WHERE substr(fecha,1,10) BETWEEN @d AND @h ORDER BY fecha, id",
                cmd => Periodo(cmd, periodo, null),
                r =>
                {
                    var nif = Clave(Sql.Str(r, "nif"));
                    if (nif.Length == 0) return;
                    if (!compras.TryGetValue(nif, out var d)) compras[nif] = d = new Declarado347 { Nif = nif };
                    d.Nombre = Sql.Str(r, "proveedor") ?? d.Nombre;
                    int mes = Math.Max(1, Math.Min(12, Sql.Int(r, "mes")));
                    d.Trimestres[(mes - 1) / 3] += Sql.DeCent(r, "total_cent");
                });

        decimal[] sumas = new decimal[6];
        void Declarar(string clave, IEnumerable<Declarado347> terceros)
        {
            foreach (var d in terceros.Where(d => Math.Abs(d.Total) > Umbral347 || d.Efectivo > UmbralEfectivo347)
                                      .OrderBy(d => d.Nombre, StringComparer.CurrentCultureIgnoreCase))
            {
                var fila = new object[] { clave, d.Nif, d.Nombre, d.Trimestres[0], d.Trimestres[1], d.Trimestres[2], d.Trimestres[3], d.Total,
                    clave == "B" ? d.Efectivo : null! };
                // Los cobros en efectivo por encima del umbral se declaran aparte: se resaltan.
                if (d.Efectivo > UmbralEfectivo347) inf.AgregarDestacada(fila); else inf.Filas.Add(fila);
                for (int t = 0; t < 4; t++) sumas[t] += d.Trimestres[t];
                sumas[4] += d.Total;
                if (clave == "B") sumas[5] += d.Efectivo;
            }
        }
        Declarar("B", ventas.Values);
        Declarar("A", compras.Values);

        inf.Totales = new object[] { $"TOTAL ({inf.Filas.Count} declarados)", null!, null!, sumas[0], sumas[1], sumas[2], sumas[3], sumas[4], sumas[5] };
        inf.Notas.Add($"Se declaran los terceros con más de {Informe.Texto(Umbral347)} € en el año, IVA incluido (B: ventas, A: compras).");
        if (sinNif > 0)
            inf.Notas.Add($"{sinNif} factura(s) sin NIF del destinatario ({Informe.Texto(importeSinNif)} €) no se pueden atribuir a ningún tercero.");
        if (serieId is not null) inf.Notas.Add("Con una serie elegida no entran las compras a proveedores.");
        if (inf.FilasDestacadas.Count > 0)
            inf.Notas.Add($"Resaltados: cobros en efectivo de más de {Informe.Texto(UmbralEfectivo347)} € en el año, que se declaran aparte.");
        return inf;
    }

    // ------------------------------------------------------------ cobros y deuda

    /// <summary>Cobros y devoluciones del periodo por forma de pago, por la fecha del pago.</summary>
    public static Informe CobrosPorFormaPago(PeriodoFiscal periodo, int? serieId)
    {
        var inf = new Informe { Titulo = "Cobros por forma de pago " + periodo.Texto, Filtros = Filtros(periodo.Texto, serieId) };
        inf.Columnas.AddRange(new[]
        {
            new InformeColumna("Forma de pago", false, 2f), new InformeColumna("Cobros", true, 0.7f),
            new InformeColumna("Cobrado", true, 1.1f), new InformeColumna("Devoluciones", true, 0.9f),
            new InformeColumna("Devuelto", true, 1.1f), new InformeColumna("Neto", true, 1.1f),
            new InformeColumna("% del neto", true, 0.8f),
        });

        var filas = new List<(string Forma, int Cobros, decimal Cobrado, int Devoluciones, decimal Devuelto)>();
        Leer(@"SELECT p.metodo,
                      SUM(CASE WHEN p.tipo = 'cobro' THEN 1 ELSE 0 END) AS n_cobros,
                      SUM(CASE WHEN p.tipo = 'cobro' THEN p.importe_cent ELSE 0 END) AS cobrado,
                      SUM(CASE WHEN p.tipo = 'cobro' THEN 0 ELSE 1 END) AS n_dev,
                      SUM(CASE WHEN p.tipo = 'cobro' THEN 0 ELSE p.importe_cent END) AS devuelto
               FROM Pagos p JOIN Facturas f ON f.id = p.factura_id
               WHERE substr(p.fecha,1,10) BETWEEN @d AND @h AND (@s IS NULL OR f.serie_id = @s)
               GROUP BY p.metodo",
            cmd => Periodo(cmd, periodo, serieId),
            r => filas.Add((TextoFormaPago(Sql.Str(r, "metodo")), Sql.Int(r, "n_cobros"), Sql.DeCent(r, "cobrado"),
                            Sql.Int(r, "n_dev"), Sql.DeCent(r, "devuelto"))));

        // Dos códigos que dan el mismo texto (mayúsculas distintas) se suman en una fila.
        var porForma = filas.GroupBy(f => f.Forma)
            .Select(g => (Forma: g.Key, Cobros: g.Sum(x => x.Cobros), Cobrado: g.Sum(x => x.Cobrado),
                          Devoluciones: g.Sum(x => x.Devoluciones), Devuelto: g.Sum(x => x.Devuelto)))
            .OrderByDescending(f => f.Cobrado - f.Devuelto).ToList();
        decimal neto = porForma.Sum(f => f.Cobrado - f.Devuelto);
        foreach (var f in porForma)
            inf.Filas.Add(new object[] { f.Forma, f.Cobros, f.Cobrado, f.Devoluciones, f.Devuelto, f.Cobrado - f.Devuelto,
                neto > 0 ? Math.Round((f.Cobrado - f.Devuelto) / neto * 100m, 1) : null! });

        inf.Totales = new object[] { "TOTAL", porForma.Sum(f => f.Cobros), porForma.Sum(f => f.Cobrado),
            porForma.Sum(f => f.Devoluciones), porForma.Sum(f => f.Devuelto), neto, neto > 0 ? 100m : null! };
        inf.Notas.Add("Por la fecha del cobro o de la devolución, sea cual sea la fecha de la factura.");
        return inf;
    }

    /// <summary>
    /// Deuda viva a una fecha por cliente, repartida por los días que lleva vencida (desde el
    /// vencimiento, o la fecha de la factura si no lo tiene). Lo pendiente se calcula con los
    /// cobros hechos hasta esa fecha.
    /// </summary>
    public static Informe AntiguedadDeuda(DateTime referencia, int? serieId)
    {
        var hoy = referencia.Date;
        var inf = new Informe { Titulo = "Antigüedad de la deuda", Filtros = Filtros("A " + Informe.Texto(hoy), serieId) };
        inf.Columnas.AddRange(new[]
        {
            new InformeColumna("Cliente", false, 2.6f), new InformeColumna("Facturas", true, 0.7f),
            new InformeColumna("Sin vencer", true, 1f), new InformeColumna("1-30 días", true, 1f),
            new InformeColumna("31-60 días", true, 1f), new InformeColumna("61-90 días", true, 1f),
            new InformeColumna("Más de 90", true, 1f), new InformeColumna("Total", true, 1.1f),
        });

        var clientes = new Dictionary<string, (string Nombre, int Facturas, decimal[] Tramos)>();
        // Lo pendiente de una rectificativa (un abono sin devolver) se descuenta de la factura que
        // rectifica, que es la que da el cliente, la serie y el vencimiento.
        Leer(@"SELECT o.cliente_id, o.cliente_nombre, c.apellidos, c.nombre,
                      COALESCE(o.fecha_vencimiento, o.fecha_expedicion) AS vence, SUM(x.pendiente) AS pendiente
               FROM (SELECT COALESCE(f.factura_rectificada_id, f.id) AS grupo,
                            f.total_cent - COALESCE((SELECT SUM(CASE p.tipo WHEN 'cobro' THEN p.importe_cent ELSE -p.importe_cent END)
                                                     FROM Pagos p WHERE p.factura_id = f.id AND substr(p.fecha,1,10) <= @ref), 0) AS pendiente
                     FROM Facturas f
                     WHERE f.estado = 'emitida' AND substr(f.fecha_expedicion,1,10) <= @ref) x
               JOIN Facturas o ON o.id = x.grupo
               LEFT JOIN Clientes c ON c.id = o.cliente_id
               WHERE (@s IS NULL OR o.serie_id = @s)
               GROUP BY x.grupo
               HAVING SUM(x.pendiente) > 0",
            cmd => { cmd.Parameters.AddWithValue("@ref", F(hoy)); cmd.Parameters.AddWithValue("@s", Serie(serieId)); },
            r =>
            {
                var nombre = Persona(Sql.Str(r, "apellidos"), Sql.Str(r, "nombre"), Sql.Str(r, "cliente_nombre"));
                // Por cliente; sin ficha, por el nombre escrito en la factura.
                var clave = Sql.IntN(r, "cliente_id") is int id ? "#" + id : "=" + nombre;
                if (!clientes.TryGetValue(clave, out var c)) c = (nombre, 0, new decimal[5]);
                int dias = (hoy - (Fecha(r, "vence") ?? hoy)).Days;
                int tramo = dias <= 0 ? 0 : dias <= 30 ? 1 : dias <= 60 ? 2 : dias <= 90 ? 3 : 4;
                c.Tramos[tramo] += Sql.DeCent(r, "pendiente");
                clientes[clave] = (c.Nombre, c.Facturas + 1, c.Tramos);
            });

        var totales = new decimal[5];
        int facturas = 0;
        foreach (var c in clientes.Values.OrderByDescending(c => c.Tramos.Sum()).ThenBy(c => c.Nombre, StringComparer.CurrentCultureIgnoreCase))
        {
            var fila = new object[] { c.Nombre, c.Facturas, c.Tramos[0], c.Tramos[1], c.Tramos[2], c.Tramos[3], c.Tramos[4], c.Tramos.Sum() };
            // Lo que pasa de 90 días se resalta.
            if (c.Tramos[4] > 0) inf.AgregarDestacada(fila); else inf.Filas.Add(fila);
            for (int i = 0; i < 5; i++) totales[i] += c.Tramos[i];
            facturas += c.Facturas;
        }
        inf.Totales = new object[] { $"TOTAL ({clientes.Count} clientes)", facturas, totales[0], totales[1], totales[2], totales[3], totales[4], totales.Sum() };
        inf.Notas.Add("Días desde el vencimiento de cada factura, o desde su fecha si no tiene vencimiento.");
        if (inf.FilasDestacadas.Count > 0) inf.Notas.Add("Resaltados: clientes con deuda de más de 90 días.");
        return inf;
    }

    // ------------------------------------------------------------ gestión

    /// <summary>
    /// Ingresos del periodo por actividad (la de la línea, la de su matrícula o la de su bono); lo
    /// que no es de ninguna actividad, por clase de línea.
    /// </summary>
    public static Informe IngresosPorActividad(PeriodoFiscal periodo, int? serieId)
    {
        var inf = new Informe { Titulo = "Ingresos por actividad " + periodo.Texto, Filtros = Filtros(periodo.Texto, serieId) };
        inf.Columnas.AddRange(new[]
        {
            new InformeColumna("Actividad o concepto", false, 2.6f), new InformeColumna("Líneas", true, 0.7f),
            new InformeColumna("Base", true, 1.1f), new InformeColumna("IVA", true, 1f),
            new InformeColumna("Total", true, 1.1f), new InformeColumna("% de la base", true, 0.8f),
        });

        var grupos = new Dictionary<string, (bool Actividad, int Lineas, decimal Base, decimal Iva, decimal Total)>();
        Leer(@"SELECT a.nombre AS actividad, l.tipo, COUNT(*) AS n, SUM(l.base_cent) AS base,
                      SUM(l.cuota_iva_cent) AS cuota, SUM(l.total_cent) AS total
               FROM Factura_Lineas l JOIN Facturas f ON f.id = l.factura_id
               LEFT JOIN Matriculas m ON m.id = l.matricula_id
               LEFT JOIN Bonos b ON b.id = l.bono_id
               LEFT JOIN Actividades a ON a.id = COALESCE(l.actividad_id, m.actividad_id, b.actividad_id)
               WHERE " + FacturasDelPeriodo + @"
               GROUP BY a.id, CASE WHEN a.id IS NULL THEN l.tipo END",
            cmd => Periodo(cmd, periodo, serieId),
            r =>
            {
                var actividad = Sql.Str(r, "actividad");
                bool esActividad = !string.IsNullOrWhiteSpace(actividad);
                var clave = esActividad ? actividad!.Trim() : Sql.Str(r, "tipo") switch
                {
                    "producto" => "Productos (sin actividad)",
                    "bono" => "Bonos (sin actividad)",
                    "cuota" or "matricula" => "Cuotas y matrículas (sin actividad)",
                    _ => "Otros conceptos",
                };
                grupos.TryGetValue(clave, out var g);
                grupos[clave] = (esActividad, g.Lineas + Sql.Int(r, "n"), g.Base + Sql.DeCent(r, "base"),
                                 g.Iva + Sql.DeCent(r, "cuota"), g.Total + Sql.DeCent(r, "total"));
            });

        decimal baseTotal = grupos.Values.Sum(g => g.Base);
        // Primero las actividades, de más a menos; después lo que no es de ninguna.
        foreach (var kv in grupos.OrderByDescending(kv => kv.Value.Actividad).ThenByDescending(kv => kv.Value.Base)
                                 .ThenBy(kv => kv.Key, StringComparer.CurrentCultureIgnoreCase))
            inf.Filas.Add(new object[] { kv.Key, kv.Value.Lineas, kv.Value.Base, kv.Value.Iva, kv.Value.Total,
                baseTotal > 0 ? Math.Round(kv.Value.Base / baseTotal * 100m, 1) : null! });

        inf.Totales = new object[] { "TOTAL", grupos.Values.Sum(g => g.Lineas), baseTotal, grupos.Values.Sum(g => g.Iva),
            grupos.Values.Sum(g => g.Total), baseTotal > 0 ? 100m : null! };
        inf.Notas.Add("Líneas de las facturas emitidas en el periodo; las rectificativas restan.");
        return inf;
    }

    /// <summary>
    /// Altas y bajas de socios mes a mes (por la fecha de alta y la de baja de la ficha) y los
    /// socios en activo al cierre de cada mes.
    /// </summary>
    public static Informe AltasYBajas(PeriodoFiscal periodo)
    {
        var inf = new Informe { Titulo = "Altas y bajas de socios " + periodo.Texto, Filtros = periodo.Texto };
        inf.Columnas.AddRange(new[]
        {
            new InformeColumna("Mes", false, 1.6f), new InformeColumna("Altas", true, 0.8f),
            new InformeColumna("Bajas", true, 0.8f), new InformeColumna("Saldo", true, 0.8f),
            new InformeColumna("Activos al cierre", true, 1.1f),
        });

        // Fechas de alta y baja de todas las fichas; las cuentas se hacen aquí, mes a mes.
        var fichas = new List<(DateTime? Alta, DateTime? Baja, bool Activo)>();
        Leer("SELECT fecha_alta, fecha_baja, activo FROM Clientes", _ => { },
            r => fichas.Add((Fecha(r, "fecha_alta"), Fecha(r, "fecha_baja"), Sql.Int(r, "activo") != 0)));

        // En activo al cierre: dado de alta para entonces y sin baja hasta entonces. Una ficha
        // inactiva sin fecha de baja no se sabe cuándo se fue: no cuenta.
        int Activos(DateTime cierre) => fichas.Count(f => (f.Alta is null || f.Alta <= cierre)
            && (f.Baja is DateTime b ? b > cierre : f.Activo));

        int altas = 0, bajas = 0;
        foreach (var mes in periodo.Meses())
        {
            var fin = mes.AddMonths(1).AddDays(-1);
            int a = fichas.Count(f => f.Alta is DateTime d && d >= mes && d <= fin);
            int b = fichas.Count(f => f.Baja is DateTime d && d >= mes && d <= fin);
            altas += a; bajas += b;
            inf.Filas.Add(new object[] { Es.TextInfo.ToTitleCase(mes.ToString("MMMM yyyy", Es)), a, b, a - b, Activos(fin) });
        }
        inf.Totales = new object[] { "TOTAL", altas, bajas, altas - bajas, Activos(periodo.Hasta) };
        int sinAlta = fichas.Count(f => f.Alta is null);
        if (sinAlta > 0) inf.Notas.Add($"{sinAlta} ficha(s) sin fecha de alta cuentan como activas desde siempre.");
        return inf;
    }
}

/*
 * Unit tests for in-memory helpers: invoice totals and line validation in CalculadoraFactura,
 * amount parsing and change in CalculoCambio, the SecretoProtegido round trip, Code128 module
 * counts, and the Sql conversion helpers. None of these tests uses a database. The reader-based
 * Sql helpers read from a DataTable built in the test.
 */
using System.Data;
using System.Linq;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Models;

namespace Zalvolin.Tests;

/// <summary>Reglas de las piezas comunes: importes, IVA, cambio, secretos, códigos de barras, SQL.</summary>
public class ReglasTests
{
    [Fact]
    public void CalculadoraFactura_agrupa_el_iva_por_tipo_y_causa_y_cuadra_la_cabecera()
    {
        var f = new Factura();
        f.Lineas.Add(new FacturaLinea { Concepto = "Cuota", Cantidad = 2, PrecioUnitario = 10m, TipoIva = 21m });
        f.Lineas.Add(new FacturaLinea { Concepto = "Libro", Cantidad = 1, PrecioUnitario = 5m, TipoIva = 10m });
        // A 10 % discount on 33.33 gives 29.997. The assertion below expects a base of 30.00, and
        // 21 % of that gives a tax of 6.30.
        f.Lineas.Add(new FacturaLinea { Concepto = "Clase", Cantidad = 1, PrecioUnitario = 33.33m, DescuentoPct = 10m, TipoIva = 21m });
        f.Lineas.Add(new FacturaLinea { Concepto = "Curso", Cantidad = 1, PrecioUnitario = 40m, TipoIva = 0m, CausaExencion = "E1" });

        CalculadoraFactura.Calcular(f);

        Assert.Equal(30.00m, f.Lineas[2].Base);          // 33,33 × 0,9 = 29,997 → 30,00
        Assert.Equal(6.30m, f.Lineas[2].CuotaIva);
        // The two 21 % lines must merge into one group, which leaves three groups, with 21 %
        // first.
        Assert.Equal(new[] { 21m, 10m, 0m }, f.Impuestos.Select(i => i.TipoIva));
        // The 21 % base is 2 × 10 + 30.00 = 50.00, and its tax is 4.20 + 6.30 = 10.50.
        Assert.Equal(50.00m, f.Impuestos[0].Base);
        Assert.Equal(10.50m, f.Impuestos[0].Cuota);
        Assert.Equal("E1", f.Impuestos[2].CausaExencion);
        // The base is 50 + 5 + 40 = 95.00 and the VAT is 10.50 + 0.50 + 0 = 11.00, so the total is
        // 106.00.
        Assert.Equal(95.00m, f.BaseImponible);
        Assert.Equal(11.00m, f.CuotaIva);
        Assert.Equal(106.00m, f.Total);
    }

    [Fact]
    public void CalculadoraFactura_rechaza_lineas_mal_formadas()
    {
        // A negative quantity passes validation with no errors. An empty concept, a zero quantity,
        // a discount over 100, an exemption cause with a non-zero rate and the cause "E9" each
        // give at least one error.
        Assert.Empty(CalculadoraFactura.Validar(new FacturaLinea { Concepto = "Abono", Cantidad = -1, PrecioUnitario = 10m, TipoIva = 21m }));
        Assert.NotEmpty(CalculadoraFactura.Validar(new FacturaLinea { Concepto = "", Cantidad = 1 }));
        Assert.NotEmpty(CalculadoraFactura.Validar(new FacturaLinea { Concepto = "X", Cantidad = 0 }));
        Assert.NotEmpty(CalculadoraFactura.Validar(new FacturaLinea { Concepto = "X", Cantidad = 1, DescuentoPct = 120m }));
        Assert.NotEmpty(CalculadoraFactura.Validar(new FacturaLinea { Concepto = "X", Cantidad = 1, TipoIva = 21m, CausaExencion = "E1" }));
        Assert.NotEmpty(CalculadoraFactura.Validar(new FacturaLinea { Concepto = "X", Cantidad = 1, CausaExencion = "E9" }));
    }

    [Fact]
    public void CalculoCambio_lee_importes_y_da_cambio_o_lo_que_falta()
    {
        Assert.True(CalculoCambio.TryLeerImporte("1.234,56 €", out var a));
        Assert.Equal(1234.56m, a);
        Assert.True(CalculoCambio.TryLeerImporte("20.50", out var b));
        Assert.Equal(20.50m, b);
        // Empty text counts as a successful read with a null amount. A negative amount or
        // non-numeric text fails.
        Assert.True(CalculoCambio.TryLeerImporte("", out var justo));
        Assert.Null(justo);
        Assert.False(CalculoCambio.TryLeerImporte("-5", out _));
        Assert.False(CalculoCambio.TryLeerImporte("abc", out _));

        // SumarBillete(null, 20) starts the paid amount at 20, so the change is 20 − 18.50 = 1.50.
        var r = CalculoCambio.Calcular(18.50m, CalculoCambio.SumarBillete(null, 20m));
        Assert.Equal(1.50m, r.Cambio);
        Assert.True(r.Suficiente);
        // Paying 15 against 18.50 leaves 3.50 missing and marks the payment as not sufficient. A
        // null paid amount counts as sufficient.
        var f = CalculoCambio.Calcular(18.50m, 15m);
        Assert.Equal(3.50m, f.Falta);
        Assert.False(f.Suficiente);
        Assert.True(CalculoCambio.Calcular(18.50m, null).Suficiente);
    }

    [Fact]
    public void SecretoProtegido_ida_y_vuelta_sin_proteger_dos_veces()
    {
        string p = SecretoProtegido.Proteger("token-123");
        Assert.NotEqual("token-123", p);
        // Protecting an already protected value returns it unchanged. Desproteger returns
        // unprotected text as it is, and a null input gives null.
        Assert.Equal(p, SecretoProtegido.Proteger(p));
        Assert.Equal("token-123", SecretoProtegido.Desproteger(p));
        Assert.Equal("texto plano", SecretoProtegido.Desproteger("texto plano"));
        Assert.Null(SecretoProtegido.Proteger(null));
    }

    [Fact]
    public void Code128_usa_el_juego_c_para_digitos_y_suma_sus_modulos()
    {
        // Both inputs give 5 symbols of 11 modules (start, three symbols, check) plus 13 for the
        // stop pattern. The digits pack into three set C pairs, so they cost the same as three set
        // B letters.
        Assert.Equal(5 * 11 + 13, Code128.TotalModulos("123456"));   // inicio C, 3 pares, control
        Assert.Equal(5 * 11 + 13, Code128.TotalModulos("ABC"));      // inicio B, 3 letras, control
        Assert.Equal(Code128.TotalModulos("Socio 42"), Code128.Anchos("Socio 42").Sum());
        // Here the text has no usable character, so the result is the second argument.
        Assert.Equal("42", Code128.Sanear("\u0001ñ", "42"));
    }

    [Fact]
    public void Sql_convierte_centimos_fechas_y_nulos()
    {
        // The cents value rounds half away from zero: 1234.5 becomes 1235, and −1234.5 becomes
        // −1235.
        Assert.Equal(1235L, Sql.Cent(12.345m));
        Assert.Equal(-1235L, Sql.Cent(-12.345m));
        // The time of day is dropped and the date is written as yyyy-MM-dd. A null date becomes
        // DBNull.Value.
        Assert.Equal("2026-03-01", Sql.Fecha(new DateTime(2026, 3, 1, 17, 5, 0)));
        Assert.Equal(DBNull.Value, Sql.Fecha((DateTime?)null));
        Assert.Equal(DBNull.Value, Sql.Nulo(null));

        // The DataTable provides an IDataReader, so the reader overloads can be tested without a
        // connection.
        var t = new DataTable();
        t.Columns.Add("cent", typeof(long));
        t.Columns.Add("f", typeof(string));
        t.Columns.Add("n", typeof(long));
        t.Rows.Add(1999L, "2026-03-01 08:30:00", DBNull.Value);
        using var r = t.CreateDataReader();
        r.Read();
        // 1999 stored cents read back as 19.99.
        Assert.Equal(19.99m, Sql.DeCent(r, "cent"));
        Assert.Equal(new DateTime(2026, 3, 1, 8, 30, 0), Sql.Fecha(r, "f"));
        // On a DBNull column, IntN gives null, Int gives 0 and Str gives null.
        Assert.Null(Sql.IntN(r, "n"));
        Assert.Equal(0, Sql.Int(r, "n"));
        Assert.Null(Sql.Str(r, "n"));
    }
}

/*
 * Holds the VAT figures for one period. LineaIva is one line per rate or exemption cause.
 * ResumenIva groups issued, rectifying and incoming lines, and recomputes its totals and the
 * amount payable from them on every read.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zalvolin.Domain;
using Zalvolin.Models;

namespace Zalvolin.Services;

public sealed class LineaIva
{
    public decimal TipoIva { get; set; }
    public string CausaExencion { get; set; } = "";
    public bool SinDesglose { get; set; }
    public decimal Base { get; set; }
    public decimal Cuota { get; set; }
    public int Documentos { get; set; }

    public string Descripcion
    {
        get
        {
            // Checked in this order: no breakdown first, then any non-zero rate, which is
            // formatted in the Spanish culture so 10.5 reads «10,5 %»; zero-rate lines then use
            // the exemption cause, with its text when CausasExencion.Todas knows it.
            if (SinDesglose) return "Sin desglose de IVA (totales de cabecera)";
            if (TipoIva != 0) return TipoIva.ToString("0.##", CultureInfo.GetCultureInfo("es-ES")) + " %";
            if (string.IsNullOrWhiteSpace(CausaExencion)) return "0 % sin causa de exención indicada";
            return CausasExencion.Todas.TryGetValue(CausaExencion, out var d)
                ? $"Exenta {CausaExencion} · {d}"
                : $"Exenta {CausaExencion}";
        }
    }
}

public sealed class ResumenIva
{
    public PeriodoFiscal Periodo { get; set; }
    public string Serie { get; set; }
    public List<LineaIva> Repercutido { get; } = new();
    public List<LineaIva> Rectificativas { get; } = new();
    public List<LineaIva> Soportado { get; } = new();
    public bool IncluyeSoportado { get; set; }
    public int GastosSinNif { get; set; }

    /// <summary>
    /// Rectifying lines are added with whatever sign they carry, so they count towards the accrued
    /// totals alongside the issued invoices.
    /// </summary>
    private IEnumerable<LineaIva> Devengado => Repercutido.Concat(Rectificativas);

    public decimal BaseDevengada => Devengado.Sum(l => l.Base);
    public decimal CuotaDevengada => Devengado.Sum(l => l.Cuota);
    /// <summary>
    /// Only zero-rate lines with a breakdown count as exempt; header-only lines are left out even
    /// when their rate is zero.
    /// </summary>
    public decimal BaseExenta => Devengado.Where(l => !l.SinDesglose && l.TipoIva == 0).Sum(l => l.Base);
    public decimal BaseDeducible => Soportado.Sum(l => l.Base);
    public decimal CuotaDeducible => Soportado.Sum(l => l.Cuota);
    /// <summary>
    /// Accrued minus deductible tax: for example, 2,100 accrued and 630 deductible give 1,470, and
    /// the result goes negative when the deductible tax is larger.
    /// </summary>
    public decimal Resultado => CuotaDevengada - CuotaDeducible;
}

/// <summary>Importes declarados en el modelo 347 para un tercero, por trimestre.</summary>
public sealed class Declarado347
{
    public string Nif { get; set; }
    public string Nombre { get; set; }
    public decimal[] Trimestres { get; } = new decimal[4];
    /// <summary>
    /// Total is recomputed from the four quarter amounts on every read.
    /// </summary>
    public decimal Total => Trimestres.Sum();

    public int? ClienteId { get; set; }

    public decimal Efectivo { get; set; }
}

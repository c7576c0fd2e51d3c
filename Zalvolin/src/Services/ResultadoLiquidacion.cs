/*
 * Plain holder for a settlement run's result: an expense count, a total and a list of omitted
 * entries.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using Zalvolin.Infrastructure;

namespace Zalvolin.Services;

/// <summary>Resultado de generar liquidaciones.</summary>
public sealed class ResultadoLiquidacion
{
    public int Gastos { get; set; }
    public decimal Total { get; set; }
    public List<string> Omitidos { get; } = new();
}

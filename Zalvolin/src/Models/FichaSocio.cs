/*
 * A flat member summary for list views, combining identity, debt limit, account state, vouchers
 * and presence with text fields filled in beforehand. Only the two name properties are derived
 * here.
 */
using Zalvolin.Domain;

namespace Zalvolin.Models;

public class FichaSocio
{
    public int Id { get; set; }
    public string Codigo { get; set; }
    public string Nif { get; set; }
    public string Nombre { get; set; }
    public string Apellidos { get; set; }
    public bool Activo { get; set; }
    public bool TieneFoto { get; set; }
    public decimal? DeudaMaxima { get; set; }
    public decimal Deuda { get; set; }
    public EstadoCuentaSocio EstadoCuenta { get; set; }
    public int BonosActivos { get; set; }
    public int SesionesBono { get; set; }
    public bool Dentro { get; set; }
    public DateTime? UltimaEntrada { get; set; }

    public string EstadoTexto { get; set; }
    public string BonoTexto { get; set; }
    public string PresenciaTexto { get; set; }
    public string UltimaEntradaTexto { get; set; }
    public string ClaveBusqueda { get; set; }
    /// <summary>
    /// A null part interpolates as empty, and Trim drops the leftover space.
    /// </summary>
    public string NombreCompleto => $"{Nombre} {Apellidos}".Trim();
    /// <summary>
    /// The outer Trim strips a dangling comma. For example, Apellidos "García" with a null Nombre
    /// gives "García, ", which trims to "García".
    /// </summary>
    public string NombreListado =>
        string.IsNullOrWhiteSpace(Apellidos)
            ? (Nombre ?? "").Trim()
            : $"{Apellidos.Trim()}, {(Nombre ?? "").Trim()}".Trim(',', ' ');
}

/*
 * Holds the per-invoice results of emailing invoice PDFs, plus a batch tally that is recounted
 * from the items on every read.
 */
namespace Zalvolin.Services;

/// <summary>Resultado de enviar los PDF de facturas por correo.</summary>
public sealed class ResultadoEnvioFactura
{
    public int FacturaId { get; set; }
    public string Numero { get; set; } = "";
    public string Destinatario { get; set; } = "";
    public EstadoEnvioLote Estado { get; set; }
    public string Detalle { get; set; } = "";
}

/// <summary>Recuento de un envío por lotes.</summary>
public sealed class ResultadoLote
{
    public int Enviadas => Items.Count(i => i.Estado == EstadoEnvioLote.Enviada);
    public int Errores => Items.Count(i => i.Estado == EstadoEnvioLote.Error);
    /// <summary>
    /// Every state other than Enviada and Error counts as skipped, so the three totals always add
    /// up to Items.Count.
    /// </summary>
    public int Omitidas => Items.Count(i => i.Estado != EstadoEnvioLote.Enviada && i.Estado != EstadoEnvioLote.Error);
    public List<ResultadoEnvioFactura> Items { get; } = new();
}

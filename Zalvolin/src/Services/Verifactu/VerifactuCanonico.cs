/*
 * Client contract for posting an XML body to a tax-agency URL, and the kinds of result a call can
 * have.
 */
using System.Net.Sockets;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Zalvolin.Services.Verifactu;

public interface IClienteAeat : IDisposable
{
    Task<RespuestaHttpAeat> LlamarAsync(string url, XElement cuerpo, CancellationToken ct = default);
}

public enum TipoResultadoAeat { Respuesta, FalloServidor, RechazoEnvio, ErrorHttp, ErrorRed }

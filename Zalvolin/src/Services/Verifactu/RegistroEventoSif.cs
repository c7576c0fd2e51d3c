/*
 * Holds the data types shared by the signing and chain-checking code. These are the issuer and
 * system context read from configuration, one event record with its chain links and signature
 * state, and the summary of an integrity check over both chains.
 */
using System.Data.SQLite;
using System.Security.Cryptography;
using Zalvolin.Infrastructure;

namespace Zalvolin.Services.Verifactu;

/// <summary>
/// Contexto del obligado y del sistema necesario para calcular huellas y generar el XML.
/// </summary>
public sealed class ContextoSistema
{
    public string? NifEmisor { get; set; }
    public string? NombreEmisor { get; set; }
    public DatosSistemaInformatico Sistema { get; set; } = null!;

    /// <summary>True si no se trabaja en modo VERI*FACTU.</summary>
    public bool NoVerifactu { get; set; }

    public static ContextoSistema Actual()
    {
        // Configuration is read again on every call; a blank NIF becomes null, which makes the
        // signing service skip or refuse the run. The fiscal name is preferred, the trade name is
        // used when it is blank, and NoVerifactu is the inverse of EsModoVerifactu.
        var cfg = ConfigManager.Cargar();
        return new ContextoSistema
        {
            NifEmisor = string.IsNullOrWhiteSpace(cfg?.datosCentro?.nif) ? null : Zalvolin.Infrastructure.Iban.Limpiar(cfg.datosCentro.nif),
            NombreEmisor = string.IsNullOrWhiteSpace(cfg?.datosCentro?.nombre_fiscal)
                ? cfg?.datosCentro?.nombre_comercial : cfg.datosCentro.nombre_fiscal,
            Sistema = VerifactuOpciones.Sistema(cfg),
            NoVerifactu = !VerifactuOpciones.EsModoVerifactu(VerifactuOpciones.De(cfg)),
        };
    }
}

/// <summary>Un registro de evento de la cadena SIF.</summary>
public sealed class RegistroEventoSif
{
    public int Id { get; set; }
    public string NifEmisor { get; set; } = null!;
    public string NombreEmisor { get; set; } = null!;
    public string Tipo { get; set; } = null!;
    /// <summary>
    /// Parsed with its offset by EsDiferido to decide whether a signature was late; a value that
    /// cannot be parsed is never counted as late.
    /// </summary>
    public string FechaHoraHuso { get; set; } = null!;
    public string DatosPropios { get; set; } = null!;
    public string? OtrosDatos { get; set; }
    public string SistemaNif { get; set; } = null!;
    public string SistemaNombreRazon { get; set; } = null!;
    public string SistemaNombre { get; set; } = null!;
    public string SistemaId { get; set; } = null!;
    public string SistemaVersion { get; set; } = null!;
    public string NumeroInstalacion { get; set; } = null!;
    /// <summary>
    /// Nullable links to the previous event: its fingerprint, type and date.
    /// </summary>
    public string? HuellaAnterior { get; set; }
    public string? TipoAnterior { get; set; }
    public string? FechaAnterior { get; set; }
    public string Huella { get; set; } = null!;
    public string Cadena { get; set; } = null!;
    /// <summary>
    /// Holds 'pendiente' until FirmarEvento sets it to 'firmado' and stores XmlFirmado.
    /// </summary>
    public string FirmaEstado { get; set; } = null!;
    public string? XmlFirmado { get; set; }
}

/// <summary>Una anomalía detectada en la cadena.</summary>
public sealed class AnomaliaSif
{
    public string Tipo { get; set; } = null!;
    public string Detalle { get; set; } = null!;
    public int? RegistroId { get; set; }
    public int? EventoId { get; set; }
}

public sealed class ResultadoIntegridadSif
{
    public int RegistrosFacturacion { get; set; }
    public int RegistrosFirmados { get; set; }
    public int RegistrosPendientesFirma { get; set; }
    public List<AnomaliaSif> AnomaliasRegistros { get; } = new();
    public int RegistrosEvento { get; set; }
    public int EventosFirmados { get; set; }
    public int EventosPendientesFirma { get; set; }
    public List<AnomaliaSif> AnomaliasEventos { get; } = new();
    /// <summary>
    /// True only when neither anomaly list has an entry; pending signatures alone do not make it
    /// false.
    /// </summary>
    public bool Correcta => AnomaliasRegistros.Count == 0 && AnomaliasEventos.Count == 0;
}

/*
 * Holds the settings for one sending run and the tallies it reports. ParametrosEnvioVerifactu
 * chooses the service address from the Pruebas and Sello flags, ResultadoEnvioVerifactu counts the
 * calls and the record outcomes, and ResultadoRegistroAeat carries one record's state, code and
 * description.
 */
namespace Zalvolin.Services.Verifactu;

/// <summary>
/// Parámetros del envío: entorno, emisor, sistema informático y certificado con su contraseña cifrada.
/// </summary>
public sealed class ParametrosEnvioVerifactu
{
    public bool Activo { get; set; }
    public string? Motivo { get; set; }
    /// <summary>Pruebas por defecto: nadie manda nada a producción sin querer.</summary>
    public bool Pruebas { get; set; } = true;
    public bool Sello { get; set; }
    public string? NifEmisor { get; set; }
    public string? NombreEmisor { get; set; }
    public DatosSistemaInformatico? Sistema { get; set; }
    public string? CertificadoRuta { get; set; }
    public string? PasswordCifrada { get; set; }
    /// <summary>
    /// Computed on every read, so changing Pruebas or Sello changes the address at once.
    /// </summary>
    public string Url => VerifactuOpciones.UrlServicio(Pruebas, Sello);
    public string Entorno => Pruebas ? "pruebas" : "produccion";
}

/// <summary>Lo que queda del intento: cuántos registros se enviaron y con qué resultado.</summary>
public sealed class ResultadoEnvioVerifactu
{
    /// <summary>False: no se habla con AEAT y no se toca ningún registro (modo no activo, parámetros que falten…).</summary>
    public bool Ejecutado { get; set; }
    /// <summary>
    /// Explains the skip when Ejecutado is false.
    /// </summary>
    public string? MotivoOmitido { get; set; }
    public int Llamadas { get; set; }
    public int Correctos { get; set; }
    public int ConErrores { get; set; }
    public int Rechazados { get; set; }
    public int Pendientes { get; set; }
    public string? Error { get; set; }
    /// <summary>Cuándo conviene volver, según la última respuesta del servicio.</summary>
    public DateTime? ProximoEnvio { get; set; }
    /// <summary>
    /// Collects rejection messages; starts empty and has no setter.
    /// </summary>
    public List<string> MensajesRechazo { get; } = new();
}

/// <summary>El resultado de uno de los registros según la AEAT.</summary>
public sealed class ResultadoRegistroAeat
{
    public string? Estado { get; set; }
    public string? Codigo { get; set; }
    public string? Descripcion { get; set; }
}

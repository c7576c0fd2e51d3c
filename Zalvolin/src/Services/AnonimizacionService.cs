/*
 * Builds, for one client, a preview of the erasure of their personal data and, afterwards, holds
 * the counts it produced. PrevisionAnonimizacion carries the counts and flags gathered before the
 * operation, reports through Impedimento why erasure is blocked, and otherwise composes the
 * confirmation message in TextoConfirmacion. TextoConfirmacion never consults Impedimento, so the
 * caller decides which of the two to show. ResultadoAnonimizacion holds the separate tallies of
 * what was actually done.
 */
using System.Text;

namespace Zalvolin.Services;

public sealed class PrevisionAnonimizacion
{
    public int ClienteId { get; set; }
    public string Cliente { get; set; }
    /// <summary>
    /// Impedimento tests this flag before the drafts, so an already anonymised client reports that
    /// reason even when drafts remain.
    /// </summary>
    public bool YaAnonimizado { get; set; }
    public bool Activo { get; set; }
    /// <summary>
    /// Any count above zero blocks erasure; with 2 drafts the message reads "2 borrador(es)".
    /// </summary>
    public int Borradores { get; set; }
    public int FacturasEmitidas { get; set; }
    public decimal DeudaPendiente { get; set; }
    public int AdeudosRecientes { get; set; }
    public int Accesos { get; set; }
    public int Comunicaciones { get; set; }
    public int Documentos { get; set; }
    public int Cuentas { get; set; }
    public bool UsuarioMoodle { get; set; }

    /// <summary>Motivo por el que no se puede anonimizar, o null si se puede.</summary>
    public string? Impedimento => YaAnonimizado
        ? "El cliente ya está anonimizado."
        : Borradores > 0
            ? $"El cliente tiene {Borradores} borrador(es) de factura. Emítalos o bórrelos antes de anonimizarlo (Facturas › Borradores)."
            : null;

    /// <summary>
    /// The optional currency is used only to format the pending debt through
    /// OpcionesService.Formatear.
    /// </summary>
    public string TextoConfirmacion(string? moneda = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Se borrarán o anonimizarán los datos personales de {Cliente} (derecho de supresión, art. 17 RGPD):");
        sb.AppendLine("  • Nombre, NIF, dirección, teléfonos, email, fecha de nacimiento, foto, notas y datos adicionales de la ficha.");
        // This line is always written, even when all three counts are zero, unlike the
        // bank-account line below.
        sb.AppendLine($"  • Datos del tutor, {Accesos} registro(s) de acceso, {Comunicaciones} comunicación(es) y {Documentos} documento(s) adjunto(s).");
        if (Cuentas > 0)
            sb.AppendLine($"  • {Cuentas} cuenta(s) bancaria(s): se borran; las que figuran en facturas quedan enmascaradas.");
        // Active clients get an extra bullet because they are deregistered before their data is
        // erased.
        if (Activo)
            sb.AppendLine("  • Antes se dará de baja: se cierran sus matrículas activas y se anulan las cuotas pendientes posteriores.");
        sb.AppendLine();
        sb.AppendLine("Se conservará, por obligación legal (art. 17.3.b RGPD):");
        sb.AppendLine("  • Sus " + FacturasEmitidas + " factura(s) emitida(s). Son inmutables y llevan el nombre y el NIF del destinatario: hay que guardarlas " +
            "al menos 4 años por la normativa tributaria (art. 66 LGT) y 6 años por la mercantil (art. 30 del Código de Comercio). " +
            "Con ellas se conservan los cobros, las cuotas, las matrículas y los bonos, sin datos de contacto.");
        sb.AppendLine("  • El registro de consentimientos y de solicitudes de derechos, para poder acreditar que se han respetado.");
        // Only strictly positive debt produces a warning, so zero or a negative balance adds
        // nothing.
        if (DeudaPendiente > 0m)
            sb.AppendLine().AppendLine("Atención: tiene " + OpcionesService.Formatear(DeudaPendiente, moneda) + " pendientes de cobro. Las facturas siguen pendientes, pero ya no tendrá sus datos de contacto para reclamarlas.");
        if (AdeudosRecientes > 0)
            sb.AppendLine().AppendLine($"Atención: hay {AdeudosRecientes} cobro(s) domiciliado(s) en los últimos 13 meses. El titular puede pedir la devolución de un " +
                "adeudo no autorizado hasta 13 meses después; considere conservar el mandato firmado en papel hasta entonces.");
        if (UsuarioMoodle)
            sb.AppendLine().AppendLine("Moodle: se suspenderá y anonimizará su usuario (nombre, email y datos básicos). Los campos del perfil que se hayan rellenado a mano en Moodle (descripción, ciudad, intereses, imagen…) no se pueden vaciar desde aquí: revíselos en Moodle.");
        sb.AppendLine();
        sb.AppendLine("Las copias de seguridad anteriores conservan los datos hasta que se borren por antigüedad.");
        sb.AppendLine();
        // Append rather than AppendLine, so the text ends on the question with no trailing line
        // break.
        sb.Append("Esta operación NO se puede deshacer. ¿Anonimizar el cliente?");
        return sb.ToString();
    }
}

public sealed class ResultadoAnonimizacion
{
    public bool DadoDeBaja { get; set; }
    public int Accesos { get; set; }
    public int Comunicaciones { get; set; }
    public int Documentos { get; set; }
    /// <summary>
    /// Bank accounts are tallied in two groups, deleted and masked, matching the split described in
    /// the confirmation text.
    /// </summary>
    public int CuentasBorradas { get; set; }
    public int CuentasEnmascaradas { get; set; }
    public int SolicitudesAtendidas { get; set; }
    public bool MoodlePendiente { get; set; }
}

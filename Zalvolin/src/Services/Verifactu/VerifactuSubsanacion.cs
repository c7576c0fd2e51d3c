/*
 * Builds the replacement registro for one the AEAT rejected, or for an alta it accepted with
 * errors, and works out the RechazoPrevio marks it must carry. Subsanar checks the permission, the
 * emitter and the registro's state, then hands the factura to VerifactuService together with the
 * marks and the destinatario. DestinatarioDe lets a screen show that destinatario before the
 * correction is made. The mark helpers are plain switches on the registro's state string.
 */
using System;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services.Verifactu;

namespace Zalvolin.Services.Verifactu
{
    /// <summary>Destinatario de un registro de alta, para mostrarlo antes de subsanarlo.</summary>
    public sealed class DestinatarioRegistro
    {
        /// <summary>
        /// False for F2 and R5 facturas, which declare no destinatario.
        /// </summary>
        public bool Lleva { get; set; }
        public string Nombre { get; set; }
        public string Nif { get; set; }
    }

    /// <summary>
    /// Subsanación de registros VERI*FACTU rechazados por la AEAT o aceptados con errores,
    /// y marcas RechazoPrevio que llevan los registros que los sustituyen (GV-4 / §5.5.1).
    /// </summary>
    public static class VerifactuSubsanacion
    {
        /// <summary>Código del error subsanable relacionado con la hora del registro.</summary>
        public const string CodigoErrorHoraRegistro = "2004";

        /// <summary>Clasificación del error por el que la AEAT aceptó un registro con errores.</summary>
        public enum CausaErrorAceptado { HoraRegistro, Otra }

        /// <summary>
        /// Marcas para la subsanación:
        ///  - último alta rechazada o sin registro («no_aplica»)  →  «S» para el alta y
        ///    «N» para la anulación.
        ///  - cualquier otro caso  →  ambas a null, y se omiten del XML.
        /// </summary>
        public static (string rechazoPrevioAlta, string rechazoPrevioAnulacion) MarcasAnulacion(string estadoUltimaAlta)
        {
            // Only «rechazado» and «no_aplica» produce marks; any other state, null included,
            // gives two nulls.
            switch (estadoUltimaAlta)
            {
                case "rechazado":   return ("S", "N");
                case "no_aplica":   return ("S", "N");
                default:            return (null, null);
            }
        }

        /// <summary>Clasifica el código de un error aceptado: el 2004 corresponde a la hora del registro.</summary>
        public static CausaErrorAceptado ClasificarError(string codigo)
            => string.Equals(codigo?.Trim(), CodigoErrorHoraRegistro, StringComparison.Ordinal)
                ? CausaErrorAceptado.HoraRegistro
                : CausaErrorAceptado.Otra;

        /// <summary>
        /// Marca RechazoPrevio para el ALTA corregida: «X» si el alta anterior fue
        /// rechazada o no llegó a registrarse; «N» si fue aceptada con errores; null en
        /// cualquier otro caso.
        /// </summary>
        public static string RechazoPrevioAlta(string estadoRegistro)
        {
            // Example: «rechazado» gives X, «aceptado_errores» gives N, and «correcto» or null
            // gives null.
            switch (estadoRegistro)
            {
                case "rechazado":       return "X";
                case "no_aplica":       return "X";
                case "aceptado_errores": return "N";
                default:                return null;
            }
        }

        /// <summary>
        /// Como la anterior, pero un alta rechazada cuya cadena ya consta en la AEAT se
        /// subsana con la marca «N».
        /// </summary>
        public static string RechazoPrevioAlta(string estadoRegistro, bool constaEnAeatLaCadena)
            => estadoRegistro == "rechazado" && constaEnAeatLaCadena ? "N" : RechazoPrevioAlta(estadoRegistro);

        /// <summary>NIF del centro configurado.</summary>
        private static string NifEmisor()
            => ConfigManager.Cargar()?.datosCentro?.nif is string n && !string.IsNullOrWhiteSpace(n)
                ? Iban.Limpiar(n) : null;

        /// <summary>
        /// Destinatario que el registro declara, con respaldo en la factura, y si la
        /// factura lo lleva: F2 y R5 no tienen destinatario declarado. Null cuando el
        /// registro no es un alta.
        /// </summary>
        public static DestinatarioRegistro DestinatarioDe(int registroId)
        {
            // Returns null for a missing registro, for an anulación, or when the factura cannot be
            // found.
            var r = new RegistrosVerifactuRepository().ObtenerBasico(registroId);
            if (r == null || r.Tipo != "alta") return null;
            var f = new FacturasRepository().Obtener(r.FacturaId);
            if (f == null) return null;
            // Values stored on the registro take priority; a blank one falls back to the factura's
            // client name or NIF.
            return new DestinatarioRegistro
            {
                Lleva  = f.Tipo != "F2" && f.Tipo != "R5",
                Nombre = string.IsNullOrWhiteSpace(r.DestNombre) ? f.ClienteNombre : r.DestNombre,
                Nif    = string.IsNullOrWhiteSpace(r.DestNif)    ? f.ClienteNif    : r.DestNif,
            };
        }

        /// <summary>
        /// Crea la subsanación de un registro que la AEAT ha rechazado, o de un alta que ha
        /// aceptado con errores:
        ///  - Alta: se da de alta de nuevo la factura, con la marca RechazoPrevio que
        ///    corresponda, el destinatario indicado y la referencia al registro que
        ///    sustituye (SustituyeA).
        ///  - Anulación: se genera una nueva anulación que sustituye a la rechazada.
        /// destNombre/destNif sustituyen al destinatario que tenga el registro.
        /// Devuelve el id del registro nuevo.
        /// </summary>
        public static int Subsanar(int registroId, string destNombre = null, string destNif = null,
            string nifEmisor = null, DateTimeOffset? ahora = null)
        {
            // The permission check comes first and throws before any lookup is made.
            PermisosService.Exigir("verifactu.subsanar");
            var repo = new RegistrosVerifactuRepository();
            var reg = repo.ObtenerBasico(registroId) ?? throw new ReglaNegocioException("El registro no existe.");
            // A caller may pass the emitter NIF; otherwise it comes from the configuration and
            // must be present.
            nifEmisor = nifEmisor ?? NifEmisor();
            if (nifEmisor == null) throw new ReglaNegocioException(
                "Falta el NIF del centro (Opciones → Datos del centro).");
            // The registro must belong to the emitter in use; the NIFs are compared exactly as
            // stored.
            if (reg.NifEmisor != nifEmisor) throw new ReglaNegocioException("El registro es de otro emisor.");
            // «Aceptado con errores» solo se subsana en las altas.
            var aceptadoConErrores = reg.Estado == "aceptado_errores";
            // Allowed are any rejected registro, or an alta accepted with errors; an anulación
            // accepted with errors and every other state are refused, each with its own message.
            if (reg.Estado != "rechazado"
                && !(aceptadoConErrores && reg.Tipo == "alta"))
                throw new ReglaNegocioException(aceptadoConErrores
                    ? "Solo se subsanan las altas aceptadas con errores; una anulación aceptada con errores no se subsana."
                    : "Solo se pueden subsanar los registros rechazados por la AEAT o las altas aceptadas con errores.");
            // A registro that has already been replaced cannot be replaced a second time.
            if (reg.SustituidoPor != null)
                throw new ReglaNegocioException($"Este registro ya se sustituyó por el registro nº {reg.SustituidoPor}.");

            var fac = new FacturasRepository().Obtener(reg.FacturaId)
                ?? throw new ReglaNegocioException("No se encuentra la factura del registro.");

            if (reg.Tipo == "alta")
            {
                // An alta is only redone while its factura is still emitted; the message differs
                // depending on whether the alta was rejected or accepted with errors.
                if (fac.Estado != EstadoFactura.Emitida)
                    throw new ReglaNegocioException(aceptadoConErrores
                        ? "La factura está anulada: no se subsana un alta aceptada con errores (§9.1.2: solo si no se anula la factura)."
                        : "La factura está anulada: no hay que subsanar su alta, la anulación se enviará a la AEAT como «sin registro previo».");

                // El nombre se recorta y el NIF se limpia antes de guardarlos.
                destNombre = string.IsNullOrWhiteSpace(destNombre) ? null : destNombre.Trim();
                // Example: a blank NIF becomes null and is not checked further; a non-blank one is
                // passed through Iban.Limpiar before its length is checked.
                destNif    = string.IsNullOrWhiteSpace(destNif) ? null : Iban.Limpiar(destNif);
                // Un NIF demasiado largo no se corta: quedaría un NIF incompleto.
                if (destNif != null && destNif.Length > 20)
                    throw new ReglaNegocioException("El NIF del destinatario es demasiado largo.");

                // Si la cadena ya consta en la AEAT, la marca del alta rechazada es «N».
                var reparada = repo.ConstaEnAeatLaCadena(reg.Id);

                // The new alta points back to the replaced registro through SustituyeA, and the
                // checks above guarantee that registro has not already been replaced.
                var r = VerifactuService.InsertarAlta(fac, nifEmisor, ahora, new VerifactuService.MarcasSubsanacion
                {
                    RechazoPrevio = RechazoPrevioAlta(reg.Estado, reparada),
                    DestNombre    = destNombre,
                    DestNif       = destNif,
                    SustituyeA    = reg.Id,
                });
                // A null result means no registro was generated; the message ties this to the LEG
                // series.
                if (r == null) throw new ReglaNegocioException("No se pudo generar el registro de alta (la serie LEG no se registra).");
                return r.Id;
            }

            // For an anulación, a new anulación is inserted with the rejected registro's id passed
            // along; a null result means the factura has no alta registered.
            var anulacion = VerifactuService.InsertarAnulacion(fac, nifEmisor, ahora, reg.Id);
            if (anulacion == null)
                throw new ReglaNegocioException("No se pudo generar el registro de anulación (la factura no tiene alta registrada).");
            return anulacion.Id;
        }
    }
}

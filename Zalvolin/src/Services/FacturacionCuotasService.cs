/*
 * Holds the data shapes and small helpers for the billing screens: debt and draft summaries for
 * the centre and for one client, proposals for collecting fees and advance payments, the
 * self-declaration text, receipt recipient lines, SMTP sending and bulk-send previews. Most
 * classes are plain containers filled by other code, with derived read-only properties that
 * recompute on every read. DeclaracionResponsable builds its output in layers: Pendientes feeds
 * Aviso, and TextoPlano combines Aviso and Apartados. EnvioCorreoMailKit.Enviar validates its
 * input, builds the message with Construir, then connects, authenticates and sends, turning known
 * failures into EnvioCorreoException. VistaPreviaLote splits DestinatarioLote entries by their
 * Motivo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Zalvolin.Services
{
    /// <summary>
    /// Resumen de lo pendiente de cobro y de los borradores sin emitir.
    /// </summary>
    public sealed class ResumenDeuda
    {
        // ----- lo pendiente de cobro, desde facturas reales -----
        /// <summary>Suma de lo pendiente de cobro de lo facturado.</summary>
        public decimal PendienteCobro { get; set; }
        /// <summary>De ese pendiente, lo ya vencido.</summary>
        public decimal Vencido { get; set; }

        // ----- borradores sin emitir -----
        /// <summary>Facturas en borrador, aún no emitidas.</summary>
        public int Borradores { get; set; }
        /// <summary>Cuotas que esas facturas borrador recogen y que aún no son reales.</summary>
        public int CuotasSinEmitir { get; set; }
        /// <summary>Importe que supondrán todas esas cuotas sin emitir al emitirse.</summary>
        public decimal ImporteCuotasSinEmitir { get; set; }
    }
}
namespace Zalvolin.Services
{
    /// <summary>Una matrícula del cliente con su cuota simple mensual.</summary>
    public sealed class CuotaDeMatricula
    {
        public int MatriculaId { get; set; }
        public string Actividad { get; set; }
        public int Frecuencia { get; set; }            /// <summary>Importe base de la cuota.</summary>
        public decimal ImporteCuota { get; set; }
        /// <summary>Cuota simple mensual equivalente.</summary>
        public decimal Mensual { get; set; }
        public DateTime? ProximoPago { get; set; }
        public decimal ImporteProximoPago { get; set; }
    }

    /// <summary>
    /// Resumen de las cuotas y del estado de cuentas de UN cliente.
    /// </summary>
    public sealed class ResumenCuotaCliente
    {
        /// <summary>
        /// The list is get-only and created here, so it is never null. Actividades, SinCuotas and
        /// Mensual all derive from it, so they follow additions at once with no separate count to
        /// keep in step. With no enrolments, Mensual is 0.
        /// </summary>
        public List<CuotaDeMatricula> Matriculas { get; } = new List<CuotaDeMatricula>();
        public int Actividades => Matriculas.Count;
        public bool SinCuotas => Matriculas.Count == 0;

        /// <summary>Suma de la cuota simple mensual de todas las matrículas.</summary>
        public decimal Mensual => Matriculas.Sum(m => m.Mensual);

        /// <summary>
        /// The client-level next payment is set on its own here, not computed from the enrolments'
        /// ProximoPago values.
        /// </summary>
        public DateTime? ProximoPago { get; set; }
        public decimal ImporteProximoPago { get; set; }

        // ----- el estado de cuentas -----
        /// <summary>De las facturas: lo que se emitió y aún no está cobrado.</summary>
        public decimal PendienteFacturas { get; set; }
        /// <summary>
        /// This is the number of invoices behind PendienteFacturas, kept separately from the
        /// amount.
        /// </summary>
        public int FacturasPendientes { get; set; }

        /// <summary>De lo que tocaba pagar y nadie ha emitido todavía.</summary>
        public decimal PendienteCuotas { get; set; }
        /// <summary>
        /// This is the number of overdue fees behind PendienteCuotas.
        /// </summary>
        public int CuotasVencidas { get; set; }

        /// <summary>Lo que realmente debe hoy: lo facturado pendiente más las cuotas pendientes.</summary>
        public decimal Pendiente => PendienteFacturas + PendienteCuotas;
        /// <summary>
        /// The test is less than or equal, so a zero or negative total counts as up to date. For
        /// example, 30 pending on invoices plus -30 on fees gives 0, which is true.
        /// </summary>
        public bool AlCorriente => Pendiente <= 0m;
    }
}
namespace Zalvolin.Services
{
    /// <summary>
    /// Lo que se propone cobrar para un cliente: las cuotas afectadas y la factura
    /// resultante. Es la PROPUESTA, que se confirma o corrige antes de hacerse.
    /// </summary>
    public sealed class PrevisionCobroCuotas
    {
        /// <summary>
        /// Las cuotas afectadas. Cubren el importe de <see cref="Factura"/>.
        /// </summary>
        public List<Cuota> Cuotas { get; } = new List<Cuota>();

        /// <summary>
        /// El borrador ya existente que se reutiliza, o null si no hay ninguno.
        /// </summary>
        public int? BorradorReutilizado { get; set; }

        /// <summary>Cuántas cuotas han venido ya incluidas en un borrador.</summary>
        public int CuotasSacadasDeBorradores { get; set; }

        /// <summary>
        /// Factura can stay null. Total then reports 0 instead of throwing.
        /// </summary>
        public Factura Factura { get; set; }
        public decimal Total => Factura?.Total ?? 0m;

        /// <summary>Qué impide emitir, si algo. Mientras tenga algo, no se puede.</summary>
        public List<string> Errores { get; } = new List<string>();
        /// <summary>
        /// Both conditions are needed: an empty Errores list with no Factura still blocks emission.
        /// </summary>
        public bool SePuedeEmitir => Errores.Count == 0 && Factura != null;
    }
}
namespace Zalvolin.Services
{
    /// <summary>Un periodo que se va a cobrar por adelantado: o una cuota que ya existe, o uno nuevo.</summary>
    public sealed class PeriodoAdelanto
    {
        /// <summary>
        /// La cuota si ya existía; null si es un periodo nuevo.
        /// </summary>
        public int? CuotaId { get; set; }

        /// <summary>
        /// These two dates bound the period that the line charges.
        /// </summary>
        public DateTime PeriodoDesde { get; set; }
        public DateTime PeriodoHasta { get; set; }
        public string Concepto { get; set; }
        public decimal Importe { get; set; }

        /// <summary>Ya estaba en un borrador.</summary>
        public bool EnBorrador { get; set; }
        /// <summary>Era una cuota atrasada.</summary>
        public bool Atrasada { get; set; }

        /// <summary>
        /// Whether a period is new depends only on CuotaId. Setting an id turns it into an existing
        /// fee.
        /// </summary>
        public bool Nueva => CuotaId == null;
    }
}
namespace Zalvolin.Services
{
    /// <summary>
    /// El cobro por adelantado de UNA matrícula: cuántos periodos se van a cobrar y lo que
    /// suponen. Mientras <see cref="Errores"/> tenga algo, no se emite.
    /// Si ya hay factura, el total es el <b>de la propia factura</b>.
    /// </summary>
    public sealed class PrevisionAdelanto
    {
        /// <summary>
        /// These are identifiers and display data for the single enrolment this forecast covers.
        /// </summary>
        public int MatriculaId { get; set; }
        public int ClienteId { get; set; }
        public string Actividad { get; set; }
        public int Frecuencia { get; set; }

        /// <summary>Las cuotas atrasadas que había para escoger.</summary>
        public int AtrasadasDisponibles { get; set; }
        public decimal ImporteAtrasadas { get; set; }
        /// <summary>Que la previsión no está completa.</summary>
        public bool Incompleta { get; set; }

        public List<PeriodoAdelanto> Periodos { get; } = new List<PeriodoAdelanto>();
        public List<string> Errores { get; } = new List<string>();

        /// <summary>La factura generada, si la hay.</summary>
        public Factura Factura { get; set; }

        /// <summary>
        /// Once Factura is set, its total wins even if it differs from the periods. For example,
        /// periods of 40 and 40 give 80 without an invoice, but with an invoice the total is
        /// whatever Factura.Total reports.
        /// </summary>
        public decimal Total => Factura?.Total ?? Periodos.Sum(p => p.Importe);
        /// <summary>
        /// Hasta takes the latest PeriodoHasta whatever the list order. An empty list yields null
        /// instead of letting Max throw.
        /// </summary>
        public DateTime? Hasta => Periodos.Count > 0 ? Periodos.Max(p => p.PeriodoHasta) : (DateTime?)null;
    }
}
namespace Zalvolin.Services
{
    /// <summary>Datos variables de la declaración responsable.</summary>
    public sealed class DatosDeclaracion
    {
        /// <summary>
        /// Each property starts with a default value. Version is read from
        /// SistemaInformatico.Version. Correo starts empty and is optional: Pendientes never asks
        /// for it.
        /// </summary>
        public string Version { get; set; } = SistemaInformatico.Version;
        public string Direccion { get; set; } = "Calle Ejemplo, 1, 00000 Villaejemplo, España";
        public string Correo { get; set; } = "";
        public string Lugar { get; set; } = "Málaga, España";
        /// <summary>
        /// Fecha is free text, not a DateTime, so it is printed exactly as given.
        /// </summary>
        public string Fecha { get; set; } = "14 de diciembre de 2026";
    }

    /// <summary>
    /// One lettered section of the declaration, with its heading and its text.
    /// </summary>
    public sealed class ApartadoDeclaracion
    {
        public string Letra { get; set; }
        public string Titulo { get; set; }
        public string Texto { get; set; }
    }

    /// <summary>
    /// Textos de la declaración responsable del sistema informático de facturación
    /// (apartados a) a l)). La versión se lee de SistemaInformatico.Version.
    /// </summary>
    public static class DeclaracionResponsable
    {
        /// <summary>
        /// This heading is the one TextoPlano writes under any warning.
        /// </summary>
        public const string Titulo = "DECLARACIÓN RESPONSABLE DEL SISTEMA INFORMÁTICO DE FACTURACIÓN";

        /// <summary>
        /// La ruta del PDF firmado de la declaración, en la carpeta Legal junto al
        /// ejecutable, o null si no hay ninguno para esta versión.
        /// </summary>
        public static string RutaPdfFirmado(string version = null, string carpetaBase = null)
        {
            // With no version passed, the current program version is used. A blank version ends
            // the lookup with null.
            version = version ?? SistemaInformatico.Version;
            if (string.IsNullOrWhiteSpace(version)) return null;
            // The path is the base folder, then Legal, then a file name that embeds the version.
            // The base folder falls back to AppContext.BaseDirectory when carpetaBase is null.
            string ruta = Path.Combine(carpetaBase ?? AppContext.BaseDirectory, "Legal",
                                       "Declaracion_responsable_" + version + "_firmada.pdf");
            // The path is returned only when the file exists, so a blank version and a missing
            // file both give null.
            return File.Exists(ruta) ? ruta : null;
        }

        /// <summary>
        /// Null, empty and whitespace-only strings all count as empty.
        /// </summary>
        private static bool Vacio(string s) => string.IsNullOrWhiteSpace(s);

        /// <summary>Datos obligatorios pendientes de rellenar (texto natural del aviso). Vacía si todo está.</summary>
        public static IReadOnlyList<string> Pendientes(DatosDeclaracion d = null)
        {
            // A null argument is checked against the default values, so the result matches what a
            // new DatosDeclaracion would report.
            d = d ?? new DatosDeclaracion();
            var faltan = new List<string>();
            if (Vacio(d.Version)) faltan.Add("versión del programa");
            if (Vacio(d.Direccion)) faltan.Add("dirección postal del productor");
            if (Vacio(d.Lugar)) faltan.Add("lugar de la firma");
            if (Vacio(d.Fecha)) faltan.Add("fecha de la firma");
            // The list keeps a fixed order: version, address, place, date. Aviso shows it in that
            // order.
            return faltan;
        }

        public static string Aviso(DatosDeclaracion d = null)
        {
            var faltan = Pendientes(d);
            // The result is an empty string when nothing is missing. With only the place and date
            // blank it reads "Falta completar: lugar de la firma, fecha de la firma."
            return faltan.Count == 0 ? "" : "Falta completar: " + string.Join(", ", faltan) + ".";
        }

        /// <summary>
        /// O returns the trimmed value, or the bracketed placeholder text when the value is empty.
        /// For example, O("", "falta la fecha") gives "[falta la fecha]".
        /// </summary>
        private static string O(string valor, string pendiente) => Vacio(valor) ? "[" + pendiente + "]" : valor.Trim();

        /// <summary>Apartados a) a l) con sus valores y declaración. Con datos vacíos pone marcadores [qué falta].</summary>
        public static IReadOnlyList<ApartadoDeclaracion> Apartados(DatosDeclaracion d = null)
        {
            d = d ?? new DatosDeclaracion();

            // The email is appended to the postal address only when it is not blank, so it never
            // leaves a bare label.
            string direccion = O(d.Direccion, "falta la dirección postal");
            if (!Vacio(d.Correo)) direccion += ". Correo electrónico: " + d.Correo.Trim();

            string ver = O(d.Version, "falta la versión");
            // When both place and date are blank, this gives "[falta el lugar], [falta la fecha]".
            string lugarFecha = O(d.Lugar, "falta el lugar") + ", " + O(d.Fecha, "falta la fecha");

            // The list always has twelve sections, a to l, in fixed order. Only c, j, k and l
            // depend on d, and the version text appears in both c and k.
            return new List<ApartadoDeclaracion>
            {
                new ApartadoDeclaracion { Letra = "a", Titulo = "Nombre del sistema informático", Texto = "Zalvolin" },
                new ApartadoDeclaracion { Letra = "b", Titulo = "Código identificador del sistema (único para el productor)", Texto = "CG" },
                new ApartadoDeclaracion { Letra = "c", Titulo = "Identificador completo de la versión concreta", Texto = ver },
                new ApartadoDeclaracion { Letra = "d", Titulo = "Componentes de hardware y software, con una breve descripción y sus principales funcionalidades",
                    Texto = "Software: Zalvolin, programa de escritorio para Windows (.NET, Windows Forms) de gestión de centros con socios y cuotas: clientes, actividades, matrículas, cuotas, facturación, cobros, domiciliación SEPA, caja y licencias. Los datos se guardan en una base de datos local SQLite del equipo del usuario (sin servidor).\n" +
                            "Módulo de facturación: emisión de facturas con numeración correlativa por serie; factura inmutable una vez emitida (solo se anula o se rectifica); generación del registro de facturación de cada alta y anulación con huella SHA-256 encadenada; código QR de cotejo; exportación de los registros en el XML oficial de la AEAT; envío a la AEAT (modalidad VERI*FACTU) y, en la modalidad no VERI*FACTU, firma electrónica XAdES de cada registro y registro de eventos del sistema informático.\n" +
                            "Bibliotecas de terceros: System.Data.SQLite.Core (base de datos), QuestPDF (PDF), QRCoder (códigos QR), MailKit (correo electrónico), FontAwesome.Sharp (iconos), OpenCvSharp4 (cámara web para fotos), Velopack (actualizaciones) y System.Security.Cryptography.Xml de .NET (firma).\n" +
                            "Hardware: ninguno propio. Funciona en el equipo Windows del usuario; opcionalmente usa una impresora de tickets o etiquetas y un lector de código de barras o tarjetas que elija el centro." },
                new ApartadoDeclaracion { Letra = "e", Titulo = "¿El sistema solo puede funcionar como «VERI*FACTU»?", Texto = "No. Admite las dos modalidades (VERI*FACTU y no VERI*FACTU), a elegir en Opciones › VERI*FACTU." },
                new ApartadoDeclaracion { Letra = "f", Titulo = "¿Puede dar soporte a varios obligados tributarios?", Texto = "No. Cada instalación y base de datos atiende a un único obligado tributario, el centro." },
                new ApartadoDeclaracion { Letra = "g", Titulo = "Tipos de firma usados para los registros de facturación y de evento", Texto = "En la modalidad no VERI*FACTU: firma electrónica XAdES enveloped, clase EPES con la política de firma de la AGE (OID urn:oid:2.16.724.1.3.1.1.2.1.9), RSA con SHA-256, con el certificado electrónico cualificado del obligado tributario o de su representante, según las especificaciones técnicas de la AEAT. En la modalidad VERI*FACTU los registros no se firman: se remiten a la AEAT." },
                new ApartadoDeclaracion { Letra = "h", Titulo = "Nombre y apellidos o razón social del productor", Texto = "Productor Ejemplo" },
                new ApartadoDeclaracion { Letra = "i", Titulo = "NIF del productor", Texto = "00000000T" },
                new ApartadoDeclaracion { Letra = "j", Titulo = "Dirección postal completa de contacto del productor", Texto = direccion },
                new ApartadoDeclaracion { Letra = "k", Titulo = "Declaración", Texto = "El productor declara, bajo su responsabilidad, que el sistema informático de facturación Zalvolin, en la versión " + ver + ", cumple con lo dispuesto en el artículo 29.2.j) de la Ley 58/2003, General Tributaria, en el Reglamento aprobado por el Real Decreto 1007/2023, de 5 de diciembre, y en la Orden HAC/1177/2024, de 17 de octubre, así como en el resto de la normativa aplicable." },
                new ApartadoDeclaracion { Letra = "l", Titulo = "Lugar y fecha de la firma", Texto = lugarFecha }
            };
        }

        public static string TextoPlano(DatosDeclaracion d = null)
        {
            // The default is created once here, so Aviso and Apartados both read the same object.
            d = d ?? new DatosDeclaracion();
            var sb = new System.Text.StringBuilder();
            string aviso = Aviso(d);
            // The warning comes first, followed by a blank line, and only when something is
            // missing.
            if (aviso.Length > 0) sb.Append(aviso).Append("\n\n");
            sb.Append(Titulo).Append("\n");
            // The version is printed in the header as well as in sections c and k, with the same
            // placeholder when blank.
            sb.Append("Versión del programa: ").Append(O(d.Version, "falta la versión")).Append("\n\n");
            // Each section is written as "letter) heading: text", followed by a blank line.
            foreach (var item in Apartados(d)) sb.Append(item.Letra).Append(") ").Append(item.Titulo).Append(": ").Append(item.Texto).Append("\n\n");
            // The signature line is fixed text and does not depend on d.
            sb.Append("Fdo.: ").Append("Productor Ejemplo").Append(", NIF ").Append("00000000T").Append("\n");
            return sb.ToString();
        }
    }
}
namespace Zalvolin.Services
{
    /// <summary>
    /// Qué datos del destinatario lleva el ticket de una factura.
    /// </summary>
    public static class DestinatarioTicket
    {
        /// <summary>
        /// Si la factura es completa, es decir, no es una simplificada (tipo F2).
        /// </summary>
        public static bool EsCompleta(Factura f) => f != null && (f.Tipo ?? "") != "F2";

        /// <summary>
        /// El domicilio completo en una sola cadena: calle, CP y población, y provincia.
        /// </summary>
        public static string Domicilio(Factura f)
        {
            // A null invoice gives an empty string, so FaltaDomicilio and Lineas can call this
            // without checking.
            if (f == null) return "";
            // Postcode and town are joined with a space and trimmed, so either one alone still
            // gives a clean piece.
            string[] piezas = { f.ClienteDireccion, (f.ClienteCp + " " + f.ClientePoblacion).Trim(), f.ClienteProvincia };
            // Blank pieces are dropped before joining, so there are no empty separators. For
            // example, a street and postcode with no town or province give "street, postcode".
            return string.Join(", ", piezas.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
        }

        /// <summary>Si es completa y no tiene ningún dato de domicilio.</summary>
        public static bool FaltaDomicilio(Factura f) => EsCompleta(f) && Domicilio(f).Length == 0;

        /// <summary>
        /// Las líneas del destinatario que lleva el ticket.
        /// </summary>
        public static List<string> Lineas(Factura f)
        {
            var l = new List<string>();
            // A null invoice gives an empty list, not null.
            if (f == null) return l;
            string nombre = f.ClienteNombre?.Trim();
            string nif = f.ClienteNif?.Trim();

            // EsCompleta treats a null Tipo as complete, so only type F2 takes this short form.
            if (!EsCompleta(f))
            {
                // Simplified invoices print one line: the name, plus " · NIF" when there is one. A
                // NIF with no name prints nothing.
                if (!string.IsNullOrWhiteSpace(nombre)) l.Add("Cliente: " + nombre + (string.IsNullOrWhiteSpace(nif) ? "" : " · " + nif));
                return l;
            }

            // Complete invoices print name, NIF and address on separate lines, each only when it
            // is not blank.
            if (!string.IsNullOrWhiteSpace(nombre)) l.Add("Cliente: " + nombre);
            if (!string.IsNullOrWhiteSpace(nif)) l.Add("NIF: " + nif);
            string domicilio = Domicilio(f);
            if (domicilio.Length > 0) l.Add("Domicilio: " + domicilio);
            return l;
        }
    }
}
namespace Zalvolin.Services
{
    /// <summary>
    /// Envío por SMTP con MailKit. Abre la conexión, autentica si hay usuario, envía y
    /// cierra, intentando desconectar siempre. Cualquier fallo se relanza como
    /// <see cref="EnvioCorreoException"/> con un mensaje en castellano.
    /// </summary>
    public class EnvioCorreoMailKit : IEnvioCorreo
    {
        /// <summary>
        /// Any exception type not listed in the catches below leaves this method unwrapped.
        /// </summary>
        public void Enviar(ConfigSmtp config, MensajeCorreo mensaje)
        {
            // A non-null text from Validar becomes the exception message, and nothing is sent.
            string error = config?.Validar();
            if (error != null) throw new EnvioCorreoException(error);
            // A null message or one with no recipients is rejected before any connection is
            // opened.
            if (mensaje == null || mensaje.Para.Count == 0) throw new EnvioCorreoException("No hay destinatarios.");

            // The message is built before connecting, so address parsing runs before any network
            // work.
            MimeMessage mime;
            try { mime = Construir(config, mensaje); }
            catch (MimeKit.ParseException ex) { throw new EnvioCorreoException("Dirección de correo no válida: " + ex.Message); }
            // SslImplicito maps to SslOnConnect and StartTlsObligatorio to StartTls. Any other
            // value uses StartTlsWhenAvailable, which upgrades only if the server offers it.
            SecureSocketOptions seguridad = config.Seguridad == SmtpSeguridad.SslImplicito ? SecureSocketOptions.SslOnConnect
                : config.Seguridad == SmtpSeguridad.StartTlsObligatorio ? SecureSocketOptions.StartTls
                : SecureSocketOptions.StartTlsWhenAvailable;

            try
            {
                using (var smtp = new SmtpClient())
                {
                    // Seconds are converted to the milliseconds MailKit expects. For example, 30
                    // becomes 30000.
                    smtp.Timeout = config.TimeoutSegundos * 1000;
                    smtp.Connect(config.Servidor, config.Puerto, seguridad);
                    try
                    {
                        // Authentication happens only when a user is set. A null password is sent
                        // as an empty string.
                        if (!string.IsNullOrEmpty(config.Usuario))
                            smtp.Authenticate(config.Usuario, config.Password ?? "");
                        smtp.Send(mime);
                    }
                    finally
                    {
                        // The inner finally quits the session whether the send succeeds or fails,
                        // and only if the connection is still open.
                        if (smtp.IsConnected) smtp.Disconnect(true);
                    }
                }
            }
            catch (EnvioCorreoException)
            {
                // An EnvioCorreoException is rethrown unchanged so that it is never wrapped a
                // second time.
                throw;
            }
            catch (System.Security.Authentication.AuthenticationException ex)
            {
                // This AuthenticationException comes from the TLS layer. It is a different type
                // from the MailKit one caught next, which signals a rejected login.
                throw new EnvioCorreoException("No se pudo establecer la conexión segura con el servidor (certificado o protocolo): " + ex.Message);
            }
            catch (MailKit.Security.AuthenticationException ex)
            {
                throw new EnvioCorreoException("El servidor rechazó el usuario o la contraseña SMTP: " + ex.Message);
            }
            catch (SmtpCommandException ex)
            {
                // The SMTP status code is shown as its number, for example 550, ahead of the
                // server's text.
                throw new EnvioCorreoException($"El servidor rechazó el envío ({(int)ex.StatusCode}): {ex.Message}");
            }
            catch (SmtpProtocolException ex)
            {
                throw new EnvioCorreoException("Error de protocolo SMTP: " + ex.Message);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // Socket failures name the server and port that were tried.
                throw new EnvioCorreoException($"No se pudo conectar con {config.Servidor}:{config.Puerto}: {ex.Message}");
            }
            catch (OperationCanceledException)
            {
                // Cancellation and timeout produce the same message.
                throw new EnvioCorreoException($"Tiempo de espera agotado conectando con {config.Servidor}:{config.Puerto}.");
            }
            catch (TimeoutException)
            {
                throw new EnvioCorreoException($"Tiempo de espera agotado conectando con {config.Servidor}:{config.Puerto}.");
            }
            catch (IOException ex)
            {
                // Read or write failures mid-session end up here.
                throw new EnvioCorreoException("Se interrumpió la conexión con el servidor de correo: " + ex.Message);
            }
            catch (ServiceNotConnectedException ex)
            {
                throw new EnvioCorreoException("Se perdió la conexión con el servidor de correo: " + ex.Message);
            }
            catch (ServiceNotAuthenticatedException ex)
            {
                // This case covers a server that demanded a login when no user was configured.
                throw new EnvioCorreoException("El servidor exige autenticación: indique usuario y contraseña SMTP. " + ex.Message);
            }
        }

        /// <summary>Construye el MimeMessage (remitente, destinatarios, asunto, cuerpo y adjuntos). Sin conectar: testeable.</summary>
        public static MimeMessage Construir(ConfigSmtp config, MensajeCorreo mensaje)
        {
            var mime = new MimeMessage();
            // The sender's display name falls back to an empty string. The address comes from
            // config.Remitente.
            mime.From.Add(new MailboxAddress(config.NombreRemitente ?? "", config.Remitente));
            // Each recipient goes through MailboxAddress.Parse, which throws on a malformed
            // address.
            foreach (string para in mensaje.Para)
                mime.To.Add(MailboxAddress.Parse(para));
            // CR and LF become spaces, so the subject stays a single header line. For example,
            // "Aviso\r\nMarzo" becomes "Aviso  Marzo".
            mime.Subject = (mensaje.Asunto ?? "").Replace("\r", " ").Replace("\n", " ").Trim();

            // Only a plain-text body is set, and a null body becomes empty.
            var cuerpo = new BodyBuilder { TextBody = mensaje.Cuerpo ?? "" };
            foreach (AdjuntoCorreo a in mensaje.Adjuntos)
            {
                // A missing MIME type falls back to application/octet-stream.
                ContentType tipo = ContentType.Parse(a.TipoMime ?? "application/octet-stream");
                cuerpo.Attachments.Add(a.Nombre, a.Contenido, tipo);
            }
            // BodyBuilder produces a single text part when there are no attachments and a
            // multipart body when there are.
            mime.Body = cuerpo.ToMessageBody();
            return mime;
        }
    }
}
namespace Zalvolin.Services
{
    /// <summary>Qué clientes entran en un envío por lote y con qué filtros.</summary>
    public sealed class CriteriosLote
    {
        /// <summary>
        /// A new instance starts with ImporteMinimo 0.01 and with SoloVencidas, BonosPorCaducar and
        /// BonosAgotados all true, so a bare criteria object is already restrictive.
        /// </summary>
        public FiltroLote Filtro { get; set; }

        /// <summary>La fecha de referencia para los filtros.</summary>
        public DateTime? Referencia { get; set; }

        /// <summary>Importe mínimo de deuda para entrar en el lote.</summary>
        public decimal ImporteMinimo { get; set; } = 0.01m;

        public int? ActividadId { get; set; }
        public bool IncluirBajas { get; set; }
        public IList<int> ClienteIds { get; set; }

        public bool SoloVencidas { get; set; } = true;

        // --- qué avisa del bono ---
        public bool BonosPorCaducar { get; set; } = true;
        public bool BonosAgotados { get; set; } = true;
    }

    /// <summary>Un cliente candidato a un envío por lote: sus datos de contacto, su deuda y sus avisos de bono.</summary>
    public sealed class CandidatoLote
    {
        public int ClienteId { get; set; }
        public string Codigo { get; set; }
        public string Nombre { get; set; }
        public string Apellidos { get; set; }
        public string Telefono1 { get; set; }
        public string Telefono2 { get; set; }
        public string Email { get; set; }
        public bool Anonimizado { get; set; }
        public bool? AceptaComercial { get; set; }
        public decimal Deuda { get; set; }

        /// <summary>
        /// Spaces and commas are trimmed only at the ends, so a missing part leaves no dangling
        /// separator. Only a first name gives just that name, and only a surname gives just the
        /// surname.
        /// </summary>
        public string NombreCompleto => (Apellidos + ", " + Nombre).Trim(' ', ',');

        /// <summary>
        /// Non-blank phones are trimmed and joined with " / ". With none, the result is an empty
        /// string.
        /// </summary>
        public string Telefono => string.Join(" / ", new[] { Telefono1, Telefono2 }.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()));

        /// <summary>
        /// The short form of each notice is used, joined with "; ".
        /// </summary>
        public string BonosMostrar => string.Join("; ", Bonos.Select(b => b.Texto(false)));

        /// <summary>
        /// A null value is shown as "No consta", separate from an explicit no.
        /// </summary>
        public string ConsentimientoMostrar => AceptaComercial == true ? "Sí" : AceptaComercial == false ? "No" : "No consta";

        /// <summary>
        /// Activo starts as true until the filling code says otherwise.
        /// </summary>
        public bool Activo { get; set; } = true;

        /// <summary>Las facturas pendientes: número, vencimiento e importe.</summary>
        public List<(string Numero, DateTime? Fecha, decimal Importe)> Facturas { get; } = new List<(string Numero, DateTime? Fecha, decimal Importe)>();

        /// <summary>
        /// This list feeds BonosMostrar. It is created here, so it is never null.
        /// </summary>
        public List<AvisoBonoLote> Bonos { get; } = new List<AvisoBonoLote>();
    }

    /// <summary>
    /// Un bono de un cliente a punto de caducar o agotado.
    /// </summary>
    public sealed class AvisoBonoLote
    {
        public string Nombre { get; set; }
        public int Saldo { get; set; }
        public DateTime? FechaCaducidad { get; set; }
        public bool Agotado { get; set; }

        /// <summary>El texto del aviso, corto o largo.</summary>
        public string Texto(bool largo)
        {
            // An exhausted pass wins: balance and expiry are ignored.
            if (Agotado) return "su bono «" + Nombre + "» está agotado";
            string t = $"a su bono «{Nombre}» le quedan {Saldo} sesión(es)";
            // The date is formatted as dd/MM/yyyy with the invariant culture. The long form reads
            // "y se puede usar hasta el", the short one only "hasta el".
            if (FechaCaducidad.HasValue) t += (largo ? " y se puede usar hasta el " : " hasta el ") + FechaCaducidad.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            return t;
        }
    }

    /// <summary>
    /// La plantilla de un envío por lote.
    /// </summary>
    public sealed class PlantillaLote
    {
        /// <summary>De qué plantilla sale.</summary>
        public PlantillaMensaje Tipo { get; set; }

        /// <summary>El asunto del correo.</summary>
        public string Asunto { get; set; }

        /// <summary>El texto de partida, con marcadores.</summary>
        public string Texto { get; set; }

        /// <summary>Si el mensaje es comercial.</summary>
        public bool Comercial { get; set; }

        /// <summary>Solo el SMS: adaptar el texto al alfabeto GSM-7.</summary>
        public bool AdaptarGsm7 { get; set; }
    }

    /// <summary>
    /// One prepared message for one candidate, already filled in and marked valid or excluded.
    /// </summary>
    public sealed class DestinatarioLote
    {
        public CandidatoLote Candidato { get; set; }
        public string Destino { get; set; }
        public string Asunto { get; set; }

        /// <summary>Ya sustituido para ESTE cliente.</summary>
        public string Texto { get; set; }

        /// <summary>Cuántos segmentos de SMS gastaría.</summary>
        public int Segmentos { get; set; }
        /// <summary>
        /// Ninguno is the only valid value. Valido and MotivoMostrar both derive from Motivo.
        /// </summary>
        public MotivoExclusion Motivo { get; set; }
        public bool Valido => Motivo == MotivoExclusion.Ninguno;
        /// <summary>
        /// The display text comes from EnvioLoteService.TextoMotivo.
        /// </summary>
        public string MotivoMostrar => EnvioLoteService.TextoMotivo(Motivo);
    }

    /// <summary>Lo que se le mostraría al usuario antes de enviar: quiénes salen y, de los que no, por qué.</summary>
    public sealed class VistaPreviaLote
    {
        public CanalLote Canal { get; set; }
        public PlantillaLote Plantilla { get; set; }

        /// <summary>Aviso sobre la configuración del canal.</summary>
        public string AvisoConfiguracion { get; set; }

        /// <summary>Sin enviar de verdad.</summary>
        public bool Simulado { get; set; }

        /// <summary>
        /// Both lists are get-only and filled by the caller. A recipient belongs in one of them
        /// according to Valido.
        /// </summary>
        public List<DestinatarioLote> Validos { get; } = new List<DestinatarioLote>();
        public List<DestinatarioLote> Excluidos { get; } = new List<DestinatarioLote>();
        /// <summary>
        /// The list is recomputed on every read. It is sorted by count, highest first, with ties
        /// ordered by the enum value. For example, 3 of one reason, 3 of another and 1 of a third
        /// give the two threes in enum order, then the one.
        /// </summary>
        public List<System.ValueTuple<MotivoExclusion, int>> ExcluidosPorMotivo =>
            Excluidos.GroupBy(d => d.Motivo).Select(g => (g.Key, g.Count())).OrderByDescending(x => x.Item2).ThenBy(x => x.Key).ToList();

        /// <summary>Marcadores del texto que no se reconocen.</summary>
        public List<string> MarcadoresDesconocidos { get; } = new List<string>();

        /// <summary>
        /// This is the first valid recipient, or null when none is valid.
        /// </summary>
        public DestinatarioLote Ejemplo => Validos.FirstOrDefault();
        /// <summary>
        /// Only valid recipients count toward the segment total.
        /// </summary>
        public int TotalSegmentos => Validos.Sum(d => d.Segmentos);
    }
}

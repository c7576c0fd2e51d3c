/*
 * Keeps a centre's data-protection records in a SQLite database: versioned legal texts, each
 * client's consent history, a minor's guardian, the controller's details, a processing register
 * stored as JSON, and data-subject requests with their deadlines. Each public method opens its own
 * connection through Db.Abrir, and only multi-step writes share a transaction. Texts are always
 * read through TextoVigente, which seeds version 1 on first use, so consents, forms, reports and
 * footers all refer to a concrete version. Requests go from RegistrarSolicitud to an optional
 * Prorrogar and then Responder, while Plazo and Avisos classify the pending ones against the
 * injected clock that drives every date check.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Zalvolin.Domain;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services.Copias;

namespace Zalvolin.Services
{
    /// <summary>
    /// RGPD / LOPDGDD: consentimientos con textos versionados (art. 7 RGPD), tutor de los
    /// menores (LOPDGDD art. 7), datos del responsable, pies legales de facturas y correos,
    /// registro de actividades, derechos de los interesados con sus plazos (arts. 12-21 y
    /// LOPDGDD art. 12) y anonimización de clientes conservando las facturas.
    ///
    /// · El historial de consentimientos no se edita: cada cambio es una anotación nueva.
    /// · Cada consentimiento guarda la versión del texto vigente al anotarlo.
    /// · Si el interesado es menor de 14 años, no se puede otorgar ninguno sin tutor.
    /// </summary>
    public class RgpdService
    {
        /// <summary>
        /// The anonymising UPDATE in Anonimizar writes this same text as a literal into nombre, so
        /// the two must be changed together or anonymised rows will not match this constant.
        /// </summary>
        public const string NombreAnonimizado = "Cliente anonimizado";

        /// <summary>Para pruebas: fuerza los permisos sin tocar la licencia instalada.</summary>
        private static bool? _contratadoForzado;

        /// <summary>
        /// Production constructor: the clock is the machine's local time, so Hoy follows the local
        /// calendar day.
        /// </summary>
        public RgpdService() : this(() => DateTime.Now) { }

        /// <param name="ahora">Reloj del servicio — inyectable para que las pruebas puedan fijar el día.</param>
        public RgpdService(Func<DateTime> ahora) => _ahora = ahora;

        /// <summary>Hoy en hora local, sin la hora.</summary>
        private DateTime Hoy => _ahora().Date;
        /// <summary>
        /// Called on every use and never cached, so a long-lived instance moves to the next day at
        /// midnight; Registrar, InsertarTexto and RegistrarSolicitud also use it for the full
        /// timestamp they store.
        /// </summary>
        private readonly Func<DateTime> _ahora;

        /// <summary>Ajuste donde se guarda el registro de actividades (JSON).</summary>
        private const string AjusteRegistro = "registro_actividades";

        /// <summary>Con cuánta antelación se avisa de las solicitudes que vencen (Avisos()).</summary>
        public const int DiasAvisoSolicitud = 7;
        /// <summary>
        /// Spanish culture, used to lower-case consent names in summaries and to format the
        /// extension date written into a request's detail.
        /// </summary>
        private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

        /// <summary>JSON legible para el registro de actividades.</summary>
        private static readonly JsonSerializerOptions JsonRegistro = new()
        {
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        // ---------------------------------------------------------- supresión

        /// <summary>Lo que supondría anonimizar a un cliente: facturas, deuda, adeudos
        /// recientes y datos que se borrarían.</summary>
        public PrevisionAnonimizacion PreverAnonimizacion(int clienteId)
        {
            // Throws a business error for an unknown id before anything is counted; the joined
            // name is trimmed so a client with no surname shows no trailing space.
            var cliente = ClienteExistente(clienteId);
            var p = new PrevisionAnonimizacion
            {
                ClienteId = clienteId,
                Cliente = (cliente.Nombre + " " + cliente.Apellidos).Trim(),
                Activo = cliente.Activo,
                YaAnonimizado = EstaAnonimizado(clienteId),
            };

            using var conn = Db.Abrir();
            // Every count shares one connection and binds both @c and @d; only the direct-debit
            // query reads @d, the cut-off 13 months before today (on 15 March, 15 February of the
            // previous year).
            int N(string sql) => Convert.ToInt32(
                Sql.Escalar(conn, null, sql, ("@c", clienteId), ("@d", Sql.Fecha(Hoy.AddMonths(-13)))),
                CultureInfo.InvariantCulture);

            // Drafts and issued invoices are split on estado alone: any state other than
            // 'borrador' counts as issued.
            p.Borradores = N("SELECT COUNT(*) FROM Facturas WHERE cliente_id=@c AND estado='borrador'");
            p.FacturasEmitidas = N("SELECT COUNT(*) FROM Facturas WHERE cliente_id=@c AND estado<>'borrador'");
            // Sums pendiente_cent from the v_facturas_estado view over issued invoices with
            // something outstanding; COALESCE turns 'no rows' into 0, and Dinero.DeCentimos
            // converts the whole cents into the money value.
            p.DeudaPendiente = Dinero.DeCentimos(Convert.ToInt64(Sql.Escalar(conn, null,
                "SELECT COALESCE(SUM(pendiente_cent), 0) FROM v_facturas_estado WHERE cliente_id=@c AND estado='emitida' AND pendiente_cent > 0",
                ("@c", clienteId)), CultureInfo.InvariantCulture));
            // Counts collection payments made by direct debit on or after the 13-month cut-off,
            // joined through the client's invoices.
            p.AdeudosRecientes = N("SELECT COUNT(*) FROM Pagos p JOIN Facturas f ON f.id = p.factura_id WHERE f.cliente_id=@c AND p.metodo='domiciliacion' AND p.tipo='cobro' AND p.fecha >= @d");
            p.Accesos = N("SELECT COUNT(*) FROM Accesos WHERE cliente_id=@c");
            p.Comunicaciones = N("SELECT COUNT(*) FROM Comunicaciones WHERE cliente_id=@c");
            p.Documentos = N("SELECT COUNT(*) FROM Documentos_Cliente WHERE cliente_id=@c");
            p.Cuentas = N("SELECT COUNT(*) FROM Cliente_Cuenta_Bancaria WHERE cliente_id=@c");
            // True when the client row holds a positive moodle_user_id, that is, a linked Moodle
            // account id is on record.
            p.UsuarioMoodle = N("SELECT COUNT(*) FROM Clientes WHERE id=@c AND moodle_user_id > 0") > 0;
            return p;
        }

        /// <summary>Anonimiza al cliente (da de baja si sigue activo). Las facturas emitidas
        /// se conservan; las cuentas usadas en ellas quedan enmascaradas y el resto se borra.
        /// Las solicitudes de supresión pendientes se dan por atendidas.</summary>
        public ResultadoAnonimizacion Anonimizar(int clienteId)
        {
            // The licence check comes first, so a licence that does not allow writing fails before
            // the forecast queries or any change run.
            LicenciaService.ExigirEscritura("anonimizar clientes");
            // The forecast is recomputed here and not passed in, so the decision uses the data as
            // it is now; a non-null Impedimento aborts before anything changes.
            var prevision = PreverAnonimizacion(clienteId);
            if (prevision.Impedimento is not null)
                throw new ReglaNegocioException(prevision.Impedimento);

            var r = new ResultadoAnonimizacion();
            // An active client is first given a leave through ClientesService with today's date;
            // that call runs on its own, before and outside the transaction opened below.
            if (prevision.Activo)
            {
                new ClientesService().DarDeBaja(clienteId, Hoy, false);
                r.DadoDeBaja = true;
            }

            // Today's date is formatted once and bound as @hoy in every statement, so all rows
            // touched by one anonymisation carry the same date.
            var hoy = Sql.Fecha(Hoy);
            using var conn = Db.Abrir();
            using var tx = conn.BeginTransaction();
            // Local helper: runs one statement inside the transaction with @c and @hoy always
            // bound, and returns the affected row count that feeds the counters of the result.
            int Ej(string sql)
            {
                using var cmd = Sql.Cmd(conn, sql, tx);
                cmd.Parameters.AddWithValue("@c", clienteId);
                cmd.Parameters.AddWithValue("@hoy", hoy);
                return cmd.ExecuteNonQuery();
            }

            // Blanks every personal column but keeps the row, so invoices keep their foreign key.
            // apellidos becomes 'nº' plus the id, for example 'nº 42', which keeps anonymised
            // clients apart; fecha_baja keeps any earlier date, and anonimizado_fecha is the mark
            // EstaAnonimizado reads.
            Ej("""
                UPDATE Clientes SET codigo=NULL, nif='', nombre='Cliente anonimizado', apellidos='nº ' || id, direccion=NULL, cp=NULL, poblacion=NULL,
                       provincia=NULL, pais=NULL, fecha_nacimiento=NULL, sexo='N', peso=NULL, altura=NULL, telefono1=NULL, telefono2=NULL, email=NULL,
                       dato1=NULL, dato2=NULL, dato3=NULL, dato4=NULL, memo=NULL, foto=NULL, moodle_username='', moodle_sync=0,
                       acepta_comunicaciones=NULL, acepta_comunicaciones_fecha=NULL, activo=0, fecha_baja=COALESCE(fecha_baja, @hoy), anonimizado_fecha=@hoy
                 WHERE id=@c
                """);
            // Only text that exists is replaced: NULL stays NULL and any other detail or error
            // becomes '(anonimizado)', so the log keeps its rows and the fact that an error
            // happened.
            Ej("""
                UPDATE Moodle_Log SET detalle = CASE WHEN detalle IS NULL THEN NULL ELSE '(anonimizado)' END,
                                      error = CASE WHEN error IS NULL THEN NULL ELSE '(anonimizado)' END WHERE cliente_id=@c
                """);
            // The UPDATE above leaves moodle_user_id untouched, so reading it inside the same
            // transaction reports whether a linked Moodle account id is still on record for this
            // client.
            r.MoodlePendiente = Convert.ToInt64(Sql.Escalar(conn, tx, "SELECT moodle_user_id FROM Clientes WHERE id=@c",
                                                            ("@c", clienteId)), CultureInfo.InvariantCulture) > 0;
            // The guardian row and the signer's name, NIF and notes on past consents go, but the
            // consent rows stay with their type, date, version and outcome.
            Ej("DELETE FROM Clientes_Tutores WHERE cliente_id=@c");
            Ej("UPDATE Consentimientos SET firmante=NULL, firmante_nif=NULL, notas=NULL WHERE cliente_id=@c");
            // The counts returned by these deletes are reported back in the result.
            r.Comunicaciones = Ej("DELETE FROM Comunicaciones WHERE cliente_id=@c");
            r.Accesos = Ej("DELETE FROM Accesos WHERE cliente_id=@c");
            Ej("DELETE FROM Tarjetas_Acceso WHERE cliente_id=@c");
            r.Documentos = Ej("DELETE FROM Documentos_Cliente WHERE cliente_id=@c");
            // Delivery records of the client's invoices keep their link to the invoice but lose
            // the recipient.
            Ej("UPDATE Facturas_Envios SET destinatario='(anonimizado)' WHERE factura_id IN (SELECT id FROM Facturas WHERE cliente_id=@c)");
            // Deletes only accounts that no invoice uses as cuenta_cargo_id; the subquery looks at
            // every invoice, so an account referenced by any invoice survives this step.
            r.CuentasBorradas = Ej("""
                DELETE FROM Cliente_Cuenta_Bancaria WHERE cliente_id=@c
                   AND id NOT IN (SELECT cuenta_cargo_id FROM Facturas WHERE cuenta_cargo_id IS NOT NULL)
                """);
            // Runs after the delete, so it reaches only the surviving accounts, those used to
            // charge invoices. Spaces are removed and only the first four and last four characters
            // kept: 'ES76 1234 5678 9012 3456 7890' becomes 'ES76****7890'. The accounts are also
            // deactivated, stop being principal and get a leave date if they had none.
            r.CuentasEnmascaradas = Ej("""
                UPDATE Cliente_Cuenta_Bancaria SET iban = substr(replace(iban, ' ', ''), 1, 4) || '****' || substr(replace(iban, ' ', ''), -4),
                       titular='Anonimizado', nif_titular=NULL, descripcion=NULL, bic=NULL, activa=0, es_principal=0,
                       fecha_baja=COALESCE(fecha_baja, @hoy)
                 WHERE cliente_id=@c
                """);
            // Open erasure requests of this client are closed as attended with today's date and a
            // fixed reply; other request types and requests already answered are left as they are.
            r.SolicitudesAtendidas = Ej("""
                UPDATE Solicitudes_Derechos SET estado='atendida', fecha_respuesta=@hoy,
                       respuesta='Cliente anonimizado. Se conservan las facturas emitidas por obligación legal.'
                 WHERE cliente_id=@c AND tipo='supresion' AND estado='pendiente'
                """);
            // Nothing above becomes visible until this commit; an exception earlier leaves the
            // transaction uncommitted, and disposing it rolls the statements back.
            tx.Commit();
            return r;
        }

        // ---------------------------------------------------------- gating

        public static bool Contratado =>
            _contratadoForzado ?? LicenciaService.PermiteServicio("rgpd");

        /// <summary>
        /// Overrides Contratado for every instance, since the field is static; passing null goes
        /// back to the licence check.
        /// </summary>
        public static void ForzarContratadoParaPruebas(bool? valor) => _contratadoForzado = valor;

        /// <summary>
        /// Value for the usuario_id columns: the logged-in user's id, or DBNull when Session.UserId
        /// is 0 or less.
        /// </summary>
        private static object Usuario() => Session.UserId > 0 ? (object)Session.UserId : DBNull.Value;

        /// <summary>
        /// Shared guard used before reading or writing client data: returns the client or throws a
        /// business error the user can read.
        /// </summary>
        private static Cliente ClienteExistente(int id) =>
            ClienteRepository.GetById(id) ?? throw new ReglaNegocioException("El cliente no existe.");

        // ------------------------------------------------------- textos vigentes

        /// <summary>El texto vigente de un literal. Si nunca se ha guardado, se siembra la
        /// versión 1 con la plantilla por defecto: así siempre hay algo que firmar y el
        /// consentimiento queda referido a una versión concreta.</summary>
        public TextoRgpd TextoVigente(string clave)
        {
            // An unknown key throws ArgumentException, not ReglaNegocioException, and does so
            // before any connection is opened.
            ValidarClave(clave);

            using var conn = Db.Abrir();
            // Usual path: when any version exists the highest one is returned with no transaction.
            var vigente = LeerTexto(conn, null, clave, null);
            if (vigente is not null) return vigente;

            // No existe: se siembra y se vuelve a leer dentro de la misma transacción.
            using var tx = conn.BeginTransaction();
            // The lookup is repeated inside the transaction, so the seed is only inserted when the
            // key is still empty at that point.
            vigente = LeerTexto(conn, tx, clave, null);
            if (vigente is null)
            {
                // The seed is the template from RgpdTextos.PorDefecto, stored as version 1 with
                // the current user and time.
                InsertarTexto(conn, tx, clave, 1, RgpdTextos.PorDefecto(clave));
                vigente = LeerTexto(conn, tx, clave, null);
            }
            tx.Commit();
            // Non-null here: the row was either found or just inserted in this transaction.
            return vigente!;
        }

        /// <summary>Una versión concreta (la que firmó un consentimiento), o null si no existe.</summary>
        public TextoRgpd? Texto(string clave, int version)
        {
            // Returns null both for an unknown key and for a version number that was never stored.
            using var conn = Db.Abrir();
            return LeerTexto(conn, null, clave, version);
        }

        /// <summary>Todas las versiones de un literal, la más reciente primero.</summary>
        public List<TextoRgpd> Versiones(string clave)
        {
            // No key validation here: an unknown key simply yields an empty list.
            var r = new List<TextoRgpd>();
            using var conn = Db.Abrir();
            using var cmd = Sql.Cmd(conn,
                "SELECT * FROM Rgpd_Textos WHERE clave=@c ORDER BY version DESC", null);
            cmd.Parameters.AddWithValue("@c", clave);
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) r.Add(LeerTexto(rd));
            return r;
        }

        /// <summary>Guarda una nueva versión del texto. Solo si cambia: guardar lo mismo
        /// varias veces no debe ensuciar el historial.</summary>
        public int GuardarTexto(string clave, string? texto)
        {
            ValidarClave(clave);
            // Normalisation runs before the emptiness test and the comparison, so texts that
            // differ only in what Normalizar changes count as equal and create no version.
            var t = RgpdTextos.Normalizar(texto);

            // Los pies pueden quedar vacíos a propósito; el resto no.
            var vacioPermitido = clave is "pie_facturas" or "pie_emails";
            // Only the two footers may be saved empty; a blank footer template makes PieActual
            // return null, so documents then go out with no footer.
            if (t.Length == 0 && !vacioPermitido)
                throw new ReglaNegocioException(
                    $"El texto «{RgpdTextos.Nombre(clave)}» no puede quedar vacío.");

            // TextoVigente may seed version 1 here, so the first edit of a text that was never
            // stored becomes version 2, with version 1 keeping the default template.
            var vigente = TextoVigente(clave);
            if (RgpdTextos.Normalizar(vigente.Texto) == t)
                return vigente.Version;      // igual que lo vigente: no se crea versión

            using var conn = Db.Abrir();
            using var tx = conn.BeginTransaction();
            // The next number is MAX+1, read in the same transaction as the insert; for a key
            // holding versions 1 to 3 the new one is 4, and for a key with none COALESCE gives 1.
            var version = Convert.ToInt32(Sql.Escalar(conn, tx,
                "SELECT COALESCE(MAX(version), 0) + 1 FROM Rgpd_Textos WHERE clave=@c", ("@c", clave)));
            InsertarTexto(conn, tx, clave, version, t);
            tx.Commit();
            return version;
        }

        /// <summary>
        /// Whitelist check against RgpdTextos.Claves, run by TextoVigente and GuardarTexto before
        /// they read, seed or write.
        /// </summary>
        private static void ValidarClave(string clave)
        {
            if (!RgpdTextos.Claves.Contains(clave))
                throw new ArgumentException("Texto RGPD desconocido: " + clave, nameof(clave));
        }

        /// <summary>
        /// Inserts one version; the caller owns the transaction and chooses the number. The text is
        /// normalised again, so the seeded default is stored in the same form as edited texts.
        /// </summary>
        private void InsertarTexto(SQLiteConnection conn, SQLiteTransaction tx,
                                   string clave, int version, string texto) =>
            Sql.Ejecutar(conn, tx, """
                INSERT INTO Rgpd_Textos (clave, version, texto, fecha_hora, usuario_id)
                VALUES (@c, @v, @t, @f, @u)
                """,
                ("@c", clave), ("@v", version), ("@t", RgpdTextos.Normalizar(texto)),
                ("@f", Sql.FechaHora(_ahora())), ("@u", Usuario()));

        /// <summary>
        /// With no version it returns the highest-numbered row, which is the current text; with a
        /// version, that exact row; null when nothing matches.
        /// </summary>
        private static TextoRgpd? LeerTexto(SQLiteConnection conn, SQLiteTransaction? tx,
                                            string clave, int? version)
        {
            var sql = version is null
                ? "SELECT * FROM Rgpd_Textos WHERE clave=@c ORDER BY version DESC LIMIT 1"
                : "SELECT * FROM Rgpd_Textos WHERE clave=@c AND version=@v";
            using var cmd = Sql.Cmd(conn, sql, tx);
            cmd.Parameters.AddWithValue("@c", clave);
            if (version is int v) cmd.Parameters.AddWithValue("@v", v);
            using var rd = cmd.ExecuteReader();
            return rd.Read() ? LeerTexto(rd) : null;
        }

        /// <summary>
        /// Maps one Rgpd_Textos row; usuario_id is nullable because a version stored with no user
        /// in session holds NULL.
        /// </summary>
        private static TextoRgpd LeerTexto(SQLiteDataReader r) => new()
        {
            Id = Sql.Int(r, "id"),
            Clave = Sql.Str(r, "clave"),
            Version = Sql.Int(r, "version"),
            Texto = Sql.Str(r, "texto"),
            FechaHora = Sql.Fecha(r, "fecha_hora"),
            UsuarioId = Sql.IntN(r, "usuario_id"),
        };

        // --------------------------------------------------------- Rgpd_Ajustes

        public string? Ajuste(string clave)
        {
            // Returns null for a missing key and for a key stored as NULL; the 'as string' cast
            // also turns any non-text value into null.
            using var conn = Db.Abrir();
            return Sql.Escalar(conn, null,
                "SELECT valor FROM Rgpd_Ajustes WHERE clave=@c", ("@c", clave)) as string;
        }

        /// <summary>
        /// Public wrapper that writes one setting on its own connection, with no transaction.
        /// </summary>
        public void GuardarAjuste(string clave, string? valor)
        {
            using var conn = Db.Abrir();
            GuardarAjuste(conn, null, clave, valor);
        }

        /// <summary>Escribe un ajuste. Un valor vacío se guarda como NULL.</summary>
        private static void GuardarAjuste(SQLiteConnection conn, SQLiteTransaction? tx,
                                          string clave, string? valor) =>
            Sql.Ejecutar(conn, tx, """
                INSERT INTO Rgpd_Ajustes (clave, valor) VALUES (@c, @v)
                ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor
                """,
                ("@c", clave), ("@v", string.IsNullOrWhiteSpace(valor) ? null : valor.Trim()));

        // ------------------------------------------------------------ responsable

        // Claves de los datos del responsable, en el orden en que se guardan.
        private static readonly string[] ClavesResponsable =
        {
            "responsable_nombre", "responsable_nif", "responsable_direccion",
            "responsable_email", "responsable_telefono",
            "dpd_nombre", "dpd_email", "dpd_telefono",
        };

        /// <summary>Los datos del responsable tal como están guardados, sin completar.</summary>
        public DatosResponsable ResponsableGuardado()
        {
            // Rows are collected into a dictionary keyed by clave, so any key that was never saved
            // reads back as null; the LIKE filter brings only the controller and DPD keys.
            var d = new Dictionary<string, string?>();
            String? G(string k) => d.TryGetValue(k, out var v) ? v : null;

            using var conn = Db.Abrir();
            using var cmd = Sql.Cmd(conn,
                "SELECT clave, valor FROM Rgpd_Ajustes WHERE clave LIKE 'responsable_%' OR clave LIKE 'dpd_%'", null);
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) d[Sql.Str(rd, "clave")] = Sql.Str(rd, "valor");

            return new DatosResponsable
            {
                Nombre = G("responsable_nombre"), Nif = G("responsable_nif"),
                Direccion = G("responsable_direccion"), Email = G("responsable_email"),
                Telefono = G("responsable_telefono"),
                DpdNombre = G("dpd_nombre"), DpdEmail = G("dpd_email"), DpdTelefono = G("dpd_telefono"),
            };
        }

        public void GuardarResponsable(DatosResponsable d)
        {
            // A null argument is treated as an empty form, which clears all eight stored values.
            d ??= new DatosResponsable();
            // Validation is only the presence of '@' in non-blank addresses; blank values pass and
            // are stored as NULL.
            if (!string.IsNullOrWhiteSpace(d.Email) && !d.Email.Contains('@'))
                throw new ReglaNegocioException("El email para ejercer los derechos no es válido.");
            if (!string.IsNullOrWhiteSpace(d.DpdEmail) && !d.DpdEmail.Contains('@'))
                throw new ReglaNegocioException("El email del delegado de protección de datos no es válido.");

            // Must follow the order of ClavesResponsable exactly: element i of this array is
            // stored under key i.
            string?[] valores =
                { d.Nombre, d.Nif, d.Direccion, d.Email, d.Telefono, d.DpdNombre, d.DpdEmail, d.DpdTelefono };

            using var conn = Db.Abrir();
            // All eight keys are written in one transaction, so a failure part-way leaves the
            // previous set in place.
            using var tx = conn.BeginTransaction();
            for (int i = 0; i < ClavesResponsable.Length; i++)
                GuardarAjuste(conn, tx, ClavesResponsable[i], valores[i]);
            tx.Commit();
        }

        /// <summary>Los datos del responsable: los guardados, completados con los del centro.</summary>
        public DatosResponsable Responsable(Infrastructure.DatosCentro? centro) =>
            Combinar(ResponsableGuardado(), centro);

        /// <summary>Lo guardado tiene prioridad; lo que falte se toma del centro.</summary>
        public static DatosResponsable Combinar(DatosResponsable? guardado, Infrastructure.DatosCentro? centro)
        {
            // Missing inputs become empty objects, so the merge also works with no saved data and
            // no centre data.
            guardado ??= new DatosResponsable();
            centro ??= new Infrastructure.DatosCentro();
            // Returns the first non-blank of the two values, trimmed, or null when both are blank.
            String? O(string? a, string? b)
            {
                if (!string.IsNullOrWhiteSpace(a)) return a.Trim();
                return string.IsNullOrWhiteSpace(b) ? null : b.Trim();
            }

            // Builds the fallback address from the centre's fields, skipping blanks: 'C/ Mayor 1',
            // postcode '28001', town 'Madrid' and province 'Madrid' give 'C/ Mayor 1, 28001
            // Madrid, Madrid'; with no postcode the middle part trims to 'Madrid'.
            var direccion = string.Join(", ", new[]
            {
                centro.direccion,
                (centro.cp + " " + centro.poblacion).Trim(),
                centro.provincia,
            }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));

            // Saved values win field by field. The name falls back to the fiscal name, or to the
            // trade name when the fiscal one is blank; the town always comes from the centre; the
            // DPD fields have no fallback and stay null unless saved.
            return new DatosResponsable
            {
                Nombre    = O(guardado.Nombre, string.IsNullOrWhiteSpace(centro.nombre_fiscal)
                                ? centro.nombre_comercial : centro.nombre_fiscal),
                Nif       = O(guardado.Nif, centro.nif),
                Direccion = O(guardado.Direccion, direccion),
                Poblacion = O(null, centro.poblacion),
                Email     = O(guardado.Email, centro.email),
                Telefono  = O(guardado.Telefono, centro.telefono),
                DpdNombre = O(guardado.DpdNombre, null),
                DpdEmail  = O(guardado.DpdEmail, null),
                DpdTelefono = O(guardado.DpdTelefono, null),
            };
        }

        // ------------------------------------------------------ qué se firma

        /// <summary>Las casillas de consentimiento que se firman en la ficha del cliente.
        /// Se persiste como una lista de TIPOS separada por comas; los tipos desconocidos se
        /// descartan al leer.</summary>
        public List<string> TiposPedidos()
        {
            // A setting never saved, or saved blank (stored as NULL by GuardarAjuste), yields the
            // default list.
            var guardado = Ajuste("tipos_pedidos");
            if (guardado is null)
                return new List<string>(TipoConsentimiento.PedidosPorDefecto);

            var elegidos = guardado.Split(',').Select(s => s.Trim()).ToList();
            // en el orden canónico de TipoConsentimiento.Todos, no en el del usuario
            return TipoConsentimiento.Todos.Where(elegidos.Contains).ToList();
        }

        /// <summary>El de tratamiento de datos no se puede quitar: es la base del formulario.</summary>
        public void GuardarTiposPedidos(IEnumerable<string> tipos)
        {
            // Invalid types are dropped silently and duplicates removed before the required check;
            // a null argument counts as an empty list and so fails that check.
            var lista = (tipos ?? Enumerable.Empty<string>()).Where(TipoConsentimiento.Valido).Distinct().ToList();
            if (!lista.Contains("tratamiento"))
                throw new ReglaNegocioException(
                    "El consentimiento de tratamiento de datos (alta como socio) no se puede quitar: es la base del formulario.");
            // Stored in canonical order, comma-separated with no spaces, the same form
            // TiposPedidos reads back.
            GuardarAjuste("tipos_pedidos",
                          string.Join(",", TipoConsentimiento.Todos.Where(lista.Contains)));
        }

        // ------------------------------------------------------------- tutor / representante legal

        /// <summary>El tutor registrado del cliente, o null si no lo hay.</summary>
        public TutorCliente? Tutor(int clienteId)
        {
            // At most one guardian per client, since GuardarTutor upserts on cliente_id, so only
            // the first row is read.
            using var conn = Db.Abrir();
            using var cmd = Sql.Cmd(conn,
                "SELECT * FROM Clientes_Tutores WHERE cliente_id=@c", null);
            cmd.Parameters.AddWithValue("@c", clienteId);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return null;
            return new TutorCliente
            {
                ClienteId = clienteId,
                Nombre = Sql.Str(rd, "nombre"),
                Nif = Sql.Str(rd, "nif"),
                Relacion = Sql.Str(rd, "relacion"),
                Telefono = Sql.Str(rd, "telefono"),
                Email = Sql.Str(rd, "email"),
            };
        }

        public void GuardarTutor(TutorCliente? t)
        {
            // A null argument is a programming error rather than a business one; after it come the
            // licence check, the client's existence and the e-mail format, in that order.
            if (t is null) throw new ArgumentNullException(nameof(t));
            LicenciaService.ExigirEscritura("modificar clientes");
            ClienteExistente(t.ClienteId);
            if (!string.IsNullOrWhiteSpace(t.Email) && !t.Email.Contains('@'))
                throw new ReglaNegocioException("El email del tutor no es válido.");

            using var conn = Db.Abrir();
            if (string.IsNullOrWhiteSpace(t.Nombre))
            {   // sin nombre no hay tutor: se borra el registro
                Sql.Ejecutar(conn, null, "DELETE FROM Clientes_Tutores WHERE cliente_id=@c",
                             ("@c", t.ClienteId));
                return;
            }

            // Upsert keyed on cliente_id: a second save replaces the guardian's fields instead of
            // adding a row. Optional fields are trimmed and passed through Sql.Nulo before
            // binding.
            Sql.Ejecutar(conn, null, """
                INSERT INTO Clientes_Tutores (cliente_id, nombre, nif, relacion, telefono, email)
                VALUES (@c, @n, @nif, @r, @t, @e)
                ON CONFLICT(cliente_id) DO UPDATE SET nombre=excluded.nombre, nif=excluded.nif,
                    relacion=excluded.relacion, telefono=excluded.telefono, email=excluded.email
                """,
                ("@c", t.ClienteId), ("@n", t.Nombre.Trim()), ("@nif", Sql.Nulo(t.Nif?.Trim())),
                ("@r", Sql.Nulo(t.Relacion?.Trim())), ("@t", Sql.Nulo(t.Telefono?.Trim())),
                ("@e", Sql.Nulo(t.Email?.Trim())));
        }

        // ----------------------------------------------------- consentimientos

        /// <summary>Todo el historial de un cliente, de lo más reciente a lo más antiguo.
        /// Los registros no se tocan nunca: el estado actual es el último de cada tipo.</summary>
        public List<ConsentimientoRegistrado> Historial(int clienteId)
        {
            // The LEFT JOIN keeps entries whose user row is gone; ordering by date and then id
            // puts the latest entry of each type first, which Situacion relies on.
            var r = new List<ConsentimientoRegistrado>();
            using var conn = Db.Abrir();
            using var cmd = Sql.Cmd(conn, """
                SELECT c.*, u.username FROM Consentimientos c LEFT JOIN Usuarios u ON u.id = c.usuario_id
                             WHERE c.cliente_id=@c ORDER BY c.fecha DESC, c.id DESC
                """, null);
            cmd.Parameters.AddWithValue("@c", clienteId);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                r.Add(new ConsentimientoRegistrado
                {
                    Id = Sql.Int(rd, "id"),
                    ClienteId = clienteId,
                    Tipo = Sql.Str(rd, "tipo"),
                    Version = Sql.IntN(rd, "version"),
                    Fecha = Sql.Fecha(rd, "fecha"),
                    Otorgado = Sql.Int(rd, "otorgado") == 1,
                    Medio = Sql.Str(rd, "medio"),
                    Firmante = Sql.Str(rd, "firmante"),
                    FirmanteNif = Sql.Str(rd, "firmante_nif"),
                    Notas = Sql.Str(rd, "notas"),
                    UsuarioId = Sql.IntN(rd, "usuario_id"),
                    Usuario = Sql.Str(rd, "username"),   // el usuario puede faltar
                });
            }
            return r;
        }

        /// <summary>La situación de cada consentimiento de un cliente. Para las comunicaciones
        /// comerciales cuenta también <c>Clientes.acepta_comunicaciones</c>: si no consta,
        /// el consentimiento tampoco.</summary>
        public List<SituacionConsentimiento> Situacion(int clienteId)
        {
            // Each call reloads the requested types, the history and the marketing flag; being a
            // minor is judged on the service's today, not on each consent's date.
            var cliente = ClienteExistente(clienteId);
            var pedidos = TiposPedidos();
            var historial = Historial(clienteId);
            var comercial = AceptaComunicaciones(clienteId);
            var menor = RgpdTextos.EsMenor(cliente.FechaNacimiento, Hoy);

            var r = new List<SituacionConsentimiento>();
            // Every known type is returned, requested or not; callers such as Resumen filter on
            // Pedido and Aplica.
            foreach (var tipo in TipoConsentimiento.Todos)
            {
                // Solo el último de cada tipo cuenta: uno posterior revoca o reafirma.
                var ult = historial.FirstOrDefault(h => h.Tipo == tipo);
                // Reading VersionVigente may seed a missing text through TextoVigente. Aplica is
                // false only for the minors' consent of a client who is not a minor today.
                var situacion = new SituacionConsentimiento
                {
                    Tipo = tipo,
                    Pedido = pedidos.Contains(tipo),
                    Aplica = tipo != "menores" || menor,
                    VersionVigente = TextoVigente(TipoConsentimiento.ClaveTexto(tipo)).Version,
                    Estado = ult is null ? EstadoConsentimiento.NoConsta
                           : ult.Otorgado ? EstadoConsentimiento.Otorgado
                                          : EstadoConsentimiento.Revocado,
                    Fecha = ult?.Fecha,
                    Version = ult?.Version,
                    Medio = ult?.Medio,
                    Firmante = ult?.Firmante,
                };

                // Comercial: si el indicador del cliente no consta, tampoco el consentimiento.
                if (tipo == "comercial" && comercial is null)
                {
                    // The flag on the client row overrides the history: with it NULL, even a
                    // granted marketing consent reports no state, date, version or medium.
                    situacion.Estado = EstadoConsentimiento.NoConsta;
                    situacion.Fecha = null;
                    situacion.Version = null;
                    situacion.Medio = null;
                }

                r.Add(situacion);
            }
            return r;
        }

        /// <summary>Registra un consentimiento (otorgado o revocado). Siempre inserta una
        /// fila nueva: es una anotación, no una edición. Se guarda la versión vigente del
        /// texto, salvo en las anotaciones.</summary>
        public int Registrar(int clienteId, string tipo, bool otorgado, string medio,
                             DateTime? fecha = null, string? notas = null)
        {
            // Checks run in order: licence, type, medium, client, anonymisation, date, then the
            // guardian rules, so the first failing one decides the message.
            LicenciaService.ExigirEscritura("registrar consentimientos");
            if (!TipoConsentimiento.Valido(tipo))
                throw new ReglaNegocioException("Tipo de consentimiento desconocido.");
            if (!MedioConsentimiento.Todos.Contains(medio))
                throw new ReglaNegocioException("Indique cómo consta el consentimiento (papel firmado o digital).");

            var cliente = ClienteExistente(clienteId);
            if (EstaAnonimizado(clienteId))
                throw new ReglaNegocioException("El cliente está anonimizado: no se pueden registrar consentimientos.");

            // Defaults to today with the time dropped; a date after today is refused.
            var f = (fecha ?? Hoy).Date;
            if (f > Hoy) throw new ReglaNegocioException("La fecha del consentimiento no puede ser posterior a hoy.");

            // Guardian rules: granting the minors' consent always needs a guardian; granting any
            // consent needs one when RgpdTextos.NecesitaTutorParaConsentir holds for the birth
            // date on the consent date. Revocations never need one.
            var tutor = Tutor(clienteId);
            if (tipo == "menores" && otorgado && tutor is null)
                throw new ReglaNegocioException(
                    "Indique primero los datos del padre, madre o tutor, que es quien firma este consentimiento.");
            if (otorgado && tutor is null && RgpdTextos.NecesitaTutorParaConsentir(cliente.FechaNacimiento, f))
                throw new ReglaNegocioException(
                    "El socio es menor de 14 años: el consentimiento lo da su padre, madre o tutor (art. 7 LOPDGDD). Indique antes sus datos.");

            // Si hay tutor y el socio es menor en esa fecha, firma el tutor.
            var usarTutor = tutor is not null && RgpdTextos.EsMenor(cliente.FechaNacimiento, f);
            // Entries with the 'anotacion' medium store no version, so InformeConsentimientos
            // shows them as plain 'Sí' and never as an old text; any other medium stores the
            // current version, seeding it if needed.
            int? version = medio == "anotacion"
                ? null
                : TextoVigente(TipoConsentimiento.ClaveTexto(tipo)).Version;

            using var conn = Db.Abrir();
            // The signer columns are filled from the guardian only when usarTutor holds; otherwise
            // they stay NULL.
            Sql.Ejecutar(conn, null, """
                INSERT INTO Consentimientos (cliente_id, tipo, version, fecha, otorgado, medio, firmante, firmante_nif, notas, usuario_id, fecha_registro)
                VALUES (@c, @t, @v, @f, @o, @m, @fi, @fn, @n, @u, @r)
                """,
                ("@c", clienteId), ("@t", tipo), ("@v", (object?)version ?? DBNull.Value),
                ("@f", Sql.Fecha(f)), ("@o", otorgado ? 1 : 0), ("@m", medio),
                ("@fi", usarTutor ? (object?)tutor!.Nombre : DBNull.Value),
                ("@fn", usarTutor ? Sql.Nulo(tutor!.Nif) : DBNull.Value),
                ("@n", Sql.Nulo(notas?.Trim())), ("@u", Usuario()),
                ("@r", Sql.FechaHora(_ahora())));
            // last_insert_rowid() is tied to the connection, so it must run on the same connection
            // as the INSERT to return this row's id.
            return Convert.ToInt32(Sql.Escalar(conn, null, "SELECT last_insert_rowid()"));
        }

        /// <summary>Resumen de una línea para las listas: «5 de 5 otorgados», o «3 de 5;
        /// faltan cesión y comunicaciones comerciales». Los que no aplican no cuentan.
        /// También señala los textos desfasados.</summary>
        public string Resumen(int clienteId)
        {
            // Only requested consents that apply are counted. Example: five of them, three granted
            // and two missing, give '3 de 5 otorgados. Faltan: ' followed by the two short names
            // in lower case, and a final full stop.
            var situacion = Situacion(clienteId).Where(x => x.Pedido && x.Aplica).ToList();
            var faltan = situacion.Where(x => x.Falta).Select(x => TipoConsentimiento.NombreCorto(x.Tipo).ToLower(Es)).ToList();
            var desfasados = situacion.Where(x => x.VersionAntigua).Select(x => TipoConsentimiento.NombreCorto(x.Tipo).ToLower(Es)).ToList();
            var otorgados = situacion.Count(x => x.Estado == EstadoConsentimiento.Otorgado);

            var r = $"{otorgados} de {situacion.Count} otorgados";
            if (faltan.Count > 0) r += ". Faltan: " + string.Join(", ", faltan);
            if (desfasados.Count > 0) r += ". Con texto antiguo: " + string.Join(", ", desfasados);
            return r + ".";
        }

        /// <summary>El indicador de comunicaciones del cliente: null = no consta,
        /// false = ha dicho que no, true = ha dicho que sí.</summary>
        private static bool? AceptaComunicaciones(int clienteId)
        {
            // No row or NULL means not recorded (null); 1 means yes and any other number means no.
            using var conn = Db.Abrir();
            var v = Sql.Escalar(conn, null, "SELECT acepta_comunicaciones FROM Clientes WHERE id=@c",
                                ("@c", clienteId));
            return v is null || v == DBNull.Value ? null : Convert.ToInt32(v, CultureInfo.InvariantCulture) == 1;
        }

        /// <summary>¿Está anonimizado el cliente?</summary>
        public bool EstaAnonimizado(int clienteId)
        {
            // Any non-empty anonimizado_fecha marks the client as anonymised; an unknown id reads
            // as not anonymised.
            using var conn = Db.Abrir();
            var v = Sql.Escalar(conn, null, "SELECT anonimizado_fecha FROM Clientes WHERE id=@c",
                                ("@c", clienteId)) as string;
            return v is not null && v.Length > 0;
        }

        // --------------------------------------------------------------- informe

        /// <summary>Un cliente por fila con el estado actual de cada consentimiento pedido,
        /// versión firmada y los pendientes: lo que hay que renovar cuando un texto cambia.
        /// «Falta» = nunca anotado; «v1 antigua» = otorgado, pero con un texto anterior al
        /// vigente (hay que volver a pedírselo firmado con el nuevo); «Sí/No» = anotado.</summary>
        public Informe InformeConsentimientos(bool soloActivos = true, bool soloPendientes = false)
        {
            // The current version of every requested text is read once up front, seeding any
            // missing one, and reused for every row and for the filter line.
            var pedidos = TiposPedidos();
            var vigentes = pedidos.ToDictionary(t => t, t => TextoVigente(TipoConsentimiento.ClaveTexto(t)).Version);

            var inf = new Informe
            {
                Titulo = "Informe de consentimientos",
                Filtros = (soloActivos ? "Clientes activos" : "Todos los clientes")
                        + (soloPendientes ? " · solo con consentimientos pendientes" : "")
                        + " · versión vigente de cada texto: "
                        + string.Join(", ", pedidos.Select(t => TipoConsentimiento.NombreCorto(t) + " v" + vigentes[t])),
            };
            // Column order must match the order in which each row's cells are added below: number,
            // name, age, one per requested type, then pending.
            inf.Columnas.Add(new("Nº", true, 0.6f));
            inf.Columnas.Add(new("Cliente", false, 2.6f));
            inf.Columnas.Add(new("Edad", true, 0.6f));
            foreach (var t in pedidos)
                inf.Columnas.Add(new(TipoConsentimiento.NombreCorto(t), false, 1.3f));
            inf.Columnas.Add(new("Pendiente", false, 2.2f));

            inf.Notas.Add("«Falta»: el centro pide el consentimiento y no consta. " +
                          "«v1 antigua»: otorgado con un texto anterior al vigente (conviene que vuelva a firmar). " +
                          "«No»: revocado o no autorizado. " +
                          "El de menores solo se aplica a los menores de 18 años con fecha de nacimiento.");
            inf.Notas.Add("Plantillas y herramientas de ayuda para cumplir el RGPD y la LOPDGDD. " +
                          "No constituyen asesoramiento legal: revise los textos con su asesor o " +
                          "con su delegado de protección de datos antes de usarlos.");

            // La última anotación de cada (cliente, tipo) vale; las anteriores no cuentan.
            var ultimo = new Dictionary<(int, string), (bool otorgado, int? version)>();
            var clientes = new List<(int id, string nombre, DateTime? nacimiento, bool? comercial)>();
            // Keeps, for each client and type, the entry that has no later one by date and then by
            // id, the same order Historial uses, so this report and Situacion agree on which entry
            // is current.
            using (var conn = Db.Abrir())
            using (var cmd = Sql.Cmd(conn, """
                SELECT c.cliente_id, c.tipo, c.otorgado, c.version FROM Consentimientos c
                                 WHERE NOT EXISTS (SELECT 1 FROM Consentimientos d WHERE d.cliente_id = c.cliente_id AND d.tipo = c.tipo
                                                                   AND (d.fecha > c.fecha OR (d.fecha = c.fecha AND d.id > c.id)))
                """, null))
            using (var rd0 = cmd.ExecuteReader())
            {
                while (rd0.Read())
                    ultimo[(Sql.Int(rd0, "cliente_id"), Sql.Str(rd0, "tipo"))] =
                        (Sql.Int(rd0, "otorgado") == 1, Sql.IntN(rd0, "version"));
            }
            // Anonymised clients are never listed; soloActivos only adds a fixed SQL fragment,
            // never user text.
            using (var conn = Db.Abrir())
            using (var cmd = Sql.Cmd(conn, $"""
                SELECT id, nombre, apellidos, fecha_nacimiento, acepta_comunicaciones FROM Clientes
                                 WHERE anonimizado_fecha IS NULL{(soloActivos ? " AND activo = 1" : "")}
                              ORDER BY apellidos, nombre, id
                """, null))
            using (var rd = cmd.ExecuteReader())
            {
                while (rd.Read())
                {
                    DateTime? nac = null;
                    // An unreadable birth date is treated as unknown: the age cell stays empty and
                    // the client is not a minor for this report.
                    try { nac = Sql.FechaN(rd, "fecha_nacimiento"); } catch (FormatException) { }
                    var com = Sql.IntN(rd, "acepta_comunicaciones");   // null = no consta
                    // The name is 'surname, name' with stray separators trimmed off both ends: no
                    // surname and name 'Ana' gives 'Ana'.
                    clientes.Add((Sql.Int(rd, "id"), (Sql.Str(rd, "apellidos") + ", " + Sql.Str(rd, "nombre")).Trim(' ', ','),
                                  nac, com == null ? (bool?)null : com == 1));
                }
            }

            var conPendientes = 0;
            foreach (var (id, nombre, nacimiento, comercial) in clientes)
            {
                var menor = RgpdTextos.EsMenor(nacimiento, Hoy);
                var fila = new List<object?> { id, nombre, nacimiento is null ? null : (object?)RgpdTextos.Edad(nacimiento.Value, Hoy) };
                var pendientes = new List<string>();

                foreach (var tipo in pedidos)
                {
                    // The minors' consent does not apply to adults or to clients with no birth
                    // date, so it shows a dash and never counts as pending.
                    if (tipo == "menores" && !menor) { fila.Add("—"); continue; }

                    var tiene = ultimo.TryGetValue((id, tipo), out var u);
                    // Comercial: si el indicador del cliente no consta, falta.
                    if (tipo == "comercial" && comercial is null)
                    {
                        // A NULL marketing flag marks the consent as missing even when a grant is
                        // on record, matching Situacion.
                        tiene = false;
                    }

                    if (!tiene)
                    {
                        fila.Add("Falta");
                        pendientes.Add("falta " + TipoConsentimiento.NombreCorto(tipo).ToLower(Es));
                    }
                    else if (!u.otorgado)
                    {
                        fila.Add("No");
                    }
                    else if (u.version is int v && v < vigentes[tipo])
                    {
                        fila.Add("Sí · v" + v + " antigua");
                        pendientes.Add("renovar " + TipoConsentimiento.NombreCorto(tipo).ToLower(Es));
                    }
                    else
                    {
                        fila.Add(u.version is null ? "Sí" : "Sí · v" + u.version);
                    }
                }

                fila.Add(string.Join(", ", pendientes));
                // conPendientes counts every client with something pending, including rows left
                // out by soloPendientes, so the summary note covers the whole selection.
                if (pendientes.Count > 0) conPendientes++;
                if (!soloPendientes || pendientes.Count > 0) inf.Filas.Add(fila.ToArray());
            }

            // The summary note is built last, once all clients have been counted, and inserted
            // ahead of the other notes.
            inf.Notas.Insert(0, $"{clientes.Count} cliente(s) · {conPendientes} con algún consentimiento pendiente o por renovar.");
            return inf;
        }

        // ------------------------------------------------- pie de los documentos

        /// <summary>El pie legal de las facturas, rellenado con los datos del centro.
        /// Devuelve null si el servicio RGPD no está contratado o no hay texto.</summary>
        public static string? PieFacturasActual(Infrastructure.DatosCentro? centro)
            => PieActual("pie_facturas", centro);

        /// <summary>El pie que se añade a los correos, rellenado con los datos del centro.</summary>
        public static string? PieEmailsActual(Infrastructure.DatosCentro? centro)
            => PieActual("pie_emails", centro);

        /// <summary>Añade el pie de los correos al cuerpo, salvo que falte o ya esté.</summary>
        public static string? AnadirPieEmail(string? cuerpo, Infrastructure.DatosCentro? centro)
        {
            // No footer is added when the service is not contracted, the template is blank, or
            // reading failed; an empty body is returned unchanged.
            var pie = PieEmailsActual(centro);
            // The Contains test keeps the footer from being appended twice when a body that
            // already carries it is passed in again.
            if (string.IsNullOrWhiteSpace(pie) || string.IsNullOrEmpty(cuerpo) || cuerpo.Contains(pie)
                || cuerpo.Contains(pie.Replace("\n", Environment.NewLine)))
                return cuerpo;
            // Result: the body without trailing whitespace, a blank line, a dash on its own line,
            // then the footer with each \n replaced by the platform's line ending.
            return cuerpo.TrimEnd() + Environment.NewLine + Environment.NewLine + "—" + Environment.NewLine +
                   pie.Replace("\n", Environment.NewLine) + Environment.NewLine;
        }

        /// <summary>Lectura común de los pies. Un error de base de datos se anota y se
        /// devuelve null: el documento sale sin pie en lugar de fallar.</summary>
        private static string? PieActual(string clave, Infrastructure.DatosCentro? centro)
        {
            // Checked before any database access, so an uncontracted centre never opens a
            // connection to build footers.
            if (!Contratado) return null;
            try
            {
                // A fresh instance is needed because this method is static; it uses the local
                // clock through the default constructor.
                var svc = new RgpdService();
                var plantilla = svc.TextoVigente(clave).Texto;
                if (string.IsNullOrWhiteSpace(plantilla)) return null;

                // Footers are filled with controller and centre data only; the client, guardian
                // and date values are passed as null.
                return RgpdTextos.Rellenar(plantilla,
                    RgpdTextos.Valores(svc.Responsable(centro), centro?.nombre_comercial,
                        centro?.telefono, null, null, null));
            }
            catch (Exception e) when (e is SQLiteException || e is InvalidOperationException)
            {
                // Only SQLite and invalid-operation errors are logged and swallowed; any other
                // exception still reaches the caller.
                Logger.Escribir($"Pie RGPD: {e.Message}");
                return null;
            }
        }

        // ------------------------------------------------------- formulario

        /// <summary>El formulario RGPD de un cliente: datos del responsable, cláusula
        /// informativa y los textos de cada consentimiento pedido, ya rellenados.</summary>
        public FormularioConsentimiento Formulario(int clienteId, Infrastructure.DatosCentro? centro)
        {
            // Forms are refused for unknown clients and for anonymised ones.
            var cliente = ClienteExistente(clienteId);
            if (EstaAnonimizado(clienteId))
                throw new ReglaNegocioException("El cliente está anonimizado.");

            var tutor = Tutor(clienteId);
            var responsable = Responsable(centro);
            var menor = RgpdTextos.EsMenor(cliente.FechaNacimiento, Hoy);
            // One set of placeholder values, from controller, centre, client, guardian and today's
            // date, fills the clause and every section.
            var valores = RgpdTextos.Valores(responsable, centro?.nombre_comercial,
                                              centro?.telefono, cliente, tutor, Hoy);

            var clausula = TextoVigente("clausula");
            var f = new FormularioConsentimiento
            {
                Cliente = cliente, Tutor = tutor, Menor = menor, Responsable = responsable,
                Fecha = Hoy,
                Edad = cliente.FechaNacimiento is DateTime fn ? RgpdTextos.Edad(fn, Hoy) : null,
                Clausula = RgpdTextos.Rellenar(clausula.Texto, valores),
                VersionClausula = clausula.Version,
            };
            // Sections follow the requested types in canonical order; the minors' section is left
            // out when the client is not a minor today.
            foreach (var tipo in TiposPedidos())
            {
                if (tipo == "menores" && !menor) continue;
                var vigente = TextoVigente(TipoConsentimiento.ClaveTexto(tipo));
                // Only the treatment and minors' sections lack yes/no boxes; the rest are offered
                // as separate choices.
                f.Apartados.Add(new ApartadoFormulario
                {
                    Tipo = tipo,
                    Titulo = TipoConsentimiento.Nombre(tipo),
                    Texto = RgpdTextos.Rellenar(vigente.Texto, valores),
                    Version = vigente.Version,
                    ConCasillas = tipo is not "tratamiento" and not "menores",
                });
            }
            return f;
        }

        /// <summary>El texto vigente de un consentimiento, rellenado para un cliente:
        /// el formulario en papel y el asistente de alta lo ven antes de firmarlo.</summary>
        public TextoRgpd TextoConsentimiento(int clienteId, string tipo, Infrastructure.DatosCentro? centro)
        {
            // Returns a new object with the text filled in; the stored version keeps its
            // placeholders, and Id and Version still point at the row being signed.
            if (!TipoConsentimiento.Valido(tipo)) throw new ReglaNegocioException("Tipo de consentimiento desconocido.");
            var cliente = ClienteExistente(clienteId);
            var t = TextoVigente(TipoConsentimiento.ClaveTexto(tipo));
            var valores = RgpdTextos.Valores(Responsable(centro), centro?.nombre_comercial,
                                              centro?.telefono, cliente, Tutor(clienteId), Hoy);
            return new TextoRgpd { Id = t.Id, Clave = t.Clave, Version = t.Version,
                                    FechaHora = t.FechaHora, UsuarioId = t.UsuarioId, Texto = RgpdTextos.Rellenar(t.Texto, valores) };
        }

        // --------------------------------------------------- ayudas del centro

        public UsoDatosCentro UsoDatos()
        {
            // Each Hay test asks whether at least one matching row exists, treating a non-null
            // scalar as a match; the answers shape RegistroPropuesto.
            var uso = new UsoDatosCentro();
            using (var conn = Db.Abrir())
            {
                bool Hay(string sql) => Sql.Escalar(conn, null, sql) is not null;
                uso.Domiciliacion = Hay("SELECT 1 FROM Cliente_Cuenta_Bancaria LIMIT 1");
                uso.Accesos = Hay("SELECT 1 FROM Accesos LIMIT 1");
                uso.Fotos = Hay("SELECT 1 FROM Clientes WHERE foto IS NOT NULL LIMIT 1");
                uso.Salud = Hay("SELECT 1 FROM Consentimientos WHERE tipo='salud' LIMIT 1");
                // A minor is a client not anonymised whose birth date is later than 18 years
                // before SQLite's own date('now'), which is UTC and not the injected clock.
                uso.Menores = Hay("SELECT 1 FROM Clientes WHERE fecha_nacimiento IS NOT NULL AND anonimizado_fecha IS NULL AND fecha_nacimiento > date('now', '-18 years') LIMIT 1");
            }
            // Salud también cuenta si el centro pide ese consentimiento.
            uso.Salud |= TiposPedidos().Contains("salud");
            // Cloud backup comes from the backup service's contract status, not from this
            // database.
            uso.CopiaNube = CopiaNubeService.Contratada;
            return uso;
        }

        /// <summary>El registro de actividades propuesto según lo que el centro usa.
        /// Solo se usa si no hay uno guardado.</summary>
        public static List<ActividadTratamiento> RegistroPropuesto(UsoDatosCentro? uso)
        {
            // A null argument becomes an empty usage object, so the proposal still holds the
            // activities proposed regardless of usage.
            uso ??= new UsoDatosCentro();

            // Security measures text shared by every activity; some activities append a sentence
            // of their own to it.
            var medidas = "Acceso al programa con usuario y contraseña personales (almacenadas con hash " +
                          "PBKDF2) y roles; copias de seguridad verificadas" +
                          (uso.CopiaNube ? " y copia en la nube cifrada en el propio equipo (AES-256)" : "") +
                          "; equipos con antivirus y actualizaciones; deber de confidencialidad " +
                          "del personal; documentos en papel bajo llave.";

            var r = new List<ActividadTratamiento>
            {
                new()
                {
                    Nombre = "Gestión de socios y clientes",
                    Finalidad = "Alta de socios, inscripción en actividades y matrículas, gestión de " +
                                "citas y reservas, bonos y atención al socio.",
                    BaseJuridica = "Ejecución del contrato (art. 6.1.b RGPD).",
                    Interesados = "Socios y clientes" + (uso.Menores ? ", incluidos menores de edad, y sus representantes legales" : "") + ".",
                    CategoriasDatos = "Identificativos (nombre, apellidos, NIF, dirección, teléfono, email, fecha de nacimiento), datos de la actividad contratada, asistencia y citas" + (uso.Fotos ? ", fotografía de la ficha" : "") + ".",
                    Destinatarios = "No se ceden datos, salvo obligación legal. Encargados del " +
                                    "tratamiento: proveedor del programa de gestión y servicios informáticos.",
                    Transferencias = "No se prevén transferencias internacionales.",
                    Plazo = "Mientras se mantenga la relación y, después, durante el plazo de prescripción " +
                            "de las responsabilidades (en general, hasta 6 años).",
                    Medidas = medidas,
                },
                new()
                {
                    Nombre = "Facturación, cobros y contabilidad",
                    Finalidad = "Emisión de facturas, gestión de cuotas, cobros y devoluciones" +
                                (uso.Domiciliacion ? ", domiciliación bancaria (adeudos SEPA)" : "") +
                                " y cumplimiento de las obligaciones fiscales y contables" +
                                " (incluido VERI*FACTU).",
                    BaseJuridica = "Ejecución del contrato (art. 6.1.b RGPD) y obligación legal " +
                                   "(art. 6.1.c RGPD): normativa tributaria y mercantil.",
                    Interesados = "Socios y clientes que pagan, y titulares de las cuentas de cargo.",
                    CategoriasDatos = "Identificativos y fiscales (nombre, NIF, dirección), datos " +
                                      "económicos (importes, cobros y deudas)" +
                                      (uso.Domiciliacion ? ", datos bancarios (IBAN, titular y mandato SEPA)" : "") + ".",
                    Destinatarios = "Agencia Tributaria, entidades bancarias (gestión de cobros" +
                                    (uso.Domiciliacion ? " y remesas SEPA" : "") + ") y asesoría fiscal y contable.",
                    Transferencias = "No se prevén transferencias internacionales.",
                    Plazo = "Las facturas y los registros contables, al menos 6 años (art. 30 del Código " +
                            "de Comercio; 4 años por la normativa tributaria, art. 66 LGT)." +
                            (uso.Domiciliacion ? " El mandato SEPA, mientras se use y hasta 14 meses después " +
                                                 "del último adeudo." : ""),
                    Medidas = medidas + " Las facturas emitidas no se pueden modificar (solo anular o rectificar).",
                },
            };

            // Access control is proposed when the centre records accesses or keeps client photos.
            if (uso.Accesos || uso.Fotos)
                r.Add(new ActividadTratamiento
                {
                    Nombre = "Control de acceso a las instalaciones",
                    Finalidad = "Comprobar que quien accede es socio con la matrícula y el horario en " +
                                "vigor, y registrar las entradas y salidas.",
                    BaseJuridica = "Ejecución del contrato (art. 6.1.b RGPD) e interés legítimo en la " +
                                   "seguridad de las instalaciones (art. 6.1.f RGPD).",
                    Interesados = "Socios que acceden a las instalaciones.",
                    CategoriasDatos = "Identificativos, código del carné, fecha y hora de cada acceso" +
                                      (uso.Fotos ? " y fotografía para identificar al socio" : "") +
                                      ". No se usan datos biométricos.",
                    Destinatarios = "No se ceden datos.",
                    Transferencias = "No se prevén transferencias internacionales.",
                    Plazo = "Los registros de acceso, mientras sea socio; la foto, hasta la baja.",
                    Medidas = medidas,
                });

            // Client management, billing and communications are always in the proposal; health and
            // minors are added only when UsoDatos found them.
            r.Add(new ActividadTratamiento
            {
                Nombre = "Comunicaciones con los socios",
                Finalidad = "Avisos del servicio (cuotas pendientes, bienvenida, bonos, citas, envío de facturas) " +
                            "y, con consentimiento, comunicaciones comerciales.",
                BaseJuridica = "Ejecución del contrato para los avisos del servicio (art. 6.1.b RGPD); " +
                               "consentimiento para las comerciales (art. 6.1.a RGPD y art. 21 LSSI).",
                Interesados = "Socios y clientes.",
                CategoriasDatos = "Nombre, email, teléfono, contenido de las comunicaciones enviadas y " +
                                  "consentimiento para comunicaciones comerciales.",
                Destinatarios = "Proveedor del servicio de correo electrónico y, si se usa, de mensajería (WhatsApp).",
                Transferencias = "Las que pueda hacer el proveedor de mensajería o correo, según sus garantías " +
                                 "(cláusulas contractuales tipo o decisión de adecuación).",
                Plazo = "Mientras sea socio o hasta que retire el consentimiento para las comunicaciones comerciales.",
                Medidas = medidas,
            });

            if (uso.Salud)
                r.Add(new ActividadTratamiento
                {
                    Nombre = "Datos de salud y aptitud deportiva",
                    Finalidad = "Adaptar las actividades al estado de salud del socio y actuar en caso de urgencia.",
                    BaseJuridica = "Consentimiento explícito del interesado (art. 9.2.a RGPD).",
                    Interesados = "Socios que facilitan datos de salud o certificados de aptitud.",
                    CategoriasDatos = "Categoría especial: datos de salud (lesiones, patologías, alergias, certificado médico o de aptitud deportiva).",
                    Destinatarios = "No se ceden datos, salvo a los servicios sanitarios en caso de urgencia.",
                    Transferencias = "No se prevén transferencias internacionales.",
                    Plazo = "Mientras sea socio o hasta que retire el consentimiento.",
                    Medidas = medidas + " Acceso restringido al personal que lo necesita.",
                });

            if (uso.Menores)
                r.Add(new ActividadTratamiento
                {
                    Nombre = "Socios menores de edad",
                    Finalidad = "Gestionar la inscripción y las actividades de los menores y la relación con sus representantes legales.",
                    BaseJuridica = "Ejecución del contrato firmado por el representante legal (art. 6.1.b RGPD); consentimiento del representante legal para los menores de 14 años (art. 7 LOPDGDD).",
                    Interesados = "Menores de edad y sus padres, madres o tutores.",
                    CategoriasDatos = "Identificativos del menor y del representante legal, y los de la actividad.",
                    Destinatarios = "No se ceden datos.",
                    Transferencias = "No se prevén transferencias internacionales.",
                    Plazo = "Mientras se mantenga la relación y, después, durante los plazos legales.",
                    Medidas = medidas,
                });

            return r;
        }

        public List<ActividadTratamiento> RegistroActividades()
        {
            // A saved register wins only if it parses to a non-empty list; an empty list, a blank
            // setting or unreadable JSON all fall back to a fresh proposal built from current
            // usage.
            var guardado = Ajuste(AjusteRegistro);
            if (!string.IsNullOrWhiteSpace(guardado))
            {
                try
                {
                    var lista = JsonSerializer.Deserialize<List<ActividadTratamiento>>(guardado, JsonRegistro);
                    if (lista is not null && lista.Count > 0) return lista;
                }
                catch (JsonException e)
                {   // un JSON ilegible NO debe tirar el registro: se vuelve al propuesto
                    Logger.Escribir("Registro de actividades ilegible: " + e.Message);
                }
            }
            return RegistroPropuesto(UsoDatos());
        }

        public void GuardarRegistroActividades(IList<ActividadTratamiento>? actividades)
        {
            // At least one activity, each with a name, is required; every other field may be
            // blank.
            if (actividades is null || actividades.Count == 0)
                throw new ReglaNegocioException("El registro debe tener al menos una actividad de tratamiento.");
            foreach (var a in actividades)
                if (string.IsNullOrWhiteSpace(a.Nombre))
                    throw new ReglaNegocioException("Todas las actividades de tratamiento deben tener nombre.");
            // Serialised with JsonRegistro, so the stored JSON is indented and keeps accented
            // characters unescaped.
            GuardarAjuste(AjusteRegistro, JsonSerializer.Serialize(actividades.ToList(), JsonRegistro));
        }

        /// <summary>Descarta lo editado y vuelve a lo propuesto.</summary>
        public void RestablecerRegistroActividades() => GuardarAjuste(AjusteRegistro, null);

        // ------------------------------------------------------------- derechos

        /// <summary>Fecha límite de una solicitud: un mes desde la solicitud, prorrogable a
        /// tres (RGPD art. 12.3, LOPDGDD art. 12.2). Siempre hay que responder: también
        /// cuando se deniega (art. 12.4).</summary>
        public static DateTime FechaLimite(DateTime solicitud, bool prorrogada)
        {
            // The time of day is dropped and AddMonths clamps to the end of a shorter month: a
            // request made on 31 January gets 28 or 29 February, or 30 April when extended.
            var f = solicitud.Date;
            return f.AddMonths(prorrogada ? 3 : 1);
        }

        /// <summary>Pura, para poder probarla sin tocar el reloj del equipo.</summary>
        public static PlazoSolicitud Plazo(SolicitudDerecho s, DateTime hoy)
        {
            // Any state other than pending counts as answered, so attended and denied requests
            // never raise warnings.
            if (s.Estado != "pendiente") return PlazoSolicitud.Respondida;
            if (hoy.Date > s.FechaLimite.Date) return PlazoSolicitud.Vencida;
            // With a limit of 20 March, today 13 March leaves 7 days and is PorVencer, 12 March
            // leaves 8 and is EnPlazo, 21 March is Vencida; the limit day itself is PorVencer, not
            // Vencida.
            return (s.FechaLimite.Date - hoy.Date).TotalDays <= DiasAvisoSolicitud
                ? PlazoSolicitud.PorVencer
                : PlazoSolicitud.EnPlazo;
        }

        public int RegistrarSolicitud(SolicitudDerecho s)
        {
            if (s is null) throw new ArgumentNullException(nameof(s));
            LicenciaService.ExigirEscritura("registrar solicitudes de derechos");
            // Checks type, requester and date; a client id is optional, but when given it must
            // belong to an existing client.
            if (!TipoDerecho.Todos.Contains(s.Tipo))
                throw new ReglaNegocioException("Elija qué derecho se ejerce.");
            if (string.IsNullOrWhiteSpace(s.Solicitante))
                throw new ReglaNegocioException("Indique quién presenta la solicitud.");
            if (s.FechaSolicitud.Date > Hoy)
                throw new ReglaNegocioException("La fecha de la solicitud no puede ser posterior a hoy.");
            if (s.ClienteId is int idCli) ClienteExistente(idCli);   // FK válido o nulo

            using var conn = Db.Abrir();
            // Every request starts pending and not extended, with a one-month limit counted from
            // its own date.
            Sql.Ejecutar(conn, null, """
                INSERT INTO Solicitudes_Derechos (cliente_id, solicitante, tipo, fecha_solicitud, fecha_limite, prorrogada, medio, detalle, estado, usuario_id, fecha_registro)
                VALUES (@c, @s, @t, @f, @l, 0, @m, @d, 'pendiente', @u, @r)
                """,
                ("@c", (object?)s.ClienteId ?? DBNull.Value), ("@s", s.Solicitante.Trim()), ("@t", s.Tipo),
                ("@f", Sql.Fecha(s.FechaSolicitud.Date)),
                ("@l", Sql.Fecha(FechaLimite(s.FechaSolicitud, false))),
                ("@m", Sql.Nulo(s.Medio?.Trim())), ("@d", Sql.Nulo(s.Detalle?.Trim())),
                ("@u", Usuario()), ("@r", Sql.FechaHora(_ahora())));
            // Read on the same connection as the INSERT so the id returned is the new request's.
            return Convert.ToInt32(Sql.Escalar(conn, null, "SELECT last_insert_rowid()"));
        }

        /// <summary>Prorroga el plazo a tres meses. Solo dentro del primer mes y con un
        /// motivo, que queda anotado en la solicitud.</summary>
        public void Prorrogar(int id, string motivo)
        {
            LicenciaService.ExigirEscritura("modificar solicitudes de derechos");
            // Solicitud throws for an unknown id. An extension needs a pending request not yet
            // extended, today no later than the current limit, and a reason.
            var s = Solicitud(id);
            if (s.Estado != "pendiente") throw new ReglaNegocioException("La solicitud ya está respondida.");
            if (s.Prorrogada) throw new ReglaNegocioException("El plazo ya se ha prorrogado: el RGPD solo permite ampliarlo dos meses más.");
            if (Hoy > s.FechaLimite) throw new ReglaNegocioException("El plazo ya ha vencido: la prórroga se debe comunicar dentro del primer mes.");
            if (string.IsNullOrWhiteSpace(motivo)) throw new ReglaNegocioException("Indique el motivo de la prórroga (hay que comunicárselo al interesado).");

            using var conn = Db.Abrir();
            // The new limit is three months from the request date, not from the old limit: a
            // request of 15 January moves from 15 February to 15 April. The reason, prefixed with
            // today's date, is appended to the detail after a line feed (char(10)).
            Sql.Ejecutar(conn, null,
                "UPDATE Solicitudes_Derechos SET prorrogada = 1, fecha_limite = @l, detalle = TRIM(COALESCE(detalle, '') || char(10) || @m) WHERE id = @id",
                ("@l", Sql.Fecha(FechaLimite(s.FechaSolicitud, true))),
                ("@m", "Prórroga (" + Hoy.ToString("dd/MM/yyyy", Es) + "): " + motivo.Trim()),
                ("@id", id));
        }

        /// <param name="atendida">false = se ha denegado (también hay que responder).</param>
        public void Responder(int id, bool atendida, string? respuesta, DateTime? fecha = null)
        {
            LicenciaService.ExigirEscritura("modificar solicitudes de derechos");
            var s = Solicitud(id);
            // The reply date defaults to today and must lie between the request date and today; a
            // denial also needs a reason.
            var f = (fecha ?? Hoy).Date;
            if (f < s.FechaSolicitud.Date) throw new ReglaNegocioException("La respuesta no puede ser anterior a la solicitud.");
            if (f > Hoy) throw new ReglaNegocioException("La fecha de la respuesta no puede ser posterior a hoy.");
            if (!atendida && string.IsNullOrWhiteSpace(respuesta))
                throw new ReglaNegocioException("Indique el motivo por el que se deniega (hay que comunicárselo al interesado).");

            using var conn = Db.Abrir();
            // Sets the state to 'atendida' or 'denegada', both of which Plazo then treats as
            // answered.
            Sql.Ejecutar(conn, null,
                "UPDATE Solicitudes_Derechos SET estado = @e, fecha_respuesta = @f, respuesta = @r WHERE id = @id",
                ("@e", atendida ? "atendida" : "denegada"), ("@f", Sql.Fecha(f)),
                ("@r", Sql.Nulo(respuesta?.Trim())), ("@id", id));
        }

        /// <summary>
        /// Goes through Solicitudes with only the id filter, so row mapping is shared; an unknown
        /// id throws a business error.
        /// </summary>
        public SolicitudDerecho Solicitud(int id) =>
            Solicitudes(false, null, id).FirstOrDefault()
            ?? throw new ReglaNegocioException("La solicitud no existe.");

        public List<SolicitudDerecho> Solicitudes(bool soloPendientes = false, int? clienteId = null, int? id = null)
        {
            var r = new List<SolicitudDerecho>();
            // Only fixed fragments are appended; values are always bound as parameters. Pending
            // requests come first, nearest limit first; for other states the limit key is NULL, so
            // they fall back to request date, newest first, then id.
            var sql = "SELECT * FROM Solicitudes_Derechos WHERE 1=1"
                    + (soloPendientes ? " AND estado = 'pendiente'" : "")
                    + (clienteId is not null ? " AND cliente_id = @c" : "")
                    + (id is not null ? " AND id = @id" : "")
                    // Las pendientes, las que vencen antes arriba.
                    + " ORDER BY CASE estado WHEN 'pendiente' THEN 0 ELSE 1 END,"
                    + " CASE estado WHEN 'pendiente' THEN fecha_limite END,"
                    + " fecha_solicitud DESC, id DESC";

            using var conn = Db.Abrir();
            using var cmd = Sql.Cmd(conn, sql, null);
            // Each parameter is bound only when its filter fragment was added above.
            if (clienteId is int c) cmd.Parameters.AddWithValue("@c", c);
            if (id is int x) cmd.Parameters.AddWithValue("@id", x);
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) r.Add(LeerSolicitud(rd));
            return r;
        }

        /// <summary>
        /// fecha_respuesta is read as nullable, since requests that are still pending have no reply
        /// date.
        /// </summary>
        private static SolicitudDerecho LeerSolicitud(SQLiteDataReader r) => new()
        {
            Id = Sql.Int(r, "id"),
            ClienteId = Sql.IntN(r, "cliente_id"),
            Solicitante = Sql.Str(r, "solicitante"),
            Tipo = Sql.Str(r, "tipo"),
            FechaSolicitud = Sql.Fecha(r, "fecha_solicitud"),
            FechaLimite = Sql.Fecha(r, "fecha_limite"),
            Prorrogada = Sql.Int(r, "prorrogada") == 1,
            Medio = Sql.Str(r, "medio"),
            Detalle = Sql.Str(r, "detalle"),
            Estado = Sql.Str(r, "estado"),
            FechaRespuesta = Sql.FechaN(r, "fecha_respuesta"),
            Respuesta = Sql.Str(r, "respuesta"),
        };

        public AvisosSolicitudes Avisos()
        {
            var r = new AvisosSolicitudes();
            // Only pending requests are classified; those still in time are left out of both
            // lists.
            foreach (var s in Solicitudes(soloPendientes: true))
                switch (Plazo(s, Hoy))
                {
                    case PlazoSolicitud.Vencida: r.Vencidas.Add(s); break;
                    case PlazoSolicitud.PorVencer: r.PorVencer.Add(s); break;
                }
            return r;
        }
    }
}

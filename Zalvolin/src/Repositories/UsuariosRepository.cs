/*
 * Handles every read and write of the Usuarios table through short-lived connections from
 * Db.Abrir, one connection per call. A login first reads the active row and closes that
 * connection. It then checks the password either by hash or, for a plain-text stored value, by
 * fixed-time comparison. After a successful check it may rewrite the stored value through
 * GuardarHash. Creation, password change, reset and bulk migration all store PasswordHasher.Hash
 * output with the same 210000 argument and set debe_cambiar_password alongside it. Role and
 * active-flag edits share EjecutarUpdate, which binds @v and @id.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Zalvolin.Infrastructure;

namespace Zalvolin.Repositories;

/// <summary>
/// Acceso a Usuarios/Roles.
/// </summary>
public static class UsuariosRepository
{
    /// <summary>
    /// Minimum length that ValidarNuevaPassword enforces. CambiarPassword, Crear and
    /// RestablecerPassword do not check it themselves, so callers must validate first.
    /// </summary>
    public const int LongitudMinimaPassword = 8;

    /// <summary>Autentica contra Usuarios. Devuelve null si las credenciales no son válidas.</summary>
    /// <remarks>
    /// Las contraseñas se guardan con hash PBKDF2 (prefijo pbkdf2-sha256$). Para no
    /// bloquear a usuarios cuya contraseña sigue almacenada en texto plano —las que
    /// existían antes del hashing, y el admin/admin sembrado—, si el valor guardado
    /// NO es hash se compara en claro y, si coincide, se migra al hash de forma
    /// transparente. Las contraseñas ya hasheadas no caen nunca en la comparación en
    /// claro: se verifican solo por hash, así que un hash robado no sirve para
    /// autenticarse.
    /// </remarks>
    public static UsuarioAutenticado? Autenticar(string username, string password)
    {
        // An empty password still goes on to be checked, and only a null one is rejected here.
        if (string.IsNullOrEmpty(username) || password is null) return null;

        // These are declared outside the using block so the reader and connection are disposed
        // before GuardarHash opens its own connection to write.
        int id;
        string rol, guardada;
        bool debeCambiar;
        using (var conn = Db.Abrir())
        using (var cmd = new SQLiteCommand(
            "SELECT id, rol, password, debe_cambiar_password FROM Usuarios " +
            "WHERE username = @user AND activo = 1", conn))
        {
            cmd.Parameters.AddWithValue("@user", username);
            using var r = cmd.ExecuteReader();
            // No row means either an unknown username or a row whose activo is not 1, and both
            // give the same null result.
            if (!r.Read()) return null;

            id           = r.GetInt32(0);
            rol          = r.GetString(1);
            guardada     = r.GetString(2);
            debeCambiar  = r.GetInt32(3) != 0;
        }

        // The stored value decides the path. A hash is only ever verified, and only a non-hash
        // value is compared directly with the typed password.
        bool ok = PasswordHasher.EsHash(guardada)
            ? PasswordHasher.Verificar(password, guardada)
            : IgualesEnTiempoConstante(password, guardada);
        // GuardarHash is reached only after a correct password, so a wrong attempt never rewrites
        // the stored value.
        if (!ok) return null;

        // Migración transparente: guardado en claro o con un hash más débil que el
        // actual → se rehashea con el esquema vigente.
        if (PasswordHasher.NecesitaRehash(guardada))
            GuardarHash(id, PasswordHasher.Hash(password, PasswordHasher.IteracionesPorDefecto), debeCambiar);

        // The returned DebeCambiarPassword is the value read before any rehash, and that rehash
        // also keeps the flag unchanged.
        return new UsuarioAutenticado { Id = id, Username = username, Rol = rol, DebeCambiarPassword = debeCambiar };
    }

    /// <summary>
    /// ¿La BD sigue en su primer arranque, con las credenciales sembradas
    /// (admin/admin) vigentes sin cambiar? — i.e. había que avisar al admin de que
    /// cambie la contraseña por defecto. Es true únicamente en ese estado.
    /// </summary>
    public static bool EsPrimerAcceso()
    {
        using var conn = Db.Abrir();
        // The subquery makes the query return no row unless the table holds exactly one user. For
        // example, with two users COUNT(*) is 2 and the reader comes back empty.
        using var cmd = new SQLiteCommand(
            "SELECT username, password, debe_cambiar_password, activo FROM Usuarios " +
            "WHERE (SELECT COUNT(*) FROM Usuarios) = 1", conn);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return false;   // hay más de un usuario → ya hubo un primer cambio

        string username = r.GetString(0);
        string pass     = r.GetString(1);
        bool debeCambiar = r.GetInt32(2) != 0;
        bool activo      = r.GetInt32(3) != 0;
        // The single remaining user must be named exactly admin, case-sensitively, and be active.
        // Otherwise the seeded state is considered gone.
        if (username != "admin" || !activo) return false;

        if (!PasswordHasher.EsHash(pass)) return pass == "admin";   // credencial sembrada en claro
        // A hashed admin password still counts as the default only while the forced change is
        // pending and it verifies against admin.
        return debeCambiar && PasswordHasher.Verificar("admin", pass); // sigue siendo la por defecto
    }

    /// <summary>
    /// Migra al hash PBKDF2 las contraseñas que quedaron en claro. Idempotente.
    /// Devuelve cuántas migró.
    /// </summary>
    public static int HashearPasswordsEnClaro()
    {
        // Rows are buffered and the reader is closed before any update is made, because each
        // GuardarHash opens a separate connection.
        var pendientes = new List<(int id, string username, string valor, bool debeCambiar)>();
        using (var conn = Db.Abrir())
        using (var cmd = new SQLiteCommand(
            "SELECT id, username, password, debe_cambiar_password FROM Usuarios " +
            "WHERE password NOT LIKE @prefijo", conn))
        {
            // The trailing % makes LIKE match any value that starts with the prefix, so only
            // values without it are selected. Running the method again finds nothing and returns
            // 0.
            cmd.Parameters.AddWithValue("@prefijo", "pbkdf2-sha256$%");
            using var r = cmd.ExecuteReader();
            while (r.Read())
                pendientes.Add((r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetInt32(3) != 0));
        }

        foreach (var u in pendientes)
        {
            // Si el valor en claro coincide con el username (caso típico: admin/admin
            // sembrado a mano) el acceso es igual de débil que el seed por defecto, así
            // que se le exige cambiar la contraseña en el próximo login. Para cualquier
            // otra contraseña heredada se respeta su valor.
            bool eraCredencialPorDefecto = string.Equals(u.valor, u.username, StringComparison.OrdinalIgnoreCase);
            // For example, a stored Admin for user admin matches when case is ignored, so the
            // forced change is set. A pending flag that was already on is never cleared here.
            GuardarHash(u.id, PasswordHasher.Hash(u.valor, PasswordHasher.IteracionesPorDefecto),
                        debeCambiar: eraCredencialPorDefecto || u.debeCambiar);
        }
        // The count covers every row that was rewritten, including ones whose flag did not change.
        return pendientes.Count;
    }

    /// <summary>
    /// Valida el cumplimiento de la política de contraseña (longitud mínima y que
    /// no sea igual al nombre de usuario). Devuelve null si es válida o el motivo del
    /// rechazo.
    /// </summary>
    public static string? ValidarNuevaPassword(string username, string nueva)
    {
        // Length is checked before the username rule. For example, Ana for user ana fails on
        // length (3 < 8), whereas JuanPerez1 for juanperez1 passes length (10) and is then
        // rejected as equal to the username.
        if (string.IsNullOrEmpty(nueva) || nueva.Length < LongitudMinimaPassword)
            return $"La contraseña debe tener al menos {LongitudMinimaPassword} caracteres.";
        if (string.Equals(nueva, username, StringComparison.OrdinalIgnoreCase))
            return "La contraseña no puede ser igual al nombre de usuario.";
        return null;
    }

    /// <summary>
    /// Guarda una nueva contraseña ya hasheada (PBKDF2) y desmarca la obligación de
    /// cambiarla.
    /// </summary>
    public static void CambiarPassword(int id, string nueva)
        => GuardarHash(id, PasswordHasher.Hash(nueva, PasswordHasher.IteracionesPorDefecto), debeCambiar: false);

    /// <summary>
    /// Lista todos los usuarios para gestionar. NUNCA devuelve la contraseña: solo
    /// datos de la cuenta (incl. el flag de cambio obligado).
    /// </summary>
    public static List<UsuarioInfo> Listar()
    {
        var lista = new List<UsuarioInfo>();
        using var conn = Db.Abrir();
        using var cmd = new SQLiteCommand(
            "SELECT id, username, rol, COALESCE(activo, 1), debe_cambiar_password FROM Usuarios " +
            "ORDER BY username COLLATE NOCASE", conn);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            lista.Add(new UsuarioInfo
            {
                Id = r.GetInt32(0), Username = r.GetString(1), Rol = r.GetString(2),
                Activo = r.GetInt32(3) != 0, DebeCambiarPassword = r.GetInt32(4) != 0
            });
        return lista;
    }

    /// <summary>Inserta un usuario nuevo con contraseña hasheada y obligado a cambiarla. Devuelve su id.</summary>
    public static int Crear(string username, string password, string rol)
    {
        using var conn = Db.Abrir();
        using var cmd = new SQLiteCommand(
            "INSERT INTO Usuarios (username, password, rol, activo, debe_cambiar_password) " +
            "VALUES (@u, @p, @r, 1, 1);" +
            "SELECT last_insert_rowid();", conn);
        cmd.Parameters.AddWithValue("@u", username);
        cmd.Parameters.AddWithValue("@p", PasswordHasher.Hash(password, PasswordHasher.IteracionesPorDefecto));
        cmd.Parameters.AddWithValue("@r", rol);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Only the row with the given id is touched. A missing id simply updates nothing, with no
    /// error.
    /// </summary>
    public static void ActualizarRol(int id, string rol)
        => EjecutarUpdate("UPDATE Usuarios SET rol = @v WHERE id = @id", id, rol);

    /// <summary>
    /// The flag is stored as 1 or 0. A deactivated user is then refused by Autenticar, whose query
    /// requires activo = 1.
    /// </summary>
    public static void ActualizarActivo(int id, bool activo)
        => EjecutarUpdate("UPDATE Usuarios SET activo = @v WHERE id = @id", id, activo ? 1 : 0);

    /// <summary>Resetea la contraseña a una temporal (hasheada) y obliga a cambiarla en el próximo login.</summary>
    public static void RestablecerPassword(int id, string temporal)
        => GuardarHash(id, PasswordHasher.Hash(temporal, PasswordHasher.IteracionesPorDefecto), debeCambiar: true);

    /// <summary>Cuántos administradores activos quedan (para impedir dejar el sistema sin admin).</summary>
    public static int ContarAdminsActivos()
    {
        using var conn = Db.Abrir();
        using var cmd = new SQLiteCommand(
            "SELECT COUNT(*) FROM Usuarios WHERE rol = 'Admin' AND COALESCE(activo, 1) = 1", conn);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private static void EjecutarUpdate(string sql, int id, object valor)
    {
        using var conn = Db.Abrir();
        using var cmd = new SQLiteCommand(sql, conn);
        cmd.Parameters.AddWithValue("@v", valor);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Overwrites the password and the forced-change flag together in one statement, so they are
    /// never left out of step for that row.
    /// </summary>
    private static void GuardarHash(int id, string hash, bool debeCambiar)
    {
        using var conn = Db.Abrir();
        using var cmd = new SQLiteCommand(
            "UPDATE Usuarios SET password = @hash, debe_cambiar_password = @debe WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@hash", hash);
        cmd.Parameters.AddWithValue("@debe", debeCambiar ? 1 : 0);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    // Comparación de la contraseña en claro (migración de cuentas heredadas) en tiempo
    // constante, para no abrir un oráculo de temporización en el login.
    private static bool IgualesEnTiempoConstante(string a, string? b)
        => b != null && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
               System.Text.Encoding.UTF8.GetBytes(a), System.Text.Encoding.UTF8.GetBytes(b));
}

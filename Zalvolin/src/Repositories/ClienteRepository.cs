/*
 * Reads and writes rows of the Clientes table, and each method opens its own connection through
 * Db.Abrir and disposes it before returning, so calls share no state. GetAll loads a short
 * projection of every client. Filtrar narrows that list in memory by text, by active flag and by
 * the set of client ids that IdsConMatriculaActiva reads from Matriculas. GetById loads the full
 * row, Insert and Update bind the same named values through AgregarParametros, and CambiarEstado
 * changes only the active flag and the leave date.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Zalvolin.Infrastructure;
using Zalvolin.Models;

namespace Zalvolin.Repositories;

public static class ClienteRepository
{
    /// <summary>
    /// Returns every client sorted by surname and then first name. Only the columns listed in the
    /// query are filled, so Cp, Poblacion, Foto, the dates and the other omitted fields keep their
    /// defaults on these objects. Passing one of them to Update would write those unfilled fields
    /// back as NULL.
    /// </summary>
    public static List<Cliente> GetAll()
    {
        List<Cliente> lista = new List<Cliente>();
        using (SQLiteConnection conn = Db.Abrir())
        using (SQLiteCommand cmd = new SQLiteCommand(@"
                    SELECT id, codigo, nif, nombre, apellidos, direccion, provincia, memo, dato1, dato2, dato3, dato4, 
                            telefono1, email, activo
                    FROM Clientes
                    ORDER BY apellidos, nombre", conn))
        using (var r = cmd.ExecuteReader())
        {
            // ToString on a DBNull column yields an empty string, so text fields here are never
            // null. Activo is stored as an integer, and only 1 counts as active.
            while (r.Read())
                lista.Add(new Cliente
                {
                    Id = r.GetInt32(r.GetOrdinal("id")),
                    Codigo = r["codigo"].ToString(),
                    Nif = r["nif"].ToString(),
                    Nombre = r["nombre"].ToString(),
                    Apellidos = r["apellidos"].ToString(),
                    Direccion = r["direccion"].ToString(),
                    Provincia = r["provincia"].ToString(),
                    Memo = r["memo"].ToString(),
                    Dato1 = r["dato1"].ToString(),
                    Dato2 = r["dato2"].ToString(),
                    Dato3 = r["dato3"].ToString(),
                    Dato4 = r["dato4"].ToString(),
                    Telefono1 = r["telefono1"].ToString(),
                    Email = r["email"].ToString(),
                    Activo = Convert.ToInt32(r["activo"]) == 1
                });
        }
        return lista;
    }

    /// <summary>
    /// Starts from GetAll and applies up to three filters in memory, each one keeping only matches,
    /// so they combine as AND. An empty or null texto, a null activo, and a null or non-positive
    /// actividadId each switch their filter off. For example, texto "gar", activo true and
    /// actividadId 3 keep the active clients whose fields contain "gar" and who have an active
    /// enrolment in activity 3.
    /// </summary>
    public static List<Cliente> Filtrar(string texto, int? actividadId, bool? activo)
    {
        // 1) Búsqueda por nombre / apellidos / NIF / teléfono / email (en cliente).
        List<Cliente> lista = GetAll();
        if (!string.IsNullOrEmpty(texto))
        {
            // The search is a substring match that ignores case, because both the text and the
            // fields are lowercased with the current culture before Contains. Telefono1 is
            // compared as stored.
            string t = texto.ToLower();
            lista = lista.Where(c =>
                (c.Nombre?.ToLower().Contains(t) ?? false) ||
                (c.Apellidos?.ToLower().Contains(t) ?? false) ||
                (c.Nif?.ToLower().Contains(t) ?? false) ||
                (c.Telefono1?.Contains(t) ?? false) ||
                (c.Email?.ToLower().Contains(t) ?? false)
            ).ToList();
        }

        // 2) Filtro por estado activo/inactivo.
        if (activo.HasValue)
            lista = lista.Where(c => c.Activo == activo.Value).ToList();

        // 3) Filtro por actividad: cliente con matrícula activa en ella.
        if (actividadId.HasValue && actividadId.Value > 0)
        {
            // The ids are fetched once into a HashSet, so each client's test is a set lookup
            // instead of a query.
            HashSet<int> matriculados = IdsConMatriculaActiva(actividadId.Value);
            lista = lista.Where(c => matriculados.Contains(c.Id)).ToList();
        }

        return lista;
    }

    // Ids de clientes con una matrícula activa en una actividad.
    public static HashSet<int> IdsConMatriculaActiva(int actividadId)
    {
        // Only enrolments whose estado is exactly 'activa' count. DISTINCT and the set make a
        // client with several such enrolments appear once, and an activity with none gives an
        // empty set.
        HashSet<int> ids = new HashSet<int>();
        using (SQLiteConnection conn = Db.Abrir())
        using (SQLiteCommand cmd = new SQLiteCommand(
            "SELECT DISTINCT cliente_id FROM Matriculas WHERE actividad_id = @a AND estado = 'activa'", conn))
        {
            // The id is bound as a parameter, not concatenated into the SQL.
            cmd.Parameters.AddWithValue("@a", actividadId);
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    ids.Add(Convert.ToInt32(r[0]));
        }
        return ids;
    }

    /// <summary>
    /// Returns the full client for the id, or null when no row matches. It reads every column by
    /// name from SELECT *.
    /// </summary>
    public static Cliente GetById(int id)
    {
        using (SQLiteConnection conn = Db.Abrir())
        using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM Clientes WHERE id=@id", conn))
        {
            cmd.Parameters.AddWithValue("@id", id);
            using (var r = cmd.ExecuteReader())
            if (r.Read()) {
                var c = new Cliente { 
                    Id = Convert.ToInt32(r["id"]), Codigo=r["codigo"].ToString(), Nif=r["nif"].ToString(), 
                    Nombre=r["nombre"].ToString(), Apellidos=r["apellidos"].ToString(), Direccion=r["direccion"].ToString(), 
                    Cp=r["cp"].ToString(), Poblacion=r["poblacion"].ToString(), Provincia=r["provincia"].ToString(), Pais=r["pais"].ToString() };

                // Nullable columns are checked against DBNull before conversion, because Convert
                // throws on DBNull. Empty dates, weights, heights and amounts become null.
                c.FechaNacimiento = r["fecha_nacimiento"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["fecha_nacimiento"]);
                c.Sexo = r["sexo"].ToString();
                c.Peso = r["peso"] == DBNull.Value ? (double?)null : Convert.ToDouble(r["peso"]);
                c.Altura = r["altura"] == DBNull.Value ? (double?)null : Convert.ToDouble(r["altura"]);
                c.Telefono1 = r["telefono1"].ToString(); 
                c.Telefono2 = r["telefono2"].ToString();
                c.Email = r["email"].ToString();
                c.Dato1 = r["dato1"].ToString(); 
                c.Dato2 = r["dato2"].ToString(); 
                c.Dato3 = r["dato3"].ToString(); 
                c.Dato4 = r["dato4"].ToString();
                c.Activo = Convert.ToInt32(r["activo"]) == 1;

                // A null fecha_alta is replaced by the current time, so the returned client always
                // has an entry date, and saving it with Update stores that time.
                c.FechaAlta = r["fecha_alta"] != DBNull.Value ? Convert.ToDateTime(r["fecha_alta"]) : DateTime.Now;
                c.FechaBaja = r["fecha_baja"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["fecha_baja"]);
                c.FormaPago = r["forma_pago"].ToString();
                c.DeudaMaxima = r["deuda_maxima"] == DBNull.Value ? (double?)null : Convert.ToDouble(r["deuda_maxima"]);
                c.Descuento = r["descuento"] == DBNull.Value ? (double?)null : Convert.ToDouble(r["descuento"]);
                c.Memo = r["memo"].ToString();
                // The photo comes back as the stored byte array, or null when the column is empty.
                c.Foto = r["foto"] != DBNull.Value ? (byte[])r["foto"] : null;
                // A null moodle_user_id becomes 0 rather than null. moodle_sync is converted
                // without a DBNull check, and only 1 counts as synced.
                c.MoodleUserId = r["moodle_user_id"] != DBNull.Value ? Convert.ToInt32(r["moodle_user_id"]) : 0;
                c.MoodleUsername = r["moodle_username"].ToString();
                c.MoodleSync = Convert.ToInt32(r["moodle_sync"]) == 1;

                return c;
            }
        }
        return null;
    }

    /// <summary>
    /// Runs the insert and then last_insert_rowid() in the same command on the same connection, so
    /// the scalar returned is the new row's id. That id is also written into cliente.Id before it
    /// is returned.
    /// </summary>
    public static int Insert(Cliente cliente)
    {
        using (SQLiteConnection conn = Db.Abrir())
        using (SQLiteCommand cmd = new SQLiteCommand(@"INSERT INTO Clientes
                   (codigo, nif, nombre, apellidos, direccion, cp, poblacion, provincia, pais,
                    fecha_nacimiento, sexo, peso, altura, telefono1, telefono2, email,
                    dato1, dato2, dato3, dato4, activo, fecha_alta, fecha_baja, forma_pago,
                    deuda_maxima, descuento, memo, foto, moodle_user_id, moodle_username, moodle_sync)
                   VALUES
                   (@codigo, @nif, @nombre, @apellidos, @direccion, @cp, @poblacion, @provincia, @pais,
                    @fecha_nacimiento, @sexo, @peso, @altura, @telefono1, @telefono2, @email,
                    @dato1, @dato2, @dato3, @dato4, @activo, @fecha_alta, @fecha_baja, @forma_pago,
                    @deuda_maxima, @descuento, @memo, @foto, @moodle_user_id, @moodle_username, @moodle_sync);
                   SELECT last_insert_rowid();", conn))
        {
            AgregarParametros(cmd, cliente);
            cliente.Id = Convert.ToInt32(cmd.ExecuteScalar());
            return cliente.Id;
        }
    }

    /// <summary>
    /// Overwrites every column in the SET from the given object, matching on cliente.Id, and stores
    /// null fields as NULL. The moodle columns are not in the SET, so they keep their stored values
    /// even though AgregarParametros binds them.
    /// </summary>
    public static void Update(Cliente cliente)
    {
        using (SQLiteConnection conn = Db.Abrir())
        using (SQLiteCommand cmd = new SQLiteCommand(@"UPDATE Clientes SET
                       codigo=@codigo, nif=@nif, nombre=@nombre, apellidos=@apellidos,
                       direccion=@direccion, cp=@cp, poblacion=@poblacion, provincia=@provincia, pais=@pais,
                       fecha_nacimiento=@fecha_nacimiento, sexo=@sexo, peso=@peso, altura=@altura,
                       telefono1=@telefono1, telefono2=@telefono2, email=@email,
                       dato1=@dato1, dato2=@dato2, dato3=@dato3, dato4=@dato4,
                       activo=@activo, fecha_alta=@fecha_alta, fecha_baja=@fecha_baja, forma_pago=@forma_pago,
                       deuda_maxima=@deuda_maxima, descuento=@descuento, memo=@memo, foto=@foto
                   WHERE id=@id;", conn))
        {
            AgregarParametros(cmd, cliente);
            cmd.Parameters.AddWithValue("@id", cliente.Id);
            // When no row has that id, nothing changes and no error is raised.
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Sets the active flag and returns true when a row with that id was updated. The leave date is
    /// stored as a yyyy-MM-dd string only when deactivating with a date. Reactivating, or
    /// deactivating without a date, sets fecha_baja to NULL.
    /// </summary>
    public static bool CambiarEstado(int id, bool activo, DateTime? fechaBaja = null)
    {
        using (SQLiteConnection conn = Db.Abrir())
        using (SQLiteCommand cmd = new SQLiteCommand(
            "UPDATE Clientes SET activo=@a, fecha_baja=@b WHERE id=@id", conn))
        {
            cmd.Parameters.AddWithValue("@a", activo ? 1 : 0);
            cmd.Parameters.AddWithValue("@b", (!activo && fechaBaja.HasValue)
                ? (object)fechaBaja.Value.ToString("yyyy-MM-dd") : DBNull.Value);
            cmd.Parameters.AddWithValue("@id", id);
            return cmd.ExecuteNonQuery() > 0;
        }
    }

    // Rellena los parámetros del comando con los datos del cliente.
    private static void AgregarParametros(SQLiteCommand cmd, Cliente c)
    {
        // N turns a null value into DBNull.Value so the column is written as SQL NULL. A nullable
        // value type with no value is boxed as null, so it reaches N as null too.
        object N(object v) { return v ?? DBNull.Value; }
        cmd.Parameters.AddWithValue("@codigo", N(c.Codigo));
        cmd.Parameters.AddWithValue("@nif", N(c.Nif));
        cmd.Parameters.AddWithValue("@nombre", N(c.Nombre));
        cmd.Parameters.AddWithValue("@apellidos", N(c.Apellidos));
        cmd.Parameters.AddWithValue("@direccion", N(c.Direccion));
        cmd.Parameters.AddWithValue("@cp", N(c.Cp));
        cmd.Parameters.AddWithValue("@poblacion", N(c.Poblacion));
        cmd.Parameters.AddWithValue("@provincia", N(c.Provincia));
        cmd.Parameters.AddWithValue("@pais", N(c.Pais));
        cmd.Parameters.AddWithValue("@fecha_nacimiento", N(c.FechaNacimiento));
        cmd.Parameters.AddWithValue("@sexo", N(c.Sexo));
        cmd.Parameters.AddWithValue("@peso", N(c.Peso));
        cmd.Parameters.AddWithValue("@altura", N(c.Altura));
        cmd.Parameters.AddWithValue("@telefono1", N(c.Telefono1));
        cmd.Parameters.AddWithValue("@telefono2", N(c.Telefono2));
        cmd.Parameters.AddWithValue("@email", N(c.Email));
        cmd.Parameters.AddWithValue("@dato1", N(c.Dato1));
        cmd.Parameters.AddWithValue("@dato2", N(c.Dato2));
        cmd.Parameters.AddWithValue("@dato3", N(c.Dato3));
        cmd.Parameters.AddWithValue("@dato4", N(c.Dato4));
        // Booleans are stored as 1 or 0, matching the == 1 checks used when reading.
        cmd.Parameters.AddWithValue("@activo", c.Activo ? 1 : 0);
        cmd.Parameters.AddWithValue("@fecha_alta", N(c.FechaAlta));
        cmd.Parameters.AddWithValue("@fecha_baja", N(c.FechaBaja));
        cmd.Parameters.AddWithValue("@forma_pago", N(c.FormaPago));
        cmd.Parameters.AddWithValue("@deuda_maxima", N(c.DeudaMaxima));
        cmd.Parameters.AddWithValue("@descuento", N(c.Descuento));
        cmd.Parameters.AddWithValue("@memo", N(c.Memo));
        // The photo parameter is typed as Binary explicitly so the byte array is bound as a blob.
        cmd.Parameters.Add("@foto", System.Data.DbType.Binary).Value = N(c.Foto);
        // MoodleUserId is bound as is, so a client without one stores 0, the same value GetById
        // gives for a null column.
        cmd.Parameters.AddWithValue("@moodle_user_id", c.MoodleUserId);
        cmd.Parameters.AddWithValue("@moodle_username", N(c.MoodleUsername));
        cmd.Parameters.AddWithValue("@moodle_sync", c.MoodleSync ? 1 : 0);
    }
}

/*
 * Reads and writes teachers in SQLite, each method opening its own connection through Db.Abrir,
 * except the settlement methods, which can share a caller's connection and transaction so the
 * overlap check and the insert run in one transaction. Listar and Obtener map rows with Map and
 * then attach activities with CargarActividades in one more query on the same connection. Guardar
 * writes the teacher and replaces its activity links in a single transaction. SesionesAgenda loads
 * all teachers, all timetable slots and the real sessions in range, then walks the range day by
 * day, merging each slot with its real session or projecting it from the template.
 */
using System.Data.Common;
using System.Data.SQLite;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Models;

namespace Zalvolin.Repositories;

/// <summary>Profesores: sus datos de contacto, su tarifa y las actividades que pueden impartir
/// (<c>Profesor_Actividades</c>). En la agenda, el profesor de cada clase es <c>Horarios.profesor_id</c> si lo tiene, y
/// si no el de la actividad (<c>COALESCE(h.profesor_id, a.profesor_id)</c>); una sesión real con otro profesor es una
/// sustitución.</summary>
public class ProfesoresRepository
{
    /// <summary>Columnas de lectura del profesor, sin la foto, que solo lee <see cref="Obtener"/>.</summary>
    private const string Columnas = "id, nombre, apellidos, nif, telefono, email, especialidad, color, activo, " +
                                     "fecha_alta, fecha_baja, notas, tarifa_cent, tarifa_tipo, moodle_rol, " +
                                     "moodle_user_id, moodle_username";

    /// <summary>Los profesores de la escuela. <paramref name="soloActivos"/> excluye a los dados de baja; cada uno
    /// trae consigo las actividades que sabe impartir (<see cref="Profesor.ActividadIds"/> /
    /// <see cref="Profesor.Actividades"/>), repartidas en una única consulta.</summary>
    public List<Profesor> Listar(bool soloActivos = true)
    {
        var lista = new List<Profesor>();
        using var conn = Db.Abrir();
        // Sorted case-insensitively by name, then surname, with id as the last key so equal names
        // keep a stable order between calls.
        using (var cmd = Sql.Cmd(conn,
            "SELECT " + Columnas + " FROM Profesores" + (soloActivos ? " WHERE activo=1" : "") +
            " ORDER BY nombre COLLATE NOCASE, apellidos COLLATE NOCASE, id"))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                lista.Add(Map(r));
        // Runs after the reader is disposed, on the same connection, so the activity query needs
        // no second connection; an empty list returns without querying.
        CargarActividades(conn, lista);
        return lista;
    }

    /// <summary>Un profesor con su foto y sus actividades asociadas (<see cref="Profesor.ActividadIds"/> /
    /// <see cref="Profesor.Actividades"/>).</summary>
    public Profesor Obtener(int id)
    {
        using var conn = Db.Abrir();
        Profesor p;
        using (var cmd = Sql.Cmd(conn,
            "SELECT " + Columnas + ", foto FROM Profesores WHERE id=@id"))
        {
            cmd.Parameters.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            // An unknown id returns null before any activity lookup.
            if (!r.Read()) return null;
            p = Map(r);
            // The photo comes back as a byte array, or null when the column is NULL or holds a
            // non-blob value, since `as` yields null instead of throwing.
            p.Foto = r["foto"] as byte[];
        }
        // Wrapped in a one-item list so the batch loader can be reused.
        CargarActividades(conn, new List<Profesor> { p });
        return p;
    }

    /// <summary>Rellena <see cref="Profesor.ActividadIds"/> y su presentación de lista de un único viaje.</summary>
    private static void CargarActividades(SQLiteConnection conn, List<Profesor> lista)
    {
        if (lista.Count == 0) return;
        // The query reads every link in the table, and rows for teachers outside the list are
        // skipped at the TryGetValue below.
        var porId = lista.ToDictionary(p => p.Id);
        using var cmd = Sql.Cmd(conn,
            "SELECT pa.profesor_id, a.id, a.nombre FROM Profesor_Actividades pa\n" +
            "                                             JOIN Actividades a ON a.id = pa.actividad_id ORDER BY a.nombre COLLATE NOCASE");
        using var r = cmd.ExecuteReader();
        // The query sorts by activity name, so the joined text is alphabetical: links to 'Yoga'
        // and then 'Baile' yield 'Baile, Yoga', with the first name starting the text and later
        // ones appended after a comma.
        while (r.Read())
        {
            var pid = Sql.Int(r, "profesor_id");
            if (!porId.TryGetValue(pid, out var p)) continue;
            p.ActividadIds.Add(Sql.Int(r, "id"));
            p.Actividades = string.IsNullOrEmpty(p.Actividades) ? Sql.Str(r, "nombre")
                : p.Actividades + ", " + Sql.Str(r, "nombre");
        }
    }

    /// <summary>Alta o modificación. <paramref name="guardarFoto"/> en falso conserva en las modificaciones la foto que
    /// ya tenga el profesor en la base.</summary>
    public int Guardar(Profesor p, bool guardarFoto = true)
    {
        // Parameters shared by INSERT and UPDATE; Nombre.Trim() throws on a null name, so a name
        // is required. With TipoTarifa.Ninguna both rate columns are NULL. A type with no Tarifa
        // stores the type code with a NULL amount, which Map reads back as Ninguna.
        var prs = new List<(string, object)>
        {
            ("@n", p.Nombre.Trim()), ("@ap", Sql.Nulo(p.Apellidos)), ("@nif", Sql.Nulo(p.Nif)),
            ("@tel", Sql.Nulo(p.Telefono)), ("@em", Sql.Nulo(p.Email)), ("@esp", Sql.Nulo(p.Especialidad)),
            ("@col", Sql.Nulo(p.Color)), ("@act", p.Activo ? 1 : 0),
            ("@fa", Sql.Fecha(p.FechaAlta)), ("@fb", Sql.Fecha(p.FechaBaja)), ("@no", Sql.Nulo(p.Notas)),
            ("@tc", p.TipoTarifa == TipoTarifa.Ninguna || !p.Tarifa.HasValue ? (object)DBNull.Value : (object)Sql.Cent(p.Tarifa.Value)),
            ("@tt", p.TipoTarifa == TipoTarifa.Ninguna ? (object)DBNull.Value : (object)Codigo.De(p.TipoTarifa)),
            ("@foto", (object)p.Foto ?? DBNull.Value),
            ("@mr", Sql.Nulo(p.MoodleRol)),
            ("@id", p.Id)
        };

        using var conn = Db.Abrir();
        // Everything below runs in one transaction. An exception before Commit leaves it
        // uncommitted, and it is rolled back on dispose, so the teacher row and its activity links
        // are never half-saved.
        using var tx = conn.BeginTransaction();
        // Id 0 marks a new teacher. The id from last_insert_rowid is written into p.Id before the
        // activity links are inserted, so they point to the new row. An insert always writes the
        // photo, whatever guardarFoto says.
        if (p.Id == 0)
            p.Id = Convert.ToInt32(Sql.Escalar(conn, tx, @"INSERT INTO Profesores (nombre, apellidos, nif, telefono, email, especialidad, color, activo,
                            fecha_alta, fecha_baja, notas, tarifa_cent, tarifa_tipo, foto, moodle_rol)
                        VALUES (@n, @ap, @nif, @tel, @em, @esp, @col, @act, @fa, @fb, @no, @tc, @tt, @foto, @mr); SELECT last_insert_rowid();", prs.ToArray()));
        else
            Sql.Ejecutar(conn, tx, @"UPDATE Profesores SET nombre=@n, apellidos=@ap, nif=@nif, telefono=@tel, email=@em, especialidad=@esp,
                        color=@col, activo=@act, fecha_alta=@fa, fecha_baja=@fb, notas=@no, tarifa_cent=@tc, tarifa_tipo=@tt, moodle_rol=@mr"
                        + (guardarFoto ? ", foto=@foto" : "")
                        + " WHERE id=@id", prs.ToArray());

        // Reemplazar las actividades.
        Sql.Ejecutar(conn, tx, "DELETE FROM Profesor_Actividades WHERE profesor_id=@id", ("@id", p.Id));
        // Links are deleted and rewritten rather than diffed. A null ActividadIds clears them all,
        // and Distinct keeps the same pair from being inserted twice.
        foreach (var act in (p.ActividadIds ?? new List<int>()).Distinct())
            Sql.Ejecutar(conn, tx, "INSERT INTO Profesor_Actividades (profesor_id, actividad_id) VALUES (@p, @a)",
                          ("@p", p.Id), ("@a", act));

        tx.Commit();
        // For a new teacher this id is also now set on p.
        return p.Id;
    }

    /// <summary>Da de alta o de baja al profesor; al darle de baja, <paramref name="fecha"/> queda como su fecha de
    /// baja, y al reactivarle esta se borra.</summary>
    public void CambiarActivo(int id, bool activo, DateTime fecha)
    {
        // Runs without a transaction. Reactivating always clears fecha_baja and ignores fecha.
        using var conn = Db.Abrir();
        Sql.Ejecutar(conn, null,
            "UPDATE Profesores SET activo=@a, fecha_baja=@fb WHERE id=@id",
            ("@a", activo ? 1 : 0),
            ("@fb", activo ? (object)DBNull.Value : Sql.Fecha(fecha)),
            ("@id", id));
    }

    /// <summary>Cuántas franjas vigentes de la plantilla tienen a este profesor como asignado, contando el de la franja
    /// o, si no lo tiene, el de la actividad (<c>COALESCE(h.profesor_id, a.profesor_id)</c>).</summary>
    public int ContarFranjas(int id)
    {
        using var conn = Db.Abrir();
        // Counts only slots where both the slot and its activity are active; the slot's
        // fecha_inicio and fecha_fin are not checked here.
        return Convert.ToInt32(Sql.Escalar(conn, null, @"SELECT COUNT(*) FROM Horarios h JOIN Actividades a ON a.id = h.actividad_id
                    WHERE h.activo = 1 AND a.activo = 1 AND COALESCE(h.profesor_id, a.profesor_id) = @id",
                    ("@id", id)));
    }

    /// <summary>Las sesiones impartidas en el intervalo: las sesiones reales y, cuando un día no tiene, las franjas
    /// vigentes en su fecha. Las sesiones canceladas no cuentan. <paramref name="diasCerrados"/> evita proyectar
    /// franjas hacia un día sin servicio; una sesión ya persistida se conserva aunque su fecha esté cerrada. Nunca
    /// proyecta fuera de las fechas de inicio y fin de la franja.</summary>
    public List<SesionImpartida> SesionesAgenda(DateTime desde, DateTime hasta,
                                                System.Collections.Generic.ISet<DateTime> diasCerrados = null)
    {
        // Truncating to the date makes the range cover whole days inclusively and lets the (slot,
        // date) lookups match the dates read from Sesiones.
        desde = desde.Date;
        hasta = hasta.Date;

        // Display names: the non-blank name and surname parts, trimmed and joined by a space, so
        // nombre 'X ' with NULL apellidos gives 'X'.
        var nombres = new Dictionary<int, string>();
        var bruto = new Dictionary<int, FilaFranja>();    // todas las franjas, las vigentes o no
        // Real sessions keyed by slot and day; if two sessions share a slot and date, the one read
        // last wins.
        var sesiones = new Dictionary<(int HorarioId, DateTime Fecha), (int Id, string Inicio, string Fin,
                                              int? Profesor, bool Cancelada, int Asistentes)>();
        using (var conn = Db.Abrir())
        {
            // Profesores: el nombre de cada uno, para mostrar el profesor que imparte cada sesión.
            using (var cmd = Sql.Cmd(conn, "SELECT id, nombre, apellidos FROM Profesores"))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    nombres[Sql.Int(r, "id")] = string.Join(" ", new[] { Sql.Str(r, "nombre"), Sql.Str(r, "apellidos") }
                        .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));

            // Todas las franjas de la plantilla, con su profesor y su aula efectivos.
            using (var cmd = Sql.Cmd(conn,
                "SELECT h.id, h.dia_semana, h.hora_inicio, h.hora_fin, h.fecha_inicio, h.fecha_fin,\n" +
                "                                                       (h.activo = 1 AND a.activo = 1) AS vigente,\n" +
                "                                                       a.id AS actividad_id, a.nombre, COALESCE(h.profesor_id, a.profesor_id) AS profesor_id,\n" +
                "                                                       COALESCE(au.nombre, h.aula) AS aula\n" +
                "                                                FROM Horarios h JOIN Actividades a ON a.id = h.actividad_id\n" +
                "                                                LEFT JOIN Aulas au ON au.id = COALESCE(h.aula_id, a.aula_id)"))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    // profesor_id and aula are resolved in SQL. The teacher is the slot's own, or
                    // else the activity's. The room is the Aulas name found through the slot's or
                    // the activity's aula_id, falling back to the free-text h.aula. vigente is
                    // true only when both slot and activity are active.
                    var t = new FilaFranja
                    {
                        HorarioId = Sql.Int(r, "id"), Dia = Sql.Int(r, "dia_semana"),
                        Inicio = HorariosRepository.Hora(r, "hora_inicio"), Fin = HorariosRepository.Hora(r, "hora_fin"),
                        Desde = Sql.FechaN(r, "fecha_inicio"), Hasta = Sql.FechaN(r, "fecha_fin"),
                        Vigente = Sql.Int(r, "vigente") != 0,
                        ActividadId = Sql.Int(r, "actividad_id"), Actividad = Sql.Str(r, "nombre"),
                        ProfesorId = Sql.IntN(r, "profesor_id"), Aula = Sql.Str(r, "aula")
                    };
                    bruto[t.HorarioId] = t;
                }

            // Todas las sesiones del intervalo: cuál suspende su hueco, cuál cambia la hora o el profesor, y
            // cuántas asistencias tuvo.
            using (var cmd = Sql.Cmd(conn,
                "SELECT s.id, s.horario_id, s.fecha, s.hora_inicio, s.hora_fin, s.profesor_id, s.estado,\n" +
                "                                                       (SELECT COUNT(*) FROM Reservas r WHERE r.sesion_id = s.id AND r.estado = 'asistio') AS asistentes\n" +
                "                                                FROM Sesiones s WHERE s.fecha BETWEEN @d AND @h"))
            {
                // BETWEEN is inclusive on both ends, matching the day loop below; asistentes
                // counts only reservations in state 'asistio'.
                cmd.Parameters.AddWithValue("@d", Sql.Fecha(desde));
                cmd.Parameters.AddWithValue("@h", Sql.Fecha(hasta));
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    sesiones[(Sql.Int(r, "horario_id"), Sql.Fecha(r, "fecha").Date)] =
                          (Sql.Int(r, "id"), HorariosRepository.Hora(r, "hora_inicio"), HorariosRepository.Hora(r, "hora_fin"),
                           Sql.IntN(r, "profesor_id"), Sql.Str(r, "estado") == "cancelada", Sql.Int(r, "asistentes"));
            }
        }

        // Construye cada sesión a partir de la franja, corregida con la sesión real de esa fecha si la hay.
        SesionImpartida Crear(FilaFranja t, DateTime dia)
        {
            // Starts from the template, so a day without a real session gets the slot's times,
            // teacher and room.
            var s = new SesionImpartida
            {
                HorarioId = t.HorarioId, Fecha = dia, HoraInicio = t.Inicio, HoraFin = t.Fin,
                ActividadId = t.ActividadId, Actividad = t.Actividad, Aula = t.Aula, ProfesorId = t.ProfesorId
            };

            // A real session adds its id and attendance and overrides only what it states; empty
            // times keep the template's.
            if (sesiones.TryGetValue((t.HorarioId, dia), out var real))
            {
                s.SesionId   = real.Id;
                s.Asistentes = real.Asistentes;
                if (!string.IsNullOrEmpty(real.Inicio)) s.HoraInicio = real.Inicio;
                if (!string.IsNullOrEmpty(real.Fin))    s.HoraFin   = real.Fin;
                // Only a different, non-null teacher counts as a substitution. With slot teacher 3
                // and session teacher 5, the result is ProfesorId 5 and Sustitucion true. With
                // session teacher null or 3, it stays 3 and Sustitucion is false.
                if (real.Profesor.HasValue && real.Profesor != t.ProfesorId)
                {
                    s.ProfesorId   = real.Profesor;
                    s.Sustitucion = true;
                }
            }

            // Null when there is no teacher or the id is not among the loaded names.
            s.Profesor = s.ProfesorId is int profId && nombres.TryGetValue(profId, out var nombre) ? nombre : null;
            return s;
        }

        // Los días del intervalo, uno a uno: cada franja a la sesión de su hueco si la hay, y a la plantilla si no
        // la hay.
        var resultado = new List<SesionImpartida>();
        // Visits every day against every slot, inactive ones included, because a real session can
        // exist for a slot that no longer projects.
        for (var dia = desde; dia <= hasta; dia = dia.AddDays(1))
        {
            // Compared with dia_semana, so Semana.DiaDe and the stored slots must use the same day
            // numbering.
            var dow = Semana.DiaDe(dia);
            // Only slots are iterated, so a session whose horario_id matches no slot never appears
            // in the result.
            foreach (var t in bruto.Values)
            {
                var existeSesion = sesiones.TryGetValue((t.HorarioId, dia), out var real);
                // Cancellation is checked first, so a cancelled session removes the day even for a
                // slot that is active and scheduled that day.
                if (existeSesion && real.Cancelada)
                    continue;   // el día se suspendió: la sesión "no imparte"

                // Inactive slot, another weekday, or outside the slot's dates: nothing is
                // projected, but a real session recorded for that slot and day is still listed,
                // such as a class moved to another weekday.
                if (!t.Vigente || t.Dia != dow
                    || (t.Desde.HasValue && dia < t.Desde.Value.Date) || (t.Hasta.HasValue && dia > t.Hasta.Value.Date))
                {
                    if (existeSesion)
                        resultado.Add(Crear(t, dia));
                    continue;
                }

                // Closed days block only projections; a real session on a closed day passes this
                // check and is kept.
                if (!existeSesion && diasCerrados != null && diasCerrados.Contains(dia))
                    continue;   // día cerrado: no se proyecta la franja

                // Reached by an active slot on its weekday, within its dates, on an open day or
                // with a real session.
                resultado.Add(Crear(t, dia));
            }
        }

        // El orden natural de lectura: por fecha y por hora dentro de la fecha.
        return resultado
            .OrderBy(s => s.Fecha)
            .ThenBy(s => s.HoraInicio)
            .ThenBy(s => s.Actividad)
            .ToList();
    }

    /// <summary>Los intervalos de liquidación ya existentes del profesor que se solapan con <c>[desde..hasta]</c>.
    /// <paramref name="conn"/> y <paramref name="tx"/>, cuando se pasan, hacen que la comprobación vaya en la misma
    /// transacción que la liquidación; si no, se abre una conexión propia.</summary>
    public List<(DateTime Desde, DateTime Hasta)> LiquidacionesSolapadas(int profesorId, DateTime desde, DateTime hasta,
                                                                         SQLiteConnection conn = null, SQLiteTransaction tx = null)
    {
        // Without a connection it opens one and calls itself; that call passes no transaction, so
        // tx is used only together with a caller's conn.
        if (conn == null)
        {
            using var c = Db.Abrir();
            return LiquidacionesSolapadas(profesorId, desde, hasta, c);
        }

        var lista = new List<(DateTime, DateTime)>();
        // Inclusive overlap test. Stored days 1–10 and requested days 10–20 overlap, since 1 <= 20
        // and 10 >= 10. Requested days 11–20 do not.
        using (var cmd = Sql.Cmd(conn, "SELECT desde, hasta FROM Profesor_Liquidaciones WHERE profesor_id=@p AND desde <= @h AND hasta >= @d ORDER BY desde", tx))
        {
            cmd.Parameters.AddWithValue("@p", profesorId);
            // Time of day is dropped so the bounds compare as whole days.
            cmd.Parameters.AddWithValue("@d", Sql.Fecha(desde.Date));
            cmd.Parameters.AddWithValue("@h", Sql.Fecha(hasta.Date));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                lista.Add((Sql.Fecha(r, "desde"), Sql.Fecha(r, "hasta")));
        }
        return lista;
    }

    /// <summary>Anota la fila de la liquidación dentro de la transacción recibida, ligada a su gasto; devuelve su
    /// identidad.</summary>
    public int InsertarLiquidacion(SQLiteConnection conn, SQLiteTransaction tx, int profesorId, DateTime desde, DateTime hasta,
                                         int sesiones, int minutos, decimal importe, int gastoId, int? usuarioId)
        => Convert.ToInt32(Sql.Escalar(conn, tx, @"INSERT INTO Profesor_Liquidaciones (profesor_id, desde, hasta, sesiones, minutos, importe_cent, gasto_id, usuario_id)
                    VALUES (@p, @d, @h, @s, @m, @i, @g, @u); SELECT last_insert_rowid();",
            ("@p", profesorId), ("@d", Sql.Fecha(desde.Date)), ("@h", Sql.Fecha(hasta.Date)), ("@s", sesiones),
            ("@m", minutos), ("@i", Sql.Cent(importe)), ("@g", gastoId), ("@u", Sql.Nulo(usuarioId))));

    /// <summary>
    /// Maps a row read with Columnas; the photo is read separately by Obtener. tarifa_tipo is
    /// decoded with Ninguna as the fallback value, and a NULL tarifa_cent forces Ninguna whatever
    /// the type column holds.
    /// </summary>
    private static Profesor Map(SQLiteDataReader r)
    {
        var tarifaTipo = Codigo.A(Sql.Str(r, "tarifa_tipo"), TipoTarifa.Ninguna);
        // Cents are read as a long and turned into an amount by Dinero.DeCentimos; NULL means no
        // rate.
        long? cent = r["tarifa_cent"] == DBNull.Value ? (long?)null : Convert.ToInt64(r["tarifa_cent"]);
        return new Profesor
        {
            Id = Sql.Int(r, "id"),
            Nombre = Sql.Str(r, "nombre"), Apellidos = Sql.Str(r, "apellidos"), Nif = Sql.Str(r, "nif"),
            Telefono = Sql.Str(r, "telefono"), Email = Sql.Str(r, "email"), Especialidad = Sql.Str(r, "especialidad"),
            Color = Sql.Str(r, "color"), Activo = Sql.Int(r, "activo") != 0,
            FechaAlta = FechaSegura(r, "fecha_alta"), FechaBaja = FechaSegura(r, "fecha_baja"), Notas = Sql.Str(r, "notas"),
            TipoTarifa = cent.HasValue ? tarifaTipo : TipoTarifa.Ninguna,
            Tarifa = cent.HasValue ? Dinero.DeCentimos(cent.Value) : (decimal?)null,
            MoodleRol = Sql.Str(r, "moodle_rol"), MoodleUsuarioId = Sql.Int(r, "moodle_user_id"),
            MoodleUsername = Sql.Str(r, "moodle_username")
        };
    }

    /// <summary>Una fecha guardada con un formato ilegible no rompe la carga del profesor: se ignora.</summary>
    private static DateTime? FechaSegura(SQLiteDataReader r, string col)
    {
        // Only FormatException is caught, so any other error while reading still propagates; used
        // for fecha_alta and fecha_baja only.
        try { return Sql.FechaN(r, col); }
        catch (FormatException) { return null; }
    }

    /// <summary>Franja de la plantilla horaria, leída para proyectar la agenda.</summary>
    private sealed class FilaFranja
    {
        /// <summary>
        /// Dia holds the dia_semana value compared against Semana.DiaDe; ProfesorId and Aula are
        /// already resolved by the query.
        /// </summary>
        public int HorarioId, Dia, ActividadId;
        public bool Vigente;
        public string Inicio, Fin, Actividad, Aula;
        public int? ProfesorId;
        /// <summary>
        /// A null Desde or Hasta leaves that side of the slot's date range open.
        /// </summary>
        public DateTime? Desde, Hasta;
    }
}

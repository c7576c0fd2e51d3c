/*
 * Reads and writes invoice numbering series, reads each series' per-year last number from
 * Series_Contadores, and checks whether a full invoice number already exists. Every method opens
 * and disposes its own connection, so calls from here never share a transaction.
 */
using System.Data.Common;
using System.Data.SQLite;
using Zalvolin.Infrastructure;
using Zalvolin.Models;

namespace Zalvolin.Repositories;

public class SeriesRepository
{
    public List<Serie> ObtenerTodas()
    {
        var l = new List<Serie>();
        using var conn = Db.Abrir();
        using var cmd = Sql.Cmd(conn, "SELECT * FROM Series ORDER BY id");
        using var r = cmd.ExecuteReader();
        // Activa is true only when the stored value is exactly 1.
        while (r.Read()) l.Add(new Serie
        {
            Id = Sql.Int(r, "id"), Codigo = Sql.Str(r, "codigo"), Descripcion = Sql.Str(r, "descripcion"),
            Tipo = Sql.Str(r, "tipo"), Formato = Sql.Str(r, "formato"), Activa = Sql.Int(r, "activa") == 1
        });
        return l;
    }

    /// <summary>Último número usado de una serie en un ejercicio (0 si no hay ninguno).</summary>
    public int UltimoNumero(int serieId, int ejercicio)
    {
        using var conn = Db.Abrir();
        // The outer COALESCE turns a missing counter row for that series and year into 0.
        return Convert.ToInt32(Sql.Escalar(conn, null,
            "SELECT COALESCE((SELECT ultimo_numero FROM Series_Contadores WHERE serie_id=@s AND ejercicio=@e), 0)",
            ("@s", serieId), ("@e", ejercicio)));
    }

    public bool ExisteNumeroCompleto(string numeroCompleto)
    {
        using var conn = Db.Abrir();
        // The match is on the exact full-number string.
        return Convert.ToInt32(Sql.Escalar(conn, null, "SELECT COUNT(*) FROM Facturas WHERE numero_completo = @n", ("@n", numeroCompleto))) > 0;
    }

    public int Insertar(Serie s)
    {
        using var conn = Db.Abrir();
        // The INSERT and last_insert_rowid() run in one command on the same connection, so the
        // returned value is the id of the new row.
        return Convert.ToInt32(Sql.Escalar(conn, null, @"INSERT INTO Series (codigo, descripcion, tipo, formato, activa) VALUES (@c, @d, @t, @f, @a);
                      SELECT last_insert_rowid();", ("@c", s.Codigo), ("@d", Sql.Nulo(s.Descripcion)),
                      ("@t", s.Tipo), ("@f", s.Formato), ("@a", s.Activa ? 1 : 0)));
    }

    /// <summary>Actualiza descripcion/formato/activa. El código no se toca: va ligado al contador.</summary>
    public void Actualizar(Serie s)
    {
        using var conn = Db.Abrir();
        // Neither codigo nor tipo is written, so both keep the values they were inserted with.
        Sql.Ejecutar(conn, null, "UPDATE Series SET descripcion=@d, formato=@f, activa=@a WHERE id=@id",
            ("@d", Sql.Nulo(s.Descripcion)), ("@f", s.Formato), ("@a", s.Activa ? 1 : 0), ("@id", s.Id));
    }
}

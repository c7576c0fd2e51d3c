/*
 * Stores members' access cards. A card is switched between active and deactivated by a flag, and
 * its row is kept as history. Because of this, one code can appear in several rows, and lookups by
 * code return the newest row in the requested state. Every query joins the member to show a
 * display name, and each method uses its own connection.
 */
using System.Data.Common;
using System.Data.SQLite;
using Zalvolin.Infrastructure;
using Zalvolin.Models;

namespace Zalvolin.Repositories;

/// <summary>Acceso a las tarjetas de control de acceso de los clientes.</summary>
public class TarjetasAccesoRepository
{
    /// <summary>
    /// Every SELECT here shares this column list, so Mapear always finds the same columns. In
    /// SQLite a null c.nombre makes the whole cliente expression null.
    /// </summary>
    private const string Columnas =
        @"t.id, t.cliente_id, t.codigo, t.etiqueta, t.alta, t.activa, t.baja, t.motivo_baja,
                                          trim(c.nombre || ' ' || COALESCE(c.apellidos,'')) AS cliente";

    /// <summary>Tarjetas de un cliente: activas primero, luego historial de bajas.</summary>
    public List<TarjetaAcceso> ListarDeCliente(int clienteId, bool incluirBajas = true)
    {
        var lista = new List<TarjetaAcceso>();
        using var conn = Db.Abrir();
        // Rows are ordered with active cards first, then by newest issue date, with id breaking
        // ties.
        using var cmd = Sql.Cmd(conn, @"SELECT " + Columnas + @" FROM Tarjetas_Acceso t JOIN Clientes c ON c.id = t.cliente_id
                                              WHERE t.cliente_id = @c" + (incluirBajas ? "" : " AND t.activa = 1") +
                                      " ORDER BY t.activa DESC, t.alta DESC, t.id DESC");
        cmd.Parameters.AddWithValue("@c", clienteId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) lista.Add(Mapear(r));
        return lista;
    }

    /// <summary>Tarjeta activa con ese código, o null si no existe/está de baja: la que abre la puerta.</summary>
    public TarjetaAcceso? ObtenerActiva(string codigo) => Obtener(codigo, activa: true);

    /// <summary>Última tarjeta (dada de baja) con ese código. Evita reasignar por error un código devuelto.</summary>
    public TarjetaAcceso? ObtenerUltimaBaja(string codigo) => Obtener(codigo, activa: false);

    private TarjetaAcceso? Obtener(string codigo, bool activa)
    {
        using var conn = Db.Abrir();
        // ORDER BY id DESC LIMIT 1 returns only the most recently inserted row with that code and
        // state.
        using var cmd = Sql.Cmd(conn, @"SELECT " + Columnas + @" FROM Tarjetas_Acceso t JOIN Clientes c ON c.id = t.cliente_id
                                              WHERE t.codigo = @k AND t.activa = @a ORDER BY t.id DESC LIMIT 1");
        cmd.Parameters.AddWithValue("@k", codigo);
        cmd.Parameters.AddWithValue("@a", activa ? 1 : 0);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Mapear(r) : null;
    }

    public TarjetaAcceso? ObtenerPorId(int id)
    {
        using var conn = Db.Abrir();
        using var cmd = Sql.Cmd(conn, @"SELECT " + Columnas + @" FROM Tarjetas_Acceso t JOIN Clientes c ON c.id = t.cliente_id WHERE t.id = @i");
        cmd.Parameters.AddWithValue("@i", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Mapear(r) : null;
    }

    public int Insertar(int clienteId, string codigo, string? etiqueta, DateTime alta)
    {
        using var conn = Db.Abrir();
        // The label is trimmed before it is stored. The new row id comes from last_insert_rowid()
        // in the same command.
        return Convert.ToInt32(Sql.Escalar(conn, null,
            @"INSERT INTO Tarjetas_Acceso (cliente_id, codigo, etiqueta, alta) VALUES (@c, @k, @e, @a); SELECT last_insert_rowid();",
            ("@c", clienteId), ("@k", codigo), ("@e", Sql.Nulo(etiqueta?.Trim())), ("@a", Sql.Fecha(alta))));
    }

    /// <summary>Reactiva una tarjeta dada de baja (vuelve a valer para la puerta).</summary>
    public bool Reactivar(int id)
    {
        using var conn = Db.Abrir();
        // changes() reports the rows modified by this UPDATE. Because of the activa = 0 condition,
        // the method returns false for a missing id or a card that is already active.
        int n = Convert.ToInt32(Sql.Escalar(conn, null,
            "UPDATE Tarjetas_Acceso SET activa = 1, baja = NULL, motivo_baja = NULL WHERE id = @i AND activa = 0; SELECT changes();",
            ("@i", id)));
        return n > 0;
    }

    public void DarDeBaja(int id, DateTime baja, string? motivo)
    {
        using var conn = Db.Abrir();
        // Only an active card is changed; otherwise the update affects no rows and nothing signals
        // it.
        Sql.Ejecutar(conn, null, @"UPDATE Tarjetas_Acceso SET activa = 0, baja = @b, motivo_baja = @m WHERE id = @i AND activa = 1",
            ("@b", Sql.Fecha(baja)), ("@m", Sql.Nulo(motivo?.Trim())), ("@i", id));
    }

    /// <summary>Actualiza solo la etiqueta (p.ej. el nombre o marca de la pulsera), sin tocar el código.</summary>
    public void CambiarEtiqueta(int id, string? etiqueta)
    {
        using var conn = Db.Abrir();
        // The label is changed whether the card is active or deactivated.
        Sql.Ejecutar(conn, null, "UPDATE Tarjetas_Acceso SET etiqueta = @e WHERE id = @i", ("@e", Sql.Nulo(etiqueta?.Trim())), ("@i", id));
    }

    private static TarjetaAcceso Mapear(SQLiteDataReader r) => new()
    {
        Id = Convert.ToInt32(r["id"]),
        ClienteId = Convert.ToInt32(r["cliente_id"]),
        Codigo = Convert.ToString(r["codigo"])!,
        Etiqueta = Sql.Str(r, "etiqueta"),
        Alta = Sql.FechaN(r, "alta") ?? DateTime.Today,
        Activa = Convert.ToInt32(r["activa"]) == 1,
        Baja = Sql.FechaN(r, "baja"),
        MotivoBaja = Sql.Str(r, "motivo_baja"),
        Cliente = Sql.Str(r, "cliente")
    };
}

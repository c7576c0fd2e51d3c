/*
 * Logs one row for each attempt to e-mail an invoice, with the result stored as the text "ok" or
 * "error", and reads that log back either for one invoice, newest first, or as the set of invoices
 * sent successfully at least once. Each method opens its own connection, and the timestamp written
 * through Sql.FechaHora must match the "yyyy-MM-dd HH:mm:ss" pattern that Listar parses.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using System.Data.SQLite;

namespace Zalvolin.Repositories;

public class EnviosFacturaRepository
{
    /// <summary>Registra un intento de envío (correcto o fallido) de una factura.</summary>
    public void Registrar(EnvioFactura e)
    {
        using var cn = Db.Abrir();
        // The "ok" text written here is the exact value that Listar and FacturasEnviadas compare
        // against to decide success.
        Sql.Ejecutar(cn, null,
            @"INSERT INTO Facturas_Envios (factura_id, fecha_hora, destinatario, asunto, resultado, error, usuario_id)
                      VALUES (@f, @fh, @d, @a, @r, @e, @u)",
            ("@f", e.FacturaId), ("@fh", Sql.FechaHora(e.FechaHora)), ("@d", e.Destinatario), ("@a", Sql.Nulo(e.Asunto)),
            ("@r", e.Correcto ? "ok" : "error"), ("@e", Sql.Nulo(e.Error)), ("@u", Sql.Nulo(e.UsuarioId)));
    }

    /// <summary>Histórico de envíos de una factura, más reciente primero.</summary>
    public List<EnvioFactura> Listar(int facturaId)
    {
        var l = new List<EnvioFactura>();
        using var cn = Db.Abrir();
        using var c = Sql.Cmd(cn, "SELECT * FROM Facturas_Envios WHERE factura_id = @f ORDER BY fecha_hora DESC, id DESC");
        c.Parameters.AddWithValue("@f", facturaId);
        using var r = c.ExecuteReader();
        while (r.Read())
            l.Add(new EnvioFactura
            {
                Id = Sql.Int(r, "id"), FacturaId = Sql.Int(r, "factura_id"),
                FechaHora = DateTime.ParseExact(Sql.Str(r, "fecha_hora")!, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                Destinatario = Sql.Str(r, "destinatario"), Asunto = Sql.Str(r, "asunto"),
                Correcto = Sql.Str(r, "resultado") == "ok", Error = Sql.Str(r, "error"),
                UsuarioId = Sql.IntN(r, "usuario_id")
            });
        return l;
    }

    /// <summary>Ids de facturas que se han enviado correctamente al menos una vez (para mostrar un icono).</summary>
    public HashSet<int> FacturasEnviadas()
    {
        var s = new HashSet<int>();
        using var cn = Db.Abrir();
        using var c = Sql.Cmd(cn, "SELECT DISTINCT factura_id FROM Facturas_Envios WHERE resultado = 'ok'");
        using var r = c.ExecuteReader();
        while (r.Read()) s.Add(r.GetInt32(0));
        return s;
    }
}

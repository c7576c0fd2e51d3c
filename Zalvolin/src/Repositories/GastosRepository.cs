/*
 * Stores and reads supplier expenses in the Gastos table, one year at a time. Saving always
 * recomputes the input VAT and the total from the base and the rate before it inserts or updates,
 * and a save can run on a caller's connection and transaction. Lookups of distinct categories and
 * suppliers, of a supplier's latest tax id and category, and of an invoice number already on
 * record help fill in and check an expense before it is saved. Money goes into the *_cent columns
 * through Sql.Cent and comes back through Sql.DeCent.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Services;
using Sql = Zalvolin.Infrastructure.Sql;

namespace Zalvolin.Repositories
{
    public class GastosRepository
    {
        public List<Gasto> Listar(int anio)
        {
            var lista = new List<Gasto>();
            using var conn = Db.Abrir();
            // The year filter compares the first four characters of the stored fecha text with
            // anio as a string, so it needs dates stored year first; the newest rows come first
            // and id breaks ties within a day.
            using var cmd = Sql.Cmd(conn, "SELECT * FROM Gastos WHERE substr(fecha,1,4)=@a ORDER BY fecha DESC, id DESC");
            cmd.Parameters.AddWithValue("@a", anio.ToString());
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                lista.Add(new Gasto
                {
                    Id = Sql.Int(r, "id"),
                    Fecha = Sql.Fecha(r, "fecha"),
                    Proveedor = Sql.Str(r, "proveedor"),
                    ProveedorNif = Sql.Str(r, "proveedor_nif"),
                    NumeroFactura = Sql.Str(r, "numero_factura"),
                    Concepto = Sql.Str(r, "concepto"),
                    Categoria = Sql.Str(r, "categoria"),
                    Base = Sql.DeCent(r, "base_cent"),
                    TipoIva = Sql.Dec(r, "tipo_iva"),
                    CuotaIva = Sql.DeCent(r, "cuota_iva_cent"),
                    Total = Sql.DeCent(r, "total_cent"),
                    Pagado = Sql.Int(r, "pagado") == 1,
                    Notas = Sql.Str(r, "notas")
                });
            }
            return lista;
        }

        public int Guardar(Gasto g)
        {
            using var conn = Db.Abrir();
            // Runs without a transaction, and the connection closes when this method returns.
            return Guardar(g, conn, null);
        }

        /// <summary>
        /// The caller owns conn and tx and keeps them open, so several writes can share one
        /// transaction.
        /// </summary>
        public int Guardar(Gasto g, SQLiteConnection conn, SQLiteTransaction? tx)
        {
            if (string.IsNullOrWhiteSpace(g.Concepto))
                throw new ReglaNegocioException("El gasto necesita un concepto.");
            // El IVA soportado se recalcula SIEMPRE a partir de la base y el tipo.
            g.CuotaIva = Domain.CalculadoraFactura.Redondear(g.Base * g.TipoIva / 100m);
            // Example: Base 100 and TipoIva 21 give 100 * 21 / 100 = 21, so CuotaIva is 21 and
            // Total is 121. Any VAT or total the caller set is overwritten, and g is changed in
            // place.
            g.Total = g.Base + g.CuotaIva;

            // One parameter set serves both statements; Concepto is trimmed, while the optional
            // text fields go through Sql.Nulo.
            var p = new[]
            {
                ("@f", Sql.Fecha(g.Fecha)), ("@p", Sql.Nulo(g.Proveedor)), ("@pn", Sql.Nulo(g.ProveedorNif)),
                ("@nf", Sql.Nulo(g.NumeroFactura)), ("@c", g.Concepto.Trim()), ("@cat", Sql.Nulo(g.Categoria)),
                ("@b", Sql.Cent(g.Base)), ("@t", g.TipoIva), ("@q", Sql.Cent(g.CuotaIva)), ("@tot", Sql.Cent(g.Total)),
                ("@pag", g.Pagado ? 1 : 0), ("@n", Sql.Nulo(g.Notas)), ("@id", g.Id)
            };
            // An Id of 0 marks a new expense, and the generated id is written back into g.
            if (g.Id == 0)
            {
                g.Id = System.Convert.ToInt32(Sql.Escalar(conn, tx,
                    @"INSERT INTO Gastos (fecha, proveedor, proveedor_nif, numero_factura, concepto, categoria,
                    base_cent, tipo_iva, cuota_iva_cent, total_cent, pagado, notas) VALUES (@f, @p, @pn, @nf, @c, @cat, @b, @t, @q, @tot, @pag, @n);
                    SELECT last_insert_rowid();", p));
            }
            else
            {
                // If no row has g.Id, the update changes nothing and the same Id is still
                // returned.
                Sql.Ejecutar(conn, tx,
                    @"UPDATE Gastos SET fecha=@f, proveedor=@p, proveedor_nif=@pn, numero_factura=@nf, concepto=@c, categoria=@cat,
                    base_cent=@b, tipo_iva=@t, cuota_iva_cent=@q, total_cent=@tot, pagado=@pag, notas=@n WHERE id=@id", p);
            }
            return g.Id;
        }

        public List<string> Categorias() => Distintos("categoria");
        public List<string> Proveedores() => Distintos("proveedor");

        private static List<string> Distintos(string campo)
        {
            var lista = new List<string>();
            using var conn = Db.Abrir();
            // campo is placed into the SQL text, so callers pass a fixed column name; blank and
            // null values are skipped, and the trimmed values are sorted ignoring case.
            using var cmd = Sql.Cmd(conn, $"SELECT DISTINCT trim({campo}) FROM Gastos WHERE trim(coalesce({campo},''))<>'' ORDER BY 1 COLLATE NOCASE");
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(r.GetString(0));
            return lista;
        }

        // Último gasto conocido de un proveedor: sus datos fiscales y su categoría se arrastran al nuevo
        public (string Nif, string Categoria)? UltimoDeProveedor(string proveedor)
        {
            if (string.IsNullOrWhiteSpace(proveedor)) return null;
            using var conn = Db.Abrir();
            // The name match ignores case and surrounding spaces on both sides; the most recent
            // expense by date, then by id, supplies the values.
            using var cmd = Sql.Cmd(conn, @"SELECT proveedor_nif, categoria FROM Gastos WHERE lower(trim(proveedor))=lower(@p)
                                              ORDER BY fecha DESC, id DESC LIMIT 1");
            cmd.Parameters.AddWithValue("@p", proveedor.Trim());
            using var r = cmd.ExecuteReader();
            return r.Read() ? (Sql.Str(r, "proveedor_nif"), Sql.Str(r, "categoria")) : null;
        }

        // La misma factura ya registrada (NIF o proveedor + nº). excluirId = el propio gasto al editar
        public bool ExisteFactura(string nif, string proveedor, string numero, int excluirId)
        {
            if (string.IsNullOrWhiteSpace(numero)) return false;
            // A tax id, when present, is the key; otherwise the supplier name is. Example: with
            // nif blank, proveedor " B " and numero "7", it counts other rows whose trimmed
            // supplier and invoice number equal "B" and "7", ignoring case.
            bool porNif = !string.IsNullOrWhiteSpace(nif);
            if (!porNif && string.IsNullOrWhiteSpace(proveedor)) return false;
            using var conn = Db.Abrir();
            // id<>@id leaves out the expense being edited; a new expense passes 0.
            long n = System.Convert.ToInt64(Sql.Escalar(conn, null,
                "SELECT COUNT(*) FROM Gastos WHERE id<>@id AND lower(trim(numero_factura))=lower(@n) AND " +
                (porNif ? "upper(trim(proveedor_nif))=upper(@x)" : "lower(trim(proveedor))=lower(@x)"),
                ("@id", excluirId), ("@n", numero.Trim()), ("@x", (porNif ? nif : proveedor).Trim())));
            return n > 0;
        }

        public void Eliminar(int id)
        {
            using var conn = Db.Abrir();
            Sql.Ejecutar(conn, null, "DELETE FROM Gastos WHERE id=@id", ("@id", id));
        }
    }
}

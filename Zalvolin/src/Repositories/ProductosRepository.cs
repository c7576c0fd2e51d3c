/*
 * Stores the product catalogue in the Productos table: it reads active or all products, saves one
 * by insert or update, and lowers stock after a sale. Prices are held as integer cents in
 * precio_cent and converted with Sql.Cent and Sql.DeCent. Every row becomes a Producto through
 * Map, and each method opens and closes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Zalvolin.Infrastructure;
using Zalvolin.Models;

namespace Zalvolin.Repositories;

public class ProductosRepository
{
    /// <summary>
    /// By default returns only rows with activo = 1, ordered by category and then by name.
    /// </summary>
    public List<Producto> ObtenerTodos(bool soloActivos = true)
    {
        var lista = new List<Producto>();
        using var conn = Db.Abrir();
        using var cmd = Sql.Cmd(conn,
            "SELECT * FROM Productos" + (soloActivos ? " WHERE activo = 1" : "") + " ORDER BY categoria, nombre");
        using var r = cmd.ExecuteReader();
        while (r.Read()) lista.Add(Map(r));
        return lista;
    }

    public Producto Obtener(int id)
    {
        using var conn = Db.Abrir();
        using var cmd = Sql.Cmd(conn, "SELECT * FROM Productos WHERE id=@id");
        cmd.Parameters.AddWithValue("@id", id);
        using var r = cmd.ExecuteReader();
        // Returns null when no product has that id.
        return r.Read() ? Map(r) : null;
    }

    public int Guardar(Producto p)
    {
        // A blank or whitespace-only name is rejected before any database work, and the name is
        // stored trimmed.
        if (string.IsNullOrWhiteSpace(p.Nombre)) throw new ArgumentException("El producto necesita un nombre.");
        using var conn = Db.Abrir();
        // One argument set serves both statements, and the insert simply leaves @id unused.
        var args = new (string, object)[] {
            ("@cod", Sql.Nulo(p.Codigo)),
            ("@nom", p.Nombre.Trim()),
            ("@cat", Sql.Nulo(p.Categoria)),
            ("@pre", Sql.Cent(p.Precio)),
            ("@iva", p.TipoIva),
            ("@st", Sql.Nulo(p.Stock)),
            ("@sa", Sql.Nulo(p.StockAlerta)),
            ("@act", p.Activo ? 1 : 0),
            ("@id", p.Id)
        };
        // An Id of 0 means a new product. The insert and last_insert_rowid run in one command on
        // the same connection, and the new id is written back into p before it is returned.
        if (p.Id == 0)
        {
            p.Id = Convert.ToInt32(Sql.Escalar(conn, null,
                @"INSERT INTO Productos (codigo, nombre, categoria, precio_cent, tipo_iva, stock, stock_alerta, activo)
                        VALUES (@cod, @nom, @cat, @pre, @iva, @st, @sa, @act); SELECT last_insert_rowid();", args));
        }
        else
        {
            Sql.Ejecutar(conn, null,
                @"UPDATE Productos SET codigo=@cod, nombre=@nom, categoria=@cat, precio_cent=@pre,
                        tipo_iva=@iva, stock=@st, stock_alerta=@sa, activo=@act WHERE id=@id", args);
        }
        return p.Id;
    }

    /// <summary>Resta stock cuando se vende.</summary>
    public void AjustarStock(int id, decimal cantidadVendida)
    {
        using var conn = Db.Abrir();
        // The sold amount is rounded to a whole number with Math.Round's default
        // round-half-to-even rule, so 2.5 takes 2 and 3.5 takes 4. Products with NULL stock are
        // not tracked and stay untouched.
        Sql.Ejecutar(conn, null,
            "UPDATE Productos SET stock = stock - @c WHERE id=@id AND stock IS NOT NULL",
            new("@c", (int)Math.Round(cantidadVendida)), new("@id", id));
    }

    /// <summary>
    /// Activo is true only for the stored value 1, and Stock and StockAlerta stay null when their
    /// columns are NULL.
    /// </summary>
    private static Producto Map(SQLiteDataReader r) => new()
    {
        Id = Sql.Int(r,"id"), Codigo = Sql.Str(r,"codigo"), Nombre = Sql.Str(r,"nombre"),
        Categoria = Sql.Str(r,"categoria"), Precio = Sql.DeCent(r,"precio_cent"), TipoIva = Sql.Dec(r,"tipo_iva"),
        Stock = Sql.IntN(r,"stock"), StockAlerta = Sql.IntN(r,"stock_alerta"), Activo = Sql.Int(r,"activo") == 1
    };
}

/*
 * Stores each client's bank accounts and keeps the main-account flag. Reads return a client's
 * accounts with the main one first. Insert and Update clear the flag on all of that client's
 * accounts before writing when the saved account is marked main, which leaves it as the only one
 * flagged. Every method opens and disposes its own connection, and Delete removes the row
 * outright.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Zalvolin.Infrastructure;
using Zalvolin.Models;

namespace Zalvolin.Repositories
{
    public static class ClienteCuentaBancariaRepository
    {
        public static List<ClienteCuentaBancaria> GetByCliente(int clienteId)
        {
            var lista = new List<ClienteCuentaBancaria>();

            // es_principal DESC puts the main account first; the rest follow in id order.
            using (var conn = Db.Abrir())
            using (var cmd = new SQLiteCommand(@"
                    SELECT * 
                    FROM Cliente_Cuenta_Bancaria
                    WHERE cliente_id = @cliente_id
                    ORDER BY es_principal DESC, id", conn))
            {
                cmd.Parameters.AddWithValue("@cliente_id", clienteId);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // ClienteId comes from the argument, not the row. Null text columns become
                        // empty strings, null flags become false, and dates stay null.
                        var cuenta = new ClienteCuentaBancaria
                        {
                            Id = Convert.ToInt32(reader["id"]),
                            ClienteId = clienteId,
                            Iban = reader["iban"] != DBNull.Value ? reader["iban"].ToString() : "",
                            Titular = reader["titular"] != DBNull.Value ? reader["titular"].ToString() : "",
                            NifTitular = reader["nif_titular"] != DBNull.Value ? reader["nif_titular"].ToString() : "",
                            Descripcion = reader["descripcion"] != DBNull.Value ? reader["descripcion"].ToString() : "",
                            Activa = reader["activa"] != DBNull.Value && Convert.ToInt32(reader["activa"]) == 1,
                            EsPrincipal = reader["es_principal"] != DBNull.Value && Convert.ToInt32(reader["es_principal"]) == 1,
                            FechaAlta = reader["fecha_alta"] != DBNull.Value ? Convert.ToDateTime(reader["fecha_alta"]) : (DateTime?)null,
                            FechaBaja = reader["fecha_baja"] != DBNull.Value ? Convert.ToDateTime(reader["fecha_baja"]) : (DateTime?)null
                        };

                        lista.Add(cuenta);
                    }
                }
            }

            return lista;
        }

        public static int Insert(int clienteId, string iban, string titular, string nif, string descripcion, bool activa, bool esPrincipal)
        {
            // Clearing the flag must come before the write, because QuitarPrincipal clears every
            // account of the client and would otherwise also clear the new one.
            using (var conn = Db.Abrir())
            {
                // Si es principal, quitar esa marca a las demás cuentas del mismo cliente
                if (esPrincipal)
                    QuitarPrincipal(conn, clienteId);

                // last_insert_rowid() in the same batch returns the id of the row just inserted,
                // which is the method's result.
                using (var cmd = new SQLiteCommand(@"
                    INSERT INTO Cliente_Cuenta_Bancaria
                        (cliente_id, iban, titular, nif_titular, descripcion, activa, es_principal, fecha_alta)
                    VALUES
                        (@cliente_id, @iban, @titular, @nif, @descripcion, @activa, @es_principal, @fecha_alta);
                    SELECT last_insert_rowid();", conn))
                {
                    cmd.Parameters.AddWithValue("@cliente_id", clienteId);
                    cmd.Parameters.AddWithValue("@iban", iban);
                    cmd.Parameters.AddWithValue("@titular", titular);
                    cmd.Parameters.AddWithValue("@nif", nif);
                    cmd.Parameters.AddWithValue("@descripcion", descripcion);
                    cmd.Parameters.AddWithValue("@activa", activa ? 1 : 0);
                    cmd.Parameters.AddWithValue("@es_principal", esPrincipal ? 1 : 0);
                    // fecha_alta is the local time when the account is saved; fecha_baja is not
                    // set here.
                    cmd.Parameters.AddWithValue("@fecha_alta", DateTime.Now);

                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// clienteId is used only to clear the other accounts' main flag and is never written to
        /// the row. With esPrincipal false the other accounts are untouched, so unflagging the
        /// current main account leaves the client with none.
        /// </summary>
        public static void Update(int id, int clienteId, string iban, string titular, string nif, string descripcion, bool activa, bool esPrincipal)
        {
            using (var conn = Db.Abrir())
            {
                // Si es principal, quitar esa marca a las demás cuentas del mismo cliente
                if (esPrincipal)
                    QuitarPrincipal(conn, clienteId);

                // cliente_id, fecha_alta and fecha_baja keep their stored values.
                using (var cmd = new SQLiteCommand(@"
                    UPDATE Cliente_Cuenta_Bancaria SET
                        iban=@iban,
                        titular=@titular,
                        nif_titular=@nif,
                        descripcion=@descripcion,
                        activa=@activa,
                        es_principal=@es_principal
                    WHERE id=@id", conn))
                {
                    cmd.Parameters.AddWithValue("@iban", iban);
                    cmd.Parameters.AddWithValue("@titular", titular);
                    cmd.Parameters.AddWithValue("@nif", nif);
                    cmd.Parameters.AddWithValue("@descripcion", descripcion);
                    cmd.Parameters.AddWithValue("@activa", activa ? 1 : 0);
                    cmd.Parameters.AddWithValue("@es_principal", esPrincipal ? 1 : 0);
                    cmd.Parameters.AddWithValue("@id", id);

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Quita la marca de cuenta principal a todas las cuentas de un cliente.</summary>
        private static void QuitarPrincipal(SQLiteConnection conn, int clienteId)
        {
            // Clears every account of the client, including the one about to be saved, which the
            // caller's following write flags again.
            using (var cmd = new SQLiteCommand(@"
                UPDATE Cliente_Cuenta_Bancaria
                SET es_principal = 0
                WHERE cliente_id = @cliente_id", conn))
            {
                cmd.Parameters.AddWithValue("@cliente_id", clienteId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes the row for good; deleting the main account leaves the client with no account
        /// flagged as main.
        /// </summary>
        public static void Delete(int id)
        {
            using (var conn = Db.Abrir())
            using (var cmd = new SQLiteCommand("DELETE FROM Cliente_Cuenta_Bancaria WHERE id = @id", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }
    }
}

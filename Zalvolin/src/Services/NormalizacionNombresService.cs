/*
 * Builds reviewable lists of capitalization fixes for client and activity text fields, and writes
 * back only the ones left marked. The Proponer methods read every row, run each non-blank value
 * through NormalizadorNombres, and keep a CambioMayusculas wherever the result differs. The user
 * may then untick entries. Aplicar checks permissions per table, whitelists each table and field,
 * and updates, inside one transaction, only rows whose value still matches Antes.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Zalvolin.Domain;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure;

namespace Zalvolin.Services
{
    /// <summary>Un cambio propuesto o aplicado sobre un texto.</summary>
    public sealed class CambioMayusculas
    {
        public string Tabla { get; set; }
        public int Id { get; set; }
        public string Campo { get; set; }

        /// <summary>Registro afectado, para mostrarlo en la previsualización.</summary>
        public string Registro { get; set; }
        public string Antes { get; set; }
        public string Despues { get; set; }
        /// <summary>
        /// Starts ticked, so every proposed change is applied unless the review unticks it.
        /// </summary>
        public bool Aplicar { get; set; } = true;
    }

    /// <summary>
    /// Datos guardados sin normalizar: nunca se ejecuta solo. Se propone la lista y se aplica
    /// únicamente tras verla y confirmar.
    /// </summary>
    public static class NormalizacionNombresService
    {
        /// <summary>Las tablas y campos que se pueden modificar.</summary>
        private static readonly Dictionary<string, string[]> Permitidos = new Dictionary<string, string[]>
        {
            {
                "Clientes", new[] {"nombre", "apellidos", "poblacion", "provincia", "direccion",
                                   "dato1", "dato2", "dato3", "dato4"}
            },
            { "Actividades", new[] {"nombre"} }
        };

        /// <summary>
        /// Propone las normalizaciones de los clientes: nombre y apellidos siempre; poblaciones,
        /// direcciones y datos adicionales según se pida.
        /// </summary>
        public static List<CambioMayusculas> ProponerClientes(bool poblaciones,
            bool direcciones = false, bool datosAdicionales = false, bool incluirBajas = true)
        {
            var cambios = new List<CambioMayusculas>();

            using (SQLiteConnection cn = Db.Abrir())
            using (SQLiteCommand cmd = Sql.Cmd(cn,
                "SELECT id, nombre, apellidos, poblacion, provincia, direccion, dato1, dato2, dato3, dato4, activo " +
                "FROM Clientes ORDER BY apellidos, nombre"))
            using (SQLiteDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    // With incluirBajas false, rows whose activo is 0 are skipped; any other value
                    // is kept.
                    if (!incluirBajas && Sql.Int(r, "activo") == 0) continue;

                    int id = Sql.Int(r, "id");
                    // Label shown in the preview: the raw name and surnames joined and trimmed.
                    string registro = (Sql.Str(r, "nombre") + " " + Sql.Str(r, "apellidos")).Trim();

                    Proponer(cambios, "Clientes", id, registro, "nombre", Sql.Str(r, "nombre"), TipoTextoNombre.Persona);
                    Proponer(cambios, "Clientes", id, registro, "apellidos", Sql.Str(r, "apellidos"), TipoTextoNombre.Persona);

                    if (poblaciones)
                    {
                        // Town and province use the same Persona rules as names, while the extra
                        // data fields below use the Actividad rules.
                        Proponer(cambios, "Clientes", id, registro, "poblacion", Sql.Str(r, "poblacion"), TipoTextoNombre.Persona);
                        Proponer(cambios, "Clientes", id, registro, "provincia", Sql.Str(r, "provincia"), TipoTextoNombre.Persona);
                    }

                    if (direcciones)
                    {
                        Proponer(cambios, "Clientes", id, registro, "direccion", Sql.Str(r, "direccion"), TipoTextoNombre.Direccion);
                    }

                    if (datosAdicionales)
                    {
                        foreach (string campo in new[] {"dato1", "dato2", "dato3", "dato4"})
                            Proponer(cambios, "Clientes", id, registro, campo, Sql.Str(r, campo), TipoTextoNombre.Actividad);
                    }
                }
            }
            return cambios;
        }

        /// <summary>
        /// Propone las normalizaciones de los nombres de las actividades, conservando las siglas
        /// indicadas.
        /// </summary>
        public static List<CambioMayusculas> ProponerActividades(IEnumerable<string> siglas = null)
        {
            var cambios = new List<CambioMayusculas>();
            // Materialized once, so the same list is reused for every row without re-enumerating
            // the caller's sequence.
            var siglasList = siglas?.ToList();

            using (SQLiteConnection cn = Db.Abrir())
            using (SQLiteCommand cmd = Sql.Cmd(cn, "SELECT id, nombre FROM Actividades ORDER BY nombre"))
            using (SQLiteDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                    Proponer(cambios, "Actividades", Sql.Int(r, "id"), Sql.Str(r, "nombre"),
                             "nombre", Sql.Str(r, "nombre"), TipoTextoNombre.Actividad, siglasList);
            }
            return cambios;
        }

        private static void Proponer(List<CambioMayusculas> cambios, string tabla, int id,
            string registro, string campo, string valor, TipoTextoNombre tipo, IEnumerable<string> siglas = null)
        {
            // Blank or whitespace-only values never produce a change.
            if (string.IsNullOrWhiteSpace(valor)) return;
            string despues = NormalizadorNombres.Normalizar(valor.Trim(), tipo, siglas);
            // Antes keeps the untrimmed original, which Aplicar later has to match exactly in its
            // WHERE clause.
            if (despues != valor) cambios.Add(new CambioMayusculas
            {
                Tabla = tabla, Id = id, Campo = campo, Registro = registro, Antes = valor, Despues = despues
            });
        }

        /// <summary>
        /// Aplica los cambios marcados. Solo actualiza el campo si aún conserva el texto que
        /// mostró la previsualización (se comprueba en el UPDATE).
        /// </summary>
        public static int Aplicar(IEnumerable<CambioMayusculas> cambios)
        {
            // Unticked entries, blank results and entries with nothing to change are dropped
            // before any permission check or database access.
            var lista = cambios.Where(c => c.Aplicar && !string.IsNullOrWhiteSpace(c.Despues) && c.Despues != c.Antes)
                .ToList();
            foreach (string tabla in lista.Select(c => c.Tabla).Distinct())
            {
                // Client changes need both editing and exporting rights; any other table needs
                // activity management. All checks run before the transaction opens, so a refusal
                // writes nothing.
                if (tabla == "Clientes") { PermisosService.Exigir("clientes.editar"); PermisosService.Exigir("clientes.exportar"); }
                else PermisosService.Exigir("actividades.gestionar");
            }

            int total = 0;
            using (SQLiteConnection cn = Db.Abrir())
            using (SQLiteTransaction tx = cn.BeginTransaction())
            {
                foreach (CambioMayusculas c in lista)
                {
                    // Table and field names are interpolated into the SQL, so each pair must
                    // appear in Permitidos. An unknown pair throws inside the transaction, which
                    // is then disposed without Commit, so nothing is written.
                    if (!Permitidos.TryGetValue(c.Tabla, out string[] campos) || !campos.Contains(c.Campo))
                        throw new System.ArgumentException("Campo no permitido: " + c.Tabla + "." + c.Campo);

                    using (SQLiteCommand cmd = Sql.Cmd(cn,
                        $"UPDATE {c.Tabla} SET {c.Campo} = @nuevo WHERE id = @id AND {c.Campo} = @antes", tx))
                    {
                        // The new value is written trimmed, while the WHERE clause matches Antes
                        // exactly. A field edited since the preview is therefore left alone and
                        // adds 0 to total.
                        cmd.Parameters.AddWithValue("@nuevo", c.Despues.Trim());
                        cmd.Parameters.AddWithValue("@id", c.Id);
                        cmd.Parameters.AddWithValue("@antes", c.Antes);
                        total += cmd.ExecuteNonQuery();
                    }
                }
                tx.Commit();
            }
            // Counts rows actually updated, which may be fewer than the changes passed in.
            return total;
        }
    }
}

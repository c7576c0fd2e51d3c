using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Zalvolin.Infrastructure
{
    /// <summary>
    /// Filled by Aplicar with the start and end versions, the backup path (null when no copy was
    /// made) and the names of the scripts applied, in order; BdHeredadaImportada is set by the
    /// caller.
    /// </summary>
    public sealed class ResultadoMigracion
    {
        public int VersionInicial { get; set; }
        public int VersionFinal { get; set; }
        public string RutaCopiaSeguridad { get; set; }
        public bool BdHeredadaImportada { get; set; }
        public List<string> Aplicadas { get; } = new List<string>();
    }

    /// <summary>
    /// Versionado del esquema de zalvolin.db: aplica en orden los scripts embebidos de
    /// Migrations que la base de datos aún no tiene, cada uno en su transacción, con
    /// copia previa del archivo si hay algo pendiente.
    /// </summary>
    public static class MigradorEsquema
    {
        // Recursos embebidos "Migrations.NNN_nombre.sql".
        private static readonly Regex NombreScript = new Regex(@"Migrations\.(\d{3})_([^.]+)\.sql$", RegexOptions.IgnoreCase);

        public sealed class Script
        {
            public int Version { get; set; }
            public string Nombre { get; set; }
            public string Sql { get; set; }
        }

        public static IReadOnlyList<Script> ObtenerScripts()
        {
            var ens = typeof(MigradorEsquema).Assembly;
            var scripts = new List<Script>();

            foreach (string resource in ens.GetManifestResourceNames())
            {
                // Only names with exactly three digits and a name part without dots match. For
                // example, "…Migrations.007_socios.sql" gives Version 7 and Nombre "007_socios";
                // other resources are skipped.
                Match nombre = NombreScript.Match(resource);
                if (!nombre.Success)
                    continue;

                using var stream = ens.GetManifestResourceStream(resource);
                using var reader = new StreamReader(stream);
                scripts.Add(new Script
                {
                    Version = int.Parse(nombre.Groups[1].Value),
                    Nombre = nombre.Groups[1].Value + "_" + nombre.Groups[2].Value,
                    Sql = reader.ReadToEnd()
                });
            }

            // No puede haber dos scripts con la misma versión.
            var duplicada = scripts.GroupBy(x => x.Version).FirstOrDefault(g => g.Count() > 1);
            if (duplicada != null)
                throw new InvalidOperationException($"Hay dos migraciones con la versión {duplicada.Key:000}.");

            // Aplicar relies on this ascending order to run scripts oldest first.
            return scripts.OrderBy(x => x.Version).ToList();
        }

        /// <summary>Versión que dejan puesta los scripts embebidos (la mayor de ellos).</summary>
        public static int VersionActual
            => ObtenerScripts().Select(s => s.Version).DefaultIfEmpty(0).Max();

        /// <param name="rutaBaseDatos">Ruta del archivo .db (puede no existir todavía)</param>
        public static ResultadoMigracion Aplicar(string rutaBaseDatos)
        {
            var scripts = ObtenerScripts();
            // An empty file counts as no database, so no backup is made of it.
            bool existiaBd = File.Exists(rutaBaseDatos) && new FileInfo(rutaBaseDatos).Length > 0;

            var resultado = new ResultadoMigracion();

            // Antes de nada hay que saber en qué versión está la base de datos.
            // Conexión sin claves foráneas; tras cada script se comprueban con foreign_key_check.
            int version;
            string cadenaSinFk = new SQLiteConnectionStringBuilder
            {
                DataSource = rutaBaseDatos,
                ForeignKeys = false,
            }.ToString();

            // Opening creates the file if it does not exist; a new file reports user_version 0, so
            // every script is pending.
            using (var previa = new SQLiteConnection(cadenaSinFk))
            {
                previa.Open();
                version = LeerVersion(previa);
            }
            resultado.VersionInicial = version;

            // For example, version 3 with scripts 001–005 leaves 004 and 005 pending.
            var pendientes = scripts.Where(s => s.Version > version).ToList();

            // VersionActual reads the embedded scripts again; a database already past that version
            // stops here, before any copy or change.
            if (version > VersionActual)
                throw new InvalidOperationException(
                    $"La base de datos es de una versión más reciente del programa (esquema {version}, " +
                    $"este programa llega al {VersionActual}). Actualice Zalvolin.");

            // Copia previa solo si hay algo que aplicar sobre una base de datos existente.
            if (pendientes.Any() && existiaBd)
                resultado.RutaCopiaSeguridad = CopiaSeguridad(rutaBaseDatos, version);

            // Y se aplican, cada script en su transacción.
            using (var conn = new SQLiteConnection(cadenaSinFk))
            {
                conn.Open();
                foreach (var script in pendientes)
                {
                    using var tx = conn.BeginTransaction();
                    try
                    {
                        using (var cmd = new SQLiteCommand(script.Sql, conn, tx))
                            cmd.ExecuteNonQuery();

                        // The version is written in the same transaction as the script, so a
                        // rolled-back script leaves user_version untouched and runs again at the
                        // next start.
                        using (var cmd = new SQLiteCommand($"PRAGMA user_version = {script.Version};", conn, tx))
                            cmd.ExecuteNonQuery();

                        // Foreign keys are off on this connection, so violations left by the
                        // script are found only by this check, which fails the transaction.
                        ComprobarClavesForaneas(conn, tx, script.Nombre);

                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Only the failing script is undone; scripts committed before it remain,
                        // and the error names the backup copy if one was made.
                        tx.Rollback();
                        throw new InvalidOperationException(
                            "Error aplicando la migración " + script.Nombre + ": " + ex.Message +
                            (resultado.RutaCopiaSeguridad != null ? "\nCopia previa: " + resultado.RutaCopiaSeguridad : ""),
                            ex);
                    }
                    resultado.Aplicadas.Add(script.Nombre);
                }

                // Read back from the database rather than taken from the last script, so with
                // nothing pending it equals VersionInicial.
                resultado.VersionFinal = LeerVersion(conn);
            }

            return resultado;
        }

        private static int LeerVersion(SQLiteConnection conn)
        {
            using var cmd = new SQLiteCommand("PRAGMA user_version;", conn);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        private static void ComprobarClavesForaneas(SQLiteConnection conn, SQLiteTransaction tx, string script)
        {
            using var cmd = new SQLiteCommand("PRAGMA foreign_key_check;", conn, tx);
            using var reader = cmd.ExecuteReader();
            // Any returned row is a violation; column 0 holds the table and column 1 the rowid of
            // the first one reported.
            if (reader.Read())
                throw new InvalidOperationException(
                    $"La migración {script} deja claves foráneas rotas (tabla {reader.GetValue(0)}, fila {reader.GetValue(1)}).");
        }

        private static string CopiaSeguridad(string rutaBaseDatos, int version)
        {
            string dir = Path.Combine(Path.GetDirectoryName(rutaBaseDatos), "backups");
            Directory.CreateDirectory(dir);

            // Named after the database file, the version before migrating and the local time, for
            // example zalvolin_v003_yyyyMMdd_HHmmss.db in a backups folder beside it. File.Copy
            // with overwrite false throws if that name already exists.
            string destino = Path.Combine(dir,
                $"{Path.GetFileNameWithoutExtension(rutaBaseDatos)}_v{version:000}_{DateTime.Now:yyyyMMdd_HHmmss}.db");
            File.Copy(rutaBaseDatos, destino, false);
            return destino;
        }
    }
}

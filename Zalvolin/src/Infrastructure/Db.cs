/*
 * Locates, prepares and opens the SQLite database file. ResolverRuta turns a configured setting
 * into a file path. Inicializar must run once at startup: it can copy in an older database, stores
 * the path and the connection string, and runs MigradorEsquema.Aplicar. Only after that does Abrir
 * hand out connections; before it, Abrir throws. The static properties are the state shared
 * between these calls.
 */
using System;
using System.Data.SQLite;
using System.IO;

namespace Zalvolin.Infrastructure
{
    /// <summary>
    /// Acceso a la base de datos SQLite de Zalvolin.
    /// Carpeta común para todos los empleados de la máquina.
    /// </summary>
    public static class Db
    {
        public const string NombreArchivo = "zalvolin.db";

        /// <summary>Ruta real del archivo, ya resuelta. Null hasta llamar a Inicializar().</summary>
        public static string RutaBaseDatos { get; private set; }

        /// <summary>Cadena de conexión resuelta. Null hasta llamar a Inicializar().</summary>
        public static string ConnectionString { get; private set; }

        /// <summary>Carpeta por defecto si no se ha configurado otra.</summary>
        public static string CarpetaPorDefecto =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalvolin");

        /// <summary>
        /// Resuelve una ruta configurable: si es una carpeta, le añade el nombre de archivo.
        /// </summary>
        public static string ResolverRuta(string rutaConfigurada = null)
        {
            // A blank or null setting gives zalvolin.db inside CarpetaPorDefecto.
            if (string.IsNullOrWhiteSpace(rutaConfigurada))
                return Path.Combine(CarpetaPorDefecto, NombreArchivo);

            string ruta = Environment.ExpandEnvironmentVariables(rutaConfigurada.Trim());

            // Any path with an extension is taken as the file itself. For example,
            // "%ProgramData%\Zalvolin" has no extension, so after expansion zalvolin.db is
            // appended to its full path.
            if (!Path.HasExtension(ruta)) // parece carpeta:
                ruta = Path.Combine(Path.GetFullPath(ruta), NombreArchivo);
            else
                ruta = Path.GetFullPath(ruta);

            return ruta;
        }

        /// <param name="rutaBaseDatos">Ruta real (ya resuelta) del archivo .db</param>
        /// <param name="rutaBdHeredada">Si existe y la destino no, se importa.</param>
        /// <returns>Lo que ha hecho la migración en el arranque.</returns>
        public static ResultadoMigracion Inicializar(string rutaBaseDatos, string rutaBdHeredada = null)
        {
            if (string.IsNullOrWhiteSpace(rutaBaseDatos))
                throw new ArgumentException("Ruta de base de datos vacía.", nameof(rutaBaseDatos));

            rutaBaseDatos = Path.GetFullPath(rutaBaseDatos);
            Directory.CreateDirectory(Path.GetDirectoryName(rutaBaseDatos));

            bool importada = false;
            // The older database is copied only when the target does not exist yet, so an existing
            // database is never replaced; the copy runs after the folder has been created above.
            if (!File.Exists(rutaBaseDatos) && !string.IsNullOrEmpty(rutaBdHeredada) && File.Exists(rutaBdHeredada))
            {
                File.Copy(rutaBdHeredada, rutaBaseDatos);
                importada = true;
            }

            RutaBaseDatos = rutaBaseDatos;
            // ForeignKeys = true here only affects connections from Abrir; the migration builds
            // its own connection string with keys off.
            ConnectionString = new SQLiteConnectionStringBuilder
            {
                DataSource = rutaBaseDatos,
                ForeignKeys = true,          // integridad referencial activada por conexión
                FailIfMissing = false
            }.ToString();

            var resultado = MigradorEsquema.Aplicar(rutaBaseDatos);
            resultado.BdHeredadaImportada = importada;
            return resultado;
        }

        public static SQLiteConnection Abrir()
        {
            if (ConnectionString == null)
                throw new InvalidOperationException("La base de datos no está inicializada (Db.Inicializar).");

            // The caller owns the open connection and must dispose of it.
            var conn = new SQLiteConnection(ConnectionString);
            conn.Open();

            using var cmd = conn.CreateCommand();
            // busy_timeout makes a locked database wait up to 5000 ms before raising an error,
            // which matters when several connections share the file.
            cmd.CommandText = "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 5000;";
            cmd.ExecuteNonQuery();

            return conn;
        }
    }
}

/*
 * Runs the VB6 migration program through Programa.Main with command-line arguments against a small
 * Access .mdb that the file builds byte by byte, and captures what the program writes to standard
 * error. BdVb6 fills the four VB6 tables with two members, two activities and their enrolments,
 * plus whatever invoice lines a test passes in through Linea. EscribirMdb writes the MSysObjects
 * catalog first, then a definition page and one data page per table, and fills the usage-map page
 * only after the loop. Numero queries the migrated data through Db.Abrir, and the report and
 * incident files written beside the destination are read back. The tests expect exit code 0 for a
 * clean migration, 1 after --analizar finds an incident, and 3 when the source or pending
 * decisions stop the run.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Zalvolin.Infrastructure;
using Zalvolin.Migrador;
using Zalvolin.Services;

namespace Zalvolin.Tests;

/// <summary>
/// Migrador VB6 por su línea de órdenes: la BD Access de origen se lee con mdbtools (paquete
/// mdbtools de Debian). Ningún paquete servido aquí crea un .mdb, así que la prueba escribe uno
/// Jet4 mínimo con las tablas del VB6 (ver EscribirMdb).
/// </summary>
public class MigradorTests
{
    /// <summary>
    /// Each column spec is "name:type", and its last character is the TiposJet letter; Fila pairs
    /// values with columns by index, so the rows in BdVb6 and Linea must follow this order.
    /// </summary>
    static readonly string[] Socios = { "id:L", "nombre:T", "apellidos:T", "dni:T", "activo:B", "fechaalta:F", "formaPago:I" };
    static readonly string[] Actividades = { "id:L", "nombre:T", "precio:M", "tax:D" };
    static readonly string[] Matriculas = { "id:L", "idsocio:L", "idactividad:L", "dto:D", "fechaalta:F" };
    /// <summary>
    /// Twelve columns; Linea returns exactly twelve values in this order.
    /// </summary>
    static readonly string[] Lineas = { "id:L", "idsocio:L", "idmatricula:L", "fecha_factura:F", "fecha_conceptual:F", "concepto:T",
                                        "cantidad:I", "precio:M", "dto:D", "tax:D", "pagado:B", "eliminada:B" };

    /// <summary>BD VB6 v18 con dos socios, dos actividades, sus matrículas y las líneas de factura dadas.</summary>
    static string BdVb6(string carpeta, params object?[][] lineas)
    {
        // This path is what the callers hand to the migrator as --origen.
        var ruta = Path.Combine(carpeta, "db.mdb");
        // Member 2 has a null DNI, so Fila writes an empty variable field and clears its bit in
        // the null mask; enrolment 1 links member 1 to activity 1 with a 10 discount, and
        // enrolment 2 links member 2 to activity 2 with none.
        EscribirMdb(ruta,
            ("SOCIOS", Socios, new[] {
                new object?[] { 1, "Ana", "García López", "12345678Z", true, new DateTime(2022, 3, 1), 0 },
                new object?[] { 2, "Luis", "Pérez", null, true, new DateTime(2023, 1, 10), 1 } }),
            ("ACTIVIDADES", Actividades, new[] { new object?[] { 1, "Yoga", 30m, 21.0 }, new object?[] { 2, "Pilates", 50m, 21.0 } }),
            ("MATRICULAS", Matriculas, new[] {
                new object?[] { 1, 1, 1, 10.0, new DateTime(2023, 1, 1) }, new object?[] { 2, 2, 2, 0.0, new DateTime(2023, 2, 1) } }),
            ("FACTURAS_LINEAS", Lineas, lineas));
        return ruta;
    }

    /// <summary>
    /// The member number doubles as the enrolment id, which holds only because enrolment n belongs
    /// to member n in BdVb6; the conceptual date is the first of the invoice month, with quantity
    /// 1, tax 21 and paid true, e.g. Linea(1, 1, 2023-01-05, 30, 10) is 30 less 10 % plus 21 % =
    /// 32.67.
    /// </summary>
    static object?[] Linea(int id, int socio, DateTime fecha, decimal precio, double dto, bool eliminada = false)
        => new object?[] { id, socio, socio, fecha, new DateTime(fecha.Year, fecha.Month, 1), "Cuota " + id, 1, precio, dto, 21.0, true, eliminada };

    /// <summary>
    /// Console.Error is swapped for a StringWriter only while Main runs and is restored in finally,
    /// so an exception from Main cannot leave later output going into this buffer.
    /// </summary>
    static (int Codigo, string Error) Migrador(params string[] args)
    {
        var error = new StringWriter();
        var antes = Console.Error;
        Console.SetError(error);
        try { return (Programa.Main(args), error.ToString()); }
        finally { Console.SetError(antes); }
    }

    /// <summary>
    /// Assertions that use this rely on Db.Abrir reaching the database the migrator has just
    /// written.
    /// </summary>
    static long Numero(string sql)
    {
        using var c = Db.Abrir();
        // Convert.ToInt64 makes both COUNT(*) and integer columns comparable as long, whatever
        // boxed type Escalar returns.
        return Convert.ToInt64(Sql.Escalar(c, null, sql));
    }

    [Fact]
    public void El_programa_pasa_a_usar_la_bd_que_dejo_el_asistente_y_sin_instalar_no_busca_actualizaciones()
    {
        // Entorno.Nuevo gives the test its own folder, so the source, destination and side files
        // of different tests never share names.
        var carpeta = Entorno.Nuevo();
        var destino = Path.Combine(carpeta, "migrada.db");
        // The wizard's result is only meaningful after a successful migration, hence the exit code
        // 0 check first.
        Assert.Equal(0, Migrador("--origen", BdVb6(carpeta, Linea(1, 1, new DateTime(2024, 1, 5), 30m, 0)), "--destino", destino, "--bloques", "todo").Codigo);

        // Lo que hace frmImportarVb6 con el archivo de resultado que deja el asistente.
        var archivo = ImportacionVb6Service.NuevoArchivoResultado();
        // The result file is written as the wizard would leave it after balanced totals.
        ImportacionVb6Service.Escribir(archivo, new ResultadoMigracionVb6 { Destino = destino, TotalesCuadran = true });
        var r = ImportacionVb6Service.LeerResultado(archivo);
        Assert.True(r.TotalesCuadran);
        // Switching is checked three ways: the configured rutaBD resolves to the destination's
        // full path, the result file is gone, and a path that does not exist is refused.
        ImportacionVb6Service.UsarBaseDatos(r.Destino);
        Assert.Equal(Path.GetFullPath(destino), Db.ResolverRuta(ConfigManager.Cargar().config.rutaBD));
        Assert.False(File.Exists(archivo));
        Assert.Throws<ReglaNegocioException>(() => ImportacionVb6Service.UsarBaseDatos(Path.Combine(carpeta, "no-existe.db")));
        // Only the arguments of the built start info are checked, for the wizard flags pointing at
        // the result file.
        Assert.Contains("--asistente --resultado", ImportacionVb6Service.Arranque("ZalvolinMigrador.exe", archivo).Arguments);

        // Una copia sin instalar (como esta) dice que no lo está en lugar de fallar.
        Assert.False(ActualizacionesService.EstaInstalada);
        // An uninstalled copy reports no pending update instead of failing.
        Assert.Null(ActualizacionesService.Pendiente());
        // GetAwaiter().GetResult() rethrows the async exception itself, so Assert.Throws sees
        // ReglaNegocioException rather than a wrapped one.
        Assert.Throws<ReglaNegocioException>(() => ActualizacionesService.ComprobarAsync().GetAwaiter().GetResult());
    }

    [Fact]
    public void La_linea_de_ordenes_migra_la_bd_vb6_y_los_totales_cuadran()
    {
        var carpeta = Entorno.Nuevo();
        var origen = BdVb6(carpeta,
            Linea(1, 1, new DateTime(2023, 1, 5), 30m, 10),          // 30 − 10 % + IVA = 32,67
            Linea(2, 2, new DateTime(2023, 2, 5), 50m, 0),           // 60,50
            Linea(3, 1, new DateTime(2024, 1, 5), 30m, 10),
            Linea(4, 1, new DateTime(2024, 2, 5), 99m, 0, eliminada: true));
        var destino = Path.Combine(carpeta, "migrada.db");

        var (codigo, error) = Migrador("--origen", origen, "--destino", destino, "--bloques", "todo");

        // Standard error is the assertion message, so a failure shows why the program stopped.
        Assert.True(codigo == 0, error);   // 0: los totales cuadran
        Assert.Equal(2, Numero("SELECT COUNT(*) FROM Clientes WHERE nombre IN ('Ana', 'Luis')"));
        Assert.Equal(2, Numero("SELECT COUNT(*) FROM Actividades WHERE nombre IN ('Yoga', 'Pilates')"));
        Assert.Equal(2, Numero("SELECT COUNT(*) FROM Matriculas"));
        // Cents: 30 × 0.90 = 27, × 1.21 = 32.67, stored as 3267.
        Assert.Equal(3267, Numero("SELECT total_cent FROM Facturas WHERE cliente_id = 1 AND fecha_expedicion = '2023-01-05'"));
        Assert.Equal(3, Numero("SELECT COUNT(*) FROM Facturas WHERE estado = 'emitida'"));
        Assert.Equal(1, Numero("SELECT COUNT(*) FROM Facturas WHERE estado = 'anulada'"));
        // The report sits next to the destination with its extension replaced, e.g. migrada.db
        // gives migrada.informe.txt.
        var informe = File.ReadAllText(Path.ChangeExtension(destino, ".informe.txt"));
        Assert.Contains("esquema VB6 v18", informe);
        Assert.Contains("cuadran al céntimo", informe);
        // La vista de totales de Access (Year, SUM, WHERE [eliminada] = False) da lo mismo que el cálculo por línea.
        Assert.DoesNotContain("vs vista", informe);
    }

    [Fact]
    public void Analizar_deja_la_fecha_imposible_sin_decidir_y_las_decisiones_la_excluyen()
    {
        var carpeta = Entorno.Nuevo();
        var origen = BdVb6(carpeta, Linea(1, 1, new DateTime(2023, 1, 5), 30m, 10), Linea(2, 2, new DateTime(1985, 2, 5), 50m, 0));
        var destino = Path.Combine(carpeta, "migrada.db");

        // --analizar writes the incidents to destination.incidencias.json and returns 1 without
        // migrating.
        Assert.Equal(1, Migrador("--origen", origen, "--destino", destino, "--analizar").Codigo);
        var decisiones = Path.ChangeExtension(destino, ".incidencias.json");
        var incidencia = Assert.Single(ArchivoDecisiones.Cargar(decisiones), i => i.Regla == "FACTURA_FECHA_ANTIGUA");
        Assert.Equal(("2", AccionIncidencia.SinDecidir), (incidencia.Registro, incidencia.Accion));

        // Sin decidir no se migra nada.
        var (codigo, error) = Migrador("--origen", origen, "--destino", destino);
        // A run without --decisiones stops on the undecided incident with code 3 and creates no
        // destination.
        Assert.Equal(3, codigo);
        Assert.Contains("sin decidir", error);
        Assert.False(File.Exists(destino));

        incidencia.Accion = AccionIncidencia.Excluir;
        ArchivoDecisiones.Guardar(decisiones, new[] { incidencia });
        Assert.Equal(0, Migrador("--origen", origen, "--destino", destino, "--decisiones", decisiones).Codigo);
        Assert.Equal(1, Numero("SELECT COUNT(*) FROM Facturas"));
        Assert.Contains("excluidas en el análisis", File.ReadAllText(Path.ChangeExtension(destino, ".informe.txt")));
    }

    [Fact]
    public void Un_origen_que_no_es_la_bd_de_gestion_se_rechaza()
    {
        var carpeta = Entorno.Nuevo();
        var destino = Path.Combine(carpeta, "migrada.db");
        var texto = Path.Combine(carpeta, "texto.mdb");
        // A text file with an .mdb extension fails when the source is opened.
        File.WriteAllText(texto, "no es una base de datos");
        var (codigo, error) = Migrador("--origen", texto, "--destino", destino);
        Assert.Equal(3, codigo);
        Assert.Contains("No se pudo abrir la base de datos de origen", error);

        var correo = Path.Combine(carpeta, "correo.mdb");
        // A readable .mdb whose only table is MAILS_ENVIADOS is refused as the mail database.
        EscribirMdb(correo, ("MAILS_ENVIADOS", new[] { "id:L", "asunto:T" }, new[] { new object?[] { 1, "Hola" } }));
        (codigo, error) = Migrador("--origen", correo, "--destino", destino);
        Assert.Equal(3, codigo);
        Assert.Contains("parece la de correo", error);
        // Neither rejected source leaves a destination file behind.
        Assert.False(File.Exists(destino));
    }

    // ── .mdb Jet4 mínimo que mdbtools lee: página 0 de cabecera, página 1 con los mapas de uso y,
    //    por tabla (primero el catálogo MSysObjects), su definición sin índices y una página de
    //    filas. Columnas «nombre:tipo»: L Long, I Integer, M Currency, D Double, F fecha, B Boolean,
    //    T Text, O OLE (solo nulos).

    static readonly Dictionary<char, (byte Codigo, int Largo)> TiposJet = new()
    {
        ['B'] = (1, 0), ['I'] = (3, 2), ['L'] = (4, 4), ['M'] = (5, 8), ['D'] = (7, 8), ['F'] = (8, 8), ['T'] = (10, 510), ['O'] = (11, 0),
    };

    /// <summary>
    /// The type is always the last character of the spec.
    /// </summary>
    static char Tipo(string columna) => columna[columna.Length - 1];
    /// <summary>
    /// Text and OLE are variable-length; every other type goes in the row's fixed area.
    /// </summary>
    static bool Fija(string columna) => Tipo(columna) is not ('T' or 'O');

    /// <summary>
    /// Pages are laid out as 0 header, 1 usage maps, then for entry k of todas a definition page 2
    /// + 2k and a data page 3 + 2k; the catalog Id 4 + 2k for user table k equals its definition
    /// page, because that table is entry k + 1, e.g. SOCIOS is entry 1 with definition page 4 and
    /// Id 4.
    /// </summary>
    static void EscribirMdb(string ruta, params (string Tabla, string[] Columnas, object?[][] Filas)[] tablas)
    {
        string[] catalogo = { "Id:L", "ParentId:L", "Name:T", "Type:I", "Flags:L", "LvProp:O" };
        var todas = new[] { ("MSysObjects", catalogo, tablas.Select((t, k) => new object?[] { 4 + 2 * k, 0, t.Tabla, 1, 0, null }).ToArray()) }
            .Concat(tablas).ToList();
        // Page 1 holds a null placeholder until every map has been built, so the data pages keep
        // their fixed positions.
        var paginas = new List<byte[]> { Cabecera(), null! };
        var mapas = new List<byte[]>();
        for (int k = 0; k < todas.Count; k++)
        {
            var (_, columnas, filas) = todas[k];
            // For the catalog, k = 0 gives definition page 2 and data page 3.
            int definicion = 2 + 2 * k, datos = definicion + 1;
            // Five header bytes and a 64-byte bitmap, enough to mark 512 pages.
            var mapa = new byte[5 + 64];
            // Only the table's data page is marked; data page 3 sets bit 3 of byte 5.
            mapa[5 + datos / 8] |= (byte)(1 << (datos % 8));
            mapas.Add(mapa);
            // The map reference packs row k into the low byte and page 1 above it, matching where
            // Pagina(0, mapas) puts map k.
            paginas.Add(Definicion(columnas, filas.Length, (1 << 8) | k, sistema: k == 0));
            paginas.Add(Pagina(definicion, filas.Select(f => Fila(columnas, f)).ToList()));
        }
        // The maps become the rows of page 1, with 0 as their owning page.
        paginas[1] = Pagina(0, mapas);
        // Every page is 4096 bytes, so page n starts at byte n × 4096 of the file.
        File.WriteAllBytes(ruta, paginas.SelectMany(p => p).ToArray());
    }

    /// <summary>
    /// Writes the low `bytes` bytes of valor little-endian; higher bits are dropped.
    /// </summary>
    static void Poner(byte[] b, int pos, int valor, int bytes = 4)
    {
        for (int i = 0; i < bytes; i++) b[pos + i] = (byte)(valor >> (8 * i));
    }

    static byte[] Cabecera()
    {
        var p = new byte[4096];
        p[1] = 1;
        Encoding.ASCII.GetBytes("Standard Jet DB").CopyTo(p, 4);
        p[0x14] = 1;   // Jet4
        // Los 128 bytes desde 0x18 van cifrados con RC4 y la clave 0x6b39dac7; en claro son ceros (sin clave de cifrado de páginas).
        var s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        // The key bytes are the constant from the comment above, written low byte first.
        byte[] clave = { 0xc7, 0xda, 0x39, 0x6b };
        // RC4 key schedule over the identity permutation.
        for (int i = 0, j = 0; i < 256; i++) { j = (j + s[i] + clave[i % 4]) & 255; (s[i], s[j]) = (s[j], s[i]); }
        // The plaintext is all zeros, so the keystream bytes are stored directly as the
        // ciphertext.
        for (int n = 0, i = 0, j = 0; n < 128; n++)
        {
            i = (i + 1) & 255; j = (j + s[i]) & 255; (s[i], s[j]) = (s[j], s[i]);
            p[0x18 + n] = s[(s[i] + s[j]) & 255];
        }
        return p;
    }

    /// <summary>
    /// The definition page holds row counts at 12 and 16, column counts at 41, 43 and 45, the map
    /// reference at 55 and 59, 25-byte column descriptors from 63, and then the UTF-16 names, each
    /// with a two-byte length.
    /// </summary>
    static byte[] Definicion(string[] columnas, int filas, int mapa, bool sistema)
    {
        var p = new byte[4096];
        p[0] = 2; p[1] = 1;
        Poner(p, 12, filas); Poner(p, 16, filas);
        p[40] = (byte)(sistema ? 0x53 : 0x4e);
        // The middle count is the number of variable columns; the outer two are the total.
        Poner(p, 41, columnas.Length, 2); Poner(p, 43, columnas.Count(c => !Fija(c)), 2); Poner(p, 45, columnas.Length, 2);
        Poner(p, 55, mapa); Poner(p, 59, mapa);
        int pos = 63, fijo = 0, variable = 0;
        for (int i = 0; i < columnas.Length; i++, pos += 25)
        {
            var (codigo, largo) = TiposJet[Tipo(columnas[i])];
            p[pos] = codigo;
            Poner(p, pos + 5, i, 2); Poner(p, pos + 9, i, 2);
            // A fixed column's offset is the running sum of earlier fixed lengths, while a
            // variable column gets the next index; for Socios, id sits at 0, activo and fechaalta
            // at 4 (a Boolean takes 0 bytes), formaPago at 12, and nombre, apellidos and dni get
            // indexes 0, 1 and 2.
            if (Fija(columnas[i])) { p[pos + 15] = 3; Poner(p, pos + 21, fijo, 2); fijo += largo; }
            else { p[pos + 15] = 2; Poner(p, pos + 7, variable++, 2); }
            Poner(p, pos + 23, largo, 2);
        }
        foreach (var c in columnas)
        {
            // Dropping the last two characters removes ":X" and leaves the column name.
            var nombre = Encoding.Unicode.GetBytes(c.Substring(0, c.Length - 2));
            Poner(p, pos, nombre.Length, 2);
            nombre.CopyTo(p, pos + 2);
            pos += 2 + nombre.Length;
        }
        // The length stored at 8 counts everything after the first 8 bytes.
        Poner(p, 8, pos - 8);
        return p;
    }

    /// <summary>Página de datos: cuenta y posiciones de las filas al principio, filas desde el final.</summary>
    static byte[] Pagina(int tabla, IList<byte[]> filas)
    {
        // Rows are copied back to front from the page end, their offsets go from byte 14, and byte
        // 2 holds the free space between the offset table and the lowest row; one 20-byte row
        // gives offset 4076 and free space 4076 − 16 = 4060.
        var p = new byte[4096];
        p[0] = 1; p[1] = 1;
        Poner(p, 4, tabla); Poner(p, 12, filas.Count, 2);
        int fin = p.Length;
        for (int i = 0; i < filas.Count; i++)
        {
            fin -= filas[i].Length;
            filas[i].CopyTo(p, fin);
            Poner(p, 14 + 2 * i, fin, 2);
        }
        Poner(p, 2, fin - 14 - 2 * filas.Count, 2);
        return p;
    }

    /// <summary>Fila Jet4: nº de columnas, fijas, variables, fin de datos, posiciones de las variables al revés, su número y la máscara de nulos.</summary>
    static byte[] Fila(string[] columnas, object?[] valores)
    {
        // Fixed and variable bytes are gathered separately, and the fixed ones come first in the
        // finished row.
        var fijos = new List<byte>();
        var variables = new List<byte>();
        var posiciones = new List<int>();
        // One bit per column, rounded up: 7 columns take 1 byte and 12 take 2.
        var noNulos = new byte[(columnas.Length + 7) / 8];
        for (int i = 0; i < columnas.Length; i++)
        {
            char t = Tipo(columnas[i]);
            var v = valores[i];
            // Un Boolean guarda su valor en la máscara.
            if (v != null && (t != 'B' || (bool)v)) noNulos[i / 8] |= (byte)(1 << (i % 8));
            if (t == 'B') continue;
            // A null fixed value is padded with zeros to its column length, so later offsets still
            // match Definicion; a null variable value adds no bytes but still records a position.
            var bytes = v == null ? new byte[Fija(columnas[i]) ? TiposJet[t].Largo : 0] : t switch
            {
                'I' => BitConverter.GetBytes(Convert.ToInt16(v)),
                'L' => BitConverter.GetBytes(Convert.ToInt32(v)),
                'M' => BitConverter.GetBytes((long)(Convert.ToDecimal(v) * 10000)),
                'D' => BitConverter.GetBytes(Convert.ToDouble(v)),
                'F' => BitConverter.GetBytes(((DateTime)v - new DateTime(1899, 12, 30)).TotalDays),
                _ => Encoding.Unicode.GetBytes((string)v),
            };
            // Each variable position is relative to the start of the variable area.
            if (Fija(columnas[i])) fijos.AddRange(bytes);
            else { posiciones.Add(variables.Count); variables.AddRange(bytes); }
        }
        // The row opens with the column count as two bytes.
        var fila = new List<byte>(BitConverter.GetBytes((short)columnas.Length));
        fila.AddRange(fijos);
        fila.AddRange(variables);
        // Tables without Text or OLE columns, such as MATRICULAS, get no variable offset table.
        if (posiciones.Count > 0)
        {
            // The end-of-data offset is the row length before the offset table.
            fila.AddRange(BitConverter.GetBytes((short)fila.Count));
            // Offsets are written last column first, each as 2 + fixed bytes + its position; for
            // Ana in SOCIOS, nombre is at 2 + 14 + 0 = 16.
            for (int k = posiciones.Count - 1; k >= 0; k--) fila.AddRange(BitConverter.GetBytes((short)(2 + fijos.Count + posiciones[k])));
            fila.AddRange(BitConverter.GetBytes((short)posiciones.Count));
        }
        fila.AddRange(noNulos);
        return fila.ToArray();
    }
}

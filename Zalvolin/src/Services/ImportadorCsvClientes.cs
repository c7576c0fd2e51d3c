/*
 * Imports clients from a CSV file exported by a spreadsheet or another program. The file is read
 * as UTF-8 when it is valid UTF-8 and as Windows-1252 otherwise; the separator (semicolon, comma or
 * tab) is taken from the header line, and the columns are recognised by their header name, in any
 * order, with or without accents. Each row becomes a Cliente; rows without a name, and rows whose
 * NIF (or, without NIF, whose full name) is already in the database or earlier in the file, are
 * skipped with a warning. The licence must allow all the new clients before anything is written,
 * both when simulating and when importing, so the preview already tells whether the import can run.
 */
using System.Globalization;
using System.Text;
using Zalvolin.Domain;
using Zalvolin.Licencias;
using Zalvolin.Models;
using Zalvolin.Repositories;

namespace Zalvolin.Services;

/// <summary>Lo que se ha importado (o se importaría, al simular) de un CSV de clientes.</summary>
public sealed class ResultadoImportacionCsv
{
    public int Importados { get; set; }
    public int Omitidos { get; set; }
    /// <summary>Avisos por línea: filas omitidas y datos que no se han podido leer.</summary>
    public List<string> Avisos { get; } = new List<string>();
}

/// <summary>Importación de clientes desde un CSV (primera línea con los nombres de las columnas).</summary>
public static class ImportadorCsvClientes
{
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

    /// <summary>
    /// Nombres de columna admitidos (en minúsculas, sin tildes ni separadores) para cada campo.
    /// </summary>
    private static readonly Dictionary<string, string[]> Alias = new Dictionary<string, string[]>
    {
        ["codigo"] = new[] { "codigo", "cod", "numerosocio", "nsocio", "socio" },
        ["nif"] = new[] { "nif", "dni", "nie", "cif", "documento" },
        ["nombre"] = new[] { "nombre" },
        ["apellidos"] = new[] { "apellidos", "apellido" },
        ["apellido1"] = new[] { "apellido1", "primerapellido" },
        ["apellido2"] = new[] { "apellido2", "segundoapellido" },
        ["direccion"] = new[] { "direccion", "domicilio" },
        ["cp"] = new[] { "cp", "codigopostal" },
        ["poblacion"] = new[] { "poblacion", "localidad", "ciudad", "municipio" },
        ["provincia"] = new[] { "provincia" },
        ["pais"] = new[] { "pais" },
        ["nacimiento"] = new[] { "fechanacimiento", "fechadenacimiento", "nacimiento", "fnacimiento" },
        ["sexo"] = new[] { "sexo", "genero" },
        ["peso"] = new[] { "peso" },
        ["altura"] = new[] { "altura", "estatura" },
        ["telefono1"] = new[] { "telefono", "telefono1", "movil", "tel", "tlf", "tel1", "tlf1" },
        ["telefono2"] = new[] { "telefono2", "tel2", "tlf2", "fijo" },
        ["email"] = new[] { "email", "correo", "correoelectronico", "mail" },
        ["dato1"] = new[] { "dato1" },
        ["dato2"] = new[] { "dato2" },
        ["dato3"] = new[] { "dato3" },
        ["dato4"] = new[] { "dato4" },
        ["alta"] = new[] { "fechaalta", "fechadealta", "alta" },
        ["formapago"] = new[] { "formapago", "formadepago" },
        ["deudamaxima"] = new[] { "deudamaxima" },
        ["descuento"] = new[] { "descuento", "dto" },
        ["memo"] = new[] { "memo", "observaciones", "notas" },
    };

    /// <summary>
    /// Lee el CSV de <paramref name="ruta"/> y da de alta sus clientes. Con
    /// <paramref name="soloSimular"/> no escribe nada: solo cuenta lo que se importaría.
    /// </summary>
    public static ResultadoImportacionCsv Importar(string ruta, bool soloSimular)
    {
        var filas = LeerFilas(LeerTexto(ruta));
        if (filas.Count == 0) throw new ReglaNegocioException("El fichero está vacío.");

        var columnas = Columnas(filas[0]);
        if (!columnas.ContainsKey("nombre") && !columnas.ContainsKey("apellidos") && !columnas.ContainsKey("apellido1"))
            throw new ReglaNegocioException("No se encuentra la columna «Nombre» ni «Apellidos» en la primera línea del fichero.");

        var resultado = new ResultadoImportacionCsv();

        // Lo que ya hay en la base de datos, para no duplicar clientes al importar dos veces.
        var existentes = ClienteRepository.GetAll();
        var nifs = new HashSet<string>(existentes.Select(c => Nif.Normalizar(c.Nif)).Where(n => n.Length > 0));
        var nombres = new HashSet<string>(existentes.Select(c => Clave(c.Nombre, c.Apellidos)));

        var nuevos = new List<Cliente>();
        for (int i = 1; i < filas.Count; i++)
        {
            var fila = filas[i];
            int linea = i + 1;
            if (fila.All(string.IsNullOrWhiteSpace)) continue;     // línea en blanco

            string Valor(string campo) =>
                columnas.TryGetValue(campo, out var col) && col < fila.Length ? fila[col].Trim() : "";

            var apellidos = Valor("apellidos");
            if (apellidos.Length == 0)
                apellidos = string.Join(" ", new[] { Valor("apellido1"), Valor("apellido2") }.Where(a => a.Length > 0));
            var c = new Cliente
            {
                Codigo = Valor("codigo"),
                Nombre = Valor("nombre"),
                Apellidos = apellidos,
                Direccion = Valor("direccion"),
                Cp = Valor("cp"),
                Poblacion = Valor("poblacion"),
                Provincia = Valor("provincia"),
                Pais = Valor("pais"),
                Telefono1 = Valor("telefono1"),
                Telefono2 = Valor("telefono2"),
                Email = Valor("email"),
                Dato1 = Valor("dato1"),
                Dato2 = Valor("dato2"),
                Dato3 = Valor("dato3"),
                Dato4 = Valor("dato4"),
                Memo = Valor("memo"),
                Sexo = Sexo(Valor("sexo")),
                Activo = true,
            };

            if (string.IsNullOrWhiteSpace(c.Nombre) && string.IsNullOrWhiteSpace(c.Apellidos))
            {
                Omitir(resultado, linea, "sin nombre ni apellidos");
                continue;
            }

            // NIF: se guarda normalizado; si es un DNI sin letra se le pone la suya.
            var nif = Nif.Normalizar(Valor("nif"));
            if (nif.Length > 0)
            {
                nif = Nif.CompletarLetra(nif) ?? nif;
                if (!Nif.EsValido(nif)) resultado.Avisos.Add($"Línea {linea}: el NIF «{Valor("nif")}» no es válido; se importa tal cual.");
                if (nifs.Contains(nif))
                {
                    Omitir(resultado, linea, $"ya existe un cliente con el NIF {nif}");
                    continue;
                }
            }
            else if (nombres.Contains(Clave(c.Nombre, c.Apellidos)))
            {
                Omitir(resultado, linea, $"ya existe un cliente llamado «{(c.Nombre + " " + c.Apellidos).Trim()}»");
                continue;
            }
            c.Nif = nif;

            c.FechaNacimiento = Fecha(resultado, linea, "fecha de nacimiento", Valor("nacimiento"));
            c.FechaAlta = Fecha(resultado, linea, "fecha de alta", Valor("alta")) ?? DateTime.Today;
            c.Peso = Numero(resultado, linea, "peso", Valor("peso"));
            c.Altura = Numero(resultado, linea, "altura", Valor("altura"));
            c.DeudaMaxima = Numero(resultado, linea, "deuda máxima", Valor("deudamaxima"));
            c.Descuento = Numero(resultado, linea, "descuento", Valor("descuento").TrimEnd('%', ' '));
            if (c.Descuento is < 0 or > 100)
            {
                resultado.Avisos.Add($"Línea {linea}: descuento {c.Descuento} fuera de 0–100; no se importa.");
                c.Descuento = null;
            }
            c.FormaPago = FormaDePago(resultado, linea, Valor("formapago"));

            if (nif.Length > 0) nifs.Add(nif);
            nombres.Add(Clave(c.Nombre, c.Apellidos));
            nuevos.Add(c);
        }

        resultado.Importados = nuevos.Count;
        if (nuevos.Count == 0) return resultado;

        // El límite de clientes de la licencia vale para el lote entero, también al simular.
        LicenciaService.ExigirAltaPermitida("importar clientes", nuevos.Count);
        if (soloSimular) return resultado;

        foreach (var c in nuevos) ClienteRepository.Insert(c);
        return resultado;
    }

    private static void Omitir(ResultadoImportacionCsv r, int linea, string motivo)
    {
        r.Omitidos++;
        r.Avisos.Add($"Línea {linea}: {motivo}; se omite.");
    }

    /// <summary>Texto del fichero: UTF-8 si lo es (con o sin BOM); si no, Windows-1252 (Excel en español).</summary>
    private static string LeerTexto(string ruta)
    {
        var bytes = File.ReadAllBytes(ruta);
        try
        {
            return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            try { return Encoding.GetEncoding(1252).GetString(bytes); }
            catch (Exception) { return Encoding.GetEncoding(28591).GetString(bytes); }
        }
    }

    /// <summary>
    /// Parte el texto en filas y campos. El separador es el que más aparece en la primera línea
    /// (fuera de comillas) entre «;», «,» y el tabulador. Las comillas dobles admiten separadores,
    /// saltos de línea y comillas duplicadas dentro del campo.
    /// </summary>
    private static List<string[]> LeerFilas(string texto)
    {
        char separador = Separador(texto);
        var filas = new List<string[]>();
        var campos = new List<string>();
        var campo = new StringBuilder();
        bool entreComillas = false;

        for (int i = 0; i < texto.Length; i++)
        {
            char ch = texto[i];
            if (entreComillas)
            {
                if (ch == '"')
                {
                    if (i + 1 < texto.Length && texto[i + 1] == '"') { campo.Append('"'); i++; }
                    else entreComillas = false;
                }
                else campo.Append(ch);
            }
            else if (ch == '"') entreComillas = true;
            else if (ch == separador) { campos.Add(campo.ToString()); campo.Clear(); }
            else if (ch == '\r' || ch == '\n')
            {
                if (ch == '\r' && i + 1 < texto.Length && texto[i + 1] == '\n') i++;
                campos.Add(campo.ToString()); campo.Clear();
                filas.Add(campos.ToArray()); campos.Clear();
            }
            else campo.Append(ch);
        }
        if (campo.Length > 0 || campos.Count > 0)
        {
            campos.Add(campo.ToString());
            filas.Add(campos.ToArray());
        }
        // Las líneas vacías del principio no cuentan como cabecera.
        while (filas.Count > 0 && filas[0].All(string.IsNullOrWhiteSpace)) filas.RemoveAt(0);
        return filas;
    }

    private static char Separador(string texto)
    {
        int fin = texto.IndexOfAny(new[] { '\r', '\n' });
        var cabecera = fin < 0 ? texto : texto.Substring(0, fin);
        int Cuenta(char c)
        {
            int n = 0;
            bool comillas = false;
            foreach (var ch in cabecera)
            {
                if (ch == '"') comillas = !comillas;
                else if (ch == c && !comillas) n++;
            }
            return n;
        }
        return new[] { ';', ',', '\t' }.OrderByDescending(Cuenta).First();
    }

    /// <summary>Campo → número de columna, según los nombres de la cabecera.</summary>
    private static Dictionary<string, int> Columnas(string[] cabecera)
    {
        var columnas = new Dictionary<string, int>();
        for (int i = 0; i < cabecera.Length; i++)
        {
            var nombre = Simplificar(cabecera[i]);
            foreach (var kv in Alias)
            {
                // La primera columna que coincide se queda el campo.
                if (kv.Value.Contains(nombre) && !columnas.ContainsKey(kv.Key))
                {
                    columnas[kv.Key] = i;
                    break;
                }
            }
        }
        return columnas;
    }

    /// <summary>En minúsculas, sin tildes y solo letras y cifras: «Fecha de Nacimiento» → «fechadenacimiento».</summary>
    private static string Simplificar(string texto)
    {
        var sb = new StringBuilder();
        foreach (var ch in (texto ?? "").Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }

    /// <summary>Nombre y apellidos para comparar clientes sin NIF.</summary>
    private static string Clave(string nombre, string apellidos) =>
        Simplificar(nombre) + "|" + Simplificar(apellidos);

    /// <summary>«H», «M» o «N», como lo guarda la ficha.</summary>
    private static string Sexo(string valor)
    {
        switch (Simplificar(valor))
        {
            case "h": case "hombre": case "v": case "varon": case "masculino":
                return "H";
            case "m": case "mujer": case "f": case "femenino":
                return "M";
            default:
                return "N";
        }
    }

    private static DateTime? Fecha(ResultadoImportacionCsv r, int linea, string que, string valor)
    {
        if (valor.Length == 0) return null;
        string[] formatos = { "d/M/yyyy", "d-M-yyyy", "d.M.yyyy", "yyyy-M-d", "d/M/yy", "d/M/yyyy H:mm", "d/M/yyyy H:mm:ss", "yyyy-M-d H:mm:ss", "yyyy-MM-ddTHH:mm:ss" };
        if (DateTime.TryParseExact(valor, formatos, Es, DateTimeStyles.AllowWhiteSpaces, out var f)) return f.Date;
        r.Avisos.Add($"Línea {linea}: {que} «{valor}» no reconocida; se deja vacía.");
        return null;
    }

    private static double? Numero(ResultadoImportacionCsv r, int linea, string que, string valor)
    {
        if (valor.Length == 0) return null;
        // Primero como en España (coma decimal); si no, con punto decimal.
        if (double.TryParse(valor, NumberStyles.Number, Es, out var n) && !(valor.IndexOf('.') >= 0 && valor.IndexOf(',') < 0))
            return n;
        if (double.TryParse(valor, NumberStyles.Number, CultureInfo.InvariantCulture, out n)) return n;
        r.Avisos.Add($"Línea {linea}: {que} «{valor}» no es un número; se deja vacío.");
        return null;
    }

    /// <summary>El código que guarda la ficha («domiciliacion»…), a partir del código o del texto.</summary>
    private static string FormaDePago(ResultadoImportacionCsv r, int linea, string valor)
    {
        if (valor.Length == 0) return null;
        var simple = Simplificar(valor);
        foreach (var fp in Codigo.Todos<FormaPago>())
        {
            if (Simplificar(Codigo.De(fp)) == simple) return Codigo.De(fp);
        }
        r.Avisos.Add($"Línea {linea}: forma de pago «{valor}» no reconocida; se deja vacía.");
        return null;
    }
}

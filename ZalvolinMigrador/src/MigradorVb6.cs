using System.Data.SQLite;
using System.Globalization;
using Zalvolin.Domain;

namespace Zalvolin.Migrador;

/// <summary>
/// Migración de datos del VB6 (Access) → Zalvolin.db: solo los datos de negocio (clientes, actividades,
/// matrículas, facturación, gastos, bonos y productos), bloque a bloque. VB6 guarda los importes
/// en euros: aquí se convierten a céntimos con Dinero.ACentimos y la facturación se contrasta con totales por año.
/// Bloques de datos: Clientes, Actividades (incluye horarios), Matriculas, Bonos, Productos,
/// Usuarios, Accesos y Facturacion (gastos, cobros y cuentas bancarias).
/// </summary>
public sealed class MigradorVb6
{
    private readonly FuenteAccess _src;
    private readonly PlanMigracion _plan;

    public MigradorVb6(FuenteAccess origen, PlanMigracion? plan = null)
    {
        _src = origen;
        _plan = plan ?? new PlanMigracion();
        _plan.Bloques = Bloques.ConDependencias(_plan.Bloques);
        _incidencias = _plan.Incidencias.GroupBy(i => i.Clave).ToDictionary(g => g.Key, g => g.Last());
        _excluidos = _plan.Incidencias.Where(i => i.Accion == AccionIncidencia.Excluir)
            .Select(i => (i.Ambito, i.Registro)).ToHashSet();
        _nombres = _plan.CambiosNombre.Where(c => c.Aplicar).GroupBy(c => c.Clave).ToDictionary(g => g.Key, g => g.Last().Despues);
    }

    private readonly Informe _inf = new();
    private DatosVb6? _datos;
    private readonly Dictionary<int, Dictionary<string, object?>> _socios = new();
    private readonly HashSet<int> _actividades = new();
    private readonly Dictionary<int, (int actividad, int frecuencia)> _matriculas = new();
    /// <summary>Todos los socios del origen —también los eliminados con bandera—, porque las
    /// facturas siguen guardando su copia de nombre y NIF aunque el cliente ya no exista.</summary>
    private readonly Dictionary<int, Dictionary<string, object?>> _sociosTodos = new();

    /// <summary>Datos leídos del origen según los bloques elegidos (<see cref="BloquesVb6"/>, con sus dependencias).
    /// Las líneas de factura se leen siempre que el origen tenga tabla de facturas.</summary>
    public static DatosVb6 LeerDatos(FuenteAccess src, BloquesVb6 bloques)
    {
        bloques = Bloques.ConDependencias(bloques);
        var e = src.Esquema;
        return new DatosVb6
        {
            Clientes = bloques.HasFlag(BloquesVb6.Clientes) ? src.LeerTabla("SOCIOS") : new(),
            Actividades = bloques.HasFlag(BloquesVb6.Actividades) ? src.Leer(e.SelectActividades()) : new(),
            Matriculas = bloques.HasFlag(BloquesVb6.Matriculas) ? src.Leer(e.SelectMatriculas()) : new(),
            Lineas = e.TablaFacturas != null ? src.Leer(e.SelectFacturas()) : new(),
            Accesos = bloques.HasFlag(BloquesVb6.Accesos) && src.ExisteTabla("CONTROLACCESOS")
                ? src.LeerTabla("CONTROLACCESOS") : new(),
        };
    }
    private List<Dictionary<string, object?>> _filasActividades = new();
    /// <summary>Ingresos calculados (suma de líneas no eliminadas) por año de la fecha importada.</summary>
    private readonly Dictionary<int, decimal> _calculadoPorAnio = new();
    /// <summary>Total de las líneas no eliminadas de cada año en el origen, también las excluidas.</summary>
    private readonly Dictionary<int, decimal> _origenPorAnio = new();
    /// <summary>Importe de las líneas no eliminadas excluidas en el análisis, por año.</summary>
    private readonly Dictionary<int, decimal> _excluidoPorAnio = new();
    /// <summary>Importe de líneas que el destino contabiliza en un año distinto al del VB6.</summary>
    private readonly Dictionary<int, decimal> _movidoPorAnio = new();

    /// <summary>Incidencias del análisis ya revisado por Zalvolin; el recuento de origen las corrige (en la BD de origen no se toca nada).</summary>
    private readonly Dictionary<string, Incidencia> _incidencias;
    /// <summary>Registros excluidos en el análisis («Ámbito:Id»): sus facturas y asientos se entienden excluidos.</summary>
    private readonly HashSet<(string Ambito, string Registro)> _excluidos;
    /// <summary>Nombres normalizados en el análisis, por «registro:campo».</summary>
    private readonly Dictionary<string, string> _nombres;
    /// <summary>Sustituciones de nombre ya contadas, para contar cada una una sola vez.</summary>
    private readonly HashSet<string> _nombresUsados = new();

    private bool Excluido(string ambito, int id) => _excluidos.Contains((ambito, id.ToString(CultureInfo.InvariantCulture)));

    private Incidencia? Corregir(string regla, string registro)
        => _incidencias.TryGetValue(regla + ":" + registro, out var i) && i.Accion == AccionIncidencia.Corregir ? i : null;
    private Incidencia? Corregir(string regla, int id) => Corregir(regla, id.ToString(CultureInfo.InvariantCulture));

    /// <summary>Nombre revisado en Zalvolin, o el del origen.</summary>
    private string? Nombre(string ambito, int id, string campo, string? valor)
    {
        var clave = $"{ambito}:{id}:{campo}";
        if (!_nombres.TryGetValue(clave, out var nuevo) || valor == null) return valor;
        if (_nombresUsados.Add(clave)) _inf.NombresNormalizados++;
        return nuevo;
    }

    /// <summary>Ejecuta la migración. Crea/sobrescribe <paramref name="destino"/> (.db).</summary>
    public Informe Ejecutar(string destino, bool sobrescribir = false)
    {
        var problema = _src.Esquema.ProblemaGestion();
        if (problema != null)
            throw new InvalidOperationException(problema);

        if (File.Exists(destino))
        {
            if (!sobrescribir) throw new InvalidOperationException("El destino ya existe: " + destino + ". Use --sobrescribir para reemplazarlo.");
            SQLiteConnection.ClearAllPools();
            File.Delete(destino);
        }
        _inf.Origen = _src.Ruta;
        _inf.Destino = Path.GetFullPath(destino);
        _inf.VersionEsquemaVb6 = _src.Esquema.Version;
        _inf.Bloques = _plan.Bloques;
        _inf.Incidencias.AddRange(_plan.Incidencias);

        AvisarSustituciones();
        _datos = LeerDatos(_src, _plan.Bloques);

        if (!_plan.Importa(BloquesVb6.Facturacion) && _plan.Importa(BloquesVb6.Matriculas))
            _inf.FacturarDesde = (_plan.FacturarDesde ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)).Date;

        Infrastructure.Db.Inicializar(destino, null);
        using var c = Infrastructure.Db.Abrir();
        using var tx = c.BeginTransaction();

        if (_plan.Importa(BloquesVb6.Clientes)) { Clientes(c, tx); Documentos(c, tx); }
        if (_plan.Importa(BloquesVb6.Actividades)) { Actividades(c, tx); Horarios(c, tx); }
        if (_plan.Importa(BloquesVb6.Matriculas)) Matriculas(c, tx);
        if (_plan.Importa(BloquesVb6.Bonos)) Bonos(c, tx);
        if (_plan.Importa(BloquesVb6.Productos)) Productos(c, tx);
        if (_plan.Importa(BloquesVb6.Usuarios)) Usuarios(c, tx);
        if (_plan.Importa(BloquesVb6.Accesos)) Accesos(c, tx);
        if (_plan.Importa(BloquesVb6.Facturacion)) Facturacion(c, tx);
        else PendienteNoImportado();
        tx.Commit();

        Validar();
        ExportarDatosCentro(destino);
        return _inf;
    }

    /// <summary>Avisa de las columnas que no existen en el esquema VB6 del origen: se rellenan como en su importación.</summary>
    private void AvisarSustituciones()
    {
        var e = _src.Esquema;
        foreach (var (tabla, campos) in new[] { (e.TablaFacturas, EsquemaVb6.CamposFacturas), ("ACTIVIDADES", EsquemaVb6.CamposActividades),
            ("MATRICULAS", EsquemaVb6.CamposMatriculas) })
        {
            if (tabla == null || !e.Tiene(tabla)) continue;
            var s = e.Sustituciones(tabla, campos);
            if (s.Count > 0)
                _inf.Aviso($"Esquema VB6 v{_inf.VersionEsquemaVb6}, tabla {tabla}: columnas que no existían, rellenadas como en la importación del VB6: {string.Join("; ", s)}.");
        }
        if (e.DescuentoPorIndice)
            _inf.Aviso("Las matrículas guardan el descuento como índice (iddto): se traduce a porcentaje con la tabla DESCUENTOS"
                + (e.Tiene("DESCUENTOS", "valor") ? "." : " fija de la v13 (la BD no tiene DESCUENTOS.valor)."));
    }

    private void Clientes(SQLiteConnection c, SQLiteTransaction tx)
    {
        foreach (var s in _datos!.Clientes)
        {
            var id = V.I(s, "id");
            _sociosTodos[id] = s; // también los ya eliminados: las facturas de antes siguen citándolos
            if (Excluido("Cliente", id)) { _inf.Sumar("Clientes excluidos en el análisis", 1); continue; }
            _socios[id] = s;
            var fp = V.I(s, "formaPago");
            var dni = Corregir("CLIENTE_NIF_INVALIDO", id) != null ? "" : Corregir("CLIENTE_DNI_SIN_LETRA", id)?.ValorCorregido ?? V.S(s, "dni") ?? "";
            var nac = Corregir("CLIENTE_NACIMIENTO", id) != null ? null : V.D(s, "fechanacimiento");
            var alta = Corregir("CLIENTE_ALTA_FUTURA", id)?.FechaCorregida ?? V.D(s, "fechaalta");
            var email = Corregir("CLIENTE_EMAIL", id) != null ? null : V.S(s, "email");
            Infrastructure.Sql.Ejecutar(c, tx, @"INSERT INTO Clientes (id, codigo, nif, nombre, apellidos, direccion, cp, poblacion, provincia, pais,
                        fecha_nacimiento, sexo, peso, altura, telefono1, telefono2, email, dato1, dato2, dato3, dato4, activo,
                        fecha_alta, fecha_baja, forma_pago, deuda_maxima, descuento, memo, foto)
                    VALUES (@id, @cod, @nif, @nom, @ape, @dir, @cp, @pob, @prov, @pais, @fn, @sexo, @peso, @alt, @t1, @t2, @email,
                        @d1, @d2, @d3, @d4, @act, @fa, @fb, @fp, @deuda, @dto, @memo, @foto)",
                ("@id", id), ("@cod", V.S(s, "identificacion")), ("@nif", dni), ("@nom", Nombre("Cliente", id, "nombre", V.S(s, "nombre")) ?? ""),
                ("@ape", Nombre("Cliente", id, "apellidos", V.S(s, "apellidos")) ?? ""),
                ("@dir", Nombre("Cliente", id, "direccion", V.S(s, "direccion"))),
                ("@cp", V.S(s, "cp")), ("@pob", Nombre("Cliente", id, "poblacion", V.S(s, "poblacion"))), ("@prov", Nombre("Cliente", id, "provincia", V.S(s, "provincia"))), ("@pais", V.S(s, "pais")), ("@fn", Infrastructure.Sql.Fecha(nac)),
                ("@sexo", V.S(s, "sexo")), ("@peso", Numero(V.S(s, "peso"))), ("@alt", Numero(V.S(s, "altura"))),
                ("@t1", V.S(s, "telefono1")), ("@t2", V.S(s, "telefono2")), ("@email", email),
                ("@d1", Nombre("Cliente", id, "dato1", V.S(s, "dato1"))), ("@d2", Nombre("Cliente", id, "dato2", V.S(s, "dato2"))),
                ("@d3", Nombre("Cliente", id, "dato3", V.S(s, "dato3"))), ("@d4", Nombre("Cliente", id, "dato4", V.S(s, "dato4"))),
                ("@act", V.B(s, "activo") ? 1 : 0), ("@fa", Infrastructure.Sql.Fecha(alta)),
                ("@fb", Infrastructure.Sql.Fecha(V.D(s, "fechabaja"))), ("@fp", fp >= 0 && fp < FormasPago.Length ? FormasPago[fp] : "efectivo"),
                ("@deuda", V.G(s, "deudamaxima") == null ? null : (double)V.M(s, "deudamaxima")),
                ("@dto", V.G(s, "dto") == null ? null : (double)V.M(s, "dto")),
                ("@memo", V.S(s, "memo")), ("@foto", V.G(s, "foto") as byte[]));
            _inf.Sumar("Clientes", 1);
            if (string.IsNullOrEmpty(dni)) _inf.Sumar("Clientes sin NIF (no podrán recibir factura completa)", 1);
            CuentaBancaria(c, tx, id, s);
        }
    }

    /// <summary>IBAN de domiciliación: el origen guarda el CCC dividido en cuatro trozos
    /// (4-4-2-10). Se reconstruye y se guarda como IBAN; si no está completo, se avisa en el informe.</summary>
    private void CuentaBancaria(SQLiteConnection c, SQLiteTransaction tx, int clienteId, Dictionary<string, object?> s)
    {
        var iban = Infrastructure.Iban.Limpiar(V.S(s, "cc1") + V.S(s, "cc2") + V.S(s, "cc3") + V.S(s, "cc4"));
        if (iban.Length == 0) return;
        // ¿Es una cuenta de verdad? Algunos registros guardan texto en lugar de números.
        if (!iban.Any(char.IsDigit) || iban.Count(char.IsDigit) < 10)
        { _inf.Sumar("Cuentas bancarias con texto en lugar de número (no importadas)", 1); return; }
        string ibanCompleto;
        if (iban.Length >= 2 && char.IsLetter(iban[0])) ibanCompleto = iban; // ya venía con su código de país
        else if (iban.Length == 20) ibanCompleto = Infrastructure.Iban.DesdeCcc(iban);
        else { _inf.Aviso($"Cliente {clienteId}: cuenta bancaria incompleta «{iban}», no importada."); _inf.Sumar("Cuentas bancarias no importadas", 1); return; }
        if (!Infrastructure.Iban.IbanValido(ibanCompleto) || (iban.Length == 20 && !Infrastructure.Iban.CccValido(iban)))
            _inf.Aviso($"Cliente {clienteId}: la cuenta {ibanCompleto} no supera la validación; importada para revisar.");
        var titular = V.S(s, "ccTitular") ?? ((Nombre("Cliente", clienteId, "nombre", V.S(s, "nombre")) + " " + Nombre("Cliente", clienteId, "apellidos", V.S(s, "apellidos"))).Trim());
        Infrastructure.Sql.Ejecutar(c, tx, @"INSERT INTO Cliente_Cuenta_Bancaria (cliente_id, iban, titular, nif_titular, descripcion, activa, es_principal, fecha_alta)
                                  VALUES (@c, @iban, @tit, @nif, @desc, 1, 1, @fa)",
            ("@c", clienteId), ("@iban", ibanCompleto), ("@tit", titular), ("@nif", V.S(s, "ccNif")),
            ("@desc", V.S(s, "ccDescripcion") ?? "Importada del VB6"), ("@fa", Infrastructure.Sql.Fecha(DateTime.Today)));
        _inf.Sumar("Cuentas bancarias (CCC → IBAN)", 1);
    }

    /// <summary>Actividades: precio (redondeado a 2 decimales) y tipo de IVA tal como están en el VB6;
    /// la actividad queda activa si no tiene fecha de baja.</summary>
    private void Actividades(SQLiteConnection c, SQLiteTransaction tx)
    {
        _filasActividades = _datos!.Actividades;
        foreach (var s in _filasActividades)
        {
            var id = V.I(s, "id");
            if (Excluido("Actividad", id)) { _inf.Sumar("Actividades excluidas en el análisis", 1); continue; }
            _actividades.Add(id);
            Infrastructure.Sql.Ejecutar(c, tx, @"INSERT INTO Actividades (id, nombre, moodle_id, moodle_curso_id, moodle_shortname, moodle_categoryid, moodle_summary,
                        precio, tax, fecha_alta, fecha_desde, fecha_hasta, fecha_baja, reservable, Reservas_por_hora, activo)
                    VALUES (@id, @nom, @mid, NULLIF(@mid, 0), @msn, @mcat, @msum, @pre, @tax, @fa, @fd, @fh, @fb, @res, @rph, @act)",
                ("@id", id), ("@nom", Nombre("Actividad", id, "nombre", V.S(s, "nombre")) ?? $"Actividad {id}"),
                ("@mid", V.I(s, "moodle_id")), ("@msn", V.S(s, "moodle_shortname")), ("@mcat", V.I(s, "moodle_categoryid")),
                ("@msum", V.S(s, "moodle_summary")), ("@pre", (double)Math.Round(V.M(s, "precio"), 2)), ("@tax", (double)V.M(s, "tax")),
                ("@fa", Infrastructure.Sql.Fecha(V.D(s, "fecha_alta") ?? DateTime.Today)), ("@fd", Infrastructure.Sql.Fecha(V.D(s, "fecha_desde"))),
                ("@fh", Infrastructure.Sql.Fecha(V.D(s, "fecha_hasta"))), ("@fb", Infrastructure.Sql.Fecha(V.D(s, "fecha_baja"))),
                ("@res", V.B(s, "reservable") ? 1 : 0), ("@rph", Math.Max(1, V.I(s, "reservas_por_hora"))),
                ("@act", V.D(s, "fecha_baja") == null ? 1 : 0));
            _inf.Sumar("Actividades", 1);
        }
    }

    /// <summary>Matrículas: precio y tasa de la actividad; el descuento es un porcentaje (o un índice, v13).</summary>
    private void Matriculas(SQLiteConnection c, SQLiteTransaction tx)
    {
        // Tarifa de cada actividad: la primera fila leída de cada código.
        var tarifas = _filasActividades.GroupBy(a => V.I(a, "id"))
            .ToDictionary(g => g.Key, g => (precio: Math.Round(V.M(g.First(), "precio"), 2), tax: V.M(g.First(), "tax")));
        var dtoPorIndice = _src.Esquema.DescuentoPorIndice;
        // Valores de la tabla DESCUENTOS, si el origen la tiene con id y valor.
        Dictionary<int, decimal>? dtos = null;
        if (dtoPorIndice && _src.Esquema.Tiene("DESCUENTOS", "id") && _src.Esquema.Tiene("DESCUENTOS", "valor"))
            dtos = _src.Leer("SELECT [id], [valor] FROM [DESCUENTOS]").GroupBy(d => V.I(d, "id")).ToDictionary(g => g.Key, g => V.M(g.First(), "valor"));
        foreach (var s in _datos!.Matriculas)
        {
            var id = V.I(s, "id"); var idsocio = V.I(s, "idsocio"); var idact = V.I(s, "idactividad");
            if (Excluido("Matrícula", id)) { _inf.Sumar("Matrículas excluidas en el análisis", 1); continue; }
            if (!_socios.ContainsKey(idsocio) || !_actividades.Contains(idact)) { _inf.Sumar("Matrículas omitidas (socio o actividad inexistente o excluido)", 1); continue; }
            var (precio, tax) = tarifas[idact];
            decimal dto;
            if (dtoPorIndice)
            {
                var conocido = true;
                dto = V.G(s, "iddto") == null ? 0m : EsquemaVb6.DescuentoDeIndice(V.I(s, "iddto"), dtos, out conocido);
                if (!conocido)
                { _inf.Aviso($"Matrícula {id}: índice de descuento {V.I(s, "iddto")} desconocido; se importa sin descuento."); _inf.Sumar("Matrículas con descuento antiguo desconocido (sin descuento)", 1); }
            }
            else
                dto = V.G(s, "dto") != null ? V.M(s, "dto") : 0m;
            var total = CalculadoraFactura.Redondear(precio * (1 - dto / 100) * (1 + tax / 100));
            var baja = V.D(s, "fechabaja");
            var frecuencia = Math.Max(1, V.I(s, "frecuencia"));
            var desde = Corregir("MATRICULA_ALTA_FUTURA", id)?.FechaCorregida ?? V.D(s, "fechaalta") ?? DateTime.Today;
            Infrastructure.Sql.Ejecutar(c, tx, @"INSERT INTO Matriculas (id, cliente_id, actividad_id, precio, tax, descuento, total, fecha_desde, fecha_hasta, frecuencia, estado, notas, facturar_desde)
                                      VALUES (@id, @c, @a, @p, @t, @d, @tot, @fd, @fh, @f, @e, @n, @fdes)",
                ("@id", id), ("@c", idsocio), ("@a", idact), ("@p", (double)precio), ("@t", (double)tax), ("@d", (double)dto),
                ("@tot", (double)total), ("@fd", Infrastructure.Sql.Fecha(desde)), ("@fh", Infrastructure.Sql.Fecha(V.D(s, "fechahasta") ?? baja)),
                ("@f", frecuencia), ("@e", baja == null ? "activa" : "baja"), ("@n", "Importada del VB6"), ("@fdes", _inf.FacturarDesde == null ? null : Infrastructure.Sql.Fecha(_inf.FacturarDesde.Value)));
            _matriculas[id] = (idact, frecuencia);
            _inf.Sumar(baja == null ? "Matrículas activas" : "Matrículas de baja", 1);
        }
    }

    private void Horarios(SQLiteConnection c, SQLiteTransaction tx)
    {
        foreach (var h in _src.LeerTabla("HORARIOS"))
        {
            var idact = V.I(h, "id_actividad"); var hora = V.G(h, "hora") as DateTime?; var d = V.I(h, "dia_semana");
            if (!_actividades.Contains(idact) || hora == null || d < 1 || d > 7) { _inf.Sumar("Horarios omitidos", 1); continue; }
            Infrastructure.Sql.Ejecutar(c, tx, "INSERT INTO Horarios (actividad_id, dia_semana, hora_inicio, hora_fin, activo) VALUES (@a, @d, @hi, @hf, 1)",
                ("@a", idact), ("@d", d - 1), ("@hi", hora.Value.ToString("HH:mm")), ("@hf", hora.Value.AddHours(1).ToString("HH:mm")));
            _inf.Sumar("Horarios (franja de 1 h; 0 = lunes)", 1);
        }
    }

    /// <summary>
    /// Bonos: el origen guarda el saldo («sesiones») y las fechas, pero ninguna trazabilidad.
    /// Solo se importan los vigentes (quedan sesiones y no han caducado), con sus consumos.
    /// El precio de compra no existe en el origen: se importa a 0.
    /// </summary>
    private void Bonos(SQLiteConnection c, SQLiteTransaction tx)
    {
        var sesionesPorBono = _src.LeerTabla("BONOS_SESIONES").GroupBy(x => V.I(x, "id_bono")).ToDictionary(g => g.Key, g => g.ToList());
        foreach (var b in _src.LeerTabla("BONOS"))
        {
            var id = V.I(b, "id"); var socio = V.I(b, "id_socio"); var totales = V.I(b, "pases");
            var consumos = sesionesPorBono.TryGetValue(id, out var l) ? l : new List<Dictionary<string, object?>>();
            // ¿Cuántas sesiones consumidas constan en realidad? Hay bonos cuyo campo "sesiones" se desfasó.
            var consumidas = Math.Max(V.I(b, "sesiones"), consumos.Count);
            var caduca = V.D(b, "fecha_hasta");
            if (!_socios.ContainsKey(socio) || totales <= 0)
            { _inf.Sumar("Bonos omitidos (sin cliente o sin sesiones)", 1); continue; }
            if (consumidas >= totales || (caduca != null && caduca.Value.Date < DateTime.Today))
            { _inf.Sumar("Bonos omitidos (agotados o caducados)", 1); continue; }
            var compra = V.D(b, "fecha_inicio") ?? DateTime.Today;
            Infrastructure.Sql.Ejecutar(c, tx, @"INSERT INTO Bonos (id, cliente_id, nombre, actividad_id, sesiones_totales, precio_cent, tipo_iva, fecha_compra, fecha_caducidad, origen, notas)
                                      VALUES (@id, @cli, @n, @a, @s, 0, 0, @fc, @fh, 'importacion', 'Importado del VB6')",
                ("@id", id), ("@cli", socio), ("@n", V.S(b, "descripcion") ?? V.S(b, "identificacion") ?? "Bono"),
                ("@a", V.I(b, "id_actividad") > 0 && _actividades.Contains(V.I(b, "id_actividad")) ? V.I(b, "id_actividad") : (int?)null),
                ("@s", totales),
                ("@fc", Infrastructure.Sql.Fecha(compra)), ("@fh", Infrastructure.Sql.Fecha(caduca)));
            _inf.Sumar("Bonos vigentes importados", 1);
            // Los consumos conocidos, y el resto hasta "sesiones" como sesiones sin detalle.
            for (var i = 0; i < consumidas; i++)
            {
                var cs = i < consumos.Count ? consumos[i] : null;
                Infrastructure.Sql.Ejecutar(c, tx, "INSERT INTO Bono_Consumos (bono_id, fecha_hora, notas) VALUES (@b, @f, @n)",
                    ("@b", id), ("@f", Infrastructure.Sql.FechaHora((cs != null ? V.D(cs, "fecha") : null) ?? compra)), ("@n", (cs != null ? V.S(cs, "descripcion") : null) ?? "Sesión importada (sin detalle)"));
            }
        }
    }

    private void Productos(SQLiteConnection c, SQLiteTransaction tx)
    {
        var categorias = _src.LeerTabla("PRODUCTOS_CATEGORIAS").ToDictionary(x => V.I(x, "Id"), x => V.S(x, "nombre"));
        foreach (var p in _src.LeerTabla("PRODUCTOS"))
        {
            var stock = V.I(p, "stock");
            Infrastructure.Sql.Ejecutar(c, tx, @"INSERT INTO Productos (id, nombre, categoria, precio_cent, tipo_iva, stock, stock_alerta, activo)
                                      VALUES (@id, @n, @cat, @p, @t, @s, @sa, 1)",
                ("@id", V.I(p, "Id")), ("@n", V.S(p, "nombre") ?? "Producto"),
                ("@cat", categorias.TryGetValue(V.I(p, "id_categoria"), out var cat) ? cat : null),
                ("@p", Dinero.ACentimos(V.M(p, "precio"))), ("@t", (double)V.M(p, "tax")), ("@s", stock), ("@sa", V.I(p, "stock_alert")));
            _inf.Sumar("Productos", 1);
        }
    }

    private void Usuarios(SQLiteConnection c, SQLiteTransaction tx)
    {
        foreach (var u in _src.LeerTabla("ACCESO"))
        {
            var nombre = V.S(u, "usuario"); if (nombre == null) continue;
            var rol = V.I(u, "tipo") == 1 ? "Admin" : "Usuario";
            if (Convert.ToInt32(Infrastructure.Sql.Escalar(c, tx, "SELECT COUNT(*) FROM Usuarios WHERE username=@u", ("@u", nombre))) > 0)
                Infrastructure.Sql.Ejecutar(c, tx, "UPDATE Usuarios SET password=@p, rol=@r, debe_cambiar_password=1 WHERE username=@u",
                    ("@p", V.S(u, "clave") ?? nombre), ("@r", rol), ("@u", nombre));
            else
                Infrastructure.Sql.Ejecutar(c, tx, "INSERT INTO Usuarios (username, password, rol, activo, debe_cambiar_password) VALUES (@u, @p, @r, 1, 1)",
                    ("@u", nombre), ("@p", V.S(u, "clave") ?? nombre), ("@r", rol));
            _inf.Sumar("Usuarios (deben cambiar la contraseña)", 1);
        }
    }

    /// <summary>Registro de accesos del origen (CONTROLACCESOS): se importan los que tienen fecha; el socio
    /// y la actividad solo se enlazan si se migraron, si no quedan vacíos.</summary>
    private void Accesos(SQLiteConnection c, SQLiteTransaction tx)
    {
        if (!_src.ExisteTabla("CONTROLACCESOS")) return;
        using var ins = new SQLiteCommand(@"INSERT INTO Accesos (cliente_id, actividad_id, fecha_hora, tipo, concepto, dispositivo, descripcion)
                                                VALUES (@c, @a, @f, @t, @con, @dis, @des)", c, tx);
        foreach (var a in _datos!.Accesos)
        {
            var fecha = V.D(a, "fecha");
            if (fecha == null) { _inf.Sumar("Accesos omitidos (sin fecha)", 1); continue; }
            if (_excluidos.Contains(("Acceso", ReglasValidacionVb6.ClaveAcceso(a))))
            { _inf.Sumar("Accesos excluidos en el análisis", 1); continue; }
            var idsocio = V.I(a, "idsocio");
            var idact = V.I(a, "id_actividad");
            ins.Parameters.Clear();
            ins.Parameters.AddWithValue("@c", _socios.ContainsKey(idsocio) ? idsocio : DBNull.Value);
            ins.Parameters.AddWithValue("@a", _actividades.Contains(idact) ? idact : DBNull.Value);
            ins.Parameters.AddWithValue("@f", fecha.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            ins.Parameters.AddWithValue("@t", V.S(a, "tipo") == "2" ? "salida" : "entrada");
            ins.Parameters.AddWithValue("@con", V.S(a, "concepto") ?? (object)DBNull.Value);
            ins.Parameters.AddWithValue("@dis", V.S(a, "puerto_com") ?? (object)DBNull.Value);
            ins.Parameters.AddWithValue("@des", V.S(a, "descripcion") ?? (object)DBNull.Value);
            ins.ExecuteNonQuery();
            _inf.Sumar("Accesos (historial)", 1);
        }
    }

    /// <summary>Documentos de la tabla HISTORIA: fecha, descripción, nombre y contenido del archivo.
    /// Los registros huérfanos (socio inexistente o no migrado) se omiten.</summary>
    private void Documentos(SQLiteConnection c, SQLiteTransaction tx)
    {
        foreach (var d in _src.LeerTabla("HISTORIA"))
        {
            var socio = V.I(d, "id_socio");
            if (!_socios.ContainsKey(socio)) { _inf.Sumar("Documentos omitidos (socio inexistente)", 1); continue; }
            Infrastructure.Sql.Ejecutar(c, tx, @"INSERT INTO Documentos_Cliente (cliente_id, fecha, descripcion, nombre_archivo, archivo) VALUES (@c, @f, @d, @n, @a)",
                ("@c", socio), ("@f", Infrastructure.Sql.Fecha(V.D(d, "fecha") ?? DateTime.Today)),
                ("@d", V.S(d, "descripcion")), ("@n", V.S(d, "nombre_archivo")), ("@a", V.G(d, "archivo") as byte[]));
            _inf.Sumar("Documentos de clientes", 1);
        }
    }

    private static void Acumular(Dictionary<int, decimal> d, int anio, decimal v) => d[anio] = (d.TryGetValue(anio, out var x) ? x : 0) + v;

    /// <summary>Fechas de una línea de factura: si el análisis corrigió su fecha, la corregida sustituye a la
    /// fecha de factura y/o a la del periodo que falten o sean imposibles, y se devuelve una nota.</summary>
    private (DateTime fecha, DateTime? periodoDesde, string? nota) Fechas(Dictionary<string, object?> l)
    {
        var fecha = FechaFactura(l);
        var periodo = V.D(l, "fecha_conceptual");
        var id = V.I(l, "id");

        // Primera regla de fecha con fecha corregida en el análisis para esta línea.
        var correccion = ReglasFecha.Select(r => Corregir(r, id)).FirstOrDefault(i => i?.FechaCorregida != null);
        if (correccion == null) return (fecha, periodo, null);

        var nueva = correccion.FechaCorregida!.Value.Date;
        var hoy = DateTime.Today;
        var fechaOrigen = V.D(l, "fecha_factura");
        var tocaFactura = fechaOrigen == null || ReglasValidacionVb6.FechaImposible(fechaOrigen, hoy);
        var tocaPeriodo = periodo == null ? fechaOrigen == null : ReglasValidacionVb6.FechaImposible(periodo, hoy);
        var original = tocaFactura ? fechaOrigen : periodo;
        return (tocaFactura ? nueva : fecha, tocaPeriodo ? nueva : periodo, $" · fecha corregida en la migración (original: {original?.ToString("yyyy-MM-dd") ?? "sin fecha"})");
    }

    /// <summary>Sin el bloque de facturación: importe pendiente (líneas no pagadas ni eliminadas) de cada
    /// socio migrado, para que el informe lo muestre.</summary>
    private void PendienteNoImportado()
    {
        foreach (var g in _datos!.Lineas.Where(l => !V.B(l, "eliminada") && !V.B(l, "pagado") && _socios.ContainsKey(V.I(l, "idsocio"))).GroupBy(l => V.I(l, "idsocio")))
        {
            decimal total = 0;
            foreach (var l in g)
            {
                var precio = V.M(l, "precio"); var dto = V.M(l, "dto");
                // Descuento fuera de 0–100 %: se pasa al precio, igual que en Facturacion.
                if (dto < 0 || dto > 100) { precio *= 1 - dto / 100; dto = 0; }
                var sub = CalculadoraFactura.Redondear(V.I(l, "cantidad") * precio * (1 - dto / 100));
                total += sub + CalculadoraFactura.Redondear(sub * V.M(l, "tax") / 100);
            }
            if (total <= 0) continue;
            var s = _socios[g.Key];
            _inf.PendienteNoImportado.Add((g.Key, (Nombre("Cliente", g.Key, "nombre", V.S(s, "nombre")) + " " + Nombre("Cliente", g.Key, "apellidos", V.S(s, "apellidos"))).Trim(), g.Count(), total));
        }
    }

    /// <summary>
    /// Líneas de factura del origen → Facturas/Factura_Lineas en la serie LEG. Las líneas de caja (sin socio)
    /// con total negativo son gastos: van a Gastos con los importes en positivo.
    /// Las líneas eliminadas en el VB6 se importan como facturas anuladas.
    /// </summary>
    private void Facturacion(SQLiteConnection c, SQLiteTransaction tx)
    {
        if (_src.Esquema.TablaFacturas == null)
        { _inf.Aviso("La BD de origen no tiene tabla de facturas (FACTURAS_LINEAS ni FACTURAS)."); return; }
        var lineas = _datos!.Lineas;
        var svie = Convert.ToInt32(Infrastructure.Sql.Escalar(c, tx, "SELECT id FROM Series WHERE codigo='LEG'"));
        var contadorMensual = new Dictionary<string, int>();
        var numero = new Dictionary<int, string>();
        // Número completo por mes de factura: las líneas de caja (sin socio) llevan su propia
        // numeración con la letra C, para que no coincidan con las de socio.
        foreach (var l in lineas)
        {
            var fecha = Fechas(l).fecha;
            var esCaja = V.I(l, "idsocio") == 0;
            var clave = (esCaja ? "C" : "") + fecha.ToString("yyyy-MM");
            var n = contadorMensual[clave] = (contadorMensual.TryGetValue(clave, out var x) ? x : 0) + 1;
            numero[V.I(l, "id")] = fecha.ToString("yyyy-MM") + "/" + (esCaja ? "C" : "") + n.ToString("0000");
        }
        var activas = new List<Dictionary<string, object?>>();
        var fechas = new Dictionary<int, (DateTime fecha, DateTime? periodoDesde, string? nota)>();
        foreach (var l in lineas)
        {
            var lid = V.I(l, "id");
            if (Excluido("Factura", lid))
            {
                _inf.Sumar("Líneas de factura excluidas en el análisis", 1);
                if (!V.B(l, "eliminada")) Acumular(_excluidoPorAnio, FechaFactura(l).Year, TotalLinea(l));
                if (!V.B(l, "eliminada")) Acumular(_origenPorAnio, FechaFactura(l).Year, TotalLinea(l));
                continue;
            }
            activas.Add(l);
            fechas[lid] = Fechas(l);
        }
        // Número correlativo dentro de cada ejercicio, por fecha y después por id.
        var posicion = new Dictionary<int, (int anio, int pos)>();
        foreach (var y in activas.OrderBy(l => fechas[V.I(l, "id")].fecha).ThenBy(l => V.I(l, "id")).GroupBy(l => fechas[V.I(l, "id")].fecha.Year))
        {
            var pos = 0;
            foreach (var l in y) posicion[V.I(l, "id")] = (y.Key, ++pos);
        }
        foreach (var l in activas)
        {
            var lid = V.I(l, "id");
            var idsocio = V.I(l, "idsocio"); var eliminada = V.B(l, "eliminada");
            var cantidad = (decimal)V.I(l, "cantidad"); var precio = V.M(l, "precio");
            var dto = V.M(l, "dto"); var tax = V.M(l, "tax");
            var (f, periodoLinea, notaCorreccion) = fechas[lid];
            if (notaCorreccion != null) _inf.Sumar("Líneas de factura con la fecha corregida en el análisis", 1);
            var concepto = V.S(l, "concepto") ?? "(sin concepto)";
            // Precio negativo: se deja en positivo y el signo pasa a la cantidad.
            if (precio < 0) { precio = -precio; cantidad = -cantidad; }
            if (dto < 0 || dto > 100) { _inf.Sumar("Líneas con descuento fuera de 0–100 % (pasado al precio, mismo importe)", 1); precio *= 1 - dto / 100; dto = 0; }
            var sub = CalculadoraFactura.Redondear(cantidad * precio * (1 - dto / 100));
            var iva = CalculadoraFactura.Redondear(sub * tax / 100);
            var total = sub + iva;

            // Totales por año de las líneas no eliminadas: el del origen y el de la fecha con que se importa.
            if (!eliminada)
            {
                var ano = FechaFactura(l).Year;
                Acumular(_origenPorAnio, ano, total);
                Acumular(_calculadoPorAnio, f.Year, total);
                if (ano != f.Year) { Acumular(_movidoPorAnio, ano, -total); Acumular(_movidoPorAnio, f.Year, total); }
            }

            if (idsocio == 0 && total < 0)
            {   // gasto: importes en positivo
                if (eliminada)
                { _inf.Sumar("Gastos eliminados en el VB6 (no importados)", 1); continue; }
                Infrastructure.Sql.Ejecutar(c, tx, @"INSERT INTO Gastos (fecha, concepto, categoria, base_cent, tipo_iva, cuota_iva_cent, total_cent, pagado, notas)
                                          VALUES (@f, @c, 'Importado VB6', @b, @t, @q, @tot, @p, @n)",
                    ("@f", Infrastructure.Sql.Fecha(f)), ("@c", concepto), ("@b", Dinero.ACentimos(-sub)), ("@t", (double)tax),
                    ("@q", Dinero.ACentimos(-iva)), ("@tot", Dinero.ACentimos(-total)), ("@p", V.B(l, "pagado") ? 1 : 0), ("@n", $"VB6 id {lid}{notaCorreccion}"));
                _inf.Sumar("Gastos", 1);
                continue;
            }

            _sociosTodos.TryGetValue(idsocio, out var s);
            var esSocio = idsocio != 0 && _socios.ContainsKey(idsocio);
            if (idsocio != 0 && s == null)
                _inf.Aviso($"Factura VB6 {lid}: el socio {idsocio} no existe; se importa sin cliente.");
            else if (idsocio != 0 && !esSocio)
                _inf.Sumar("Facturas de clientes excluidos (sin cliente, con su copia de nombre y NIF)", 1);
            // Tipo: F2 sin socio; con socio, R1 si el total es negativo y F1 si no.
            var tipo = idsocio == 0 ? "F2" : (total < 0 ? "R1" : "F1");
            var forma = s != null ? V.I(s, "formaPago") : 0;
            var fcId = Convert.ToInt32(Infrastructure.Sql.Escalar(c, tx, @"
                    INSERT INTO Facturas (serie_id, tipo, origen, fecha_operacion, fecha_vencimiento, cliente_id, forma_pago,
                        motivo_rectificacion, base_imponible_cent, cuota_iva_cent, total_cent, notas)
                    VALUES (@s, @t, 'importacion', @fo, @fv, @c, @fp, @mot, @b, @q, @tot, @n); SELECT last_insert_rowid();",
                ("@s", svie), ("@t", tipo), ("@fo", Infrastructure.Sql.Fecha(periodoLinea ?? f)),
                ("@fv", Infrastructure.Sql.Fecha(V.D(l, "fecha_vencimiento"))),
                ("@c", esSocio ? idsocio : null), ("@fp", forma >= 0 && forma < FormasPago.Length ? FormasPago[forma] : "efectivo"),
                ("@mot", tipo == "R1" ? "Abono importado del VB6" : null),
                ("@b", Dinero.ACentimos(sub)), ("@q", Dinero.ACentimos(iva)), ("@tot", Dinero.ACentimos(total)),
                ("@n", $"Importada del VB6 (id {lid}){notaCorreccion}")));
            var matId = V.I(l, "idmatricula") > 0 && _matriculas.ContainsKey(V.I(l, "idmatricula")) ? (int?)V.I(l, "idmatricula") : null;
            // Línea de cuota: la que cita una matrícula.
            var concepMatricula = V.I(l, "idmatricula") > 0;
            var lineaId = Convert.ToInt32(Infrastructure.Sql.Escalar(c, tx, @"
                    INSERT INTO Factura_Lineas (factura_id, orden, tipo, matricula_id, actividad_id, periodo_desde, concepto, cantidad,
                        precio_unitario_cent, descuento_pct, tipo_iva, causa_exencion, base_cent, cuota_iva_cent, total_cent)
                    VALUES (@f, 1, @t, @m, @a, @pd, @c, @cant, @p, @d, @iva, '', @b, @q, @tot); SELECT last_insert_rowid();",
                ("@f", fcId), ("@t", concepMatricula ? "cuota" : V.I(l, "idbono") > 0 ? "bono" : "libre"), ("@m", matId), ("@a", matId != null ? _matriculas[matId.Value].actividad : null),
                ("@pd", concepMatricula ? Infrastructure.Sql.Fecha(periodoLinea) : null),
                ("@c", concepto), ("@cant", (double)cantidad), ("@p", Dinero.ACentimos(precio)),
                ("@d", (double)dto), ("@iva", (double)tax), ("@b", Dinero.ACentimos(sub)), ("@q", Dinero.ACentimos(iva)), ("@tot", Dinero.ACentimos(total))));
            Infrastructure.Sql.Ejecutar(c, tx, @"INSERT INTO Factura_Impuestos (factura_id, tipo_iva, causa_exencion, base_cent, cuota_cent) VALUES (@f, @t, '', @b, @q)",
                ("@f", fcId), ("@t", (double)tax), ("@b", Dinero.ACentimos(sub)), ("@q", Dinero.ACentimos(iva)));
            var (ej, num) = posicion[lid];
            Infrastructure.Sql.Ejecutar(c, tx, @"UPDATE Facturas SET ejercicio=@e, numero=@n, numero_completo=@nc, fecha_expedicion=@fe,
                        cliente_nombre=@cn, cliente_nif=@cnif, cliente_direccion=@cd, cliente_cp=@ccp, cliente_poblacion=@cpob,
                        cliente_provincia=@cprov, cliente_pais=@cpais, estado='emitida' WHERE id=@id",
                ("@e", ej), ("@n", num), ("@nc", numero[lid]), ("@fe", Infrastructure.Sql.Fecha(f)),
                ("@cn", s == null ? (idsocio == 0 ? null : $"(socio {idsocio} eliminado)") : ((V.S(s, "nombre") + " " + V.S(s, "apellidos")).Trim())),
                ("@cnif", s != null ? V.S(s, "dni") : null), ("@cd", s != null ? V.S(s, "direccion") : null), ("@ccp", s != null ? V.S(s, "cp") : null),
                ("@cpob", s != null ? V.S(s, "poblacion") : null), ("@cprov", s != null ? V.S(s, "provincia") : null),
                ("@cpais", s != null ? V.S(s, "pais") : null), ("@id", fcId));
            if (eliminada)
            {  // Línea eliminada en el VB6: la factura queda anulada pero conserva su número.
                Infrastructure.Sql.Ejecutar(c, tx, "UPDATE Facturas SET estado='anulada', notas = notas || ' · eliminada en el VB6' WHERE id=@id", ("@id", fcId));
                _inf.Sumar("Facturas LEG anuladas (eliminadas en el VB6)", 1);
            }
            else
            {
                _inf.Sumar(tipo == "F2" ? "Facturas LEG simplificadas (caja)" : tipo == "R1" ? "Facturas LEG de abono" : "Facturas LEG emitidas", 1);
                if (V.B(l, "pagado") && total > 0)
                {
                    Infrastructure.Sql.Ejecutar(c, tx, "INSERT INTO Pagos (factura_id, tipo, fecha, importe_cent, metodo, notas) VALUES (@f, 'cobro', @fe, @i, @m, 'Importado del VB6')",
                        ("@f", fcId), ("@fe", Infrastructure.Sql.Fecha(Corregir("COBRO_FECHA_FUTURA", lid)?.FechaCorregida ?? V.D(l, "fecha_cobro") ?? f)), ("@i", Dinero.ACentimos(total)), ("@m", forma >= 0 && forma < FormasPago.Length ? FormasPago[forma] : "efectivo"));
                    _inf.Sumar("Cobros", 1);
                }
            }
            // Cuotas: solo para socios migrados con matrícula migrada y periodo.
            // Las líneas eliminadas dejan su cuota como "anulada".
            if (matId != null && periodoLinea != null && esSocio)
            {
                var (act, frec) = _matriculas[matId.Value];
                var filas = Convert.ToInt32(Infrastructure.Sql.Escalar(c, tx, @"
                    INSERT OR IGNORE INTO Cuotas (matricula_id, cliente_id, actividad_id, periodo_desde, periodo_hasta,
                            concepto, precio_cent, descuento_pct, tipo_iva, estado, factura_linea_id)
                        VALUES (@m, @c, @a, @pd, @ph, @con, @p, @d, @t, @e, @l); SELECT changes();",
                    ("@m", matId.Value), ("@c", idsocio), ("@a", act), ("@pd", Infrastructure.Sql.Fecha(periodoLinea)), ("@ph", Infrastructure.Sql.Fecha(periodoLinea.Value.AddMonths(frec).AddDays(-1))),
                    ("@con", concepto), ("@p", Dinero.ACentimos(precio)), ("@d", (double)dto), ("@t", (double)tax),
                    ("@e", eliminada ? "anulada" : "facturada"), ("@l", eliminada ? null : (int?)lineaId)));
                _inf.Sumar(filas == 1 ? "Cuotas de matrícula facturadas" : "Cuotas duplicadas en el VB6 (misma matrícula y periodo)", 1);
            }
            else if (concepMatricula && matId == null) _inf.Sumar("Líneas de cuota cuya matrícula ya no existe (importadas sin enlace)", 1);
        }
    }

    /// <summary>Total de una línea en el cálculo del VB6, redondeado línea a línea.</summary>
    private static decimal TotalLinea(Dictionary<string, object?> l)
    {
        var cantidad = (decimal)V.I(l, "cantidad"); var precio = V.M(l, "precio"); var dto = V.M(l, "dto");
        // Precio negativo: el signo pasa a la cantidad, como en Facturacion.
        if (precio < 0) { precio = -precio; cantidad = -cantidad; }
        if (dto < 0 || dto > 100) { precio *= 1 - dto / 100; dto = 0; }
        var sub = CalculadoraFactura.Redondear(cantidad * precio * (1 - dto / 100));
        return sub + CalculadoraFactura.Redondear(sub * V.M(l, "tax") / 100);
    }

    /// <summary>Fecha en que consta la factura: la fecha efectiva si está, si no la conceptual; las que
    /// no traen ninguna cuentan como del 1 de enero de 2000.</summary>
    private static DateTime FechaFactura(Dictionary<string, object?> l) => (V.D(l, "fecha_factura") ?? V.D(l, "fecha_conceptual") ?? new DateTime(2000, 1, 1)).Date;

    private void Validar()
    {
        // Totales por año: vista de Access del origen (si la hay), recuento propio y destino.
        decimal De(Dictionary<int, decimal> d, int anio) => d.TryGetValue(anio, out var v) ? v : 0m;
        var origenVista = new Dictionary<int, decimal>();
        var consulta = _src.Esquema.ConsultaTotalesPorAnio();
        if (consulta != null)
            foreach (var f in _src.Leer(consulta))
                if (V.G(f, "anio") != null) origenVista[V.I(f, "anio")] = Math.Round(V.M(f, "total"), 2);

        // Totales del destino: facturas emitidas y gastos en negativo.
        var destino = new Dictionary<int, decimal>();
        using (var c = Infrastructure.Db.Abrir())
        {
            foreach (var (sql, signo) in new[]
            {
                ("SELECT ejercicio AS anio, SUM(total_cent) AS t FROM Facturas WHERE estado='emitida' GROUP BY ejercicio", 1m),
                ("SELECT CAST(substr(fecha,1,4) AS INTEGER) AS anio, SUM(total_cent) AS t FROM Gastos GROUP BY 1", -1m),
            })
            using (var cmd = new SQLiteCommand(sql, c))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    var anio = Convert.ToInt32(r["anio"]);
                    destino[anio] = (destino.TryGetValue(anio, out var x) ? x : 0m)
                        + (signo * Dinero.DeCentimos(Convert.ToInt64(r["t"])));
                }
            using var fut = new SQLiteCommand("SELECT COUNT(*), MIN(fecha_expedicion) FROM Facturas WHERE fecha_expedicion > date('now','+1 year')", c);
            using var rf = fut.ExecuteReader();
            if (rf.Read() && rf.GetInt64(0) > 0)
                _inf.Aviso($"{rf.GetInt64(0)} factura(s) con fecha futura (desde {rf.GetValue(1)}): probable error de fecha en el VB6; revíselas.");
            using var q = new SQLiteCommand("PRAGMA foreign_key_check", c); using var r2 = q.ExecuteReader();
            while (r2.Read()) _inf.Aviso($"Clave foránea rota en {r2.GetValue(0)} fila {r2.GetValue(1)}");
        }
        // Sin la facturación importada no hay totales que comparar.
        if (!_plan.Importa(BloquesVb6.Facturacion)) return;

        foreach (var anio in origenVista.Keys.Union(_origenPorAnio.Keys).Union(_calculadoPorAnio.Keys).Union(destino.Keys).OrderBy(a => a))
            _inf.Totales.Add(new Informe.TotalAnio
            {
                Anio = anio,
                VistaAccess = De(origenVista, anio),
                Origen = De(_origenPorAnio, anio),
                Excluido = De(_excluidoPorAnio, anio),
                Movido = De(_movidoPorAnio, anio),
                Calculado = De(_calculadoPorAnio, anio),
                Destino = De(destino, anio),
            });
    }

    /// <summary>Datos del centro (tabla EMPRESA) → archivo «.centro.json» junto al destino.</summary>
    private void ExportarDatosCentro(string destino)
    {
        var e = _src.LeerTabla("EMPRESA").FirstOrDefault();
        if (e == null) return;
        var d = new Infrastructure.DatosCentro
        {
            nombre_fiscal = V.S(e, "nombre_fiscal"), nombre_comercial = V.S(e, "nombre_comercial"), nif = V.S(e, "nif"),
            direccion = V.S(e, "direccion"), provincia = V.S(e, "provincia"), poblacion = V.S(e, "poblacion"), cp = V.S(e, "cp"),
            telefono = V.S(e, "telefono1"), web = V.S(e, "web"), email = V.S(e, "email"),
        };
        _inf.RutaDatosCentro = Path.ChangeExtension(Path.GetFullPath(destino), ".centro.json");
        File.WriteAllText(_inf.RutaDatosCentro, System.Text.Json.JsonSerializer.Serialize(d, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        Centro = d;
    }

    public Infrastructure.DatosCentro? Centro { get; private set; }

    /// <summary>Número del origen (número de Access, a veces en coma decimal) → double.</summary>
    private static object? Numero(string? s) => double.TryParse((s ?? "").Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : null;

    private static readonly string[] FormasPago = { "efectivo", "domiciliacion", "tarjeta", "transferencia", "cheque", "financiado", "otro" };
    private static readonly string[] ReglasFecha = { "FACTURA_FECHA_FUTURA", "FACTURA_FECHA_ANTIGUA", "FACTURA_SIN_FECHA" };
}

/*
 * Handles teachers, rooms and teacher pay. Records are normalised and checked before they reach
 * the repositories, and every write first passes the licence write check. Pay runs in three steps
 * the caller chains together. SesionesImpartidas fetches a period's sessions, leaving out closed
 * days when a centre timetable is active. Resumen turns them into per-teacher rows with amounts
 * and marks teachers already paid for an overlapping period, and RegistrarLiquidacion books those
 * rows as one expense plus one liquidation record per teacher, all in a single transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Zalvolin.Domain;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Models;
using Zalvolin.Repositories;

namespace Zalvolin.Services
{
    /// <summary>
    /// Profesores: catálogo y honorarios. Valida antes de guardar en el repositorio.
    /// </summary>
    public class ProfesoresService
    {
        /// <summary>Categoría bajo la que se agrupan los gastos con los que se le paga.</summary>
        public const string CategoriaGasto = "Profesores";

        private readonly ProfesoresRepository _repo;
        private readonly AulasRepository _aulas;

        /// <summary>
        /// Either repository can be injected; when one is left out the service builds its own
        /// default instance.
        /// </summary>
        public ProfesoresService(ProfesoresRepository repo = null, AulasRepository aulas = null)
        {
            _repo = repo ?? new ProfesoresRepository();
            _aulas = aulas ?? new AulasRepository();
        }

        /// <summary>
        /// Both repositories are exposed so screens can reach queries not wrapped here; they are
        /// the same instances the service itself uses.
        /// </summary>
        public ProfesoresRepository Repositorio => _repo;
        public AulasRepository Aulas => _aulas;

        public List<Profesor> Listar(bool soloActivos = true) => _repo.Listar(soloActivos);
        public Profesor Obtener(int id) => _repo.Obtener(id);

        /// <summary>
        /// The licence check comes first, then Validar rewrites fields of p in place, so the
        /// caller's object holds the normalised values after the save.
        /// </summary>
        public int Guardar(Profesor p, bool guardarFoto = true)
        {
            LicenciaService.ExigirEscritura("modificar profesores");
            Validar(p);
            return _repo.Guardar(p, guardarFoto);
        }

        /// <summary>
        /// Las reglas de la ficha: normaliza los textos y rechaza los datos no válidos.
        /// </summary>
        public void Validar(Profesor p)
        {
            if (p == null) throw new ArgumentNullException(nameof(p));

            // The name is the only required text; every other text goes through Limpio, which
            // stores blanks as null rather than empty.
            p.Nombre = (p.Nombre ?? "").Trim();
            if (p.Nombre.Length == 0) throw new ReglaNegocioException("El profesor necesita un nombre.");

            p.Apellidos = Limpio(p.Apellidos);
            // The tax id is upper-cased and stripped of spaces and dashes, e.g. " 12-345 678z "
            // becomes "12345678Z"; a blank one stays null.
            p.Nif = Limpio(p.Nif)?.ToUpperInvariant().Replace(" ", "").Replace("-", "");
            p.Telefono = Limpio(p.Telefono);
            p.Email = Limpio(p.Email);
            p.Especialidad = Limpio(p.Especialidad);
            p.Notas = Limpio(p.Notas);
            p.Color = Limpio(p.Color);
            var rol = Limpio(p.MoodleRol);
            // The role must be one that MoodleService.NormalizarRolProfesor accepts; a blank role
            // is allowed and stored as null.
            if (rol != null && Moodle.MoodleService.NormalizarRolProfesor(rol) == null)
                throw new ReglaNegocioException("El rol de Moodle del profesor no es válido.");
            p.MoodleRol = Limpio(p.MoodleRol);

            // A light shape check on the first '@': "a@b" passes, "@b" fails because '@' is at
            // position 0, "a@" fails because '@' is the last character, and any space fails.
            if (p.Email != null && (p.Email.IndexOf('@') <= 0 || p.Email.IndexOf('@') == p.Email.Length - 1
                                     || p.Email.Contains(" ")))
                throw new ReglaNegocioException("El correo electrónico no es válido.");

            // Only '#' plus six hex digits is accepted, e.g. "#1A2b3C"; the short form "#abc" is
            // rejected.
            if (p.Color != null && !Regex.IsMatch(p.Color, @"^#[0-9A-Fa-f]{6}$"))
                throw new ReglaNegocioException("El color debe tener el formato #RRGGBB.");

            // «Sin tarifa» y un precio son incompatibles: el precio se descarta.
            if (p.TipoTarifa == TipoTarifa.Ninguna) p.Tarifa = null;
            else if (p.Tarifa == null) throw new ReglaNegocioException("Indique el importe de la tarifa o elija «Sin tarifa».");
            else if (p.Tarifa < 0m) throw new ReglaNegocioException("La tarifa no puede ser negativa.");
            else p.Tarifa = CalculadoraFactura.Redondear(p.Tarifa.Value);

            // An active teacher never keeps a leaving date, and an inactive one without a date
            // gets today's; the order check runs only after that, so an inactive teacher with a
            // future start date and no leaving date is rejected.
            if (p.Activo) p.FechaBaja = null;
            else if (p.FechaBaja == null) p.FechaBaja = DateTime.Today;
            if (p.FechaAlta != null && p.FechaBaja != null && p.FechaBaja < p.FechaAlta)
                throw new ReglaNegocioException("La fecha de baja es anterior a la de alta.");
        }

        /// <summary>
        /// Da de alta o de baja. Devuelve cuántas franjas del horario tiene asignadas.
        /// </summary>
        public int CambiarActivo(int id, bool activo)
        {
            LicenciaService.ExigirEscritura("modificar profesores");
            // The slot count is read after the change and returned for the caller to act on, e.g.
            // to warn that a teacher being taken off still has timetable slots.
            _repo.CambiarActivo(id, activo, DateTime.Today);
            return _repo.ContarFranjas(id);
        }

        // ------------------------------------------------------------------ aulas

        public List<Aula> ListarAulas(bool soloActivas = true) => _aulas.Listar(soloActivas);

        /// <summary>Graba un aula. Devuelve su id (recién insertada si era nueva).</summary>
        public int GuardarAula(Aula a)
        {
            LicenciaService.ExigirEscritura("modificar aulas");
            if (a == null) throw new ArgumentNullException(nameof(a));
            a.Nombre = (a.Nombre ?? "").Trim();
            if (a.Nombre.Length == 0) throw new ReglaNegocioException("El aula necesita un nombre.");
            // A null Aforo means no capacity limit; any value that is set must be 1 or more.
            if (a.Aforo.HasValue && a.Aforo < 1) throw new ReglaNegocioException("El aforo debe ser al menos 1 (o déjelo sin límite).");

            // Names must be unique: a name that already belongs to an aula with another id is
            // refused, while re-saving an aula under its own name passes.
            int? otra = _aulas.BuscarPorNombre(a.Nombre);
            if (otra.HasValue && otra != a.Id)
                throw new ReglaNegocioException($"Ya existe un aula llamada «{a.Nombre}».");

            a.Notas = Limpio(a.Notas);
            return _aulas.Guardar(a);
        }

        /// <summary>
        /// Las sesiones impartidas en un periodo, con su profesor, aula, horas y
        /// aforo. Ver <see cref="ProfesoresRepository.SesionesAgenda"/>.
        ///
        /// <para>Con horario activo, los festivos quedan fuera: nadie da la clase, y
        /// si cuentan el informe y la liquidación de profesores le pagan por una
        /// sesión que no se impartió.</para>
        /// </summary>
        public List<SesionImpartida> SesionesImpartidas(DateTime desde, DateTime hasta, int? profesorId = null,
                                                        HorarioCentro horario = null)
        {
            // Both bounds compare dates only and are inclusive; the span may be at most 732 days
            // (366 × 2).
            if (hasta.Date < desde.Date) throw new ReglaNegocioException("La fecha «Desde» es posterior a «Hasta».");
            if ((hasta.Date - desde.Date).TotalDays > 366 * 2) throw new ReglaNegocioException("Elija un periodo de dos años como máximo.");

            ISet<DateTime> festivos = null;
            // Closed days are found one day at a time from desde to hasta, so the longest allowed
            // span checks 733 days; without an active timetable null is passed instead of a set.
            if (horario != null && horario.Activo)
            {
                festivos = new HashSet<DateTime>();
                for (var d = desde.Date; d <= hasta.Date; d = d.AddDays(1))
                    if (horario.Festivo(d) != null) festivos.Add(d);
            }

            var s = _repo.SesionesAgenda(desde, hasta, festivos);
            // The teacher filter is applied in memory after the query, so the repository always
            // returns every teacher's sessions for the period.
            return profesorId == null ? s : s.Where(x => x.ProfesorId == profesorId).ToList();
        }

        /// <summary>Totales por profesor, con su importe a partir de la tarifa.</summary>
        public List<ResumenProfesor> Resumen(IEnumerable<SesionImpartida> sesiones, DateTime desde, DateTime hasta)
        {
            // Inactive teachers are passed too, so sessions of a teacher since taken off can still
            // be matched to their record.
            var filas = LiquidacionProfesores.Resumir(sesiones, _repo.Listar(soloActivos: false));

            // Marca los que ya tienen una liquidación que se cruza con el periodo.
            foreach (var f in filas.Where(x => x.ProfesorId != null))
            {
                // Rows without a teacher are not checked; for the rest, every overlapping paid
                // range is shown as dd/MM/yyyy–dd/MM/yyyy, joined by commas, which tells the user
                // why RegistrarLiquidacion would skip that teacher.
                var solapadas = _repo.LiquidacionesSolapadas(f.ProfesorId!.Value, desde, hasta);
                if (solapadas.Count > 0)
                    f.Liquidado = string.Join(", ", solapadas.Select(p => $"{p.Item1:dd/MM/yyyy}–{p.Item2:dd/MM/yyyy}"));
            }
            return filas;
        }

        public static Informe InformeResumen(IList<ResumenProfesor> filas, DateTime desde, DateTime hasta)
        {
            var inf = new Informe { Titulo = "Horas impartidas por profesor", Filtros = Periodo(desde, hasta) };
            inf.Columnas.AddRange(new[]
            {
                new InformeColumna("Profesor", false, 3f), new InformeColumna("NIF", false, 1.2f),
                new InformeColumna("Sesiones", true, 1f), new InformeColumna("Horas", true, 1f),
                new InformeColumna("Tarifa", true, 1.4f), new InformeColumna("Importe", true, 1.2f),
                new InformeColumna("Liquidado", false, 1.8f),
            });
            foreach (var f in filas)
                inf.Filas.Add(new object[] { f.Profesor, f.Nif, f.Sesiones, f.Horas, f.TextoTarifa, f.Importe, f.Liquidado });

            // Total hours are recomputed from summed minutes instead of adding each row's hours,
            // so rounding does not build up: three rows of 20 minutes give 60 / 60 = 1.00. Rows
            // without an amount count as zero in the amount total.
            inf.Totales = new object[]
            {
                "Total", null, filas.Sum(r => r.Sesiones), Math.Round(filas.Sum(r => r.Minutos) / 60m, 2, MidpointRounding.AwayFromZero),
                null, filas.Sum(r => r.Importe ?? 0), null
            };
            return inf;
        }

        /// <summary>Detalle sesión a sesión: el informe para justificar las horas.</summary>
        public static Informe InformeDetalle(IList<SesionImpartida> sesiones, DateTime desde, DateTime hasta, string profesor = null)
        {
            var inf = new Informe { Titulo = "Sesiones impartidas" + (string.IsNullOrWhiteSpace(profesor) ? "" : " · " + profesor), Filtros = Periodo(desde, hasta) };
            inf.Columnas.AddRange(new[]
            {
                new InformeColumna("Fecha", false, 1f), new InformeColumna("Hora", false, 1f), new InformeColumna("Actividad", false, 2.5f),
                new InformeColumna("Aula", false, 1.3f), new InformeColumna("Profesor", false, 2.2f),
                new InformeColumna("Horas", true, .8f), new InformeColumna("Asistentes", true, .9f),
                new InformeColumna("Observaciones", false, 1.2f),
            });
            // A session with no teacher shows "(sin asignar)", and a substitution is marked in the
            // last column.
            foreach (var s in sesiones)
                inf.Filas.Add(new object[] { s.Fecha, s.Franja, s.Actividad, s.Aula, s.Profesor ?? "(sin asignar)", s.Horas, s.Asistentes, s.Sustitucion ? "Sustitución" : null });

            // One cell per column (eight), with the session count under Fecha and hours and
            // attendees summed in their own columns; hours come from minutes, as in
            // InformeResumen.
            inf.Totales = new object[]
            {
                $"{sesiones.Count} sesiones", null, null, null, null,
                Math.Round(sesiones.Sum(s => s.Minutos) / 60m, 2, MidpointRounding.AwayFromZero), sesiones.Sum(s => s.Asistentes), null
            };
            return inf;
        }

        static string Periodo(DateTime desde, DateTime hasta) => $"Del {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}";

        /// <summary>
        /// Registra la liquidación de unos profesores y, con ella, el gasto con el
        /// que se les paga: un gasto por profesor y periodo, todo en una transacción.
        /// </summary>
        public ResultadoLiquidacion RegistrarLiquidacion(IEnumerable<ResumenProfesor> filas, DateTime desde, DateTime hasta,
                                                         decimal tipoIva = 0m)
        {
            LicenciaService.ExigirEscritura("registrar liquidaciones");
            if (hasta.Date < desde.Date) throw new ReglaNegocioException("La fecha «Desde» es posterior a «Hasta».");
            if (tipoIva < 0m || tipoIva > 100m) throw new ReglaNegocioException("Tipo de IVA no válido.");

            var resultado = new ResultadoLiquidacion();
            var gastos = new GastosRepository();
            // Teachers are loaded once, inactive ones included, so the expense takes the current
            // full name and tax id; a row whose teacher is not found falls back to the row's own
            // text.
            var profesores = _repo.Listar(soloActivos: false).ToDictionary(p => p.Id);

            // Every overlap check and write shares this serializable transaction, and the commit
            // comes only after the last row, so an exception midway leaves no expense or
            // liquidation behind.
            using (var cn = Db.Abrir())
            using (var tx = cn.BeginTransaction(IsolationLevel.Serializable))
            {
                foreach (var f in filas ?? Enumerable.Empty<ResumenProfesor>())
                {
                    // Rows without a teacher are dropped silently; rows with no rate or a zero
                    // amount are reported in Omitidos with the reason.
                    if (f.ProfesorId == null) continue;
                    if (f.Importe == null) { resultado.Omitidos.Add(f.Profesor + ": sin tarifa"); continue; }
                    if (f.Importe.Value <= 0m) { resultado.Omitidos.Add(f.Profesor + ": importe cero"); continue; }

                    // Se descarta a los que ya tienen liquidado un periodo que se cruza con este.
                    var solapadas = _repo.LiquidacionesSolapadas(f.ProfesorId.Value, desde, hasta, cn, tx);
                    // The check runs inside the same transaction, so it sees liquidations inserted
                    // earlier in this loop: if a teacher appears twice, the second row is skipped
                    // as already paid. Only the first overlapping range is quoted.
                    if (solapadas.Count > 0)
                    {
                        resultado.Omitidos.Add($"{f.Profesor}: ya liquidado del {solapadas[0].Item1:dd/MM/yyyy} al {solapadas[0].Item2:dd/MM/yyyy}");
                        continue;
                    }

                    profesores.TryGetValue(f.ProfesorId.Value, out var profesor);
                    // The expense is dated at the end of the period and left unpaid. Its concept
                    // reads e.g. "Liquidación del …: 12 sesiones, 7,5 h", with the period
                    // lower-cased and the hours written with a Spanish decimal comma and at most
                    // two decimals.
                    var gasto = new Gasto
                    {
                        Fecha = hasta.Date,
                        Proveedor = profesor?.NombreCompleto ?? f.Profesor,
                        ProveedorNif = profesor?.Nif ?? f.Nif,
                        Concepto = $"Liquidación {Periodo(desde, hasta).ToLower(Es)}: {f.Sesiones} sesiones, {f.Horas.ToString("0.##", Es)} h",
                        Categoria = CategoriaGasto,
                        Base = f.Importe.Value,
                        TipoIva = tipoIva,
                        Pagado = false,
                        Notas = "Generado desde Profesores › Horas y liquidación"
                                + (string.IsNullOrEmpty(f.TextoTarifa) ? "" : " (tarifa " + f.TextoTarifa + ")"),
                    };
                    // The expense is saved first because its new id is stored with the
                    // liquidation; the user id is recorded only when the session user is above
                    // zero, otherwise null.
                    int gastoId = gastos.Guardar(gasto, cn, tx);
                    _repo.InsertarLiquidacion(cn, tx, f.ProfesorId.Value, desde, hasta, f.Sesiones, f.Minutos, f.Importe.Value, gastoId,
                                              Session.UserId > 0 ? Session.UserId : null);
                    resultado.Gastos++;
                    resultado.Total += gasto.Total;
                }

                tx.Commit();
            }
            return resultado;
        }

        /// <summary>
        /// Turns null, empty or whitespace-only text into null and trims the rest, so blank
        /// optional fields are stored as null.
        /// </summary>
        private static string Limpio(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>
        /// Spanish culture used to lower-case the period text and to write hours with a decimal
        /// comma in the expense concept.
        /// </summary>
        private static readonly CultureInfo Es = new CultureInfo("es-ES");
    }
}

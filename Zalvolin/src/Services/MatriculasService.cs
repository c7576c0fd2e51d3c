/*
 * Prices and records clients' enrolments in activities and withdraws them. CalcularPrecio,
 * PrecioPropuesto and PrimerPeriodo are pure helpers. Matricular checks permission, licence,
 * client, activity, dates and duplicates before inserting, then reopens a withdrawn client.
 * DarDeBaja closes an enrolment, hands its quotas to CuotasAutomaticasService, and deactivates the
 * client once no active enrolment remains. Enrolment state is the text "activa", compared without
 * regard to case.
 */
using System;
using System.Linq;
using Zalvolin.Domain;
using Zalvolin.Licencias;
using Zalvolin.Models;
using Zalvolin.Repositories;

namespace Zalvolin.Services
{
    /// <summary>Precio resuelto de una matrícula nueva, siempre calculado en C#.</summary>
    public sealed class PrecioMatricula
    {
        public decimal Precio { get; set; }           // neto del periodo, antes de descuento
        public decimal DescuentoPct { get; set; }
        public decimal ImporteDescuento { get; set; }
        public decimal Base { get; set; }             // neto tras descuento, periodo completo
        public decimal TipoIva { get; set; }
        public decimal Iva { get; set; }
        public decimal Total { get; set; }            // periodo completo facturado de una vez
        public int Frecuencia { get; set; }           // meses de periodo
        public decimal TotalMensual { get; set; }     // total / frecuencia: lo que vale al mes
    }

    /// <summary>
    /// Input for Matricular: Precio is the price for the whole period, not per month, and a
    /// Frecuencia below 1 is priced as 1.
    /// </summary>
    public sealed class AltaMatricula
    {
        public int ClienteId { get; set; }
        public int ActividadId { get; set; }
        public decimal Precio { get; set; }
        public decimal DescuentoPct { get; set; }
        public DateTime Desde { get; set; }
        public DateTime? Hasta { get; set; }
        public int Frecuencia { get; set; } = 1;
        public string Notas { get; set; }
    }

    public sealed class ResultadoAltaMatricula
    {
        public int MatriculaId { get; set; }
        public bool ClienteReactivado { get; set; }   // estaba de baja y la matrícula lo ha reabierto
    }

    public sealed class ResultadoBajaMatricula
    {
        public ResultadoBaja Cuotas { get; set; }     // qué cuotas se cancelaron y cuáles no
        public int MatriculasActivasRestantes { get; set; }
        public bool ClienteQuedaInactivo { get; set; }  // se quedó sin matrícula y se ha pasado a inactivo
        public bool ProponerBajaCliente { get; set; }   // el aviso para que el usuario decida
    }

    /// <summary>Altas y bajas de matrículas, y el precio calculado para proponerlas.</summary>
    public class MatriculasService
    {
        private readonly MatriculasRepository _matriculas;
        private readonly CuotasAutomaticasService _cuotas;

        /// <summary>
        /// The parameterless form builds its own repository and quota service; the other lets
        /// callers supply them.
        /// </summary>
        public MatriculasService() : this(new MatriculasRepository(), new CuotasAutomaticasService()) { }

        public MatriculasService(MatriculasRepository matriculas, CuotasAutomaticasService cuotas)
        {
            _matriculas = matriculas;
            _cuotas = cuotas;
        }

        /// <summary>Una matrícula con estado "activa".</summary>
        private static bool EsActiva(Matricula m)
        {
            return string.Equals(m.Estado, "activa", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Calcula el precio de una matrícula a partir del de la actividad, sin guardar.</summary>
        public static PrecioMatricula CalcularPrecio(decimal precio, decimal descuentoPct, decimal tipoIva,
            int frecuencia = 1)
        {
            if (precio < 0) throw new ReglaNegocioException("El precio no puede ser negativo.");
            if (descuentoPct < 0 || descuentoPct > 100)
                throw new ReglaNegocioException("El descuento debe estar entre 0 y 100 %.");
            // Frequencies of zero or less are priced as one month instead of being rejected.
            if (frecuencia < 1) frecuencia = 1;

            // The discount is applied and rounded first, and VAT is computed on that rounded base.
            // For example, 100 at 10 % with 21 % VAT gives base 90, VAT 18.90 and total 108.90;
            // with frecuencia 3, TotalMensual is 36.30.
            decimal baseImponible = CalculadoraFactura.Redondear(precio * (1 - descuentoPct / 100m));
            decimal iva = CalculadoraFactura.Redondear(baseImponible * tipoIva / 100m);
            // Total is not rounded again, since both addends already are.
            decimal total = baseImponible + iva;

            return new PrecioMatricula
            {
                Precio = precio,
                DescuentoPct = descuentoPct,
                ImporteDescuento = precio - baseImponible,
                Base = baseImponible,
                TipoIva = tipoIva,
                Iva = iva,
                Total = total,
                Frecuencia = frecuencia,
                TotalMensual = CalculadoraFactura.Redondear(total / frecuencia)
            };
        }

        /// <summary>
        /// Precio propuesto para un periodo: el mensual de la actividad multiplicado por los meses.
        /// </summary>
        public static decimal PrecioPropuesto(decimal precioMensualActividad, int frecuencia)
        {
            // A frecuencia below 1 counts as one month, so a monthly 30 with frecuencia 0 proposes
            // 30.
            return CalculadoraFactura.Redondear(precioMensualActividad * Math.Max(1, frecuencia));
        }

        /// <summary>
        /// Periodo que cubre el primer cobro, desde el alta: <c>[alta, alta + frecuencia meses − 1]</c>.
        /// </summary>
        public static (DateTime Desde, DateTime Hasta) PrimerPeriodo(DateTime alta, int frecuencia)
        {
            DateTime desde = alta.Date;
            // The end is the day before the same day frecuencia months later: an alta on day 15
            // with frecuencia 3 runs to day 14 of the third month after. AddMonths clamps to the
            // month's last day, so an alta on day 31 followed by a 30-day month ends on day 29.
            DateTime hasta = alta.Date.AddMonths(Math.Max(1, frecuencia)).AddDays(-1);
            return (desde, hasta);
        }

        /// <summary>
        /// Da de alta una matrícula. Reactiva al cliente si estaba de baja.
        /// </summary>
        public ResultadoAltaMatricula Matricular(AltaMatricula alta, bool permitirDuplicada)
        {
            // Permission and licence are checked before anything else, including the null check on
            // alta.
            PermisosService.Exigir("matriculas.gestionar");
            LicenciaService.ExigirAltaPermitida("matricular clientes");

            if (alta == null) throw new ArgumentNullException(nameof(alta));

            Cliente cliente = ClienteRepository.GetById(alta.ClienteId)
                ?? throw new ReglaNegocioException("El cliente no existe.");

            // Inactive activities are accepted too, since the lookup includes them.
            if (!ActividadesRepository.GetAll(soloActivas: false).Any(a => a.Id == alta.ActividadId))
                throw new ReglaNegocioException("Seleccione una actividad para matricular.");

            // Only the activity's tax is taken from it; the price comes from alta.Precio.
            var (_, tax) = ActividadesRepository.GetPrecioYTax(alta.ActividadId);

            if (alta.Hasta.HasValue && alta.Hasta.Value.Date < alta.Desde.Date)
                throw new ReglaNegocioException("La fecha de fin no puede ser anterior a la de alta.");

            // With permitirDuplicada set, the client may hold several active enrolments in the
            // same activity.
            if (!permitirDuplicada)
            {
                bool yaActiva = _matriculas.GetByCliente(alta.ClienteId)
                    .Any(m => m.ActividadId == alta.ActividadId && EsActiva(m));
                if (yaActiva)
                    throw new ReglaNegocioException("El cliente ya está matriculado en esta actividad.");
            }

            PrecioMatricula precio = CalcularPrecio(alta.Precio, alta.DescuentoPct, (decimal)tax, alta.Frecuencia);

            // Amounts are stored as double, converted from the decimal results. Dates keep only
            // their day part, and null Notas become empty text.
            int id = _matriculas.Insert(new Matricula
            {
                ClienteId = alta.ClienteId,
                ActividadId = alta.ActividadId,
                Precio = (double)precio.Precio,
                Tax = tax,
                Descuento = (double)precio.DescuentoPct,
                Total = (double)precio.Total,
                FechaDesde = alta.Desde.Date,
                FechaHasta = alta.Hasta?.Date,
                Frecuencia = precio.Frecuencia,
                Estado = "activa",
                Notas = alta.Notas ?? string.Empty
            });

            bool reactivado = false;
            // A client counts as withdrawn if inactive or carrying a withdrawal date. Either case
            // is reopened, after the enrolment has already been inserted.
            if (!cliente.Activo || cliente.FechaBaja != null)
            {
                ClienteRepository.CambiarEstado(alta.ClienteId, true, null);
                reactivado = true;
            }

            return new ResultadoAltaMatricula { MatriculaId = id, ClienteReactivado = reactivado };
        }

        /// <summary>
        /// Da de baja una matrícula a partir de una fecha y cancela las cuotas que correspondan.
        /// </summary>
        public ResultadoBajaMatricula DarDeBaja(int matriculaId, DateTime fecha)
        {
            PermisosService.Exigir("matriculas.gestionar");
            LicenciaService.ExigirEscritura("dar de baja matrículas");

            Matricula m = _matriculas.GetById(matriculaId)
                ?? throw new ReglaNegocioException("La matrícula no existe.");
            // Only an active enrolment can be withdrawn, so a second call on the same one fails
            // here.
            if (!EsActiva(m))
                throw new ReglaNegocioException("La matrícula ya está de baja.");

            DateTime desde = fecha.Date;
            // The enrolment is closed before its quotas are handled. A false result from the
            // repository stops everything before any quota is touched.
            if (!_matriculas.DarDeBaja(matriculaId, desde))
                throw new ReglaNegocioException("No se pudo dar de baja la matrícula.");

            var resultado = new ResultadoBajaMatricula
            {
                Cuotas = _cuotas.AlDarDeBajaMatricula(matriculaId, desde)
            };

            // Si el cliente se queda sin matrículas activas, pasa a inactivo y, si no tiene
            // fecha de baja, se propone darle de baja.
            resultado.MatriculasActivasRestantes = _matriculas.GetByCliente(m.ClienteId).Count(EsActiva);

            // A missing client skips both the deactivation and the proposal.
            Cliente cliente = ClienteRepository.GetById(m.ClienteId);
            // Deactivation happens only while the client is still active, so ClienteQuedaInactivo
            // stays false for a client who was already inactive.
            if (resultado.MatriculasActivasRestantes == 0 && cliente != null && cliente.Activo)
            {
                ClienteRepository.CambiarEstado(m.ClienteId, false, null);
                resultado.ClienteQuedaInactivo = true;
            }

            // The proposal depends on the absence of a withdrawal date, not on being active, so an
            // already inactive client without that date is still proposed for withdrawal.
            resultado.ProponerBajaCliente = resultado.MatriculasActivasRestantes == 0
                && cliente != null && cliente.FechaBaja == null;

            return resultado;
        }
    }
}

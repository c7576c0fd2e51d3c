/*
 * Chooses which access point applies to a card reader and checks a list of points before it is
 * saved. Resolver first looks for a point that names the reader, then for the single point with no
 * reader, and finally builds a default point whose function comes from the general setting.
 * NombreDe gives the display name with its own fallbacks. Validar enforces what Resolver relies
 * on: unique names, at most one point per reader and only one catch-all point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalvolin.Infrastructure;

namespace Zalvolin.Services
{
    /// <summary>
    /// Cada lector se enfrenta a su estrategia según el punto donde está.
    /// Un punto sin lectores propios (o sin ninguno) atiende a cualquier
    /// lector que no tenga suyo, y si tampoco ese existe, lo hereda de los
    /// ajustes generales: así la instalación de siempre no se entera de nada.
    /// </summary>
    public static class PuntosAcceso
    {
        /// <summary>Punto de control de check-in (el de siempre).</summary>
        public const string FuncionAcceso = "acceso";
        /// <summary>Mostrador de recepción (identifica, no bloquea).</summary>
        public const string FuncionRecepcion = "recepcion";

        /// <summary>
        /// Anything other than "recepcion" in any case, null and empty included, maps to "acceso":
        /// "RECEPCION" gives "recepcion", "torno" gives "acceso".
        /// </summary>
        public static string NormalizarFuncion(string f)
        {
            return string.Equals(f, FuncionRecepcion, StringComparison.OrdinalIgnoreCase)
                ? FuncionRecepcion
                : FuncionAcceso;
        }

        /// <summary>Punto propio del lector, o el que atiende a los demás, o uno genérico.</summary>
        public static PuntoAcceso Resolver(IList<PuntoAcceso> puntos, string lector, string funcionGeneral)
        {
            if (puntos != null)
            {
                // Readers are compared trimmed and without case, so " lec1 " matches "LEC1";
                // points with a blank reader are left out here and serve only as the catch-all
                // below.
                var propio = puntos.FirstOrDefault(p =>
                    !string.IsNullOrWhiteSpace(p.lector) &&
                    string.Equals(p.lector.Trim(), (lector ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                if (propio != null) return propio;

                var comun = puntos.FirstOrDefault(p => string.IsNullOrWhiteSpace(p.lector));
                if (comun != null) return comun;
            }
            return new PuntoAcceso
            {
                nombre = "Lector RFID",
                funcion = NormalizarFuncion(funcionGeneral),
            };
        }

        public static string NombreDe(PuntoAcceso p, string lector)
        {
            // Uses the point's trimmed name; with no name, the reader's id, and with neither,
            // "Lector RFID".
            if (string.IsNullOrWhiteSpace(p?.nombre))
                return string.IsNullOrWhiteSpace(lector) ? "Lector RFID" : lector;
            return p.nombre.Trim();
        }

        /// <summary>
        /// Lo que la pantalla de ajustes no debe dejar guardar: nombres
        /// repetidos o vacíos, dos puntos compitiendo con el mismo lector,
        /// relés fuera de rango o repetidos. Devuelve el primer problema,
        /// o null si no hay ninguno.
        /// </summary>
        public static string Validar(IList<PuntoAcceso> puntos)
        {
            if (puntos == null) return null;
            var nombres = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var lectores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var reles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in puntos)
            {
                if (string.IsNullOrWhiteSpace(p.nombre)) return "Cada punto de acceso necesita un nombre.";
                if (!nombres.Add(p.nombre.Trim())) return $"El nombre «{p.nombre}» está repetido.";

                var lector = (p.lector ?? "").Trim();
                // A blank reader counts as the empty key, so a second catch-all point is caught
                // the same way as a repeated reader.
                if (!lectores.Add(lector))
                    return string.IsNullOrEmpty(lector)
                        ? "Solo un punto puede atender a «cualquier lector»."
                        : $"El lector «{lector}» está en dos puntos.";

                // Channel 0 means no relay; 1 to 8 are the valid channels.
                if (p.rele_canal < 0 || p.rele_canal > 8)
                    return $"«{p.nombre}»: el relé debe estar entre 1 y 8 (o ninguno).";
                if (p.rele_canal > 0 && NormalizarFuncion(p.funcion) == FuncionRecepcion)
                    return $"«{p.nombre}»: un punto de recepción no abre relés.";
                // The key joins serial and channel, so channel 1 on two different relay boards is
                // allowed, but the same board and channel twice is not.
                if (p.rele_canal > 0 && !reles.Add(p.rele_serie + "#" + p.rele_canal))
                    return $"«{p.nombre}»: ese relé ya lo usa otro punto.";
                // The duration limits come from ControlPuerta and are checked even for points with
                // no relay.
                if (p.rele_ms < ControlPuerta.DuracionMinima.TotalMilliseconds
                    || p.rele_ms > ControlPuerta.DuracionMaxima.TotalMilliseconds)
                    return $"«{p.nombre}»: el relé debe quedar cerrado entre 100 ms y 10 s.";
            }
            return null;
        }
    }
}

/*
 * Identifies the invoicing system (SIF) that VERI*FACTU records, the responsible declaration and
 * the About screen name: its version is the version of this program as built, without the commit
 * suffix ("26.2.1+abc1234" gives "26.2.1").
 */
using System.Reflection;
using Zalvolin.Services;

namespace Zalvolin.Infrastructure
{
    /// <summary>Datos del sistema informático de facturación.</summary>
    public static class SistemaInformatico
    {
        /// <summary>Versión del programa (la del ensamblado).</summary>
        public static string Version { get; } = LeerVersion();

        private static string LeerVersion()
        {
            var ensamblado = typeof(SistemaInformatico).Assembly;
            string informativa = ensamblado.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return ActualizacionesService.VersionCorta(informativa ?? ensamblado.GetName().Version?.ToString(3)) ?? "0.0.0";
        }
    }
}

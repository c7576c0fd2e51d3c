/*
 * Guards actions behind the licence. Exigir asks LicenciaService on every call and returns true
 * when the module is allowed. Otherwise it shows an information box with the module's display name
 * and the current licence description, and returns false.
 */
using Zalvolin.Licencias;
using System.Windows.Forms;

namespace Zalvolin.Views;

/// <summary>
/// Comprobaciones de licencia de los módulos para la interfaz: cada acción avisa si su módulo no está incluido.
/// </summary>
public static class LicenciaUi
{
    /// <summary>El nombre en castellano de cada módulo, para ponérselo al usuario delante</summary>
    public static string Nombre(string modulo) => modulo switch
    {
        "clientes" => "Clientes",
        "actividades" => "Actividades",
        "facturacion" => "Facturación",
        "matriculas" => "Matrículas",
        "productos" => "Productos",
        "caja" => "Caja",
        "reservas" => "Citas y reservas",
        "bonos" => "Bonos de sesiones",
        "accesos" => "Control de accesos",
        "prevision" => "Previsión de ingresos",
        "informes" => "Informes y listados",
        "nube" => "Copia en la nube",
        "rgpd" => "Kit RGPD",
        "moodle" => "Aula virtual (Moodle)",
        _ => modulo,
    };

    /// <summary>
    /// Devuelve false si el módulo no está en la licencia y avisa de ello, para que cada sitio lo use de guarda (<c>if (!LicenciaUi.Exigir(this, "rgpd")) return;</c>). La licencia se mira en cada llamada.
    /// </summary>
    public static bool Exigir(IWin32Window owner, string modulo, string nombreModulo = null)
    {
        if (LicenciaService.Permite(modulo)) return true;
        // A name given by the caller wins; otherwise Nombre maps the key, and an unknown key is
        // shown as it is.
        nombreModulo = nombreModulo ?? Nombre(modulo);
        // The box is modal, so the caller gets false only after the user closes it.
        MessageBox.Show(owner,
            $"El módulo «{nombreModulo}» no está incluido en su licencia actual ({LicenciaService.Descripcion()}).\n\n" +
            "Para usarlo hace falta una licencia que lo incluya: pídala a su proveedor e instálela desde el enlace «Licencia» de la barra inferior.",
            "Licencia", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
    }
}

/*
 * Opens a relay-driven door or turnstile when staff ask for it. Abrir takes the relay points from
 * GestorAcceso and picks one: by preferred name, by being the only one, or through a small picker
 * dialog. It then triggers that point and confirms through Avisos, or warns when there are no
 * relay points. AbrirTrasForzar runs the same path with the device named in an earlier access
 * result.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Services;

namespace Zalvolin.Views;

/// <summary>
/// Abrir un acceso a mano: una puerta o un torno con relé.
///
/// Solo si hay algún relé configurado. Con un solo acceso abre directamente; solo pregunta
/// cuál cuando hay más de uno.
/// </summary>
public static class AperturaManualUi
{
    private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    /// <summary>
    /// Tras un acceso forzado, abre el dispositivo del resultado original, si hay relés.
    /// </summary>
    public static void AbrirTrasForzar(IWin32Window owner, ResultadoAcceso? original)
    {
        // This returns silently when there are no relays, unlike Abrir, which would show a
        // warning.
        if (GestorAcceso.PuntosConRele().Count == 0) return;
        // A null result or device leaves no preferred name, so the single point or the picker
        // decides.
        Abrir(owner, original?.Dispositivo);
    }

    /// <summary>
    /// Abre el acceso que nombre «preferido»; si no, el único que haya o el que se elija. Si no
    /// hay ningún relé, lo avisa.
    /// </summary>
    public static void Abrir(IWin32Window owner, string? preferido = null)
    {
        List<PuntoAcceso> puntos = GestorAcceso.PuntosConRele();
        if (puntos.Count == 0)
        {
            // An owner that is not a Control falls back to the main window as the parent of the
            // notice.
            Avisos.Aviso((owner as Control) ?? FormBase.VentanaPrincipal,
                T("Apertura_SinRele", "No hay ningún relé configurado (Opciones › Control de accesos › Lectores y relés)."));
            return;
        }

        // The name match ignores case and is skipped when preferido is null or empty. Example:
        // preferido "puerta" matches a point named "Puerta". With no match and two points, the
        // picker opens.
        PuntoAcceso? punto = puntos.FirstOrDefault(p => !string.IsNullOrEmpty(preferido)
            && string.Equals(p.nombre, preferido, StringComparison.OrdinalIgnoreCase))
            ?? (puntos.Count == 1 ? puntos[0] : Elegir(owner, puntos));
        // Null means the picker was cancelled, so nothing is opened or shown.
        if (punto == null) return;

        GestorAcceso.Abrir(punto);
        Avisos.Info((owner as Control) ?? FormBase.VentanaPrincipal,
            string.Format(T("Apertura_Abierto", "Abriendo «{0}»."), punto.nombre));
    }

    private static PuntoAcceso? Elegir(IWin32Window owner, List<PuntoAcceso> puntos)
    {
        using Form f = new()
        {
            Text = T("Apertura_Titulo", "Abrir puerta o torno"),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(340, 210),
        };
        UiKit.Etiqueta(f, T("Apertura_Cual", "¿Cuál se abre?"), 14, 12);
        ListBox lb = UiKit.Poner(f, new ListBox { IntegralHeight = false }, 14, 40, 312);
        lb.Height = 118;
        foreach (PuntoAcceso p in puntos) lb.Items.Add(p.nombre);
        // The first point is preselected, so Enter opens it without a click.
        lb.SelectedIndex = 0;

        Button ok = UiKit.Poner(f, new Button { Text = T("Apertura_Abrir", "Abrir") }, 150, 170, 84);
        Button cancelar = UiKit.Poner(f, new Button { Text = T("Texto_Cancelar", "Cancelar"), DialogResult = DialogResult.Cancel }, 242, 170, 84);
        ok.DialogResult = DialogResult.OK;
        f.AcceptButton = ok;
        f.CancelButton = cancelar;
        // Doble clic en la lista equivale a pulsar «Abrir».
        lb.DoubleClick += (_, _) => f.DialogResult = DialogResult.OK;

        // List indices match puntos because the items were added in the same order. Cancel,
        // closing the dialog or having no selection gives null.
        return f.ShowDialog(owner) == DialogResult.OK && lb.SelectedIndex >= 0 ? puntos[lb.SelectedIndex] : null;
    }
}

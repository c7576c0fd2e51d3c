/*
 * Shows every member's session passes through an embedded ucBonos view, with a toolbar that opens
 * the pass-type catalogue window or closes this one.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Services;
using Zalvolin.Views;

namespace Zalvolin;

/// <summary>
/// Exploración de los bonos de sesiones de todos los socios.
/// </summary>
public class frmBonos : FormBase
{
    private readonly ucBonos _uc = new();

    public frmBonos()
    {
        Text = "Bonos de sesiones";
        ClientSize = new Size(1040, 620);

        var bar = UiKit.BarraHerramientas();
        UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.TicketAlt, "Tipos de bono",
            (_, _) => AbrirVentana<frmTiposBono>(), 140);
        UiKit.BotonBarra(bar, FontAwesome.Sharp.IconChar.TimesCircle, "Cerrar", (_, _) => Close(), 90);

        Controls.Add(_uc);
        Controls.Add(bar);

        // Loads the view once at construction, and nothing in this form reloads it afterwards.
        _uc.Cargar(null, porCliente: false);
    }
}

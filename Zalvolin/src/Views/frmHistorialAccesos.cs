/*
 * Shows the access history in a ucAsistenciasCliente control, filtered by a client combo box. The
 * combo is filled with an "all clients" entry carrying null, then every client ordered by surname
 * and name. It can preselect a given client id before the first load. Every later change of
 * selection calls Recargar, which passes the selected id, or null for all clients, to the history
 * control.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;

namespace Zalvolin.Views
{
    public class frmHistorialAccesos : FormBase
    {
        private readonly ComboBox cmbCliente;
        public frmHistorialAccesos()
            : this(null)
        {
        }

        private readonly ucAsistenciasCliente historial = new ucAsistenciasCliente();
        public frmHistorialAccesos(int? clienteId)
        {
            Text = "Histórico de accesos";
            ClientSize = new Size(900, 600);

            var barra = UiKit.BarraHerramientas();
            UiKit.BotonBarra(barra, FontAwesome.Sharp.IconChar.Times, "Cerrar", (s, e) => Close(), 85);

            var filtros = new Panel { Dock = DockStyle.Top, Height = 36 };
            UiKit.Etiqueta(filtros, "Cliente", 6, 6);
            cmbCliente = UiKit.Poner(filtros, new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.ListItems
            }, 60, 6, 340);
            cmbCliente.Items.Add(new UiKit.Item<int?>("(todos los clientes)", null));
            foreach (var c in ClienteRepository.GetAll().OrderBy(c => c.Apellidos).ThenBy(c => c.Nombre))
                cmbCliente.Items.Add(new UiKit.Item<int?>((c.Apellidos + ", " + c.Nombre).Trim(' ', ','), c.Id));
            cmbCliente.SelectedIndex = 0;
            if (clienteId.HasValue)
            {
                var it = cmbCliente.Items.OfType<UiKit.Item<int?>>().FirstOrDefault(i => i.Valor == clienteId);
                // If the id is not in the list, the combo stays on all clients.
                if (it != null) cmbCliente.SelectedItem = it;
            }
            // The handler is attached after the initial selection, so preselecting does not
            // trigger a load; the Recargar call at the end performs the single initial load.
            cmbCliente.SelectedIndexChanged += (s, e) => Recargar();
            Controls.Add(historial);
            // Top-docked controls added later are placed above those added earlier, so the toolbar
            // ends up above the filter panel.
            Controls.Add(filtros);
            Controls.Add(barra);
            Recargar();
        }

        private void Recargar()
        {
            historial.Cargar((cmbCliente.SelectedItem as UiKit.Item<int?>)?.Valor);
        }
    }
}

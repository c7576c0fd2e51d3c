/*
 * Modal search for a client. The list is read once from ClienteRepository (only active clients when
 * asked) and narrowed in memory by BusquedaClientes as the user types: any word of the name,
 * surnames, NIF, code, phones or e-mail, in any order and without accents. Enter, a double click or
 * Aceptar return the client of the current row; Escape or Cancelar return null. Arrow keys in the
 * search box move through the list, so the mouse is never needed.
 */
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;

namespace Zalvolin.Views;

/// <summary>Buscador de clientes: elige uno escribiendo cualquier dato suyo.</summary>
public static class BuscadorClientes
{
    /// <summary>Filas que se enseñan como mucho; para afinar, se sigue escribiendo.</summary>
    private const int MaxFilas = 300;

    private static string T(string clave, string defecto) => IdiomaManager.GetTexto(clave, defecto);

    /// <summary>Lo que se ve de cada cliente en la lista.</summary>
    private sealed class Fila
    {
        public Fila(Cliente c) => Cliente = c;
        public Cliente Cliente { get; }
        public string? Codigo => Cliente.Codigo;
        public string Nombre => BusquedaClientes.Nombre(Cliente);
        public string? Nif => Cliente.Nif;
        public string? Telefono1 => Cliente.Telefono1;
        public string? Email => Cliente.Email;
        public string Estado => Cliente.Activo ? "" : T("Buscador_Baja", "De baja");
    }

    /// <summary>
    /// Abre el buscador y devuelve el cliente elegido, o null si se cancela.
    /// <paramref name="soloActivos"/> deja fuera a los clientes de baja.
    /// </summary>
    public static Cliente? Elegir(IWin32Window? owner, string? titulo = null, bool soloActivos = false)
    {
        List<Cliente> clientes;
        try
        {
            clientes = ClienteRepository.GetAll();
            if (soloActivos) clientes = clientes.Where(c => c.Activo).ToList();
        }
        catch (Exception ex)
        {
            UiKit.Error(owner!, ex);
            return null;
        }

        using var f = new Form
        {
            Text = string.IsNullOrWhiteSpace(titulo) ? T("Buscador_Titulo", "Buscar cliente") : titulo,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(760, 460),
            MinimumSize = new Size(480, 300),
            Font = FormBase.FuenteAplicacion ?? SystemFonts.MessageBoxFont
        };

        var filtros = UiKit.PanelFiltros(DockStyle.Top);
        UiKit.Fila(filtros, new Label { Text = T("Buscador_Buscar", "Buscar") }, 0);
        var txt = UiKit.Fila(filtros, new TextBox(), 320);
        var lblCuenta = UiKit.Fila(filtros, new Label { ForeColor = Color.DimGray }, 0);

        var dg = UiKit.Rejilla(true);
        dg.Columns.AddRange(
            UiKit.Col(nameof(Fila.Codigo), T("Buscador_ColCodigo", "Código"), 70),
            UiKit.Col(nameof(Fila.Nombre), T("Buscador_ColNombre", "Apellidos, nombre"), 240, rellenar: true),
            UiKit.Col(nameof(Fila.Nif), "NIF", 95),
            UiKit.Col(nameof(Fila.Telefono1), T("Buscador_ColTelefono", "Teléfono"), 100),
            UiKit.Col(nameof(Fila.Email), "Email", 170));
        if (!soloActivos) dg.Columns.Add(UiKit.Col(nameof(Fila.Estado), T("Buscador_ColEstado", "Estado"), 70));
        // Clients on leave are greyed out.
        dg.RowPrePaint += (_, e) =>
        {
            if (e.RowIndex >= 0 && dg.Rows[e.RowIndex].DataBoundItem is Fila { Cliente.Activo: false })
                dg.Rows[e.RowIndex].DefaultCellStyle.ForeColor = Color.Gray;
        };

        var botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(6) };
        var btnCancelar = new Button { Text = T("Texto_Cancelar", "Cancelar"), DialogResult = DialogResult.Cancel, AutoSize = true };
        var btnAceptar = new Button { Text = T("Texto_Aceptar", "Aceptar"), AutoSize = true };
        botones.Controls.Add(btnCancelar);
        botones.Controls.Add(btnAceptar);
        f.CancelButton = btnCancelar;

        Cliente? elegido = null;
        void Aceptar()
        {
            if (dg.CurrentRow?.DataBoundItem is not Fila fila) return;
            elegido = fila.Cliente;
            f.DialogResult = DialogResult.OK;
        }
        void Filtrar()
        {
            var hallados = BusquedaClientes.Filtrar(clientes, txt.Text, MaxFilas + 1);
            dg.DataSource = hallados.Take(MaxFilas).Select(c => new Fila(c)).ToList();
            lblCuenta.Text = hallados.Count > MaxFilas
                ? string.Format(T("Buscador_Muchos", "Más de {0}: siga escribiendo para afinar."), MaxFilas)
                : string.Format(T("Buscador_Cuenta", "{0} cliente(s)"), hallados.Count);
            btnAceptar.Enabled = hallados.Count > 0;
        }

        btnAceptar.Click += (_, _) => Aceptar();
        dg.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Aceptar(); };
        txt.TextChanged += (_, _) => Filtrar();
        // The arrows in the search box move through the list; Enter accepts.
        txt.KeyDown += (_, e) =>
        {
            if ((e.KeyCode != Keys.Down && e.KeyCode != Keys.Up) || dg.Rows.Count == 0) return;
            int i = Math.Max(0, Math.Min(dg.Rows.Count - 1, (dg.CurrentRow?.Index ?? -1) + (e.KeyCode == Keys.Down ? 1 : -1)));
            dg.CurrentCell = dg.Rows[i].Cells[nameof(Fila.Nombre)];
            e.Handled = e.SuppressKeyPress = true;
        };
        f.AcceptButton = btnAceptar;
        f.Shown += (_, _) => txt.Focus();

        f.Controls.Add(dg);
        f.Controls.Add(filtros);
        f.Controls.Add(botones);
        Filtrar();

        return f.ShowDialog(owner) == DialogResult.OK ? elegido : null;
    }
}

/*
 * One-line client picker for forms such as the invoice editor and the till: a read-only box with
 * «Apellidos, Nombre · NIF» (or TextoSinCliente when there is none), a button that opens
 * BuscadorClientes and a button that clears the choice. Enter or a double click in the box also
 * open the search. ClienteId is the chosen client. MostrarFijo shows a name kept elsewhere (the
 * data printed on an issued invoice) without reading the client again. SoloLectura leaves the box
 * showing the client but disables changing it.
 */
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;

namespace Zalvolin.Views;

/// <summary>Selector de cliente: muestra el elegido y abre el buscador para cambiarlo.</summary>
public class SelectorCliente : UserControl
{
    private readonly TextBox txt;
    private readonly Button btnBuscar, btnQuitar;
    private string _textoSinCliente = "(sin cliente)";
    private bool _soloLectura;

    /// <summary>Título de la ventana del buscador.</summary>
    public string? TituloBuscador { get; set; }

    /// <summary>Lo que se ve cuando no hay cliente.</summary>
    public string TextoSinCliente
    {
        get => _textoSinCliente;
        set { _textoSinCliente = value ?? ""; if (ClienteId == null) Pintar(null); }
    }

    /// <summary>El buscador deja fuera a los clientes de baja.</summary>
    public bool SoloActivos { get; set; }

    /// <summary>El cliente elegido; null si no hay.</summary>
    public int? ClienteId { get; private set; }

    /// <summary>Se ve el cliente, pero no se puede cambiar.</summary>
    public bool SoloLectura
    {
        get => _soloLectura;
        set { _soloLectura = value; btnBuscar.Enabled = btnQuitar.Enabled = !value; }
    }

    public SelectorCliente()
    {
        txt = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = SystemColors.Window, TabStop = true };
        btnBuscar = new Button { Text = "…", Dock = DockStyle.Right, Width = 30, TabStop = false };
        btnQuitar = new Button { Text = "✕", Dock = DockStyle.Right, Width = 30, TabStop = false };
        var ayuda = new ToolTip();
        ayuda.SetToolTip(btnBuscar, Infrastructure.IdiomaManager.GetTexto("Selector_Buscar", "Buscar cliente"));
        ayuda.SetToolTip(btnQuitar, Infrastructure.IdiomaManager.GetTexto("Selector_Quitar", "Sin cliente"));
        Disposed += (_, _) => ayuda.Dispose();

        btnBuscar.Click += (_, _) => Buscar();
        btnQuitar.Click += (_, _) => { if (!SoloLectura) Establecer((Cliente?)null, false); };
        txt.DoubleClick += (_, _) => Buscar();
        txt.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter && e.KeyCode != Keys.F4) return;
            e.SuppressKeyPress = e.Handled = true;
            Buscar();
        };

        // Fill is added first so the buttons dock to the right before it takes the rest.
        Controls.Add(txt);
        Controls.Add(btnBuscar);
        Controls.Add(btnQuitar);
        Height = txt.PreferredHeight;
        Pintar(null);
    }

    /// <summary>Con la letra cambia el alto de la caja, y el del control con ella.</summary>
    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        Height = txt.PreferredHeight;
    }

    /// <summary>Abre el buscador; si se elige un cliente, pasa a ser el del selector.</summary>
    public void Buscar()
    {
        if (SoloLectura) return;
        var c = BuscadorClientes.Elegir(FindForm(), TituloBuscador, SoloActivos);
        if (c != null) Establecer(c, false);
    }

    /// <summary>Pone el cliente con ese id (leído de la base de datos) o ninguno.</summary>
    public void Establecer(int? clienteId)
    {
        if (clienteId == null) { Establecer((Cliente?)null, false); return; }
        var c = ClienteRepository.GetById(clienteId.Value);
        if (c != null) { Establecer(c, false); return; }
        // A client that no longer exists keeps its id, so saving does not drop it unnoticed.
        ClienteId = clienteId;
        Pintar("nº " + clienteId);
    }

    /// <summary>
    /// Pone ese cliente (o ninguno). Con <paramref name="recargar"/> se vuelve a leer de la base
    /// de datos; si no, se muestra tal como llega (p. ej. recién elegido en el buscador).
    /// </summary>
    public void Establecer(Cliente? cliente, bool recargar)
    {
        if (cliente != null && recargar) cliente = ClienteRepository.GetById(cliente.Id) ?? cliente;
        ClienteId = cliente?.Id;
        Pintar(cliente == null ? null : BusquedaClientes.NombreConNif(cliente));
    }

    /// <summary>Muestra el nombre y el NIF guardados, sin leer el cliente.</summary>
    public void MostrarFijo(int? clienteId, string? nombre, string? nif)
    {
        ClienteId = clienteId;
        var texto = BusquedaClientes.NombreConNif(nombre, nif);
        Pintar(texto.Length == 0 && clienteId == null ? null : texto);
    }

    private void Pintar(string? texto)
    {
        txt.Text = texto ?? TextoSinCliente;
        txt.ForeColor = texto == null ? SystemColors.GrayText : SystemColors.WindowText;
    }
}

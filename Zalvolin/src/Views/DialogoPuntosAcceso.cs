/*
 * Edits a device's access points on copies of the ones received, so the caller's objects stay
 * untouched; the caller reads Puntos after OK. Each point is wrapped in a FilaPunto row inside a
 * BindingList bound to the grid. Adding and editing open DialogoPunto, and their results replace
 * whole rows. Removing asks for confirmation first. Aceptar validates the whole list and closes
 * with OK only when PuntosAcceso.Validar returns null.
 */
using System.ComponentModel;
using Zalvolin.Infrastructure;
using Zalvolin.Services;

namespace Zalvolin.Views;

/// <summary>
/// Puntos de acceso del equipo: lista de lo guardado, con altas, ediciones y
/// bajas sin salir de ella. Se aceptan o se cancelan de una vez.
/// </summary>
public class DialogoPuntosAcceso : Form
{
    private static string T(string clave, string defecto) =>
        IdiomaManager.GetTexto(clave, defecto);

    /// <summary>
    /// Builds a new list from the current rows on every read. Validation uses it, and so does the
    /// caller after OK.
    /// </summary>
    public List<PuntoAcceso> Puntos => _filas.Select(f => f.Punto).ToList();

    // Se edita sobre copias de los puntos recibidos.
    private readonly BindingList<FilaPunto> _filas;
    private readonly DataGridView _grid;

    public DialogoPuntosAcceso(IEnumerable<PuntoAcceso> puntos)
    {
        Text = T("Puntos_Titulo", "Lectores y relés de este equipo");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(700, 380);

        // A null argument gives an empty list, so the dialog opens without rows.
        _filas = new BindingList<FilaPunto>(
            (puntos ?? Enumerable.Empty<PuntoAcceso>()).Select(p => new FilaPunto(Copiar(p))).ToList());

        UiKit.Etiqueta(this,
            T("Puntos_Info", "Cada punto une un lector de tarjetas con lo que hace: registrar el acceso y abrir un relé (torno, puerta) o abrir la ficha de recepción. Sin puntos, cualquier lector registra accesos sin abrir nada."),
            14, 12).MaximumSize = new Size(672, 0);

        _grid = UiKit.Rejilla(soloLectura: true);
        // Docking is turned off so that the fixed Location and Size below take effect.
        _grid.Dock = DockStyle.None;
        _grid.Location = new Point(14, 62);
        _grid.Size = new Size(672, 230);
        _grid.Columns.Add(UiKit.Col(nameof(FilaPunto.Nombre), T("Puntos_ColNombre", "Punto"), 150, null, false));
        _grid.Columns.Add(UiKit.Col(nameof(FilaPunto.LectorTexto), T("Puntos_ColLector", "Lector"), 150, null, false));
        _grid.Columns.Add(UiKit.Col(nameof(FilaPunto.FuncionTexto), T("Puntos_ColFuncion", "Función"), 110, null, false));
        _grid.Columns.Add(UiKit.Col(nameof(FilaPunto.ReleTexto), T("Puntos_ColRele", "Relé"), 150, null, false, rellenar: true));
        _grid.DataSource = _filas;
        // RowIndex -1 is the header row, so double-clicking a header does nothing.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Editar(); };
        Controls.Add(_grid);

        var btnAnadir = UiKit.Poner(this, new Button { Text = T("Puntos_Anadir", "Añadir…") }, 14, 300, 100);
        var btnEditar = UiKit.Poner(this, new Button { Text = T("Puntos_Editar", "Editar…") }, 120, 300, 100);
        var btnQuitar = UiKit.Poner(this, new Button { Text = T("Puntos_Quitar", "Quitar") }, 226, 300, 100);
        btnAnadir.Click += (_, _) => Anadir();
        btnEditar.Click += (_, _) => Editar();
        btnQuitar.Click += (_, _) =>
        {
            // Acts only when a bound row is current. Removing it from the BindingList updates the
            // grid on its own.
            if (_grid.CurrentRow?.DataBoundItem is FilaPunto f
                && UiKit.Confirmar(this, string.Format(T("Puntos_ConfirmarQuitar", "¿Quitar el punto «{0}»?"), f.Nombre)))
                _filas.Remove(f);
        };

        // This button has no DialogResult, so clicking it or pressing Enter runs the validation
        // first. Setting DialogResult to OK afterwards is what closes the modal form.
        var aceptar = UiKit.Poner(this, new Button { Text = T("Texto_Aceptar", "Aceptar") }, 500, 340, 90);
        var cancelar = UiKit.Poner(this, new Button { Text = T("Texto_Cancelar", "Cancelar"), DialogResult = DialogResult.Cancel }, 596, 340, 90);
        CancelButton = cancelar;
        AcceptButton = aceptar;

        aceptar.Click += (_, _) =>
        {
            string incoherente = PuntosAcceso.Validar(Puntos);
            if (incoherente != null)
            {
                UiKit.Error(this, new ReglaNegocioException(incoherente));
                return;
            }
            DialogResult = DialogResult.OK;
        };
    }

    private static PuntoAcceso Copiar(PuntoAcceso p) => new()
    {
        nombre = p.nombre,
        lector = p.lector,
        funcion = p.funcion,
        rele_serie = p.rele_serie,
        rele_canal = p.rele_canal,
        rele_ms = p.rele_ms,
    };

    private void Anadir()
    {
        // The default name uses the row count: with 2 rows, the new point is named "Punto 3".
        var punto = new PuntoAcceso { nombre = "Punto " + (_filas.Count + 1) };
        using var dlg = new DialogoPunto(punto);
        if (dlg.ShowDialog(this) == DialogResult.OK)
            _filas.Add(new FilaPunto(dlg.Punto));
    }

    private void Editar()
    {
        if (_grid.CurrentRow?.DataBoundItem is not FilaPunto actual)
            return;

        // DialogoPunto works on a copy, so cancelling leaves the row's point unchanged.
        using var dlg = new DialogoPunto(Copiar(actual.Punto));
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            // IndexOf matches by reference. The row is replaced at the same position so that the
            // grid refreshes it.
            int i = _filas.IndexOf(actual);
            _filas[i] = new FilaPunto(dlg.Punto);
        }
    }

    // BindingList no sabe avisar de cambios dentro de un elemento: el grid lee las
    // propiedades calculadas y no se entera si cambia el relé, así que el punto se
    // sustituye entero por una fila nueva en lugar de tocarlo.
    private sealed class FilaPunto
    {
        public FilaPunto(PuntoAcceso p) => Punto = p;

        public PuntoAcceso Punto { get; }

        public string Nombre => Punto.nombre;

        public string LectorTexto =>
            string.IsNullOrWhiteSpace(Punto.lector) ? T("Puntos_Cualquiera", "(cualquiera)") : Punto.lector;

        /// <summary>
        /// Only a normalized value of "recepcion" shows as Recepción. Every other value shows as
        /// Acceso.
        /// </summary>
        public string FuncionTexto =>
            PuntosAcceso.NormalizarFuncion(Punto.funcion) == PuntosAcceso.FuncionRecepcion
                ? T("Puntos_Recepcion", "Recepción")
                : T("Puntos_Acceso", "Acceso");

        /// <summary>
        /// A channel of zero or less means no relay. For example, serial "A1", channel 2 and 500 ms
        /// show as "A1 · relé 2 · 500 ms". Without a serial, the text starts at "relé".
        /// </summary>
        public string ReleTexto => Punto.rele_canal <= 0
            ? T("Puntos_SinRele", "(ninguno)")
            : $"{(string.IsNullOrEmpty(Punto.rele_serie) ? "" : Punto.rele_serie + " · ")}{T("Puntos_Rele", "relé")} {Punto.rele_canal} · {Punto.rele_ms} ms";
    }
}

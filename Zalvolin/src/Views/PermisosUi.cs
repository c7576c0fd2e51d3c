/*
 * Maps forms to permission keys and turns permission checks into visible outcomes. Before opening
 * a window the outcome is a warning and false; on a form it is a disabled control with a tooltip.
 * PuedeAbrir goes through PermisoPara and Exigir. The Aplicar overloads disable a control or menu
 * item in place and return whether the user may use it. Tooltips are cached per control, so
 * repeated calls reuse one instance.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Services;
using System.Runtime.CompilerServices;

namespace Zalvolin.Views;

/// <summary>
/// Lo que el menú se pregunta antes de abrir una ventana y cada ventana al arrancar. No abre ninguna: el filtro vive aquí y
/// el que llama lo mira. Las ventanas que no figuran no tienen permiso acotado y todo el que entra las usa.
/// </summary>
public static class PermisosUi
{
	/// <summary>Ventana → su permiso, recogido en un sitio.</summary>
	private static readonly Dictionary<Type, string> PermisoDeVentana = new()
	{
		{ typeof(frmGestionClientes), "clientes.ver" },
		{ typeof(frmGestionActividades), "actividades.gestionar" },
		{ typeof(frmProfesores), "actividades.gestionar" },
		{ typeof(frmGestionFacturas), "facturas.ver" },
		{ typeof(frmProductos), "productos.gestionar" },
		{ typeof(frmVentaDirecta), "caja.usar" },
		{ typeof(frmReservas), "citas.gestionar" },
		{ typeof(frmControlAccesos), "asistencia.usar" },
		{ typeof(frmBonos), "bonos.gestionar" },
		{ typeof(frmResumenEconomico), "economia.ver" },
		{ typeof(frmGastos), "economia.ver" },
		{ typeof(frmInformes), "informes.ver" },
		{ typeof(frmEnvioLote), "comunicaciones.lote" },
		{ typeof(frmMoodle), "moodle.usar" },
		{ typeof(frmConfiguracion), "opciones.basicas" },
		{ typeof(frmProteccionDatos), "rgpd.gestionar" },
		{ typeof(frmUsuarios), "usuarios.gestionar" },
	};

	/// <summary>
	/// Read on each access, so it follows the current language.
	/// </summary>
	public static string TextoSinPermiso => IdiomaManager.GetTexto("Permisos_SinPermiso", "Sin permiso");

	/// <summary>Permiso que necesita abrir esa ventana, o null si no tiene ninguno.</summary>
	public static string? PermisoPara(Type ventana) => PermisoDeVentana.TryGetValue(ventana, out var permiso) ? permiso : null;

	/// <summary>Si la ventana tiene permiso acotado, lo exige (y avisa si falta).</summary>
	public static bool PuedeAbrir(Control? origen, Type ventana)
	{
		// Lookup is by exact type, so a subclass of a listed form has no restriction unless it is
		// listed itself.
		string? permiso = PermisoPara(ventana);
		return permiso is null || Exigir(origen, permiso);
	}

	/// <summary>Avisa y devuelve false si no se puede.</summary>
	public static bool Exigir(Control? origen, string permiso)
	{
		if (PermisosService.Puede(permiso))
			return true;
		// The warning names the permission using its definition's Nombre, lower-cased and followed
		// by a full stop.
		Avisos.Aviso(origen, TextoSinPermiso + ": " + PermisosService.Definicion(permiso).Nombre.ToLowerInvariant() + ".");
		return false;
	}

	/// <summary>
	/// Deshabilita el control si no hay permiso, conservando su texto y su posición; el aviso sale al pasar el ratón por
	/// encima.
	/// </summary>
	public static bool Aplicar(Control? control, string permiso)
	{
		// A null control counts as allowed, so callers can pass optional controls without checking
		// them first.
		if (control is null || PermisosService.Puede(permiso))
			return true;
		control.Enabled = false;
		// A disabled control receives no mouse events, so pointer movement over it reaches the
		// parent; that is why the parent also tracks the mouse below.
		Ayuda(control).SetToolTip(control, TextoSinPermiso);

		// El aviso lo muestra también el contenedor cuando el ratón pasa por encima del control.
		var padre = control.Parent;
		if (padre is not null)
		{
			var tip = Ayuda(padre);
			padre.MouseMove += (_, e) =>
			{
				// Shows the tip for 1.5 seconds, offset 12 and 16 pixels from the pointer, only
				// while the pointer is over this control.
				if (padre.GetChildAtPoint(e.Location) == control)
					tip.Show(TextoSinPermiso, padre, e.X + 12, e.Y + 16, 1500);
			};
			padre.MouseLeave += (_, __) => tip.Hide(padre);
		}
		return false;
	}

	/// <summary>Lo mismo para un elemento de menú o de barra: lo que no se puede no se ofrece.</summary>
	public static bool Aplicar(ToolStripItem? item, string permiso)
	{
		if (item is null || PermisosService.Puede(permiso))
			return true;
		item.Enabled = false;
		item.ToolTipText = TextoSinPermiso;
		return false;
	}

	/// <summary>
	/// ConditionalWeakTable ties each ToolTip to its control without keeping the control alive, and
	/// the same ToolTip is returned on later calls.
	/// </summary>
	private static readonly ConditionalWeakTable<Control, ToolTip> Tips = new();
	private static ToolTip Ayuda(Control c) => Tips.GetValue(c, _ => new ToolTip { ShowAlways = true });
}

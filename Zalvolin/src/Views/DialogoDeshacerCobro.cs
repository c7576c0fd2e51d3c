/*
 * Modal dialog that lists the invoice's payments that can be undone and lets the user pick one
 * permitted payment, with an optional reason. After a confirmation it asks FacturacionService to
 * undo that payment. It returns true only when that service call succeeded. A load failure, an
 * empty list, a cancel or an error while undoing all return false. Each list item carries its
 * PagoDeshacible in Tag, which the selection logic and the click handler read back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Services;

namespace Zalvolin.Views;

/// <summary>
/// Deshace un cobro mal apuntado en una factura: que no se anule la factura porque se cobró dos veces, ni que se abone
/// porque una devolución se grabó como cobro. Lo que se quita es el pago; la factura no se toca y su total no se mueve,
/// solo cambia lo cobrado.
/// </summary>
public static class DialogoDeshacerCobro
{
	public static bool Mostrar(IWin32Window owner, Factura factura, FacturacionService svc)
	{
		List<PagoDeshacible> pagos;
		try
		{
			// A loading failure is shown and ends the call before any window is built.
			pagos = svc.PagosDeshacibles(factura.Id);
		}
		catch (Exception ex)
		{
			UiKit.Error(owner, ex);
			return false;
		}
		if (pagos.Count == 0)
		{
			MessageBox.Show(owner,
				$"La factura {factura.NumeroMostrar} no tiene cobros que deshacer.", "Deshacer cobro");
			return false;
		}

		// Disposed by using when Mostrar returns, after ShowDialog has closed.
		using var f = new Form
		{
			Text = IdiomaManager.GetTexto("Menu_DeshacerCobro", "Deshacer cobro…").TrimEnd('…'),
			FormBorderStyle = FormBorderStyle.FixedDialog,
			MinimizeBox = false,
			MaximizeBox = false,
			StartPosition = FormStartPosition.CenterParent,
			ClientSize = new Size(640, 330),
		};

		// Total and Pendiente are formatted as currency in the current culture.
		UiKit.Etiqueta(f, $"Factura {factura.NumeroMostrar} · {factura.ClienteNombre} · Total {factura.Total:C2} · Pendiente {factura.Pendiente:C2}", 12, 8);
		UiKit.Etiqueta(f, "Elija el pago que quiere quitar. La factura no se modifica: solo cambia lo cobrado.", 12, 30);

		var lista = UiKit.Poner(f, new ListView
		{
			View = View.Details,
			FullRowSelect = true,
			GridLines = true,
			MultiSelect = false,
			HideSelection = false,
		}, 12, 56, 616);
		lista.Height = 170;
		lista.Columns.Add("Fecha", 80);
		lista.Columns.Add("Tipo", 80);
		lista.Columns.Add("Importe", 80, HorizontalAlignment.Right);
		lista.Columns.Add("Método", 95);
		lista.Columns.Add("Referencia", 100);
		lista.Columns.Add("Estado", 170);

		// Payments that cannot be undone are still listed, greyed, with their Motivo in the Estado
		// column, so the user sees why.
		foreach (var d in pagos)
		{
			var elemento = new ListViewItem(new[]
			{
				d.Pago.Fecha.ToString("d"),
				d.Pago.Tipo == TipoPago.Cobro ? "Cobro" : "Devolución",
				d.Pago.Importe.ToString("N2"),
				UiKit.Texto(d.Pago.Metodo),
				d.Pago.Referencia ?? "",
				d.Permitido ? "Se puede deshacer" : d.Motivo,
			})
			{ Tag = d };
			if (!d.Permitido)
				elemento.ForeColor = Color.Gray;
			lista.Items.Add(elemento);
		}

		// Se propone el primer cobro que se pueda deshacer; si no hay ninguno, el primer pago que se pueda deshacer.
		var propuesto = lista.Items.Cast<ListViewItem>().FirstOrDefault(i => ((PagoDeshacible)i.Tag!).Permitido
			&& ((PagoDeshacible)i.Tag!).Pago.Tipo == TipoPago.Cobro)
			?? lista.Items.Cast<ListViewItem>().FirstOrDefault(i => ((PagoDeshacible)i.Tag!).Permitido);
		if (propuesto is not null)
		{
			propuesto.Selected = true;
			propuesto.EnsureVisible();
		}

		UiKit.Etiqueta(f, "Motivo (opcional, queda anotado en la factura)", 12, 238);
		var txtMotivo = UiKit.Poner(f, new TextBox(), 12, 262, 616);
		var ok = UiKit.Poner(f, new Button { Text = "Deshacer cobro" }, 408, 294, 120);
		var cancelar = UiKit.Poner(f, new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel }, 534, 294, 94);
		f.CancelButton = cancelar;

		PagoDeshacible? Elegido() => lista.SelectedItems.Count > 0
			? (PagoDeshacible)lista.SelectedItems[0].Tag!
			: null;

		void Actualizar()
		{
			var elegido = Elegido();
			ok.Enabled = elegido is not null && elegido.Permitido;
		}

		// The initial state follows the proposed item. After that, Actualizar enables the button
		// only for a selected, permitted payment; selecting a grey row, for example, disables it.
		ok.Enabled = propuesto is not null;
		lista.SelectedIndexChanged += (_, _) => Actualizar();

		bool hecho = false;
		ok.Click += (_, _) =>
		{
			var elegido = Elegido();
			// Checked again here, so a click never acts on an empty selection or a refused
			// payment.
			if (elegido is null || !elegido.Permitido)
				return;

			string tipo = elegido.Pago.Tipo == TipoPago.Cobro ? "el cobro" : "la devolución";
			// The wording flips with the type: undoing a cobro makes the amount pending again, and
			// undoing a devolución makes it collected again.
			if (!UiKit.Confirmar(f, $"¿Deshacer {tipo} de {elegido.Pago.Importe:C2} del {elegido.Pago.Fecha:d} ({UiKit.Texto(elegido.Pago.Metodo)})?\n" +
				$"La factura {factura.NumeroMostrar} volverá a tener ese importe {(elegido.Pago.Tipo == TipoPago.Cobro ? "pendiente" : "cobrado")}."))
				return;

			try
			{
				svc.DeshacerCobro(elegido.Pago.Id, txtMotivo.Text);
				hecho = true;
				// Setting DialogResult closes the modal form. On an error the form stays open, so
				// the user can retry or cancel.
				f.DialogResult = DialogResult.OK;
			}
			catch (Exception ex)
			{
				UiKit.Error(f, ex);
			}
		};

		f.ShowDialog(owner);
		// The return value comes from hecho, not from ShowDialog's result, so only a completed
		// DeshacerCobro counts.
		return hecho;
	}
}

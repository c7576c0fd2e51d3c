/*
 * Handles adding an enrolment from the client's enrolments tab: the button handler checks the
 * permission, a saved client and a chosen activity, builds an AltaMatricula from the form controls
 * and hands it to MatricularAlumno. MatricularAlumno has MatriculasService record the enrolment,
 * passing the configured duplicate-enrolment flag. It then generates fees for the returned
 * enrolment id, refreshes the client's status, syncs Moodle and switches to the active-enrolments
 * tab. The closing message combines success, client reactivation and the fee summary, and is shown
 * as a warning when _resumenCuotasEsError is set.
 */
using System;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Models;
using Zalvolin.Repositories;
using Zalvolin.Services;
using Zalvolin.Views;

namespace Zalvolin
{
    // Gestión de la pestaña de matrículas del cliente: alta de matrículas.
    public partial class frmCliente
    {
        private void btnMatriculaAnadir_Click(object sender, EventArgs e)
        {
            // Permiso: alta de matrículas/clases
            if (!PermisosUi.Exigir(this, "matriculas.gestionar")) return;
            // An Id of zero or less means the client has not been saved, so there is no key to
            // attach the enrolment to.
            if (clienteActual == null || clienteActual.Id <= 0)
            {
                MessageBox.Show(IdiomaManager.GetTexto("Cliente_SinSeleccionActualizar", "-Debe guardar el cliente antes de añadir una matrícula."),
                    IdiomaManager.GetTexto("Generico_Atencion", "-Atención"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (cmbMatriculaActividad.SelectedItem == null)
            {
                MessageBox.Show(IdiomaManager.GetTexto("Generico_CamposObligatorios", "-Debe seleccionar una actividad para matricular."),
                    IdiomaManager.GetTexto("Generico_Atencion", "-Atención"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var alta = new AltaMatricula
            {
                ClienteId = clienteActual.Id,
                ActividadId = ((ComboBoxItem)cmbMatriculaActividad.SelectedItem).Value,
                Precio = nudPrecioPactado.Value,
                DescuentoPct = nudMatriculaDescuento.Value,
                Desde = dtpMatriculaDesde.Value.Date,
                Hasta = dtpMatriculaHasta.Checked ? dtpMatriculaHasta.Value.Date : (DateTime?)null,
                Frecuencia = FrecuenciaSeleccionada
            };

            MatricularAlumno(alta);
        }

        private void MatricularAlumno(AltaMatricula alta)
        {
            ResultadoAltaMatricula resultado;
            try
            {
                // If the config or its matriculas_duplicadas value is missing, false is passed to
                // the service.
                bool duplicadasConfig = ConfigManager.Cargar().config?.matriculas_duplicadas ?? false;
                resultado = new MatriculasService().Matricular(alta, duplicadasConfig);
            }
            catch (Exception ex)
            {
                // A failed enrolment stops here, so no fees, refresh or sync run for it.
                UiKit.Error(this, ex);
                return;
            }

            // This runs outside the try block, so an exception thrown here is not routed to
            // UiKit.Error.
            string resumenCuotas = GenerarCuotasDeAlta(resultado.MatriculaId, alta.ClienteId);

            RefrescarEstadoCliente();
            SincronizarMoodle(); // Sincronización automática de Moodle
            tabMatriculasMatriculas.SelectedTab = tabMatriculasMatriculas.TabPages["tabMatriculasActivas"];

            string mensaje = IdiomaManager.GetTexto("Matricula_CreadaCorrectamente", "-Matrícula añadida correctamente.")
                + (resultado.ClienteReactivado ? " " + T("Matricula_ClienteActivo", "El cliente pasa a activo.") : "")
                + resumenCuotas;
            // Con problema de cuotas no es "un éxito": lo avisa destacado y se queda
            if (_resumenCuotasEsError)
            {
                // Returning here keeps the success notice from also appearing.
                MessageBox.Show(this, mensaje, "Info", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Avisos.Exito(this, mensaje);
        }

        /// <summary>
        /// Disposes the designer's components container only on explicit disposal, then lets the
        /// base form release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

/*
 * Builds the byte stream for a thermal-printer booking receipt from ESC/POS commands and sends it
 * raw to the configured printer. Generar only produces bytes, so the result can be previewed
 * without printing. Imprimir checks the printer configuration, loads the centre data and the
 * ticket logo, then passes Generar's output to ImpresoraTickets.
 */
using System;
using System.Globalization;
using Zalvolin.Infrastructure;
using Zalvolin.Models;

namespace Zalvolin.Services;

/// <summary>
/// Justificante en impresora de tickets de una reserva de clase o taller: cliente, actividad, horario,
/// aula y estado.
/// </summary>
public static class TicketCita
{
    /// <summary>Los bytes del ticket, listos para enviar (sirve para previsualizar sin imprimir).</summary>
    public static byte[] Generar(ReservaDetalle cita, DatosCentro centro, OpcionesTicket op,
                                  DateTime? momento = null, byte[] logotipo = null)
    {
        // Only the booking is required; a missing centre, logo or time is filled in or left out.
        if (cita == null) throw new ArgumentNullException(nameof(cita));
        // Missing centre data gives an empty header instead of an exception.
        centro = centro ?? new DatosCentro();

        // The command builder comes from the options, and Inicializar must come before any
        // content.
        var c = TicketEscPos.NuevosComandos(op);
        c.Inicializar();
        TicketEscPos.Logotipo(c, op, logotipo);
        TicketEscPos.Cabecera(c, centro);

        c.Separador();
        c.Alinear(AlineacionEscPos.Centro).Negrita(true).Linea("JUSTIFICANTE DE CITA").Negrita(false)
         .Linea("Reserva nº " + cita.Id.ToString(Es));
        c.Alinear(AlineacionEscPos.Izquierda);
        c.Separador();
        c.Negrita(true).Parrafo(cita.Actividad ?? "");
        c.Negrita(false);
        c.Parrafo("Cliente: " + cita.Cliente);
        c.Parrafo("Fecha: " + ImpresionCitas.FechaLarga(cita.Fecha));
        c.Parrafo("Hora: " + cita.Franja);
        // Teacher and room lines are left out when blank, so the ticket shortens.
        if (!string.IsNullOrWhiteSpace(cita.Profesor)) c.Parrafo("Profesor: " + cita.Profesor);
        if (!string.IsNullOrWhiteSpace(cita.Aula)) c.Parrafo("Aula: " + cita.Aula);
        // Bold is switched off again after the status so the footer prints in normal weight.
        c.Negrita(true).Parrafo("Estado: " + ReservasService.TextoEstado(cita.Estado)).Negrita(false);

        c.Separador();
        // A given momento replaces the current time in the "Emitido" line.
        c.Alinear(AlineacionEscPos.Centro)
         .Linea("Emitido " + (momento ?? DateTime.Now).ToString("dd/MM/yyyy HH:mm", Es))
         .Alinear(AlineacionEscPos.Izquierda);

        // Three lines of paper feed before the cut keep the last line clear of the cutter.
        return c.Avanzar(3).Cortar().Bytes();
    }

    /// <summary>Imprime el ticket; lanza <see cref="ReglaNegocioException"/> si no hay impresora configurada.</summary>
    public static void Imprimir(ReservaDetalle cita, OpcionesTicket op)
    {
        // Checked before anything is built, so an unconfigured printer never triggers a
        // configuration load.
        if (!TicketEscPos.Configurada(op))
            throw new ReglaNegocioException("No hay impresora de tickets configurada (Opciones › Impresora de tickets).");
        // The centre data is loaded from configuration on every print; the job name carries the
        // booking Id.
        ImpresoraTickets.EnviarRaw(op.impresora,
            Generar(cita, ConfigManager.Cargar()?.datosCentro, op, logotipo: LogotipoCentroService.ParaTicket(op)),
            "Zalvolin - cita " + cita.Id);
    }

    /// <summary>
    /// A static readonly field is set when the type initialises, before any method runs, so its
    /// place at the end of the class does not matter.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");
}

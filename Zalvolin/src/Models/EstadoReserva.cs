/*
 * The lifecycle of a booking, from pending through attendance, absence or cancellation.
 */
namespace Zalvolin.Models;

public enum EstadoReserva { Pendiente, Confirmada, Asistio, Falto, Cancelada }

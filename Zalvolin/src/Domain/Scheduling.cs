/*
 * Kinds of timetable clash, and the kinds of name text.
 */
namespace Zalvolin.Domain;

public enum TipoChoque { Profesor, Aula }
public enum TipoTextoNombre { Persona, Actividad, Direccion }

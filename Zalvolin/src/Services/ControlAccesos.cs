/*
 * Contracts for access hardware. A reader raises IdentificadorLeido for each identifier it reads
 * and is told the ResultadoAcceso. An opener unlocks for a given time and shows a SenalAcceso.
 */
namespace Zalvolin.Services;

/// <summary>Señal que se le da al socio.</summary>
public enum SenalAcceso
{
    Permitido, // luz verde + sonido
    Aviso,     // luz ámbar (entra, pero deben pasar por recepción)
    Denegado   // luz roja + sonido
}

public interface IApertura
{
    string Nombre { get; }
    void Abrir(TimeSpan duracion);
    void Senalar(SenalAcceso senal);
}

public interface IDispositivoAcceso
{
    string Nombre { get; }
    event Action<string> IdentificadorLeido;
    void Notificar(ResultadoAcceso resultado);
    void Iniciar();
    void Detener();
}

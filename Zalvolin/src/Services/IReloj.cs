/*
 * Supplies the current time and a cancellable, awaitable wait behind one interface.
 */
namespace Zalvolin.Services;

public interface IReloj
{
    DateTime Ahora { get; }
    Task EsperarAsync(TimeSpan espera, CancellationToken ct);
}

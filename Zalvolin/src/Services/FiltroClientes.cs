namespace Zalvolin.Services;

/// <summary>Con qué clientes trabaja una ventana.</summary>
public enum FiltroClientes
{
    /// <summary>Sin fecha de baja. La vista normal y la de las altas nuevas.</summary>
    Activos,
    /// <summary>Con fecha de baja.</summary>
    DeBaja,
    /// <summary>Los dos a la vez.</summary>
    Todos
}

using BelraFen.Core.State;

namespace BelraFen.Core.Abstractions;

/// <summary>The durable record of the service's state.</summary>
public interface IServiceStateStore
{
    /// <summary>Loads the stored state. <see cref="ServiceState.Empty"/> when none has been written yet.</summary>
    ServiceState Load();

    /// <summary>Replaces the stored state.</summary>
    void Save(ServiceState state);
}

namespace BelraFen.Core.Abstractions;

/// <summary>Whether a TCP port accepts a connection.</summary>
public interface IPortProbe
{
    /// <param name="host">The listener's host.</param>
    /// <param name="port">The listening port.</param>
    /// <param name="within">The total time the probe is allowed.</param>
    /// <returns>True if the connect was accepted before the budget ran out.</returns>
    bool IsListening(string host, int port, TimeSpan within);
}

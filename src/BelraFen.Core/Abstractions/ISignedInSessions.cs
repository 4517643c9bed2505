using BelraFen.Core.Policy;

namespace BelraFen.Core.Abstractions;

/// <summary>The endpoint's point-in-time signed-on users.</summary>
public interface ISignedInSessions
{
    /// <summary>Every signed-on session, whatever account it belongs to.</summary>
    IReadOnlyList<SignedInSession> List();
}

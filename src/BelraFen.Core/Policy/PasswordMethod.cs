namespace BelraFen.Core.Policy;

/// <summary>How ownership of the account was acquired.</summary>
public enum PasswordMethod
{
    /// <summary>
    /// The first member, so it is the default value; a refused plan carries it.
    /// </summary>
    Unchanged,
    Created,
    Changed,
    Reset,
}

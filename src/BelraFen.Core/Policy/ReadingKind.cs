namespace BelraFen.Core.Policy;

/// <summary>What was found at a value name, or that it could not be read.</summary>
public enum ReadingKind
{
    Missing,
    Dword,
    Text,
    OtherType,
    /// <summary>
    /// The read itself failed, unlike Missing, where no value exists.
    /// </summary>
    Unreadable,
}

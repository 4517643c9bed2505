namespace BelraFen.Core.Abstractions;

/// <summary>The operational log of lifecycle transitions.</summary>
public interface ISystemLog
{
    /// <summary>Records one lifecycle line. Never the account credential.</summary>
    void Log(string level, string message);
}

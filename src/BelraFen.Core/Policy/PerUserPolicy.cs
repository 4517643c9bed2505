using System.Globalization;
using BelraFen.Core.Abstractions;

namespace BelraFen.Core.Policy;

/// <summary>
/// What the session holds in one policy value at the moment it was read.
/// </summary>
/// <remarks>
/// The value the write left in force, not the outcome of making the write:
/// the write is allowed to fail, and a failure must not be able to turn the
/// check it triggers into a lie.
/// </remarks>
public readonly record struct RegistryReading(ReadingKind Kind, string Data)
{
    /// <summary>
    /// Holds is false for Missing whatever Data contains.
    /// </summary>
    public static RegistryReading Missing => new(ReadingKind.Missing, "");

    /// <summary>
    /// Formatted with the invariant culture so the ordinal comparison in Holds matches the policy's
    /// text. For example, -1 is always "-1", and "1" never equals "01".
    /// </summary>
    public static RegistryReading OfDword(int value) =>
        new(ReadingKind.Dword, value.ToString(CultureInfo.InvariantCulture));

    public static RegistryReading OfText(string value) => new(ReadingKind.Text, value);

    public static RegistryReading OfOtherType(string type) => new(ReadingKind.OtherType, type);

    public static RegistryReading Unreadable(string reason) => new(ReadingKind.Unreadable, reason);

    /// <summary>
    /// Whether the reading is the value a policy calls for.
    /// </summary>
    /// <remarks>
    /// Nothing is done to the reading before it is compared: not trimmed,
    /// not case-folded, not parsed as DWORD.
    /// </remarks>
    public bool Holds(PolicyValue value) => Kind switch
    {
        ReadingKind.Dword when value.Kind is PolicyValueKind.Dword
            => string.Equals(Data, value.Data, StringComparison.Ordinal),
        ReadingKind.Text when value.Kind is PolicyValueKind.Text
            => string.Equals(Data, value.Data, StringComparison.Ordinal),
        _ => false,
    };

    public string Describe() => Kind switch
    {
        ReadingKind.Missing => "not set",
        ReadingKind.Dword => Data,
        ReadingKind.Text => "\"" + Data + "\"",
        ReadingKind.OtherType => "a " + Data + " value",
        _ => "unreadable (" + Data + ")",
    };
}

/// <summary>
/// What one policy is, at the moment it was read.
/// </summary>
public readonly record struct PolicyValueResult(
    PolicyValue Value,
    bool Wrote,
    RegistryReading ReadBack,
    string WriteError,
    RegistryReading Override)
{
    /// <summary>
    /// Whether a Group Policy is holding a different value for this one,
    /// under a name this setting does not change and which wins over it.
    /// </summary>
    public bool Overridden => Override.Kind != ReadingKind.Missing && !Override.Holds(Value);

    /// <summary>
    /// Whether the value in force, after the write and after reading it
    /// back, is the value that was asked for.
    /// </summary>
    public bool InForce => ReadBack.Holds(Value) && !Overridden;

    public string Describe()
    {
        if (InForce)
        {
            return Value.Describe() + " (" + (Wrote ? "set" : "already set") + ")";
        }

        var problems = new List<string>(2);
        // A refused write is reported in place of the read-back mismatch, so at most one of the
        // two appears.
        if (WriteError.Length > 0)
        {
            problems.Add("the write was refused (" + WriteError + ")");
        }
        else if (!ReadBack.Holds(Value))
        {
            problems.Add(Wrote
                ? "read back as " + ReadBack.Describe() + " after the write, not " + Value.DescribeData()
                : "is " + ReadBack.Describe() + ", not " + Value.DescribeData());
        }

        if (Overridden)
        {
            // An unreadable override counts as overriding: its Kind is not Missing and Holds is
            // false for Unreadable, so the value cannot be confirmed.
            problems.Add(Override.Kind == ReadingKind.Unreadable
                ? "its Group Policy copy could not be read (" + Override.Data + ")"
                : "a Group Policy sets it to " + Override.Describe()
                  + ", which wins over this setting");
        }

        // Never empty here. A value that is not in force either fails to read back, which adds the
        // first entry, or is overridden, which adds the second.
        return Value.Name + ": " + string.Join(", and ", problems);
    }
}

/// <summary>
/// What the session's screensaver is, after it was asked again.
/// </summary>
/// <remarks>
/// `Asked` says whether the session was asked to turn it off: a screensaver
/// that already read as off is not asked, and then `in force` is read from
/// ActiveAfter alone.
/// </remarks>
public readonly record struct LiveScreenSaver(
    bool Asked,
    bool? ActiveAfter,
    string Error)
{
    /// <summary>
    /// Null means unreadable and counts as not in force.
    /// </summary>
    public bool InForce => ActiveAfter == false;

    public string Describe()
    {
        if (InForce)
        {
            return "this session's screensaver off (" + (Asked ? "turned off" : "already off") + ")";
        }

        if (Error.Length > 0)
        {
            return "this session's screensaver could not be turned off (" + Error + ")";
        }

        // Reached only when there is no error, so null here means the second read failed rather
        // than the request.
        return ActiveAfter is true
            ? "this session's screensaver still reads as on"
            : "whether this session's screensaver is on could not be read";
    }
}

/// <summary>
/// What applying the per-user policy reports, for every policy it asked for.
/// </summary>
/// <remarks>
/// Carries a case rather than a success flag beside a nullable detail:
///
/// * the policy is in force,
/// * it could not be - and says which values asked, what each holds now,
///   and which write was refused,
/// * it did not run at all - it could not be confirmed.
/// </remarks>
public sealed record PerUserPolicyOutcome
{
    /// <summary>
    /// What a report's result line states when the policy was applied.
    /// </summary>
    public const string Applied = "applied";

    /// <summary>
    /// What it states otherwise.
    /// </summary>
    public const string NotApplied = "not_applied";

    /// <summary>
    /// Private, so only Of and DidNotRun build outcomes, keeping Ran consistent with Values and
    /// Problem.
    /// </summary>
    private PerUserPolicyOutcome()
    {
    }

    public bool Ran { get; private init; }

    /// <summary>
    /// What became of each policy, in the order asked for. Empty when
    /// <see cref="Ran"/> is false.
    /// </summary>
    public IReadOnlyList<PolicyValueResult> Values { get; private init; } = [];

    public LiveScreenSaver ScreenSaver { get; private init; }

    /// <summary>
    /// Why the policy did not run at all.  Empty when <see cref="Ran"/> is
    /// true.
    /// </summary>
    public string Problem { get; private init; } = "";

    /// <summary>
    /// True only when the policy ran, every value it asked for is in
    /// force, and the screensaver is off.
    /// </summary>
    public bool InForce =>
        Ran && Values.Count > 0 && Values.All(value => value.InForce) && ScreenSaver.InForce;

    /// <summary>
    /// The one word a deployment tool reads from the report: whether the
    /// policy is in force.
    /// </summary>
    public string WireState => InForce ? Applied : NotApplied;

    public string Summary => Ran
        ? string.Join(", ", Values.Select(value => value.Describe()))
            + ", and " + ScreenSaver.Describe()
        : NotRun;

    /// <summary>
    /// When in force, this is the same as Summary. Otherwise it lists only the failing values and
    /// the screensaver, joined by "; ".
    /// </summary>
    public string Detail => Ran
        ? InForce
            ? Summary
            : string.Join("; ", Values
                .Where(value => !value.InForce)
                .Select(value => value.Describe())
                .Concat(ScreenSaver.InForce ? [] : new[] { ScreenSaver.Describe() }))
        : NotRun;

    private string NotRun => "the policy could not be confirmed (" + Problem + ")";

    /// <summary>
    /// The values are copied, so later changes to the caller's list do not alter the report. An
    /// empty list still gives Ran true, but InForce is false.
    /// </summary>
    public static PerUserPolicyOutcome Of(
        IReadOnlyList<PolicyValueResult> values,
        LiveScreenSaver screenSaver) => new()
    {
        Ran = true,
        Values = values.ToArray(),
        ScreenSaver = screenSaver,
    };

    /// <summary>
    /// Values stays empty and ScreenSaver is default, with ActiveAfter null, so nothing here can
    /// read as in force.
    /// </summary>
    public static PerUserPolicyOutcome DidNotRun(string problem) => new()
    {
        Ran = false,
        Problem = PerUserPolicyReport.Bounded(problem),
    };
}

public static class PerUserPolicy
{
    public const int ExitInForce = 0;
    public const int ExitNotInForce = 1;
    public const int ExitReportNotWritten = 3;
    public const int ExitWrongAccount = 4;

    /// <summary>
    /// How long the helper is given to finish speaking to the screensaver.
    /// </summary>
    public static readonly TimeSpan HelperWait = TimeSpan.FromSeconds(90);

    public static PerUserPolicyOutcome Apply(IAccountSession session) =>
        Apply(session, SessionPolicy.PerUserValues);

    /// <summary>
    /// Writes the values and reads back what they left in force, then asks
    /// the session for its screensaver.
    /// </summary>
    /// <remarks>
    /// Every value is read back after the writes have been made, not instead
    /// of them: a write that reported nothing may still have failed, and the
    /// report has to say what is actually in force rather than what it wanted.
    /// </remarks>
    public static PerUserPolicyOutcome Apply(IAccountSession session, IReadOnlyList<PolicyValue> values)
    {
        // Results keep the order of the values asked for.
        var results = new List<PolicyValueResult>(values.Count);
        foreach (var value in values)
        {
            results.Add(ApplyOne(session, value));
        }

        // The screensaver is handled only after every value has been written and read back.
        return PerUserPolicyOutcome.Of(results, TurnScreenSaverOff(session));
    }

    /// <summary>
    /// The hook's exit code for a finished report.
    /// </summary>
    public static int ExitCode(PerUserPolicyOutcome outcome) =>
        outcome.InForce ? ExitInForce : ExitNotInForce;

    /// <summary>
    /// Runs <paramref name="apply"/> and turns anything that escapes it into
    /// a report of not having run.
    /// </summary>
    /// <remarks>
    /// An escape that ended the process without a report would leave the
    /// outcome unknown, so everything but running out of memory is caught.
    /// </remarks>
    public static PerUserPolicyOutcome Safely(Func<PerUserPolicyOutcome> apply)
    {
        try
        {
            return apply();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Session service errors are identified by their code instead of the exception type
            // name.
            var detail = error is SessionServiceException session
                ? session.Code + ": " + session.Message
                : error.GetType().Name + ": " + error.Message;
            return PerUserPolicyOutcome.DidNotRun(detail);
        }
    }

    private static PolicyValueResult ApplyOne(IAccountSession session, PolicyValue value)
    {
        var reading = Read(session, value.Key, value.Name);
        var wrote = false;
        var error = "";
        // Writes only when the current reading differs. An unreadable first reading never holds,
        // so it is treated as a mismatch and written.
        if (!reading.Holds(value))
        {
            try
            {
                session.Write(value);
                wrote = true;
            }
            catch (Exception caught) when (caught is not OutOfMemoryException)
            {
                error = Reason(caught);
            }

            // Re-read whether or not the write threw. The result must carry what is actually in
            // force, and a failed write may still have left the value set.
            reading = Read(session, value.Key, value.Name);
        }

        // The override is read on every path, even after a failed write. With no override key it
        // stays Missing, so Overridden is false.
        var lockedBy = value.OverrideKey is null
            ? RegistryReading.Missing
            : Read(session, value.OverrideKey, value.Name);

        return new PolicyValueResult(value, wrote, reading, error, lockedBy);
    }

    /// <summary>
    /// Asks the session to turn its screensaver off, then reads back whether
    /// it is no longer active.
    /// </summary>
    /// <remarks>
    /// A screensaver that already reads as off is not asked again and is
    /// reported as already off.
    /// </remarks>
    private static LiveScreenSaver TurnScreenSaverOff(IAccountSession session)
    {
        var before = ScreenSaverActive(session);
        // Only an explicit false skips the request. An unreadable state (null) is still asked to
        // turn off.
        if (before is false)
        {
            return new LiveScreenSaver(false, false, "");
        }

        var error = "";
        try
        {
            session.TurnScreenSaverOff();
        }
        catch (Exception caught) when (caught is not OutOfMemoryException)
        {
            error = Reason(caught);
        }

        // Re-read even when the request threw. Being in force depends on this reading alone, so an
        // error is hidden when the screensaver ends up off.
        return new LiveScreenSaver(true, ScreenSaverActive(session), error);
    }

    private static RegistryReading Read(IAccountSession session, string key, string name)
    {
        try
        {
            return session.Read(key, name);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A failed read becomes a reading rather than an escape, so one bad value does not
            // stop the others.
            return RegistryReading.Unreadable(Reason(error));
        }
    }

    /// <summary>
    /// Whether the session's screensaver is active.  Null when it cannot be
    /// read.
    /// </summary>
    /// <remarks>
    /// An answer that cannot be read is carried in the result rather than
    /// escaping past it.
    /// </remarks>
    private static bool? ScreenSaverActive(IAccountSession session)
    {
        try
        {
            return session.ScreenSaverActive();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>
    /// A refused write's message stands alone. Any other exception is prefixed with its type name.
    /// </summary>
    private static string Reason(Exception error) =>
        error is PolicyWriteException refused
            ? refused.Message
            : error.GetType().Name + ": " + error.Message;
}

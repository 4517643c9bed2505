using BelraFen.Core.Protocol;

namespace BelraFen.Core.Logging;

/// <summary>The service's bounded record of its own decisions, which the robot quotes when asking why nothing happened.</summary>
/// <remarks>
/// This is what the notes need from a Windows service: the robot cannot read Event Viewer, and once the
/// launch agent stops launching the only evidence of why nothing happened is here. It survives nothing,
/// so it lives in memory and is bounded, which is also what its wire
/// representation already is. Sequence numbers are gapless; the bound only ever trims the front.
/// </remarks>
public sealed class LogRing
{
	private readonly int _capacity;
	private Func<DateTimeOffset> _clock;
	private readonly Lock _gate = new();
	private readonly Queue<LogLine> _lines;
	private long _nextSeq;
	private long _dropped;

	/// <summary>Creates a log keeping at most <paramref name="capacity"/> lines.</summary>
	/// <remarks>
	/// The clock is a parameter so tests can hold the
	/// time stamp still; nothing on the control channel exposes it.
	/// </remarks>
	public LogRing(int capacity, Func<DateTimeOffset> clock)
	{
		_capacity = capacity;
		_clock = clock;
		_lines = [];
		// Starting at 1 makes Next() return 0 on an empty log, so Since(0) returns every line
		// still kept.
		_nextSeq = 1;
	}

	/// <summary>Creates a log with the real wall clock.</summary>
	public LogRing(int capacity) : this(capacity, () => DateTimeOffset.UtcNow) { }

	/// <summary>How many lines the bound has trimmed, which the counter sees as a note in the log.</summary>
	public long Dropped
	{
		get { lock (_gate) return _dropped; }
	}

	/// <summary>Records one line, trimming the front when the log is full.</summary>
	public void Append(string level, string message)
	{
		lock (_gate)
		{
			// The time is converted to UTC and formatted with the invariant culture, so the stamp
			// reads the same whatever the machine's offset or locale.
			_lines.Enqueue(new LogLine
			{
				Seq = _nextSeq++,
				At = _clock().ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture),
				Level = level,
				Message = message,
			});
			while (_lines.Count > _capacity)
			{
				_lines.Dequeue();
				_dropped++;
			}
		}
	}

	/// <summary>The lines recorded after the given sequence number, oldest first.</summary>
	public IReadOnlyList<LogLine> Since(long since)
	{
		lock (_gate)
		{
			// Copied to an array inside the lock, so callers enumerate a snapshot that later
			// appends cannot change.
			return _lines.Where(line => line.Seq > since).ToArray();
		}
	}

	/// <summary>The sequence number of the most recent line, which is how the robot knows it has seen everything.</summary>
	public long Next()
	{
		lock (_gate)
		{
			// _nextSeq has already been advanced past the last line, hence the subtraction.
			// Trimming never lowers this value.
			return _nextSeq - 1;
		}
	}
}

using System.Text.Json;

namespace Selvodor.Client.Licensing;

/// <summary>The runway's stage.</summary>
public enum RunwayStatus
{
    NotStarted,
    Running,
    Spent,
    Completed,
}

/// <summary>A reading of the runway at one moment.</summary>
public sealed record RunwayReading(RunwayStatus Status, TimeSpan Remaining, bool ShouldWarn);

/// <summary>
/// The runway (<c>startbahn.json</c>): a provisional period that begins when the server turns this device
/// down after a key was entered, and ends when a token is adopted.
/// </summary>
public sealed class OfflineRunway(string runwayPath)
{
    /// <summary>The runway's length when the server never named its grace days.</summary>
    private static readonly TimeSpan DefaultLength = TimeSpan.FromDays(7);

    /// <summary>The remaining time under which the runway asks to be mentioned.</summary>
    private static readonly TimeSpan WarnBelow = TimeSpan.FromDays(3);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>When the runway began; null while it has not.</summary>
    public DateTimeOffset? KeyEnteredAt => Read().KeyEnteredAt;

    public RunwayReading Evaluate(DateTimeOffset now)
    {
        var state = Read();
        if (state.Completed || state.KeyEnteredAt is not { } begun)
        {
            return new RunwayReading(state.Completed ? RunwayStatus.Completed : RunwayStatus.NotStarted, TimeSpan.Zero, false);
        }

        var length = state.OfflineGraceDays is { } days ? TimeSpan.FromDays(days) : DefaultLength;
        // A start recorded ahead of now gives no more than one length.
        var remaining = begun > now ? length : begun + length - now;
        return remaining > TimeSpan.Zero
            ? new RunwayReading(RunwayStatus.Running, remaining, remaining < WarnBelow)
            : new RunwayReading(RunwayStatus.Spent, TimeSpan.Zero, true);
    }

    /// <summary>Starts the runway unless one is running or spent.</summary>
    public void Begin(DateTimeOffset now)
    {
        var state = Read();
        if (state.KeyEnteredAt is null || state.Completed)
        {
            Write(state with { KeyEnteredAt = now, Completed = false });
        }
    }

    /// <summary>Closes the runway; the server's grace days, when given, set the length of a later one.</summary>
    public void Complete(int? offlineGraceDays)
    {
        var state = Read();
        Write(state with { Completed = true, OfflineGraceDays = offlineGraceDays ?? state.OfflineGraceDays });
    }

    private State Read()
    {
        try
        {
            return LicenseFiles.Read(runwayPath) is { } json ? JsonSerializer.Deserialize<State>(json, Json) ?? new State() : new State();
        }
        catch (JsonException)
        {
            return new State();
        }
    }

    private void Write(State state) => LicenseFiles.Write(runwayPath, JsonSerializer.Serialize(state, Json));

    private sealed record State
    {
        public DateTimeOffset? KeyEnteredAt { get; init; }
        public bool Completed { get; init; }
        public int? OfflineGraceDays { get; init; }
    }
}

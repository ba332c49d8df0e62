namespace Selvodor.Client.Licensing;

/// <summary>When a token's refresh is tried, and when its approaching expiry is worth a word.</summary>
public static class RefreshSchedule
{
    private static readonly TimeSpan MentionBefore = TimeSpan.FromDays(7);
    private static readonly TimeSpan FirstBackoff = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan LongestBackoff = TimeSpan.FromDays(1);

    /// <summary>True within the last days before <paramref name="expiresAt"/>.</summary>
    public static bool ShouldMention(DateTimeOffset now, DateTimeOffset expiresAt) => expiresAt - now <= MentionBefore;

    /// <summary>True once the refresh is due and no back-off holds it.</summary>
    public static bool ShouldTry(DateTimeOffset now, DateTimeOffset due, DateTimeOffset? nextAttempt) =>
        now >= due && (nextAttempt is not { } next || now >= next);

    /// <summary>The wait after a failure: doubling from 15 minutes up to a day, never shorter than the server asked.</summary>
    public static TimeSpan Backoff(int failures, TimeSpan? retryAfter)
    {
        var wait = FirstBackoff * Math.Pow(2, Math.Clamp(failures, 0, 10));
        if (wait > LongestBackoff)
        {
            wait = LongestBackoff;
        }

        return retryAfter is { } asked && asked > wait ? asked : wait;
    }
}

using System.Globalization;

namespace Selvodor.Client.Licensing;

/// <summary>
/// The carried-forward time witness (<c>uhrmarke</c>): it never reads earlier than a time it has seen,
/// so setting the system clock back does not bring an expired token back to life.
/// </summary>
public sealed class MonotonicClock(string clockMarkPath)
{
    private DateTimeOffset? _mark;

    /// <summary>The later of the system time and the recorded mark; the result is recorded.</summary>
    public DateTimeOffset Now()
    {
        var mark = Mark();
        var now = DateTimeOffset.UtcNow;
        if (mark is { } seen && seen >= now)
        {
            return seen;
        }

        Record(now);
        return now;
    }

    /// <summary>Raises the mark to a valid token's issue time.</summary>
    public void AnchorTo(DateTimeOffset issuedAt)
    {
        if (Mark() is not { } seen || issuedAt > seen)
        {
            Record(issuedAt);
        }
    }

    private DateTimeOffset? Mark()
    {
        if (LicenseFiles.Read(clockMarkPath) is { } text
            && DateTimeOffset.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var stored)
            && (_mark is not { } known || stored > known))
        {
            _mark = stored;
        }

        return _mark;
    }

    private void Record(DateTimeOffset time)
    {
        _mark = time;
        LicenseFiles.Write(clockMarkPath, time.ToString("O", CultureInfo.InvariantCulture));
    }
}

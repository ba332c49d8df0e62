namespace Selvodor.Client.Licensing;

/// <summary>
/// A snapshot of where the licence stands — what a host's licence surface displays and what it
/// gates behaviour on.
/// </summary>
/// <remarks>
/// This is a SNAPSHOT, by design: reading it makes no call and returns immediately, because the
/// surface that asks may live inside the host's own UI process where blocking on the network is
/// not available — the verdict is arrived at on the
/// thread's own terms, on its own cadence, and this answers from what is on record.
/// </remarks>
public sealed record LicenseStatus(
    LicenseState State,
    LicenseInfo? Info,
    TimeSpan RunwayRemaining,
    bool ShouldMention,
    LicenseError LastError)
{
    /// <summary>True when the current state grants the program's behaviour. Exactly the two permitted states.</summary>
    public bool Grants => State is LicenseState.ProvisionalOffline or LicenseState.Licensed;
}

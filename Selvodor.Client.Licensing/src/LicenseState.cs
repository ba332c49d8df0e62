namespace Selvodor.Client.Licensing;

/// <summary>Where the licence stands; <see cref="LicenseStatus.Grants"/> reads it.</summary>
public enum LicenseState
{
    /// <summary>A stored token validates.</summary>
    Licensed,

    /// <summary>No token, but the offline runway is still running.</summary>
    ProvisionalOffline,

    /// <summary>A stored token no longer validates.</summary>
    Expired,

    /// <summary>The server blocked the licence.</summary>
    Blocked,

    /// <summary>The runway ran out before an activation.</summary>
    Unactivated,

    /// <summary>Nothing stored and no runway.</summary>
    Unlicensed,
}

namespace Selvodor.Client.Licensing;

/// <summary>The finding of <see cref="LicenseImport.Inspect"/> and <see cref="LicenseService.Import"/>.</summary>
public enum ImportResult
{
    Accepted,
    NoTrustedKeys,
    NotALicenseFile,
    NotTrusted,
    WrongDevice,
    Expired,
    StorageFailed,
}

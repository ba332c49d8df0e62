namespace Tordavan.Core.Scanning;

/// <summary>A file the enumerator found worth a look.</summary>
public sealed record ScannedFile(string Path, long SizeBytes, DateTime ModifiedUtc);

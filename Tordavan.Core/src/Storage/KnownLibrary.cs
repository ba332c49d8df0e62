using Tordavan.Core.Model;

namespace Tordavan.Core.Storage;

/// <summary>A library the per-user store remembers.</summary>
public sealed record KnownLibrary(long Id, string Path, string Label, DateTime? LastOpenedUtc, bool Forgotten);

/// <summary>What a check of the library found: files gone or changed since the scan.</summary>
/// <param name="SkippedOffline">Files under a folder or root that is not reachable.</param>
public sealed record LibraryStatus(int Total, int Missing, int Changed, IReadOnlyList<string> MissingRoots, int SkippedOffline);

/// <summary>How many files of one format the library holds.</summary>
public sealed record FormatCount(MediaFormat Format, int Count, long Bytes);

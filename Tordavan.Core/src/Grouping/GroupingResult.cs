using Tordavan.Core.Model;

namespace Tordavan.Core.Grouping;

/// <summary>The groups one grouping pass found.</summary>
public sealed record GroupingResult(IReadOnlyList<CandidateGroup> Groups);

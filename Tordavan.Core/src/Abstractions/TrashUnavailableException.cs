/*
 * Carries the path and the reason a trash was unavailable; its message is the localized format
 * string filled with both.
 */
using Tordavan.Core.Localization;

namespace Tordavan.Core.Abstractions;

public sealed class TrashUnavailableException : Exception
{
    public TrashUnavailableException(string path, string reason)
        : base(string.Format(Strings.TrashUnavailableFor, path, reason))
    {
        Path = path;
        Reason = reason;
    }

    public string Path { get; }

    public string Reason { get; }
}

using Tordavan.Core.Model;

namespace Tordavan.Core.Statistics;

public sealed partial record FormatShare
{
    public string Label => Format.DisplayName();
}

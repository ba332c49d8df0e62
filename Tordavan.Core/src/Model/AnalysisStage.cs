/*
 * Stages numbered upward from None at zero to Semantic at three.
 */
namespace Tordavan.Core.Model;

public enum AnalysisStage
{
    None = 0,
    Metadata = 1,
    Signature = 2,
    Semantic = 3,
}

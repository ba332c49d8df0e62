/*
 * Three group kinds numbered from one, so zero matches no member.
 */
namespace Tordavan.Core.Model;

public enum GroupKind
{
    ExactDuplicate = 1,
    VisualDuplicate = 2,
    Burst = 3,
}

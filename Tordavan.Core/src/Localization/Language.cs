/*
 * Ten languages with explicit values, with German at zero.
 */
namespace Tordavan.Core.Localization;

public enum Language
{
    German = 0,
    English = 1,
    Spanish = 2,
    French = 3,
    Italian = 4,
    Polish = 5,
    Portuguese = 6,
    Hindi = 7,
    Chinese = 8,
    Japanese = 9,
}

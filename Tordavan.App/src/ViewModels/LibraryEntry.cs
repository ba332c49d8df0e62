/*
 * Immutable record holding a label, a path and a boolean flag, compared by value.
 */
namespace Tordavan.App.ViewModels;

public sealed record LibraryEntry(string Label, string Path, bool Exists);

namespace Tordavan.App.ViewModels;

// Types MainWindowViewModel's fields name. No member of theirs is used yet: the clean-up actions,
// the settings and the sorting (issues 8 and 9) give them what their panels bind.

public sealed class MetricStyleChoice;

public sealed class SettingsSectionChoice;

public sealed class FolderViewModel;

public sealed class SortNodeViewModel;

public sealed class SortAxisChoice;

public sealed class SortOrderChoice;

/*
 * Holds the main window's bindable state: the chosen action, analysis options, quarantine and
 * trash status, overlay visibility flags, display and eye-detection settings, language,
 * guided-tour position, and folder and sort selection. Each field marked ObservableProperty
 * becomes a public property generated by the CommunityToolkit source generator, and the class is
 * partial so that generated code can join it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Tordavan.Core.Model;

namespace Tordavan.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Generated property names drop the underscore and capitalise, so this becomes
    /// SelectedActionChoice. Each setter raises change notifications only when the new value
    /// differs from the old one.
    /// </summary>
    [ObservableProperty] private ActionChoice _selectedActionChoice;
    [ObservableProperty] private bool _deepAnalysis;
    [ObservableProperty] private bool _detectPeople;

    [ObservableProperty] private string _trashStatusText;

    [ObservableProperty] private string _quarantineRoot;
    [ObservableProperty] private bool _isNewLibraryConfirmVisible;
    [ObservableProperty] private bool _isSettingsVisible;
    /// <summary>
    /// Preview may be null. Whether it is shown is held separately in IsPreviewVisible.
    /// </summary>
    [ObservableProperty] private ActionPreview? _preview;
    [ObservableProperty] private bool _isPreviewVisible;
    [ObservableProperty] private string _previewHeadline;
    [ObservableProperty] private bool _isFolderReportVisible;
    [ObservableProperty] private FolderReportViewModel _folderReport;
    [ObservableProperty] private bool _isPurgeConfirmVisible;
    [ObservableProperty] private string _purgeConfirmBody;
    [ObservableProperty] private string _purgeConfirmSkipped;
    [ObservableProperty] private string _currentLibraryLabel;

    [ObservableProperty] private MetricStyleChoice _selectedMetricStyle;
    [ObservableProperty] private bool _reducedMotion;
    [ObservableProperty] private int _maxWorkers;

    [ObservableProperty] private double _eyeThreshold;
    [ObservableProperty] private bool _showFaceOverlay;
    [ObservableProperty] private bool _ignoreCoveredEyes;

    // ── Settings → System — Language ──
    [ObservableProperty] private LanguageChoice _selectedLanguage;

    [ObservableProperty] private SettingsSectionChoice _selectedSettingsSection;
    [ObservableProperty] private string _quarantineState;

    // ── Guided tour ──
    [ObservableProperty] private bool _isTourVisible;

    /// <summary>
    /// Setting TourIndex also raises notifications for the five listed properties. Without them,
    /// bindings to the tour step, first/last flags, progress and advance label would keep showing
    /// the previous step.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentTourStep))]
    [NotifyPropertyChangedFor(nameof(IsFirstTourStep))]
    [NotifyPropertyChangedFor(nameof(IsLastTourStep))]
    [NotifyPropertyChangedFor(nameof(TourProgress))]
    [NotifyPropertyChangedFor(nameof(TourAdvanceLabel))]
    private int _tourIndex;

    /// <summary>
    /// Both folder properties are nullable, so bindings and readers must handle the case where no
    /// folder is set.
    /// </summary>
    [ObservableProperty] private FolderViewModel? _singlesView;
    [ObservableProperty] private FolderViewModel? _selectedFolder;
    [ObservableProperty] private bool _includeSubfolders;
    [ObservableProperty] private SortNodeViewModel? _selectedSortNode;
    [ObservableProperty] private SortAxisChoice _selectedSortAxis;
    [ObservableProperty] private SortOrderChoice _selectedSortOrder;

}

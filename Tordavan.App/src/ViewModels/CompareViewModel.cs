/*
 * Holds the state of a comparison window for one group of photos: up to four panes, a filmstrip of
 * every member, and one magnification and center that all panes share. Changing the panes runs
 * LoadAsync. Zoom and viewport changes go through a 220 ms debounce. Both paths end in
 * RefreshDetailAsync, which asks InspectionImageService for a detail image sized to how large each
 * pane appears on screen. An optional duel mode shows the king beside one challenger at a time,
 * records each decision so it can be undone, and stops toggling and cycling of panes while it
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Tordavan.App.Services;
using Tordavan.Core.Imaging;
using Tordavan.Core.Localization;

namespace Tordavan.App.ViewModels;

/// <summary>
/// 比較ウィンドウの状態。倍率と中心はここで一つだけ持ち, 全ての枠で共有する。
/// </summary>
public sealed partial class CompareViewModel : ObservableObject, IDisposable
  {
  private readonly InspectionImageService _images;
  /// <summary>
  /// Each LoadAsync cancels and replaces this source, and each scheduled refresh cancels it, so
  /// only the newest pass keeps writing detail images.
  /// </summary>
  private CancellationTokenSource _loading = new();

  /// <summary>
  /// Multiplies native pixel size. SetMagnification clamps it to 0.01–8, and SetCenter keeps
  /// CenterX and CenterY within 0–1.
  /// </summary>
  [ObservableProperty] private double _magnification = 1.0;
  [ObservableProperty] private double _centerX = 0.5;
  [ObservableProperty] private double _centerY = 0.5;
  /// <summary>
  /// While true, detail requests are sized from the viewport and Magnification is ignored. Any
  /// SetMagnification call clears it.
  /// </summary>
  [ObservableProperty] private bool _isFitted = true;
  [ObservableProperty] private bool _isDuelFinished;

  public CompareViewModel(GroupViewModel group, GroupMemberViewModel? focus, InspectionImageService images, bool duel = false)
    {
    Group = group;
    _images = images;
    Panes = [];
    Filmstrip = [.. group.Members];

    // With members A (keeper), B and C: focus C gives panes A,C, while focus A or null gives A,B.
    var keeper = group.Members.FirstOrDefault(m => m.IsKeeper);
    var other = focus is not null && !ReferenceEquals(focus, keeper)
      ? focus
      : group.Members.FirstOrDefault(m => !ReferenceEquals(m, keeper));
    if (keeper is not null)
      Panes.Add(new ComparePaneViewModel(keeper));
    if (other is not null)
      Panes.Add(new ComparePaneViewModel(other));
    if (Panes.Count == 0 && group.Members.Count > 0)
      Panes.Add(new ComparePaneViewModel(group.Members[0]));

    RefreshFilmstrip();
    // StartDuel rebuilds the panes but loads no images, so LoadAsync still has to be called after
    // construction.
    if (duel)
      StartDuel();
    }

  /// <summary>
  /// Raising PropertyChanged with an empty name makes bindings re-read every property, so localized
  /// texts such as Title pick up a new language.
  /// </summary>
  public void RefreshText() => OnPropertyChanged(string.Empty);

  public GroupViewModel Group { get; }
  public ObservableCollection<ComparePaneViewModel> Panes { get; }
  public ObservableCollection<GroupMemberViewModel> Filmstrip { get; }

  public string Title => IsDuel
    ? string.Format(Strings.DuelWindowTitle, Group.KindText)
    : string.Format(Strings.CompareWindowTitle, Group.KindText);

  public string Subtitle => Group.Reason;

  /// <summary>
  /// For example, a magnification of 1.5 shows as "150 %".
  /// </summary>
  public string ZoomText => $"{Magnification * 100:F0} %";

  /// <summary>
  /// 各枠の元画像の寸法のうち最大のもの。枠が無ければ 1。
  /// </summary>
  public double MaxNativeWidth => Panes.Count == 0 ? 1 : Panes.Max(p => p.NativeWidth);
  public double MaxNativeHeight => Panes.Count == 0 ? 1 : Panes.Max(p => p.NativeHeight);

  /// <summary>
  /// 表示域の長辺。変わったら少し待ってから詳細を読み直す。
  /// </summary>
  private double _viewportLongEdge = 1000;
  public double ViewportLongEdge
    {
    get => _viewportLongEdge;
    set
      {
      // Sub-pixel jitter is ignored: going from 1000 to 1000.4 schedules nothing and cancels no
      // load.
      if (Math.Abs(_viewportLongEdge - value) < 1)
        return;
      _viewportLongEdge = value;
      ScheduleDetailRefresh();
      }
    }

  /// <summary>
  /// 画面上での長辺。フィット時は表示域の長辺, それ以外は倍率を掛けた元画像の長辺。
  /// </summary>
  private double OnScreenLongEdge(Tordavan.Core.Model.MediaFile file)
    => IsFitted ? ViewportLongEdge : Magnification * Math.Max(file.Width, file.Height);

  public async Task LoadAsync()
    {
    // Any earlier load still in flight is cancelled so it cannot overwrite panes after this one.
    _loading.Cancel();
    _loading = new CancellationTokenSource();
    var token = _loading.Token;

    foreach (var pane in Panes)
      {
      // Shows the thumbnail until a detail arrives, but keeps a preview that is already set. Only
      // panes without an Image show as loading.
      pane.Preview ??= pane.Member.Thumbnail;
      pane.IsLoading = pane.Image is null;
      }
    await RefreshDetailAsync(token);
    }

  /// <summary>
  /// 各枠について, 画面上の大きさに見合う詳細画像を読み込む。
  /// </summary>
  private async Task RefreshDetailAsync(CancellationToken token)
    {
    // Iterates over a copy because the panes can be toggled or cycled while a load is awaited.
    foreach (var pane in Panes.ToList())
      {
      if (token.IsCancellationRequested)
        return;
      var file = pane.Member.File;
      var wanted = InspectionBudget.EdgeForOnScreen(
        file.Width, file.Height, Panes.Count, OnScreenLongEdge(file));
      // すでに十分で, 大きすぎもしない詳細があれば読み直さない。
      if (pane.Detail is not null && pane.DetailEdge >= wanted
          && pane.DetailEdge <= wanted * 1.3)
        continue;
      // 同じなら何もしない。
      if (pane.Detail is not null && pane.DetailEdge == wanted)
        continue;

      var bitmap = await _images.GetAsync(file.Path, file.Orientation, wanted, token);
      // A newer load or refresh may have started during the await, so this result is dropped.
      if (token.IsCancellationRequested)
        return;
      if (bitmap is null)
        {
        // On a failed load the pane stops showing progress and keeps whatever preview or detail it
        // had.
        pane.IsLoading = false;
        continue;
        }
      pane.DetailEdge = wanted;
      pane.Detail = bitmap;
      pane.IsLoading = false;
      OnPropertyChanged(nameof(MaxNativeWidth));
      OnPropertyChanged(nameof(MaxNativeHeight));
      }
    }

  private CancellationTokenSource? _detailDebounce;

  /// <summary>
  /// 少し待ってから詳細を読み直す。続けて呼ばれたら前の予約は取り消す。
  /// </summary>
  private void ScheduleDetailRefresh()
    {
    // A full load still under way would write its older size after this refresh; the refresh
    // reloads every pane, so the load stops here.
    _loading.Cancel();
    _detailDebounce?.Cancel();
    _detailDebounce = new CancellationTokenSource();
    var token = _detailDebounce.Token;
    // The refresh is marshalled back to the UI thread because it touches Panes and bound pane
    // state. A cancelled delay throws and is swallowed here.
    Task.Run(async () =>
      {
      try
        {
        // A repeat call within 220 ms cancels this wait, so a burst of zoom steps triggers a
        // single load.
        await Task.Delay(220, token);
        await Dispatcher.UIThread.InvokeAsync(() => RefreshDetailAsync(token));
        }
      catch (OperationCanceledException)
        {
        }
      }, CancellationToken.None);
    }

  public bool IsInComparison(GroupMemberViewModel member)
    => Panes.Any(p => p.Member == member);

  [RelayCommand]
  private async Task TogglePaneAsync(GroupMemberViewModel? member)
    {
    if (member is null)
      return;
    // 決闘中は枠の構成を変えない。今いる挑戦者が消えると, 選択したと思った
    // のにその写真は次の枠に移っているという分かりにくい動きになる。
    if (IsDuel)
      return;
    var existing = Panes.FirstOrDefault(p => p.Member == member);
    if (existing is not null)
      {
      // 最後の 1 枠は消さない。
      if (Panes.Count <= 1)
        return;
      Panes.Remove(existing);
      }
    else
      {
      // Caps the window at four panes: with A,B,C,D shown, adding E gives A,B,C,E.
      if (Panes.Count >= 4)
        Panes.RemoveAt(Panes.Count - 1);
      Panes.Add(new ComparePaneViewModel(member));
      }
    RefreshFilmstrip();
    await LoadAsync();
    }

  /// <summary>
  /// 最後の枠を, フィルムストリップ上でまだ比較に入っていない次の写真に替える。
  /// </summary>
  [RelayCommand]
  private async Task CycleAsync(int direction)
    {
    if (IsDuel)
      return;
    if (Panes.Count < 2 || Filmstrip.Count < 2)
      return;
    var lastMember = Panes[^1].Member;
    var current = Filmstrip.IndexOf(lastMember);
    if (current < 0)
      return;
    // Each step moves one further from the last pane's member. When every filmstrip member is
    // already shown, nothing changes.
    for (var step = 1; step <= Filmstrip.Count; step++)
      {
      // Adding Count*step keeps the sum non-negative when direction is negative. With 5 members,
      // current 0 and direction -1, step 1 gives (0-1+5)%5 = 4.
      var next = (current + direction * step + Filmstrip.Count * step) % Filmstrip.Count;
      var candidate = Filmstrip[next];
      if (Panes.Any(p => p.Member == candidate))
        continue;
      Panes[^1] = new ComparePaneViewModel(candidate);
      RefreshFilmstrip();
      await LoadAsync();
      return;
      }
    }

  private void RefreshFilmstrip()
    {
    OnPropertyChanged(nameof(Panes));
    foreach (var member in Filmstrip)
      {
      var pane = Panes.FirstOrDefault(p => p.Member == member);
      // Gives each filmstrip member its 1-based pane slot, or 0 when it is not shown.
      member.NotifyComparisonSlot(pane is null ? 0 : Panes.IndexOf(pane) + 1);
      }
    }

  // ---------------------------------------------------------------------
  // 決闘
  //
  // キーパーと挑戦者を 1 対 1 で並べ, 一人ずつ勝負させる。
  // ---------------------------------------------------------------------

  private GroupMemberViewModel? _king;
  /// <summary>
  /// Challengers in duel order. _duelIndex points at the current one and is -1 before the first.
  /// _duelHistory is a stack of decisions for undo.
  /// </summary>
  private List<GroupMemberViewModel> _challengers = new();
  private readonly List<DuelStep> _duelHistory = new();
  private int _duelIndex = -1;

  public bool IsDuel { get; private set; }

  /// <summary>
  /// 決闘中で, まだ終わっていないか。
  /// </summary>
  public bool IsDuelRunning => IsDuel && !IsDuelFinished;

  private void StartDuel()
    {
    _king = Group.Members.FirstOrDefault(m => m.IsKeeper)
      ?? Panes.FirstOrDefault()?.Member;
    // Without a keeper or any pane there is no king, and IsDuel stays false.
    if (_king is null)
      return;
    // 画質の高い挑戦者から順に当てる。
    _challengers = Group.Members
      .Where(m => m != _king && m.IsPresent)
      .OrderByDescending(m => m.File.QualityScore.GetValueOrDefault())
      .ToList();
    IsDuel = true;
    OnPropertyChanged(nameof(Title));
    _duelIndex = -1;
    AdvanceDuel();
    }

  private bool AdvanceDuel()
    {
    _duelIndex++;
    // Returns false once every challenger has been shown, which marks the duel finished. Returns
    // true when a new challenger is on screen.
    if (_king is null || _duelIndex >= _challengers.Count)
      {
      IsDuelFinished = true;
      NotifyDuelState();
      return false;
      }
    var challenger = _challengers[_duelIndex];
    // While the king is in the first pane, only the second pane is replaced, so the king's loaded
    // detail is kept. After a promotion the new king sits in the second pane, so both panes are
    // rebuilt.
    if (Panes.Count == 2 && Panes[0].Member == _king)
      {
      Panes[1] = new ComparePaneViewModel(challenger);
      }
    else
      {
      Panes.Clear();
      Panes.Add(new ComparePaneViewModel(_king));
      Panes.Add(new ComparePaneViewModel(challenger));
      }
    IsDuelFinished = false;
    RefreshFilmstrip();
    NotifyDuelState();
    return true;
    }

  [RelayCommand]
  private Task KeepKing() => DecideDuelAsync(DuelChoice.KeepKing);

  [RelayCommand]
  private Task PromoteChallenger() => DecideDuelAsync(DuelChoice.Promote);

  [RelayCommand]
  private Task KeepBoth() => DecideDuelAsync(DuelChoice.KeepBoth);

  private async Task DecideDuelAsync(DuelChoice choice)
    {
    if (!IsDuelRunning || _king is null)
      return;
    if (_duelIndex < 0 || _duelIndex >= _challengers.Count)
      return;
    var king = _king;
    var challenger = _challengers[_duelIndex];
    // Stores the index and both selection flags before they change, so UndoDuelAsync can restore
    // them exactly.
    _duelHistory.Add(new DuelStep(_duelIndex, king, challenger, choice, king.IsSelected, challenger.IsSelected));
    switch (choice)
      {
      case DuelChoice.KeepKing:
        challenger.IsSelected = true;
        break;
      case DuelChoice.Promote:
        // The challenger becomes the group's keeper and the new king, and the old king is marked
        // selected.
        Group.MakeKeeperCommand.Execute(challenger);
        king.IsSelected = true;
        _king = challenger;
        break;
      case DuelChoice.KeepBoth:
        challenger.IsSelected = false;
        break;
      }
    Group.RefreshCounters();
    if (AdvanceDuel())
      await LoadAsync();
    }

  public bool CanUndoDuel => _duelHistory.Count > 0;

  [RelayCommand(CanExecute = nameof(CanUndoDuel))]
  private async Task UndoDuelAsync()
    {
    if (_duelHistory.Count == 0)
      return;
    var step = _duelHistory[^1];
    _duelHistory.RemoveAt(_duelHistory.Count - 1);
    if (step.Choice == DuelChoice.Promote)
      Group.MakeKeeperCommand.Execute(step.King);
    step.King.IsSelected = step.KingWasSelected;
    step.Challenger.IsSelected = step.ChallengerWasSelected;
    _king = step.King;
    Group.RefreshCounters();
    _duelIndex = step.Index - 1;
    IsDuelFinished = false;
    if (AdvanceDuel())
      await LoadAsync();
    }

  /// <summary>
  /// With 10 challengers and index 3 this gives 30. Index -1 clamps to 0, and a finished duel,
  /// whose index equals the count, gives 100.
  /// </summary>
  public double DuelProgressValue => _challengers.Count == 0
    ? 0
    : Math.Clamp((double)_duelIndex / _challengers.Count * 100, 0, 100);

  public string DuelProgressText => IsDuelFinished
    ? Strings.DuelAllDone
    : string.Format(Strings.DuelProgress, Math.Min(_duelIndex + 1, _challengers.Count), _challengers.Count);

  public string DuelSummaryText => _king is null
    ? string.Empty
    : string.Format(Strings.DuelSummary, _king.FileName, Group.SelectedCount, Group.MemberCount);

  private void NotifyDuelState()
    {
    OnPropertyChanged(nameof(DuelProgressText));
    OnPropertyChanged(nameof(DuelProgressValue));
    OnPropertyChanged(nameof(DuelSummaryText));
    OnPropertyChanged(nameof(CanUndoDuel));
    // Makes the undo command re-check CanUndoDuel, so it becomes available after the first
    // decision.
    UndoDuelCommand.NotifyCanExecuteChanged();
    }

  // ---------------------------------------------------------------------
  // 倍率
  // ---------------------------------------------------------------------

  [RelayCommand]
  private void ZoomIn() => SetMagnification(Magnification * 1.5);

  [RelayCommand]
  private void ZoomOut() => SetMagnification(Magnification / 1.5);

  [RelayCommand]
  private void ActualSize()
    {
    IsFitted = false;
    SetMagnification(1.0);
    }

  [RelayCommand]
  private void Fit()
    {
    // Magnification keeps its value. The refresh triggered by the IsFitted change sizes details
    // from the viewport instead.
    IsFitted = true;
    }

  public void SetMagnification(double value)
    {
    IsFitted = false;
    Magnification = Math.Clamp(value, 0.01, 8.0);
    }

  public void SetCenter(double x, double y)
    {
    CenterX = Math.Clamp(x, 0, 1);
    CenterY = Math.Clamp(y, 0, 1);
    }

  /// <summary>
  /// The generated hooks run only when the value actually changes, so setting an equal
  /// magnification schedules nothing.
  /// </summary>
  partial void OnMagnificationChanged(double value)
    {
    OnPropertyChanged(nameof(ZoomText));
    ScheduleDetailRefresh();
    }

  partial void OnIsFittedChanged(bool value)
    {
    ScheduleDetailRefresh();
    }

  partial void OnIsDuelFinishedChanged(bool value)
    {
    OnPropertyChanged(nameof(IsDuelRunning));
    }

  public void Dispose()
    {
    // Stops any pending load or debounced refresh from writing to panes after the window is gone.
    _loading.Cancel();
    _loading.Dispose();
    _detailDebounce?.Cancel();
    _detailDebounce?.Dispose();
    }
  }

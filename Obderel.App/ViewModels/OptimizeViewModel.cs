/*
 * Holds the state of the optimizations page, with one card per catalog entry shown through a
 * ListCollectionView that filters with Matches and orders with TweakComparer. Changes to search,
 * category, status or sort all go through Refilter. Changes to the plan, card status or games list
 * go through RaiseSummary, which re-raises the counts and re-sorts while keeping the selection
 * where it can. LoadAsync fetches ownership from the server, falling back to free-only when that
 * fails, then refreshes every card's status and compatibility. SyncEnabledMaskAsync sends the
 * active cards back to the service as a bit mask.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Obderel.Api;
using Obderel.Core.Tweaks;

namespace Obderel.App.ViewModels;

/// One-click PC optimizations: a searchable, filterable grid of desired-state toggles.
public sealed partial class OptimizeViewModel : ObservableObject
{
    /// <summary>
    /// The first entry, All, turns category filtering off; the order here is the order the dropdown
    /// shows.
    /// </summary>
    public static IReadOnlyList<Choice<CategoryFilter>> Categories { get; } =
    [
        new(CategoryFilter.All, "All categories"),
        new(CategoryFilter.Fps, "FPS"),
        new(CategoryFilter.InputDelay, "Input delay"),
        new(CategoryFilter.Network, "Network"),
        new(CategoryFilter.Bios, "BIOS"),
        new(CategoryFilter.General, "Games"),
    ];

    public static IReadOnlyList<Choice<StateFilter>> States { get; } =
    [
        new(StateFilter.All, "Any status"),
        new(StateFilter.Active, "On"),
        new(StateFilter.Included, "In my plan"),
        new(StateFilter.Locked, "Premium only"),
        new(StateFilter.Attention, "Needs attention"),
        new(StateFilter.Compatible, "Compatible"),
    ];

    public static IReadOnlyList<Choice<SortOrder>> Sorts { get; } =
    [
        new(SortOrder.Recommended, "Suggested"),
        new(SortOrder.Status, "By status"),
        new(SortOrder.Name, "A to Z"),
    ];

    /// <summary>
    /// Ids matched by the latest search; while this is null, Matches lets every card past the
    /// search step.
    /// </summary>
    private IReadOnlySet<int>? _searchHits;

    public ObservableCollection<TweakCardViewModel> Tweaks { get; } = [];
    public ShellViewModel Shell { get; }
    public ListCollectionView View { get; }

    [ObservableProperty] private string search = "";
    [ObservableProperty] private CategoryFilter category = CategoryFilter.All;
    [ObservableProperty] private StateFilter stateFilter = StateFilter.All;
    [ObservableProperty] private SortOrder sort = SortOrder.Recommended;
    [ObservableProperty] private bool isLoading = true;
    [ObservableProperty] private string? loadError;
    [ObservableProperty] private TweakCardViewModel? selected;

    public OptimizeViewModel(ShellViewModel shell)
    {
        Shell = shell;

        foreach (var definition in Catalog.All)
            Tweaks.Add(new TweakCardViewModel(this, definition));

        // The default view is shared with any binding to Tweaks. Its filter and custom sort only
        // run again when Refresh is called, which is why Refilter and RaiseSummary call it.
        View = (ListCollectionView)CollectionViewSource.GetDefaultView(Tweaks);
        View.Filter = o => o is TweakCardViewModel tweak && Matches(tweak);
        View.CustomSort = new TweakComparer(this);

        // The games list can change without the page being involved, so re-derive what
        // actually depends on it.
        Shell.Services.Games.Changed += async (_, __) =>
        {
            // Games just passes through to the service, so raising it is enough to rebind the
            // list.
            OnPropertyChanged(nameof(Games));

            // Cards are refreshed one at a time, and the selected card also reloads its details so
            // the panel shows the new list.
            foreach (var tweak in Tweaks.Where(t => t.Definition.UsesGameList))
            {
                await tweak.RefreshCompatibilityAsync();
                await tweak.RefreshStatusAsync();

                if (Selected == tweak)
                    await tweak.LoadDetailsAsync();
            }

            RaiseSummary();
        };

        Shell.Services.Config.PropertyChanged += (_, e) =>
        {
            // Only a replaced Current config matters; every other property change on the service
            // is ignored.
            if (e.PropertyName != nameof(Services.RemoteConfigService.Current))
                return;

            foreach (var t in Tweaks)
                t.RaiseState();

            RaiseSummary();
        };
    }

    private bool Matches(TweakCardViewModel t)
    {
        // The search check comes first, so a card outside the hit set is hidden whatever the other
        // filters say.
        if (_searchHits is not null && !_searchHits.Contains(t.Definition.Id))
            return false;

        // CategoryFilter is offset by one from TweakCategory because All takes the slot before it,
        // so filter value n matches category n − 1.
        if (Category != CategoryFilter.All && t.Definition.Category != (TweakCategory)(Category - 1))
            return false;

        // Locked simply means not owned. Compatible needs a known Supported level, so a card whose
        // compatibility is still null is hidden by it.
        return StateFilter switch
        {
            StateFilter.Active => t.IsActive,
            StateFilter.Included => t.IsOwned,
            StateFilter.Locked => !t.IsOwned,
            StateFilter.Attention => t.UiState
                is TweakUiState.NeedsReapply or TweakUiState.RestartRequired
                    or TweakUiState.NeedsSetup or TweakUiState.Failed or TweakUiState.Partial,
            StateFilter.Compatible => t.Compatibility?.Level is SupportLevel.Supported,
            _ => true,
        };
    }

    private void Refilter()
    {
        View.Refresh();
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(IsFiltered));
        OnPropertyChanged(nameof(VisibleCount));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyDetail));

        // When the selected card is filtered out, the first visible card takes its place; if
        // nothing is visible, Selected becomes null.
        if (Selected is null || !View.Contains(Selected))
            Selected = View.Cast<TweakCardViewModel>().FirstOrDefault();
    }

    public async Task LoadAsync()
    {
        IsLoading = true;
        LoadError = null;
        OnPropertyChanged(nameof(Subtitle));

        // The list of optimizations is the catalog, but ownership comes from the server. If that
        // call fails the list would otherwise stay blank even though the work is all on this PC.
        // Free ones are included by definition, so they can still be shown and turned on.
        if (!await RefreshEntitlementsAsync())
        {
            // Free cards count as owned and everything else as locked until the server answers.
            foreach (var t in Tweaks)
                t.IsOwned = t.IsFree;

            LoadError =
                "Couldn't reach the server to check your plan. Free optimizations work; " +
                "Premium ones unlock once you're back online.";
        }

        // Status and compatibility are refreshed for every card at once, so 20 cards start 40
        // tasks that run together.
        await Task.WhenAll(Tweaks.Select(t => t.RefreshStatusAsync())
            .Concat(Tweaks.Select(t => t.RefreshCompatibilityAsync())));

        IsLoading = false;

        // Whether any card still needs a restart is worked out once per load rather than once per card.
        if (Tweaks.Any(t => t.UiState == TweakUiState.RestartRequired))
            Shell.RestartPending = true;

        RaiseSummary();

        // An existing selection is kept; only an empty one falls back to the first visible card.
        Selected ??= View.Cast<TweakCardViewModel>().FirstOrDefault();
    }

    /// <returns>False if the server couldn't be reached, so the plan information is unknown.</returns>
    public async Task<bool> RefreshEntitlementsAsync()
    {
        long mask;

        try
        {
            // ConfigureAwait(true) resumes on the calling context, so the card and shell
            // properties set below are changed on the thread that started the call.
            mask = await Shell.Services.Api.GetOwnedMaskAsync().ConfigureAwait(true);
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
        {
            return false;
        }

        // Premium is worked out from the whole mask against the full catalog first, because
        // Plan.IsIncluded needs that answer for each card.
        var premium = Plan.IsPremium(mask, Catalog.All);
        Shell.IsPremium = premium;

        foreach (var t in Tweaks)
        {
            t.IsOwned = Plan.IsIncluded(t.Definition, mask, premium);
            t.RaisePlan();
        }

        // The offline message is cleared only after loading ends; during LoadAsync, LoadError was
        // already reset at the start.
        if (LoadError is not null && !IsLoading)
            LoadError = null;

        RaiseSummary();
        // Details are reloaded without awaiting, so ownership changes show in the open panel.
        Selected?.LoadDetailsAsync();
        return true;
    }

    public void RaiseSummary()
    {
        OnPropertyChanged(nameof(ActiveCount));
        OnPropertyChanged(nameof(OwnedCount));
        OnPropertyChanged(nameof(DriftedCount));
        OnPropertyChanged(nameof(HasDrift));
        OnPropertyChanged(nameof(Subtitle));
        Shell.RaisePlan();

        // Re-sort and re-filter, keeping the selection if it is still shown.
        var keep = Selected;
        View.Refresh();
        if (keep is not null && View.Contains(keep))
            Selected = keep;

        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(VisibleCount));
    }

    /// <summary>
    /// Mirrors the per-user choices to the service so a reboot puts them back.
    /// </summary>
    public async Task SyncEnabledMaskAsync()
    {
        // Each active card sets the bit at its Id; with Ids 0 and 3 on, the mask is 1 | 8 = 9.
        long mask = 0;

        foreach (var t in Tweaks.Where(t => t.IsActive))
            mask |= 1L << t.Definition.Id;

        // Any failure is swallowed, and nothing local is rolled back.
        try { await Shell.Services.Api.SetEnabledMaskAsync(mask).ConfigureAwait(true); }
        catch { }
    }

    // ---------------------------------------------------------------- Filters

    [RelayCommand]
    private void ClearFilters()
    {
        // Each setter fires its own change handler, so this can refilter up to three times. The
        // sort order is left as it is.
        Search = "";
        Category = CategoryFilter.All;
        StateFilter = StateFilter.All;
    }

    [RelayCommand]
    private void ShowAttention()
    {
        ClearFilters();
        // The other filters are cleared first so that the attention list is complete.
        StateFilter = StateFilter.Attention;
    }

    /// <summary>
    /// Reapplies every tweak whose state has drifted. Sequential rather than parallel: each one
    /// re-reads and re-writes shared system settings.
    /// </summary>
    [RelayCommand]
    private async Task ReapplyDriftedAsync()
    {
        // ToList takes a snapshot because applying a card changes its State, which the Where
        // clause reads.
        foreach (var tweak in Tweaks.Where(t => t.State == TweakState.Drifted).ToList())
            await tweak.ApplyCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void AddGame()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a game's .exe",
            Filter = "Games (*.exe)|*.exe",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        };

        // ShowDialog returns a nullable bool, so only an explicit confirmation adds the game.
        if (dialog.ShowDialog() == true)
            Shell.Services.Games.Add(dialog.FileName);
    }

    [RelayCommand]
    private void RemoveGame(string? path) => Shell.Services.Games.Remove(path);

    // --------------------------------------------------------- Change handlers

    partial void OnSearchChanged(string value)
    {
        // The selector feeds each definition's category label to the search so category names
        // match too; a definition without a card gives an empty string.
        _searchHits = CatalogSearch.Search(
            value,
            d => Tweaks.FirstOrDefault(t => t.Definition == d)?.CategoryText ?? "");

        Refilter();
    }

    partial void OnCategoryChanged(CategoryFilter value) => Refilter();
    partial void OnStateFilterChanged(StateFilter value) => Refilter();
    partial void OnSortChanged(SortOrder value) => Refilter();

    partial void OnSelectedChanged(TweakCardViewModel? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        // Details load without awaiting; a null selection loads nothing.
        value?.LoadDetailsAsync();
    }

    // ----------------------------------------------------------------- Summary

    public int ActiveCount => Tweaks.Count(t => t.IsActive);
    public int OwnedCount => Tweaks.Count(t => t.IsOwned);
    public int TotalCount => Tweaks.Count;
    public int FreeCount => Tweaks.Count(t => t.IsFree);
    public int DriftedCount => Tweaks.Count(t => t.State == TweakState.Drifted);
    public bool HasDrift => DriftedCount > 0;

    public int VisibleCount => View.Count;
    /// <summary>
    /// While loading, this stays false so the empty-state message does not flash before cards are
    /// filtered.
    /// </summary>
    public bool IsEmpty => !IsLoading && View.IsEmpty;
    public bool IsFiltered => Search.Length > 0 || Category != CategoryFilter.All || StateFilter != StateFilter.All;
    public bool HasSelection => Selected is not null;
    public bool NeedsAdmin => Shell.Services.IsSandbox && !Shell.Services.IsDemoAccount;

    public IReadOnlyList<string> Games => Shell.Services.Games.Games;

    /// <summary>
    /// For example, 3 cards on and 5 of 20 owned on a non-premium plan reads "3 on · 5 of 20 in
    /// your plan".
    /// </summary>
    public string Subtitle => IsLoading
        ? "Checking this PC…"
        : (Shell.IsPremium
            ? $"{ActiveCount} on · all {TotalCount} unlocked"
            : $"{ActiveCount} on · {OwnedCount} of {TotalCount} in your plan");

    public string EmptyTitle => Search.Length > 0
        ? $"No results for “{Search.Trim()}”"
        : "Nothing matches these filters";

    /// <summary>
    /// The get-started hint appears only when the sole filter narrowing the list is the "On"
    /// status.
    /// </summary>
    public string EmptyDetail =>
        StateFilter == StateFilter.Active && Search.Length == 0 && Category == CategoryFilter.All
            ? "No optimizations are on yet. Pick one from the full list to get started."
            : "Try a different search or clear the filters.";

    // ---------------------------------------------------------------- Ordering

    /// <summary>
    /// Suggested order: what the plan includes before what is locked, supported hardware before
    /// unsupported, then the catalog's suggested order. Ties break on the catalog's own order so
    /// the result is deterministic.
    /// </summary>
    private sealed class TweakComparer(OptimizeViewModel page) : IComparer
    {
        /// <summary>
        /// A card with unknown (null) compatibility is treated as not unsupported.
        /// </summary>
        private static bool IsUnsupported(TweakCardViewModel t) => t.Compatibility?.Level == SupportLevel.Unsupported;

        /// <summary>
        /// An Id missing from the suggested order gets int.MaxValue, so it sorts after every listed
        /// one.
        /// </summary>
        private static int Suggested(TweakCardViewModel t) =>
            Catalog.SuggestedOrder.IndexOf(t.Definition.Id) is var i && i >= 0 ? i : int.MaxValue;

        /// <summary>
        /// A lower rank sorts first, so failed and partial cards lead and unsupported ones come
        /// last.
        /// </summary>
        private static int Rank(TweakCardViewModel t) => t.UiState switch
        {
            TweakUiState.Failed or TweakUiState.Partial => 0,
            TweakUiState.NeedsReapply or TweakUiState.RestartRequired => 1,
            TweakUiState.Enabled or TweakUiState.AlreadyOptimal => 2,
            TweakUiState.Available or TweakUiState.NeedsSetup or TweakUiState.NeedsAdmin
                or TweakUiState.Manual => 3,
            TweakUiState.Locked => 4,
            TweakUiState.Unsupported => 5,
            _ => 3,
        };

        public int Compare(object? x, object? y)
        {
            // Items that are not cards compare as equal.
            if (x is not TweakCardViewModel a || y is not TweakCardViewModel b)
                return 0;

            // In the default order false sorts before true, so an unlocked card at suggested index
            // 5 still comes before a locked card at index 0.
            var order = page.Sort switch
            {
                SortOrder.Name => string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase),
                SortOrder.Status => Rank(a).CompareTo(Rank(b)),
                _ => a.IsLocked.CompareTo(b.IsLocked) is var locked && locked != 0 ? locked
                    : IsUnsupported(a).CompareTo(IsUnsupported(b)) is var unsup && unsup != 0 ? unsup
                    : Suggested(a).CompareTo(Suggested(b)),
            };

            // Equal results fall back to catalog position, so two cards with the same title or
            // rank always keep the same relative order.
            return order != 0 ? order
                : Catalog.All.IndexOf(a.Definition).CompareTo(Catalog.All.IndexOf(b.Definition));
        }
    }
}

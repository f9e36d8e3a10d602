using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obderel.Api;
using Obderel.Core.Tweaks;

namespace Obderel.App.ViewModels;

internal static class ListExtensions
{
    /// <summary>
    /// Linear scan using the default equality comparer. It returns the first match, or -1 when the
    /// item is absent or the list is empty.
    /// </summary>
    public static int IndexOf<T>(this IReadOnlyList<T> list, T item)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (EqualityComparer<T>.Default.Equals(list[i], item)) return i;
        }
        return -1;
    }
}

/// <param name="Label">What the row is about, "Premium optimizations" or a category name.</param>
/// <param name="Free">What that means for a free user.</param>
/// <param name="Premium">What it means with Premium.</param>
/// <param name="FreeHasNone">Nothing is free in that row, so the Free cell is worth flagging.</param>
public sealed record PlanRow(string Label, string Free, string Premium, bool FreeHasNone = false);

/// <param name="Title">The category name.</param>
/// <param name="Glyph">Its icon.</param>
public sealed record PlanGroup(string Title, string Glyph, IReadOnlyList<TweakCardViewModel> Items)
{
    /// <summary>
    /// Singular only for exactly one; zero reads "0 optimizations".
    /// </summary>
    public string CountText => Items.Count == 1 ? "1 optimization" : $"{Items.Count} optimizations";
}

/// <summary>
/// The Premium page: what's in Premium and how to get it. It doesn't hold its own
/// picture of what a PC runs, it reads Optimize's tweaks and their compatibility, so
/// "these are Premium" here and "this PC supports them" there can't drift apart.
/// </summary>
public sealed partial class PremiumViewModel : ObservableObject
{
    private readonly ShellViewModel _shell;
    private CancellationTokenSource? _checkout;

    public PremiumViewModel(ShellViewModel shell)
    {
        _shell = shell;
        _shell.PropertyChanged += (_, e) =>
        {
            // Header and checkout both account for whether Premium just arrived.
            if (e.PropertyName == nameof(ShellViewModel.IsPremium)) Raise();
        };
    }

    private OptimizeViewModel Optimize => _shell.Optimize;

    /* ---------------- checkout ---------------- */

    // Served by the API, not hard-coded: the server is what charges anyway.
    public PremiumOffer Offer => _shell.Services.Api.Premium;
    public string PriceText => Offer.PriceText;
    public bool IsPremium => _shell.IsPremium;
    public bool IsDemo => _shell.IsDemo;

    [ObservableProperty] public partial bool IsCheckingOut { get; set; }
    [ObservableProperty] public partial bool IsRestoring { get; set; }

    public int TotalCount => Optimize.TotalCount;
    public int FreeCount => Optimize.Tweaks.Count(t => t.IsFree);
    /// <summary>
    /// Derived, not counted: with 40 tweaks of which 12 are free, this is 28.
    /// </summary>
    public int PremiumOnlyCount => TotalCount - FreeCount;

    public string BuyText => $"Get Premium · {PriceText}";
    public string FreePlanAnswer =>
        $"{FreeCount} optimizations, with the same change preview and one-click undo as Premium. It's free for good and needs no card.";

    /* ---------------- hero ---------------- */

    public string HeroTitle => IsPremium ? "You have Premium" : "Every optimization. One payment.";

    public string HeroDetail => IsPremium
        ? $"All {TotalCount} optimizations are unlocked on your account, including ones added later."
        : $"Your free plan includes {FreeCount}. Premium unlocks all {TotalCount}, " +
            "including the BIOS advisor, network tuning and the full input-delay set, on any PC you sign in to.";

    /// <summary>
    /// How many of the Premium ones apply to this particular PC. Optimize counts the
    /// whole catalog the same way, so the two pages read the same compatibility report
    /// rather than each working out its own version of it.
    /// </summary>
    public int CompatiblePremiumCount =>
        Optimize.Tweaks.Count(t => !t.IsFree &&
            t.Compatibility?.Level is SupportLevel.Supported or SupportLevel.Partial);

    /// <summary>
    /// Tied to Optimize's load state: while it is still loading, the compatibility line and dialog
    /// row are hidden instead of showing a low count.
    /// </summary>
    public bool HasCompatibility => !Optimize.IsLoading;

    public string CompatibilityText =>
        $"{CompatiblePremiumCount} of {PremiumOnlyCount} Premium optimizations are compatible with this PC";

    /* ---------------- what you get, by category ---------------- */

    public IReadOnlyList<PlanGroup> Groups => Optimize.Tweaks
        .GroupBy(t => t.Definition.Category)
        .OrderBy(g => g.Key)
        .Select(g => new PlanGroup(
            g.First().CategoryText, g.First().CategoryGlyph, g.ToList()))
        .ToList();

    /* ---------------- free plan vs Premium ---------------- */

    public IReadOnlyList<PlanRow> Comparison
    {
        get
        {
            var rows = new List<PlanRow>
            {
                new("Optimizations", $"{FreeCount}", $"All {TotalCount}")
            };
            // Same grouping and ordering as Groups, so the table rows line up with the category
            // cards.
            foreach (var g in Optimize.Tweaks.GroupBy(t => t.Definition.Category).OrderBy(g => g.Key))
            {
                var free = g.Count(t => t.IsFree);
                // A category with no free tweaks reads "None" and is flagged; one with 3 free out
                // of 8 reads "3 of 8" against "All 8".
                rows.Add(new PlanRow(g.First().CategoryText,
                    free == 0 ? "None" : $"{free} of {g.Count()}",
                    $"All {g.Count()}",
                    FreeHasNone: free == 0));
            }
            rows.Add(new PlanRow("Change preview and undo", "Included", "Included"));
            rows.Add(new PlanRow("Optimizations added later", "Free ones only", "Included"));
            return rows;
        }
    }

    internal void Raise()
    {
        // Every derived property that depends on IsPremium, the offer or Optimize's tweaks and
        // counts is listed here. A new one that is missing from this list won't refresh when
        // Premium arrives.
        foreach (var name in new[]
        {
            nameof(IsPremium), nameof(HeroTitle), nameof(HeroDetail),
            nameof(CompatiblePremiumCount), nameof(HasCompatibility), nameof(CompatibilityText),
            nameof(FreeCount), nameof(PremiumOnlyCount), nameof(Comparison),
            nameof(TotalCount), nameof(PriceText), nameof(BuyText), nameof(FreePlanAnswer), nameof(Groups),
        })
        {
            OnPropertyChanged(name);
        }
    }

    /* ---------------- checkout ---------------- */

    /// <summary>
    /// Buying from the page goes straight to checkout; the browser then takes over
    /// until the buyer comes back from that tab.
    /// </summary>
    [RelayCommand]
    private Task BuyAsync() => CheckoutAsync();

    /// <summary>
    /// Buying from a locked tweak. Asks first: the amount, what it unlocks, and a
    /// warning when that tweak doesn't apply to this PC. Then checkout.
    /// </summary>
    public async Task UpgradeAsync(TweakCardViewModel context)
    {
        // Both entry points bail out while Premium is owned or a checkout is running, so a second
        // click can never start a second browser checkout or overwrite _checkout.
        if (IsPremium || IsCheckingOut) return;

        // Only an explicit Unsupported level triggers the warning; a missing report or a partial
        // match doesn't.
        var notApplicable = context is not null &&
            context.Compatibility?.Level == SupportLevel.Unsupported;

        // Only one note is shown, picked in priority order: the not-applicable warning, then
        // paused applying, then demo mode, then the normal browser note.
        var applying = notApplicable
            ? $"Heads up: {context!.Title} doesn't apply to this PC ({context.Compatibility!.Summary.TrimEnd('.')}). The rest of Premium is unaffected."
            : _shell.Config.Current.ApplyingPaused
                ? "Applying is paused right now. Your unlock works as soon as it resumes."
                : IsDemo
                    ? "Demo: checkout is simulated and no payment is taken."
                    : "Checkout opens in your browser. Premium is linked to your Obderel account.";

        var details = new List<DialogDetail>
        {
            new("Price", $"{PriceText}, one time", Emphasis: true),
            new("Unlocks", $"{PremiumOnlyCount} more optimizations (all {TotalCount})", false),
        };
        // The compatibility row is left out while Optimize is still loading, so the dialog never
        // quotes a partial count.
        if (HasCompatibility)
            details.Add(new DialogDetail("Compatible with this PC", $"{CompatiblePremiumCount} of {PremiumOnlyCount}", false));
        details.Add(new DialogDetail("Optimizations added later", "Included", false));

        var go = await _shell.Main.ShowDialogAsync(new DialogViewModel
        {
            Title = context is null ? "Get Obderel Premium" : $"Unlock {context.Title}",
            Message = context is null
                ? "One payment unlocks every optimization. No subscription."
                : $"{context.Title} is part of Premium. One payment unlocks it and every other optimization. No subscription.",
            ConfirmText = BuyText,
            CancelText = "Not now",
            Details = details,
            Note = applying,
            NoteTone = notApplicable ? Tone.Warning : Tone.Success
        });
        if (go) await CheckoutAsync();
    }

    private async Task CheckoutAsync()
    {
        // Guarded again here because Buy skips the dialog and reaches this directly; the dialog in
        // UpgradeAsync can also stay open while Premium arrives.
        if (IsPremium || IsCheckingOut) return;

        // A fresh source per checkout, since a cancelled one stays cancelled; CancelCheckout only
        // ever cancels the most recent run.
        _checkout = new CancellationTokenSource();
        IsCheckingOut = true;

        try
        {
            var result = await _shell.Services.Api.BuyPremiumAsync(_checkout.Token);

            switch (result.Status)
            {
                case CheckoutStatus.Completed:
                    // Ask the server once; if Premium hasn't landed yet, only confirm the payment.
                    if (await Optimize.RefreshEntitlementsAsync() && IsPremium)
                    {
                        _shell.Services.Sounds.Play("unlock");
                        _shell.Main.Toast(
                            "Welcome to Premium",
                            $"All {TotalCount} optimizations are unlocked.",
                            ToastKind.Premium, IsDemo);
                    }
                    else
                        _shell.Main.Toast(
                            "Payment received",
                            "Premium can take a minute to activate. If it doesn't appear, use Restore purchase on the Premium page.",
                            ToastKind.Info);
                    break;

                case CheckoutStatus.Cancelled:
                    _shell.Main.Toast("Checkout cancelled", "You weren't charged.", ToastKind.Info);
                    break;

                case CheckoutStatus.TimedOut:
                    _shell.Main.Toast("Checkout timed out",
                        "If you finished paying, use Restore purchase on the Premium page.", ToastKind.Info);
                    break;

                case CheckoutStatus.Failed:
                    _shell.Main.Toast("Checkout failed",
                        result.Error ?? "You weren't charged.", ToastKind.Error);
                    break;

                default:
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Clicked away while the browser was open; no message.
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // Only API and HTTP failures are turned into a toast; any other exception still
            // propagates out of the command.
            _shell.Main.Toast("Couldn't start checkout",
                "Check your connection and try again. You weren't charged.", ToastKind.Error);
        }
        finally
        {
            // Reset in finally so a throw or a cancel never leaves the buttons stuck in the
            // checking-out state.
            IsCheckingOut = false;
        }
    }

    [RelayCommand]
    private void CancelCheckout() => _checkout?.Cancel();

    [RelayCommand]
    private async Task RestoreAsync()
    {
        IsRestoring = true;
        try
        {
            // A false return means the server couldn't be asked, which is kept apart from "asked
            // and not Premium" so a network error isn't reported as no purchase.
            if (!await Optimize.RefreshEntitlementsAsync())
            {
                _shell.Main.Toast("Couldn't check your purchase",
                    "Check your connection and try again.", ToastKind.Error);
                return;
            }

            if (IsPremium)
                _shell.Main.Toast("Premium is active",
                    $"All {TotalCount} optimizations are unlocked.", ToastKind.Success);
            else
                _shell.Main.Toast("No Premium purchase found",
                    "Signed in as " + _shell.Username + ". If you paid with a different account, sign in with that one.",
                    ToastKind.Info);
        }
        finally
        {
            IsRestoring = false;
        }
    }

    [RelayCommand]
    private void GoToOptimize() => _shell.Page = Page.Optimize;

    /// <summary>
    /// Premium's categories are a window onto Optimize rather than a second catalog, so
    /// a category card opens the thing it describes. Any search or filter an earlier
    /// visit left behind is cleared, or the catalog would open on a list that hides the
    /// tweak just picked.
    /// </summary>
    [RelayCommand]
    private void OpenTweak(TweakCardViewModel tweak)
    {
        // Filters are cleared before the page switch and the selection, so the tweak being
        // selected is in the visible list when Optimize opens.
        Optimize.ClearFiltersCommand.Execute(null);
        _shell.Page = Page.Optimize;
        Optimize.Selected = tweak;
    }
}

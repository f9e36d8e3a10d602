/*
 * Loads the latest news item and an optional sponsor for the news page, and exposes loading, error
 * and empty states for binding. The constructor starts LoadAsync without awaiting it, and the same
 * method also backs the refresh command. IsLoading starts as true, so the view never shows the
 * empty state before the first load has finished.
 */
using System.Diagnostics;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obderel.Api;
using Obderel.App.Services;

namespace Obderel.App.ViewModels;

public sealed partial class NewsViewModel : ObservableObject
{
    public const string DiscordUrl = "https://discord.gg/exampleinvite";

    private readonly ShellViewModel _shell;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isLoading = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PublishedText), nameof(IsEmpty))]
    private NewsItem? _latest;

    [ObservableProperty]
    private Sponsor? _sponsor;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private string? _error;

    /// <summary>
    /// HasSponsorLink has no attribute tying it to Sponsor, so this generated hook raises its
    /// change notification by hand.
    /// </summary>
    partial void OnSponsorChanged(Sponsor? value) => OnPropertyChanged(nameof(HasSponsorLink));

    public string? PublishedText => Latest?.PublishedAt?.ToLocalTime().ToString("MMMM d, yyyy");

    /// <summary>
    /// True only once loading has finished with no error and no news item, for example after a
    /// successful call that returned null.
    /// </summary>
    public bool IsEmpty => !IsLoading && Error is null && Latest is null;

    public string Version => AppServices.Version;

    public string ModeText =>
        _shell.IsSandbox
            ? (_shell.IsDemo ? "Demo mode" : "Preview mode")
            : "Full access";

    public bool HasSponsorLink => Sponsor?.LinkUrl is not null;

    public NewsViewModel(ShellViewModel shell)
    {
        _shell = shell;
        LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsLoading = true;
        Error = null;

        try
        {
            // Both requests start before either one is awaited, so they run at the same time, and
            // new installs skip the sponsor request entirely.
            var newsTask = _shell.Services.Api.GetLatestNewsAsync();
            var sponsorTask = _shell.Services.Settings.IsNewInstall
                ? Task.FromResult<Sponsor?>(null)
                : _shell.Services.Api.GetSponsorAsync();
            Latest = await newsTask;
            // Any sponsor failure is swallowed here, so it cannot replace news that has already
            // loaded with the error message.
            try { Sponsor = await sponsorTask; } catch { Sponsor = null; }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Error = "Couldn't load news right now.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void OpenDiscord() => OpenExternal(DiscordUrl);

    [RelayCommand]
    private void OpenSponsor()
    {
        // Only absolute http or https links are opened; relative strings and other schemes are
        // ignored without any message.
        if (Sponsor?.LinkUrl is { } raw
            && Uri.TryCreate(raw, UriKind.Absolute, out var link)
            && link.Scheme is "https" or "http")
        {
            OpenExternal(link.AbsoluteUri);
        }
    }

    private static void OpenExternal(string url)
        => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}

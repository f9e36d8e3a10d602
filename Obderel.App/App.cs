/*
 * Starts the WPF application and defines the value converters its XAML binds through. OnStartup
 * may hand off to an elevated relaunch and quit. Otherwise it hooks the dispatcher exception
 * handler, zeroes the motion durations when animation is off, builds the services and loads cached
 * config. It then shows the main window and only after that starts telemetry, usage reporting,
 * config refresh and update preparation, none of which are awaited. Unhandled UI exceptions and a
 * ready update both reach the user as toasts through the main view model. Apart from EnumIs and
 * Not, the converters are one-way.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Data;
using Obderel.App.Services;
using Obderel.App.ViewModels;
using Obderel.App.Views;
using Obderel.Core.Tweaks;

namespace Obderel.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // When this returns true, the instance shuts down before base startup, the exception
        // handler or any service exists.
        if (AppServices.TryRelaunchElevated(e.Args))
        {
            Shutdown();
            return;
        }
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandled;
        // Runs before any view is created, so views that read MotionFast, MotionMedium or
        // MotionSlow see zero durations. The switch is matched case-insensitively, so
        // "--Reduced-Motion" also counts.
        if (!SystemParameters.ClientAreaAnimation
            || e.Args.Contains("--reduced-motion", StringComparer.OrdinalIgnoreCase))
            foreach (var key in new[] { "MotionFast", "MotionMedium", "MotionSlow" })
                Resources[key] = new Duration(TimeSpan.Zero);
        var services = AppServices.Create(e.Args);
        // Cached config is loaded synchronously before the view model is built; the refresh only
        // starts after the window is shown.
        services.Config.LoadCached();
        var main = new MainViewModel(services);
        MainWindow = new MainWindow { DataContext = main };
        MainWindow.Show(); // never gate the window on network: config/telemetry load in the background
        services.Telemetry.Start();
        services.Usage.ReportLaunchAsync();
        services.Config.RefreshAsync();
        // The task is discarded so startup does not wait for the download.
        _ = PrepareUpdateAsync(services, main);
    }

    /// <summary>Download the next version in the background; the installer waits until the next launch.</summary>
    private static async Task PrepareUpdateAsync(AppServices services, MainViewModel main)
    {
        var version = await services.Updates.PrepareUpdateAsync();
        // A null version means nothing was prepared, so no toast is shown.
        if (version != null)
            main.Toast("Update ready", $"Obderel {version} installs the next time you open Obderel.",
                ToastKind.Info, false);
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps the app running after any UI-thread exception. The
        // message is shown only when the main window's DataContext is a MainViewModel; otherwise
        // it is dropped silently.
        e.Handled = true;
        if (MainWindow?.DataContext is MainViewModel main)
            main.Toast("Something went wrong", e.Exception.Message, ToastKind.Error, false);
    }
}

public sealed class BoolToVisibility : IValueConverter
{
    public bool Invert { get; set; }
    /// <summary>
    /// Parsed as (value is true) ^ Invert, so a null or non-bool value counts as false. With Invert
    /// set, true gives Collapsed.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        value is true ^ Invert ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class HasValueToVisibility : IValueConverter
{
    public bool Invert { get; set; }
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Null, "" and int 0 count as empty. Any other value, including false or 0.0, counts as
        // present.
        var has = value switch { null => false, string s => s.Length > 0, int i => i != 0, _ => true };
        return has ^ Invert ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>True when the bound enum equals the converter parameter (XAML radio/segment selection).</summary>
public sealed class EnumIs : IValueConverter
{
    /// <summary>
    /// Compares the enum name with the parameter text, case-sensitively.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        string.Equals(value?.ToString(), p?.ToString(), StringComparison.Ordinal);
    /// <summary>
    /// Only a checked control writes back, by parsing the parameter as the target enum. Unchecking
    /// returns DoNothing, so the deselected radio never overwrites the value.
    /// </summary>
    public object ConvertBack(object value, Type t, object p, CultureInfo c) =>
        value is true && p is string name ? Enum.Parse(t, name) : Binding.DoNothing;
}

public sealed class FindingBrush : IValueConverter
{
    /// <summary>
    /// Good maps to Success and Suggestion to Accent. Any other level, or a value that is not a
    /// FindingLevel, maps to Info.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        Application.Current.FindResource(value is FindingLevel lvl
            ? lvl switch { FindingLevel.Good => "Success", FindingLevel.Suggestion => "Accent", _ => "Info" }
            : "Info");
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class FindingGlyph : IValueConverter
{
    /// <summary>
    /// Uses the same level split as FindingBrush. The last glyph covers every other level and
    /// non-FindingLevel values.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => value is FindingLevel lvl
        ? lvl switch { FindingLevel.Good => "\uE73E", FindingLevel.Suggestion => "\uE8BE", _ => "\uE946" }
        : "\uE946";
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Maps a status <see cref="Tone"/> to a shared theme brush.</summary>
public sealed class ToneBrush : IValueConverter
{
    /// <summary>Which theme surface to resolve: Fg (default), Soft or Line.</summary>
    public string Part { get; set; } = "Fg";

    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // A value that is not a Tone falls back to the enum's zero value.
        var tone = value is Tone tn ? tn : 0;
        if (tone == Tone.Neutral)
            return Application.Current.FindResource(Part switch
            { "Soft" => "SurfaceRaised", "Line" => "BorderSubtle", _ => "TextSecondary" });
        // Other tones resolve by name plus a suffix. For example, a tone named Warning with Part
        // "Soft" looks up WarningSoft, while any Part other than Soft or Line looks up Warning.
        var name = tone.ToString();
        return Application.Current.FindResource(Part switch
        { "Soft" => name + "Soft", "Line" => name + "Line", _ => name });
    }
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class FileNameConverter : IValueConverter
{
    /// <summary>
    /// A non-string gives "". For example, C:\a\b.txt gives b.txt.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => value is not string s
        ? "" : Path.GetFileName(s);
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class ArrowBrush : IValueConverter
{
    /// <summary>
    /// Only true selects Success; false, null and other values select Accent.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        Application.Current.FindResource(value is true ? "Success" : "Accent");
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class IsNull : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c) => value is null;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class AllFalse : IMultiValueConverter
{
    public bool Invert { get; set; }
    /// <summary>
    /// Visible only when every value equals Invert. With Invert false, no value may be true; with
    /// Invert true, all must be true. An empty array passes.
    /// </summary>
    public object Convert(object[] values, Type t, object p, CultureInfo c) =>
        values.All(v => (v is true) == Invert) ? Visibility.Visible : Visibility.Collapsed;
    public object[] ConvertBack(object value, Type[] t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class Not : IValueConverter
{
    /// <summary>
    /// A null or non-bool value converts to true. ConvertBack mirrors Convert, so two-way bindings
    /// work.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => value is not true;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => value is not true;
}

/// <summary>Picks from a "A|B" converter parameter — False|True order.</summary>
public sealed class PickText : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // A null parameter acts as "|", giving empty text. For example, "Off|On" yields On for
        // true and Off otherwise, and a parameter without '|' yields the same text for both.
        var parts = ((string)p ?? "|").Split('|');
        return value is true ? parts[^1] : parts[0];
    }
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Splits a Windows path into its folder part and file-name part, for the
/// dimmed-folder-prefix rendering; <see cref="Parent"/> picks which half to return.</summary>
public sealed class PathPart : IValueConverter
{
    public bool Parent { get; set; }
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        var path = value as string ?? "";
        // Only backslashes split the path. For example, C:\Games\x.exe gives x.exe as the name
        // part and C:\Games as the folder. A path with no backslash has an empty folder, which
        // "vis" turns into Collapsed.
        var cut = path.Contains('\\') ? path.LastIndexOf('\\') : -1;
        if (!Parent)
            return cut < 0 ? path : path[(cut + 1)..];
        var dir = cut < 0 ? "" : path[..cut];
        return p as string == "vis" ? (dir.Length > 0 ? Visibility.Visible : Visibility.Collapsed) : dir;
    }
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

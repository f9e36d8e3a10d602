/*
 * The releases folder is rescanned on every request, and only zips whose names parse as a Version
 * count. The newest is picked by Version order, not by name.
 */
using System.Security.Cryptography;

namespace Obderel.Stubs;

/// <summary>
/// The update API the updater calls under <c>/api/update/</c>: the newest version, a version's
/// zip and its SHA-256, from a folder holding one <c>&lt;version&gt;.zip</c> per release.
/// </summary>
public static class UpdateApi
{
    public static void Map(WebApplication app, string releases)
    {
        app.MapGet("/api/update/version", () =>
            Versions(releases).MaxBy(v => v.Number) is { } newest
                ? Results.Json(new { version = newest.Name })
                : Results.NotFound());

        app.MapGet("/api/update/{version}/download", (string version) =>
            Release(releases, version) is { } zip ? Results.File(zip, "application/zip") : Results.NotFound());

        app.MapGet("/api/update/{version}/checksum", (string version) =>
            Release(releases, version) is { } zip
                ? Results.Json(new { checksum = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(zip))) })
                : Results.NotFound());
    }

    private static IEnumerable<(string Name, Version Number)> Versions(string releases) =>
        Directory.Exists(releases)
            ? Directory.GetFiles(releases, "*.zip")
                .Select(f => Path.GetFileNameWithoutExtension(f))
                .Where(n => Version.TryParse(n, out _))
                .Select(n => (n, Version.Parse(n)))
            : [];

    private static string? Release(string releases, string version) =>
        Versions(releases).Any(v => v.Name == version) ? Path.GetFullPath(Path.Combine(releases, version + ".zip")) : null;
}

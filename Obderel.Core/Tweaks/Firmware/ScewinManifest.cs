/*
 * Holds the expected archive hash and a hash for each extracted file, keyed by its name.
 */
namespace Obderel.Core.Tweaks.Firmware;

internal sealed record ScewinManifest(string Url, string ZipHash, IReadOnlyDictionary<string, string> Files)
{
    /// <summary>
    /// The dictionary uses ordinal comparison, so lookups must match the file name's exact case:
    /// "export.bat" would not find the "Export.bat" entry.
    /// </summary>
    internal static ScewinManifest Production { get; } = new(
        "https://files.example/scewin/5.05.01.0002.zip",
        "856F7356778501A5B6AAA97B17F3F713742A43ECC244B4FB2B6587E50A3DC0D3",
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["BOUTx64.exe"] = "2D78E7BB62FCAB44C54FE853F51E8836ADA45EA374027423BCB6D7A5DB46502B",
            ["amifldrv64.sys"] = "E7CBFB16261DE1C7F009431D374D90E9EB049BA78246E38BC4C8B9E06F324B6F",
            ["amigendrv64.sys"] = "FFC72F0BDE21BA20AA97BEE99D9E96870E5AA40CCE9884E44C612757F939494F",
            ["Export.bat"] = "89DA8A90A20BBED10687274C46E75432A6F29DBC4E9196F85B46B48B54305A74",
            ["Import.bat"] = "4C9E54D5983A1551B5199CE93D8572AD41D10C6AAD3023D11ABCCB89295E9AA9"
        });
}

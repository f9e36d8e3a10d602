namespace Obderel.Core.Tweaks;

/// <summary>Plain-English matching for the tweak search box, "add more fps", "fix lag", "wrong refresh rate".</summary>
public static class CatalogSearch
{
    /// <summary>
    /// Words here never count as search terms; the list mixes articles with generic verbs like
    /// "fix" and "optimize" that would otherwise match almost every tweak.
    /// </summary>
    private static readonly HashSet<string> Filler = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "my", "i", "to", "for", "of", "in", "on", "and", "is", "how",
        "fix", "get", "make", "more", "better", "best", "pc", "computer", "optimize",
        "optimization", "optimizations"
    };

    /// <summary>Words a whole category answers to, on top of each tweak's own title, summary and category.</summary>
    private static readonly Dictionary<TweakCategory, string[]> CategoryKeywords = new()
    {
        [TweakCategory.Fps] = ["fps", "frames", "framerate", "boost", "performance", "faster", "speed"],
        [TweakCategory.InputDelay] = ["lag", "latency", "input", "delay", "responsive", "mouse", "keyboard"],
        [TweakCategory.Network] = ["ping", "lag", "internet", "wifi", "network", "connection", "packet"],
        [TweakCategory.Bios] = ["bios", "uefi", "firmware"],
        [TweakCategory.General] = ["game", "games"],
    };

    /// <summary>Words specific tweaks answer to, added on top of their own title, summary and category.</summary>
    private static readonly Dictionary<int, string[]> Keywords = new()
    {
        [23] = ["fortnite", "valorant", "apex", "warzone", "cod", "overwatch", "fivem", "config", "settings"],
        [24] = ["fortnite", "potato", "textures"],
        [25] = ["stutter", "shader", "shaders", "cache"],

        [2] = ["clean", "cleanup", "junk", "temp", "space", "debloat", "storage", "disk"],
        [3] = ["stutter", "priority", "cpu", "gpu"],
        [11] = ["hz", "refresh", "monitor", "screen", "display", "144", "165", "240", "360"],
        [27] = ["power", "battery", "plan"],
        [21] = ["dns", "ping"],
        [22] = ["bios", "uefi"],
    };

    /// <summary>A human's words split into matchable terms: filler dropped and a token like "144hz" also matches as "hz".</summary>
    public static IReadOnlyList<string> Words(string query)
    {
        var words = new List<string>();
        // Any run of non-letters and non-digits is a separator, so "wi-fi" becomes "wi" and "fi",
        // and an all-punctuation query yields no words.
        foreach (var raw in System.Text.RegularExpressions.Regex.Split(query.ToLowerInvariant(),
            @"[^\p{L}\p{Nd}]+"))
        {
            // Empty pieces come from leading or trailing separators, for example " lag" splits
            // into "" and "lag".
            if (raw.Length == 0 || Filler.Contains(raw)) continue;
            words.Add(raw);
            // Splitting only at letter/digit boundaries leaves "144hz", which no keyword is,
            // therefore split the unit off the number too.
            var number = new string([.. raw.TakeWhile(char.IsDigit)]);
            // Only a leading digit run followed by letters is split: "144hz" adds "144" and "hz",
            // while "144" alone or "hz144" add nothing extra.
            if (number.Length > 0 && number.Length < raw.Length)
            {
                words.Add(number);
                words.Add(raw[number.Length..]);
            }
        }
        return words;
    }

    /// <summary>Tweak ids matching every content word, else any, else null so the catalog shows unfiltered.</summary>
    public static IReadOnlySet<int>? Search(string query, Func<TweakDefinition, string> categoryText,
        IEnumerable<TweakDefinition>? catalog = null)
    {
        // Every term from a token is required in the strict pass, so "144hz" must match on
        // "144hz", "144" and "hz" together.
        IReadOnlyList<string> words = Words(query);
        // A query of only filler or punctuation returns null, which shows the whole catalog
        // instead of an empty result.
        if (words.Count == 0) return null;

        List<TweakDefinition> all = [.. (catalog ?? Catalog.All)];
        // A tweak must match every word in this first pass; the looser any-word pass below runs
        // only when nothing survives.
        HashSet<int> every = [.. all.Where(t => words.All(w => WordMatches(t, w, categoryText(t)))).Select(t => t.Id)];
        if (every.Count > 0) return every;

        // This can be an empty set rather than null, meaning the query had words but nothing
        // matched.
        return new HashSet<int>(all.Where(t => words.Any(w => WordMatches(t, w, categoryText(t)))).Select(t => t.Id));
    }

    private static bool WordMatches(TweakDefinition t, string word, string category)
    {
        if (t.Title.Contains(word, StringComparison.OrdinalIgnoreCase)
            || t.Summary.Contains(word, StringComparison.OrdinalIgnoreCase)
            || category.Contains(word, StringComparison.OrdinalIgnoreCase))
            return true;

        // The category's words are checked before the tweak's own words, and a category with no
        // entry adds none.
        IEnumerable<string> extra = CategoryKeywords.GetValueOrDefault(t.Category, []);
        if (Keywords.TryGetValue(t.Id, out var own)) extra = extra.Concat(own);
        // A keyword of three or more letters also matches longer words that begin with it, so
        // "frame" misses but "framerates" matches "framerate"; "hz" needs an exact match.
        return extra.Any(k => word == k || (k.Length >= 3 && word.StartsWith(k, StringComparison.Ordinal)));
    }
}

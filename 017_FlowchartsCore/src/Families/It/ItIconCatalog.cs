using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flowcharts.Core.Families.It;

/// <summary>
/// Reads resource types back out of an icon name, using the IT icon list
/// embedded in this assembly. <see cref="Find"/> looks up the icon named by a
/// connector's text; <see cref="Guess"/> picks one for a resource name.
/// </summary>
public static class ItIconCatalog
{
    private const string ResourceName = "Flowcharts.Core.Families.It.it-icons.json";

    /// <summary>
    /// The embedded list is read once, on first use; a load failure surfaces from that first call.
    /// </summary>
    private static readonly Lazy<Catalog> Loaded = new(Load);

    public static IReadOnlyList<ItIcon> All => Loaded.Value.Icons;

    /// <summary>
    /// The icon named by the connector's text: an icon whose label has exactly
    /// the text's words, or whose Lucide name is the text, comes first. Only
    /// then are the icons' words, search words included, matched against it;
    /// null when nothing matches.
    /// </summary>
    public static ItIcon? Find(string text)
    {
        var words = Words(text, splitCase: false);
        if (words.Count == 0) return null;

        var c = Loaded.Value;
        // An exact label or Lucide name wins even over an icon whose words would cover more of the
        // text.
        return c.Icons.FirstOrDefault(i => Words(i.Label, splitCase: false).SequenceEqual(words)
                                        || string.Equals(i.LucideName, text.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? c.Best(text, includeSearchWords: true);
    }

    /// <summary>
    /// The icon best matching a resource name by the icons' own words (not
    /// their search words): the one covering most of the name's words, with
    /// the guessOrder rank breaking ties.
    /// </summary>
    public static ItIcon? Guess(string resourceName)
    {
        return Loaded.Value.Best(resourceName, false);
    }

    private static Catalog Load()
    {
        IconFile? file;
        using (var stream = typeof(ItIconCatalog).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"The IT icon list {ResourceName} is not embedded in {typeof(ItIconCatalog).Assembly.GetName().Name}."))
            file = JsonSerializer.Deserialize<IconFile>(stream);

        if (file is null)
            throw new InvalidOperationException($"The IT icon list {ResourceName} is empty.");

        var icons = file.Icons.Select(i => new ItIcon(i.Label, i.Lucide, Array.AsReadOnly(i.Words),
                    Array.AsReadOnly(i.SearchOnly))).ToArray();

        // Single throws when a guessOrder label names no icon or names two, and ToDictionary
        // throws when one icon is ranked twice, so the list fails to load rather than ranking by
        // accident.
        var rank = file.GuessOrder
            .Select((label, index) => (Icon: icons.Single(i => i.Label == label), Index: index))
            .ToDictionary(x => x.Icon, x => x.Index);

        // Every icon must have a rank, because Best looks the rank up for any icon that matches
        // and would throw on a missing one.
        if (rank.Count != icons.Length)
            throw new InvalidOperationException(
                $"The IT icon list {ResourceName} ranks {rank.Count} of its {icons.Length} icons in guessOrder.");

        return new Catalog(Array.AsReadOnly(icons), rank);
    }

    /// <summary>
    /// The loaded icons, each word and search word already split into terms,
    /// and the guessOrder rank of every icon.
    /// </summary>
    private sealed class Catalog(IReadOnlyList<ItIcon> icons, IReadOnlyDictionary<ItIcon, int> rank)
    {
        private readonly (ItIcon Icon, string[] Term, bool SearchOnly)[] _terms = icons
            .SelectMany(i => i.Words.Select(w => (i, Words(w, splitCase: false).ToArray(), false))
                .Concat(i.SearchWords.Select(w => (i, Words(w, splitCase: false).ToArray(), true))))
            .ToArray();
        private readonly IReadOnlyDictionary<ItIcon, int> _rank = rank;
        public IReadOnlyList<ItIcon> Icons { get; } = icons;

        /// <summary>
        /// <paramref name="includeSearchWords"/> matches the icons' search
        /// words along with their own words.
        /// </summary>
        public ItIcon? Best(string name, bool includeSearchWords)
        {
            // An empty or separator-only name gives no words and so no icon.
            var split = Words(name, splitCase: true);
            if (split.Count == 0) return null;
            var whole = Words(name, splitCase: false);
            var runs = Runs(name);

            // Ranked by how many of the name's words a term covers, with the
            // guessOrder rank breaking a tie.
            return _terms
                .Where(t => includeSearchWords || !t.SearchOnly)
                .Select(t => (t.Icon, Covered: Covered(t.Term, split, whole, runs)))
                .Where(m => m.Covered > 0)
                .OrderByDescending(m => m.Covered)
                .ThenBy(m => _rank[m.Icon])
                .Select(m => m.Icon)
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// How many of a name's words an icon term answers for. A multi-word term
    /// answers for its whole length when it appears among the name's words; a
    /// single word answers for the longest run of joined words it matches.
    /// </summary>
    private static int Covered(string[] term, List<string> split, List<string> whole, List<(string Word, int Words)> runs)
    {
        if (term.Length > 1)
            return Contains(split, term) || Contains(whole, term) ? term.Length : 0;

        var best = 0;
        // Only a strictly longer run replaces the best, so for "WebServer" the term "webserver"
        // answers for 2 words while "web" answers for 1.
        foreach (var (word, words) in runs)
            if (words > best && SameWord(word, term[0])) best = words;
        return best;
    }

    /// <summary>
    /// Every run of consecutive words within each separator-free part of the
    /// name, joined together, with the number of words it holds.
    /// </summary>
    private static List<(string Word, int Words)> Runs(string name)
    {
        var runs = new List<(string Word, int Words)>();
        if (string.IsNullOrWhiteSpace(name)) return runs;

        // Every character that is not a letter or digit splits the name, so runs never join words
        // across a space, dash or dot.
        var breaks = name.Where(c => !char.IsLetterOrDigit(c)).Distinct().ToArray();
        foreach (var line in name.Split(breaks, StringSplitOptions.RemoveEmptyEntries))
        {
            var words = Words(line, splitCase: true);
            // A part of n words gives n(n+1)/2 runs; "AppWebServer" gives app, appweb,
            // appwebserver, web, webserver and server.
            for (var from = 0; from < words.Count; from++)
            {
                var run = new StringBuilder();
                for (var to = from; to < words.Count; to++)
                {
                    run.Append(words[to]);
                    runs.Add((run.ToString(), to - from + 1));
                }
            }
        }
        return runs;
    }

    private static bool Contains(IReadOnlyList<string> words, string[] term)
    {
        for (var start = 0; start + term.Length <= words.Count; start++)
        {
            var match = true;
            for (var i = 0; i < term.Length && match; i++)
                match = SameWord(words[start + i], term[i]);
            if (match) return true;
        }
        return false;
    }

    /// <summary>
    /// The word itself, its plural, or the word followed by a position number.
    /// </summary>
    private static bool SameWord(string word, string term)
    {
        // Plurals are tried by adding "s" or "es" to the term, so "servers" and "boxes" match, but
        // irregular plurals do not.
        if (word == term || word == term + "s" || word == term + "es") return true;
        var withoutPosition = word.TrimEnd("0123456789".ToCharArray());
        // A trailing number counts only when something is left before it and something was
        // actually trimmed, so "web2" matches "web" while "web" and "2" alone do not.
        return withoutPosition.Length > 0 && withoutPosition.Length < word.Length && withoutPosition == term;
    }

    private static List<string> Words(string name, bool splitCase)
    {
        var words = new List<string>();
        if (string.IsNullOrWhiteSpace(name)) return words;

        var current = new StringBuilder();
        void Flush()
        {
            // Words are lowercased here, so all matching is case-insensitive provided the
            // catalogue terms are lowercase.
            if (current.Length > 0) words.Add(current.ToString().ToLowerInvariant());
            current.Clear();
        }

        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (!char.IsLetterOrDigit(c)) { Flush(); continue; }
            // Case splits happen only inside a word already started, so a leading capital never
            // makes an empty word.
            if (splitCase && current.Length > 0 && char.IsUpper(c) && StartsWord(name, i))
                Flush();
            current.Append(c);
        }
        Flush();
        return words;
    }

    /// <summary>
    /// Whether an uppercase letter begins a new word when camel case is being
    /// split: the one before it must look like the end of something else.
    /// </summary>
    private static bool StartsWord(string name, int i)
    {
        var prev = name[i - 1];
        return char.IsLower(prev)
            || char.IsDigit(prev)
            || (char.IsUpper(prev) && i + 1 < name.Length && char.IsLower(name[i + 1]));
    }

    private sealed record IconFile(
        [property: JsonPropertyName("icons")] IconEntry[] Icons,
        [property: JsonPropertyName("guessOrder")] string[] GuessOrder);

    private sealed record IconEntry(
        [property: JsonPropertyName("label")] string Label,
        [property: JsonPropertyName("lucide")] string Lucide,
        [property: JsonPropertyName("words")] string[] Words,
        [property: JsonPropertyName("searchOnly")] string[] SearchOnly);
}

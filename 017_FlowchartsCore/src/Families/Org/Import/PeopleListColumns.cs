using System.Text.RegularExpressions;

namespace Flowcharts.Core.Families.Org.Import;

/// <summary>
/// Which column of a people list holds which attribute: the first row is a header when a
/// cell is recognized, otherwise the columns are positional (name, title, manager).
/// </summary>
public sealed class PeopleListColumns
{
    private readonly Dictionary<PeopleListColumn, int> _indexes;

    private PeopleListColumns(Dictionary<PeopleListColumn, int> indexes, bool hasHeader)
    {
        _indexes = indexes;
        HasHeader = hasHeader;
    }

    /// <summary>The headers were recognized; the first row is not data.</summary>
    public bool HasHeader { get; }

    public bool Has(PeopleListColumn column) => _indexes.ContainsKey(column);

    /// <summary>The zero-based cell position, or -1 when the column is absent.</summary>
    public int IndexOf(PeopleListColumn column) => _indexes.TryGetValue(column, out var index) ? index : -1;

    /// <summary>The recognized columns.</summary>
    public IReadOnlyCollection<PeopleListColumn> Present => _indexes.Keys;

    /// <summary>A name is used, whether as one cell or as both name parts.</summary>
    public bool CanName => Has(PeopleListColumn.Name) || Has(PeopleListColumn.FirstName)
        || Has(PeopleListColumn.LastName);

    /// <summary>
    /// Reporting is recorded as ids, not by matching names, when both the id and the manager
    /// id are present.
    /// </summary>
    public bool ManagersById => Has(PeopleListColumn.Id) && Has(PeopleListColumn.ManagerId);

    /// <summary>
    /// Recognizes the header row, returning null when the row is not a header, so the
    /// caller falls back to <see cref="Positional"/>.
    /// </summary>
    /// <remarks>
    /// A lone recognized cell that is not a name does not make a header row. With no name
    /// column recognized, the first unrecognized cell is taken as the name.
    /// </remarks>
    public static PeopleListColumns? Detect(IReadOnlyList<string> firstRow)
    {
        ArgumentNullException.ThrowIfNull(firstRow);

        var indexes = new Dictionary<PeopleListColumn, int>();
        for (var i = 0; i < firstRow.Count; i++)
        {
            var column = Classify(firstRow[i]);
            // When two cells map to the same column, the leftmost wins; later duplicates are
            // ignored.
            if (column != PeopleListColumn.None && !indexes.ContainsKey(column))
            {
                indexes[column] = i;
            }
        }
        if (indexes.Count == 0)
        {
            return null;
        }
        // One recognized cell counts as a header only when it is a name part, so a data row
        // holding just an email or id is not taken for headers.
        if (indexes.Count == 1 && !indexes.ContainsKey(PeopleListColumn.Name)
            && !indexes.ContainsKey(PeopleListColumn.FirstName)
            && !indexes.ContainsKey(PeopleListColumn.LastName))
        {
            // A lone email or id cell under a data row is not a header row.
            return null;
        }

        // The fallback name is the first cell left unclaimed by recognized columns. If every cell
        // was recognized, no name column is set and CanName stays false.
        if (!indexes.ContainsKey(PeopleListColumn.Name)
            && !indexes.ContainsKey(PeopleListColumn.FirstName)
            && !indexes.ContainsKey(PeopleListColumn.LastName))
        {
            for (var i = 0; i < firstRow.Count; i++)
            {
                if (!indexes.ContainsValue(i))
                {
                    indexes[PeopleListColumn.Name] = i;
                    break;
                }
            }
        }
        return new PeopleListColumns(indexes, hasHeader: true);
    }

    /// <summary>No header row: the positional layout, name, title, manager.</summary>
    public static PeopleListColumns Positional(int cellCount)
    {
        var indexes = new Dictionary<PeopleListColumn, int>();
        // Columns past the row's cell count are left out, so a one-cell row gives just Name and a
        // two-cell row gives Name and Title.
        if (cellCount > 0)
        {
            indexes[PeopleListColumn.Name] = 0;
        }
        if (cellCount > 1)
        {
            indexes[PeopleListColumn.Title] = 1;
        }
        if (cellCount > 2)
        {
            indexes[PeopleListColumn.Manager] = 2;
        }
        return new PeopleListColumns(indexes, hasHeader: false);
    }

    /// <summary>
    /// One header cell's column, ignoring case, spacing, and separators; <c>None</c> for
    /// anything unrecognized.
    /// </summary>
    public static PeopleListColumn Classify(string header)
        => Synonyms.TryGetValue(Normalize(header), out var column) ? column : PeopleListColumn.None;

    internal static string Normalize(string header)
    {
        if (string.IsNullOrWhiteSpace(header))
        {
            return string.Empty;
        }
        // Outer quotes and a byte order mark are stripped so the first header of a file that
        // starts with a BOM still matches; trailing markers such as "Name:" or "ID#" are dropped.
        var trimmed = header.Trim().Trim('"', '\'', '\uFEFF').TrimEnd(':', '*', '#').Trim();
        // Runs of whitespace, underscores, hyphens, dots and slashes become one space, so
        // "Employee_ID" and "employee-id" both normalize to "employee id".
        var spaced = Separators.Replace(trimmed, " ").Trim().ToLowerInvariant();
        // This joins the split spelling after separators become spaces, so "E-mail Address" ends
        // as "email address".
        return spaced.Replace("e mail", "email", StringComparison.Ordinal);
    }

    private static IReadOnlyDictionary<string, PeopleListColumn> BuildSynonyms()
    {
        var map = new Dictionary<string, PeopleListColumn>(StringComparer.Ordinal);
        void Add(PeopleListColumn column, params string[] words)
        {
            foreach (var word in words)
            {
                // A later Add would overwrite an earlier mapping for the same word; as written,
                // every word appears only once.
                map[word] = column;
            }
        }
        Add(PeopleListColumn.Name, "name", "full name", "employee", "person",
            "employee name", "person name", "staff", "staff name");
        Add(PeopleListColumn.Title, "title", "job title", "role", "position", "job", "job role");
        // Manager email headers map to Manager, not to ManagerId, so those cells are taken as
        // manager names.
        Add(PeopleListColumn.Manager, "manager", "reports to", "manager name", "line manager",
            "parent", "supervisor", "reporting manager", "reports to name",
            "manager email", "reports to email");
        Add(PeopleListColumn.Id, "id", "employee id", "employee number", "worker id", "emp id",
            "employee no", "staff id", "person id");
        Add(PeopleListColumn.ManagerId, "manager id", "reports to id", "supervisor id",
            "parent id", "manager employee id", "line manager id");
        Add(PeopleListColumn.FirstName, "first name", "given name", "first", "forename");
        Add(PeopleListColumn.LastName, "last name", "surname", "family name", "last");
        Add(PeopleListColumn.Email, "email", "work email", "email address", "mail");
        Add(PeopleListColumn.Department, "department", "dept", "team", "function");
        Add(PeopleListColumn.Location, "location", "office", "site", "city");
        Add(PeopleListColumn.Description, "description", "notes", "note", "bio", "about", "summary");
        Add(PeopleListColumn.OpenRole, "open role", "open", "vacant", "vacancy", "open position",
            "is open role", "hiring");
        // Each photo word also matches with url, link or address after it, such as "photo url" or
        // "avatar link".
        foreach (var photo in new[] { "photo", "avatar", "image", "picture", "headshot" })
        {
            Add(PeopleListColumn.Photo, photo, $"{photo} url", $"{photo} link", $"{photo} address");
        }
        // The bare words "url" and "link" are taken as photo columns too.
        Add(PeopleListColumn.Photo, "url", "link");
        return map;
    }

    private static readonly Regex Separators = new Regex(@"[\s_\-./]+", RegexOptions.Compiled);

    /// <summary>
    /// Declared after Separators so that static initializers run in text order and the regex exists
    /// before any Normalize call.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, PeopleListColumn> Synonyms = BuildSynonyms();
}

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Flowcharts.Core.Families.Org.Model;

namespace Flowcharts.Core.Families.Org.Import;

/// <summary>
/// The people list (<c>docs/product-spec/007-roster-from-a-list.md</c>): rows into org people.
/// A database or directory export is the normal input here, and the administrator did not
/// produce it for us - so the reader forgives first and only then reports.
/// </summary>
/// <remarks>
/// Rows are merged only when they share an id or an address. Everything the parser cannot
/// resolve it reports as a warning, rather than guessing.
/// </remarks>
public sealed class PeopleListParser(Func<string>? newId = null)
{
    // Eight lower-case hexadecimal characters.
    private const int IdLength = 8;

    /// <summary>
    /// A null factory falls back to the random eight-character id; a caller that passes one can
    /// make ids repeatable, which a test needs to compare whole results.
    /// </summary>
    private readonly Func<string> _newId = newId ?? NewId;

    /// <summary>An id with the shape every generated identifier in the product has.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..IdLength];

    /// <summary>Read a list from its text, having first decided which separator it used.</summary>
    public PeopleListResult Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The separator is chosen once for the whole text, so every row is split the same way even
        // when a row carries no separator at all.
        var rows = DelimitedText.ReadRows(text, DelimitedText.DetectSeparator(text));
        return Parse(rows);
    }

    /// <summary>Read a list from rows already split into cells, so an Excel sheet needs no second reader.</summary>
    public PeopleListResult Parse(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var warnings = new List<PeopleListWarning>();

        // Trim every cell before anything else looks at it: a header is matched by name, and a
        // name a human typed can wear the spaces the export inherited from a form field.
        var data = rows
            .Select(r => (IReadOnlyList<string>)[.. r.Select(c => (c ?? "").Trim())])
            .Where(r => r.Any(c => c.Length > 0))
            .ToList();
        // Input that is nothing but blank rows gives an empty result with no warning and no
        // refusal; a sheet with zero columns is reported for it.
        if (data.Count == 0) return Empty(PeopleListColumns.Positional(0), warnings);

        // Only the first non-blank row is tried as a header, so a title line above the real header
        // makes the whole list positional.
        var columns = PeopleListColumns.Detect(data[0]);
        if (columns is null)
        {
            // No header is a normal thing for this to be: a column list someone pasted has none.
            // The columns are taken by position instead, and the administrator is told so.
            columns = PeopleListColumns.Positional(data.Max(r => r.Count));
            warnings.Add(new(PeopleListWarningKind.NoHeader, PeopleListTexts.NoHeader, 0));
        }
        else
        {
            // Row numbers count from the first data row, so the header must be gone before
            // ReadDrafts numbers anything.
            data.RemoveAt(0);
        }

        // The order of these passes matters: groups must exist before managers resolve to a
        // group's keeper, and the merge compares managers that have already been resolved.
        var drafts = ReadDrafts(data, columns, warnings);
        AssignGroups(drafts);
        ResolveManagers(drafts, columns, warnings);
        MergeDuplicates(drafts, warnings);
        WarnDuplicateNames(drafts, warnings);

        // The loop check runs on kept rows only, after merging, because a merge can close a loop
        // that no single row shows.
        var loop = FindLoop(drafts);
        if (loop is not null)
        {
            return new PeopleListResult
            {
                Columns = columns,
                Rows = [.. drafts.Select(d => d.ToRow(null))],
                People = [],
                Warnings = warnings,
                Refusal = new(loop, PeopleListTexts.Loop(loop)),
            };
        }

        return Finish(drafts, columns, warnings);
    }

    private static List<Draft> ReadDrafts(
        List<IReadOnlyList<string>> dataRows, PeopleListColumns columns, List<PeopleListWarning> warnings)
    {
        var drafts = new List<Draft>(dataRows.Count);
        for (var i = 0; i < dataRows.Count; i++)
        {
            var cells = dataRows[i];
            string Cell(PeopleListColumn column)
            {
                var index = columns.IndexOf(column);
                // A row shorter than the header reads its missing columns as empty rather than
                // failing on the index.
                return index >= 0 && index < cells.Count ? cells[index] : "";
            }

            // A name in one column beats first and last held in two.
            var name = Cell(PeopleListColumn.Name);
            if (name.Length == 0)
            {
                name = string.Join(' ', new[] { Cell(PeopleListColumn.FirstName), Cell(PeopleListColumn.LastName) }
                    .Where(s => s.Length > 0));
            }

            var draft = new Draft
            {
                RowNumber = i + 1,
                Cells = cells,
                Name = name,
                Title = Cell(PeopleListColumn.Title),
                Department = Cell(PeopleListColumn.Department),
                Location = Cell(PeopleListColumn.Location),
                Email = Cell(PeopleListColumn.Email),
                EmployeeId = Cell(PeopleListColumn.Id),
                Description = Cell(PeopleListColumn.Description),
                PhotoSource = Cell(PeopleListColumn.Photo),

                // Whichever reference the list gives - and a database export has both, with an id
                // that is the stable way to say who someone reports to when two people share a name.
                ManagerRef = columns.ManagersById ? Cell(PeopleListColumn.ManagerId) : Cell(PeopleListColumn.Manager),
            };
            // Either sign is enough to mark a vacancy: a name such as "Open - Designer", or a
            // truthy cell in the open-role column.
            draft.OpenRole = OpenRoleName.IsMatch(name) || Truthy.Contains(Cell(PeopleListColumn.OpenRole));

            if (name.Length == 0)
            {
                // A nameless row stays in the list so its row number still lines up with the
                // sheet, but every later pass filters it out.
                draft.Skipped = true;
                warnings.Add(new(PeopleListWarningKind.NoName, PeopleListTexts.NoName(draft.RowNumber), draft.RowNumber));
            }

            drafts.Add(draft);
        }

        return drafts;
    }

    // Manager is resolved after every row is read, because a list is not in management order -
    // the people a person reports to are often further down it.
    private static void ResolveManagers(List<Draft> drafts, PeopleListColumns columns, List<PeopleListWarning> warnings)
    {
        var kept = drafts.Where(d => !d.Skipped).ToList();
        // Ids keep their first holder only; duplicates of an id are grouped into one person in any
        // case, so the first row is as good as any.
        var byId = FirstByKey(kept, d => d.EmployeeId);
        var byEmail = AllByKey(kept, d => d.Email);
        var byName = AllByKey(kept, d => d.Name);

        foreach (var draft in kept)
        {
            if (draft.ManagerRef.Length == 0) continue;

            // The id when the list has one, the address when the reference looks like an address
            // and the list has addresses, the name otherwise - and a reference that fits people
            // who can be told apart is reported rather than guessed.
            Draft? target;
            if (columns.ManagersById)
            {
                target = Lookup(byId, draft.ManagerRef);
            }
            else
            {
                var candidates = LookupAll(
                    draft.ManagerRef.Contains('@') && columns.Has(PeopleListColumn.Email) ? byEmail : byName,
                    draft.ManagerRef);
                // Ambiguity applies only to name and address lookups; an id lookup gives a single
                // row by construction.
                if (CannotChoose(candidates))
                {
                    warnings.Add(new(
                        PeopleListWarningKind.AmbiguousManager,
                        PeopleListTexts.AmbiguousManager(draft.Name, draft.ManagerRef),
                        draft.RowNumber));
                    continue;
                }

                // When there are several candidates and none can be told apart, the first row in
                // the list is taken without a warning.
                target = candidates.Count > 0 ? candidates[0] : null;
            }

            if (target is null)
            {
                warnings.Add(new(
                    PeopleListWarningKind.MissingManager,
                    PeopleListTexts.MissingManager(draft.Name, draft.ManagerRef),
                    draft.RowNumber));
                continue;
            }

            // A reference resolves to the row that stands for the whole group, whichever of the
            // group's rows the administrator wrote down.
            target = target.Group;
            // Comparing groups rather than rows also catches a person whose manager is another of
            // their own duplicate rows.
            if (ReferenceEquals(target, draft.Group))
            {
                warnings.Add(new(PeopleListWarningKind.SelfManager, PeopleListTexts.SelfManager(draft.Name), draft.RowNumber));
                continue;
            }

            draft.Manager = target;
        }
    }

    // Rows that plainly describe one person - the same id, or the same id-less email address -
    // become one person (spec 007).
    private static void AssignGroups(List<Draft> drafts)
    {
        var kept = drafts.Where(d => !d.Skipped).ToList();
        foreach (var draft in kept)
        {
            // Every kept row starts as its own group, so a skipped row is the only kind whose
            // Group stays null.
            draft.Group = draft;
        }

        var byId = new Dictionary<string, Draft>(StringComparer.Ordinal);
        foreach (var draft in kept)
        {
            // Ids are compared through NameKey, so " e12 " and "E12" are one person.
            var id = NameKey(draft.EmployeeId);
            if (id.Length == 0) continue;

            if (byId.TryGetValue(id, out var keeper))
            {
                draft.Group = keeper;
            }
            else
            {
                byId[id] = draft;
            }
        }

        // An address names at most one person: an id-less row whose address belongs to exactly
        // one identified person is that person, and id-less rows that share an address no
        // identified person has are one person among themselves.
        var keepers = new Dictionary<string, HashSet<Draft>>(StringComparer.Ordinal);
        foreach (var draft in kept)
        {
            var email = NameKey(draft.Email);
            // Only rows that have an id claim an address here; id-less rows are matched against
            // these claims in the next loop.
            if (email.Length == 0 || NameKey(draft.EmployeeId).Length == 0) continue;
            if (!keepers.TryGetValue(email, out var group)) keepers[email] = group = [];
            group.Add(draft.Group);
        }

        var keptByName = new Dictionary<string, Draft>(StringComparer.Ordinal);
        foreach (var draft in kept)
        {
            if (NameKey(draft.EmployeeId).Length > 0) continue;

            var email = NameKey(draft.Email);
            if (email.Length != 0)
            {
                if (keepers.TryGetValue(email, out var group))
                {
                    // An address claimed by two or more identified people leaves the id-less row
                    // on its own, because it could belong to either.
                    if (group.Count == 1) draft.Group = group.First();
                    continue;
                }

                // The dictionary is keyed by address despite its name: the first id-less row seen
                // with an address becomes the one its later namesakes join.
                if (keptByName.TryGetValue(email, out var once)) draft.Group = once;
                else keptByName[email] = draft;
            }
        }

        // Whoever claimed a group first, the earliest row becomes its keeper. Example: rows 5 and
        // 2 share an id, and row 2 keeps both.
        foreach (var group in kept.GroupBy(d => d.Group))
        {
            var keeper = group.MinBy(d => d.RowNumber)!;
            foreach (var draft in group) draft.Group = keeper;
        }
    }

    private static void MergeDuplicates(List<Draft> drafts, List<PeopleListWarning> warnings)
    {
        foreach (var merged in drafts.Where(d => !d.Skipped && !ReferenceEquals(d.Group, d)))
        {
            var keeper = merged.Group;
            // Fields are filled only where the keeper has none, so the keeper's own values always
            // win over a merged row's.
            if (keeper.EmployeeId.Length == 0) keeper.EmployeeId = merged.EmployeeId;
            if (keeper.Email.Length == 0) keeper.Email = merged.Email;
            merged.MergedInto = keeper;

            // Rows that agree on the manager are a plain duplicate; rows that disagree are
            // reported as one person with two managers.
            if (ReferenceEquals(keeper.Manager, merged.Manager) && (keeper.Manager is not null || NameKey(keeper.ManagerRef) == NameKey(merged.ManagerRef)))
            {
                warnings.Add(new(PeopleListWarningKind.DuplicateRow, PeopleListTexts.DuplicateRow(keeper.Name, keeper.RowNumber), merged.RowNumber));
            }
            else
            {
                warnings.Add(new(
                    PeopleListWarningKind.TwoManagers,
                    PeopleListTexts.TwoManagers(keeper.Name, ManagerLabel(keeper), ManagerLabel(merged), keeper.Manager is null),
                    merged.RowNumber));
            }
        }
    }

    // Two people who happen to share a name are not one person, so nothing is merged; but an
    // administrator who meant one has to be told there are two, or the org chart shows it twice
    // without a word of explanation.
    private static void WarnDuplicateNames(List<Draft> drafts, List<PeopleListWarning> warnings)
    {
        foreach (var group in drafts.Where(d => !d.Skipped && d.MergedInto is null).GroupBy(d => NameKey(d.Name), StringComparer.Ordinal))
        {
            // Only rows without an id or an address count: a shared name with some other key is
            // taken as two people, and nothing is said.
            if (group.Count(d => d.IdentityKey.Length == 0) < 2) continue;

            var first = group.First();
            warnings.Add(new(PeopleListWarningKind.DuplicateName, PeopleListTexts.DuplicateName(first.Name), first.RowNumber));
        }
    }

    // A reference loop is the one thing the import cannot paper over: there is no ordering in
    // which to put people in, so there is no chart. The walk looks for a manager reference that
    // comes back to a person it has already met.
    private static IReadOnlyList<string>? FindLoop(List<Draft> drafts)
    {
        var proven = new HashSet<Draft>();
        foreach (var start in drafts.Where(d => !d.Skipped && d.MergedInto is null))
        {
            var path = new List<Draft>();
            var onPath = new HashSet<Draft>();
            // Stopping at a proven row keeps the walk linear overall, because each chain beyond
            // that point is already known to end without a loop.
            for (Draft? step = start; step is not null && !proven.Contains(step); step = step.Manager?.Kept)
            {
                // Only the people on the cycle are named, not the lead-in. Example: the path A, B,
                // C followed by B gives B, C.
                if (!onPath.Add(step)) return path.Skip(path.IndexOf(step)).Select(d => d.Name).ToList();
                path.Add(step);
            }

            proven.UnionWith(path);
        }

        return null;
    }

    private PeopleListResult Finish(List<Draft> drafts, PeopleListColumns columns, List<PeopleListWarning> warnings)
    {
        var kept = drafts.Where(d => !d.Skipped && d.MergedInto is null).ToList();
        // Ids are handed out only after the loop check, so a refused list uses none, and every id
        // exists before any ManagerId reads it.
        foreach (var draft in kept) draft.Id = _newId();

        // Order is each person's place among the people who report to the same person, in the
        // rows' own order.
        var children = new Dictionary<Draft, int>();
        var remaining = 0;
        var people = new Dictionary<Draft, OrgPerson>();
        foreach (var draft in kept)
        {
            var manager = draft.Manager?.Kept;
            int order;
            if (manager is null)
            {
                // People with no manager share a single counter, so the roots number 0, 1, 2 in
                // the order of their rows.
                order = remaining++;
            }
            else
            {
                // A missing key leaves order at 0, so the first report of each manager is 0.
                children.TryGetValue(manager, out order);
                children[manager] = order + 1;
            }

            people[draft] = new()
            {
                Id = draft.Id,
                Name = draft.Name,
                Title = draft.Title,
                ManagerId = manager?.Id,
                Department = draft.Department,
                Location = draft.Location,
                Email = draft.Email,
                EmployeeId = draft.EmployeeId,
                OpenRole = draft.OpenRole,
                Description = draft.Description,
                Order = order,
            };
        }

        return new()
        {
            Columns = columns,
            Rows = [.. drafts.Select(d => d.ToRow(people.TryGetValue(d, out var person) ? person : null))],
            People = [.. kept.Select(d => people[d])],
            Warnings = warnings,
        };
    }

    private static PeopleListResult Empty(PeopleListColumns columns, List<PeopleListWarning> warnings) =>
        new() { Columns = columns, Rows = [], People = [], Warnings = warnings };

    // -- Resolution ------------------------------------------------------------------------------

    private static Dictionary<string, Draft> FirstByKey(List<Draft> drafts, Func<Draft, string> key)
    {
        var map = new Dictionary<string, Draft>(StringComparer.Ordinal);
        foreach (var draft in drafts)
        {
            var value = NameKey(key(draft));
            if (value.Length > 0 && !map.ContainsKey(value)) map[value] = draft;
        }

        return map;
    }

    private static Draft? Lookup(Dictionary<string, Draft> map, string reference) =>
        map.TryGetValue(NameKey(reference), out var draft) ? draft : null;

    private static Dictionary<string, List<Draft>> AllByKey(List<Draft> drafts, Func<Draft, string> key)
    {
        var map = new Dictionary<string, List<Draft>>(StringComparer.Ordinal);
        foreach (var draft in drafts)
        {
            var value = NameKey(key(draft));
            if (value.Length == 0) continue;
            if (!map.TryGetValue(value, out var rows)) map[value] = rows = [];
            rows.Add(draft);
        }

        return map;
    }

    private static List<Draft> LookupAll(Dictionary<string, List<Draft>> map, string reference) =>
        map.TryGetValue(NameKey(reference), out var rows) ? rows : [];

    // A name that is shared and carries no way to tell two people apart refuses, rather than
    // guessing; but a name shared by two rows that plainly describe one person is that person.
    private static bool CannotChoose(List<Draft> candidates) =>
        candidates.Select(c => c.Group).Distinct().Count() >= 2 && candidates.Any(c => NameKey(c.EmployeeId).Length > 0 || NameKey(c.Email).Length > 0);

    /// <summary>
    /// A resolved manager's name comes before the raw reference, so both sides of a disagreement
    /// are shown with the names the chart uses.
    /// </summary>
    private static string ManagerLabel(Draft draft) => draft.Manager?.Kept.Name is { Length: > 0 } name ? name : draft.ManagerRef is { Length: > 0 } reference ? reference : "no one";

    internal static string NameKey(string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : Regex.Replace(value.Trim(), @"\s+", " ").Normalize(NormalizationForm.FormC).ToUpper(CultureInfo.InvariantCulture);

    // A name that says the seat is vacant. Word-bounded from the right so a name such as
    // "Operations" does not read as "Open".
    private static readonly Regex OpenRoleName =
        new(@"^\s*(open|tbh|vacant|hiring)(?![\p{L}\p{N}])", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly HashSet<string> Truthy = new(StringComparer.OrdinalIgnoreCase)
    {
        "yes", "y", "true", "1", "x", "✓", "open", "vacant",
    };

    /// <summary>One row through the parse, before it has an id. Mutable: resolution is a pass.</summary>
    private sealed class Draft
    {
        public required int RowNumber;
        public required IReadOnlyList<string> Cells;
        public string Name = "";
        public string Title = "";
        public string Department = "";
        public string Location = "";
        public string Email = "";
        public string EmployeeId = "";
        public string Description = "";
        public string PhotoSource = "";
        public string ManagerRef = "";
        public bool OpenRole;

        public Draft? Manager;
        public Draft? MergedInto;
        public Draft? Group;
        public bool Skipped;
        public string Id = "";

        // What distinguishes two rows that describe one person while admitting the possibility of
        // two who don't: the same id where the list has one, the same id-less address otherwise.
        public string IdentityKey =>
            EmployeeId.Length > 0 ? "id:" + EmployeeId.ToUpperInvariant()
            : Email.Length > 0 ? "email:" + Email.ToUpperInvariant()
            : "";

        // Whichever row this one was merged into: chains are followed by everything that asks.
        public Draft Kept => MergedInto?.Kept ?? this;

        public PeopleListRow ToRow(OrgPerson? person) => new()
        {
            RowNumber = RowNumber,
            Person = person,
            ManagerRef = ManagerRef,
            ManagerRow = Manager?.Kept.RowNumber ?? 0,
            MergedIntoRow = MergedInto?.Kept.RowNumber ?? 0,
            PhotoSource = PhotoSource,
            Cells = Cells,
        };
    }
}

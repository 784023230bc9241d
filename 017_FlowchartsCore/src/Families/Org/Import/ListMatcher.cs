/*
 * Matches the rows of an imported people list against the people already in an org chart, and
 * works out which chart people the list updates, which people it adds and how managers change.
 * Match first turns parser warnings into problems and stops early if the list was refused. It then
 * indexes the chart by employee id, email and name, and resolves each row by id, then by unique
 * email, then by unique name, holding back chart people whose identity two sources contest. A
 * second pass picks each surviving row's manager, merges listed fields into matched people, hands
 * out order slots and records change lines. The updated chart plus the added people is then
 * rebuilt with OrgTree.Build to report loops, and everything is returned as a ListMatch.
 */
using Flowcharts.Core.Families.Org.Model;

namespace Flowcharts.Core.Families.Org.Import;

public static class ListMatcher
{
    /// <summary>
    /// Works in two passes over the list rows: resolve rows to chart people, then compute managers
    /// and field changes; a row that cannot be handled is skipped with a ListMatchProblem rather
    /// than failing the whole match.
    /// </summary>
    public static ListMatch Match(IReadOnlyList<OrgPerson> chart, PeopleListResult list)
    {
        ArgumentNullException.ThrowIfNull(chart);
        ArgumentNullException.ThrowIfNull(list);

        // MissingManager warnings are dropped here; AmbiguousManager and SelfManager rows are
        // gathered as sets below and reported in the manager pass, with wording that names the
        // manager being kept.
        var skipped = list.Warnings
            .Where(w => w.Kind is not (PeopleListWarningKind.MissingManager or PeopleListWarningKind.SelfManager or PeopleListWarningKind.AmbiguousManager))
            .Select(w => w.Kind == PeopleListWarningKind.NoName
                ? new ListMatchProblem(w.RowNumber, ListMatchTexts.NoName(w.RowNumber), true)
                : new ListMatchProblem(w.RowNumber, w.Message, false))
            .ToList();
        var ambiguousManager = RowsWith(list, PeopleListWarningKind.AmbiguousManager);
        var selfManager = RowsWith(list, PeopleListWarningKind.SelfManager);

        if (list.Refused)
        {
            // Refusal is read without a null check, so Refused implies Refusal is set; the chart
            // is returned with no updates or additions.
            skipped.Add(new ListMatchProblem(0, list.Refusal!.Message, true));
            return ListMatch.RefusedWith(chart, list.Refusal.LoopNames, skipped);
        }

        var index = new ChartIndex(chart);
        // Rows without a Person take part in neither pass, so no other row can be assigned them as
        // a manager through ManagerRow.
        var people = list.Rows.Where(r => r.Person is not null).ToList();
        var nameCounts = people
            .GroupBy(r => PeopleListParser.NameKey(r.Person!.Name), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        // Empty emails are left out, so an empty email never counts as shared between rows.
        var emailCounts = people
            .Where(r => r.Person!.Email.Length > 0)
            .GroupBy(r => PeopleListParser.NameKey(r.Person!.Email), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        // resolved maps row number to chart person, claimedBy maps chart Id to the first row that
        // took it, heldBack holds chart Ids that a skipped row contested, and done holds rows that
        // reach the second pass.
        var resolved = new Dictionary<int, OrgPerson>();
        var claimedBy = new Dictionary<string, int>(StringComparer.Ordinal);
        var heldBack = new HashSet<string>(StringComparer.Ordinal);
        var done = new List<PeopleListRow>();
        foreach (var row in people)
        {
            var listed = row.Person!;
            var byId = index.ById(listed.EmployeeId);
            var listedEmail = PeopleListParser.NameKey(listed.Email);
            // An email counts as shared when more than one list row or more than one chart person
            // has it, and a shared email is never used to match.
            var mail = listedEmail.Length > 0 && (emailCounts[listedEmail] > 1 || index.EmailShared(listed.Email));
            // With a shared email and no id the row cannot be pinned to one person, so every chart
            // person with that email is held back; with an id the row goes on and is matched by id
            // alone.
            if (mail && listed.EmployeeId.Length == 0)
            {
                skipped.Add(new ListMatchProblem(row.RowNumber, ListMatchTexts.SharedEmail(listed.Name, listed.Email), false));
                foreach (var taken in index.ByEmailAll(listed.Email))
                {
                    heldBack.Add(taken.Id);
                }
                continue;
            }

            var byEmail = mail ? null : index.ByEmail(listed.Email);
            // Example: the id finds person A and the email finds person B, so the row is skipped
            // and both A and B are held back.
            if (byId is not null && byEmail is not null && byId.Id != byEmail.Id)
            {
                skipped.Add(new ListMatchProblem(row.RowNumber, ListMatchTexts.IdAndEmailDisagree(listed.Name, byId.Name, byEmail.Name), false));
                heldBack.Add(byId.Id);
                heldBack.Add(byEmail.Id);
                continue;
            }
            // The email finds someone whose own employee id differs from the listed one, so
            // matching would overwrite that person's id.
            if (byId is null && byEmail is not null && IdentityDisagrees(byEmail, listed))
            {
                skipped.Add(new ListMatchProblem(row.RowNumber, ListMatchTexts.EmailWithAnotherId(listed.Name, byEmail.Name, byEmail.EmployeeId, listed.EmployeeId), false));
                heldBack.Add(byEmail.Id);
                continue;
            }

            var match = byId ?? byEmail;
            if (match is null)
            {
                // Candidates whose id or email contradicts the row are dropped; if none remain,
                // match stays null and the row becomes a new person.
                var byName = index.ByName(listed.Name).Where(p => !IdentityDisagrees(p, listed)).ToList();
                // The by-name fallback is only sound with a single row of that name
                // and exactly one such person in the chart.
                var nameMatch = nameCounts[PeopleListParser.NameKey(listed.Name)] == 1 && byName.Count == 1 ? byName[0] : null;
                if (nameMatch is not null)
                {
                    match = nameMatch;
                }
                else if (byName.Count > 0)
                {
                    // Example: two rows share a name, so its count is 2 and nameMatch is null even
                    // when the chart holds one such person.
                    skipped.Add(new ListMatchProblem(row.RowNumber, ListMatchTexts.AmbiguousName(listed.Name), false));
                    continue;
                }
            }
            if (match is not null)
            {
                // A later row resolving to an already claimed person is skipped; the first row
                // keeps the claim.
                if (claimedBy.TryGetValue(match.Id, out var firstRow))
                {
                    skipped.Add(new ListMatchProblem(row.RowNumber, ListMatchTexts.SamePersonTwice(match.Name, firstRow, row.RowNumber), false));
                    continue;
                }
                claimedBy[match.Id] = row.RowNumber;
                resolved[row.RowNumber] = match;
            }
            // Rows with no match reach done without an entry in resolved and become joins below.
            done.Add(row);
        }

        // Each surviving row gets the Id it will carry: the matched chart Id, or the listed
        // person's own Id for a newcomer, so ManagerRow links can point at people joining in the
        // same import.
        var assigned = new Dictionary<int, string>();
        foreach (var row in done)
        {
            assigned[row.RowNumber] = resolved.TryGetValue(row.RowNumber, out var matched) ? matched.Id : row.Person!.Id;
        }
        var columns = list.Columns;
        // True when the list carries manager data at all; then a row with no manager reference is
        // placed at the top instead of keeping its old manager.
        var written = columns.Has(PeopleListColumn.Manager) || columns.ManagersById;
        var updates = new Dictionary<string, OrgPerson>(StringComparer.Ordinal);
        var added = new List<OrgPerson>();
        var changes = new List<ListChange>();
        var overwritten = new List<string>();
        // Starts from chart names and is updated as rows are processed, so FriendlyName shows
        // renamed or newly added people to later rows.
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var current in chart)
        {
            names[current.Id] = current.Name;
        }
        // A person's order is counted from the chart first and then from the
        // people joining, so anyone added later still gets a distinct spot.
        var nextOrder = new Dictionary<string, int>(StringComparer.Ordinal);
        // The key "" stands for the top level. Example: children of M with Order 0 and 3 give
        // nextOrder["M"] = 4, so the first newcomer under M gets 4 and the next 5.
        foreach (var current in chart)
        {
            var key = current.ManagerId ?? "";
            nextOrder[key] = Math.Max(nextOrder.GetValueOrDefault(key), current.Order + 1);
        }
        foreach (var row in done)
        {
            var listed = row.Person!;
            var existing = resolved.GetValueOrDefault(row.RowNumber);

            string? nextManager;
            bool nextWritten;
            // A manager given as another list row wins over any reference lookup; if that row was
            // skipped it has no assigned entry and the branches below decide.
            if (row.ManagerRow > 0 && assigned.TryGetValue(row.ManagerRow, out var assignedManager))
            {
                nextManager = assignedManager;
                nextWritten = true;
            }
            else if (ambiguousManager.Contains(row.RowNumber))
            {
                // Stated but unusable: the manager is kept as it was.
                nextManager = null;
                nextWritten = false;
                // The wording differs for a newcomer, who has no old manager to report.
                skipped.Add(new ListMatchProblem(row.RowNumber, existing is null ? PeopleListTexts.AmbiguousManager(listed.Name, row.ManagerRef) : ListMatchTexts.AmbiguousManagerKept(existing.Name, row.ManagerRef, OldManager(existing)), false));
            }
            else if (selfManager.Contains(row.RowNumber))
            {
                nextManager = null;
                nextWritten = false;
                skipped.Add(new ListMatchProblem(row.RowNumber, existing is null ? PeopleListTexts.SelfManager(listed.Name) : ListMatchTexts.SelfManagerKept(existing.Name, OldManager(existing)), false));
            }
            else if (row.ManagerRef.Length > 0)
            {
                // Looks only in the chart, so a reference to someone who joins in this same import
                // is not found here.
                var manager = index.ByReference(row.ManagerRef, columns);
                // A reference that resolves to the row's own chart person is treated like a
                // self-manager warning.
                if (manager is not null && existing is not null && manager.Id == existing.Id)
                {
                    nextManager = null;
                    nextWritten = false;
                    skipped.Add(new ListMatchProblem(row.RowNumber, ListMatchTexts.SelfManagerKept(existing.Name, OldManager(existing)), false));
                }
                else
                {
                    // When the reference is not found, nextWritten is false, so an existing person
                    // keeps their manager while a newcomer joins at the top.
                    nextManager = manager?.Id;
                    nextWritten = manager is not null;
                    if (!nextWritten)
                    {
                        skipped.Add(new ListMatchProblem(row.RowNumber, existing is null ? ListMatchTexts.ManagerNotFound(listed.Name, row.ManagerRef) : ListMatchTexts.ManagerNotFoundKept(existing.Name, row.ManagerRef, OldManager(existing)), false));
                    }
                }
            }
            else
            {
                // With no manager reference, an existing person keeps their manager only when the
                // list has no manager data; nextWritten is true, but the manager then equals the
                // old one, so no move is recorded.
                nextManager = written ? null : existing?.ManagerId;
                nextWritten = true;
            }

            if (existing is null)
            {
                // The newcomer keeps the listed Id and fields and takes the next free order under
                // their manager.
                OrgPerson created = listed with { ManagerId = nextManager, Order = OrderFor(nextManager) };
                added.Add(created);
                names[created.Id] = created.Name;
                changes.Add(new ListChange(ListChangeKind.Joined, created.Id, created.Name, nextManager is null ? ListMatchTexts.JoinedAtTop(created.Name) : ListMatchTexts.Joined(created.Name, FriendlyName(nextManager))));
                continue;
            }

            var merged = Merge(existing, listed, columns, overwritten);
            // Order is reassigned only on a move, so people who stay under the same manager keep
            // their place.
            var managerChanged = nextWritten && nextManager != existing.ManagerId;
            if (managerChanged)
            {
                merged = merged with { ManagerId = nextManager, Order = OrderFor(nextManager) };
                changes.Add(new ListChange(ListChangeKind.Moved, existing.Id, merged.Name, nextManager is null ? ListMatchTexts.MovedToTop(merged.Name) : ListMatchTexts.Moved(merged.Name, FriendlyName(nextManager))));
            }
            foreach (var line in ListMatchTexts.ChangeLines(existing, merged))
            {
                changes.Add(new ListChange(ListChangeKind.Changed, existing.Id, merged.Name, line));
            }
            // Only people that actually differ from the chart go into updates.
            if (managerChanged || !Same(existing, merged))
            {
                updates[existing.Id] = merged;
            }
            names[existing.Id] = merged.Name;
        }

        // Chart people that no row claimed and no row contested.
        var formerlyManagedKept = chart.Where(c => !claimedBy.ContainsKey(c.Id) && !heldBack.Contains(c.Id)).ToList();
        // The rebuilt tree is used only for its refusal flag and loop names; updates and additions
        // are returned even when it refuses.
        var result = OrgTree.Build(chart.Select(c => updates.TryGetValue(c.Id, out var update) ? update : c).Concat(added).ToList());
        if (result.Refused)
        {
            skipped.Add(new ListMatchProblem(0, PeopleListTexts.Loop(result.LoopNames), true));
        }
        return new ListMatch(chart, updates, added, changes, formerlyManagedKept, overwritten, skipped, result.LoopNames);

        string FriendlyName(string id) =>
            names.TryGetValue(id, out var name) && name.Length > 0 ? name : id;

        string? OldManager(OrgPerson person) =>
            person.ManagerId is not null ? FriendlyName(person.ManagerId) : null;

        // Each call consumes the slot it returns, so repeated calls for one manager give 4, 5, 6
        // and so on.
        int OrderFor(string? managerId)
        {
            var key = managerId ?? "";
            var order = nextOrder.GetValueOrDefault(key);
            nextOrder[key] = order + 1;
            return order;
        }

        // Columns the list does not have keep their chart values; the rest take the list's.
        static OrgPerson Merge(OrgPerson existing, OrgPerson listed, PeopleListColumns columns, List<string> recorded)
        {
            OrgPerson result = existing;
            // An empty listed name never blanks an existing name, even with a name column.
            if (columns.CanName && listed.Name.Length > 0 && listed.Name != existing.Name) result = result with { Name = listed.Name };
            if (columns.Has(PeopleListColumn.Title)) result = result with { Title = listed.Title };
            if (columns.Has(PeopleListColumn.Department)) result = result with { Department = listed.Department };
            if (columns.Has(PeopleListColumn.Location)) result = result with { Location = listed.Location };
            if (columns.Has(PeopleListColumn.Description)) result = result with { Description = listed.Description };
            // A true listed OpenRole is applied even without the column, but without the column a
            // false value never clears it.
            if (columns.Has(PeopleListColumn.OpenRole) || listed.OpenRole) result = result with { OpenRole = listed.OpenRole };

            var identityChanged = false;
            // An empty listed id or email never clears the existing one, and emails that differ
            // only in case do not count as a change.
            if (columns.Has(PeopleListColumn.Id) && listed.EmployeeId.Length > 0 && listed.EmployeeId != existing.EmployeeId)
            {
                result = result with { EmployeeId = listed.EmployeeId };
                identityChanged = true;
            }
            if (columns.Has(PeopleListColumn.Email) && listed.Email.Length > 0 && !string.Equals(listed.Email, existing.Email, StringComparison.OrdinalIgnoreCase))
            {
                result = result with { Email = listed.Email };
                identityChanged = true;
            }
            if (identityChanged)
            {
                // Adds the merged name once for each person whose id or email changed.
                recorded.Add(result.Name);
            }
            return result;
        }

        // Compares the same fields Merge can change plus ManagerId, with email ignoring case as in
        // Merge.
        static bool Same(OrgPerson a, OrgPerson b) =>
            a.Name == b.Name &&
            a.Title == b.Title &&
            a.Department == b.Department &&
            a.Location == b.Location &&
            a.Description == b.Description &&
            a.OpenRole == b.OpenRole &&
            a.EmployeeId == b.EmployeeId &&
            string.Equals(a.Email, b.Email, StringComparison.OrdinalIgnoreCase) &&
            a.ManagerId == b.ManagerId;
    }

    /// <summary>
    /// Gives the row numbers that carry a warning of the given kind.
    /// </summary>
    private static HashSet<int> RowsWith(PeopleListResult list, PeopleListWarningKind kind) =>
        list.Warnings.Where(w => w.Kind == kind).Select(w => w.RowNumber).ToHashSet();

    // A listed identity that names another person in the chart: resolving the
    // row any other way would overwrite that person.
    private static bool IdentityDisagrees(OrgPerson a, OrgPerson b) =>
        (a.EmployeeId.Length > 0 && b.EmployeeId.Length > 0 && PeopleListParser.NameKey(a.EmployeeId) != PeopleListParser.NameKey(b.EmployeeId)) ||
        (a.Email.Length > 0 && b.Email.Length > 0 && !string.Equals(a.Email, b.Email, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Lookups over the chart, with every key passed through PeopleListParser.NameKey so they agree
    /// with the list's counts.
    /// </summary>
    private sealed class ChartIndex
    {
        private readonly Dictionary<string, OrgPerson> _byId = new(StringComparer.Ordinal);
        private readonly Dictionary<string, List<OrgPerson>> _byEmail = new(StringComparer.Ordinal);
        private readonly Dictionary<string, List<OrgPerson>> _byName = new(StringComparer.Ordinal);

        public ChartIndex(IReadOnlyList<OrgPerson> chart)
        {
            foreach (var person in chart)
            {
                var id = PeopleListParser.NameKey(person.EmployeeId);
                if (id.Length > 0)
                {
                    // With a duplicate employee id the first chart person wins, and the later ones
                    // cannot be found by id.
                    _byId.TryAdd(id, person);
                }
                // Add skips empty keys, so people without an email or name are not indexed under
                // them.
                Add(_byEmail, PeopleListParser.NameKey(person.Email), person);
                Add(_byName, PeopleListParser.NameKey(person.Name), person);
            }
        }

        public OrgPerson? ById(string employeeId) =>
            employeeId.Length > 0 && _byId.TryGetValue(PeopleListParser.NameKey(employeeId), out var person) ? person : null;

        /// <summary>
        /// Returns a person only when exactly one has the email; none or several give null.
        /// </summary>
        public OrgPerson? ByEmail(string email) =>
            ByEmailAll(email) is { Count: 1 } found ? found[0] : null;

        public IReadOnlyList<OrgPerson> ByEmailAll(string email) =>
            email.Length > 0 && _byEmail.TryGetValue(PeopleListParser.NameKey(email), out var found) ? found : [];

        /// <summary>
        /// Used to rule out email matching when the chart itself has duplicates.
        /// </summary>
        public bool EmailShared(string email) => ByEmailAll(email).Count > 1;

        public IReadOnlyList<OrgPerson> ByName(string name) =>
            _byName.TryGetValue(PeopleListParser.NameKey(name), out var found) ? found : [];

        // A manager is written by Id where the list has an Id column and in no
        // other way; otherwise it is the manager's email when it has one, else
        // their name, and only when there is exactly one such person.
        public OrgPerson? ByReference(string reference, PeopleListColumns columns) =>
            columns.ManagersById ? ById(reference) :
            reference.Contains('@') ? ByEmail(reference) :
            ByName(reference) is { Count: 1 } found ? found[0] : null;

        /// <summary>
        /// Creates the list on the first person for a key and appends after that, keeping chart
        /// order within each key.
        /// </summary>
        internal static void Add(Dictionary<string, List<OrgPerson>> map, string key, OrgPerson person)
        {
            if (key.Length == 0)
            {
                return;
            }
            if (!map.TryGetValue(key, out var list))
            {
                map[key] = list = [];
            }
            list.Add(person);
        }
    }
}

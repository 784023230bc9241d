using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Torsavan.Product.Core.Ai.Llm;
using Torsavan.Product.Core.Ai.Mcp;
using Microsoft.Extensions.Logging;

namespace Torsavan.Product.Core.Ai.Relay;

/// <summary>
/// The product surface the relay advertises: every dispatcher-handled refine tool the catalog
/// offers, sanitised for a remote audience and renamed to snake_case with a prefix. The MCP server
/// looks calls up by the snake_case name; the endpoint maps back to the catalog's own name for
/// dispatch.
/// </summary>
internal sealed class RemoteToolCatalog
{
    private readonly Dictionary<string, RemoteTool> _byRemoteName;
    private readonly ToolRenamer _renamer;

    private RemoteToolCatalog(IReadOnlyList<RemoteTool> tools, ToolRenamer renamer)
    {
        Tools = tools;
        _byRemoteName = tools.ToDictionary(t => t.RemoteName, StringComparer.Ordinal);
        _renamer = renamer;
    }

    public IReadOnlyList<RemoteTool> Tools { get; }

    public bool TryGet(string remoteName, out RemoteTool tool) =>
        _byRemoteName.TryGetValue(remoteName, out tool!);

    /// <summary>
    /// Builds the catalog from the refine behaviour's tools, keeping only the names the dispatcher
    /// handles, sanitising every schema and description, then renaming camelCase to snake_case with
    /// <paramref name="prefix"/>. Fails fast when an extra tool has the name of another remote tool,
    /// or when a sanitised schema has an optional non-string array item property.
    /// </summary>
    public static RemoteToolCatalog Build(
        IAiBehaviorCatalog catalog,
        string prefix,
        IRemoteToolSource? extraTools = null)
    {
        var dispatchable = new HashSet<string>(McpToolDispatcher.ToolNames, StringComparer.Ordinal);
        var specs = catalog.Tools(AiBehavior.Refine)
            .Where(spec => dispatchable.Contains(spec.Name) &&
                           !McpToolDispatcher.PaneOnlyToolNames.Contains(spec.Name))
            .ToList();

        // A post-refine source carries tools of its own, appended after the refine set; a name
        // that is already taken, in either form, fails the build.
        var camelNames = new HashSet<string>(dispatchable, StringComparer.Ordinal);
        var remoteNames = new HashSet<string>(specs.Select(spec => RemoteName(prefix, spec.Name)),
            StringComparer.Ordinal);
        foreach (LlmToolSpec spec in extraTools?.Tools ?? [])
        {
            string remoteName = RemoteName(prefix, spec.Name);
            // camelNames starts as the whole dispatchable set, so an extra tool also clashes with
            // dispatcher names that the refine filter dropped; the check on remoteNames catches
            // distinct camel names that fold to one snake_case name, such as "aB" and "a_b".
            if (!camelNames.Add(spec.Name) || !remoteNames.Add(remoteName))
            {
                throw new InvalidOperationException(
                    $"Remote tool '{spec.Name}' ({remoteName}) " +
                    "has the name of another remote tool.");
            }
            specs.Add(spec);
        }
        // Only names with an uppercase letter go to the renamer, because an all-lowercase name is
        // already unchanged by RemoteName apart from the prefix, and matching plain words like
        // "reason" in text would rewrite ordinary prose.
        var renamer = new ToolRenamer(
            camelNames
                .Where(name => name.Any(char.IsUpper))
                .ToDictionary(name => name, name => RemoteName(prefix, name), StringComparer.Ordinal));

        var tools = new List<RemoteTool>(specs.Count);
        foreach (LlmToolSpec spec in specs)
        {
            JsonObject schema = RemoteToolSchema.Sanitise(spec.InputSchema, out IReadOnlyList<PlaceholderSite> sites,
                McpToolDispatcher.ClearableFields.GetValueOrDefault(spec.Name));

            // An AI client can drop an optional non-string property from every array item, so the
            // build throws here rather than advertise a tool whose calls would silently lose that
            // field.
            if (RemoteToolSchema.FindOptionalNonStringItemProperty(schema) is { } trap)
            {
                throw new InvalidOperationException(
                    $"Remote tool '{spec.Name}' has an optional non-string array item property '{trap}', " +
                    "which an AI client can drop from every item; make it required or a string.");
            }

            // Renaming runs after Sanitise and after the optional-item check, so it touches the
            // final schema text only and the error message still reports the dispatcher name.
            renamer.RenameInDescriptions(schema);
            tools.Add(new RemoteTool(
                RemoteName: RemoteName(prefix, spec.Name),
                RunnerName: spec.Name,
                Description: renamer.Rename(spec.Description),
                InputSchema: schema,
                Placeholders: sites,
                Annotations: spec.Annotations));
        }

        return new RemoteToolCatalog(tools, renamer);
    }

    /// <summary>
    /// Overlays operator-authored text onto the offered tools: a description for whole tools and
    /// per-argument descriptions for single schema properties. Tools are matched by their remote
    /// name; the text goes through the catalog's renamer so it names the tools the AI client sees.
    /// Null maps are the no-op. An argument path that is not a property of the remote schema is
    /// skipped with a warning — tolerant of version drift, like <see cref="Restrict"/>.
    /// </summary>
    public RemoteToolCatalog Describe(
        IReadOnlyDictionary<string, string>? descriptions,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? argumentDescriptions,
        ILogger log)
    {
        if (descriptions == null && argumentDescriptions == null)
        {
            return this;
        }
        // Unknown keys only warn; they never fail, so configuration written for another release
        // still starts, matching Restrict.
        foreach (string name in (descriptions?.Keys ?? []).Where(name => !_byRemoteName.ContainsKey(name)))
        {
            log.LogWarning("[relay] described tool {ToolName} is not in the remote catalog", name);
        }
        foreach (string name in (argumentDescriptions?.Keys ?? []).Where(name => !_byRemoteName.ContainsKey(name)))
        {
            log.LogWarning("[relay] tool {ToolName} with described arguments is not in the remote catalog", name);
        }
        return new RemoteToolCatalog(Tools.Select(t =>
        {
            // The operator text goes through the renamer too, so a dispatcher name written in
            // configuration reaches the client as the prefixed snake_case name.
            RemoteTool described = descriptions != null && descriptions.TryGetValue(t.RemoteName, out string? d)
                ? t with { Description = _renamer.Rename(d) }
                : t;
            return DescribeArguments(described, argumentDescriptions, log);
        }).ToArray(), _renamer);
    }

    private RemoteTool DescribeArguments(
        RemoteTool tool,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? argumentDescriptions,
        ILogger log)
    {
        if (argumentDescriptions == null || !argumentDescriptions.TryGetValue(tool.RemoteName, out var args))
        {
            return tool;
        }

        // The schema is cloned before editing because the original RemoteTool, which may still be
        // held by the catalog this call returns from, shares the same JsonObject.
        var schema = (JsonObject)tool.InputSchema.DeepClone();
        foreach ((string path, string text) in args)
        {
            JsonObject? property = RemoteToolSchema.FindProperty(schema, path);
            if (property == null)
            {
                log.LogWarning("[relay] described argument {ArgumentPath} is not in the schema of {ToolName}",
                    path, tool.RemoteName);
                continue;
            }
            // Only a string description counts as the old text; a missing or non-string value
            // gives null, and then no sanitiser ending is carried over.
            string? old = (property["description"] as JsonValue)?.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? property["description"]!.GetValue<string>()
                : null;
            property["description"] = WithSanitiserEnding(old, _renamer.Rename(text));
        }
        return tool with { InputSchema = schema };
    }

    /// <summary>
    /// The sanitiser may end a description with one of its own endings (see
    /// <see cref="RemoteToolSchema"/>); an operator's argument description replacing it keeps
    /// that ending rather than dropping it.
    /// </summary>
    private static string WithSanitiserEnding(string? old, string text)
    {
        // The first matching ending in DescriptionEndings order wins; when the operator text
        // already ends with it, it is not appended twice.
        string? ending = RemoteToolSchema.DescriptionEndings
            .FirstOrDefault(e => old?.EndsWith(e, StringComparison.Ordinal) == true);
        return ending != null && !text.EndsWith(ending, StringComparison.Ordinal) ? text + " " + ending : text;
    }

    /// <summary>
    /// Narrows the offered tools to the named subset (the operator's "relay tools" allow-list).
    /// Null is the no-op — the full refine surface. A name that is not in the catalog is skipped
    /// with a warning rather than failing the start, so one host's configuration keeps working as
    /// the other updates and tools are renamed or split between releases.
    /// </summary>
    public RemoteToolCatalog Restrict(IReadOnlyCollection<string>? allowedRemoteNames, ILogger log)
    {
        if (allowedRemoteNames == null)
        {
            return this;
        }

        // Duplicates in the allow-list collapse in the set, so each missing name is warned about
        // once and the result keeps catalog order, not allow-list order.
        var allowed = new HashSet<string>(allowedRemoteNames, StringComparer.Ordinal);
        foreach (string missing in allowed.Where(name => !_byRemoteName.ContainsKey(name)))
        {
            log.LogWarning("[relay] allowed tool {ToolName} is not in the remote catalog", missing);
        }
        return new RemoteToolCatalog(
            Tools.Where(t => allowed.Contains(t.RemoteName)).ToArray(), _renamer);
    }

    /// <summary>
    /// camelCase to snake_case behind the prefix: "deleteShape" with prefix "plural" → "plural_delete_shape".
    /// Underscores in the unprefixed name are kept.
    /// </summary>
    public static string RemoteName(string prefix, string camelName)
    {
        // The extra capacity of 4 is only an initial guess; StringBuilder grows when several
        // capitals add more underscores.
        var builder = new StringBuilder(prefix.Length + camelName.Length + 4).Append(prefix).Append('_');
        for (int i = 0; i < camelName.Length; i++)
        {
            char c = camelName[i];
            // An uppercase first letter is lowered without a leading underscore, so "DeleteShape"
            // with prefix "plural" gives "plural_delete_shape", not "plural__delete_shape". Each
            // capital starts its own segment: "getXY" gives "plural_get_x_y".
            if (char.IsUpper(c))
            {
                if (i > 0)
                {
                    builder.Append('_');
                }
                builder.Append(char.ToLowerInvariant(c));
            }
            else
            {
                builder.Append(c);
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Rewrites camelCase tool names inside description text to their renamed form, as plain word
    /// substitution. Operators sometimes reference a tool by its dispatcher name ("the refine
    /// tools deleteShape and selectShapes"); with both name forms advertised to an LLM that reads
    /// as a different, apparently ownerless, tool — a remote client then fails the first call.
    /// Tokens that are not renamed tools ("reason", arbitrary words) are left alone.
    /// </summary>
    private sealed class ToolRenamer
    {
        private readonly IReadOnlyDictionary<string, string> _remoteNames;
        private readonly Regex? _toolNameWord;

        public ToolRenamer(IReadOnlyDictionary<string, string> remoteNames)
        {
            _remoteNames = remoteNames;
            // With no camelCase names there is nothing to match, and an empty alternation would
            // match at every word boundary, so no regex is built and Rename returns text
            // unchanged.
            _toolNameWord = remoteNames.Count == 0 ? null : new Regex(
                @"\b(?:" + string.Join("|", remoteNames.Keys.Select(Regex.Escape)) + @")\b",
                RegexOptions.CultureInvariant);
        }

        public string Rename(string text) =>
            _toolNameWord == null ? text :
            _toolNameWord.Replace(text, match => _remoteNames[match.Value]);

        /// <summary>
        /// Renames camelCase tool references in the schema's description text only — never in
        /// enum values (tools send value "reason", not the tool) or property names.
        /// </summary>
        public void RenameInDescriptions(JsonNode node)
        {
            switch (node)
            {
                case JsonObject obj:
                    // The entries are copied with ToList because assigning obj[key] while
                    // enumerating the object itself would change the collection during the loop.
                    foreach (var (key, value) in obj.ToList())
                    {
                        // Only a "description" key holding a string is rewritten; a "description"
                        // that is an object or array is walked like any other node, and property
                        // names and enum values are never altered.
                        if (key == "description" && value is JsonValue { } jv &&
                            jv.GetValueKind() == System.Text.Json.JsonValueKind.String)
                        {
                            obj[key] = Rename(jv.GetValue<string>());
                            continue;
                        }
                        RenameInDescriptions(value!);
                    }
                    break;
                case JsonArray arr:
                    foreach (var item in arr)
                    {
                        RenameInDescriptions(item!);
                    }
                    break;
            }
        }
    }
}

/// <summary>One offered tool: its wire name, its dispatcher name, and the sanitised schema.</summary>
internal sealed record RemoteTool(
    string RemoteName,
    string RunnerName,
    string Description,
    JsonObject InputSchema,
    IReadOnlyList<PlaceholderSite> Placeholders,
    LlmToolAnnotations? Annotations)
{
    /// <summary>
    /// The tools/list entry as the LLM sees it: the ordinary MCP descriptor, plus an
    /// <c>annotations</c> object holding whatever behaviour hints the catalog declared (empty
    /// when it declared none). Remote clients use these to decide whether to ask the operator
    /// before running a tool.
    /// </summary>
    public JsonObject ToDescriptor()
    {
        var descriptor = new JsonObject
        {
            ["name"] = RemoteName,
            ["description"] = Description,
            ["inputSchema"] = InputSchema.DeepClone(),
            ["annotations"] = AnnotationsDescriptor()
        };
        return descriptor;
    }

    private JsonObject AnnotationsDescriptor()
    {
        var annotations = new JsonObject();
        // An empty object rather than a missing key is sent when no hints were declared, and each
        // hint below appears only when the catalog set it, so an unset hint is absent rather than
        // false.
        if (Annotations == null)
        {
            return annotations;
        }
        if (Annotations.Title != null)
        {
            annotations["title"] = Annotations.Title;
        }
        if (Annotations.ReadOnly is { } readOnlyHint)
        {
            annotations["readOnlyHint"] = readOnlyHint;
        }
        if (Annotations.Destructive is { } destructiveHint)
        {
            annotations["destructiveHint"] = destructiveHint;
        }
        if (Annotations.Idempotent is { } idempotentHint)
        {
            annotations["idempotentHint"] = idempotentHint;
        }
        if (Annotations.OpenWorld is { } openWorldHint)
        {
            annotations["openWorldHint"] = openWorldHint;
        }
        return annotations;
    }
}

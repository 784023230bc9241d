using System.Collections;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Torsavan.Product.Core.Ai.Relay;

/// <summary>
/// Makes a tool's input schema safe to hand to a grammar-constrained decoder.
/// <list type="bullet">
/// <item><description><c>null</c> members of a type list, union or enum, and
/// <c>default: null</c>, are removed, so the decoder cannot bind a property to
/// JSON <c>null</c>.</description></item>
/// <item><description>An optional string property of an array item becomes required,
/// so the decoder writes it out; the empty string it may then hold is removed again
/// with <see cref="StripPlaceholders"/>.</description></item>
/// </list>
/// </summary>
/// <remarks>
/// A property listed as clearable also accepts <see cref="ClearValue"/>, which
/// <see cref="StripPlaceholders"/> turns into an empty string.
/// </remarks>
internal static class RemoteToolSchema
{
	/// <summary>
	/// The path step that stands for an array's items.
	/// </summary>
	public const string ItemsStep = "[]";

	/// <summary>
	/// What the model puts in a clearable property it means to clear.
	/// </summary>
	public const string ClearValue = "__clear__";

	internal const string ClearHint = "\"\" leaves it unchanged; \"" + ClearValue + "\" removes it.";

	internal const string RequiredHint = "Required.";

	internal static IReadOnlyList<string> DescriptionEndings { get; } = [RequiredHint, ClearHint];

	/// <summary>
	/// The sanitised schema, plus the sites <see cref="StripPlaceholders"/> needs.
	/// </summary>
	/// <param name="clearable">
	/// Optional string properties of array items that may be cleared, by path with
	/// steps joined with "." and <see cref="ItemsStep"/>, e.g. <c>places[].primaryType</c>.
	/// Such a property gets <see cref="ClearValue"/> in its <c>enum</c>, if it has one,
	/// and <see cref="ClearHint"/> in its description. A path that names no such
	/// property throws.
	/// </param>
	public static JsonObject Sanitise(JsonElement inputSchema, out IReadOnlyList<PlaceholderSite> sites, IReadOnlyCollection<string>? clearable = null)
	{
		var schema = JsonNode.Parse(inputSchema.GetRawText()) as JsonObject
			?? throw new InvalidOperationException("A tool input schema must be a JSON object.");

		// Inlining comes first so that the steps after it see every referenced schema in place and
		// can change each copy separately.
		var inlined = (JsonObject)Inline(schema, schema, [])!;
		StripNull(inlined);
		// This must run before RequirePlaceholders. That method only touches array items, so
		// top-level arrays would otherwise stay required and keep no "Required." hint.
		UnrequireTopLevelArrays(inlined);

		// Each clearable path is removed from this map when RequirePlaceholders finds it, so
		// whatever is left afterwards named no optional string property of an array item. A
		// duplicate path throws here, from ToDictionary.
		var cleared = (clearable ?? []).ToDictionary(path => path, Steps, StringComparer.Ordinal);
		var sitesFound = new List<PlaceholderSite>();
		// This runs after StripNull so that a property whose type was ["string","null"] now counts
		// as a string and gets a site.
		RequirePlaceholders(inlined, [], false, cleared, sitesFound);

		if (cleared.Count > 0)
		{
			throw new InvalidOperationException(
				$"Clearable property '{cleared.Keys.First()}' is not an optional string property of an array item.");
		}

		sites = sitesFound;
		return inlined;
	}

	/// <summary>
	/// The property a <see cref="Sanitise">clearable</see> path names, or null.
	/// </summary>
	internal static JsonObject? FindProperty(JsonObject schema, string path)
	{
		JsonObject? node = schema;
		var steps = Steps(path);
		foreach (var step in steps)
		{
			node = step switch
			{
				ItemsStep => node?["items"] as JsonObject,
				_ => (node?["properties"] as JsonObject)?[step] as JsonObject,
			};
		}

		// A path ending in the items step names an array's item schema, not a property, so it
		// yields null even when the node exists.
		return steps[^1] == ItemsStep ? null : node;
	}

	/// <summary>
	/// Rewriting "[]" as ".[]" makes the items step its own segment, so "places[].primaryType"
	/// splits into "places", "[]", "primaryType". A leading "[]" would give an empty first step.
	/// </summary>
	private static string[] Steps(string path) => path.Replace(ItemsStep, ".[]").Split('.');

	/// <summary>
	/// Removes the empty or null values the sites' properties hold in the model's
	/// arguments, and turns <see cref="ClearValue"/> into an empty string where
	/// <paramref name="sites">a site</paramref> allows it.
	/// </summary>
	public static void StripPlaceholders(JsonObject arguments, IReadOnlyList<PlaceholderSite> sites)
	{
		foreach (var site in sites)
		{
			Strip(arguments, site, 0);
		}
	}

	private static void Strip(JsonNode? node, PlaceholderSite site, int step)
	{
		if (step == site.Path.Count)
		{
			// Arguments that do not match the schema's shape are skipped rather than treated as an
			// error.
			if (node is not JsonObject obj) return;

			foreach (var property in site.Properties)
			{
				if (!obj.TryGetPropertyValue(property, out var value))
				{
					continue;
				}

				// A null value is removed as well as an empty string. The clear marker becomes an
				// empty string only where the site lists the property as clearable; elsewhere
				// "__clear__" is kept as written.
				if (value is null || IsText(value, string.Empty))
				{
					obj.Remove(property);
				}
				else if (IsText(value, ClearValue) && site.Clearable.Contains(property))
				{
					obj[property] = string.Empty;
				}
			}

			return;
		}

		var leaf = site.Path[step];
		if (leaf == ItemsStep)
		{
			if (node is not JsonArray array)
			{
				return;
			}

			foreach (var entry in array)
			{
				Strip(entry, site, step + 1);
			}
		}
		else if (node is JsonObject obj && obj.TryGetPropertyValue(leaf, out var child))
		{
			Strip(child, site, step + 1);
		}
	}

	private static bool IsText(JsonNode value, string text) =>
		value.GetValueKind() == JsonValueKind.String && value.GetValue<string>() == text;

	/// <summary>
	/// Copies a schema with its local <c>$ref</c> references replaced by the
	/// schemas they name, sibling keywords applied over what the pointer names.
	/// Definition blocks are dropped - after inlining nothing references them.
	/// </summary>
	private static JsonNode? Inline(JsonNode? node, JsonObject root, Stack<string> resolving)
	{
		switch (node)
		{
			case JsonObject obj:
				if (obj.TryGetPropertyValue("$ref", out var reference) &&
					reference is JsonValue pointer &&
					pointer.GetValueKind() == JsonValueKind.String)
				{
					var path = pointer.GetValue<string>();
					if (resolving.Contains(path))
					{
						throw new InvalidOperationException(
							$"Tool schema has a recursive $ref '{path}', which cannot be inlined.");
					}

					resolving.Push(path);
					// The pointer stays on the stack while its target is inlined, so a $ref that
					// reaches itself again throws instead of recursing without end. It is popped
					// before siblings are applied, so the same $ref may be inlined more than once
					// in separate branches.
					var resolved = Inline(Resolve(root, path), root, resolving) as JsonObject
						?? throw new InvalidOperationException($"Tool schema $ref '{path}' does not point at a schema object.");
					resolving.Pop();

					// Sibling keywords override keys of the resolved copy. For example, a
					// description next to "$ref" replaces the target's description.
					foreach (var (key, value) in obj)
					{
						if (key != "$ref" && !s_definitionKeys.Contains(key))
						{
							resolved[key] = Inline(value, root, resolving);
						}
					}

					return resolved;
				}

				var copy = new JsonObject();
				foreach (var (key, value) in obj)
				{
					if (!s_definitionKeys.Contains(key))
					{
						copy[key] = Inline(value, root, resolving);
					}
				}

				return copy;

			case JsonArray array:
				var items = new JsonArray();
				foreach (var item in array)
				{
					items.Add(Inline(item, root, resolving));
				}

				return items;

			default:
				// Scalars are cloned because a JsonNode can have only one parent, and the copy is
				// attached to a new tree.
				return node?.DeepClone();
		}
	}

	/// <summary>
	/// The fragment a local JSON Pointer names.
	/// </summary>
	private static JsonNode? Resolve(JsonObject root, string pointer)
	{
		if (!pointer.StartsWith('#'))
		{
			throw new InvalidOperationException($"Tool schema $ref '{pointer}' is not local to the schema.");
		}

		JsonNode? current = root;
		// Empty segments are skipped, so "#" names the root and "#/$defs//x" is read as
		// "#/$defs/x".
		foreach (var segment in pointer[1..].Split('/', StringSplitOptions.RemoveEmptyEntries))
		{
			// "~1" is decoded before "~0", as JSON Pointer requires. With the other order, "~01"
			// would wrongly become "/".
			var key = segment.Replace("~1", "/").Replace("~0", "~");
			if (current is not JsonObject obj || !obj.TryGetPropertyValue(key, out current) || current is null)
			{
				throw new InvalidOperationException($"Tool schema $ref '{pointer}' points at nothing.");
			}
		}

		return current;
	}

	/// <summary>
	/// Removes <c>null</c> as a type, union branch or enum member, and a
	/// <c>null</c> default, collapsing unions a single member remains of.
	/// </summary>
	private static void StripNull(JsonNode? node)
	{
		switch (node)
		{
			case JsonArray array:
				foreach (var item in array)
				{
					StripNull(item);
				}

				return;
		}

		if (node is not JsonObject obj)
		{
			return;
		}

		var changed = false;
		var collapsed = false;

		if (obj["type"] is JsonArray types && types.Any(IsNullType))
		{
			var kept = types.Where(t => !IsNullType(t)).Select(t => t.DeepClone()).ToList();
			// When only "null" was listed, kept is empty and the original type array is left as it
			// is, although the null entry is still counted as changed.
			if (kept.Count == 1)
			{
				obj["type"] = kept[0];
			}
			else if (kept.Count > 1)
			{
				obj["type"] = new JsonArray(kept.ToArray());
			}

			changed = true;
		}

		foreach (var union in new[] { "anyOf", "oneOf" })
		{
			if (obj[union] is not JsonArray branches || !branches.Any(IsNullBranch))
			{
				continue;
			}

			var kept = branches.Where(b => !IsNullBranch(b)).Select(b => b.DeepClone()).ToList();
			obj.Remove(union);
			changed = true;

			// A single remaining branch is merged into the parent without overwriting keys the
			// parent already has. The object is then walked again, because the merged keys may
			// carry their own null options.
			if (kept.Count == 1 && kept[0] is JsonObject single)
			{
				foreach (var (key, value) in single)
				{
					if (!obj.ContainsKey(key))
					{
						obj[key] = value?.DeepClone();
					}
				}

				collapsed = true;
			}
			else if (kept.Count > 0)
			{
				obj[union] = new JsonArray(kept.ToArray());
			}
		}

		// TryGetPropertyValue yields null for a JSON null literal, so only "default": null is
		// removed.
		if (obj.TryGetPropertyValue("default", out var defaultValue) && defaultValue is null)
		{
			obj.Remove("default");
		}

		// Null enum members are dropped only when a null type or branch was removed on this
		// object. An enum under a plain "type": "string" keeps its null.
		if (changed && obj["enum"] is JsonArray enumeration)
		{
			for (var i = enumeration.Count - 1; i >= 0; i--)
			{
				if (enumeration[i] is null)
				{
					enumeration.RemoveAt(i);
				}
			}
		}

		if (collapsed)
		{
			StripNull(obj);
		}
		else
		{
			// ToList takes a snapshot because a child call may not change this object, but the
			// enumeration must not be live while the recursion mutates nested nodes.
			foreach (var (_, child) in obj.ToList())
			{
				StripNull(child);
			}
		}
	}

	private static bool IsNullType(JsonNode? type) => type is JsonValue value &&
		value.GetValueKind() == JsonValueKind.String && value.GetValue<string>() == "null";

	private static bool IsNullBranch(JsonNode? branch) => branch is JsonObject obj && IsNullType(obj["type"]);

	/// <summary>
	/// Takes top-level array properties out of <c>required</c>, ending their
	/// description with <see cref="RequiredHint"/> instead.
	/// </summary>
	private static void UnrequireTopLevelArrays(JsonObject schema)
	{
		if (schema["required"] is not JsonArray required || schema["properties"] is not JsonObject properties)
		{
			return;
		}

		var removed = false;
		for (var i = required.Count - 1; i >= 0; i--)
		{
			if (required[i] is JsonValue value &&
				value.GetValueKind() == JsonValueKind.String &&
				properties[value.GetValue<string>()] is JsonObject property &&
				IsArrayType(property))
			{
				required.RemoveAt(i);
				removed = true;

				var description = property["description"] is JsonValue d &&
					d.GetValueKind() == JsonValueKind.String ? d.GetValue<string>() : null;
				if (description is null)
				{
					property["description"] = RequiredHint;
				}
				else if (!description.EndsWith(RequiredHint, StringComparison.Ordinal))
				{
					property["description"] = description + " " + RequiredHint;
				}
			}
		}

		if (removed && required.Count == 0)
		{
			schema.Remove("required");
		}
	}

	private static bool IsArrayType(JsonObject schema) =>
		schema["type"] is JsonValue value && value.GetValueKind() == JsonValueKind.String &&
		value.GetValue<string>() == "array";

	private static bool TakeClearable(Dictionary<string, string[]> clearable, List<string> path, string name)
	{
		var steps = path.Append(name);
		// Paths are matched by their steps, not by their text, so "a[].b" and "a.[].b" name the
		// same property.
		var key = clearable.FirstOrDefault(c => c.Value.SequenceEqual(steps)).Key;
		return key is not null && clearable.Remove(key);
	}

	private static void AllowClear(JsonObject property)
	{
		if (property["enum"] is JsonArray enumeration)
		{
			enumeration.Add(ClearValue);
		}

		property["description"] = property["description"] is JsonValue value &&
			value.GetValueKind() == JsonValueKind.String
				? value.GetValue<string>() + " " + ClearHint
				: ClearHint;
	}

	/// <summary>
	/// path holds the steps from the root to node. isArrayItem is true only for the schema directly
	/// under "items", so the properties of a plain nested object are never made required.
	/// </summary>
	private static void RequirePlaceholders(JsonNode? node, List<string> path, bool isArrayItem, Dictionary<string, string[]> clearable, List<PlaceholderSite> sites)
	{
		if (node is not JsonObject obj)
		{
			return;
		}

		// Object-valued properties nested above the item are descended with
		// their location tracked, so a site is addressable by the path
		// that StripPlaceholders replays against an actual arguments object.
		if (obj["properties"] is JsonObject properties)
		{
			if (isArrayItem)
			{
				var required = obj["required"] as JsonArray;
				var requiredNames = required?.Where(r => r is JsonValue v && v.GetValueKind() == JsonValueKind.String)
					.Select(r => r!.GetValue<string>()).ToHashSet(StringComparer.Ordinal)
					?? new HashSet<string>(StringComparer.Ordinal);
				var stringOptional = new List<string>();
				var clearableOptional = new List<string>();
				foreach (var (name, property) in properties)
				{
					// Only string properties that are not already required are made required.
					// Numbers, booleans and objects stay optional;
					// FindOptionalNonStringItemProperty reports them.
					if (requiredNames.Contains(name) || property is not JsonObject stringProperty || !IsStringType(stringProperty))
					{
						continue;
					}

					if (required is null)
					{
						required = new JsonArray();
						obj["required"] = required;
					}

					// With the property required, the decoder must write it. The empty string is
					// its "absent" form, which StripPlaceholders then removes.
					required.Add(name);
					if (stringProperty["enum"] is JsonArray enumeration &&
						!enumeration.Any(v => v is JsonValue e
							&& e.GetValueKind() == JsonValueKind.String
							&& e.GetValue<string>().Length == 0))
					{
						// The empty string stays valid for the decoder to write,
						// so StripPlaceholders can remove it afterwards.
						enumeration.Add(string.Empty);
					}

					stringOptional.Add(name);
					if (TakeClearable(clearable, path, name))
					{
						AllowClear(stringProperty);
						clearableOptional.Add(name);
					}
				}

				if (stringOptional.Count > 0)
				{
					// path is copied because it is reused and changed as the recursion continues.
					sites.Add(new PlaceholderSite(path.ToArray(), stringOptional, clearableOptional));
				}
			}

			foreach (var (name, child) in properties)
			{
				path.Add(name);
				RequirePlaceholders(child, path, false, clearable, sites);
				path.RemoveAt(path.Count - 1);
			}
		}

		if (obj["items"] is JsonObject items)
		{
			path.Add(ItemsStep);
			RequirePlaceholders(items, path, true, clearable, sites);
			path.RemoveAt(path.Count - 1);
		}
	}

	/// <summary>
	/// The path, in dot-and-<see cref="ItemsStep"/> form such as
	/// <c>queries[].limit</c>, of the first optional property of an array item
	/// left in a sanitised schema. Null if there is none.
	/// </summary>
	public static string? FindOptionalNonStringItemProperty(JsonObject sanitised) =>
		FindOptionalItemProperty(sanitised, [], false);

	private static string? FindOptionalItemProperty(JsonNode? node, List<string> path, bool isArrayItem)
	{
		if (node is not JsonObject obj)
		{
			return null;
		}

		if (obj["properties"] is JsonObject properties)
		{
			if (isArrayItem)
			{
				var requiredNames = (obj["required"] as JsonArray)?
					.Where(r => r is JsonValue v && v.GetValueKind() == JsonValueKind.String)
					.Select(r => r!.GetValue<string>())
					.ToHashSet(StringComparer.Ordinal)
					?? new HashSet<string>(StringComparer.Ordinal);

				// This takes the first optional property in declaration order. Once Sanitise has
				// run, any optional property left under an item is one that is not a string.
				var optional = properties
					.Select(p => p.Key)
					.FirstOrDefault(name => !requiredNames.Contains(name));

				if (optional is not null)
				{
					return PathText(path, optional);
				}
			}

			foreach (var (name, child) in properties)
			{
				path.Add(name);
				var located = FindOptionalItemProperty(child, path, false);
				path.RemoveAt(path.Count - 1);
				if (located is not null)
				{
					return located;
				}
			}
		}

		if (obj["items"] is JsonObject items)
		{
			path.Add(ItemsStep);
			var located = FindOptionalItemProperty(items, path, true);
			path.RemoveAt(path.Count - 1);
			if (located is not null)
			{
				return located;
			}
		}

		return null;
	}

	private static string PathText(IEnumerable<string> path, string property)
	{
		var text = new StringBuilder();
		foreach (var step in path.Append(property))
		{
			if (step == ItemsStep)
			{
				text.Append(ItemsStep);
			}
			else
			{
				// Dots go only between named steps, so the output reads "queries[].limit" and not
				// "queries.[].limit".
				if (text.Length > 0) text.Append('.');
				text.Append(step);
			}
		}

		return text.ToString();
	}

	private static bool IsStringType(JsonObject schema) =>
		schema["type"] is JsonValue value && value.GetValueKind() == JsonValueKind.String &&
		value.GetValue<string>() == "string";

	private static readonly string[] s_definitionKeys = ["$defs", "definitions"];
}

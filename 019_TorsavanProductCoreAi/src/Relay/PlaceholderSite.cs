using System.Collections.Generic;

namespace Torsavan.Product.Core.Ai.Relay;

// PlaceholderSite — one fill target. Path is the JSON-pointer into the node:
//   ["fill"] for root fill, ["symbol_style"] for Line, ["label"] for LabelBox.
// Properties are the editable keys at that path (closed set — model can't
// invent new keys). Clearable lists the subset of Properties the model is
// allowed to set to null (verb-addressable null-clear).
internal sealed record PlaceholderSite(IReadOnlyList<string> Path, IReadOnlyList<string> Properties, IReadOnlyList<string> Clearable);

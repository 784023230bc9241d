using System.Globalization;
using System.Numerics;
using System.Text.Json;

namespace Torsavan.Layout.Measurement;

/// <summary>
/// The native file ledger: the evidence files a record set cites by path, relative to one root,
/// and by SHA-256. A file that is absent, or whose hash is not the cited one, is no evidence.
/// </summary>
public sealed class NativeFiles(string root)
{
    public string Root { get; } = root ?? throw new ArgumentNullException(nameof(root));

    /// <summary>The SHA-256 of the file's bytes, or null when the ledger holds no such file.</summary>
    public string? Listed(string file)
    {
        var path = Path.Combine(Root, file);
        return File.Exists(path) ? Canon.Sha256(File.ReadAllBytes(path)) : null;
    }

    /// <summary>
    /// The file's JSON document when <paramref name="sha256"/> names it, else null. A
    /// <paramref name="transport"/> hash names the document's canonical form, as it was sent;
    /// any other names the file's bytes.
    /// </summary>
    public JNode? Evidence(string file, JNode sha256, bool transport)
    {
        var path = Path.Combine(Root, file);
        if (!File.Exists(path)) return null;
        var bytes = File.ReadAllBytes(path);
        JNode document;
        try
        {
            using var json = JsonDocument.Parse(bytes);
            document = Read(json.RootElement);
        }
        catch (JsonException) { return null; }
        var hash = transport ? RecordJson.Hash(document) : Canon.Sha256(bytes);
        return sha256.Str == hash ? document : null;
    }

    private static JNode Read(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => new JObj(e.EnumerateObject().Select(p => new KeyValuePair<string, JNode>(p.Name, Read(p.Value)))),
        JsonValueKind.Array => new JArr(e.EnumerateArray().Select(Read)),
        JsonValueKind.String => JNode.Of(e.GetString()!),
        JsonValueKind.True => JNode.Of(true),
        JsonValueKind.False => JNode.Of(false),
        JsonValueKind.Null => JNull.Instance,
        // An integer keeps every digit; a number with a fraction or an exponent is a float.
        _ => BigInteger.TryParse(e.GetRawText(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var i)
            ? JNode.Of(i) : new JFloat(e.GetDouble()),
    };
}

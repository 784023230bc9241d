/*
 * Holds constant values for this manifest's own source path, a file count and an identity string.
 */
using System.Text.Json;

namespace Torsavan.Layout.Search;

public static class AlgorithmSourceManifest
{
    public const string Self = "src/Torsavan.Layout.Search/AlgorithmSourceManifest.cs";
    public const int Files = 405;
    public const string Identity = "bfe9925458e215cf02ea9409fd99e9dbeb43810550317a7e0d07286eec0d79a0";
}

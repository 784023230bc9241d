namespace Torsavan.Layout.Measurement;

// A reviewed result overlay of a given kind.
public sealed record NativeOverlay(string File, string Kind, JNode Document) {
  /// <summary>
  /// These names are the accepted values of Kind.
  /// </summary>
  public const string StatusCorrections = "statusCorrections";
  public const string StatusUpgrades = "statusUpgrades";
  public const string ReferenceTransformations = "referenceTransformations";
  public const string Transfers = "transfers";
}

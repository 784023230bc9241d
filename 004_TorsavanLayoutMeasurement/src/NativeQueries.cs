/*
 * Builds the JSON queries for text measurement and the exact-arithmetic constants and helpers they
 * rely on. Record queries carry an intended rectangle, the same rectangle rounded through binary32
 * as the host call, and a predicted realization. Need queries carry only a measurement identity
 * plus the text. KeyOf hashes the identity part of either kind, and NativeMissingQueries
 * deduplicates on that hash. The remaining helpers derive preset size brackets, grid-aligned label
 * widths and label corner adjustments, using rationals so that no rounding happens outside the
 * explicit ceiling and binary32 steps.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Measurement;

// Query construction, request intents, key derivation, record intent
// and the measurement constants.
public static class NativeQueries  {
  // Need rule names.
  public const string NeedRule = "bisect-widest-word-to-authored/1";
  public const string ContentNeedRule = "bisect-widest-word-to-content/1";

  /// <summary>
  /// The quarter step is written into every need identity as its grid field.
  /// </summary>
  public static readonly Exact Grid = Exact.Ratio(1, 4);
  /// <summary>
  /// FromBinary64 takes the exact rational value of the double literal, so later sums and products
  /// of the margins add no rounding of their own.
  /// </summary>
  public static readonly Exact NodeMarginSide = Exact.FromBinary64(7.199999809265137);
  public static readonly Exact NodeMarginEnd = Exact.FromBinary64(3.5999999046325684);
  public static readonly Exact LabelMarginSide = Exact.Of(4);
  public static readonly Exact LabelMarginEnd = Exact.Of(1);
  public static readonly IReadOnlyList<long> LabelAdjustments = [16000L];
  public const int LabelPreset = 5;

  public const long LabelCorner = 16000;
  public const string LabelWidthRule = "label-width-certifiable/1";

  public static readonly Exact HeaderMarginSide = Exact.Of(6);
  public static readonly Exact HeaderMarginEnd = Exact.Of(4);
  public static readonly Exact HeaderSizePt = Exact.Of(11);
  public const int HeaderPreset = 1;
  public const bool HeaderBold = false;
  public const bool HeaderWrap = true;

  public static bool IsNeedRule(string rule) {
    return rule == NeedRule || rule == ContentNeedRule;
  }

  // Per-preset geometry bracket of the node margins, rounded up to the
  // quarter grid.
  public static (Exact Width, Exact Height)? GeometryBracket(int preset) {
    // Scale factor per preset: 61 keeps the text extent, 63 doubles it and 69 multiplies it by
    // 21600/15274. Any other preset gives null here.
    Exact? gv(Exact text) =>
      preset switch {
        61 => text,
        63 => Exact.Of(2) * text,
        69 => text * Exact.Ratio(21600, 15274),
        _ => null,
      };
    var width = gv(NodeMarginSide + NodeMarginSide);
    var height = gv(NodeMarginEnd + NodeMarginEnd);
    // For presets that have an outline table, the margin sums are scaled by the reciprocal
    // text-rectangle fractions instead of the gv factors.
    var region = OutlineRegion(preset);
    if (region is var (rx, ry)) {
      width = (NodeMarginSide + NodeMarginSide) * rx;
      height = (NodeMarginEnd + NodeMarginEnd) * ry;
    }
    // The result is null when neither gv nor the outline table covers the preset.
    if (width is not { } wv || height is not { } hv) {
      return null;
    }

    // Each size is rounded up to a multiple of 1/4. For preset 61, the width is the exact sum of
    // the two side margins, just under 14.4; times 4 that is just under 57.6, which rounds up to
    // 58, giving 14.5. The height, just under 7.2, becomes 29/4, which is 7.25.
    return (Exact.Ratio((wv * Exact.Of(4)).Ceiling(), 4),
      Exact.Ratio((hv * Exact.Of(4)).Ceiling(), 4));
  }

  public static (Exact Width, Exact Height)? OutlineRegion(int preset) {
    // Only presets 67, 64 and 86 name a table; every other preset passes a null name to the
    // lookup.
    var table = preset switch { 67 => "4", 64 => "5", 86 => "17", _ => null, };
    if (PresetOutlineTable.TextRectangle(table) is not var (l, t, r, b)) {
      return null;
    }

    var width = Exact.Ratio(r.Numerator, r.Denominator)
      - Exact.Ratio(l.Numerator, l.Denominator);
    var height = Exact.Ratio(b.Numerator, b.Denominator)
      - Exact.Ratio(t.Numerator, t.Denominator);
    // Each span is inverted: a text rectangle covering half the shape's width yields a factor of
    // 2. Both spans must be nonzero.
    return (Exact.Ratio(width.Den, width.Num), Exact.Ratio(height.Den, height.Num));
  }

  /// <summary>
  /// Kinds 1, 2 and 3 map to the presets that gv scales, and kinds 4, 5 and 17 map to the presets
  /// that OutlineRegion covers.
  /// </summary>
  public static int? PresetOf(string kind) {
    return kind switch {
      "1" => 61,
      "2" => 63,
      "3" => 69,
      "4" => 67,
      "5" => 64,
      "17" => 86,
      _ => null,
    };
  }

  public static JObj ProductParagraph() {
    return new JObj(
      [
        ("baselineAlignment", JNode.Of(5L)),
        ("bulletType", JNode.Of(0L)),
        ("bulletVisible", JNode.Of(false)),
        ("farEastLineBreakLevel", JNode.Of(true)),
        ("firstLineIndent", TypedFraction.Store(Exact.Zero)),
        ("hangingPunctuation", JNode.Of(true)),
        ("indentLevel", JNode.Of(1L)),
        ("leftIndent", TypedFraction.Store(Exact.Zero)),
        ("lineRuleAfter", JNode.Of(false)),
        ("lineRuleBefore", JNode.Of(false)),
        ("lineRuleWithin", JNode.Of(true)),
        ("rightIndent", TypedFraction.Store(Exact.Zero)),
        ("spaceAfter", TypedFraction.Store(Exact.Zero)),
        ("spaceBefore", TypedFraction.Store(Exact.Zero)),
        ("spaceWithin", TypedFraction.Store(Exact.Of(1))),
        ("tabStops", JNode.Of(0L)),
        ("textDirection", JNode.Of(1L)),
        ("westernWordWrap", JNode.Of(true)),
      ]);
  }

  /// <summary>
  /// The width starts at least rounded up to the next quarter. It then steps by 1/4 until it is no
  /// wider than height, or until LabelCorner·height/width is an integer, and gives null after
  /// passing most. For least 10.1 and height 8, the search starts at 10.25 and rejects each step up
  /// to 12.25; at 12.5, 128000/12.5 = 10240 is an integer, so 12.5 is returned when most is at
  /// least 12.5.
  /// </summary>
  public static Exact? CertifiableLabelWidth(Exact least, Exact height, Exact most) {
    var grid = Exact.Ratio(1, 4);
    var width = least.Modulo(grid) == Exact.Zero
      ? least
      : least - least.Modulo(grid) + grid;
    while (width <= most) {
      if (width <= height
        || (Exact.Of(LabelCorner) * height * Exact.Ratio(width.Den, width.Num)).Den.IsOne) {
        return width;
      }

      width += grid;
    }

    return null;
  }

  /// <summary>
  /// This applies the same integrality test to realized EMU extents. For cx 200 and cy 100,
  /// 16000·100/200 = 8000, so the result is true.
  /// </summary>
  public static bool LabelCornerIntegralRealized(long extCxEmu, long extCyEmu) {
    if (extCxEmu <= extCyEmu) {
      return true;
    }

    var aspect = Exact.Ratio((System.Numerics.BigInteger)extCyEmu,
      (System.Numerics.BigInteger)extCxEmu);
    return (Exact.Of(LabelCorner) * aspect).Den.IsOne;
  }

  /// <summary>
  /// The probe height is never below 492, and the width is used when it is larger.
  /// </summary>
  public static Exact LabelProbeHeight(Exact width) {
    return width > Exact.Of(492) ? width : Exact.Of(492);
  }

  /// <summary>
  /// A shape no wider than it is tall gets the full 16000. Otherwise the value is
  /// 16000·height/width, which is below 16000 for positive sizes and null when not a whole number.
  /// For width 12.5 and height 8, it is 10240.
  /// </summary>
  public static long? ProbeLabelAdjustment(Exact width, Exact height) {
    var adjustment = Exact.Of(LabelCorner)
      * (width <= height ? Exact.Of(1) : height * Exact.Ratio(width.Den, width.Num));
    var adjNum = adjustment;
    if (!adjNum.Den.IsOne) {
      return null;
    }

    var an = adjNum.Num;
    return (long)an;
  }

  /// <summary>
  /// Any side other than Left or Right, null included, falls through to horizontal.
  /// </summary>
  public static string HeaderOrientation(string side) {
    return side switch { "Left" => "upward", "Right" => "downward", _ => "horizontal" };
  }

  // A record query for the final measurement.
  public static JObj FinalIntent(NativeContextClass context, NativeFinalInput t) {
    return RecordIntent(context, t, "final");
  }

  /// <summary>
  /// The intended values stay exact. The host call and the identity use the binary32-rounded
  /// values, so a record query's key follows what the host is actually given.
  /// </summary>
  public static JObj RecordIntent(NativeContextClass context, NativeFinalInput t,
    string purpose) {
    ArgumentNullException.ThrowIfNull(context);
    ArgumentNullException.ThrowIfNull(t);
    var intended = new JObj(
      [
        ("height", TypedFraction.Store(t.Height)),
        ("left", TypedFraction.Store(t.Left)),
        ("top", TypedFraction.Store(t.Top)),
        ("width", TypedFraction.Store(t.Width)),
      ]);
    var binary = new Dictionary<string, Exact>(StringComparer.Ordinal) {
      ["left"] = NativeShape.Binary32Of(t.Left),
      ["top"] = NativeShape.Binary32Of(t.Top),
      ["width"] = NativeShape.Binary32Of(t.Width),
      ["height"] = NativeShape.Binary32Of(t.Height),
    };
    var hostCall = new JObj(
      [
        ("height", TypedFraction.Store(binary["height"])),
        ("left", TypedFraction.Store(binary["left"])),
        ("top", TypedFraction.Store(binary["top"])),
        ("width", TypedFraction.Store(binary["width"])),
      ]);
    var realized = NativeShape.Predicted(hostCall);
    // Without a prediction, no record query is built and the caller receives null.
    if (realized == null) {
      return null;
    }

    // The phases are the remainders of the realized offsets modulo 3175, and their numerators are
    // stored as longs; for example, an offset of 10000 gives 10000 − 9525 = 475.
    var grid = Exact.Of(3175);
    var capture = new JObj(
      [
        ("phaseXemu", JNode.Of((long)realized["offXEmu"].Number().Modulo(grid).Num)),
        ("phaseYemu", JNode.Of((long)realized["offYEmu"].Number().Modulo(grid).Num)),
        ("projection", JNode.Of("ppt-emu/1")),
        ("pxPerPt", JNode.Of(4L)),
        ("realizedCxEmu", realized["extCxEmu"]),
        ("realizedCyEmu", realized["extCyEmu"]),
      ]);
    // The identity stores the rounded width and height. Left and top enter only through the
    // capture phases, so two shapes whose offsets differ by whole multiples of 3175 share a key
    // when everything else matches.
    var identity = new JObj(
      [
        ("adjustments", new JArr(t.Adjustments.Select(a => JNode.Of(a)))),
        ("alignment", JNode.Of("centre")),
        ("anchor", JNode.Of("middle")),
        ("autofit", JNode.Of(0L)),
        ("bold", JNode.Of(t.Bold)),
        ("capture", capture),
        ("convention", JNode.Of(context.Convention)),
        ("faceExpected", JNode.Of(t.FaceExpected)),
        ("faceMapId", JNode.Of(context.Theme.FaceMapId)),
        ("faceRequested", JNode.Of(t.FaceRequested)),
        ("height", TypedFraction.Store(binary["height"])),
        ("hostId", JNode.Of(context.HostId)),
        ("hostState", JNode.Of(context.HostState)),
        ("italic", JNode.Of(t.Italic)),
        ("margins",
          new JObj(
            [
              ("b", TypedFraction.Store(t.MarginBottom)),
              ("l", TypedFraction.Store(t.MarginLeft)),
              ("r", TypedFraction.Store(t.MarginRight)),
              ("t", TypedFraction.Store(t.MarginTop)),
            ])),
        ("measurementPurpose", JNode.Of(purpose)),
        ("orientation", JNode.Of(t.Orientation)),
        ("paragraph", ProductParagraph()),
        ("preset", JNode.Of((long)t.Preset)),
        ("role", JNode.Of(t.Role)),
        ("rotationDeg", JNode.Of((long)t.RotationDeg)),
        ("size", TypedFraction.Store(t.SizePt)),
        ("textSha256", JNode.Of(RecordJson.TextSha256(t.Text))),
        ("themeId", JNode.Of(context.Theme.ThemeId)),
        ("width", TypedFraction.Store(binary["width"])),
        ("wrap", JNode.Of(t.Wrap)),
      ]);
    return new JObj(
      [
        ("hostCall", hostCall),
        ("identity", identity),
        ("intended", intended),
        ("query", JNode.Of("record")),
        ("realized", realized),
        ("text", JNode.Of(t.Text)),
      ]);
  }

  // The measurement-significant content of a need query,
  // excluding capture fields by construction.
  public static JObj NeedIntentIdentity(NativeContextClass context, NativeNeedInput node) {
    ArgumentNullException.ThrowIfNull(context);
    ArgumentNullException.ThrowIfNull(node);
    // Unlike record identities, need identities have no capture or size fields. Adjustments are
    // always empty, the face is always the theme's body face, and the margins are the fixed node
    // margins.
    return new JObj(
      [
        ("adjustments", new JArr([])),
        ("alignment", JNode.Of("centre")),
        ("anchor", JNode.Of("middle")),
        ("autofit", JNode.Of(0L)),
        ("bold", JNode.Of(node.Bold)),
        ("breakOpportunities", JNode.Of((long)node.BreakOpportunities)),
        ("convention", JNode.Of(context.Convention)),
        ("faceExpected", JNode.Of(context.Theme.BodyFace)),
        ("faceMapId", JNode.Of(context.Theme.FaceMapId)),
        ("faceRequested", JNode.Of("slot:body")),
        ("floorHeight", TypedFraction.Store(node.FloorHeight)),
        ("floorWidth", TypedFraction.Store(node.FloorWidth)),
        ("grid", TypedFraction.Store(Grid)),
        ("hostId", JNode.Of(context.HostId)),
        ("hostState", JNode.Of(context.HostState)),
        ("italic", JNode.Of(node.Italic)),
        ("level", JNode.Of((long)node.Level)),
        ("margins",
          new JObj(
            [
              ("b", TypedFraction.Store(NodeMarginEnd)),
              ("l", TypedFraction.Store(NodeMarginSide)),
              ("r", TypedFraction.Store(NodeMarginSide)),
              ("t", TypedFraction.Store(NodeMarginEnd)),
            ])),
        ("orientation", JNode.Of("horizontal")),
        ("paragraph", ProductParagraph()),
        ("paragraphs", JNode.Of((long)node.Paragraphs)),
        ("preset", JNode.Of((long)node.Preset)),
        ("probeHeight", TypedFraction.Store(node.ProbeHeight)),
        ("role", JNode.Of("node")),
        ("rotationDeg", JNode.Of(0L)),
        ("rule", JNode.Of(node.Rule)),
        ("size", TypedFraction.Store(node.SizePt)),
        ("textSha256", JNode.Of(RecordJson.TextSha256(node.Text))),
        ("themeId", JNode.Of(context.Theme.ThemeId)),
        ("wrap", JNode.Of(true)),
      ]);
  }

  // A need query: the measurement-significant identity plus the text.
  public static JObj NeedIntent(NativeContextClass context, NativeNeedInput node) {
    return new JObj(
      [
        ("needIdentity", NeedIntentIdentity(context, node)),
        ("query", JNode.Of("need")),
        ("text", JNode.Of(node.Text)),
      ]);
  }

  // The profile key: the hash of the query's identity.
  public static string KeyOf(JNode query) {
    ArgumentNullException.ThrowIfNull(query);
    // Need queries are keyed on needIdentity and every other kind on identity. The raw text lies
    // outside both and counts only through textSha256.
    string material = query["query"].Str == "need"
      ? RecordJson.Hash(query["needIdentity"])
      : RecordJson.Hash(query["identity"]);
    return material;
  }

  // Paragraph count of a text, treating CR, LF and CRLF each as one break.
  public static int Paragraphs(string text) {
    ArgumentNullException.ThrowIfNull(text);
    // The count starts at 1, so an empty string has one paragraph, and a trailing break adds an
    // empty final paragraph. For example, "a\r\nb\nc" counts 3, with CRLF skipped as one break.
    int count = 1;
    for (var i = 0; i < text.Length; i++) {
      if (text[i] == '\r') {
        count++;
        if (i + 1 < text.Length && text[i + 1] == '\n') {
          i++;
        }
      } else if (text[i] == '\n') {
        count++;
      }
    }

    return count;
  }
}

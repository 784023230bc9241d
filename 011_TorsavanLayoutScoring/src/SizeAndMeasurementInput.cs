using System.Collections.Generic;
using System.Collections.Immutable;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>Resolved size & measurement input: conventions and basis, plus the carrier record snapshots.</summary>
public sealed record SizeAndMeasurementInput
{
    /// <summary>The written geometry convention.</summary>
    public required string GeometryConvention { get; init; }

    /// <summary>The written measurement convention.</summary>
    public required string MeasurementConvention { get; init; }

    /// <summary>The written size convention.</summary>
    public required string SizeConvention { get; init; }

    /// <summary>The validation profile identifier this input corresponds to.</summary>
    public required string ValidationProfile { get; init; }

    /// <summary>The measurement basis the snapshots were taken under.</summary>
    public required MeasurementBasis Basis { get; init; }

    /// <summary>The carrier record snapshots.</summary>
    public required IReadOnlyList<CarrierRecordInput> Records { get; init; }
}

/// <summary>One model-record snapshot: a carrier's declared dimensions, its text styling and measured text metrics, and an optional ladder weight with per-rung measurements.</summary>
public sealed record MeasurementRecord
{
    /// <summary>Constructs a measurement record with no weight and an empty rung collection.</summary>
    public MeasurementRecord(CarrierKind Kind, string? Id, Dyadic? Width, Dyadic? Height, Dyadic? Thickness, Dyadic? MinimumCrossExtent, string? Text, string? FontFamily, Dyadic FontSizePt, bool? Bold, bool? Italic, string? Alignment, string? Wrap, Dyadic? WrapWidth, Dyadic MeasuredWidth, Dyadic MeasuredHeight, int LineCount, string MeasurementConvention, MeasurementBasis Basis)
    {
        // The constructor copies every argument as given, with no null, range or consistency
        // checks. It accepts a negative LineCount, a zero FontSizePt, or a text carrier whose Text
        // is null. Any rules tying Kind to the text fields must be enforced by whoever builds the
        // record.
        this.Kind = Kind;
        this.Id = Id;
        this.Width = Width;
        this.Height = Height;
        this.Thickness = Thickness;
        this.MinimumCrossExtent = MinimumCrossExtent;
        this.Text = Text;
        this.FontFamily = FontFamily;
        this.FontSizePt = FontSizePt;
        this.Bold = Bold;
        this.Italic = Italic;
        this.Alignment = Alignment;
        this.Wrap = Wrap;
        this.WrapWidth = WrapWidth;
        this.MeasuredWidth = MeasuredWidth;
        this.MeasuredHeight = MeasuredHeight;
        this.LineCount = LineCount;
        // MeasurementConvention and Basis are stored per record alongside the input-wide values on
        // SizeAndMeasurementInput, and nothing here requires the two to match. Code that compares
        // them has to read both.
        this.MeasurementConvention = MeasurementConvention;
        this.Basis = Basis;
        // Rungs is set here because an ImmutableArray left at its default is uninitialized, not
        // empty, and reading its Length or enumerating it throws; starting from the empty array
        // lets readers enumerate Rungs without checking IsDefault. A caller that assigns Rungs =
        // default in an object initializer brings that state back.
        this.Rungs = [];
    }

    /// <summary>The carrier kind.</summary>
    public CarrierKind Kind { get; init; }

    /// <summary>The record identifier, or <see langword="null"/> if none.</summary>
    public string? Id { get; init; }

    /// <summary>The declared width, or <see langword="null"/> if none.</summary>
    public Dyadic? Width { get; init; }

    /// <summary>The declared height, or <see langword="null"/> if none.</summary>
    public Dyadic? Height { get; init; }

    /// <summary>The declared thickness, or <see langword="null"/> if none.</summary>
    public Dyadic? Thickness { get; init; }

    /// <summary>The declared minimum cross extent, or <see langword="null"/> if none.</summary>
    public Dyadic? MinimumCrossExtent { get; init; }

    /// <summary>The carrier text, or <see langword="null"/> for a non-text carrier.</summary>
    public string? Text { get; init; }

    /// <summary>The font family, or <see langword="null"/> for a non-text carrier.</summary>
    public string? FontFamily { get; init; }

    /// <summary>The font size in points.</summary>
    public Dyadic FontSizePt { get; init; }

    /// <summary>The bold flag, or <see langword="null"/> for a non-text carrier.</summary>
    public bool? Bold { get; init; }

    /// <summary>The italic flag, or <see langword="null"/> for a non-text carrier.</summary>
    public bool? Italic { get; init; }

    /// <summary>The alignment, or <see langword="null"/> for a non-text carrier.</summary>
    public string? Alignment { get; init; }

    /// <summary>The wrap mode, or <see langword="null"/> for a non-text carrier.</summary>
    public string? Wrap { get; init; }

    /// <summary>The wrap width, or <see langword="null"/> if none.</summary>
    public Dyadic? WrapWidth { get; init; }

    /// <summary>The measured width.</summary>
    public Dyadic MeasuredWidth { get; init; }

    /// <summary>The measured height.</summary>
    public Dyadic MeasuredHeight { get; init; }

    /// <summary>The line count.</summary>
    public int LineCount { get; init; }

    /// <summary>The written per-carrier measurement convention.</summary>
    public string MeasurementConvention { get; init; }

    /// <summary>The per-carrier measurement basis.</summary>
    public MeasurementBasis Basis { get; init; }

    /// <summary>The ladder's weight, or <see langword="null"/> if not set.</summary>
    public int? Weight { get; init; }

    /// <summary>The per-rung measurements; empty unless set.</summary>
    public ImmutableArray<RungMeasurement> Rungs { get; init; }

    /// <summary>Deconstructs the constructor's members, leaving out <see cref="Weight"/> and <see cref="Rungs"/>.</summary>
    public void Deconstruct(out CarrierKind Kind, out string? Id, out Dyadic? Width, out Dyadic? Height, out Dyadic? Thickness, out Dyadic? MinimumCrossExtent, out string? Text, out string? FontFamily, out Dyadic FontSizePt, out bool? Bold, out bool? Italic, out string? Alignment, out string? Wrap, out Dyadic? WrapWidth, out Dyadic MeasuredWidth, out Dyadic MeasuredHeight, out int LineCount, out string MeasurementConvention, out MeasurementBasis Basis)
    {
        // The parameter order here must stay in step with the constructor's, so that positional
        // deconstruction and construction round-trip. Weight and Rungs are left out, so
        // deconstructing and rebuilding a record drops them: Weight comes back null and Rungs
        // comes back empty.
        Kind = this.Kind;
        Id = this.Id;
        Width = this.Width;
        Height = this.Height;
        Thickness = this.Thickness;
        MinimumCrossExtent = this.MinimumCrossExtent;
        Text = this.Text;
        FontFamily = this.FontFamily;
        FontSizePt = this.FontSizePt;
        Bold = this.Bold;
        Italic = this.Italic;
        Alignment = this.Alignment;
        Wrap = this.Wrap;
        WrapWidth = this.WrapWidth;
        // MeasuredWidth, MeasuredHeight and LineCount are plain values rather than nullable ones,
        // so a carrier with no measurement still carries zeros here. Readers cannot tell "measured
        // as zero" apart from "not measured" using these fields alone.
        MeasuredWidth = this.MeasuredWidth;
        MeasuredHeight = this.MeasuredHeight;
        LineCount = this.LineCount;
        MeasurementConvention = this.MeasurementConvention;
        Basis = this.Basis;
    }
}

namespace Torsavan.Product.Core.FeatureFlags;

/// <summary>Remote feature flags, answered asynchronously after start.</summary>
public interface IFeatureFlags
{
    /// <summary>True when the flag is on in the latest answer.</summary>
    bool IsOn(string flagKey);

    /// <summary>Raised whenever a new answer arrives.</summary>
    event EventHandler? AnswerChanged;
}

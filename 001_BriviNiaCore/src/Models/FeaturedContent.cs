namespace BriviNia.Core.Models;

/// <summary>
/// Shape for a single featured-content slot.
/// </summary>
public record FeaturedContent(
    string Id,
    string Title,
    string Subtitle,
    string BadgeText,
    IReadOnlyList<string> Features,
    string ScreenshotPath,
    string CtaText,
    string SecondaryCtaText,
    string ProductId);

/*
 * Immutable record of a user's display name, email and optional avatar URL.
 */
namespace BriviNia.Core.Models;

public record UserProfile(
    string DisplayName,
    string? AvatarUrl,
    string Email
);

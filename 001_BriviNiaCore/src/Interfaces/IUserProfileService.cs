/*
 * Fetches the current user's profile asynchronously.
 */
using BriviNia.Core.Models;

namespace BriviNia.Core.Interfaces;

public interface IUserProfileService
{
    Task<UserProfile> GetCurrentUserAsync(CancellationToken ct = default);
}

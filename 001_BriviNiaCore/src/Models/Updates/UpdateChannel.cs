/*
 * Lists the release channels for updates: stable, beta and internal.
 */
namespace BriviNia.Core.Models.Updates;

public enum UpdateChannel
{
    Stable,

    Beta,

    Internal,
}

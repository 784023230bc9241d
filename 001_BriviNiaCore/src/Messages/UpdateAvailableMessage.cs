/*
 * Message carrying a list of available updates; it stores the passed list reference without
 * copying it.
 */
using System.Collections.Generic;
using BriviNia.Core.Models;

namespace BriviNia.Core.Messages;

public sealed class UpdateAvailableMessage
{
    public UpdateAvailableMessage(IReadOnlyList<UpdateInfo> updates)
    {
        Updates = updates;
    }

    public IReadOnlyList<UpdateInfo> Updates { get; }
}

/*
 * Gives a single yes-or-no answer on whether a registration is present.
 */
namespace BriviNia.Core.Interfaces;

public interface ITimelineProbe
{
    bool IsRegistered();
}

/*
 * Asks whether a net gain of the given number of nodes may be created.
 */
namespace Flowcharts.Core.Interfaces
{
    public interface IRenderCapacityGate
    {
        bool CanCreate(int netAdditionalNodes);
    }
}

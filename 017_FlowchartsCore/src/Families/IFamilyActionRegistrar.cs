/*
 * Lets a family register action handlers keyed by exact action name or by prefix, with each call
 * reporting a bool result and keepOpen defaulting to false.
 */
using System;

namespace Flowcharts.Core.Families
{
    public interface IFamilyActionRegistrar
    {
        public bool Register(DiagramFamily family, string action, Action<FamilyActionContext> handler);
        public bool RegisterPrefix(DiagramFamily family, string prefix, Action<FamilyActionContext> handler,
            bool keepOpen = false);
    }
}

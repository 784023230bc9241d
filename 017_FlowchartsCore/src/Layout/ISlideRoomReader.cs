/*
 * Reads a SlideRoom for the slide, given the set of shape names counted as its own.
 */
using System.Collections.Generic;

namespace Flowcharts.Core.Layout
{
    public interface ISlideRoomReader
    {
        SlideRoom Read(IReadOnlySet<string> ownNames);
    }
}

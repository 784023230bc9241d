/*
 * Shows or hides the outline drawn for a no-wrap text edit.
 */
using Flowcharts.Core.Models;

namespace Flowcharts.Core.Interfaces
{
    public interface INoWrapEditOutlineRenderer
    {
        void Show(NoWrapEditOutline outline);
        void Hide();
    }
}

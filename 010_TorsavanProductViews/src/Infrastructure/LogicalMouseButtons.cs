using System.Runtime.InteropServices;

namespace Torsavan.Product.Views.Infrastructure;

/// <summary>
/// The state of the user's primary mouse button, whichever physical button that is (left, or
/// right when the buttons are swapped), read from the live input state.
/// </summary>
public static class LogicalMouseButtons
{
    private const int VK_LBUTTON = 0x01;
    private const int VK_RBUTTON = 0x02;
    private const int SM_SWAPBUTTON = 23;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    public static bool IsPrimaryButtonDown()
    {
        var vk = GetSystemMetrics(SM_SWAPBUTTON) != 0 ? VK_RBUTTON : VK_LBUTTON;
        // The high bit is set while the key is down.
        return (GetAsyncKeyState(vk) & 0x8000) != 0;
    }
}

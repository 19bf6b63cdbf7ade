/*
 * Hosts a bare Win32 child window inside WPF so native video output can draw into it. HwndHost
 * calls BuildWindowCore with the parent handle to create a visible "static" child at zero size,
 * which it then sizes to the element's layout. It calls DestroyWindowCore to destroy the window
 * when the host is torn down.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace PririFen.Views;

/// <summary>
/// A plain Win32 child window that LibVLC renders into through MediaPlayer.Hwnd.
/// </summary>
public sealed class VideoHwndHost : HwndHost
{
    private const int WsChild = 0x40000000;
    private const int WsVisible = 0x10000000;
    /// <summary>
    /// This style keeps this window's own painting out of the area covered by its child windows.
    /// </summary>
    private const int WsClipChildren = 0x02000000;

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        var handle = CreateWindowEx(0, "static", "", WsChild | WsVisible | WsClipChildren, 0, 0, 0, 0, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        return new HandleRef(this, handle);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        DestroyWindow(hwnd.Handle);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(
        int exStyle, string className, string windowName, int style, int x, int y, int width, int height,
        IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hwnd);
}

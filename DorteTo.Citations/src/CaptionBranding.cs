/*
 * Strips the icon from a WPF window's caption: it waits for SourceInitialized, when the Win32
 * handle first exists, then adds the dialog-modal-frame extended style, clears both icons with
 * WM_SETICON and makes Windows redraw the frame.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DorteTo.Word.Companion;

/// <summary>
/// Removes the small icon from a window's caption once Windows has created the window's handle;
/// the title stays.
/// </summary>
internal static class CaptionBranding
{
    private const int ExtendedStyle = -20;
    private const int DialogModalFrame = 0x0001;
    private const int SetIcon = 0x0080;
    private const uint KeepSizePositionOrder = 0x0001 | 0x0002 | 0x0004;
    private const uint FrameChanged = 0x0020;

    /// <summary>
    /// Only subscribes a handler, so it has effect only if called before the window's handle is
    /// created, that is, before Show.
    /// </summary>
    public static void HideSmallIcon(Window window) => window.SourceInitialized += (_, _) =>
    {
        var handle = new WindowInteropHelper(window).Handle;
        SetWindowLong(handle, ExtendedStyle, GetWindowLong(handle, ExtendedStyle) | DialogModalFrame);
        // 0 is the small icon, 1 the large one.
        SendMessage(handle, SetIcon, 0, 0);
        SendMessage(handle, SetIcon, 1, 0);
        // A style change takes effect only after SetWindowPos with SWP_FRAMECHANGED; the other
        // three flags keep size, position and z-order as they are.
        SetWindowPos(handle, 0, 0, 0, 0, 0, KeepSizePositionOrder | FrameChanged);
    };

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] private static extern int SetWindowLong(nint window, int index, int value);
    [DllImport("user32.dll", EntryPoint = "SendMessageW")] private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
}

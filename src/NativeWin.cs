/*
 * The few user32 window calls the engine and the slot panel need: the client size of the bound
 * game window, which window has the focus, whether a stored handle is still alive, and bringing
 * the game window to the front so that simulated input reaches it.
 */
using System.Runtime.InteropServices;

namespace ZhuBaoTool;

internal static class NativeWin
{
    private const int SW_RESTORE = 9;

    /// <summary>Win32 RECT (left, top, right, bottom).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    /// <summary>Client area of the window; left and top are always 0.</summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetClientRect(IntPtr hWnd, ref RECT lpRect);

    /// <summary>The window the user is working in, or IntPtr.Zero.</summary>
    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "IsWindow")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindowNative(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>True when the handle names an existing window; IntPtr.Zero is never one.</summary>
    public static bool IsWindow(IntPtr hWnd) => hWnd != IntPtr.Zero && IsWindowNative(hWnd);

    /// <summary>Restores the window if it is minimized, then makes it the foreground window.</summary>
    public static void ForceForeground(IntPtr hWnd)
    {
        if (IsIconic(hWnd))
            ShowWindow(hWnd, SW_RESTORE);
        SetForegroundWindow(hWnd);
    }
}

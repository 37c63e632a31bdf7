/*
 * Provides Windows-only window helpers: minimise, restore and iconified checks through user32,
 * releasing mouse capture, and DWM blur with dark or light tint and optional rounded corners.
 * Every helper gets the native handle through Hwnd, which returns zero off Windows or for a null
 * window. Each helper then either does nothing, returns false, or falls back to Godot's own window
 * mode.
 */
using System;
using System.Runtime.InteropServices;
using Godot;

namespace NorreDex.Chrome;

// Win32 helpers, kept behind guards so the project still runs on Linux/macOS where there's nothing to do.
public static class Glass
{
    /// <summary>
    /// Evaluated once at type initialisation and reused by every guard.
    /// </summary>
    public static readonly bool IsWindows = OperatingSystem.IsWindows();

    // Let go of a stranded move/resize grab before pointing the window somewhere new, or the WM is left
    // dragging the window and the frame ends up only partly across the screen.
    public static void ReleaseMouse() { if (IsWindows) ReleaseCapture(); }

    /// <summary>
    /// Callers treat IntPtr.Zero as the signal to skip the native call.
    /// </summary>
    public static IntPtr Hwnd(Window? w) => !IsWindows || w is null
        ? IntPtr.Zero
        : (IntPtr)DisplayServer.WindowGetNativeHandle(DisplayServer.HandleType.WindowHandle, w.GetWindowId());

    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hWnd);

    /// Iconifies it through the OS so the taskbar and alt-tab do what they do for any other window.
    public static bool Minimise(Window? w)
    {
        var h = Hwnd(w);
        // Without a native handle the window is minimised through Godot's mode and false is
        // returned.
        if (h == IntPtr.Zero) { if (w != null) w.Mode = Window.ModeEnum.Minimized; return false; }
        return ShowWindow(h, 6); // SW_MINIMIZE
    }

    public static void Restore(Window? w)
    {
        var h = Hwnd(w);
        // Does nothing when there is no native handle.
        if (h != IntPtr.Zero) ShowWindow(h, 9); // SW_RESTORE, which also brings a minimised one back
    }

    // Asks the OS directly whether the window is iconified; elsewhere falls back to the window's mode.
    public static bool IsMinimised(Window? w)
    {
        var h = Hwnd(w);
        return h != IntPtr.Zero ? IsIconic(h) : w is not null && w.Mode == Window.ModeEnum.Minimized;
    }

    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("dwmapi.dll")] static extern int DwmExtendFrameIntoClientArea(IntPtr hWnd, ref Margins m);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hWnd, int attr, ref int value, int size);
    [DllImport("user32.dll")] static extern int SetWindowCompositionAttribute(IntPtr hWnd, ref CompositionData data);

    /// DWM blur behind the window, with the corners optionally rounded off.
    public static bool Acrylic(Window? w, bool dark, bool round = true)
    {
        var h = Hwnd(w);
        if (h == IntPtr.Zero) return false;
        try
        {
            // Negative margins extend the DWM frame across the whole client area.
            var m = new Margins { L = -1, R = -1, T = -1, B = -1 };
            DwmExtendFrameIntoClientArea(h, ref m);
            int useDark = dark ? 1 : 0;
            DwmSetWindowAttribute(h, 20, ref useDark, sizeof(int));
            int corners = round ? 2 : 1; // 2 = DWMWCP_ROUND, 1 = DWMWCP_DONOTROUND
            DwmSetWindowAttribute(h, 33, ref corners, sizeof(int));
            int noBorder = unchecked((int)0xFFFFFFFE); // 34 = DWMWA_BORDER_COLOR, DWMWA_COLOR_NONE
            DwmSetWindowAttribute(h, 34, ref noBorder, sizeof(int));

            // Only the gradient value depends on dark; the policy is copied into unmanaged memory
            // because the native call takes it through a pointer.
            var policy = new AccentPolicy { State = 4, Flags = 2, Gradient = dark ? 0x01000000u : 0x01FFFFFFu };
            int size = Marshal.SizeOf<AccentPolicy>();
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(policy, ptr, false);
                var data = new CompositionData { Attribute = 19, Data = ptr, Size = size };
                return SetWindowCompositionAttribute(h, ref data) != 0;
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Sequential layout keeps the fields in declared order, so they marshal in the same field
    /// order as the structures the native calls take.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct Margins { public int L, R, T, B; }
    [StructLayout(LayoutKind.Sequential)] struct AccentPolicy { public int State, Flags; public uint Gradient; public int Animation; }
    [StructLayout(LayoutKind.Sequential)] struct CompositionData { public int Attribute; public IntPtr Data; public int Size; }
}

using System.Runtime.InteropServices;

namespace ObvoLia.NetBoost.Boost;

public sealed partial class Tray
{
    [LibraryImport("user32.dll")]
    private static unsafe partial ushort RegisterClassExW(WNDCLASSEXW* wc);
    [LibraryImport("user32.dll")]
    private static partial nint CreateWindowExW(uint ex, nint cls, nint title, uint style,
        int x, int y, int w, int h, nint parent, nint menu, nint inst, nint param);
    [LibraryImport("user32.dll")] private static partial nint DefWindowProcW(nint hwnd, uint msg, nint w, nint l);
    /// <summary>
    /// GetMessageW returns 0 on WM_QUIT and -1 on error; the loop has to stop on both, not only on
    /// zero.
    /// </summary>
    [LibraryImport("user32.dll")] private static unsafe partial int GetMessageW(byte* msg, nint hwnd, uint min, uint max);
    [LibraryImport("user32.dll")] private static unsafe partial int TranslateMessage(byte* msg);
    [LibraryImport("user32.dll")] private static unsafe partial nint DispatchMessageW(byte* msg);
    [LibraryImport("user32.dll")] private static partial void PostQuitMessage(int code);
    [LibraryImport("user32.dll")] private static partial int PostMessageW(nint hwnd, uint msg, nint w, nint l);
    [LibraryImport("user32.dll")] private static partial int DestroyWindow(nint hwnd);
    [LibraryImport("user32.dll")] private static partial int DestroyMenu(nint menu);
    [LibraryImport("user32.dll")]
    private static unsafe partial int TrackPopupMenu(nint menu, uint flags, int x, int y, int reserved, nint hwnd, nint rect);
    /// <summary>
    /// POINT is two 32-bit ints, read here as one long.
    /// </summary>
    [LibraryImport("user32.dll")] private static unsafe partial int GetCursorPos(long* pt);
    [LibraryImport("user32.dll")] private static partial int SetForegroundWindow(nint hwnd);

    [LibraryImport("kernel32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint GetModuleHandleW(string name);
    [LibraryImport("user32.dll")] private static partial nint LoadIconW(nint inst, nint name);
    /// <summary>
    /// Writes up to count handles into each non-null array and returns how many were extracted; the
    /// caller owns and destroys them.
    /// </summary>
    [LibraryImport("shell32.dll")]
    private static unsafe partial uint ExtractIconExW(char* file, int index, nint* large, nint* small, uint count);
    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint RegisterWindowMessageW(string name);
    [LibraryImport("shell32.dll")]
    private static unsafe partial int Shell_NotifyIconW(uint op, byte* data);

    /// <summary>
    /// Field order and sizes must match the native WNDCLASSEXW exactly, and cbSize must be set to
    /// its size or registration fails.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WNDCLASSEXW
    {
        public uint cbSize;
        public uint style;
        public unsafe delegate* unmanaged[Stdcall]<nint, uint, nint, nint, nint> lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground, lpszMenuName, lpszClassName, hIconSm;
    }
}

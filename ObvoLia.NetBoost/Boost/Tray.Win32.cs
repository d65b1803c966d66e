using System.Runtime.InteropServices;

namespace ObvoLia.NetBoost.Boost;

public sealed partial class Tray
{
    /// <summary>
    /// The tray thread: window class, a window that is never shown, the icon, then the message loop
    /// until WM_CLOSE destroys the window. A top-level window rather than a message-only one, since
    /// only top-level windows hear Explorer's TaskbarCreated broadcast.
    /// </summary>
    private unsafe void Loop()
    {
        var inst = GetModuleHandleW(null!);
        fixed (char* cls = "ObvoLiaBoostTray")
        {
            var wc = new WNDCLASSEXW { cbSize = (uint)sizeof(WNDCLASSEXW), lpfnWndProc = &WndProc, hInstance = inst, lpszClassName = (nint)cls };
            // Fails harmlessly when an earlier tray in this process registered the class already.
            RegisterClassExW(&wc);
            _hwnd = CreateWindowExW(0, (nint)cls, (nint)cls, 0, 0, 0, 0, 0, 0, 0, inst, 0);
        }
        // The exe's own small icon, else the stock application icon (IDI_APPLICATION).
        nint small = 0;
        fixed (char* exe = Environment.ProcessPath ?? "")
            if (ExtractIconExW(exe, 0, null, &small, 1) == 0 || small == 0) small = LoadIconW(0, 32512);
        _icon = small;
        _taskbarCreated = RegisterWindowMessageW("TaskbarCreated");
        Notify(NIM_ADD, NIF_ICON | NIF_MESSAGE | NIF_TIP, null, null);
        _ready.Set();
        var msg = stackalloc byte[64]; // MSG is 48 bytes on x64
        while (GetMessageW(msg, 0, 0, 0) > 0)
        {
            TranslateMessage(msg);
            DispatchMessageW(msg);
        }
    }

    /// <summary>
    /// One Shell_NotifyIconW call. NOTIFYICONDATAW (x64): cbSize=0 hWnd=8 uID=16 uFlags=20
    /// uCallbackMessage=24 hIcon=32 szTip[128]=40 szInfo[256]=304 szInfoTitle[64]=820 dwInfoFlags=948.
    /// </summary>
    private unsafe void Notify(uint op, uint flags, string? title, string? text)
    {
        var nid = new byte[NidSize];
        fixed (byte* n = nid)
        {
            *(uint*)n = NidSize;
            *(nint*)(n + 8) = _hwnd;
            *(uint*)(n + 16) = 1;
            *(uint*)(n + 20) = flags;
            *(uint*)(n + 24) = WM_TRAY;
            *(nint*)(n + 32) = _icon;
            Put(n + 40, 128, _tip);
            if (text != null) Put(n + 304, 256, text);
            if (title != null) Put(n + 820, 64, title);
            if ((flags & NIF_INFO) != 0) *(uint*)(n + 948) = 1; // NIIF_INFO
            Shell_NotifyIconW(op, n);
        }
    }

    /// <summary>Copies text into a fixed WCHAR field, cut to leave room for the terminator.</summary>
    private static unsafe void Put(byte* at, int chars, string s) =>
        s.AsSpan(0, Math.Min(s.Length, chars - 1)).CopyTo(new Span<char>(at, chars));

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

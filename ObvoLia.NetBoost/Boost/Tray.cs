using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ObvoLia.NetBoost.Boost;

/// <summary>
/// The 'Boost — ON' tray entry. A plain Win32 tray icon on its own STA thread:
/// double-click to open ObvoLia, right-click for Turn off / Open ObvoLia.
/// The icon is added again when Explorer restarts and removed when the window closes.
/// </summary>
public sealed partial class Tray : IDisposable
{
    /// <summary>
    /// WM_TRAY sits in the WM_APP range, so it cannot collide with a system message; the icon is
    /// registered to send it as its callback message.
    /// </summary>
    private const uint WM_DESTROY = 0x0002, WM_CLOSE = 0x0010, WM_NULL = 0,
        WM_LBUTTONDBLCLK = 0x0203, WM_RBUTTONUP = 0x0205, WM_TRAY = 0x8001;

    // Shell_NotifyIcon operations and flags.
    private const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2,
        NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4, NIF_INFO = 0x10;
    /// <summary>
    /// Byte size of the NOTIFYICONDATAW buffer handed to Shell_NotifyIconW; the shell reads this as
    /// the structure size, so it must match the layout the fields are written into.
    /// </summary>
    private const int NidSize = 976;
    private const int CmdOff = 1, CmdOpen = 2;

    /// <summary>
    /// The unmanaged WndProc is static and cannot capture state, so it reaches the live instance
    /// through this field; only one tray can be served at a time.
    /// </summary>
    private static Tray? s_current;

    private readonly Action _onOff;
    private readonly Action _onOpen;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _ready = new();

    private nint _hwnd;
    private nint _icon;
    private uint _taskbarCreated;
    private string _tip = "ObvoLia Boost";

    public Tray(Action onOff, Action onOpen)
    {
        _onOff = onOff;
        _onOpen = onOpen;
        _thread = new Thread(Loop) { IsBackground = true, Name = "boost-tray" };
        _thread.SetApartmentState(ApartmentState.STA);
    }

    public void Start()
    {
        // Set before the thread starts so the first messages reaching WndProc already find this
        // instance.
        s_current = this;
        _thread.Start();
        // Waits at most five seconds for the window to exist; if it times out, SetTip and Balloon
        // do nothing until _hwnd is set.
        _ready.Wait(5000);
    }

    public void SetTip(string tip)
    {
        // The tooltip field holds 128 UTF-16 chars including the terminator, so longer text is cut
        // to 127.
        _tip = tip.Length > 127 ? tip[..127] : tip;
        if (_hwnd != 0) Notify(NIM_MODIFY, NIF_TIP, null, null);
    }

    /// <summary>Shows a balloon notification on the tray icon.</summary>
    public void Balloon(string title, string text)
    {
        if (_hwnd != 0) Notify(NIM_MODIFY, NIF_INFO, title, text);
    }

    /// <summary>Tooltip for the engine's current state.</summary>
    public static string TipFor(BoostStatus s) => s.Phase switch
    {
        "direct" => "Boost · measuring your direct route",
        "connecting" => "Boost · connecting to the relay",
        "boosted" => "Boost · measuring through the relay",
        "on" => $"Boost on · {Name(s.Game)} · {(s.LiveMs is {} l ? $"{l:0} ms" : "no reply")}{(s.Direct is { Median: { } d } ? $" (direct {d:0} ms)" : "")}",
        _ => "ObvoLia Boost",
    };

    private static string Name(string game) => game switch
    {
        "cynovel" => "Cynovel",
        _ => "Fortnite",
    };

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static nint WndProc(nint hwnd, uint msg, nint w, nint l)
    {
        var t = s_current;
        if (t is not null)
        {
            if (msg == WM_TRAY)
            {
                // The low word of lParam carries the mouse message that happened over the icon.
                var e = (uint)(l & 0xFFFF);
                if (e == WM_LBUTTONDBLCLK) { Safe(t._onOpen); return 0; }
                if (e == WM_RBUTTONUP) { t.Menu(hwnd); return 0; }
            }
            else if (msg == t._taskbarCreated && msg != 0)
            {
                // Explorer restarted and dropped every tray icon; without this
                // the booster runs on with no way to turn it off.
                t.Notify(NIM_ADD, NIF_ICON | NIF_MESSAGE | NIF_TIP, null, null);
                return 0;
            }
            else if (msg == WM_CLOSE)
            {
                // Remove the icon before the window goes.
                t.Notify(NIM_DELETE, 0, null, null);
                DestroyWindow(hwnd);
                return 0;
            }
            else if (msg == WM_DESTROY) { PostQuitMessage(0); return 0; }
        }
        return DefWindowProcW(hwnd, msg, w, l);
    }

    [LibraryImport("user32.dll")]
    private static unsafe partial nint CreatePopupMenu();
    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static unsafe partial int AppendMenuW(nint menu, uint flags, nint id, string text);

    private unsafe void Menu(nint hwnd)
    {
        var m = CreatePopupMenu();
        AppendMenuW(m, 0, CmdOff, "Turn Boost off");
        AppendMenuW(m, 0, CmdOpen, "Open ObvoLia");
        long pt = 0;
        GetCursorPos(&pt);
        // The menu only closes on a click elsewhere if the owner window is in the foreground
        // first.
        SetForegroundWindow(hwnd);
        const uint TPM_RIGHTBUTTON = 0x2, TPM_RETURNCMD = 0x100;
        // TPM_RETURNCMD returns the chosen id instead of posting WM_COMMAND, and 0 when the menu
        // is dismissed. GetCursorPos fills x into the low 32 bits and y into the high 32 bits.
        var cmd = TrackPopupMenu(m, TPM_RIGHTBUTTON | TPM_RETURNCMD, (int)(pt & 0xFFFFFFFF), (int)(pt >> 32), 0, hwnd, 0);
        // Posting a null message lets the menu dismiss properly on the next click after it closes.
        PostMessageW(hwnd, WM_NULL, 0, 0);
        DestroyMenu(m);
        if (cmd == CmdOff) Safe(_onOff);
        else if (cmd == CmdOpen) Safe(_onOpen);
    }

    /// <summary>
    /// Callbacks run inside the window procedure, where an exception cannot cross back into native
    /// code, so all errors are swallowed.
    /// </summary>
    private static void Safe(Action a) { try { a(); } catch { } }

    public void Dispose()
    {
        if (_hwnd != 0) PostMessageW(_hwnd, WM_CLOSE, 0, 0);
        // WM_CLOSE removes the icon and destroys the window; wait for the loop to end.
        _thread.Join(2000);
        // Cleared even if Join timed out, so later SetTip or Balloon calls stop touching the
        // window.
        _hwnd = 0;
    }
}

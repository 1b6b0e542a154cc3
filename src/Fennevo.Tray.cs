/*
 * Shows one notification-area icon per session for the monitoring agent and keeps it until the
 * user closes it or the session ends. Main takes a named mutex, registers a hidden window class
 * whose procedure is WindowProc, loads the icon from the program folder, adds the tray entry and
 * pumps messages. WindowProc answers icon clicks with an info box or a context menu, re-adds the
 * icon when the taskbar is recreated, and turns window destruction into a quit message. When the
 * loop ends, Main deletes the tray entry and frees the icon.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

static class Program
{
    /// <summary>
    /// Private message (WM_APP + 1) that the shell sends to the window for mouse events on the
    /// icon; the event code arrives in lParam.
    /// </summary>
    const uint Callback = 0x8001;
    static nint window;
    static nint icon;
    /// <summary>
    /// Id of the "TaskbarCreated" broadcast; it stays 0 until registered, so WindowProc skips the
    /// check before then.
    /// </summary>
    static uint taskbarCreated;

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    static extern int RegisterApplicationRestart(string args, uint flags);

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    static extern nint GetModuleHandle(string? name);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    static extern ushort RegisterClassEx(ref WindowClass wc);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    static extern nint CreateWindowEx(
        uint ex, string cls, string title, uint style,
        int x, int y, int width, int height,
        nint parent, nint menu, nint instance, nint param);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    static extern nint DefWindowProc(nint hwnd, uint msg, nint w, nint l);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    static extern int GetMessage(out Msg msg, nint hwnd, uint min, uint max);
    [DllImport("user32")]
    static extern bool TranslateMessage(ref Msg msg);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    static extern nint DispatchMessage(ref Msg msg);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    static extern nint LoadImage(nint instance, string name, uint type,
        int x, int y, uint flags);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    static extern uint RegisterWindowMessage(string name);
    [DllImport("shell32", CharSet = CharSet.Unicode)]
    static extern bool Shell_NotifyIcon(uint action, ref Notify data);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    static extern int MessageBox(nint hwnd, string text, string title, uint flags);
    [DllImport("user32")]
    static extern nint CreatePopupMenu();
    [DllImport("user32", CharSet = CharSet.Unicode)]
    static extern bool AppendMenu(nint menu, uint flags, nuint id, string text);
    [DllImport("user32")]
    static extern bool GetCursorPos(out Point pt);
    [DllImport("user32")]
    static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32")]
    static extern uint TrackPopupMenu(
        nint menu, uint flags, int x, int y, int reserved, nint hwnd, nint rect);
    [DllImport("user32")]
    static extern bool DestroyMenu(nint menu);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    static extern bool PostMessage(nint hwnd, uint msg, nint w, nint l);
    [DllImport("user32")]
    static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32")]
    static extern bool DestroyIcon(nint icon);
    [DllImport("user32")]
    static extern void PostQuitMessage(int code);

    [STAThread]
    static void Main()
    {
        // Initially owned mutex in the Local namespace: a second launch in the same session sees
        // created false and exits at once.
        using var mutex = new Mutex(true, @"Local\FennevoAgentTray", out var created);
        if (!created) return;
        // Asks Windows to relaunch the program after a crash or hang; the empty string means it
        // restarts with no arguments.
        RegisterApplicationRestart("", 0);

        var instance = GetModuleHandle(null);
        var wc = new WindowClass
        {
            size = (uint)Marshal.SizeOf<WindowClass>(),
            proc = Handler,
            instance = instance,
            name = "FennevoAgentTrayWindow",
        };
        if (RegisterClassEx(ref wc) == 0) return;
        // Zero style and zero size: the window is never shown and exists only to receive tray and
        // session messages.
        window = CreateWindowEx(0, wc.name, "Fennevo Agent", 0,
            0, 0, 0, 0, 0, 0, instance, 0);
        // Image type 1 is an icon, and flag 0x10 loads it from the file path at 32 by 32 pixels.
        icon = LoadImage(0, Path.Combine(AppContext.BaseDirectory, "agent.ico"),
            1, 32, 32, 0x10);
        if (window == 0 || icon == 0) return;
        taskbarCreated = RegisterWindowMessage("TaskbarCreated");
        AddIcon();
        // GetMessage returns 0 on WM_QUIT and -1 on failure, so either one ends the loop.
        while (GetMessage(out var message, 0, 0, 0) > 0)
        {
            TranslateMessage(ref message);
            DispatchMessage(ref message);
        }
        // Removal (action 2) needs the same window and id as the add in order to find the entry.
        var data = Data();
        Shell_NotifyIcon(2, ref data);
        DestroyIcon(icon);
    }

    /// <summary>
    /// Flags 0x7 mark callback, icon and tip as valid; window plus id 1 identify the entry for both
    /// add and delete.
    /// </summary>
    static Notify Data() => new()
    {
        size = (uint)Marshal.SizeOf<Notify>(),
        hwnd = window,
        id = 1,
        flags = 0x7,
        callback = Callback,
        icon = icon,
        tip = "Fennevo Agent 0.8.3 · doppio clic per informazioni",
        info = "",
        title = "",
    };

    static void AddIcon()
    {
        var data = Data();
        Shell_NotifyIcon(0, ref data);
    }

    static void Info() => MessageBox(window,
        "Fennevo Agent 0.8.3 (beta)\n\nIl monitoraggio viene eseguito dal servizio Windows FennevoAgent.\nQuesta icona non indica lo stato dei controlli: consulta il gestionale.\n\nChiudere l’icona non interrompe il monitoraggio.",
        "Fennevo Agent", 0x40);

    static nint WindowProc(nint hwnd, uint msg, nint w, nint l)
    {
        // Explorer broadcasts this after it restarts, when the new taskbar has lost every icon, so
        // the entry is added again.
        if (taskbarCreated != 0 && msg == taskbarCreated)
        {
            AddIcon();
            return 0;
        }
        if (msg == Callback)
        {
            // 0x203 is a left double-click.
            if ((uint)l == 0x203) Info();
            // 0x205 is a right-button release and 0x7b a context-menu request, which also covers
            // the keyboard.
            if ((uint)l is 0x205 or 0x7b)
            {
                var menu = CreatePopupMenu();
                AppendMenu(menu, 0, 1, "Fennevo Agent · informazioni");
                AppendMenu(menu, 0x800, 0, "");
                AppendMenu(menu, 0, 3, "Chiudi icona (monitoraggio attivo)");
                GetCursorPos(out var point);
                // The window must be in the foreground, or the menu does not close when the user
                // clicks elsewhere.
                SetForegroundWindow(hwnd);
                // 0x102 makes the call return the chosen item id instead of posting a command,
                // with 0 meaning nothing was chosen.
                var selected = TrackPopupMenu(menu, 0x102, point.x, point.y, 0, hwnd, 0);
                DestroyMenu(menu);
                // Posting WM_NULL after the menu closes lets the next click on the icon behave
                // normally.
                PostMessage(hwnd, 0, 0, 0);
                if (selected == 1) Info();
                // Destroying the window raises WM_DESTROY, which ends the loop in Main and removes
                // the icon.
                if (selected == 3) DestroyWindow(hwnd);
            }
            return 0;
        }
        // Answers the end-session query with 1 so Windows may end the session.
        if (msg == 0x0011) return 1;
        // WM_ENDSESSION with a nonzero wParam means the session is really ending, so the window is
        // torn down and Main can remove the icon.
        if (msg == 0x0016 && w != 0)
        {
            DestroyWindow(hwnd);
            return 0;
        }
        // WM_DESTROY posts WM_QUIT, the normal way out of the message loop in Main.
        if (msg == 0x0002)
        {
            PostQuitMessage(0);
            return 0;
        }
        return DefWindowProc(hwnd, msg, w, l);
    }

    /// <summary>
    /// The static reference keeps the delegate alive; the native window class holds only a function
    /// pointer, and a collected delegate would crash the next callback.
    /// </summary>
    static readonly WndProc Handler = WindowProc;
    delegate nint WndProc(nint hwnd, uint msg, nint w, nint l);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WindowClass
    {
        public uint size;
        public uint style;
        public WndProc proc;
        public int clsExtra;
        public int wndExtra;
        public nint instance;
        public nint icon;
        public nint cursor;
        public nint background;
        public string? menu;
        public string name;
        public nint smallIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Msg
    {
        public nint hwnd;
        public uint message;
        public nuint w;
        public nint l;
        public uint time;
        public Point pt;
        public uint extra;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Point { public int x; public int y; }

    /// <summary>
    /// Mirrors the shell's NOTIFYICONDATAW layout; the fixed string lengths must match for the size
    /// field to be accepted.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Notify
    {
        public uint size;
        public nint hwnd;
        public uint id;
        public uint flags;
        public uint callback;
        public nint icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string tip;
        public uint state;
        public uint stateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string info;
        public uint version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string title;
        public uint infoFlags;
        public Guid guid;
        public nint balloonIcon;
    }
}

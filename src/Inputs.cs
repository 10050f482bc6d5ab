using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ShowMe
{
    /// <summary>
    /// Watches the whole desktop's keyboard and mouse (low-level hooks) and tells
    /// the owner, on its own thread, about the guide's keys, about a person's
    /// presses, and about input that a program sent. A program's input is told
    /// apart by the flag Windows puts on it, and never counts as a person's.
    /// </summary>
    sealed class Inputs : IDisposable
    {
        public event Action Hotkey;                     // Ctrl+Alt+G
        public event Action LookAgain;                  // Ctrl+Alt+Space
        public event Action DemoMode;                   // Ctrl+Alt+R
        public event Action RealInput;                  // a key or a click from a person
        public event Action InjectedInput;              // anything a program sent
        public event Action<IntPtr, Point, int> RealClick;  // top-level window under it, where, which message
        public event Action<uint> RealKeyDown;          // virtual-key code

        const int WH_KEYBOARD_LL = 13;
        const int WH_MOUSE_LL = 14;
        const int WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101, WM_SYSKEYDOWN = 0x0104, WM_SYSKEYUP = 0x0105;
        const int WM_MOUSEMOVE = 0x0200, WM_MOUSEWHEEL = 0x020A, WM_MOUSEHWHEEL = 0x020E;
        const uint LLKHF_INJECTED = 0x10, LLMHF_INJECTED = 0x01;
        const uint VK_G = 0x47, VK_R = 0x52, VK_SPACE = 0x20;
        const uint GA_ROOT = 2;

        delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public IntPtr extra; }

        [StructLayout(LayoutKind.Sequential)]
        struct MSLLHOOKSTRUCT { public Native.POINT pt; public uint mouseData, flags, time; public IntPtr extra; }

        [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW")]
        static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint thread);
        [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(Native.POINT p);
        [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetModuleHandleW")] static extern IntPtr GetModuleHandle(string name);

        readonly Control owner;
        readonly HookProc keyProc, mouseProc;    // held here so the collector leaves them alone
        IntPtr keyHook, mouseHook;
        bool ctrl, alt;                          // as a person holds them

        public Inputs(Control owner)
        {
            this.owner = owner;
            keyProc = OnKey;
            mouseProc = OnMouse;
            IntPtr module = GetModuleHandle(null);
            keyHook = SetWindowsHookEx(WH_KEYBOARD_LL, keyProc, module, 0);
            mouseHook = SetWindowsHookEx(WH_MOUSE_LL, mouseProc, module, 0);
            if (keyHook == IntPtr.Zero || mouseHook == IntPtr.Zero)
            {
                Dispose();
                throw new InvalidOperationException("Windows wouldn't let the guide watch the keyboard and mouse.");
            }
        }

        // Raised later on the owner's thread: the hook itself has to return at once.
        void Raise(Action a)
        {
            if (a == null || !owner.IsHandleCreated) return;
            try { owner.BeginInvoke(a); }
            catch (InvalidOperationException) { /* the owner is going away */ }
        }

        IntPtr OnKey(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0)
            {
                var k = (KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(KBDLLHOOKSTRUCT));
                int msg = wParam.ToInt32();
                bool down = msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN;
                if ((k.flags & LLKHF_INJECTED) != 0)
                {
                    Raise(InjectedInput);
                }
                else if (down || msg == WM_KEYUP || msg == WM_SYSKEYUP)
                {
                    Keys key = (Keys)k.vkCode;
                    if (key == Keys.ControlKey || key == Keys.LControlKey || key == Keys.RControlKey) ctrl = down;
                    if (key == Keys.Menu || key == Keys.LMenu || key == Keys.RMenu) alt = down;
                    Action hot = !down || !ctrl || !alt ? null
                        : k.vkCode == VK_G ? Hotkey
                        : k.vkCode == VK_SPACE ? LookAgain
                        : k.vkCode == VK_R ? DemoMode
                        : null;
                    if (hot != null)
                    {
                        Raise(hot);
                        return new IntPtr(1);   // the guide's own key goes no further
                    }
                    if (down)
                    {
                        uint vk = k.vkCode;
                        Raise(RealInput);
                        var h = RealKeyDown;
                        if (h != null) Raise(() => h(vk));
                    }
                }
            }
            return CallNextHookEx(keyHook, code, wParam, lParam);
        }

        IntPtr OnMouse(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0)
            {
                var m = (MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(MSLLHOOKSTRUCT));
                int msg = wParam.ToInt32();
                if ((m.flags & LLMHF_INJECTED) != 0)
                {
                    Raise(InjectedInput);
                }
                else if (msg != WM_MOUSEMOVE)     // a scroll or a press; moving the pointer is not acting
                {
                    IntPtr under = WindowFromPoint(m.pt);
                    IntPtr hit = under == IntPtr.Zero ? IntPtr.Zero : GetAncestor(under, GA_ROOT);
                    var at = new Point(m.pt.X, m.pt.Y);
                    Raise(RealInput);
                    var h = RealClick;
                    if (h != null && msg != WM_MOUSEWHEEL && msg != WM_MOUSEHWHEEL) Raise(() => h(hit, at, msg));
                }
            }
            return CallNextHookEx(mouseHook, code, wParam, lParam);
        }

        public void Dispose()
        {
            if (keyHook != IntPtr.Zero) UnhookWindowsHookEx(keyHook);
            if (mouseHook != IntPtr.Zero) UnhookWindowsHookEx(mouseHook);
            keyHook = mouseHook = IntPtr.Zero;
        }
    }
}

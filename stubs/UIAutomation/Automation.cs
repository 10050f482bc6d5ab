// Stand-in for Windows' UI Automation client (UIAutomationClient and UIAutomationTypes), for the Linux build
// of Show Me: only the members Privacy.cs and SelfTest.cs call. It knows top-level windows only, and reads
// them through user32 (on Linux, the win32 stand-in over X): a window's element has its title as Name,
// ControlType.Window, its process, its rectangle; it is no password box and is on screen. It sees no
// controls inside a window: FindAll/FindFirst find nothing and the tree walker gives no children.
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Windows.Automation
{
    public enum TreeScope
    {
        Descendants = 4
    }

    public sealed class AutomationProperty
    {
    }

    public sealed class AutomationPattern
    {
    }

    public sealed class ControlType
    {
        ControlType(string name)
        {
            ProgrammaticName = name;
        }

        public string ProgrammaticName { get; private set; }

        public static readonly ControlType Window = new ControlType("ControlType.Window");
        public static readonly ControlType Edit = new ControlType("ControlType.Edit");
        public static readonly ControlType Document = new ControlType("ControlType.Document");
    }

    // conditions are only taken: nothing is ever searched for inside a window here
    public abstract class Condition
    {
    }

    public sealed class PropertyCondition : Condition
    {
        public PropertyCondition(AutomationProperty property, object value)
        {
        }
    }

    public sealed class OrCondition : Condition
    {
        public OrCondition(params Condition[] conditions)
        {
        }
    }

    public class ElementNotAvailableException : Exception
    {
    }

    public sealed class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();

        public ValuePatternInformation Current { get; private set; }

        public struct ValuePatternInformation
        {
            public bool IsReadOnly { get; internal set; }
        }
    }

    public sealed class AutomationElementCollection : IEnumerable
    {
        public IEnumerator GetEnumerator()
        {
            return new AutomationElement[0].GetEnumerator();
        }
    }

    public sealed class TreeWalker
    {
        public static readonly TreeWalker ControlViewWalker = new TreeWalker();

        // a window's insides are not known here
        public AutomationElement GetFirstChild(AutomationElement element)
        {
            return null;
        }

        public AutomationElement GetNextSibling(AutomationElement element)
        {
            return null;
        }
    }

    public sealed class AutomationElement
    {
        public static readonly AutomationProperty IsPasswordProperty = new AutomationProperty();
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty();
        public static readonly AutomationProperty NameProperty = new AutomationProperty();

        const uint GA_ROOT = 2;

        [StructLayout(LayoutKind.Sequential)]
        struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct POINT
        {
            public int X, Y;
        }

        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(POINT p);
        [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out RECT r);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextLengthW(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextW(IntPtr hwnd, StringBuilder text, int max);

        readonly IntPtr hwnd;

        AutomationElement(IntPtr hwnd)
        {
            this.hwnd = hwnd;
        }

        static AutomationElement Of(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero || !IsWindow(hwnd)) throw new ElementNotAvailableException();
            return new AutomationElement(hwnd);
        }

        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            return Of(hwnd);
        }

        public static AutomationElement FromPoint(System.Windows.Point pt)
        {
            IntPtr under = WindowFromPoint(new POINT { X = (int)pt.X, Y = (int)pt.Y });
            return Of(under == IntPtr.Zero ? under : GetAncestor(under, GA_ROOT));
        }

        public static AutomationElement FocusedElement
        {
            get
            {
                IntPtr front = GetForegroundWindow();
                return front == IntPtr.Zero ? null : Of(front);
            }
        }

        public AutomationElementInformation Current
        {
            get
            {
                if (!IsWindow(hwnd)) throw new ElementNotAvailableException();
                var sb = new StringBuilder(GetWindowTextLengthW(hwnd) + 1);
                GetWindowTextW(hwnd, sb, sb.Capacity);
                uint pid;
                GetWindowThreadProcessId(hwnd, out pid);
                RECT r;
                var rect = GetWindowRect(hwnd, out r)
                    ? new System.Windows.Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top)
                    : System.Windows.Rect.Empty;
                return new AutomationElementInformation(sb.ToString(), (int)pid, rect);
            }
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            return new AutomationElementCollection();
        }

        public AutomationElement FindFirst(TreeScope scope, Condition condition)
        {
            return null;
        }

        // a window has no patterns here: it takes no typed value
        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = null;
            return false;
        }

        public void SetFocus()
        {
            SetForegroundWindow(hwnd);
        }

        public struct AutomationElementInformation
        {
            internal AutomationElementInformation(string name, int processId, System.Windows.Rect rect) : this()
            {
                Name = name;
                ProcessId = processId;
                BoundingRectangle = rect;
                ControlType = ControlType.Window;
            }

            public string Name { get; private set; }
            public int ProcessId { get; private set; }
            public System.Windows.Rect BoundingRectangle { get; private set; }
            public ControlType ControlType { get; private set; }
            public bool IsPassword { get { return false; } }
            public bool IsOffscreen { get { return false; } }
        }
    }
}

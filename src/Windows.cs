using System;
using System.Text;

namespace TellaDor.AudioCapture
{
    // Lists minimized windows and restores one, so the host can offer them for capture.
    internal static class Windows
    {
        private const int SwRestore = 9;

        // One line per visible, minimized, titled top-level window: the handle, a tab, the title. The
        // windows of affinityPid are the host's own, which it hides from capture, so they are left out.
        public static int List(uint affinityPid)
        {
            W.EnumWindows((window, _) =>
            {
                if (!W.IsWindowVisible(window) || !W.IsIconic(window)) return true;
                uint owner;
                W.GetWindowThreadProcessId(window, out owner);
                if (owner == affinityPid) return true;
                int length = W.GetWindowTextLength(window);
                if (length == 0) return true;
                var title = new StringBuilder(length + 1);
                W.GetWindowText(window, title, title.Capacity);
                Console.WriteLine(window.ToInt64() + "\t" + title);
                return true;
            }, IntPtr.Zero);
            return 0;
        }

        public static int Restore(long hwnd)
        {
            IntPtr window = new IntPtr(hwnd);
            if (!W.IsWindow(window))
            {
                Console.Error.WriteLine("ERROR window_not_found");
                return 3;
            }
            W.ShowWindow(window, SwRestore);
            W.SetForegroundWindow(window);
            return 0;
        }
    }
}

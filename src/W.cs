/*
 * Declares the user32, gdi32, dwmapi and shell32 calls and the structures they fill. Several
 * structures start with cbSize or biSize, which the caller must set to the structure's size before
 * the call. The cursor shape is read through a chain of calls. GetIconInfo yields mask and colour
 * bitmaps, GetObject gives their size, and GetDIBits copies their pixels through a screen DC from
 * GetDC. The caller must release that DC with ReleaseDC and delete both bitmaps with DeleteObject.
 * The window calls are used together with EnumWindows to filter top-level windows by visibility,
 * minimized state, owning process and title.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TellaDor.AudioCapture
{
    // The Windows calls and structures that the cursor watcher and the window list use.
    internal static class W
    {
        /// <summary>
        /// Returning true continues the enumeration and false stops it; Windows.List always returns
        /// true, so every top-level window is visited.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }

        /// <summary>
        /// R and B are exclusive, so the width is R − L and the height is B − T.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int L, T, R, B; }

        [StructLayout(LayoutKind.Sequential)]
        public struct CURSORINFO
        {
            /// <summary>
            /// Must be set to the struct's marshalled size before GetCursorInfo, or the call fails.
            /// </summary>
            public int cbSize;
            /// <summary>
            /// Tells whether the cursor is currently showing.
            /// </summary>
            public int flags;
            public IntPtr hCursor;
            public POINT pt;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MONITORINFO
        {
            /// <summary>
            /// Must be set before GetMonitorInfo, like CURSORINFO.cbSize.
            /// </summary>
            public int cbSize;
            public RECT rcMonitor;
            /// <summary>
            /// The work area leaves out taskbars, while rcMonitor covers the whole monitor.
            /// </summary>
            public RECT rcWork;
            public uint dwFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ICONINFO
        {
            public bool fIcon;
            // Signed, since the watcher subtracts them from pixel positions.
            public int xHotspot;
            public int yHotspot;
            /// <summary>
            /// GetIconInfo creates these bitmaps, and the caller owns and must delete them. For a
            /// monochrome cursor hbmColor is zero and the mask holds two images stacked, so it is
            /// twice the cursor's height.
            /// </summary>
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAP
        {
            public int bmType;
            public int bmWidth;
            public int bmHeight;
            public int bmWidthBytes;
            public ushort bmPlanes;
            public ushort bmBitsPixel;
            /// <summary>
            /// On 64-bit, sequential layout pads before this pointer, matching the native layout.
            /// </summary>
            public IntPtr bmBits;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFOHEADER
        {
            /// <summary>
            /// Must hold the header's size. A negative biHeight asks GetDIBits for rows top-down
            /// instead of bottom-up.
            /// </summary>
            public int biSize;
            public int biWidth;
            public int biHeight;
            public ushort biPlanes;
            public ushort biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
        }

        /// <summary>
        /// Must run before coordinates are read, so that window, cursor and monitor positions all
        /// come back in the same physical pixels.
        /// </summary>
        [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr context);
        [DllImport("user32.dll")] public static extern bool GetCursorInfo(ref CURSORINFO info);
        [DllImport("user32.dll")] public static extern IntPtr MonitorFromPoint(POINT point, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        /// <summary>
        /// Returns an HRESULT, 0 on success. size must match the out value, 16 bytes for RECT and 4
        /// for int; the two overloads differ only in that out type.
        /// </summary>
        [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out RECT value, int size);
        [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out int value, int size);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hwnd, int command);
        [DllImport("user32.dll")] public static extern bool GetWindowDisplayAffinity(IntPtr hwnd, out uint affinity);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
        /// <summary>
        /// The length leaves out the terminator, so the buffer passed to GetWindowText needs length
        /// + 1, as Windows.List allocates.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowTextLength(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int capacity);
        /// <summary>
        /// The return value is an HRESULT; the state itself arrives through the out parameter.
        /// </summary>
        [DllImport("shell32.dll")] public static extern int SHQueryUserNotificationState(out int state);
        [DllImport("user32.dll")] public static extern int GetSystemMetrics(int index);
        /// <summary>
        /// With a zero instance, name carries a system cursor id cast to a pointer, not a string.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr LoadCursor(IntPtr instance, IntPtr name);
        [DllImport("user32.dll")] public static extern bool GetIconInfo(IntPtr icon, out ICONINFO info);
        /// <summary>
        /// A zero hwnd gives a DC for the whole screen, which must go back through ReleaseDC.
        /// </summary>
        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] public static extern int GetObject(IntPtr handle, int size, out BITMAP bitmap);
        /// <summary>
        /// Fills bits with one uint per pixel when the header asks for 32 bits per pixel; lines is
        /// the row count read from start.
        /// </summary>
        [DllImport("gdi32.dll")] public static extern int GetDIBits(IntPtr dc, IntPtr bitmap, uint start, uint lines, [Out] uint[] bits, ref BITMAPINFOHEADER info, uint usage);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr handle);
    }
}

/*
 * Tracks the cursor over one monitor or one window and writes a JSON frame to stdout each time the
 * result changes, until stdin closes. Each frame holds c, a hidden flag and the cursor position;
 * a, the default arrow cursor's box around its hotspot; and b, in screen mode, the
 * capture-excluded windows of other processes covering that monitor, all as fractions of the
 * tracked area. The area and blocking windows are refreshed every 30 polls, the cursor on every
 * poll, with 8 ms between polls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace TellaDor.AudioCapture
{
    internal static class Watch
    {
        private const int DwmaExtendedFrameBounds = 9;
        private const int DwmaCloaked = 14;
        private const uint ExcludeFromCapture = 0x11;
        private const int QuietFullscreenGame = 3;

        public static int Run(string[] args)
        {
            long target;
            uint owner;
            // The owner pid is always the last argument: --watch-screen 100 200 4321 has point
            // 100,200 and owner 4321, while --watch-window 1234 4321 has window 1234, and there
            // the parse of args[2] below reads the owner and goes unused.
            int count = args[0] == "--watch-window" ? 3 : 4;
            if (args.Length != count || !long.TryParse(args[1], out target) || !uint.TryParse(args[count - 1], out owner))
            {
                // Exits with code 2 when the argument count is not three for the window mode and four
                // otherwise, or the target or owner does not parse; the Y argument is not validated and
                // falls back to 0.
                return Fail("usage: --watch-screen X Y OWNPID | --watch-window HWND OWNPID");
            }
            bool screen = args[0] == "--watch-screen";
            if (!screen && args[0] != "--watch-window") return Fail("unknown_mode");
            long y = 0;
            long.TryParse(args[2], out y);

            // Per-monitor awareness puts cursor, monitor and window coordinates in the same
            // physical pixels.
            W.SetProcessDpiAwarenessContext(new IntPtr(-4)); // per-monitor aware v2
            Thread stop = new Thread(() =>
            {
                try { while (Console.In.Read() != -1) { } } catch { }
                // The poll loop never returns, so exiting the whole process is how end of stdin,
                // or a read error, stops it.
                Environment.Exit(0);
            }) { IsBackground = true };
            stop.Start();
            Console.Error.WriteLine("READY");

            W.RECT arrow = ArrowBox();
            IntPtr hwnd = new IntPtr(target);
            W.RECT area = default(W.RECT);
            string last = null;
            var occluders = new List<W.RECT>();
            long ticks = 0;
            while (true)
            {
                // DWM cloak flips and moving windows are picked up on the poll, not on window events.
                if (ticks % 30 == 0)
                {
                    // Window mode keeps the previous rectangle when the window has gone, and
                    // leaves the blocking list empty.
                    area = screen ? MonitorAt((int)target, (int)y) : WindowRect(hwnd, area);
                    if (screen) occluders = Blocked(area, owner);
                }
                // Clamped to 1 so an empty area, as when monitor info fails, divides by 1 rather
                // than 0.
                int width = Math.Max(1, area.R - area.L);
                int height = Math.Max(1, area.B - area.T);
                W.CURSORINFO cursor = new W.CURSORINFO { cbSize = Marshal.SizeOf(typeof(W.CURSORINFO)) };
                W.GetCursorInfo(ref cursor);
                var json = new StringBuilder("{\"c\":[");
                // The first value is 1 only when GetCursorInfo reports flags of zero. Positions
                // are relative to the area: a cursor at 1000,500 over a 1920 × 1080 monitor at the
                // origin gives 0.52083,0.46296.
                json.Append(cursor.flags == 0 ? 1 : 0).Append(',')
                    .Append(F((double)(cursor.pt.X - area.L) / width)).Append(',')
                    .Append(F((double)(cursor.pt.Y - area.T) / height));
                // The arrow box is hotspot-relative and scaled by the area size, so its left and
                // top can be negative; it is left, top, right, bottom, whereas each b entry is x,
                // y, width, height.
                json.Append("],\"a\":[").Append(F((double)arrow.L / width)).Append(',')
                    .Append(F((double)arrow.T / height)).Append(',')
                    .Append(F((double)arrow.R / width)).Append(',')
                    .Append(F((double)arrow.B / height)).Append(']');
                json.Append(",\"b\":[");
                for (int i = 0; i < occluders.Count; i++)
                {
                    W.RECT box = occluders[i];
                    if (i > 0) json.Append(',');
                    json.Append('[').Append(F((double)(box.L - area.L) / width)).Append(',')
                        .Append(F((double)(box.T - area.T) / height)).Append(',')
                        .Append(F((double)(box.R - box.L) / width)).Append(',')
                        .Append(F((double)(box.B - box.T) / height)).Append(']');
                }
                json.Append("]}");
                string frame = json.ToString();
                if (frame != last)
                {
                    Console.Out.WriteLine(frame);
                    Console.Out.Flush();
                    last = frame;
                }
                Thread.Sleep(8);
                ticks++;
            }
        }

        public static int NotifyState()
        {
            int state;
            return W.SHQueryUserNotificationState(out state) == 0 ? state : 0;
        }

        /// <summary>
        /// Up to five decimals with a dot in every culture and no trailing zeros: 0.5 gives 0.5,
        /// one third 0.33333 and 1 gives 1.
        /// </summary>
        private static string F(double value) => value.ToString("0.#####", CultureInfo.InvariantCulture);

        private static int Fail(string reason)
        {
            Console.Error.WriteLine("ERROR " + reason);
            return 2;
        }

        private static W.RECT MonitorAt(int x, int y)
        {
            IntPtr monitor = W.MonitorFromPoint(new W.POINT { X = x, Y = y }, 0x02);
            var info = new W.MONITORINFO { cbSize = Marshal.SizeOf(typeof(W.MONITORINFO)) };
            return W.GetMonitorInfo(monitor, ref info) ? info.rcMonitor : default(W.RECT);
        }

        private static W.RECT WindowRect(IntPtr hwnd, W.RECT previous)
        {
            // Prefers DWM extended frame bounds, falls back to GetWindowRect, and keeps the
            // previous rectangle when the handle is no longer a window or both calls fail.
            if (!W.IsWindow(hwnd)) return previous;
            W.RECT box;
            if (W.DwmGetWindowAttribute(hwnd, DwmaExtendedFrameBounds, out box,
                    Marshal.SizeOf(typeof(W.RECT))) == 0) return box;
            return W.GetWindowRect(hwnd, out box) ? box : previous;
        }

        // Windows of other processes that are excluded from capture and still visibly drawn on this monitor,
        // clipped to the monitor, in screen pixels.
        private static List<W.RECT> Blocked(W.RECT area, uint ownPid)
        {
            var found = new List<W.RECT>();
            IntPtr foreground = W.GetForegroundWindow();
            int quiet;
            // In the quiet full-screen game state the foreground window is skipped.
            bool exclusive = W.SHQueryUserNotificationState(out quiet) == 0
                && quiet == QuietFullscreenGame;
            long areaSize = (long)(area.R - area.L) * (area.B - area.T);
            W.EnumWindows((window, _) =>
            {
                if (!W.IsWindowVisible(window) || W.IsIconic(window)) return true;
                uint affinity;
                if (!W.GetWindowDisplayAffinity(window, out affinity)
                    || affinity != ExcludeFromCapture)
                    return true;
                uint owner;
                W.GetWindowThreadProcessId(window, out owner);
                if (owner == ownPid) return true;
                int cloaked;
                // Cloaking is only trusted when the DWM query succeeds; a failed query leaves the
                // window in.
                if (W.DwmGetWindowAttribute(window, DwmaCloaked, out cloaked, sizeof(int)) == 0
                    && cloaked != 0) return true;
                if (exclusive && window == foreground) return true;
                W.RECT box;
                // The window is skipped only when both bounds queries fail.
                if (W.DwmGetWindowAttribute(window, DwmaExtendedFrameBounds, out box,
                        Marshal.SizeOf(typeof(W.RECT))) != 0
                    && !W.GetWindowRect(window, out box)) return true;
                var visible = new W.RECT
                {
                    L = Math.Max(box.L, area.L), T = Math.Max(box.T, area.T),
                    R = Math.Min(box.R, area.R), B = Math.Min(box.B, area.B),
                };
                if (visible.R <= visible.L || visible.B <= visible.T) return true;
                // Windows covering less than 1% of this monitor are left out.
                if ((long)(visible.R - visible.L) * (visible.B - visible.T) * 100 < areaSize) return true;
                found.Add(visible);
                return true;
            }, IntPtr.Zero);
            return found;
        }

        // The box reported is that of the default arrow cursor, whichever cursor is active.
        private static W.RECT ArrowBox()
        {
            int cursorWidth = W.GetSystemMetrics(13); // SM_CXCURSOR
            int cursorHeight = W.GetSystemMetrics(14); // SM_CYCURSOR
            // Fallback is 60% by 75% of the system cursor size, for example 0,0,19,24 for a 32 ×
            // 32 cursor.
            var fallback = new W.RECT
            {
                L = 0, T = 0, R = (int)(cursorWidth * 0.6), B = (int)(cursorHeight * 0.75),
            };
            try
            {
                W.ICONINFO info;
                // Reads the default arrow cursor's mask and color bitmaps as 32-bit pixels, takes
                // the bounding box of the pixels it would draw, and shifts it by the hotspot.
                if (!W.GetIconInfo(W.LoadCursor(IntPtr.Zero, new IntPtr(32512)), out info)) return fallback;
                try
                {
                    IntPtr desktop = W.GetDC(IntPtr.Zero);
                    try
                    {
                        W.BITMAP header;
                        W.GetObject(info.hbmMask, Marshal.SizeOf(typeof(W.BITMAP)), out header);
                        int width = header.bmWidth;
                        // Without a color bitmap the cursor is monochrome: the mask is twice as
                        // tall, with the AND half above the XOR half, so the shape is half its
                        // height.
                        int height = info.hbmColor == IntPtr.Zero ? header.bmHeight / 2 : header.bmHeight;
                        uint[] mask = Pixels(desktop, info.hbmMask, width, info.hbmColor == IntPtr.Zero ? height * 2 : height);
                        uint[] color = info.hbmColor == IntPtr.Zero ? null : Pixels(desktop, info.hbmColor, width, height);
                        bool transparent = false;
                        // Any nonzero alpha in the color bitmap means alpha decides which pixels
                        // are drawn; otherwise a pixel counts where its AND bit is clear.
                        if (color != null)
                        {
                            foreach (uint argb in color)
                            {
                                if (argb >> 24 != 0)
                                {
                                    transparent = true;
                                    break;
                                }
                            }
                        }
                        int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
                        for (int row = 0; row < height; row++)
                        {
                            for (int column = 0; column < width; column++)
                            {
                                int index = row * width + column;
                                bool andSet = (mask[index] & 0xffffff) != 0;
                                bool drawn;
                                // Monochrome pixels count when the AND bit is clear or the XOR bit
                                // in the lower half, at row + height, is set.
                                if (color == null) drawn = !andSet || (mask[(row + height) * width + column] & 0xffffff) != 0;
                                else if (transparent) drawn = color[index] >> 24 != 0;
                                else drawn = !andSet;
                                if (!drawn) continue;
                                if (column < left) left = column;
                                if (row < top) top = row;
                                if (column > right) right = column;
                                if (row > bottom) bottom = row;
                            }
                        }
                        if (right < 0) return fallback;
                        return new W.RECT
                        {
                            L = left - info.xHotspot, T = top - info.yHotspot,
                            R = right + 1 - info.xHotspot, B = bottom + 1 - info.yHotspot,
                        };
                    }
                    finally { W.ReleaseDC(IntPtr.Zero, desktop); }
                }
                finally
                {
                    if (info.hbmMask != IntPtr.Zero) W.DeleteObject(info.hbmMask);
                    if (info.hbmColor != IntPtr.Zero) W.DeleteObject(info.hbmColor);
                }
            }
            catch { return fallback; }
        }

        private static uint[] Pixels(IntPtr dc, IntPtr bitmap, int width, int height)
        {
            // A negative height asks for top-down rows at 32 bits, so pixel row, column sits at
            // index row × width + column as the loops above read it.
            var header = new W.BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf(typeof(W.BITMAPINFOHEADER)),
                biWidth = width, biHeight = -height, biPlanes = 1, biBitCount = 32,
            };
            var pixels = new uint[width * height];
            W.GetDIBits(dc, bitmap, 0, (uint)height, pixels, ref header, 0);
            return pixels;
        }
    }
}

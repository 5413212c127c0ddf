/*
 * Finds the floating instrument windows of running simulator processes and moves, resizes,
 * unframes or clips them so their content lands on a chosen screen rectangle. FindPopoutWindows
 * enumerates top-level windows, keeps those belonging to the listed simulator processes, drops
 * each process's main window and returns the rest ordered left to right. Callers then place each
 * window with one of two paths. MoveWindowTo and MoveClientTo clear any clip and restore the
 * frame; MoveClientToZoomed strips the frame, enlarges the window by the fixed content fractions
 * and clips it with a window region. StripFrame and RestoreFrame share the _savedStyles
 * dictionary, so a frame can only be restored after this class removed it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace TorveRia.Services
{
    /// <summary>
    /// Floating instrument ("popout") windows of a running simulator
    /// (X-Plane / MSFS): finds them and places them on a chosen display.
    ///
    /// A popout is a visible, sufficiently large top-level window of a known
    /// simulator process that is not that process's main window.
    /// </summary>
    public static class PopoutHelper
    {
        /// <summary>
        /// Process names as Process.ProcessName reports them, without the executable extension;
        /// matching ignores case.
        /// </summary>
        private static readonly HashSet<string> SimProcesses =
            new(StringComparer.OrdinalIgnoreCase) { "FlightSimulator", "FlightSimulator2024", "X-Plane" };

        private const int GWL_STYLE = -16;
        private const int FRAME_MASK = 0x00CC0000;           // WS_CAPTION | WS_SYSMENU | WS_THICKFRAME
        private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004,
                           SWP_NOACTIVATE = 0x0010, SWP_FRAMECHANGED = 0x0020;
        private const int SW_RESTORE = 9;

        /// <summary>
        /// Callback for EnumWindows; returning true continues the enumeration, false stops it.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lp);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT rect);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr hWnd, ref POINT pt);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder sb, int maxCount);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern IntPtr CreateRectRgn(int x1, int y1, int x2, int y2);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetWindowRgn(IntPtr hWnd, IntPtr hRgn);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int index);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern int GetRgnBox(IntPtr hRgn, out RECT rect);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr obj);
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        /// <summary>
        /// DeviceName keeps the full system device name for lookups, while Label is only for
        /// display.
        /// </summary>
        public sealed record DisplayInfo(string DeviceName, string Label, System.Drawing.Rectangle Bounds, bool Primary);

        /// <summary>
        /// Builds one entry per Screen.AllScreens item in the order Windows Forms returns them.
        /// </summary>
        public static List<DisplayInfo> GetDisplays()
        {
            var list = new List<DisplayInfo>();
            foreach (var s in System.Windows.Forms.Screen.AllScreens)
            {
                // Removes the device-path prefix for the label only; for example a device name
                // with that prefix becomes plain DISPLAY2 in the label.
                var name = s.DeviceName.Replace(@"\\.\", "");
                var label = $"{name} · {s.Bounds.Width}×{s.Bounds.Height}" + (s.Primary ? " · 主显示器" : "");
                list.Add(new DisplayInfo(s.DeviceName, label, s.Bounds, s.Primary));
            }
            return list;
        }

        // ── DWM non-client rendering policy: ENABLED (2) or DISABLED (1). ──
        public static void SetFrameRendering(IntPtr hwnd, bool enabled)
        {
            const int DWMWA_NCRENDERING_POLICY = 2;
            int v = enabled ? 2 /*ENABLED*/ : 1 /*DISABLED*/;
            // The returned HRESULT is ignored and any exception, such as a missing dwmapi, is
            // swallowed, so a failure leaves rendering unchanged without any signal; 4 is the byte
            // size of the int value.
            try { DwmSetWindowAttribute(hwnd, DWMWA_NCRENDERING_POLICY, ref v, 4); } catch { }
        }

        // Removes any window-region clip, re-enables frame rendering and restores a stripped frame.
        private static void ClearWindowRegion(IntPtr hWnd)
        {
            // Passing a null region removes any clip that ApplyDisplayClip installed, so the whole
            // window becomes visible again.
            SetWindowRgn(hWnd, IntPtr.Zero, true);
            SetFrameRendering(hWnd, true);
            // Restoring the frame is a no-op unless StripFrame saved this window's style earlier.
            RestoreFrame(hWnd);              // ← 取消去框
        }

        // ── 去框 / 复原：去框靠剥样式（WS_CAPTION/WS_SYSMENU/WS_THICKFRAME），原样式保存以便复原。
        private static void StripFrame(IntPtr hWnd)
        {
            int s = GetWindowLong(hWnd, GWL_STYLE);
            // A zero style is also what a failed GetWindowLong returns, so both cases leave the
            // window untouched and nothing is saved.
            if (s == 0 || (s & FRAME_MASK) == 0) return;       // 原生无框：不动
            // Only the first saved style is kept, so a second strip cannot overwrite the original
            // with the already stripped style.
            if (!_savedStyles.ContainsKey(hWnd)) _savedStyles[hWnd] = s;
            SetWindowLong(hWnd, GWL_STYLE, s & ~FRAME_MASK);
            // Windows caches frame data, so SWP_FRAMECHANGED is needed for the new style to take
            // effect now instead of at the next resize.
            SetWindowPos(hWnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE|SWP_NOSIZE|SWP_NOZORDER|SWP_NOACTIVATE|SWP_FRAMECHANGED);
        }
        private static void RestoreFrame(IntPtr hWnd)
        {
            if (!_savedStyles.TryGetValue(hWnd, out int s)) return;
            // The entry is removed before the style is written back, so a second RestoreFrame call
            // does nothing.
            _savedStyles.Remove(hWnd);
            SetWindowLong(hWnd, GWL_STYLE, s);
            SetWindowPos(hWnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE|SWP_NOSIZE|SWP_NOZORDER|SWP_NOACTIVATE|SWP_FRAMECHANGED);
        }

        public static string GetTitle(IntPtr hWnd)
        {
            var sb = new StringBuilder(256);
            // The 256-character buffer truncates longer titles, and a zero return, meaning no
            // title or a failed call, yields an empty string instead of null.
            return GetWindowText(hWnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
        }
        /// <summary>
        /// Case-insensitive substring test, so any title containing a simulator name counts,
        /// including titles of other windows of the same process.
        /// </summary>
        private static bool IsSimMainTitle(string title) =>
            title.Contains("X-Plane", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("Microsoft Flight Simulator", StringComparison.OrdinalIgnoreCase);
        private static bool IsKnownPopoutTitle(string title) =>
            title.Contains("pilot-", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("center-", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("PFD", StringComparison.OrdinalIgnoreCase) ||
            title.Contains("MFD", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Each returned tuple holds the handle, the title and the process name, sorted by the left
        /// edge of the whole window rect.
        /// </summary>
        public static List<(IntPtr h, string title, string proc)> FindPopoutWindows()
        {
            var found = new List<(IntPtr hWnd, uint pid, RECT rc, int area, string title, string proc)>();
            EnumWindows((h, _) =>
            {
                if (!IsWindowVisible(h)) return true;
                GetWindowThreadProcessId(h, out var pid);
                if (pid == 0) return true;

                string proc;
                // A process can exit between enumeration and lookup, so a failed lookup skips the
                // window.
                try { using var pr = Process.GetProcessById((int)pid); proc = pr.ProcessName; }
                catch { return true; }
                if (!SimProcesses.Contains(proc)) return true;

                if (!GetClientRect(h, out var rc)) return true;
                int w = rc.Right - rc.Left, hh = rc.Bottom - rc.Top;
                // The size filter uses the client area: a window with a 280×400 client area is
                // dropped even if its frame makes it wider.
                if (w < 300 || hh < 200) return true;                 // toolbar strips, tiny helpers

                if (!GetWindowRect(h, out var wr)) return true;       // whole-window rect for ranking
                // The area used for ranking comes from the whole-window rect, frame included, not
                // from the client rect tested above.
                found.Add((h, pid, wr, (wr.Right - wr.Left) * (wr.Bottom - wr.Top), GetTitle(h), proc));
                return true;
            }, IntPtr.Zero);

            var result = new List<(IntPtr, string, string, int)>();
            foreach (var grp in found.GroupBy(f => f.pid))
            {
                var all = grp.ToList();
                IntPtr mainHwnd = IntPtr.Zero;

                // Main window per process: the largest one titled like the sim;
                // otherwise the largest of several; a lone window counts as main
                // unless its title looks like a popout.
                var mains = all.Where(f => IsSimMainTitle(f.title)).ToList();
                // For example, a process with one sim-titled window and two untitled ones treats
                // the sim-titled one as main even if an untitled one is larger; a lone window
                // titled like a PFD leaves mainHwnd zero, so it is returned as a popout.
                if (mains.Count > 0)
                    mainHwnd = mains.OrderByDescending(f => f.area).First().hWnd;
                else if (all.Count >= 2)
                    mainHwnd = all.OrderByDescending(f => f.area).First().hWnd;
                else if (all.Count == 1 && !IsKnownPopoutTitle(all[0].title))
                    mainHwnd = all[0].hWnd;

                foreach (var f in all)
                    if (f.hWnd != mainHwnd) result.Add((f.hWnd, f.title, f.proc, f.rc.Left));
            }
            // Item4 carries the left edge so popouts come back ordered left to right across the
            // desktop; it is then dropped from the result.
            return result.OrderBy(f => f.Item4).Select(f => (f.Item1, f.Item2, f.Item3)).ToList();
        }

        /// <summary>
        /// windowRect is the whole window, frame included, unlike MoveClientTo, which positions the
        /// client area.
        /// </summary>
        public static bool MoveWindowTo(IntPtr hWnd, System.Drawing.Rectangle windowRect)
        {
            ClearWindowRegion(hWnd);                          // 复原框体也在这里（见 ClearWindowRegion）
            // A maximized window would keep its maximized placement, so it is restored before the
            // new rect is set.
            if (IsZoomed(hWnd)) ShowWindow(hWnd, SW_RESTORE);
            return SetWindowPos(hWnd, IntPtr.Zero, windowRect.X, windowRect.Y, windowRect.Width, windowRect.Height,
                SWP_NOZORDER | SWP_NOACTIVATE);
        }

        // ── Zoomed interior ────────────────────────────────────────────────
        // The rendered content occupies a fixed fraction of the window:
        //   content_x = window_x + 0.134 · window_w, content_w = 0.732 · window_w  (y: 0.051 / 0.847)
        // Inverse: window_size = target / FRAC, window_origin = target_origin − OFFSET·size.
        private const double GlassFx = 0.134, GlassFy = 0.051, GlassFw = 0.732, GlassFh = 0.847;

        /// <summary>Window screen-rect whose affine-mapped content covers
        /// <paramref name="target"/>.</summary>
        public static System.Drawing.Rectangle ZoomClientRect(System.Drawing.Rectangle target)
        {
            // Example: target (0,0,732,847) gives w = 732 / 0.732 = 1000 and h = 847 / 0.847 =
            // 1000, and the origin becomes (round(0 − 0.134·1000), round(0 − 0.051·1000)) = (−134,
            // −51), a 1000×1000 window.
            double w = target.Width / GlassFw;
            double h = target.Height / GlassFh;
            return new System.Drawing.Rectangle(
                (int)Math.Round(target.X - GlassFx * w),
                (int)Math.Round(target.Y - GlassFy * h),
                (int)Math.Round(w), (int)Math.Round(h));
        }

        public static bool TryGetWindowPos(IntPtr hWnd, out int left, out int top)
        {
            // Both outputs are zero when the call fails, so callers must check the return value
            // before using them.
            left = top = 0;
            if (!GetWindowRect(hWnd, out var rc)) return false;
            left = rc.Left; top = rc.Top;
            return true;
        }

        /// <summary>Does the window's client area screen-rect match <paramref name="expect"/>
        /// within <paramref name="tol"/> px?</summary>
        public static bool ClientMatches(IntPtr hWnd, System.Drawing.Rectangle expect, int tol)
        {
            if (!GetClientRect(hWnd, out var rc)) return false;
            var pt = new POINT { X = 0, Y = 0 };
            if (!ClientToScreen(hWnd, ref pt)) return false;
            int cw = rc.Right - rc.Left, ch = rc.Bottom - rc.Top;
            // Each of the four values is checked separately, so origin and size may each be off by
            // up to tol pixels.
            return Math.Abs(pt.X - expect.X) <= tol && Math.Abs(pt.Y - expect.Y) <= tol
                && Math.Abs(cw - expect.Width) <= tol && Math.Abs(ch - expect.Height) <= tol;
        }

        /// <summary>Clip the window to <paramref name="target"/> (screen coordinates) with a
        /// window region, without moving it; frame rendering is disabled on success.</summary>
        public static bool ApplyDisplayClip(IntPtr hWnd, System.Drawing.Rectangle target)
        {
            // The region is built from the current window rect, so the window must already be at
            // its final position before it is clipped.
            if (!GetWindowRect(hWnd, out var rc)) return false;
            // region in window-relative coords: the target rect at (target.X−left, target.Y−top)
            var rgn = CreateRectRgn(target.X - rc.Left, target.Y - rc.Top,
                                    target.X - rc.Left + target.Width, target.Y - rc.Top + target.Height);
            if (rgn == IntPtr.Zero) return false;
            // After a successful SetWindowRgn the system owns the region handle; a failed call
            // leaves it ours, so it is deleted then.
            bool ok = SetWindowRgn(hWnd, rgn, true) != 0;
            if (!ok) DeleteObject(rgn);
            // Frame rendering is only disabled once the clip is in place, and ClearWindowRegion
            // turns it back on.
            if (ok) SetFrameRendering(hWnd, false);
            return ok;
        }

        public static string DescribeWindow(IntPtr hWnd)
        {
            // Builds a one-line diagnostic of window rect, client rect and region; the strings are
            // messages only.
            if (!GetWindowRect(hWnd, out var rc)) return "窗口矩形读取失败";
            string client = "客户区读取失败";
            if (GetClientRect(hWnd, out var crc))
            {
                var pt = new POINT { X = 0, Y = 0 };
                if (ClientToScreen(hWnd, ref pt))
                    client = $"客户区=({pt.X},{pt.Y}) {crc.Right - crc.Left}x{crc.Bottom - crc.Top}";
            }
            // An empty region serves as the buffer that GetWindowRgn copies the window's region
            // into; it is always deleted below.
            var rgn = CreateRectRgn(0, 0, 0, 0);
            int rt = GetWindowRgn(hWnd, rgn);
            string region = $"区域类型={rt}";
            // A zero result means failure or no region, and the box is reported in window-relative
            // coordinates as ApplyDisplayClip set it.
            if (rt > 0 && GetRgnBox(rgn, out var box) != 0)
                region += $" 区域框=({box.Left},{box.Top}) {box.Right - box.Left}x{box.Bottom - box.Top}（窗口相对坐标）";
            DeleteObject(rgn);
            return $"窗口=({rc.Left},{rc.Top}) {rc.Right - rc.Left}x{rc.Bottom - rc.Top} {client} {region}";
        }

        /// <summary>Strip the frame, restore if maximized, size the window so that its
        /// zoomed content (see <see cref="ZoomClientRect"/>) covers <paramref name="target"/>,
        /// then clip it to the target with <see cref="ApplyDisplayClip"/>.</summary>
        public static bool MoveClientToZoomed(IntPtr hWnd, System.Drawing.Rectangle target)
        {
            // The frame is removed first so the border sizes measured below are those of the
            // unframed window.
            StripFrame(hWnd);                                 // 去框
            if (IsZoomed(hWnd)) ShowWindow(hWnd, SW_RESTORE); // 退出最大化
            // Measuring happens after the maximize restore so the rects reflect the normal, not
            // maximized, placement.
            if (!GetWindowRect(hWnd, out var rc) || !GetClientRect(hWnd, out var crc)) return false;
            var pt = new POINT { X = 0, Y = 0 };
            if (!ClientToScreen(hWnd, ref pt)) return false;
            int innerOffX = pt.X - rc.Left, innerOffY = pt.Y - rc.Top;
            int innerW = crc.Right - crc.Left, innerH = crc.Bottom - crc.Top;
            // borderW and borderH are whatever frame remains after stripping, often zero when the
            // frame was fully removed.
            int borderW = (rc.Right - rc.Left) - innerW, borderH = (rc.Bottom - rc.Top) - innerH;
            var z = ZoomClientRect(target);
            if (!SetWindowPos(hWnd, IntPtr.Zero,
                              z.X - innerOffX, z.Y - innerOffY,
                              z.Width + borderW, z.Height + borderH, SWP_NOZORDER | SWP_NOACTIVATE))
                return false;
            // The clip result is ignored, so true means the move succeeded even if clipping
            // failed.
            ApplyDisplayClip(hWnd, target);
            return true;
        }

        /// <summary>Clear any clip and restore the frame, restore if maximized,
        /// then position so the client area lands on target. The window size grows by
        /// the frame delta, so framed popouts end up slightly larger than the target rect.</summary>
        public static bool MoveClientTo(IntPtr hWnd, System.Drawing.Rectangle target)
        {
            // Clearing first also restores any frame StripFrame removed, so the border measured
            // below includes that frame.
            ClearWindowRegion(hWnd);                   // 复原框体由此带出
            if (IsZoomed(hWnd)) ShowWindow(hWnd, SW_RESTORE);
            if (!GetWindowRect(hWnd, out var rc)) return false;
            if (!GetClientRect(hWnd, out var crc)) return false;
            var pt = new POINT { X = 0, Y = 0 };
            if (!ClientToScreen(hWnd, ref pt)) return false;
            // Example: window rect (100,100)-(916,739) with an 800×600 client area whose origin is
            // (108,131) gives offsets 8,31 and borders 16,39; target (0,0,1024,768) then yields
            // SetWindowPos(−8,−31,1040,807).
            int innerOffX = pt.X - rc.Left, innerOffY = pt.Y - rc.Top;
            int innerW = crc.Right - crc.Left, innerH = crc.Bottom - crc.Top;
            int borderW = (rc.Right - rc.Left) - innerW, borderH = (rc.Bottom - rc.Top) - innerH;
            return SetWindowPos(hWnd, IntPtr.Zero,
                target.X - innerOffX, target.Y - innerOffY,
                target.Width + borderW, target.Height + borderH, SWP_NOZORDER | SWP_NOACTIVATE);
        }

        /// <summary>
        /// Holds the pre-strip style for each window whose frame StripFrame removed and
        /// RestoreFrame has not yet put back, keyed by window handle.
        /// </summary>
        private static readonly Dictionary<IntPtr, int> _savedStyles = new Dictionary<IntPtr, int>();
    }
}

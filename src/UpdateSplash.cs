/*
 * Shows a borderless, topmost progress window while an update installer runs, and reports the
 * outcome as the exit code: 0 on success, 1 after a failure, 2 when the settings file cannot be
 * read. Run parses key=value settings and runs the form's message loop on its own STA thread. Once
 * the form is shown, a background worker waits for the running app to exit, starts the installer,
 * then polls until a marker file disappears; every form change from that worker goes through
 * BeginInvoke. On failure the form grows, stops the ring animation and offers close, download and
 * reopen buttons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TellaDor.AudioCapture
{
    internal static class UpdateSplash
    {
        private static readonly Color Bg = Color.FromArgb(30, 31, 36), Text1 = Color.FromArgb(242, 243, 245);
        private static readonly Color Text2 = Color.FromArgb(164, 167, 176), Lotus = Color.FromArgb(255, 230, 0);
        private const int ReopenTimeoutMs = 90000;

        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

        public static int Run(string file)
        {
            Dictionary<string, string> settings;
            try { settings = Read(file); } catch { return 2; }
            int code = 0;
            var window = new Thread(() =>
            {
                try { SetProcessDPIAware(); } catch { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var form = new SplashForm(settings);
                Application.Run(form);
                code = form.Failed ? 1 : 0;
            });
            window.SetApartmentState(ApartmentState.STA);
            window.Start();
            window.Join();
            return code;
        }

        /// <summary>
        /// Splits each line at its first '=', so values may themselves contain '=': args=a=b gives
        /// key args and value a=b. Lines with no '=' or starting with one are skipped, and a later
        /// duplicate key overwrites an earlier one.
        /// </summary>
        private static Dictionary<string, string> Read(string file)
        {
            var settings = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
            {
                int divide = line.IndexOf('=');
                if (divide > 0) settings[line.Substring(0, divide)] = line.Substring(divide + 1);
            }
            return settings;
        }

        private sealed class SplashForm : Form
        {
            [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
            [DllImport("user32.dll")] private static extern bool ReleaseCapture();
            [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

            private readonly Dictionary<string, string> settings;
            /// <summary>
            /// Ratio of the screen DPI to 96, for example 1.5 at 144 DPI; all layout sizes pass
            /// through P with it, since automatic scaling is off.
            /// </summary>
            private readonly float scale;
            public bool Failed { get; private set; }
            private readonly Label title = new Label();
            private readonly Label detail = new Label();
            private readonly FlowLayoutPanel buttons = new FlowLayoutPanel();
            private readonly RingIcon icon = new RingIcon();

            public SplashForm(Dictionary<string, string> settings)
            {
                this.settings = settings;
                Text = "TellaDor";
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                AutoScaleMode = AutoScaleMode.None;
                using (Graphics graphics = CreateGraphics()) scale = graphics.DpiX / 96f;
                BackColor = Bg; TopMost = true; ShowInTaskbar = true;
                Font = new Font("Microsoft YaHei UI", 10);
                // The same icon file feeds both the window icon and the ring image; when the file
                // is missing or fails to load, both are left unset.
                try { if (File.Exists(Get("icon"))) Icon = Icon.FromHandle(new Bitmap(Get("icon")).GetHicon()); } catch { }
                try { if (File.Exists(Get("icon"))) icon.Image = Image.FromFile(Get("icon")); } catch { }
                title.ForeColor = Text1;
                title.Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold);
                title.AutoEllipsis = true;
                title.Text = Get("installing");
                detail.ForeColor = Text2;
                detail.Text = "";
                buttons.FlowDirection = FlowDirection.RightToLeft;
                buttons.WrapContents = false;
                buttons.Visible = false;
                Place(false);
                Controls.AddRange(new Control[] { icon, title, detail, buttons });
                // Every child present now forwards its mouse presses to Drag, so the whole window
                // can be dragged; Drag itself skips buttons.
                foreach (Control control in Controls) control.MouseDown += Drag;
                MouseDown += Drag;
            }

            /// <summary>
            /// Scales a 96-DPI length and rounds, for example P(420) is 525 at scale 1.25.
            /// </summary>
            private int P(float value) { return (int)Math.Round(value * scale); }

            private void Place(bool failed)
            {
                // The failed layout is 150 instead of 96 tall to fit the detail text and button
                // row, and moves the title up from 33 to 16.
                int width = P(420), height = P(failed ? 150 : 96);
                ClientSize = new Size(width, height);
                icon.SetBounds(P(18), P(16), P(64), P(64));
                int left = P(96), textWidth = width - left - P(18);
                title.SetBounds(left, P(failed ? 16 : 33), textWidth, P(28));
                detail.SetBounds(left, P(46), textWidth, P(46));
                buttons.SetBounds(P(16), height - P(48), width - P(32), P(38));
                Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
                // Only the first layout is centered on the monitor under the cursor; the failed
                // layout keeps the current position and grows downward.
                if (!failed) Location = new Point(area.Left + (area.Width - width) / 2, area.Top + (area.Height - height) / 2);
            }

            /// <summary>
            /// A missing key yields an empty string, which the rest of the form treats as not
            /// configured, as for log, marker and download.
            /// </summary>
            private string Get(string key) { string value; return settings.TryGetValue(key, out value) ? value : ""; }

            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                int corner = 2;
                try { DwmSetWindowAttribute(Handle, 33, ref corner, 4); } catch { }
            }

            protected override void OnShown(EventArgs e)
            {
                base.OnShown(e);
                // Started only after the form is visible, so the window is up during every wait;
                // as a background thread it does not hold the process open after the form closes.
                new Thread(Work) { IsBackground = true }.Start();
            }

            private void Log(string line)
            {
                try
                {
                    // Lines are appended only when a log path is set, stamped in UTC round-trip
                    // format; write errors are dropped.
                    if (Get("log") != "")
                        File.AppendAllText(Get("log"), DateTime.UtcNow.ToString("o") + " info update window: " + line + "\n");
                }
                catch { }
            }

            private void Work()
            {
                // The app may have closed already, in which case there is nothing to wait for.
                try
                {
                    int id;
                    // A pid that does not parse skips the wait, and GetProcessById throws
                    // ArgumentException when no such process runs. The wait is capped at 30 s and
                    // the update proceeds either way.
                    if (int.TryParse(Get("pid"), out id))
                        using (Process app = Process.GetProcessById(id))
                            Log(app.WaitForExit(30000) ? "app closed" : "app still running after 30 s");
                }
                catch (ArgumentException) { Log("app already closed"); }
                Thread.Sleep(400);
                int exit;
                try
                {
                    var arguments = new StringBuilder();
                    // The args value is tab-separated; empty items are dropped and items with a
                    // space are quoted, so /S, an empty item and C:\My Dir become /S "C:\My Dir".
                    foreach (string argument in Get("args").Split('\t'))
                        if (argument.Length > 0) arguments.Append(arguments.Length > 0 ? " " : "")
                            .Append(argument.Contains(" ") ? "\"" + argument + "\"" : argument);
                    var start = new ProcessStartInfo(Get("installer"), arguments.ToString());
                    start.UseShellExecute = true;
                    Log("running the installer");
                    using (Process process = Process.Start(start))
                    {
                        process.WaitForExit();
                        exit = process.ExitCode;
                    }
                }
                catch (Exception error) { Log("installer did not start: " + error.Message); exit = -1; }
                Log("installer exit " + exit);
                // Any nonzero exit code, including the -1 set when the installer could not be
                // started or waited on, takes the failure path.
                if (exit != 0) { Fail(); return; }
                Ui(() => { title.Text = Get("reopening"); });
                string marker = Get("marker");
                // The deadline of 90 s is checked through a difference of tick counts, which stays
                // correct when Environment.TickCount wraps past int.MaxValue. With no marker
                // configured the loop is skipped and the form closes at once, leaving Failed false
                // so Run returns 0.
                int deadline = Environment.TickCount + ReopenTimeoutMs;
                while (marker != "" && File.Exists(marker))
                {
                    if (Environment.TickCount - deadline > 0) { Log("new version did not open in time"); Fail(); return; }
                    Thread.Sleep(250);
                }
                Log("new version is up");
                Ui(Close);
            }

            private void Ui(Action action)
            {
                // Posts without waiting; once the form is disposed, or its handle is gone, the
                // update is silently dropped.
                try { if (!IsDisposed) BeginInvoke(action); } catch { }
            }

            private void Fail()
            {
                Ui(() =>
                {
                    // Set on the UI thread before any button can close the form, so Run returns 1
                    // however the form is then closed.
                    Failed = true;
                    try { File.Delete(Get("marker")); } catch { }
                    icon.Spinning = false;
                    Place(true);
                    title.Text = Get("failed");
                    detail.Text = Get("failed_detail");
                    TopMost = false;
                    // The panel flows right to left, so Close, added first, sits rightmost;
                    // download appears only when a target is set, and Reopen, the yellow primary
                    // button, only when the app file exists.
                    buttons.Controls.Add(MakeButton(Get("close"), false, (_, __) => Close()));
                    if (Get("download") != "")
                        buttons.Controls.Add(MakeButton(Get("open_download"), false, (_, __) => { Open(Get("download")); Close(); }));
                    if (File.Exists(Get("app")))
                        buttons.Controls.Add(MakeButton(Get("reopen"), true, (_, __) => { Open(Get("app")); Close(); }));
                    buttons.Visible = true;
                });
            }

            private Button MakeButton(string text, bool primary, EventHandler click)
            {
                var button = new Button();
                button.Text = text; button.AutoSize = true; button.Height = P(32);
                button.MinimumSize = new Size(P(72), P(32));
                button.FlatStyle = FlatStyle.Flat; button.Cursor = Cursors.Hand;
                button.BackColor = primary ? Lotus : Color.FromArgb(46, 48, 55);
                button.ForeColor = primary ? Color.FromArgb(22, 24, 29) : Text1;
                button.Padding = new Padding(P(8), 0, P(8), 0);
                button.Margin = new Padding(P(8), P(2), 0, P(2));
                button.FlatAppearance.BorderSize = 0;
                button.Click += click;
                return button;
            }

            private static void Open(string target)
            {
                // Shell execution opens a path or URL with its default handler; failures are
                // ignored and the callers close the form regardless.
                try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { }
            }

            private void Drag(object sender, MouseEventArgs e)
            {
                // Only left presses on non-button controls start a drag, so button clicks still
                // reach their handlers.
                if (e.Button != MouseButtons.Left || sender is Button) return;
                ReleaseCapture();
                SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Draws the app image inside a ring whose arc spins while Spinning is true; a 16 ms timer
        /// invalidates the control so the arc follows the stopwatch, and turning Spinning off stops
        /// the timer and repaints once without the ring.
        /// </summary>
        private sealed class RingIcon : Control
        {
            private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 16 };
            private readonly Stopwatch clock = Stopwatch.StartNew();
            private bool spinning = true;
            public Image Image { get; set; }
            public bool Spinning
            {
                get { return spinning; }
                set { spinning = value; if (!value) timer.Stop(); Invalidate(); }
            }

            public RingIcon()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                timer.Tick += (sender, e) => Invalidate();
                timer.Start();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics graphics = e.Graphics;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.Clear(Bg);
                float size = Math.Min(Width, Height);
                // Ring stroke is 7% of the shorter side, and the pad of half a stroke plus 1 px
                // keeps it inside the control: at 64 px the stroke is 4.48 and the circle 57.52
                // across.
                float ringWidth = size * 0.07f, pad = ringWidth / 2 + 1;
                RectangleF bounds = new RectangleF(pad, pad, size - 2 * pad, size - 2 * pad);
                if (spinning)
                {
                    using (Pen track = new Pen(Color.FromArgb(51, 53, 60), ringWidth)) graphics.DrawEllipse(track, bounds);
                    double seconds = clock.Elapsed.TotalSeconds;
                    // The head turns once per second and the sweep swings between 60° and 240°
                    // about every 2.6 s; subtracting 90 starts the angle at the top instead of the
                    // right.
                    float head = (float)(seconds * 360 % 360), sweep = (float)(150 + 90 * Math.Sin(seconds * 2.4));
                    using (Pen arc = new Pen(Lotus, ringWidth) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        graphics.DrawArc(arc, bounds, head - 90, sweep);
                }
                if (Image != null)
                {
                    // The image fills 62% of the side, centered: at 64 px it is 39.68 px wide with
                    // an offset of 12.16.
                    float inner = size * 0.62f, origin = (size - inner) / 2;
                    graphics.DrawImage(Image, origin, origin, inner, inner);
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) timer.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}

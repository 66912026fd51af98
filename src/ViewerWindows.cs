/*
 * Runs a remote-desktop viewer window. The form builds a toolbar and a drawing surface, then
 * starts a ViewerSession when it is shown. The session's state, title and message callbacks are
 * sent back onto the UI thread through UI. Frames arrive through ShowFrame, which hands each
 * bitmap to the surface and stops the session if the UI thread does not take it within three
 * seconds. DesktopSurface draws the latest frame letterboxed and turns local mouse, wheel, key,
 * character and IME composition events into session Input calls with normalized coordinates. A 40
 * ms timer coalesces pointer moves and wheel deltas, and held keys and buttons are tracked in sets
 * so that focus loss, disconnection, frame resize or disposal can send a single release.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrivateRemote {
    internal sealed class ViewerWindow : Form {
        private readonly DesktopSurface surface = new DesktopSurface();
        private readonly Label status = new Label();
        private readonly ViewerSession session;
        /// <summary>
        /// DPI scale factor used by U. At 144 DPI it is 1.5, so U(48) gives 72 pixels.
        /// </summary>
        private readonly float unit;
        /// <summary>
        /// Reported to ended if the session throws or finishes without ever calling the state
        /// callback.
        /// </summary>
        private string lastState = "连接已断开";
        /// <summary>
        /// Set in FormClosing. It stops queued UI work and frame handoffs, and stops the Shown
        /// handler from calling ended and Close a second time.
        /// </summary>
        private bool closing;
        /// <summary>
        /// remember receives the remote name on the UI thread. ended receives the last state only
        /// when the session ends without the user closing the window.
        /// </summary>
        internal ViewerWindow(string id, string password, Action<string> remember, Action<string> ended) {
            Text = "WelraVik · " + id; Icon = Brand.LoadIcon(); BackColor = Color.White;
            ForeColor = Brand.Ink; Font = new Font("Microsoft YaHei UI", 9f);
            AutoScaleMode = AutoScaleMode.None;
            // Measured before any U call. Because AutoScaleMode is None, every size below is
            // scaled by hand.
            using (Graphics graphics = CreateGraphics()) unit = graphics.DpiX / 96f;
            Rectangle screen = Screen.FromControl(this).WorkingArea;
            // Limits the window to the working area. On a 1280x800 area at unit 1, width is
            // min(1120, 1152) = 1120 and height is min(720, 680) = 680.
            ClientSize = new Size(Math.Min(U(1120), (int)(screen.Width * .9)), Math.Min(U(720), (int)(screen.Height * .85))); MinimumSize = new Size(U(640), U(420));
            StartPosition = FormStartPosition.CenterScreen;
            Panel toolbar = new Panel { Dock = DockStyle.Top, Height = U(48), BackColor = Color.White };
            toolbar.Paint += (s, e) => { using (Pen line = new Pen(Brand.Line)) e.Graphics.DrawLine(line, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1); };
            Label brand = new Label { Text = "WelraVik", Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = Brand.Accent, Dock = DockStyle.Left, Width = U(106), TextAlign = ContentAlignment.MiddleCenter };
            status.Dock = DockStyle.Fill; status.TextAlign = ContentAlignment.MiddleLeft; status.AutoEllipsis = true; status.ForeColor = Brand.Muted;
            // Status text comes from the session; mnemonic parsing would
            // mangle literal ampersands in it.
            status.UseMnemonic = false;
            QuietButton disconnect = new QuietButton("断开", null) { Dock = DockStyle.Right, Width = U(72) };
            disconnect.Click += (s, e) => Close();
            QuietButton input = new QuietButton("输入", null) { Dock = DockStyle.Right, Width = U(72) };
            input.Click += (s, e) => InsertText();
            // Hidden until the state callback finds session.IsAndroid true.
            FlowLayoutPanel navigation = new FlowLayoutPanel {
                Dock = DockStyle.Right, Width = U(144), Visible = false, WrapContents = false,
                Margin = Padding.Empty, Padding = Padding.Empty
            };
            foreach (string key in new[] { "back", "home", "recents" }) {
                // Each key string is sent to the remote side unchanged. Only the button caption is
                // chosen from it.
                QuietButton button = new QuietButton(key == "back" ? "返回" : key == "home" ? "主页" : "任务", null) {
                    Width = U(46), Height = U(48), Margin = Padding.Empty };
                button.Click += (s, e) => {
                    // Shell keys are remote navigation, not typing into this
                    // viewer itself. Release local control before pressing the
                    // active application's buttons.
                    surface.ReleaseInput();
                    session.Input("nav", new Dictionary<string, object> { { "key", key } });
                    surface.Focus();
                };
                navigation.Controls.Add(button);
            }
            // Docking runs in reverse z-order, so controls added later take their edge first.
            // Brand sits at the far left, disconnect at the far right followed by input and
            // navigation, and status fills what is left. The surface likewise fills the space
            // below the toolbar.
            toolbar.Controls.Add(status); toolbar.Controls.Add(navigation);
            toolbar.Controls.Add(input); toolbar.Controls.Add(disconnect); toolbar.Controls.Add(brand);
            surface.Dock = DockStyle.Fill; Controls.Add(surface); Controls.Add(toolbar);
            // The callbacks are, in order: state, frame, name, message. lastState is written on
            // the session's thread and read later by the Shown handler. The surface counts as
            // connected only while the state text begins with the connected prefix, and any other
            // state releases held input.
            session = new ViewerSession(id, password, value => {
                lastState = value;
                UI(() => { status.Text = value; navigation.Visible = session.IsAndroid; surface.Connected = value.StartsWith("已连接"); if (!surface.Connected) surface.ReleaseInput(); surface.Invalidate(); });
            }, ShowFrame, name => UI(() => { Text = "WelraVik · " + name; remember(name); }), message => UI(() => { status.Text = message; }));
            surface.Session = session;
            // Run is awaited on the UI thread, and an exception is reported as the disconnected
            // state. Close here raises FormClosing, which sets closing and stops the session.
            Shown += async (s, e) => { surface.Focus(); try { await session.Run(); } catch (Exception) { lastState = "连接已断开"; } if (!closing) { ended(lastState); Close(); } };
            // Held remote keys or buttons are released whenever the window loses activation or is
            // minimized, because their local up events would go elsewhere.
            Deactivate += (s, e) => surface.ReleaseInput();
            Resize += (s, e) => { if (WindowState == FormWindowState.Minimized) surface.ReleaseInput(); };
            FormClosing += (s, e) => { closing = true; surface.ReleaseInput(); session.Stop(); };
        }
        private int U(float value) { return (int)Math.Round(value * unit); }
        /// <summary>
        /// BeginInvoke queues the work so the session thread never blocks on the UI thread. The
        /// queued delegate checks closing again because it can run after closing has begun.
        /// </summary>
        private void UI(Action action) {
            // The session loop can outlive Form.Close briefly, and Invoke
            // throws after handle teardown.
            if (closing || IsDisposed || !IsHandleCreated) return;
            try {
                if (InvokeRequired) BeginInvoke(new Action(() => { if (!closing && !IsDisposed) action(); }));
                else action();
            } catch (InvalidOperationException) { }
        }
        /// <summary>
        /// Completes with true once the surface has adopted the bitmap and run commit, and false
        /// when the window is closing, the handle is gone, or the handoff times out.
        /// </summary>
        private Task<bool> ShowFrame(Bitmap bitmap, bool reset, Action commit) {
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (closing || IsDisposed || !IsHandleCreated) { done.SetResult(false); return done.Task; }
            try {
                BeginInvoke(new Action(() => {
                    // Both this delegate and the timeout in AwaitFrame complete done under this
                    // lock, so only one of them wins. A delegate that runs after the timeout skips
                    // SetFrame.
                    lock (done) {
                        if (done.Task.IsCompleted) return;
                        if (closing || IsDisposed) { done.TrySetResult(false); return; }
                        surface.SetFrame(bitmap, commit, reset); done.TrySetResult(true);
                    }
                }));
            } catch (InvalidOperationException) { done.TrySetResult(false); }
            return AwaitFrame(done);
        }
        private async Task<bool> AwaitFrame(TaskCompletionSource<bool> done) {
            // If the UI thread stalls for more than 3000 ms, the delay task finishes first, done
            // becomes false and the session is stopped. A late delegate then finds done already
            // completed.
            if (await Task.WhenAny(done.Task, Task.Delay(3000)).ConfigureAwait(false) != done.Task) {
                // A lost UI message must not leave the session accepting and
                // applying unbounded frames into a hidden surface.
                lock (done) { if (done.TrySetResult(false)) session.Stop(); }
            }
            return await done.Task.ConfigureAwait(false);
        }
        /// <summary>
        /// Held input is released before the modal dialog takes focus. The dialog closes only when
        /// Input accepts the text, and otherwise shows a hint to wait for the connection to
        /// recover.
        /// </summary>
        private void InsertText() {
            surface.ReleaseInput();
            using (Form dialog = new Form { Text = "输入 · WelraVik", Icon = Icon, ClientSize = new Size(U(420), U(208)), Font = Font,
                AutoScaleMode = AutoScaleMode.None, BackColor = Color.White, FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false }) {
                // MaxLength caps one submission at 500 characters, which are sent as a single text
                // input.
                TextBox input = new TextBox { Multiline = true, MaxLength = 500, Bounds = new Rectangle(U(24), U(24), U(372), U(112)), BorderStyle = BorderStyle.FixedSingle, AccessibleName = "输入文字" };
                Label hint = new Label { ForeColor = Brand.Muted, Bounds = new Rectangle(U(24), U(160), U(266), U(24)) };
                QuietButton send = new QuietButton("发送", null) { Primary = true, Bounds = new Rectangle(U(310), U(156), U(86), U(32)) };
                send.Click += (s, e) => {
                    if (input.Text.Length == 0) return;
                    if (session.Input("text", new Dictionary<string, object> { { "text", input.Text } })) { dialog.DialogResult = DialogResult.OK; dialog.Close(); }
                    else hint.Text = "等待连接恢复"; };
                dialog.Controls.AddRange(new Control[] { input, hint, send }); dialog.Shown += (s, e) => input.Focus(); dialog.ShowDialog(this);
            }
            surface.Focus();
        }
    }

    /// <summary>
    /// Owns the current frame and maps local input to remote input. Every Input call is made on the
    /// UI thread, from event handlers or the WinForms timer.
    /// </summary>
    internal sealed class DesktopSurface : Control {
        internal ViewerSession Session;
        internal bool Connected;
        private Bitmap frame;
        /// <summary>
        /// A 40 ms interval gives 25 ticks per second for sending pointer updates and heartbeats.
        /// </summary>
        private System.Windows.Forms.Timer pulse = new System.Windows.Forms.Timer { Interval = 40 };
        /// <summary>
        /// Virtual-key codes currently reported as down to the remote side. It is used to pair
        /// every keyUp with a keyDown.
        /// </summary>
        private HashSet<int> keys = new HashSet<int>();
        // Buttons are tracked across focus changes. If the user releases a
        // mouse button after clicking a taskbar or another app, the remote OS
        // must still receive the matching up event and must not stay dragging.
        private HashSet<MouseButtons> buttons = new HashSet<MouseButtons>();
        private Point pointer; private bool movePending, composing;
        private bool wasFresh, keyExtended;
        private char highSurrogate;
        /// <summary>
        /// Wheel deltas are accumulated between ticks and clamped to ±720, which is six standard
        /// 120 notches.
        /// </summary>
        private int wheelX, wheelY, heartbeat;
        [System.Runtime.InteropServices.DllImport("imm32.dll")]
        private static extern IntPtr ImmGetContext(IntPtr handle);
        [System.Runtime.InteropServices.DllImport("imm32.dll")]
        private static extern bool ImmReleaseContext(IntPtr handle, IntPtr context);
        [System.Runtime.InteropServices.DllImport("imm32.dll")]
        private static extern int ImmGetCompositionStringW(IntPtr context, uint index, byte[] bytes, int length);
        internal DesktopSurface() {
            // Owner painting, explicit focus, and a visible IME mode are correctness requirements for
            // remote input on Chinese Windows: drawing from a completion callback cannot retain focus,
            // and leaving ImeMode.Disabled reroutes composed characters through odd KeyDown events.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Brand.Surface; TabStop = true; ImeMode = ImeMode.On; Cursor = Cursors.Default;
            pulse.Tick += (s, e) => TickInput(); pulse.Start();
        }
        protected override bool CanEnableIme { get { return true; } }
        /// <summary>
        /// Order matters here. Input is released before the swap, commit runs only after frame
        /// holds the new bitmap, Update paints at once, and the old bitmap is disposed only after
        /// it can no longer be drawn.
        /// </summary>
        internal void SetFrame(Bitmap next, Action commit, bool reset) {
            Bitmap old = frame;
            // Downscaling can change the accepted bitmap size. Releasing a
            // key after moving to the new canvas would target a stale
            // rectangle and strand the remote key down.
            if (reset || (old != null && old.Size != next.Size)) ReleaseInput();
            frame = next; commit(); Invalidate(); Update(); if (old != null) old.Dispose();
        }
        private Rectangle ImageBounds {
            get {
                if (frame == null || Width < 1 || Height < 1) return Rectangle.Empty;
                // Fits the frame while keeping its aspect ratio. For an 800x600 control and a
                // 1920x1080 frame, the scale is min(0.4167, 0.5556), giving an 800x450 image
                // placed 75 pixels down.
                double scale = Math.Min((double)Width / frame.Width, (double)Height / frame.Height);
                int imageWidth = Math.Max(1, (int)Math.Round(frame.Width * scale));
                int imageHeight = Math.Max(1, (int)Math.Round(frame.Height * scale));
                return new Rectangle((Width - imageWidth) / 2, (Height - imageHeight) / 2, imageWidth, imageHeight);
            }
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (frame != null) {
                // Zooming means reducing a high-resolution device for display; use high-quality
                // resampling rather than the default 1-pixel sampling that makes text look rough.
                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                e.Graphics.DrawImage(frame, ImageBounds);
            }
            // While there is no frame, no connection, or the session is not fresh, a translucent
            // white veil dims the last frame. With no frame at all, a centered placeholder caption
            // is drawn instead.
            if (frame == null || !Connected || Session == null || !Session.Fresh) {
                if (frame != null)
                    using (SolidBrush veil = new SolidBrush(Color.FromArgb(165, Color.White)))
                        e.Graphics.FillRectangle(veil, ClientRectangle);
                if (frame == null) using (SolidBrush brush = new SolidBrush(Brand.Muted))
                using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                using (Font font = new Font("Segoe UI", 20f)) e.Graphics.DrawString("WelraVik", font, brush, ClientRectangle, center);
            }
        }
        /// <summary>
        /// Returns x and y from 0 to 1 relative to the drawn image, or null when there is no image
        /// or the point lies outside it and clamp is false. Dividing by width minus one maps the
        /// last column to exactly 1: with a width of 800, x=799 gives 1.0. Clamping is used while a
        /// button is held so that drags outside the image stick to its edge.
        /// </summary>
        private Dictionary<string, object> At(Point point, bool clamp) {
            Rectangle bounds = ImageBounds;
            if (bounds.IsEmpty || (!clamp && !bounds.Contains(point))) return null;
            double x = Math.Max(0d, Math.Min(1d, (double)(point.X - bounds.Left) / Math.Max(1, bounds.Width - 1)));
            double y = Math.Max(0d, Math.Min(1d, (double)(point.Y - bounds.Top) / Math.Max(1, bounds.Height - 1)));
            return new Dictionary<string, object> { { "x", x }, { "y", y } };
        }
        private static string ButtonName(MouseButtons button) {
            switch (button) { case MouseButtons.Left: return "left"; case MouseButtons.Right: return "right"; case MouseButtons.Middle: return "middle"; default: return ""; }
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e); Focus();
            // Only left, right and middle buttons are forwarded. Held modifiers are pressed first
            // and any pending move or wheel is flushed, so these reach the remote side before the
            // press.
            if (Session == null || !Session.CanControl || ButtonName(e.Button).Length == 0) return;
            Dictionary<string, object> point = At(e.Location, false); if (point == null) return;
            EnsureModifiers(ModifierKeys); FlushPointer();
            point["button"] = ButtonName(e.Button); Session.Input("buttonDown", point);
            buttons.Add(e.Button); Capture = true; pointer = e.Location;
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e); pointer = e.Location;
            // Moves are only marked here. The next tick sends them, so many mouse events within 40
            // ms become a single move.
            if (Focused && (buttons.Count > 0 || ImageBounds.Contains(e.Location))) movePending = true;
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            // Only releases of buttons that were forwarded are sent. The final position is flushed
            // first so the remote press and release happen at the same place.
            base.OnMouseUp(e); if (!buttons.Contains(e.Button)) return;
            pointer = e.Location; movePending = true; FlushPointer(); buttons.Remove(e.Button);
            Session.Input("buttonUp", new Dictionary<string, object> { { "button", ButtonName(e.Button) } });
            if (buttons.Count == 0) Capture = false;
        }
        protected override void OnMouseCaptureChanged(EventArgs e) {
            base.OnMouseCaptureChanged(e);
            // If capture is lost while a button is held, the matching up event may never arrive
            // here, so everything is released.
            if (!Capture && buttons.Count > 0) ReleaseInput();
        }
        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e); pointer = e.Location;
            // Two notches down add -240. The sum is sent on the next flush.
            wheelY = Math.Max(-720, Math.Min(720, wheelY + e.Delta));
        }
        private void FlushPointer() {
            // Without control, accumulated movement and wheel are discarded rather than saved for
            // later.
            if (Session == null || !Session.CanControl) { movePending = false; wheelX = wheelY = 0; return; }
            Dictionary<string, object> point = At(pointer, buttons.Count > 0);
            if (point != null) {
                // Wheel takes priority over movement. A move pending in the same tick is dropped
                // because the wheel carries the current point anyway.
                if (wheelX != 0 || wheelY != 0) { point["dx"] = wheelX; point["dy"] = wheelY; Session.Input("wheel", point); }
                else if (movePending) Session.Input("move", point);
            }
            movePending = false; wheelX = wheelY = 0;
        }
        private void TickInput() {
            if (Session == null) return;
            // The local window may get focus while the session is still
            // negotiating or proving that remote pixels changed. Sending
            // modifiers then would be dropped while key.up still exists,
            // producing a stuck key.
            bool fresh = Session.Fresh;
            // Repaints whenever freshness changes so the veil appears or clears.
            if (fresh != wasFresh) { wasFresh = fresh; Invalidate(); }
            if (!fresh || !Session.CanControl) {
                if (keys.Count > 0 || buttons.Count > 0) ReleaseInput();
                return;
            }
            FlushPointer();
            // Every 12 ticks, about 480 ms, a keep message is sent, but only while something is
            // held and the control has focus.
            if (++heartbeat >= 12) { heartbeat = 0; if (Focused && (keys.Count > 0 || buttons.Count > 0)) Session.Input("keep", null); }
        }
        internal void ReleaseInput() {
            // One release message covers every held key and button, and it is sent only if
            // something is held. Local state is cleared either way.
            if (Session != null && (keys.Count > 0 || buttons.Count > 0)) Session.Input("release", null);
            keys.Clear(); buttons.Clear(); Capture = false;
            movePending = false; wheelX = wheelY = 0; composing = false; highSurrogate = '\0';
        }
        protected override void OnLostFocus(EventArgs e) { ReleaseInput(); base.OnLostFocus(e); }
        protected override bool IsInputKey(Keys keyData) { return true; }       // deliver Tab and arrows
        protected override bool IsInputChar(char charCode) { return true; }     // deliver character messages
        /// <summary>
        /// Returning false without calling the base keeps form-level command-key handling from
        /// consuming keystrokes, so they reach OnKeyDown.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) { return false; }
        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            int vk = e.KeyValue;
            // 229 is VK_PROCESSKEY and 231 is VK_PACKET. Neither is a physical key to forward.
            if (Session == null || !Session.CanControl || composing || vk == 229 || vk == 231) return;
            // VK_PROCESSKEY is not a real Windows virtual key. Sending it would
            // tell the remote OS a nonexistent key was pressed. Composed text
            // must arrive through WM_IME_COMPOSITION below, where the committed
            // string is sent once. Plain letters also continue through WM_CHAR.
            bool composedText = !e.Control && !e.Alt && vk >= 32 &&
                                (vk < 33 || vk > 46) && (vk < 91 || vk > 93) &&
                                (vk < 112 || vk > 135) && vk != 144 && vk != 145 && (vk < 160 || vk > 165);
            // Unmodified keys from 32 upward, except navigation, Windows/Apps, function, lock and
            // left/right modifier keys, are left to WM_CHAR. For example, A alone becomes text,
            // Ctrl+A sends keyDown 0x11 then 65, and Enter (13) is sent as a key.
            if (composedText) return;
            EnsureModifiers(e.Modifiers);
            PressKey(vk, keyExtended || Extended(vk)); e.Handled = true; e.SuppressKeyPress = true;
        }
        private void EnsureModifiers(Keys modifiers) {
            // 0x11, 0x10 and 0x12 are Ctrl, Shift and Alt. Each is pressed only if it is not
            // already recorded as down.
            if ((modifiers & Keys.Control) != 0 && !keys.Contains(0x11)) PressKey(0x11, false);
            if ((modifiers & Keys.Shift) != 0 && !keys.Contains(0x10)) PressKey(0x10, false);
            if ((modifiers & Keys.Alt) != 0 && !keys.Contains(0x12)) PressKey(0x12, false);
        }
        private void PressKey(int vk, bool extended) {
            // Autorepeat of ordinary keys sends repeated keyDowns, while a modifier already down
            // is not sent again. Holding an arrow repeats, but holding Shift sends it once.
            if (!keys.Add(vk) && (vk == 0x10 || vk == 0x11 || vk == 0x12)) return;
            Session.Input("keyDown", new Dictionary<string, object> { { "vk", vk }, { "extended", extended } });
        }
        protected override void OnKeyUp(KeyEventArgs e) {
            base.OnKeyUp(e);
            // Only recorded keys send keyUp. Modifiers pressed for a mouse click through
            // EnsureModifiers are released when the local modifier key comes up.
            if (keys.Remove(e.KeyValue) && Session != null)
                Session.Input("keyUp", new Dictionary<string, object> { { "vk", e.KeyValue } });
            e.Handled = true;
        }
        protected override void OnKeyPress(KeyPressEventArgs e) {
            base.OnKeyPress(e);
            // Ordinary characters travel through WM_CHAR. Text composed by the host IME is delivered
            // as WM_IME_COMPOSITION and must be sent exactly once with Unicode injection.
            if (Session != null && Session.CanControl && !composing && !char.IsControl(e.KeyChar)) {
                // The high half of a surrogate pair is held until the low half arrives, so a
                // non-BMP character such as an emoji is sent as one two-unit string. A low
                // surrogate without a pending high half is sent alone.
                if (char.IsHighSurrogate(e.KeyChar)) { highSurrogate = e.KeyChar; e.Handled = true; return; }
                string text = char.IsLowSurrogate(e.KeyChar) && highSurrogate != '\0'
                    ? new string(new[] { highSurrogate, e.KeyChar }) : e.KeyChar.ToString();
                highSurrogate = '\0';
                Session.Input("text", new Dictionary<string, object> { { "text", text } });
            }
            e.Handled = true;
        }
        private static bool Extended(int key) {
            // Marks keys that use the extended flag: PageUp through Delete (33–46), Windows and
            // Apps (91–93), numpad divide (111), NumLock (144), right Ctrl (163) and right Alt
            // (165).
            return (key >= 33 && key <= 46) || (key >= 91 && key <= 93) || key == 111 || key == 144 ||
                   key == 163 || key == 165;
        }
        /// <summary>
        /// 256 and 260 are WM_KEYDOWN and WM_SYSKEYDOWN. Bit 24 of lParam is recorded before base
        /// dispatch raises OnKeyDown, which reads keyExtended.
        /// </summary>
        protected override void WndProc(ref Message message) {
            // Preserve the physical modifier/key location. AltGr is right
            // Alt plus Control on Windows and must not be sent as Left Ctrl.
            if (message.Msg == 256 || message.Msg == 260) keyExtended = (message.LParam.ToInt64() & 0x1000000L) != 0;
            if (message.Msg == 0x20E) {
                // WM_MOUSEHWHEEL is posted to the focused window, not just the
                // one under the cursor. Adopt the OS snapshot of pointer
                // position with the wheel so another focus path cannot leave a
                // stale point and scroll the wrong remote coordinate.
                pointer = PointToClient(new Point((short)(message.LParam.ToInt64() & 0xffff),
                                                  (short)((message.LParam.ToInt64() >> 16) & 0xffff)));
                // The high word of wParam is the signed horizontal delta. Returning without the
                // base keeps the message from being handled a second time.
                wheelX = Math.Max(-720, Math.Min(720, wheelX + (short)((message.WParam.ToInt64() >> 16) & 0xffff))); return;
            }
            if (message.Msg == 0x10D) composing = true; // IME start
            if (message.Msg == 0x10E) composing = false; // IME end
            // 0x10F is WM_IME_COMPOSITION and 0x0800 is GCS_RESULTSTR, the committed text.
            if (message.Msg == 0x10F) {
                const uint resultString = 0x0800;
                long composition = message.LParam.ToInt64();
                if ((composition & resultString) != 0) {
                    IntPtr context = ImmGetContext(Handle);
                    if (context != IntPtr.Zero) {
                        try {
                            // A first call with a null buffer returns the size in bytes. The
                            // string is UTF-16, so the size must be even, and 1000 bytes caps it
                            // at 500 characters.
                            int byteCount = ImmGetCompositionStringW(context, resultString, null, 0);
                            if (byteCount > 0 && byteCount <= 1000 && byteCount % 2 == 0) {
                                byte[] bytes = new byte[byteCount];
                                // Text is sent only if the copy filled the whole buffer and
                                // control is still allowed.
                                int copied = ImmGetCompositionStringW(context, resultString, bytes, bytes.Length);
                                if (copied == byteCount && Session != null && Session.CanControl)
                                    Session.Input("text", new Dictionary<string, object> {
                                        { "text", System.Text.Encoding.Unicode.GetString(bytes) } });
                            }
                        } finally { ImmReleaseContext(Handle, context); }
                    }
                    // Returning without the base keeps default processing from also producing
                    // character messages for the same text, so it is sent exactly once.
                    message.Result = IntPtr.Zero; return;
                }
            }
            base.WndProc(ref message);
        }
        protected override void Dispose(bool disposing) {
            // The timer is stopped before releasing input so that no tick sends anything during
            // disposal.
            if (disposing) { pulse.Stop(); pulse.Dispose(); ReleaseInput();
                if (frame != null) { frame.Dispose(); frame = null; } }
            base.Dispose(disposing);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace AdminIN
{
    // The visit in a window: the server, the state, the number to read to the
    // technician, Stop; the consent box and the restart notice when they come;
    // the ending, which closes by itself.
    internal sealed class VisitWindow : Form, IVisitView
    {
        private const int Wide = 600;                    // client width
        private const int Pad = 20;
        /// <summary>
        /// Inner is 600 - 2*20 = 560 pixels and BoxInner is 560 - 2*14 = 532. These are the widths
        /// that labels wrap at in the column and inside the boxes.
        /// </summary>
        private const int Inner = Wide - 2 * Pad;
        private const int BoxPad = 14;
        private const int BoxInner = Inner - 2 * BoxPad;
        private const int CloseAfter = 30;               // seconds the ending stays up

        private readonly Visit _visit;
        private readonly string _showName;
        private EventWaitHandle _show;

        private readonly List<Font> _fonts = new List<Font>();
        private readonly Font _small, _text, _strong, _big;

        private readonly FlowLayoutPanel _flow;
        private readonly Label _server, _state, _detail, _pinFr, _pinEn, _pin, _last;
        private readonly Button _stop;

        private readonly FlowLayoutPanel _box;
        private readonly List<Control> _choice = new List<Control>();
        private readonly Label _caps, _consentStep;
        private readonly RadioButton _background, _ask;
        private readonly CheckBox _checks;
        private readonly Button _accept, _once, _closeBox;

        private readonly FlowLayoutPanel _restartBox;
        private readonly Label _restartText, _restartStep;
        private readonly Button _cancel;

        private readonly System.Windows.Forms.Timer _tick = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// -1 means no countdown is running. Tick counts down only values above 0, and it stops the
        /// timer when neither value is above 0.
        /// </summary>
        private int _restartLeft = -1, _closeLeft = -1;
        /// <summary>
        /// _closeWhenEnded is set when the person closes the window during a visit, so that Ended
        /// closes the window instead of showing the ending.
        /// </summary>
        private bool _fatal, _started, _ended, _closeWhenEnded;

        public int ExitCode { get; private set; }

        public VisitWindow(Options o, string showName)
        {
            _showName = showName;
            _visit = new Visit(o, this);

            _small = Keep(Look.Font(8.5f));
            _text = Keep(Look.Font(9.5f));
            _strong = Keep(Look.Font(10.5f, FontStyle.Bold));
            _big = Keep(Look.Font(30f, FontStyle.Bold));

            Text = Texts.Title;
            Look.Form(this);
            Font = _text;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Wide, 300);

            // The column fills the window and scrolls. Fit sets the window's height from the
            // column's preferred height.
            _flow = Column(Pad);
            _flow.AutoSize = false;
            _flow.AutoScroll = true;
            _flow.Dock = DockStyle.Fill;
            Controls.Add(_flow);

            _server = Words(_flow, _small, Look.Fog, Inner, Texts.Server(o.HostLabel));
            _state = Words(_flow, _strong, Look.Snow, Inner, Texts.State("starting"));
            _detail = Words(_flow, _small, Look.Fog, Inner, "");
            _detail.Visible = false;
            _pinFr = Words(_flow, _text, Look.Snow, Inner, Texts.PinFr);
            _pinEn = Words(_flow, _text, Look.Fog, Inner, Texts.PinEn);
            _pin = Words(_flow, _big, Look.Glyph, Inner, "");
            _pinFr.Margin = _pinEn.Margin = new Padding(0, 4, 0, 0);
            _pinFr.Visible = _pinEn.Visible = _pin.Visible = false;

            // The consent box: what Quadeno asks, the choices, then the steps.
            _box = Column(BoxPad);
            _box.Margin = new Padding(0, 8, 0, 8);
            Look.Box(_box, Look.Panel, Look.Line);
            Words(_box, _strong, Look.Snow, BoxInner, Texts.ConsentHeadFr);
            Words(_box, _text, Look.Fog, BoxInner, Texts.ConsentHeadEn);
            Words(_box, _text, Look.Snow, BoxInner, Texts.ConsentLeadFr);
            Words(_box, _text, Look.Fog, BoxInner, Texts.ConsentLeadEn);
            _caps = Words(_box, _text, Look.Glyph, BoxInner, "");
            _background = new RadioButton();
            _ask = new RadioButton();
            _checks = new CheckBox();
            // Choice adds each button to _choice in this order, so _choice[0] is _background.
            // Ended reads _choice[0] to tell whether an offer is still unanswered.
            Choice(_background, Texts.ConsentBackgroundFr + "\r\n" + Texts.ConsentBackgroundEn);
            Choice(_ask, Texts.ConsentAskFr + "\r\n" + Texts.ConsentAskEn);
            Choice(_checks, Texts.ConsentChecksFr + "\r\n" + Texts.ConsentChecksEn);
            // _choice holds every control that answers the offer: Answered disables them,
            // ConsentStep hides them, and Consent brings them back.
            _choice.Add(Words(_box, _small, Look.Fog, BoxInner, Texts.ConsentStaysFr + "\r\n" + Texts.ConsentStaysEn));
            FlowLayoutPanel row = Row(_box);
            _choice.Add(row);
            _accept = Push(row, Texts.ConsentAccept, 150, Look.Kind.Primary);
            _once = Push(row, Texts.ConsentOnce, 240, Look.Kind.Plain);
            _closeBox = Push(row, Texts.CloseBox, 110, Look.Kind.Plain);
            _accept.Click += delegate
            {
                // The choices are disabled before the answer goes out, so no further click can
                // send a second answer.
                Answered();
                _visit.Consent(new ConsentChoice
                    { Accept = true, Connect = _ask.Checked ? "ask" : "background", Checks = _checks.Checked });
            };
            _once.Click += delegate { Answered(); _visit.Consent(ConsentChoice.Once("declined")); };
            _closeBox.Click += delegate { Answered(); _visit.Consent(ConsentChoice.Once("closed")); };
            _consentStep = Words(_box, _text, Look.Snow, BoxInner, "");
            _consentStep.Visible = false;
            _box.Visible = false;
            _flow.Controls.Add(_box);

            // The restart notice.
            _restartBox = Column(BoxPad);
            _restartBox.Margin = new Padding(0, 8, 0, 8);
            Look.Box(_restartBox, Look.AmberWash, Look.Amber);
            _restartText = Words(_restartBox, _strong, Look.Amber, BoxInner, "");
            _restartStep = Words(_restartBox, _text, Look.Snow, BoxInner, "");
            _restartStep.Visible = false;
            _cancel = Push(Row(_restartBox), Texts.CancelButton, 160, Look.Kind.Plain);
            // The button stays disabled until RestartStep reports. A failed cancel enables it
            // again only while the countdown still runs.
            _cancel.Click += delegate { _cancel.Enabled = false; _visit.CancelRestart(); };
            _restartBox.Visible = false;
            _flow.Controls.Add(_restartBox);

            _stop = Push(Row(_flow), Texts.StopButton, 220, Look.Kind.Danger);
            _stop.Click += delegate
            {
                // After a fatal start or once the visit has ended, this button reads Close or the
                // close countdown, and it only closes the window.
                if (_fatal || _ended) { Close(); return; }
                _stop.Enabled = false;
                _visit.Stop();
            };
            _last = Words(_flow, _small, Look.FogDim, Inner, "");
            _last.AutoEllipsis = true;
            _last.Height = _small.Height + 4;

            _tick.Tick += delegate { Tick(); };
            Fit();
        }

        // For FatalBeforeStart: the message and Close; no visit starts.
        public void ShowFatalOnLoad(string message, string detail, int code)
        {
            _fatal = true;
            ExitCode = code;
            // The server line stays visible only when it differs from what an empty host label
            // gives.
            _server.Visible = _server.Text != Texts.Server("");
            Say(_state, message, Look.Red);
            Say(_detail, detail ?? "", Look.Fog);
            _detail.Visible = !string.IsNullOrEmpty(detail);
            _stop.Text = Texts.CloseButton;
            Look.Restyle(_stop, Look.Kind.Plain);
            Fit();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // A fatal start shows its message only. No show thread and no visit start, and closing
            // is not held back.
            if (_fatal) return;
            if (_showName != null)
            {
                // Without the event the window still works, but a second start cannot bring it to
                // the front.
                try { _show = Program.MakeShowEvent(_showName); }
                catch (Exception) { _show = null; }
                if (_show != null)
                    new Thread(WaitShow) { IsBackground = true, Name = "show" }.Start();
            }
            // This is set before the visit thread starts, so any close from here on stops the
            // visit first.
            _started = true;
            // The visit runs off the UI thread, and its calls come back through Ui.
            new Thread(_visit.Start) { IsBackground = true, Name = "visit-start" }.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A visit under way is stopped first; the window closes when it has ended.
            if (!_fatal && _started && !_ended)
            {
                // The close waits for Ended, which calls Close again with _ended set, so that
                // second call is not cancelled.
                e.Cancel = true;
                _closeWhenEnded = true;
                _stop.Enabled = false;
                _visit.Stop();
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _tick.Dispose();
                if (_show != null) _show.Dispose();
                // Keep made these fonts for this window alone.
                foreach (Font f in _fonts) f.Dispose();
            }
            base.Dispose(disposing);
        }

        // A second start signals the show event: this window comes to the front.
        private void WaitShow()
        {
            try
            {
                for (;;)
                {
                    _show.WaitOne();
                    Ui(delegate
                    {
                        // A minimized window is restored first, so that bringing it forward shows
                        // it.
                        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                        // Toggling TopMost lifts the window above the others without keeping it
                        // there.
                        TopMost = true;
                        TopMost = false;
                        Activate();
                    });
                }
            }
            catch (Exception) { /* the event is gone with the window */ }
        }

        // ------------------------------------------------------------ IVisitView

        public void State(string code)
        {
            Ui(delegate
            {
                // Without this check, a state arriving late from the engine would overwrite the
                // ending text.
                if (_ended) return;
                Say(_state, Texts.State(code), Look.Snow);
                if (code == "stopping") _stop.Enabled = false;
                // Once Quadeno is connected the number has done its work.
                if (code == "active") _pinFr.Visible = _pinEn.Visible = _pin.Visible = false;
                Fit();
            });
        }

        public void Pin(string pin)
        {
            Ui(delegate
            {
                if (_ended) return;
                Say(_pin, pin, Look.Glyph);
                // An empty pin hides the number and both lines that introduce it.
                _pinFr.Visible = _pinEn.Visible = _pin.Visible = pin.Length > 0;
                Fit();
            });
        }

        /// <summary>
        /// Log lines are not held back after the end, so the last line keeps updating.
        /// </summary>
        public void Line(string text) { Ui(delegate { _last.Text = text; }); }

        public void Consent(ConsentOffer offer, bool elevated)
        {
            Ui(delegate
            {
                if (_ended) return;
                List<string> lines = new List<string>();
                foreach (string cap in offer.Caps) lines.Add("• " + Caps.Text(cap));
                Say(_caps, string.Join("\r\n", lines.ToArray()), Look.Glyph);
                // Any Connect other than "ask", null included, preselects background.
                _background.Checked = offer.Connect != "ask";
                _ask.Checked = offer.Connect == "ask";
                _checks.Checked = offer.Checks;
                // Everything in the box shows except the step line, which an earlier answer may
                // have left visible. The choices are enabled again for the new offer.
                foreach (Control c in _box.Controls) c.Visible = c != _consentStep;
                foreach (Control c in _choice) c.Enabled = true;
                _box.Visible = true;
                Fit();
                Activate();
            });
        }

        public void ConsentStep(string step, string text)
        {
            // Log steps, and the tray's, are for the log: the person sees the others.
            if (step == "log" || step == "tray") { Line(text); return; }
            Ui(delegate
            {
                if (!_box.Visible)
                {
                    // A step with no box on screen, such as an offer that could not be shown.
                    foreach (Control c in _box.Controls) c.Visible = false;
                    _box.Visible = true;
                }
                foreach (Control c in _choice) c.Visible = false;
                Color ink = step == "installed" ? Look.Glyph
                    : step.EndsWith("failed", StringComparison.Ordinal) ? Look.Red : Look.Snow;
                Say(_consentStep, text, ink);
                _consentStep.Visible = true;
                Fit();
            });
        }

        public void Restart(int seconds)
        {
            Ui(delegate
            {
                // A value of 0 or less starts no countdown: the notice shows RestartBack and the
                // cancel row is hidden.
                _restartLeft = seconds;
                Say(_restartText, seconds > 0 ? Texts.Restart(seconds) : Texts.RestartBack, Look.Amber);
                _restartStep.Visible = false;
                _cancel.Enabled = true;
                // _cancel.Parent is the row made for it alone, so this hides the whole cancel row.
                _cancel.Parent.Visible = seconds > 0;
                _restartBox.Visible = true;
                _tick.Start();
                Fit();
                Activate();
            });
        }

        public void RestartStep(string step)
        {
            Ui(delegate
            {
                if (step == "cancelling")
                    Say(_restartStep, Texts.RestartCancelling, Look.Snow);
                else if (step == "cancelled")
                {
                    // -1 stops the restart countdown at the next Tick.
                    _restartLeft = -1;
                    Say(_restartText, Texts.RestartCancelled, Look.Glyph);
                    // The text is cleared so that the check below hides the step line.
                    _restartStep.Text = "";
                    _cancel.Parent.Visible = false;
                }
                else
                {
                    Say(_restartStep, Texts.RestartNotCancelled, Look.Red);
                    // The restart may still come: the person may try again.
                    _cancel.Enabled = _restartLeft > 0;
                }
                _restartStep.Visible = _restartStep.Text.Length > 0;
                Fit();
            });
        }

        public void Ended(string why, string text, int code)
        {
            Ui(delegate
            {
                _ended = true;
                ExitCode = code;
                // OnFormClosing waits for this. With _ended now set, Close is no longer cancelled.
                if (_closeWhenEnded) { Close(); return; }
                Say(_state, text, code == 0 ? Look.Snow : Look.Red);
                _pinFr.Visible = _pinEn.Visible = _pin.Visible = false;
                // An offer nobody answered goes with the visit.
                if (_box.Visible && _choice.Count > 0 && _choice[0].Visible && !_consentStep.Visible)
                    _box.Visible = false;
                foreach (Control c in _choice) c.Enabled = false;
                // For example, 30 shows CloseIn(30) now, then 29 down to 0 once a second, and
                // Close runs at 0, about 30 seconds later.
                _closeLeft = CloseAfter;
                _stop.Text = Texts.CloseIn(_closeLeft);
                Look.Restyle(_stop, Look.Kind.Plain);
                // A stop may have disabled the button. It is enabled again and now closes the
                // window at once, as its Click handler does once _ended is set.
                _stop.Enabled = true;
                _tick.Start();
                Fit();
            });
        }

        // ------------------------------------------------------------ helpers

        private void Tick()
        {
            // Both countdowns share the one-second timer. For example, Restart(3) shows 3, then 2
            // and 1, and at 0 shows RestartBack with the cancel row hidden.
            if (_restartLeft > 0)
            {
                _restartLeft--;
                if (_restartLeft > 0) _restartText.Text = Texts.Restart(_restartLeft);
                else
                {
                    Say(_restartText, Texts.RestartBack, Look.Amber);
                    _cancel.Parent.Visible = false;
                    Fit();
                }
            }
            if (_closeLeft > 0)
            {
                _closeLeft--;
                _stop.Text = Texts.CloseIn(_closeLeft);
                if (_closeLeft == 0) Close();
            }
            if (_restartLeft <= 0 && _closeLeft <= 0) _tick.Stop();
        }

        // Engine threads reach the window only through its message loop.
        private void Ui(MethodInvoker a)
        {
            // BeginInvoke means an engine thread never waits on the window. An update sent before
            // the handle exists or after disposal is dropped.
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(a); }
            catch (Exception) { /* the window is closing */ }
        }

        private void Answered()
        {
            foreach (Control c in _choice) c.Enabled = false;
        }

        private Font Keep(Font f) { _fonts.Add(f); return f; }

        private static FlowLayoutPanel Column(int pad)
        {
            return new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(pad), Margin = new Padding(0)
            };
        }

        private static FlowLayoutPanel Row(Control parent)
        {
            FlowLayoutPanel row = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 8, 0, 4)
            };
            parent.Controls.Add(row);
            return row;
        }

        // A label as wide as its column and as tall as its wrapped text.
        private static Label Words(Control parent, Font font, Color ink, int width, string text)
        {
            // AutoSize is off, so Say sets the height from the wrapped text and the width stays
            // the column's.
            Label l = new Label { AutoSize = false, Width = width, Font = font, Margin = new Padding(0, 0, 0, 6) };
            Say(l, text, ink);
            parent.Controls.Add(l);
            return l;
        }

        private static void Say(Label l, string text, Color ink)
        {
            l.ForeColor = ink;
            l.Text = text;
            // Empty text gives height 0, so an empty label takes no room beyond its margin.
            l.Height = text.Length == 0 ? 0 : TextRenderer.MeasureText(text, l.Font,
                new Size(l.Width, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + 2;
        }

        private void Choice(ButtonBase c, string text)
        {
            c.Text = text;
            c.Font = _text;
            c.AutoSize = false;
            c.Width = BoxInner;
            // Look.Check draws the text 22 pixels in.
            c.Height = TextRenderer.MeasureText(text, _text, new Size(BoxInner - 22, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + 6;
            c.Margin = new Padding(0, 2, 0, 6);
            Look.Check(c);
            _box.Controls.Add(c);
            _choice.Add(c);
        }

        private Button Push(Control parent, string text, int width, Look.Kind kind)
        {
            Button b = new Button { Text = text, Font = _text, Size = new Size(width, 44), Margin = new Padding(0, 0, 10, 0) };
            Look.Button(b, kind);
            parent.Controls.Add(b);
            return b;
        }

        // The window as tall as what it shows, within the screen.
        private void Fit()
        {
            _flow.PerformLayout();
            // This is the height of the column laid out at the window's width.
            int h = _flow.GetPreferredSize(new Size(Wide, 0)).Height;
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // For example, a working area 1040 pixels high caps the client at 960. Content 1000
            // high then gets height 960 and width 600 plus the scroll bar, and the height never
            // goes below 160.
            int high = area.Height - 80;
            // A window capped in height scrolls: its vertical bar needs width of its own, or a
            // horizontal bar appears.
            int wide = h > high ? Wide + SystemInformation.VerticalScrollBarWidth : Wide;
            ClientSize = new Size(wide, Math.Max(160, Math.Min(h, high)));
            // A window that grew past the bottom of the screen moves up.
            if (Bottom > area.Bottom) Top = Math.Max(area.Top, area.Bottom - Height);
        }
    }
}

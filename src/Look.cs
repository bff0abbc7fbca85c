/*
 * Holds the app's colours and font family and styles WinForms forms and controls by setting
 * properties and attaching event handlers, not by subclassing. Forms get colours and a dark title
 * bar once their handle exists. Buttons, check boxes and radio buttons are repainted by
 * PaintButton and PaintCheck. Rounded and Around supply the shared geometry: a DPI-scaled rounded
 * outline, and the parent's colour used to fill the corners outside it. Button calls Restyle
 * before hooking painting, and PaintButton reads the colours Restyle stored on the button, so a
 * later Restyle call changes what is drawn.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AdminIN
{
    // Visual language shared by every window, so the app reads as one
    // instrument rather than a collection of default Forms.
    internal static class Look
    {
        /// <summary>
        /// Restyle maps each kind to colours: Primary uses Glyph on Wash, Danger uses Red on
        /// RedWash, and Plain uses Snow on Panel with a Line border.
        /// </summary>
        public enum Kind { Plain, Primary, Danger }

        // Dim, carbon neutrals with one considered accent: confidence comes from
        // restraint and closeness to true black, not from saturated colour.
        public static readonly Color Ink       = Color.FromArgb(11, 11, 13);
        public static readonly Color Panel     = Color.FromArgb(19, 19, 22);
        /// <summary>
        /// Plain buttons use this as their border, and PaintButton treats a border equal to it as a
        /// plain button when brightening on hover.
        /// </summary>
        public static readonly Color Line      = Color.FromArgb(38, 38, 44);
        public static readonly Color Fog       = Color.FromArgb(154, 154, 160);
        public static readonly Color FogDim    = Color.FromArgb(90, 90, 96);
        public static readonly Color Snow      = Color.FromArgb(232, 232, 234);
        /// <summary>
        /// The accent: primary button text and border, and the mark and border of enabled, checked
        /// boxes and radio buttons.
        /// </summary>
        public static readonly Color Glyph     = Color.FromArgb(127, 209, 166);
        public static readonly Color Wash      = Color.FromArgb(18, 32, 26);
        public static readonly Color Amber     = Color.FromArgb(224, 197, 122);
        public static readonly Color AmberWash = Color.FromArgb(42, 37, 24);
        public static readonly Color Red       = Color.FromArgb(224, 122, 122);
        public static readonly Color RedWash   = Color.FromArgb(42, 30, 30);

        /// <summary>
        /// Resolved once, when the class is first used; Font and PixelFont both build on it.
        /// </summary>
        public static readonly string Family = PickFamily();

        // Corner radius of rounded controls, scaled with the screen's DPI.
        public const int Radius = 6;

        // The title bar is drawn by Windows, so paint it to match the app.
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        /// <summary>
        /// DarkTitle retries with this attribute id when the call with the first one returns a
        /// failure code.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hwnd, string app, string idList);

        /// <summary>
        /// Tries each name in order and takes the first family with both regular and bold styles; a
        /// name that is not installed throws from the FontFamily constructor and the next is tried.
        /// If none qualifies, the generic monospace family's name is used, then "Courier New".
        /// </summary>
        private static string PickFamily()
        {
            string[] preferred = { "JetBrains Mono", "Cascadia Mono", "Consolas" };
            foreach (string candidate in preferred)
            {
                try
                {
                    using (FontFamily ff = new FontFamily(candidate))
                        if (ff.IsStyleAvailable(FontStyle.Regular) && ff.IsStyleAvailable(FontStyle.Bold))
                            return ff.Name;
                }
                catch { }
            }
            try { return FontFamily.GenericMonospace.Name; }
            catch { return "Courier New"; }
        }

        /// <summary>
        /// Size is in points, the Font default; the caller owns the returned Font and must dispose
        /// it.
        /// </summary>
        public static Font Font(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font(Family, size, style);
        }

        // Text sized in pixels rather than points.
        public static Font PixelFont(float pixels, FontStyle style = FontStyle.Regular)
        {
            return new Font(Family, pixels, style, GraphicsUnit.Pixel);
        }

        // Repaint the title bar dark as soon as its handle exists.
        public static void Form(Form f)
        {
            // Same as the two-argument overload, with Ink as the background.
            Form(f, Ink);
        }

        public static void Form(Form f, Color back)
        {
            f.BackColor = back;
            f.ForeColor = Snow;
            // Runs on every handle creation, so a recreated handle gets the dark title again;
            // there is no check for an existing handle, so call this before the form is shown.
            f.HandleCreated += delegate { DarkTitle(f); };
        }

        private static void DarkTitle(Form f)
        {
            try
            {
                int on = 1;
                // The call returns an HRESULT, where 0 means success; 4 is the size of the int
                // being passed.
                if (DwmSetWindowAttribute(f.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, 4) != 0)
                    DwmSetWindowAttribute(f.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref on, 4);
            }
            catch { }  // cosmetic; the form works either way
        }

        // Dark scrollbars. Set on the handle, so it has to be applied each time
        // one is recreated.
        public static void Scroll(Control c)
        {
            Action set = delegate
            {
                try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); }
                catch { }
            };
            // Applies now if the handle exists, and the hook below reapplies it to every new
            // handle.
            if (c.IsHandleCreated) set();
            c.HandleCreated += delegate { set(); };
        }

        private static float Scale(Control c)
        {
            // Never below 1, so sizes never shrink under their 96-DPI values. 144 DPI gives 1.5.
            // The read is a method of its own, never inlined: a framework without DeviceDpi fails
            // when the method that reads it is compiled, which only a caller's catch sees.
            try { return Math.Max(1f, Dpi(c) / 96f); }
            catch { return 1f; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int Dpi(Control c) { return c.DeviceDpi; }

        // What the corners read as against: the parent's background.
        private static Color Around(Control c)
        {
            return c.Parent == null ? Ink : c.Parent.BackColor;
        }

        /// <summary>
        /// Builds the outline as four quarter arcs, clockwise from the top-left corner; d is the
        /// corner diameter and right and bottom are the last pixel coordinates. At 144 DPI, d = 6 *
        /// 1.5 * 2 = 18; on a 10-pixel-high control, bottom is 9, so d is clamped to 9 and the arcs
        /// still fit. The lower limit of 2 keeps the arcs from collapsing to nothing.
        /// </summary>
        private static GraphicsPath Rounded(Control c)
        {
            float d = Radius * Scale(c) * 2f;
            float right = c.ClientSize.Width - 1, bottom = c.ClientSize.Height - 1;
            d = Math.Max(2f, Math.Min(d, Math.Min(right, bottom)));

            GraphicsPath p = new GraphicsPath();
            p.AddArc(0, 0, d, d, 180, 90);
            p.AddArc(right - d, 0, d, d, 270, 90);
            p.AddArc(right - d, bottom - d, d, d, 0, 90);
            p.AddArc(0, bottom - d, d, d, 90, 90);
            p.CloseFigure();
            return p;
        }

        /// <summary>
        /// The control paints its own background first; this handler then covers the area outside
        /// the rounded outline with the parent's colour and draws the border, so the control looks
        /// rounded. Controls under 4 pixels across are left square.
        /// </summary>
        public static void Box(Control c, Color back, Color border)
        {
            c.BackColor = back;
            c.Paint += delegate(object s, PaintEventArgs e)
            {
                if (c.ClientSize.Width < 4 || c.ClientSize.Height < 4) return;

                using (GraphicsPath shape = Rounded(c))
                using (Region keep = new Region(c.ClientRectangle))
                using (SolidBrush corner = new SolidBrush(Around(c)))
                using (Pen edge = new Pen(border, 1f))
                {
                    // What remains is only the area outside the rounded shape, the four corners.
                    keep.Exclude(shape);
                    e.Graphics.FillRegion(corner, keep);
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    e.Graphics.DrawPath(edge, shape);
                }
            };
            // The outline depends on the size, so any resize triggers a full repaint.
            c.Resize += delegate { c.Invalidate(); };
        }

        /// <summary>
        /// Draws a one-pixel Line-coloured rule along the control's top edge.
        /// </summary>
        public static void TopLine(Control c)
        {
            c.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Line, 1f))
                    e.Graphics.DrawLine(p, 0, 0, c.ClientSize.Width, 0);
            };
            c.Resize += delegate { c.Invalidate(); };
        }

        public static void Button(Button b, Kind kind)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.UseVisualStyleBackColor = false;
            Restyle(b, kind);

            // Owner-drawn, so the corners can be rounded and the text set properly.
            b.Paint += PaintButton;
            // PaintButton picks different colours when disabled, so a state change needs a
            // repaint.
            b.EnabledChanged += delegate { b.Invalidate(); };
        }

        /// <summary>
        /// Can be called again at any time to switch a button's kind. The hover and pressed backs
        /// use the same 10 and 20 lifts as PaintButton; for example, Panel (19,19,22) becomes
        /// (29,29,32) on hover.
        /// </summary>
        public static void Restyle(Button b, Kind kind)
        {
            Color fg = kind == Kind.Primary ? Glyph : kind == Kind.Danger ? Red : Snow;
            Color back = kind == Kind.Primary ? Wash : kind == Kind.Danger ? RedWash : Panel;
            Color border = kind == Kind.Plain ? Line : fg;

            b.ForeColor = fg;
            b.BackColor = back;
            b.FlatAppearance.BorderColor = border;
            b.FlatAppearance.MouseOverBackColor = Lift(back, 10);
            b.FlatAppearance.MouseDownBackColor = Lift(back, 20);
            b.Invalidate();
        }

        private static Color Lift(Color c, int by)
        {
            // Each channel is capped at 255; the three-argument FromArgb gives a fully opaque
            // colour.
            return Color.FromArgb(Math.Min(255, c.R + by), Math.Min(255, c.G + by), Math.Min(255, c.B + by));
        }

        private static bool Under(Control c)
        {
            // Any exception, such as a failed coordinate conversion, counts as the mouse not being
            // over the control.
            try { return c.ClientRectangle.Contains(c.PointToClient(Control.MousePosition)); }
            catch { return false; }
        }

        private static void PaintButton(object sender, PaintEventArgs e)
        {
            Button b = (Button)sender;
            Graphics g = e.Graphics;
            if (b.ClientSize.Width < 4 || b.ClientSize.Height < 4) return;

            Color face = b.BackColor;
            Color edge = b.FlatAppearance.BorderColor;
            Color text = b.ForeColor;

            // A disabled button looks the same whatever its kind.
            if (!b.Enabled)
            {
                face = Panel;
                edge = Line;
                text = Fog;
            }
            else if (Under(b))
            {
                // Hover lifts the face by 10, and holding the left button lifts it by 20.
                face = Lift(face, (Control.MouseButtons & MouseButtons.Left) != 0 ? 20 : 10);
                // Only plain buttons brighten their border on hover; coloured borders stay as they
                // are.
                if (edge == Line) edge = Fog;
            }

            // Clearing to the parent's colour first makes the area outside the rounded corners
            // blend in.
            g.Clear(Around(b));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath shape = Rounded(b))
            using (SolidBrush fill = new SolidBrush(face))
            using (Pen outline = new Pen(edge, 1f))
            {
                g.FillPath(fill, shape);
                g.DrawPath(outline, shape);
            }
            // Antialiasing is switched off again so the dotted focus rectangle is drawn without
            // it.
            g.SmoothingMode = SmoothingMode.None;

            // Keyboard focus, as an echo of the outline inside, kept well within
            // the corners so it never gets clipped where the shape rounds off.
            if (b.Enabled && b.Focused)
            {
                // At 144 DPI, 3 * 1.5 = 4.5, which Math.Round rounds to the even value 4.
                int ins = (int)Math.Round(3f * Scale(b));
                using (Pen dots = new Pen(text, 1f) { DashStyle = DashStyle.Dot })
                    g.DrawRectangle(dots, ins, ins, b.ClientSize.Width - 1 - 2 * ins, b.ClientSize.Height - 1 - 2 * ins);
            }

            TextFormatFlags tf = TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak;
            // Without mnemonics, an ampersand in the text is drawn as it is, not as an underline
            // marker.
            if (!b.UseMnemonic) tf |= TextFormatFlags.NoPrefix;

            // Centre the measured text vertically in the padded area.
            Rectangle area = Rectangle.Inflate(b.ClientRectangle, -4, -2);
            Size wanted = TextRenderer.MeasureText(g, b.Text, b.Font, area.Size, tf);
            // Text taller than the padded area is capped at its height and starts at the top. For
            // example, a 30-pixel button has a 26-pixel area; 15-pixel text gets (26 - 15) / 2 =
            // 5, so it starts at y = 7.
            int lineHeight = Math.Min(wanted.Height, area.Height);
            Rectangle box = new Rectangle(area.Left, area.Top + (area.Height - lineHeight) / 2, area.Width, lineHeight);
            TextRenderer.DrawText(g, b.Text, b.Font, box, text, tf);
        }

        /// <summary>
        /// Takes only a CheckBox or a RadioButton: PaintCheck casts any other ButtonBase to
        /// CheckBox.
        /// </summary>
        public static void Check(ButtonBase c)
        {
            c.FlatStyle = FlatStyle.Flat;
            c.ForeColor = Snow;
            c.Paint += PaintCheck;
            c.EnabledChanged += delegate { c.Invalidate(); };
        }

        private static void PaintCheck(object sender, PaintEventArgs e)
        {
            ButtonBase c = (ButtonBase)sender;
            Graphics g = e.Graphics;

            RadioButton radio = c as RadioButton;
            bool on = radio != null ? radio.Checked : ((CheckBox)c).Checked;

            // At 96 DPI the box is 13, the top offset 2 and the text indent 22. At 144 DPI, 19.5
            // rounds to 20, the top offset is 3, and the indent is truncated to 33.
            float k = Scale(c);
            int box = (int)Math.Round(13f * k);
            int top = (int)Math.Round(2f * k);
            int left = (int)(22f * k);

            // The caller's check area is sized to the text's line height, so
            // centring the box in it centres the mark on that first line.
            int begin = top + Math.Max(0, (c.Font.Height - box) / 2);

            Color ink = c.Enabled ? Glyph : Fog;
            // The border follows the ink when checked, is Snow when focused but unchecked, and is
            // Fog otherwise.
            Color edge = on ? ink : (c.Enabled && c.Focused ? Snow : Fog);

            g.Clear(c.BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // The half-pixel offset puts the 1-pixel pen on whole pixels, and box - 1 keeps the
            // outline inside the box.
            RectangleF r = new RectangleF(0.5f, begin + 0.5f, box - 1, box - 1);

            using (SolidBrush fill = new SolidBrush(on && c.Enabled ? Wash : Panel))
            using (Pen line = new Pen(edge, 1f))
            using (SolidBrush point = new SolidBrush(ink))
            {
                if (radio != null)
                {
                    g.FillEllipse(fill, r);
                    g.DrawEllipse(line, r);
                    // The inner dot is inset 27% of the box on each side; a 13-pixel box gives an
                    // inset of about 3.5 and a dot about 5 pixels across.
                    float inset = box * 0.27f;
                    if (on) g.FillEllipse(point, r.Left + inset, r.Top + inset, r.Width - 2 * inset, r.Height - 2 * inset);
                }
                else
                {
                    g.FillRectangle(fill, r);
                    g.DrawRectangle(line, r.Left, r.Top, r.Width, r.Height);
                    if (on)
                    {
                        // The stroke is at least 1.6 wide and grows with scale, and the three
                        // points are fractions of the box, so the tick keeps its shape at any DPI.
                        using (Pen tick = new Pen(ink, Math.Max(1.6f, 1.7f * k)))
                            g.DrawLines(tick, new PointF[]
                            {
                                new PointF(r.Left + r.Width * 0.20f, r.Top + r.Height * 0.52f),
                                new PointF(r.Left + r.Width * 0.42f, r.Top + r.Height * 0.74f),
                                new PointF(r.Left + r.Width * 0.80f, r.Top + r.Height * 0.26f)
                            });
                    }
                }
            }
            g.SmoothingMode = SmoothingMode.None;

            // Focus on these controls is a dotted underline on the bottom row, from where the text
            // starts to the right edge.
            if (c.Enabled && c.Focused)
            {
                using (Pen dots = new Pen(Fog, 1f) { DashStyle = DashStyle.Dot })
                    g.DrawLine(dots, left, c.ClientSize.Height - 1, c.ClientSize.Width - 1, c.ClientSize.Height - 1);
            }

            TextFormatFlags tf = TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
            if (!c.UseMnemonic) tf |= TextFormatFlags.NoPrefix;

            // The text starts after the box indent and at the same top offset, and its width and
            // height never drop below 1.
            Rectangle area = new Rectangle(left, top, Math.Max(1, c.ClientSize.Width - left), Math.Max(1, c.ClientSize.Height - top));
            TextRenderer.DrawText(g, c.Text, c.Font, area, c.Enabled ? c.ForeColor : Fog, tf);
        }
    }
}

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Captain_EPM_Addin.UI.Controls
{
    /// <summary>
    /// A flat, rounded button painted from its Style: Primary, Secondary, Success, Danger and Ghost
    /// fit either theme, the Dark* and Light* styles one background each. IconText, when set, is
    /// drawn before the text.
    /// </summary>
    public class ModernButton : Button
    {
        public enum ButtonStyle
        {
            Primary = 0,
            Secondary = 1,
            Danger = 2,
            Success = 3,
            Ghost = 4,
            DarkPrimary = 5,
            DarkGhost = 6,
            LightPrimary = 7,
            LightGhost = 8
        }

        private ButtonStyle _style;
        private string _iconText;
        private bool _hover;
        private bool _pressed;

        public ModernButton()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Font = ThemeManager.ButtonFont;
            Cursor = Cursors.Hand;
            Size = new Size(100, 36);
        }

        public ButtonStyle Style
        {
            get { return _style; }
            set { _style = value; Invalidate(); }
        }

        public string IconText
        {
            get { return _iconText; }
            set { _iconText = value; Invalidate(); }
        }

        protected override void OnMouseEnter(System.EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(System.EventArgs e) { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _pressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }

        /// <summary>Background, hover background, text and border colours of a style; Empty means none.</summary>
        private void GetColors(out Color back, out Color hover, out Color text, out Color border)
        {
            var d = ThemeManager.Dark.Background;
            border = Color.Empty;
            switch (_style)
            {
                case ButtonStyle.Secondary: back = ThemeManager.Dark.SurfaceLight; hover = ThemeManager.Dark.Border; text = ThemeManager.Dark.TextPrimary; border = ThemeManager.Dark.Border; break;
                case ButtonStyle.Danger: back = ThemeManager.DangerColor; hover = Color.FromArgb(220, 38, 38); text = Color.White; break;
                case ButtonStyle.Success: back = ThemeManager.SuccessColor; hover = Color.FromArgb(34, 197, 94); text = d; break;
                case ButtonStyle.Ghost: back = Color.Empty; hover = Color.FromArgb(40, ThemeManager.PrimaryColor); text = ThemeManager.PrimaryColor; border = ThemeManager.PrimaryColor; break;
                case ButtonStyle.DarkPrimary: back = ThemeManager.Dark.Accent; hover = ThemeManager.Dark.AccentHover; text = d; break;
                case ButtonStyle.DarkGhost: back = Color.Empty; hover = ThemeManager.Dark.SurfaceLight; text = ThemeManager.Dark.TextSecondary; border = ThemeManager.Dark.Border; break;
                case ButtonStyle.LightPrimary: back = ThemeManager.PrimaryHover; hover = ThemeManager.PrimaryColor; text = Color.White; break;
                case ButtonStyle.LightGhost: back = Color.White; hover = ThemeManager.Light.InputBg; text = ThemeManager.Light.TextSecondary; border = ThemeManager.Light.Border; break;
                default: back = ThemeManager.PrimaryColor; hover = ThemeManager.PrimaryHover; text = d; break;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            GetColors(out Color back, out Color hover, out Color text, out Color border);
            var g = e.Graphics;
            g.Clear(BackgroundBehind());
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var path = ThemeManager.GetRoundedRectPath(rect, 6))
            {
                Color fill = Enabled && (_hover || _pressed) ? hover : back;
                if (!fill.IsEmpty)
                    using (var brush = new SolidBrush(Enabled ? fill : Color.FromArgb(110, fill)))
                        g.FillPath(brush, path);
                if (!border.IsEmpty)
                    using (var pen = new Pen(border))
                        g.DrawPath(pen, path);
            }
            string caption = string.IsNullOrEmpty(_iconText) ? Text : _iconText + "  " + Text;
            TextRenderer.DrawText(g, caption, Font, rect, Enabled ? text : ThemeManager.Dark.TextMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(rect, -3, -3));
        }

        /// <summary>The first solid colour behind the button, for the rounded corners and the ghost styles.</summary>
        private Color BackgroundBehind()
        {
            for (Control c = Parent; c != null; c = c.Parent)
                if (c.BackColor.A == 255) return c.BackColor;
            return ThemeManager.Dark.Background;
        }
    }
}

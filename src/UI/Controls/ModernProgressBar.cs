using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Captain_EPM_Addin.UI.Controls
{
    /// <summary>A thin rounded bar filled Value / Maximum in ProgressColor over a dark track.</summary>
    public class ModernProgressBar : Control
    {
        private int _maximum = 100;
        private int _value;
        private Color _progressColor = ThemeManager.PrimaryColor;

        public ModernProgressBar()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            Size = new Size(200, 8);
        }

        public int Maximum
        {
            get { return _maximum; }
            set { _maximum = Math.Max(1, value); _value = Math.Min(_value, _maximum); Invalidate(); }
        }

        public int Value
        {
            get { return _value; }
            set { _value = Math.Max(0, Math.Min(value, _maximum)); Invalidate(); }
        }

        public Color ProgressColor
        {
            get { return _progressColor; }
            set { _progressColor = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : ThemeManager.Dark.Background);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int radius = Height / 2;
            using (var track = ThemeManager.GetRoundedRectPath(new Rectangle(0, 0, Width - 1, Height - 1), radius))
            using (var brush = new SolidBrush(ThemeManager.Dark.SurfaceLight))
                g.FillPath(brush, track);
            int filled = (int)((long)(Width - 1) * _value / _maximum);
            if (filled <= 0) return;
            using (var bar = ThemeManager.GetRoundedRectPath(new Rectangle(0, 0, filled, Height - 1), radius))
            using (var brush = new SolidBrush(_progressColor))
                g.FillPath(brush, bar);
        }
    }
}

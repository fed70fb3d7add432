/*
 * Builds a borderless window base with a custom header bar and a content panel that fills the rest
 * of the window. The header holds the logo, the title, and the minimize, maximize and close
 * buttons. Dragging the header, logo or title moves the window through native Win32 calls. On
 * load, controls that were added straight onto the form are moved into the content panel. The form
 * paints its own one-pixel outline and a top accent line.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Captain_EPM_Addin.UI.Controls
{
    public class CaptainForm : Form
    {
        protected Panel _pnlHeader;
        protected Label _lblTitle;
        protected PictureBox _pbLogo;
        protected Button _btnClose;
        protected Button _btnMaximize;
        protected Button _btnMinimize;
        
        protected Panel _pnlContent;

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        public const int HT_CAPTION = 0x2;
        public const int WM_NCLBUTTONDOWN = 0xA1;

        /// <summary>
        /// Hides Form.Text so the header label follows the caption; the null check covers
        /// assignments made before InitializeComponent creates the label.
        /// </summary>
        public new string Text
        {
            get { return base.Text; }
            set 
            { 
                base.Text = value; 
                if (_lblTitle != null) _lblTitle.Text = value;
            }
        }

        public bool ShowHeaderBorder { get; set; } = true;

        public Panel ContentPanel => _pnlContent;

        public void AddBodyControl(Control control)
        {
            _pnlContent.Controls.Add(control);
        }

        public CaptainForm()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.Padding = new Padding(1); // Borda fina de 1px visível
            this.BackColor = ThemeManager.Dark.Background;
            this.StartPosition = FormStartPosition.CenterParent;
            
            // Runs before ApplyDarkTheme so the header and content panels already exist when the
            // theme is applied.
            InitializeComponent();
            ThemeManager.ApplyDarkTheme(this);
        }

        private void InitializeComponent()
        {
            // Header Panel & Window Controls
            _pnlHeader = new Panel 
            { 
                Dock = DockStyle.Top, 
                Height = 48, 
                BackColor = ThemeManager.Dark.HeaderBg,
                Padding = new Padding(10, 0, 10, 0)
            };
            _pnlHeader.Paint += PnlHeader_Paint;
            _pnlHeader.MouseDown += Header_MouseDown;

            // Content Panel (Main area)
            _pnlContent = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeManager.Dark.Background,
                Padding = new Padding(20)
            };

            // Close Button
            _btnClose = new Button
            {
                Text = "✕",
                Dock = DockStyle.Right,
                Width = 40,
                FlatStyle = FlatStyle.Flat,
                ForeColor = ThemeManager.Dark.TextMuted,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 10F),
                Cursor = Cursors.Hand
            };
            _btnClose.FlatAppearance.BorderSize = 0;
            _btnClose.FlatAppearance.MouseOverBackColor = ThemeManager.DangerColor;
            _btnClose.FlatAppearance.MouseDownBackColor = ThemeManager.DangerColor;
            _btnClose.Click += (s, e) => this.Close();

            // Maximize Button
            _btnMaximize = new Button
            {
                Text = "⛶",
                Dock = DockStyle.Right,
                Width = 40,
                FlatStyle = FlatStyle.Flat,
                ForeColor = ThemeManager.Dark.TextMuted,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 10F),
                Cursor = Cursors.Hand
            };
            _btnMaximize.FlatAppearance.BorderSize = 0;
            _btnMaximize.FlatAppearance.MouseOverBackColor = Color.FromArgb(50, 100, 100, 100);
            _btnMaximize.FlatAppearance.MouseDownBackColor = Color.FromArgb(80, 100, 100, 100);
            _btnMaximize.Click += (s, e) => 
            {
                if (this.WindowState == FormWindowState.Normal) 
                {
                    this.WindowState = FormWindowState.Maximized;
                    _btnMaximize.Text = "❐";
                }
                else 
                {
                    this.WindowState = FormWindowState.Normal;
                    _btnMaximize.Text = "⛶";
                }
            };

            // Minimize Button
            _btnMinimize = new Button
            {
                Text = "—",
                Dock = DockStyle.Right,
                Width = 40,
                FlatStyle = FlatStyle.Flat,
                ForeColor = ThemeManager.Dark.TextMuted,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnMinimize.FlatAppearance.BorderSize = 0;
            _btnMinimize.FlatAppearance.MouseOverBackColor = Color.FromArgb(50, 100, 100, 100);
            _btnMinimize.FlatAppearance.MouseDownBackColor = Color.FromArgb(80, 100, 100, 100);
            _btnMinimize.Click += (s, e) => this.WindowState = FormWindowState.Minimized;

            _pnlHeader.Controls.Add(_btnMinimize);
            _pnlHeader.Controls.Add(_btnMaximize);
            _pnlHeader.Controls.Add(_btnClose);

            _btnClose.BringToFront();
            _btnMaximize.BringToFront();
            _btnMinimize.BringToFront();

            // Logo
            _pbLogo = new PictureBox
            {
                Size = new Size(28, 28),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = LogoRenderer.GetLogo(56, 56, includeBackground: true),
                Location = new Point(15, 10),
                BackColor = Color.Transparent
            };
            _pbLogo.MouseDown += Header_MouseDown;
            _pnlHeader.Controls.Add(_pbLogo);

            // Title
            _lblTitle = new Label
            {
                Text = "Captain EPM",
                ForeColor = ThemeManager.Dark.TextPrimary,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(50, 14),
                BackColor = Color.Transparent
            };
            _lblTitle.MouseDown += Header_MouseDown;
            _pnlHeader.Controls.Add(_lblTitle);

            this.Controls.Add(_pnlContent);
            this.Controls.Add(_pnlHeader);
        }

        private void PnlHeader_Paint(object sender, PaintEventArgs e)
        {
            var graphics = e.Graphics;
            
            using (var brush = new SolidBrush(_pnlHeader.BackColor))
            {
                graphics.FillRectangle(brush, _pnlHeader.ClientRectangle);
            }

            if (ShowHeaderBorder)
            {
                // Uses the dark border colour only when the header background equals the dark
                // background; any other header colour gets the light border.
                using (var borderPen = new Pen(_pnlHeader.BackColor == ThemeManager.Dark.Background ? ThemeManager.Dark.Border : ThemeManager.Light.Border, 1f))
                {
                    // Drawn at Height - 1 so the line sits on the last visible row of the client
                    // area.
                    graphics.DrawLine(borderPen, 0, _pnlHeader.Height - 1, _pnlHeader.Width, _pnlHeader.Height - 1);
                }
            }
        }

        private void Header_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Releases the capture the control took on mouse-down so Windows can run the drag
                // itself.
                ReleaseCapture();
                // Posing the click as a non-client press on the caption lets Windows move the
                // window as if its real title bar were dragged.
                SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Move controls added directly to the form into the content panel
            var controlsToMove = new System.Collections.Generic.List<Control>();
            // Gathers the controls first, because removing them while enumerating Controls would
            // change the collection being walked.
            foreach (Control c in this.Controls)
            {
                if (c != _pnlHeader && c != _pnlContent)
                    controlsToMove.Add(c);
            }
            foreach (var c in controlsToMove)
            {
                this.Controls.Remove(c);
                _pnlContent.Controls.Add(c);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draw window border
            using (var pen = new Pen(this.BackColor == ThemeManager.Dark.Background ? ThemeManager.Dark.Border : ThemeManager.Light.Border, 1f))
            {
                // The minus one keeps the one-pixel pen's right and bottom edges inside the window
                // bounds.
                e.Graphics.DrawRectangle(pen, 0, 0, this.Width - 1, this.Height - 1);
            }
            
            // Draw top accent border 
            using (var pen2 = new Pen(ThemeManager.SecondaryColor, 2f))
            {
                e.Graphics.DrawLine(pen2, 0, 0, this.Width, 0);
            }
        }
    }
}

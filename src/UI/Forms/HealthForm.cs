/*
 * Builds a borderless dark dialog that reports whether the EPM service answers, by calling the
 * applications endpoint once when the form loads. The constructor runs InitializeComponent before
 * SetupDarkUI, so the later size and title settings overwrite the designer defaults. Because the
 * form has no title bar, the header panel both paints a gradient and acts as a drag handle through
 * user32 messages. CheckHealth only updates the card's labels and icon: it shows the first listed
 * application, or the exception message if anything throws.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;
using Newtonsoft.Json.Linq;

using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;

namespace Captain_EPM_Addin.UI.Forms
{
    public class HealthForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Assigned after InitializeComponent and used only by CheckHealth.
        /// </summary>
        private EpmClient _client;
        private Panel _headerPanel;
        private Panel _contentPanel;
        private Label _lblAppName;
        private Label _lblStatus;
        private Label _lblDetails;
        private PictureBox _statusIcon;
        /// <summary>
        /// Created in InitializeComponent and disposed together with the form in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;
        
        // P/Invoke for dragging
        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        /// <summary>
        /// These are the message and hit-test code passed to SendMessage, so that a press on the
        /// header is handled like a press on a window caption.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;

        public HealthForm(EpmClient client)
        {
            InitializeComponent();
            _client = client;
            SetupDarkUI();
            // The check runs on Load rather than in the constructor, so the handle and labels
            // exist first. Await resumes on the WinForms UI context, so CheckHealth can set label
            // text directly.
            this.Load += async (s, e) => await CheckHealth();
        }

        private void SetupDarkUI()
        {
            this.Text = "System Health Dashboard";
            this.Size = new Size(550, 400);
            this.StartPosition = FormStartPosition.CenterParent;
            // With no border the form has no system title bar or close box, which is why the
            // header supplies a close button and drag handling.
            this.FormBorderStyle = FormBorderStyle.None;
            this.BackColor = ThemeManager.Dark.Background;

            // Custom Header
            _headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 80,
                BackColor = ThemeManager.Dark.Background
            };
            
            // On each paint this fills the whole client area with a horizontal gradient, then
            // draws a 2-pixel accent line on the bottom row (y = Height - 1, which is 79 for the
            // 80-pixel header).
            _headerPanel.Paint += (s, e) => {
                 using (var brush = new LinearGradientBrush(_headerPanel.ClientRectangle, ThemeManager.Dark.GradientStart, ThemeManager.Dark.GradientEnd, LinearGradientMode.Horizontal)) {
                    e.Graphics.FillRectangle(brush, _headerPanel.ClientRectangle);
                 }
                using (var pen = new Pen(ThemeManager.Dark.Accent, 2))
                     e.Graphics.DrawLine(pen, 0, _headerPanel.Height - 1, _headerPanel.Width, _headerPanel.Height - 1);
            };
            
            var logo = new PictureBox
            {
                Image = LogoWithTextRenderer.GetLogoWithText(32, true),
                SizeMode = PictureBoxSizeMode.AutoSize,
                Location = new Point(20, 24),
                BackColor = Color.Transparent
            };
            _headerPanel.Controls.Add(logo);
            
            // this.Width is read here, after Size was set to 550 above, so the button is placed at
            // x = 500.
            var btnClose = new Button
            {
                Text = "✕",
                Size = new Size(40, 40),
                Location = new Point(this.Width - 50, 20),
                FlatStyle = FlatStyle.Flat,
                ForeColor = ThemeManager.Dark.TextSecondary,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 12F),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.FlatAppearance.MouseOverBackColor = ThemeManager.DangerColor;
            btnClose.Click += (s,e) => this.Close();
            _headerPanel.Controls.Add(btnClose);

            // Content
            _contentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeManager.Dark.Background,
                Padding = new Padding(30)
            };
            
            var lblTitle = new Label
            {
                Text = "System Health",
                Font = ThemeManager.HeadingLarge,
                ForeColor = ThemeManager.Dark.TextPrimary,
                AutoSize = true,
                Location = new Point(30, 20)
            };
            _contentPanel.Controls.Add(lblTitle);

            var lblSub = new Label
            {
                Text = "Real-time environment metrics",
                Font = ThemeManager.BodyRegular,
                ForeColor = ThemeManager.Dark.Accent,
                AutoSize = true,
                Location = new Point(30, 50)
            };
            _contentPanel.Controls.Add(lblSub);
            
            // Card for status
            var cardPanel = new Panel
            {
                Location = new Point(30, 90),
                Size = new Size(480, 180),
                BackColor = ThemeManager.Dark.Surface
            };
            // Draws a 1-pixel border inside the card; Width - 1 and Height - 1 keep the right and
            // bottom edges on the last pixels (479 and 179) of the 480 x 180 area.
            cardPanel.Paint += (s, e) => {
                 using (var pen = new Pen(ThemeManager.Dark.Border, 1))
                    e.Graphics.DrawRectangle(pen, 0, 0, cardPanel.Width - 1, cardPanel.Height - 1);
            };
            
            _statusIcon = new PictureBox
            {
                Size = new Size(48, 48),
                Location = new Point(20, 20),
                BackColor = Color.Transparent
            };
            cardPanel.Controls.Add(_statusIcon);
            
            _lblAppName = new Label
            {
                Text = "Connecting...",
                Font = ThemeManager.HeadingMedium,
                ForeColor = ThemeManager.Dark.TextPrimary,
                Location = new Point(80, 25),
                AutoSize = true
            };
            cardPanel.Controls.Add(_lblAppName);
            
            _lblStatus = new Label
            {
                Text = "Checking system status...",
                Font = ThemeManager.BodyLarge, 
                ForeColor = ThemeManager.Dark.TextSecondary,
                Location = new Point(80, 55),
                AutoSize = true
            };
            cardPanel.Controls.Add(_lblStatus);
            
            // Fixed size with AutoSize off, so the three-line success text or a long error message
            // wraps inside 440 x 70 instead of growing past the card.
            _lblDetails = new Label
            {
                Text = "",
                Font = ThemeManager.BodyRegular,
                ForeColor = ThemeManager.Dark.TextMuted,
                Location = new Point(20, 100),
                Size = new Size(440, 70),
                AutoSize = false
            };
            cardPanel.Controls.Add(_lblDetails);
            
            _contentPanel.Controls.Add(cardPanel);

            // Close Button
             var btnBottomClose = new Button
            {
                Text = "Close",
                Size = new Size(120, 40),
                Location = new Point(390, 280),
                FlatStyle = FlatStyle.Flat,
                BackColor = ThemeManager.Dark.Accent,
                ForeColor = ThemeManager.Dark.Background,
                Font = ThemeManager.ButtonFont,
                Cursor = Cursors.Hand
            };
            btnBottomClose.FlatAppearance.BorderSize = 0;
            btnBottomClose.Click += (s,e) => this.Close();
            _contentPanel.Controls.Add(btnBottomClose);
            
            // Adding the Fill panel first and the Top header last makes the header dock first, so
            // the content fills only the space below its 80 pixels.
            this.Controls.Add(_contentPanel);
            this.Controls.Add(_headerPanel);
            
            // ReleaseCapture drops the mouse capture the panel took on button-down.
            // WM_NCLBUTTONDOWN with HT_CAPTION then makes Windows run its own move loop, as if the
            // title bar had been pressed.
            _headerPanel.MouseDown += (s,e) => { 
                if (e.Button == MouseButtons.Left) { 
                    ReleaseCapture(); 
                    SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0); 
                } 
            };
        }

        private async Task CheckHealth()
        {
            try
            {
                // The response text is parsed as a JSON object whose items array lists
                // applications; only the first entry is shown.
                string response = await _client.GetAsync("/HyperionPlanning/rest/v3/applications"); 
                var data = JObject.Parse(response);
                var items = data["items"];
                // If items is missing or empty, nothing is updated: the labels keep their
                // Connecting and Checking text and no icon is set.
                if (items != null && items.HasValues)
                {
                    // name is read without a null check, so a first item without it throws and
                    // ends up in the catch block.
                    string name = items[0]["name"].ToString();
                    // type falls back to "Planning" when the entry has no type field.
                    string type = items[0]["type"]?.ToString() ?? "Planning";
                    
                    _lblAppName.Text = name;
                    _lblStatus.Text = "● Online  •  " + type;
                    _lblStatus.ForeColor = ThemeManager.SuccessColor;
                    
                    _lblDetails.Text = $"Connected to Oracle EPM Cloud\nApplication Type: {type}\nLast Check: {DateTime.Now:HH:mm:ss}";
                    
                    // Draw Success Icon
                    var bmp = new Bitmap(48, 48);
                    using(Graphics g = Graphics.FromImage(bmp)) {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        using(var b = new SolidBrush(ThemeManager.SuccessColor))
                            g.FillEllipse(b, 4, 4, 40, 40);
                        using(var p = new Pen(Color.White, 3))
                        {
                            g.DrawLine(p, 16, 24, 22, 30);
                            g.DrawLine(p, 22, 30, 34, 18);
                        }
                    }
                    _statusIcon.Image = bmp;
                }
            }
            catch (Exception ex)
            {
                _lblAppName.Text = "Connection Error";
                _lblStatus.Text = "● Offline";
                _lblStatus.ForeColor = ThemeManager.DangerColor;
                _lblDetails.Text = "Error: " + ex.Message;
                
                 // Draw Error Icon
                var bmp = new Bitmap(48, 48);
                using(Graphics g = Graphics.FromImage(bmp)) {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using(var b = new SolidBrush(ThemeManager.DangerColor))
                        g.FillEllipse(b, 4, 4, 40, 40);
                    using(var p = new Pen(Color.White, 3))
                    {
                         g.DrawLine(p, 16, 16, 32, 32);
                         g.DrawLine(p, 32, 16, 16, 32);
                    }
                }
                _statusIcon.Image = bmp;
            }
        }

        /// <summary>
        /// Releases the components container; child controls are disposed by the base Form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs before SetupDarkUI, which replaces this 800 x 450 size and title with 550 x 400 and
        /// the dashboard title.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Text = "HealthForm";
        }
    }
}

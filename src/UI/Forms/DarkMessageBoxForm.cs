/*
 * Shows a themed modal message box with either an OK button or Yes and No buttons and returns the
 * chosen DialogResult. The constructor sets the text, toggles the buttons, sizes the form from the
 * measured message and then places the buttons against the bottom panel's right edge. The static
 * Show builds, shows and disposes the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    public class DarkMessageBoxForm : CaptainForm
    {
        private System.Windows.Forms.Label lblMessage;
        private ModernButton btnYes;
        private ModernButton btnNo;
        private ModernButton btnOk;
        private Panel bottomPanel;

        public DarkMessageBoxForm(string message, string title, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        {
            InitializeComponent();
            ThemeManager.ApplyDarkTheme(this);
            this.Text = title;
            this.lblMessage.Text = message;

            // Toggle buttons based on dialog
            if (buttons == MessageBoxButtons.YesNo)
            {
                btnOk.Visible = false;
                btnYes.Visible = true;
                btnNo.Visible = true;
            }
            else
            {
                btnOk.Visible = true;
                btnYes.Visible = false;
                btnNo.Visible = false;
            }

            // Calculate dynamic form size based on text size measured with form graphics
            using (Graphics g = this.CreateGraphics())
            {
                // Text is first wrapped at 600 pixels; measuring 250 wide gives max(420, 370) =
                // 420, measuring 520 gives 640. It is then re-measured at the final width minus
                // 120 so the height matches the actual wrap.
                int maxTextWidth = 600;
                SizeF size = g.MeasureString(message, lblMessage.Font, maxTextWidth);

                int reqWidth = Math.Max(420, (int)size.Width + 120);
                this.Width = reqWidth;

                // Re-calculate text height based on actual target width
                SizeF adjustedSize = g.MeasureString(message, lblMessage.Font, reqWidth - 120);
                int textHeight = (int)adjustedSize.Height;
                
                // Wrapped text height plus the button panel plus 200, at least 200: text 40 high
                // with the 60-pixel panel gives 300.
                int reqHeight = Math.Max(200, textHeight + bottomPanel.Height + 200);
                this.Height = reqHeight;
            }

            // Anchored top-left so the explicit positions set below are not shifted by later
            // resizing.
            btnOk.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            btnNo.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            btnYes.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            
            Application.DoEvents();
            
            int panelW = bottomPanel.Width - 15;
            btnOk.Location = new Point(panelW - btnOk.Width, 15);
            btnNo.Location = new Point(panelW - btnNo.Width, 15);
            // OK and No share the right-hand slot 15 pixels from the panel edge; Yes sits 10
            // pixels left of No.
            btnYes.Location = new Point(btnNo.Left - btnYes.Width - 10, 15);
        }

        private void InitializeComponent()
        {
            this.lblMessage = new System.Windows.Forms.Label();
            this.bottomPanel = new Panel();
            this.btnNo = new ModernButton();
            this.btnYes = new ModernButton();
            this.btnOk = new ModernButton();
            this.bottomPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblMessage
            // 
            this.lblMessage.Dock = DockStyle.Fill;
            this.lblMessage.Font = new Font("Segoe UI", 10F);
            this.lblMessage.ForeColor = Color.FromArgb(226, 232, 240);
            this.lblMessage.Location = new Point(0, 0);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new Size(360, 80);
            this.lblMessage.TabIndex = 0;
            this.lblMessage.Text = "Message goes here";
            this.lblMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.bottomPanel.BackColor = Color.FromArgb(10, 25, 45);
            this.bottomPanel.Controls.Add(this.btnNo);
            this.bottomPanel.Controls.Add(this.btnYes);
            this.bottomPanel.Controls.Add(this.btnOk);
            this.bottomPanel.Dock = DockStyle.Bottom;
            this.bottomPanel.Location = new Point(0, 100);
            this.bottomPanel.Name = "bottomPanel";
            this.bottomPanel.Size = new Size(400, 60);
            this.bottomPanel.TabIndex = 1;

            // 
            // btnNo
            // 
            this.btnNo.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnNo.IconText = "";
            this.btnNo.Location = new Point(300, 15);
            this.btnNo.Name = "btnNo";
            this.btnNo.Size = new Size(80, 30);
            this.btnNo.Style = ModernButton.ButtonStyle.Secondary;
            this.btnNo.TabIndex = 2;
            this.btnNo.Text = "No";
            this.btnNo.Click += new System.EventHandler(this.btnNo_Click);
            // 
            // btnYes
            // 
            this.btnYes.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnYes.IconText = "";
            this.btnYes.Location = new Point(210, 15);
            this.btnYes.Name = "btnYes";
            this.btnYes.Size = new Size(80, 30);
            this.btnYes.Style = ModernButton.ButtonStyle.Primary;
            this.btnYes.TabIndex = 1;
            this.btnYes.Text = "Yes";
            this.btnYes.Click += new System.EventHandler(this.btnYes_Click);
            // 
            // btnOk
            // 
            this.btnOk.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnOk.IconText = "";
            this.btnOk.Location = new Point(300, 15);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(80, 30);
            this.btnOk.Style = ModernButton.ButtonStyle.Primary;
            this.btnOk.TabIndex = 0;
            this.btnOk.Text = "OK";
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);

            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(400, 160);
            this.ContentPanel.Padding = new System.Windows.Forms.Padding(0);
            this.ContentPanel.BackColor = ThemeManager.Dark.Background;
            this.AddBodyControl(this.bottomPanel);

            // Main content panel to center text inside
            Panel contentPanel = new Panel { Dock = DockStyle.Fill, Padding = new System.Windows.Forms.Padding(20) };
            contentPanel.Controls.Add(this.lblMessage);
            this.AddBodyControl(contentPanel);
            
            // Ensure content fills available space appropriately
            contentPanel.BringToFront();

            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DarkMessageBoxForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Captain EPM";
            this.bottomPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void btnYes_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Yes;
            this.Close();
        }

        private void btnNo_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.No;
            this.Close();
        }

        /// <summary>
        /// Closing without a button, such as from the title bar, returns Cancel; the dialog is
        /// disposed before the result is returned.
        /// </summary>
        public static DialogResult Show(string message, string title = "Message", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        {
            using (DarkMessageBoxForm dialog = new DarkMessageBoxForm(message, title, buttons, icon))
            {
                return dialog.ShowDialog();
            }
        }
    }
}

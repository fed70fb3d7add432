/*
 * Collects a title, a description and an approver email for publishing a dashboard, without
 * validating them. The three public properties are set from the text boxes only when Publish is
 * clicked, just before the dialog closes with OK; after Cancel or any other close they stay null.
 */
using System.Drawing;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    public class PublishDialog : CaptainForm
    {
        private TextBox txtTitle;
        private TextBox txtDesc;
        private TextBox txtEmail;
        private ModernButton btnPublish;
        private ModernButton btnCancel;

        public string DashboardTitle { get; private set; }
        public string Description { get; private set; }
        public string OwnerEmail { get; private set; }

        public PublishDialog()
        {
            SetupUI();
        }

        /// <summary>
        /// Uses fixed pixel tops: each label sits 20px above its box, and all controls are added to
        /// the body only after every one has been built.
        /// </summary>
        private void SetupUI()
        {
            this.Text = "Publish to Dashboard";
            this.Size = new Size(440, 400);
            this.MaximizeBox = false;

            int left = 24; // 12 * 2 = 24px horizontal margin

            int width = 370;

            var lblTitle = new Label { 
                Text = "Dashboard Title:", 
                Top = 15, 
                Left = left, 
                Width = width,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = ThemeManager.Light.TextSecondary
            };
            
            txtTitle = new TextBox { 
                Top = 35, Left = left, Width = width,
                BackColor = ThemeManager.Light.InputBg, ForeColor = ThemeManager.Light.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle, Font = ThemeManager.BodyRegular
            };
            
            var lblDesc = new Label { 
                Text = "Description:", 
                Top = 75, Left = left, Width = width,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = ThemeManager.Light.TextSecondary
            };
            
            // The only multi-line field; its 60px height ends at 155, leaving 15px before the
            // email label at 170.
            txtDesc = new TextBox { 
                Top = 95, Left = left, Width = width, Height = 60, Multiline = true,
                BackColor = ThemeManager.Light.InputBg, ForeColor = ThemeManager.Light.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle, Font = ThemeManager.BodyRegular
            };
            
            var lblEmail = new Label { 
                Text = "Approver Email (Owner):", 
                Top = 170, Left = left, Width = width,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = ThemeManager.Light.TextSecondary
            };
            
            txtEmail = new TextBox { 
                Top = 190, Left = left, Width = width,
                BackColor = ThemeManager.Light.InputBg, ForeColor = ThemeManager.Light.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle, Font = ThemeManager.BodyRegular
            };

            // Buttons: lower and aligned right 
            btnPublish = new ModernButton { 
                Text = "Publish", 
                Top = 240, 
                Left = left + 180, 
                Width = 90, 
                Height = 38, 
                Style = ModernButton.ButtonStyle.LightPrimary
            };
            // Values are copied exactly as typed, without trimming, and only here; the caller
            // reads them after ShowDialog returns OK.
            btnPublish.Click += (s, e) => {
                DashboardTitle = txtTitle.Text;
                Description = txtDesc.Text;
                OwnerEmail = txtEmail.Text;
                this.DialogResult = DialogResult.OK;
                this.Close();
            };

            // Publish spans 204 to 294 and Cancel 304 to 394, so Cancel's right edge lines up with
            // the 370px fields, which also end at 24 + 370 = 394.
            btnCancel = new ModernButton { 
                Text = "Cancel", 
                Top = 240, 
                Left = left + 280, 
                Width = 90, 
                Height = 38, 
                Style = ModernButton.ButtonStyle.LightGhost
            };
            btnCancel.Click += (s, e) => {
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            };

            AddBodyControl(lblTitle); AddBodyControl(txtTitle);
            AddBodyControl(lblDesc); AddBodyControl(txtDesc);
            AddBodyControl(lblEmail); AddBodyControl(txtEmail);
            AddBodyControl(btnPublish); AddBodyControl(btnCancel);
        }
    }
}

/*
 * Runs license activation in one of two modes. When no license is present, it takes a key, sends
 * it to LicenseService, and reports the result. When a license is already present, the constructor
 * turns the form into a read-only details view. The Activate button holds the only live handler.
 * In details mode that handler is swapped for one that closes the form. After the form closes,
 * callers read IsSuccess to learn whether activation succeeded.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CaptainEPM.Licensing;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    public class LicenseForm : Captain_EPM_Addin.UI.Controls.CaptainForm
    {
        private readonly ILicenseService _licenseService;

        private System.ComponentModel.IContainer components;
        private Label lblTitle;
        private TextBox txtLicenseKey;
        private Button btnActivate;
        private Button btnChangeLicense;
        private Label lblStatus;

        /// <summary>
        /// Becomes true only in the success branch of btnActivate_Click, just before the form
        /// closes, so callers can check it after ShowDialog returns.
        /// </summary>
        public bool IsSuccess { get; private set; } = false;

        public LicenseForm()
        {
            // This must run before the licensed check, because the details branch changes labels
            // and buttons that InitializeComponent creates.
            InitializeComponent();
            _licenseService = new LicenseService();
            
            // If already licensed, switch to Info Mode
            if (_licenseService.IsLicensed)
            {
                this.Text = "License Details";
                var info = new System.Collections.Generic.List<string>
                {
                    "Status: Active",
                    $"Plan: {_licenseService.Features}"
                };

                // The tenant line is left out when the service reports a null or empty tenant
                // name.
                if (!string.IsNullOrEmpty(_licenseService.TenantName))
                    info.Add($"Tenant: {_licenseService.TenantName}");

                // The user line is added only when the session reports a logged-in user.
                if (Core.CaptainSession.IsLoggedIn)
                {
                    info.Add($"User: {Core.CaptainSession.DisplayName}");
                }

                info.Add($"Expires: {_licenseService.ExpirationDate:yyyy-MM-dd}");

                // The lines are joined with newlines into one AutoSize label, so it grows to fit
                // three to five lines.
                lblStatus.Text = string.Join("\n", info);
                lblStatus.ForeColor = ThemeManager.SuccessColor;
                
                // Hide Input
                lblTitle.Visible = false;
                txtLicenseKey.Visible = false;
                if (btnChangeLicense != null) btnChangeLicense.Visible = false;
                
                // Adjust Layout
                lblStatus.Location = new Point(34, 30);
                
                // Show Close Button
                btnActivate.Text = "Close";
                // The button moves down from its designer position of 110 to 140, leaving room
                // below the multi-line status that now starts at the top.
                btnActivate.Location = new Point(34, 140);
                // The designer-wired activation handler is removed, so a click in details mode
                // only closes the form and sends no key.
                btnActivate.Click -= btnActivate_Click;
                btnActivate.Click += (s, e) => this.Close();
            }
        }
        
        private void btnChangeLicense_Click(object sender, EventArgs e)
        {
            txtLicenseKey.ReadOnly = false;
            txtLicenseKey.Text = "";
            txtLicenseKey.Focus();
            lblStatus.Text = "Enter your new License Key";
            lblStatus.ForeColor = ThemeManager.Dark.TextPrimary;
            
            // Switch back to Activate Mode
            btnActivate.Click -= (s,e) => this.Close();
            btnActivate.Click += btnActivate_Click;
            btnActivate.Text = "Activate";
            
            if (btnChangeLicense != null) btnChangeLicense.Visible = false;
        }

        /// <summary>
        /// Async void is used because this is an event handler; all failures are caught inside, so
        /// nothing escapes to the message loop.
        /// </summary>
        private async void btnActivate_Click(object sender, EventArgs e)
        {
            string key = txtLicenseKey.Text.Trim();
            // A blank or whitespace-only key is ignored with no message, and the button stays
            // enabled.
            if (string.IsNullOrEmpty(key)) return;

            // The button is disabled during the await so that repeated clicks cannot start
            // overlapping activation requests.
            btnActivate.Enabled = false;
            lblStatus.ForeColor = ThemeManager.Dark.TextSecondary;
            lblStatus.Text = "Connecting to server...";

            try
            {
                var result = await _licenseService.ActivateLicenseWithDetailsAsync(key);
                // The service returns a pair: Item1 tells whether activation succeeded, and Item2
                // holds the server's message, which is shown only on failure.
                bool success = result.Item1;
                string message = result.Item2;

                if (success)
                {
                    IsSuccess = true;
                    MessageBox.Show("Activation Successful! Please restart Excel.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    this.Close();
                }
                else
                {
                    lblStatus.ForeColor = ThemeManager.DangerColor;
                    lblStatus.Text = message;
                    // After a failed attempt or an exception, the button is re-enabled so the user
                    // can correct the key and try again.
                    btnActivate.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                lblStatus.ForeColor = ThemeManager.DangerColor;
                lblStatus.Text = "Error: " + ex.Message;
                btnActivate.Enabled = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The layout is suspended while the five controls are configured and added, then resumed
        /// once at the end. The Change License button starts hidden.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTitle = new Label();
            this.txtLicenseKey = new TextBox();
            this.btnActivate = new Button();
            this.btnChangeLicense = new Button();
            this.lblStatus = new Label();
            this.SuspendLayout();

            // lblTitle
            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblTitle.ForeColor = Color.White;
            this.lblTitle.Location = new Point(30, 30);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(200, 21);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "Enter your License Key";

            // txtLicenseKey
            this.txtLicenseKey.BackColor = Color.FromArgb(15, 23, 42);
            this.txtLicenseKey.ForeColor = Color.White;
            this.txtLicenseKey.Font = new Font("Segoe UI", 10F);
            this.txtLicenseKey.BorderStyle = BorderStyle.FixedSingle;
            this.txtLicenseKey.Location = new Point(34, 70);
            this.txtLicenseKey.Name = "txtLicenseKey";
            this.txtLicenseKey.Size = new Size(300, 25);
            this.txtLicenseKey.TabIndex = 1;

            // btnActivate
            this.btnActivate.BackColor = Color.FromArgb(94, 234, 212);
            this.btnActivate.FlatStyle = FlatStyle.Flat;
            this.btnActivate.ForeColor = Color.FromArgb(10, 24, 61);
            this.btnActivate.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            this.btnActivate.Location = new Point(34, 110);
            this.btnActivate.Name = "btnActivate";
            this.btnActivate.Size = new Size(100, 35);
            this.btnActivate.TabIndex = 2;
            this.btnActivate.Text = "Activate";
            this.btnActivate.UseVisualStyleBackColor = false;
            this.btnActivate.FlatAppearance.BorderSize = 0;
            this.btnActivate.Cursor = Cursors.Hand;
            this.btnActivate.Click += new EventHandler(this.btnActivate_Click);

            // btnChangeLicense
            this.btnChangeLicense.BackColor = Color.Transparent;
            this.btnChangeLicense.FlatStyle = FlatStyle.Flat;
            this.btnChangeLicense.ForeColor = Color.FromArgb(94, 234, 212);
            this.btnChangeLicense.Font = new Font("Segoe UI", 9F);
            this.btnChangeLicense.Location = new Point(140, 110);
            this.btnChangeLicense.Name = "btnChangeLicense";
            this.btnChangeLicense.Size = new Size(120, 35);
            this.btnChangeLicense.TabIndex = 4;
            this.btnChangeLicense.Text = "Change License";
            this.btnChangeLicense.UseVisualStyleBackColor = false;
            this.btnChangeLicense.Visible = false;
            this.btnChangeLicense.FlatAppearance.BorderColor = Color.FromArgb(94, 234, 212);
            this.btnChangeLicense.Cursor = Cursors.Hand;

            // lblStatus
            this.lblStatus.AutoSize = true;
            this.lblStatus.ForeColor = Color.FromArgb(148, 163, 184);
            this.lblStatus.Location = new Point(34, 160);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(0, 13);
            this.lblStatus.TabIndex = 3;

            // LicenseForm
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(384, 280);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.btnChangeLicense);
            this.Controls.Add(this.btnActivate);
            this.Controls.Add(this.txtLicenseKey);
            this.Controls.Add(this.lblTitle);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LicenseForm";
            this.Text = "Captain EPM Activation";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

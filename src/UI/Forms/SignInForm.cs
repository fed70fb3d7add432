using System;
using System.Drawing;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    /// <summary>
    /// Signs in to the Captain account. An account that must change its password gets the new
    /// password field first, and the session starts only after the change. The Ribbon's tenant
    /// follows the signed-in tenant.
    /// </summary>
    public class SignInForm : CaptainForm
    {
        private TextBox txtEmail;
        private TextBox txtPassword;
        private TextBox txtNewPassword;
        private Label lblNewPassword;
        private Button btnSignIn;
        private Button btnForgot;
        private Label lblStatus;

        private LoginResponseDto _pendingUser;

        public SignInForm()
        {
            InitializeComponent();
            txtEmail.Text = CaptainSession.Email ?? "";
        }

        private async void btnSignIn_Click(object sender, EventArgs e)
        {
            string email = txtEmail.Text.Trim();
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(txtPassword.Text)) return;

            btnSignIn.Enabled = false;
            lblStatus.ForeColor = ThemeManager.Dark.TextSecondary;
            lblStatus.Text = "Signing in...";

            try
            {
                var client = new LicensingClient(null);
                if (_pendingUser == null)
                {
                    var result = await client.LoginAsync(email, txtPassword.Text);
                    if (!result.Success || result.User == null)
                    {
                        lblStatus.ForeColor = ThemeManager.DangerColor;
                        lblStatus.Text = result.ErrorMessage ?? "Sign-in failed.";
                        return;
                    }
                    if (result.User.RequirePasswordChange)
                    {
                        _pendingUser = result.User;
                        lblNewPassword.Visible = txtNewPassword.Visible = true;
                        btnSignIn.Text = "Change";
                        lblStatus.ForeColor = ThemeManager.WarningColor;
                        lblStatus.Text = "Your password must be changed. Enter a new password.";
                        return;
                    }
                    Complete(result.User);
                }
                else
                {
                    if (string.IsNullOrEmpty(txtNewPassword.Text)) return;
                    // The session is not started yet, so the key comes from the login answer.
                    await client.UpdatePasswordAsync(email, txtPassword.Text, txtNewPassword.Text, _pendingUser.LicenseKey);
                    Complete(_pendingUser);
                }
            }
            catch (Exception ex)
            {
                lblStatus.ForeColor = ThemeManager.DangerColor;
                lblStatus.Text = "Error: " + ex.Message;
            }
            finally
            {
                btnSignIn.Enabled = true;
            }
        }

        private void Complete(LoginResponseDto user)
        {
            CaptainSession.Login(user);
            Ribbon.CurrentTenantId = CaptainSession.TenantId;
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private async void btnForgot_Click(object sender, EventArgs e)
        {
            string email = txtEmail.Text.Trim();
            if (string.IsNullOrEmpty(email))
            {
                lblStatus.ForeColor = ThemeManager.DangerColor;
                lblStatus.Text = "Enter your email first.";
                return;
            }
            try
            {
                lblStatus.ForeColor = ThemeManager.Dark.TextSecondary;
                lblStatus.Text = await new LicensingClient(null).ForgotPasswordAsync(email);
            }
            catch (Exception ex)
            {
                lblStatus.ForeColor = ThemeManager.DangerColor;
                lblStatus.Text = "Error: " + ex.Message;
            }
        }

        private Label AddLabel(string text, int top)
        {
            var label = new Label { Text = text, AutoSize = true, ForeColor = Color.White, Font = new Font("Segoe UI", 9F), Location = new Point(30, top) };
            this.Controls.Add(label);
            return label;
        }

        private TextBox AddTextBox(string name, int top)
        {
            var box = new TextBox
            {
                Name = name,
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10F),
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(150, top),
                Size = new Size(260, 25)
            };
            this.Controls.Add(box);
            return box;
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            AddLabel("Email", 33);
            txtEmail = AddTextBox("txtEmail", 30);
            AddLabel("Password", 68);
            txtPassword = AddTextBox("txtPassword", 65);
            txtPassword.UseSystemPasswordChar = true;
            lblNewPassword = AddLabel("New password", 103);
            txtNewPassword = AddTextBox("txtNewPassword", 100);
            txtNewPassword.UseSystemPasswordChar = true;
            lblNewPassword.Visible = txtNewPassword.Visible = false;

            btnSignIn = new Button
            {
                Name = "btnSignIn",
                Text = "Sign In",
                BackColor = Color.FromArgb(94, 234, 212),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(10, 24, 61),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Location = new Point(150, 140),
                Size = new Size(100, 35),
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand
            };
            btnSignIn.FlatAppearance.BorderSize = 0;
            btnSignIn.Click += btnSignIn_Click;
            this.Controls.Add(btnSignIn);

            btnForgot = new Button
            {
                Name = "btnForgot",
                Text = "Forgot password",
                BackColor = Color.Transparent,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(94, 234, 212),
                Font = new Font("Segoe UI", 9F),
                Location = new Point(260, 140),
                Size = new Size(150, 35),
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand
            };
            btnForgot.FlatAppearance.BorderColor = Color.FromArgb(94, 234, 212);
            btnForgot.Click += btnForgot_Click;
            this.Controls.Add(btnForgot);

            lblStatus = new Label { Name = "lblStatus", AutoSize = true, ForeColor = Color.FromArgb(148, 163, 184), Location = new Point(30, 190), MaximumSize = new Size(400, 0) };
            this.Controls.Add(lblStatus);

            this.ClientSize = new Size(450, 300);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SignInForm";
            this.Text = "Sign in to Captain EPM";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

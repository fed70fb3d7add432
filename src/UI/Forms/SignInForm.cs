/*
 * Runs the sign-in dialog. A click on the sign-in button calls LicensingClient.LoginAsync and, on
 * success, starts CaptainSession, points the Ribbon at the session's tenant and closes the form
 * with DialogResult.OK. When the login answer asks for a password change, the answer is kept in
 * _pendingUser, and the same button then sends the new password before the session starts. The
 * forgot-password button sends the typed email to ForgotPasswordAsync and shows its reply.
 * Failures from either call appear in the status label and are not rethrown.
 */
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

        /// <summary>
        /// Null until a login answer demands a password change. While it is set, the next sign-in
        /// click takes the change branch and skips the login call.
        /// </summary>
        private LoginResponseDto _pendingUser;

        public SignInForm()
        {
            InitializeComponent();
            txtEmail.Text = CaptainSession.Email ?? "";
        }

        private async void btnSignIn_Click(object sender, EventArgs e)
        {
            string email = txtEmail.Text.Trim();
            // An empty email or password returns with no status message and leaves the button
            // enabled.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(txtPassword.Text)) return;

            // The button is disabled to block a second click while the call is awaited. The
            // finally block enables it again on every exit, including the early returns.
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
                    // The password field still holds the current password, which is sent together
                    // with the new one.
                    if (string.IsNullOrEmpty(txtNewPassword.Text)) return;
                    // The session is not started yet, so the key comes from the login answer.
                    await client.UpdatePasswordAsync(email, txtPassword.Text, txtNewPassword.Text, _pendingUser.LicenseKey);
                    // If the change throws, the catch shows the error and _pendingUser stays set,
                    // so the next click tries the change again.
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
            // CaptainSession.Login runs first, so the TenantId copied here belongs to the user who
            // just signed in.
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
                // The status label shows whatever text the call returns, even on failure, as long
                // as it does not throw.
                lblStatus.Text = await new LicensingClient(null).ForgotPasswordAsync(email);
            }
            catch (Exception ex)
            {
                lblStatus.ForeColor = ThemeManager.DangerColor;
                lblStatus.Text = "Error: " + ex.Message;
            }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            DialogLayout.AddLabel(this, "Email", 33);
            txtEmail = DialogLayout.AddTextBox(this, "txtEmail", 150, 30, 260);
            DialogLayout.AddLabel(this, "Password", 68);
            txtPassword = DialogLayout.AddTextBox(this, "txtPassword", 150, 65, 260);
            txtPassword.UseSystemPasswordChar = true;
            lblNewPassword = DialogLayout.AddLabel(this, "New password", 103);
            txtNewPassword = DialogLayout.AddTextBox(this, "txtNewPassword", 150, 100, 260);
            txtNewPassword.UseSystemPasswordChar = true;
            lblNewPassword.Visible = txtNewPassword.Visible = false;

            btnSignIn = DialogLayout.AddButton(this, "btnSignIn", "Sign In", 150, 140, btnSignIn_Click);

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

            lblStatus = DialogLayout.AddStatus(this, 190, 400);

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

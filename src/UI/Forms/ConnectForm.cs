/*
 * Connecting takes two steps. Connect builds an EpmClient, either from the typed user and password
 * or from OAuth tokens, then lists that environment's applications. OK is enabled only when that
 * list is non-empty. The client is held in a field between the two clicks, so OK hands the Ribbon
 * whichever client the last Connect produced. A checkbox switches which credential fields can be
 * edited, and progress and errors go to a status label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    /// <summary>
    /// Connects to an EPM environment with a user and password (Basic) or an OAuth device code,
    /// then lets the user pick the application. OK makes the session and application the
    /// Ribbon's current ones.
    /// </summary>
    public class ConnectForm : CaptainForm
    {
        private TextBox txtUrl;
        private TextBox txtUser;
        private TextBox txtPassword;
        private CheckBox chkOAuth;
        private TextBox txtIdcsUrl;
        private TextBox txtClientId;
        private Button btnConnect;
        private ComboBox cmbApplication;
        private Button btnOk;
        private Label lblStatus;

        private EpmClient _client;

        public ConnectForm()
        {
            InitializeComponent();
            chkOAuth.CheckedChanged += (s, e) => UpdateMode();
            // Called once directly, because CheckedChanged does not fire for the initial unchecked
            // state.
            UpdateMode();
        }

        private void UpdateMode()
        {
            txtUser.Enabled = txtPassword.Enabled = !chkOAuth.Checked;
            txtIdcsUrl.Enabled = txtClientId.Enabled = chkOAuth.Checked;
        }

        private async void btnConnect_Click(object sender, EventArgs e)
        {
            string url = txtUrl.Text.Trim();
            if (string.IsNullOrEmpty(url)) return;

            btnConnect.Enabled = false;
            // OK is disabled and the list cleared before each attempt, so a failed retry cannot
            // confirm an application from an earlier connection.
            btnOk.Enabled = false;
            cmbApplication.Items.Clear();
            lblStatus.ForeColor = ThemeManager.Dark.TextSecondary;
            lblStatus.Text = "Connecting...";

            try
            {
                _client = chkOAuth.Checked ? await ConnectOAuthAsync(url) : new EpmClient(url, txtUser.Text.Trim(), txtPassword.Text);
                // A null client means the OAuth path has already written its reason to the status
                // label. The finally block still re-enables Connect.
                if (_client == null) return;

                var apps = await _client.GetApplicationsAsync();
                // An empty list is reported as a URL or credential problem, and OK stays disabled.
                if (apps.Count == 0)
                {
                    lblStatus.ForeColor = ThemeManager.DangerColor;
                    lblStatus.Text = "No applications found. Check the URL and credentials.";
                    return;
                }

                foreach (var app in apps) cmbApplication.Items.Add(app);
                // Preselects the Ribbon's current application when this server lists it, otherwise
                // the first one. A null current name is looked up as an empty string.
                int current = apps.IndexOf(Ribbon.CurrentAppName ?? "");
                cmbApplication.SelectedIndex = current >= 0 ? current : 0;
                btnOk.Enabled = true;
                lblStatus.ForeColor = ThemeManager.SuccessColor;
                lblStatus.Text = $"Connected as {_client.Username}. Choose the application.";
            }
            catch (Exception ex)
            {
                lblStatus.ForeColor = ThemeManager.DangerColor;
                lblStatus.Text = "Error: " + ex.Message;
            }
            finally
            {
                btnConnect.Enabled = true;
            }
        }

        /// <summary>
        /// Reuses saved tokens when they still refresh; otherwise runs the device-code flow, showing
        /// the code to enter at the verification page until the sign-in is approved.
        /// </summary>
        private async System.Threading.Tasks.Task<EpmClient> ConnectOAuthAsync(string url)
        {
            // A blank IDCS field is filled by detection from the EPM URL. The detected value stays
            // in the box for later attempts.
            if (string.IsNullOrWhiteSpace(txtIdcsUrl.Text))
                txtIdcsUrl.Text = await OAuthTokenManager.DetectIdcsUrlAsync(url) ?? "";
            if (string.IsNullOrWhiteSpace(txtIdcsUrl.Text) || string.IsNullOrWhiteSpace(txtClientId.Text))
            {
                lblStatus.ForeColor = ThemeManager.DangerColor;
                lblStatus.Text = "Enter the IDCS URL and the client id.";
                return null;
            }

            var tokens = new OAuthTokenManager(txtIdcsUrl.Text.Trim(), txtClientId.Text.Trim());
            // Because of the short-circuit, EnsureValidTokenAsync runs only when saved tokens were
            // loaded. If either step fails, a fresh device-code sign-in follows.
            if (!(tokens.LoadSavedTokens() && await tokens.EnsureValidTokenAsync() != null))
            {
                var code = await tokens.RequestDeviceCodeAsync();
                lblStatus.Text = $"Open {code.VerificationUri} and enter the code {code.UserCode}";
                // Polls with the interval and lifetime the device-code response gave. A false
                // result ends this attempt with no client.
                if (!await tokens.PollForTokenAsync(code.DeviceCode, code.Interval, code.ExpiresIn))
                {
                    lblStatus.ForeColor = ThemeManager.DangerColor;
                    lblStatus.Text = "The sign-in was not approved.";
                    return null;
                }
            }
            return EpmClient.CreateWithOAuth(url, tokens, tokens.ExtractUsername());
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // Ignored unless Connect produced a client and an application is selected.
            if (_client == null || cmbApplication.SelectedItem == null) return;
            // The session and the application are replaced together on the Ribbon's static state,
            // discarding any previous connection.
            Ribbon.CurrentSession = _client;
            Ribbon.CurrentAppName = cmbApplication.SelectedItem.ToString();
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            DialogLayout.AddLabel(this, "EPM URL", 33);
            txtUrl = DialogLayout.AddTextBox(this, "txtUrl", 140, 30, 300);
            DialogLayout.AddLabel(this, "User", 68);
            txtUser = DialogLayout.AddTextBox(this, "txtUser", 140, 65, 300);
            DialogLayout.AddLabel(this, "Password", 103);
            txtPassword = DialogLayout.AddTextBox(this, "txtPassword", 140, 100, 300);
            txtPassword.UseSystemPasswordChar = true;

            chkOAuth = new CheckBox { Name = "chkOAuth", Text = "Sign in with an OAuth device code", AutoSize = true, ForeColor = Color.White, Location = new Point(140, 135) };
            this.Controls.Add(chkOAuth);
            DialogLayout.AddLabel(this, "IDCS URL", 168);
            txtIdcsUrl = DialogLayout.AddTextBox(this, "txtIdcsUrl", 140, 165, 300);
            DialogLayout.AddLabel(this, "Client ID", 203);
            txtClientId = DialogLayout.AddTextBox(this, "txtClientId", 140, 200, 300);

            btnConnect = DialogLayout.AddButton(this, "btnConnect", "Connect", 140, 240, btnConnect_Click);

            DialogLayout.AddLabel(this, "Application", 293);
            cmbApplication = DialogLayout.AddComboBox(this, "cmbApplication", ComboBoxStyle.DropDownList, 140, 290, 300);

            btnOk = DialogLayout.AddButton(this, "btnOk", "OK", 140, 330, btnOk_Click);
            btnOk.Enabled = false;

            lblStatus = DialogLayout.AddStatus(this, 380, 420);

            this.ClientSize = new Size(480, 460);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConnectForm";
            this.Text = "Connect to EPM";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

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
            btnOk.Enabled = false;
            cmbApplication.Items.Clear();
            lblStatus.ForeColor = ThemeManager.Dark.TextSecondary;
            lblStatus.Text = "Connecting...";

            try
            {
                _client = chkOAuth.Checked ? await ConnectOAuthAsync(url) : new EpmClient(url, txtUser.Text.Trim(), txtPassword.Text);
                if (_client == null) return;

                var apps = await _client.GetApplicationsAsync();
                if (apps.Count == 0)
                {
                    lblStatus.ForeColor = ThemeManager.DangerColor;
                    lblStatus.Text = "No applications found. Check the URL and credentials.";
                    return;
                }

                foreach (var app in apps) cmbApplication.Items.Add(app);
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
            if (string.IsNullOrWhiteSpace(txtIdcsUrl.Text))
                txtIdcsUrl.Text = await OAuthTokenManager.DetectIdcsUrlAsync(url) ?? "";
            if (string.IsNullOrWhiteSpace(txtIdcsUrl.Text) || string.IsNullOrWhiteSpace(txtClientId.Text))
            {
                lblStatus.ForeColor = ThemeManager.DangerColor;
                lblStatus.Text = "Enter the IDCS URL and the client id.";
                return null;
            }

            var tokens = new OAuthTokenManager(txtIdcsUrl.Text.Trim(), txtClientId.Text.Trim());
            if (!(tokens.LoadSavedTokens() && await tokens.EnsureValidTokenAsync() != null))
            {
                var code = await tokens.RequestDeviceCodeAsync();
                lblStatus.Text = $"Open {code.VerificationUri} and enter the code {code.UserCode}";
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
            if (_client == null || cmbApplication.SelectedItem == null) return;
            Ribbon.CurrentSession = _client;
            Ribbon.CurrentAppName = cmbApplication.SelectedItem.ToString();
            this.DialogResult = DialogResult.OK;
            this.Close();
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
                Location = new Point(140, top),
                Size = new Size(300, 25)
            };
            this.Controls.Add(box);
            return box;
        }

        private Button AddButton(string name, string text, int left, int top, EventHandler click)
        {
            var button = new Button
            {
                Name = name,
                Text = text,
                BackColor = Color.FromArgb(94, 234, 212),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(10, 24, 61),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Location = new Point(left, top),
                Size = new Size(100, 35),
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 0;
            button.Click += click;
            this.Controls.Add(button);
            return button;
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            AddLabel("EPM URL", 33);
            txtUrl = AddTextBox("txtUrl", 30);
            AddLabel("User", 68);
            txtUser = AddTextBox("txtUser", 65);
            AddLabel("Password", 103);
            txtPassword = AddTextBox("txtPassword", 100);
            txtPassword.UseSystemPasswordChar = true;

            chkOAuth = new CheckBox { Name = "chkOAuth", Text = "Sign in with an OAuth device code", AutoSize = true, ForeColor = Color.White, Location = new Point(140, 135) };
            this.Controls.Add(chkOAuth);
            AddLabel("IDCS URL", 168);
            txtIdcsUrl = AddTextBox("txtIdcsUrl", 165);
            AddLabel("Client ID", 203);
            txtClientId = AddTextBox("txtClientId", 200);

            btnConnect = AddButton("btnConnect", "Connect", 140, 240, btnConnect_Click);

            AddLabel("Application", 293);
            cmbApplication = new ComboBox
            {
                Name = "cmbApplication",
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10F),
                Location = new Point(140, 290),
                Size = new Size(300, 25)
            };
            this.Controls.Add(cmbApplication);

            btnOk = AddButton("btnOk", "OK", 140, 330, btnOk_Click);
            btnOk.Enabled = false;

            lblStatus = new Label { Name = "lblStatus", AutoSize = true, ForeColor = Color.FromArgb(148, 163, 184), Location = new Point(30, 380), MaximumSize = new Size(420, 0) };
            this.Controls.Add(lblStatus);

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

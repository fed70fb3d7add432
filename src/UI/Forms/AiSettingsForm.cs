using System;
using System.Drawing;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.Properties;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    /// <summary>
    /// Chooses the AI provider and model the agents use and stores the provider's API key with
    /// SecurityHelper. An empty key field keeps the key already stored.
    /// </summary>
    public class AiSettingsForm : CaptainForm
    {
        private ComboBox cmbProvider;
        private ComboBox cmbModel;
        private TextBox txtApiKey;
        private Button btnSave;
        private Label lblStatus;

        public AiSettingsForm()
        {
            InitializeComponent();
            Settings.Default.Reload();
            string provider = string.IsNullOrEmpty(Settings.Default.AiProvider) ? "Claude" : Settings.Default.AiProvider;
            cmbProvider.SelectedItem = provider;
            cmbModel.Text = Settings.Default.AiModel ?? "";
            cmbProvider.SelectedIndexChanged += async (s, e) => await LoadModelsAsync(null);
            this.Load += async (s, e) => await LoadModelsAsync(cmbModel.Text);
        }

        private async System.Threading.Tasks.Task LoadModelsAsync(string keep)
        {
            try
            {
                var models = await new LlmClient().GetAvailableModelsAsync(cmbProvider.Text);
                cmbModel.Items.Clear();
                foreach (var m in models) cmbModel.Items.Add(m);
                cmbModel.Text = !string.IsNullOrEmpty(keep) ? keep : (models.Count > 0 ? models[0] : "");
            }
            catch (Exception ex)
            {
                lblStatus.ForeColor = ThemeManager.DangerColor;
                lblStatus.Text = "Could not list models: " + ex.Message;
            }
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            string provider = cmbProvider.Text;
            string model = cmbModel.Text.Trim();
            if (string.IsNullOrEmpty(model))
            {
                lblStatus.ForeColor = ThemeManager.DangerColor;
                lblStatus.Text = "Choose a model.";
                return;
            }
            try
            {
                if (!string.IsNullOrEmpty(txtApiKey.Text.Trim()))
                    SecurityHelper.SaveApiKey(provider, txtApiKey.Text.Trim());
                Settings.Default.AiProvider = provider;
                Settings.Default.AiModel = model;
                Settings.Default.Save();
                this.DialogResult = DialogResult.OK;
                this.Close();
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

        private void InitializeComponent()
        {
            this.SuspendLayout();

            AddLabel("Provider", 33);
            cmbProvider = new ComboBox
            {
                Name = "cmbProvider",
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10F),
                Location = new Point(130, 30),
                Size = new Size(280, 25)
            };
            // The providers SecurityHelper keeps a key for.
            cmbProvider.Items.AddRange(new object[] { "Claude", "OpenAI", "Gemini" });
            this.Controls.Add(cmbProvider);

            AddLabel("Model", 68);
            cmbModel = new ComboBox
            {
                Name = "cmbModel",
                DropDownStyle = ComboBoxStyle.DropDown,
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10F),
                Location = new Point(130, 65),
                Size = new Size(280, 25)
            };
            this.Controls.Add(cmbModel);

            AddLabel("API key", 103);
            txtApiKey = new TextBox
            {
                Name = "txtApiKey",
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10F),
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(130, 100),
                Size = new Size(280, 25),
                UseSystemPasswordChar = true
            };
            this.Controls.Add(txtApiKey);

            btnSave = new Button
            {
                Name = "btnSave",
                Text = "Save",
                BackColor = Color.FromArgb(94, 234, 212),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(10, 24, 61),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Location = new Point(130, 140),
                Size = new Size(100, 35),
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand
            };
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Click += btnSave_Click;
            this.Controls.Add(btnSave);

            lblStatus = new Label { Name = "lblStatus", AutoSize = true, ForeColor = Color.FromArgb(148, 163, 184), Location = new Point(30, 190), MaximumSize = new Size(400, 0) };
            this.Controls.Add(lblStatus);

            this.ClientSize = new Size(450, 280);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AiSettingsForm";
            this.Text = "AI Settings";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

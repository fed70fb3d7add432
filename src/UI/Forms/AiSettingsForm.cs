/*
 * Lets the user choose an AI provider and model and store a key for that provider. The provider
 * and model are kept in Settings.Default, and the key goes through SecurityHelper. The constructor
 * restores the saved choice. LlmClient then fills the model list on Load, keeping the saved model,
 * and again on every provider change, where the first model listed replaces the text. Save
 * requires a model before it writes anything and closes with OK.
 */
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
            // Reload re-reads the persisted settings, so the fields show what was last saved
            // rather than an older in-memory copy.
            Settings.Default.Reload();
            string provider = string.IsNullOrEmpty(Settings.Default.AiProvider) ? "Claude" : Settings.Default.AiProvider;
            cmbProvider.SelectedItem = provider;
            cmbModel.Text = Settings.Default.AiModel ?? "";
            // This handler is subscribed after the saved provider is selected, so restoring it
            // does not trigger a fetch that passes null and overwrites the saved model.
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
                // A non-empty keep wins even when the new list lacks it. With no keep and an empty
                // list the text becomes empty, which Save then rejects.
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
                // The key is saved before the settings, so if SecurityHelper throws, provider and
                // model stay unchanged and the dialog stays open.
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

        private void InitializeComponent()
        {
            this.SuspendLayout();

            DialogLayout.AddLabel(this, "Provider", 33);
            cmbProvider = DialogLayout.AddComboBox(this, "cmbProvider", ComboBoxStyle.DropDownList, 130, 30, 280);
            // The providers SecurityHelper keeps a key for.
            cmbProvider.Items.AddRange(new object[] { "Claude", "OpenAI", "Gemini" });

            DialogLayout.AddLabel(this, "Model", 68);
            cmbModel = DialogLayout.AddComboBox(this, "cmbModel", ComboBoxStyle.DropDown, 130, 65, 280);

            DialogLayout.AddLabel(this, "API key", 103);
            txtApiKey = DialogLayout.AddTextBox(this, "txtApiKey", 130, 100, 280);
            txtApiKey.UseSystemPasswordChar = true;

            btnSave = DialogLayout.AddButton(this, "btnSave", "Save", 130, 140, btnSave_Click);

            lblStatus = DialogLayout.AddStatus(this, 190, 400);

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

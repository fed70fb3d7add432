/*
 * Collects a data set's name, type, comment and public flag in a small dialog. The values are
 * copied to the read-only properties only when Save passes validation, and the DialogResult, OK or
 * Cancel, tells the caller whether to read them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    public class CreateDatasetForm : CaptainForm
    {
        private TextBox txtName;
        private ComboBox cmbType;
        private TextBox txtComment;
        private CheckBox chkPublic;
        private ModernButton btnOk;
        private ModernButton btnCancel;

        /// <summary>
        /// These stay null (or false) unless Save succeeds, so callers should check for
        /// DialogResult.OK first.
        /// </summary>
        public string DatasetName { get; private set; }
        public string DataType { get; private set; }
        public string Comment { get; private set; }
        public bool IsPublic { get; private set; }

        public CreateDatasetForm(string defaultName = "")
        {
            // SetupUI creates txtName, so it must run before the default name is assigned.
            SetupUI();
            txtName.Text = defaultName;
        }

        private void SetupUI()
        {
            this.Text = "Create Data Set";
            this.Size = new Size(400, 340);
            this.MaximizeBox = false;

            int lblX = 24;
            int ctrlX = 120;
            int ctrlW = 230;

            Label lblName = new Label { Text = "Name:", Top = 20, Left = lblX, Width = 90, Font = ThemeManager.BodyRegular, ForeColor = ThemeManager.Light.TextSecondary };
            txtName = new TextBox { Top = 18, Left = ctrlX, Width = ctrlW, BackColor = ThemeManager.Light.InputBg, ForeColor = ThemeManager.Light.TextPrimary, BorderStyle = BorderStyle.FixedSingle, Font = ThemeManager.BodyRegular };

            Label lblType = new Label { Text = "Data Type:", Top = 58, Left = lblX, Width = 90, Font = ThemeManager.BodyRegular, ForeColor = ThemeManager.Light.TextSecondary };
            // DropDown style lets the user type a type that is not in the list; DataType takes
            // whatever text is present, trimmed.
            cmbType = new ComboBox { Top = 56, Left = ctrlX, Width = ctrlW, DropDownStyle = ComboBoxStyle.DropDown, FlatStyle = FlatStyle.Flat, BackColor = ThemeManager.Light.InputBg, ForeColor = ThemeManager.Light.TextPrimary, Font = ThemeManager.BodyRegular };
            cmbType.Items.AddRange(new object[] { "Excel", "EPM", "Input", "Planning", "Consolidation", "Audit" });
            cmbType.SelectedIndex = 0;

            Label lblComment = new Label { Text = "Comment:", Top = 98, Left = lblX, Width = 90, Font = ThemeManager.BodyRegular, ForeColor = ThemeManager.Light.TextSecondary };
            txtComment = new TextBox { Top = 96, Left = ctrlX, Width = ctrlW, BackColor = ThemeManager.Light.InputBg, ForeColor = ThemeManager.Light.TextPrimary, BorderStyle = BorderStyle.FixedSingle, Font = ThemeManager.BodyRegular };

            chkPublic = new CheckBox { Text = "Make Public (Visible to all users)", Top = 135, Left = ctrlX, Width = ctrlW, AutoSize = true, ForeColor = ThemeManager.Light.TextSecondary, BackColor = System.Drawing.Color.Transparent };

            btnOk = new ModernButton { Text = "Save", Top = 180, Left = ctrlX + 50, Width = 85, Height = 36, Style = ModernButton.ButtonStyle.LightPrimary };
            btnOk.Click += (s, e) =>
            {
                // Whitespace-only names are rejected before trimming, and the length limits apply
                // to trimmed text: a 100-character name with surrounding spaces passes, while 101
                // characters fail.
                if (string.IsNullOrWhiteSpace(txtName.Text))
                {
                    MessageBox.Show("Please enter a name.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string trimmedName = txtName.Text.Trim();
                string trimmedComment = txtComment.Text.Trim();

                if (trimmedName.Length > 100)
                {
                    MessageBox.Show("Dataset name exceeds maximum limit of 100 characters.", "Validation Exception", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (trimmedComment.Length > 500)
                {
                    MessageBox.Show("Comment exceeds maximum limit of 500 characters.", "Validation Exception", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                DatasetName = trimmedName;
                // Can be an empty string if the user clears the type box, since only the name is
                // checked for content.
                DataType = cmbType.Text.Trim();
                Comment = trimmedComment;
                IsPublic = chkPublic.Checked;
                this.DialogResult = DialogResult.OK;
                this.Close();
            };

            btnCancel = new ModernButton { Text = "Cancel", Top = 180, Left = ctrlX + 145, Width = 85, Height = 36, Style = ModernButton.ButtonStyle.LightGhost };
            // Cancel closes without touching the properties, so they keep their defaults.
            btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };

            this.AddBodyControl(lblName);
            this.AddBodyControl(txtName);
            this.AddBodyControl(lblType);
            this.AddBodyControl(cmbType);
            this.AddBodyControl(lblComment);
            this.AddBodyControl(txtComment);
            this.AddBodyControl(chkPublic);
            this.AddBodyControl(btnOk);
            this.AddBodyControl(btnCancel);
        }
    }
}

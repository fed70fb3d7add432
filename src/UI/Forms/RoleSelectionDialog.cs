/*
 * Modal picker that offers Admin, User and Viewer in a non-editable combo with Viewer preselected,
 * and returns the choice through SelectedRole after OK or Cancel.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    public class RoleSelectionDialog : CaptainForm
    {
        private ComboBox cmbRoles;
        private Button btnOk;
        private Button btnCancel;
        private Label lblPrompt;

        /// <summary>
        /// Falls back to "Viewer" when nothing is selected, which matches the preselected default
        /// at index 2.
        /// </summary>
        public string SelectedRole => cmbRoles.SelectedItem?.ToString() ?? "Viewer";

        public RoleSelectionDialog(string prompt = "Select Role:")
        {
            InitializeComponent(prompt);
        }

        private void InitializeComponent(string prompt)
        {
            this.Text = "Select Role";
            this.Size = new Size(300, 180);
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            // Prompt
            lblPrompt = new Label();
            lblPrompt.Text = prompt;
            lblPrompt.Location = new Point(20, 20);
            lblPrompt.AutoSize = true;
            this.Controls.Add(lblPrompt);

            // Combo
            cmbRoles = new ComboBox();
            cmbRoles.Location = new Point(20, 50);
            cmbRoles.Size = new Size(240, 30);
            cmbRoles.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbRoles.Items.AddRange(new object[] { "Admin", "User", "Viewer" });
            cmbRoles.SelectedIndex = 2; // Default Viewer
            this.Controls.Add(cmbRoles);

            // Buttons
            btnOk = new Button();
            btnOk.Text = "OK";
            btnOk.DialogResult = DialogResult.OK;
            btnOk.Location = new Point(130, 100);
            this.Controls.Add(btnOk);
            this.AcceptButton = btnOk;

            btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(210, 100);
            this.Controls.Add(btnCancel);
            this.CancelButton = btnCancel;
            
            this.BackColor = Color.White;
            btnOk.BackColor = Color.FromArgb(10, 24, 61);
            btnOk.ForeColor = Color.White;
            btnOk.FlatStyle = FlatStyle.Flat;
            btnOk.FlatAppearance.BorderSize = 0;
        }
    }
}

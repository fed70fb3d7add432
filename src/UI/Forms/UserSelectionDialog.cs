/*
 * Modal picker that lists the given users' emails in a non-editable combo, preselecting the first
 * one, and exposes the chosen email through SelectedEmail.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    public class UserSelectionDialog : CaptainForm
    {
        private ComboBox cmbUsers;
        private Button btnOk;
        private Button btnCancel;
        private Label lblPrompt;

        /// <summary>
        /// Returns null when the list was empty, because then nothing was ever selected.
        /// </summary>
        public string SelectedEmail => cmbUsers.SelectedItem?.ToString();

        public UserSelectionDialog(List<UserDto> users, string prompt = "Select User:")
        {
            InitializeComponent(users, prompt);
        }

        /// <summary>
        /// A null or empty user list leaves the combo empty with no selection, while OK stays
        /// clickable.
        /// </summary>
        private void InitializeComponent(List<UserDto> users, string prompt)
        {
            this.Text = "Select User";
            this.Size = new Size(350, 180);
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
            cmbUsers = new ComboBox();
            cmbUsers.Location = new Point(20, 50);
            cmbUsers.Size = new Size(290, 30);
            cmbUsers.DropDownStyle = ComboBoxStyle.DropDownList;
            
            if (users != null)
            {
                foreach(var u in users)
                {
                    cmbUsers.Items.Add(u.Email);
                }
            }
            if (cmbUsers.Items.Count > 0) cmbUsers.SelectedIndex = 0;
            
            this.Controls.Add(cmbUsers);

            // Buttons
            btnOk = new Button();
            btnOk.Text = "OK";
            btnOk.DialogResult = DialogResult.OK;
            btnOk.Location = new Point(140, 100);
            this.Controls.Add(btnOk);
            this.AcceptButton = btnOk;

            btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(230, 100);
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

/*
 * Edits the owner and reviewer of a dataset in a modal dialog. The constructor lays out a
 * read-only name and status plus two editable combo boxes prefilled from the dataset, then starts
 * an asynchronous fill of their lists with user emails and group names. The dialog saves nothing
 * itself: Save closes with OK, and the caller reads OwnerEmail and Reviewer afterwards.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    public class DatasetPropertiesDialog : CaptainForm
    {
        private TextBox txtName;
        private ComboBox cmbOwner;
        private ComboBox cmbReviewer;
        private Label lblStatusValue;
        private ModernButton btnSave;
        private ModernButton btnCancel;

        // Public properties to read back after dialog closes
        public string OwnerEmail => cmbOwner.Text.Trim();
        /// <summary>
        /// Both return the combo box text trimmed: a typed address, a picked email, a name with the
        /// "[Group] " prefix, or an empty string when cleared.
        /// </summary>
        public string Reviewer => cmbReviewer.Text.Trim();

        /// <summary>
        /// Rows stack from contentTop, with each label at the row top and its input 25px below;
        /// rows with a hint under the input advance 15 or 20px further, giving tops 70, 130, 190
        /// and 265 for name, status, owner and reviewer.
        /// </summary>
        public DatasetPropertiesDialog(DashboardDto dataset)
        {
            this.Text = "Data Set Properties";
            this.Size = new System.Drawing.Size(600, 560);
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            int contentTop = 70;
            int leftMargin = 30;
            int controlWidth = 520;
            int rowSpacing = 60;

            // 1. Name
            AddLabel("Data Set Name", contentTop, leftMargin);
            txtName = AddTextBox(dataset.Title, contentTop + 25, controlWidth, leftMargin, true); // ReadOnly
            contentTop += rowSpacing;

            // 2. Status (Read Only)
            AddLabel("Current Status", contentTop, leftMargin);
            // A null status is shown as Draft.
            lblStatusValue = new Label { 
                Text = dataset.Status ?? "Draft", 
                Top = contentTop + 25, 
                Left = leftMargin, 
                AutoSize = true,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = ThemeManager.TextPrimary
            };
            AddBodyControl(lblStatusValue);
            contentTop += rowSpacing;

            // 3. Owner (Editable ComboBox)
            AddLabel("Owner (User or Group)", contentTop, leftMargin);
            cmbOwner = AddComboBox(dataset.Owner, contentTop + 25, controlWidth, leftMargin);
            var lblOwnerHint = new Label { 
                Text = "Leave empty to revert to Creator", 
                Top = contentTop + 55, 
                Left = leftMargin, 
                AutoSize = true, 
                Font = ThemeManager.BodySmall, 
                ForeColor = ThemeManager.TextMuted
            };
            AddBodyControl(lblOwnerHint);
            contentTop += rowSpacing + 15;

            // 4. Reviewer (Editable ComboBox)
            AddLabel("Reviewer (User or Group)", contentTop, leftMargin);
            cmbReviewer = AddComboBox(dataset.Reviewer, contentTop + 25, controlWidth, leftMargin);
            var lblReviewerHint = new Label { 
                Text = "Required for 'Submit' workflow", 
                Top = contentTop + 55, 
                Left = leftMargin, 
                AutoSize = true, 
                Font = ThemeManager.BodySmall, 
                ForeColor = ThemeManager.TextMuted
            };
            AddBodyControl(lblReviewerHint);
            contentTop += rowSpacing + 20;

            // Load Users Async
            LoadUsersAsync();

            // Actions
            btnSave = new ModernButton { 
                Text = "Save Changes", 
                Top = this.ClientSize.Height - 75, 
                Left = this.ClientSize.Width - 300, 
                Width = 140, 
                Height = 40, 
                Style = ModernButton.ButtonStyle.Primary,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            // The buttons are placed from ClientSize at construction and anchored bottom-right:
            // Save spans Width-300 to Width-160 and Cancel Width-140 to Width-40, leaving a 20px
            // gap between them.
            btnSave.Click += (s, e) => { 
                // Setting DialogResult before Close makes ShowDialog return OK, which is the
                // caller's cue to read the two properties.
                this.DialogResult = DialogResult.OK; 
                this.Close(); 
            };

            btnCancel = new ModernButton { 
                Text = "Cancel", 
                Top = this.ClientSize.Height - 75, 
                Left = this.ClientSize.Width - 140, 
                Width = 100, 
                Height = 40, 
                Style = ModernButton.ButtonStyle.LightGhost,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            btnCancel.Click += (s, e) => { 
                this.DialogResult = DialogResult.Cancel; 
                this.Close(); 
            };

            AddBodyControl(btnSave);
            AddBodyControl(btnCancel);
        }

        private void AddLabel(string text, int top, int left)
        {
            var lbl = new Label { 
                Text = text, 
                Top = top, 
                Left = left, 
                AutoSize = true, 
                Font = ThemeManager.BodyRegular,
                ForeColor = ThemeManager.TextSecondary
            };
            AddBodyControl(lbl);
        }

        /// <summary>
        /// Read-only boxes get a WhiteSmoke background so they look inactive while their text can
        /// still be selected.
        /// </summary>
        private TextBox AddTextBox(string val, int top, int width, int left, bool readOnly)
        {
            var txt = new TextBox { 
                Text = val, 
                Top = top, 
                Left = left, 
                Width = width, 
                Font = new Font("Segoe UI", 11), 
                ReadOnly = readOnly,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = readOnly ? Color.WhiteSmoke : Color.White
            };
            AddBodyControl(txt);
            return txt;
        }

        /// <summary>
        /// DropDown style keeps the box editable, so values the lists lack can still be typed; Text
        /// is set before any items exist, so the current value shows at once.
        /// </summary>
        private ComboBox AddComboBox(string val, int top, int width, int left)
        {
            var cmb = new ComboBox { 
                Text = val, 
                Top = top, 
                Left = left, 
                Width = width, 
                Font = new Font("Segoe UI", 11), 
                DropDownStyle = ComboBoxStyle.DropDown, // Allow typing custom values
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White
            };
            AddBodyControl(cmb);
            return cmb;
        }

        /// <summary>
        /// Runs from the constructor without being awaited, so the combos start with only their
        /// prefilled text and gain list items when the calls finish. If the groups call fails, the
        /// user entries stay in place; if the users call fails, the groups call is skipped and both
        /// lists stay as they were.
        /// </summary>
        private async void LoadUsersAsync()
        {
            try
            {
                var client = new LicensingClient(null);
                var users = await client.GetUsersAsync();
                if (users != null)
                {
                    // Clearing first rebuilds both lists from this response, and the leading empty
                    // entry lets a blank value be picked from the list.
                    cmbOwner.Items.Clear();
                    cmbReviewer.Items.Clear();
                    
                    // Add Users
                    cmbOwner.Items.Add(""); // Empty option
                    cmbReviewer.Items.Add("");

                    foreach (var u in users)
                    {
                        cmbOwner.Items.Add(u.Email);
                        cmbReviewer.Items.Add(u.Email);
                    }
                }

                // Add Groups
                try
                {
                    var groups = await client.GetGroupsByLicenseAsync();
                    if (groups != null)
                    {
                        foreach (var g in groups)
                        {
                            // Groups follow the users with a "[Group] " prefix, which is also what
                            // OwnerEmail and Reviewer return when a group is picked.
                            cmbOwner.Items.Add("[Group] " + g.Name);
                            cmbReviewer.Items.Add("[Group] " + g.Name);
                        }
                    }
                }
                catch { } // Ignore group errors
            }
            catch { }
        }
    }
}

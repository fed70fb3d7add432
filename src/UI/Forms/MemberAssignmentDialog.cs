/*
 * Edits a group's name, description and membership in one modal dialog. The users split into an
 * Available list and an Assigned list. The >/< buttons move selected rows between the two lists
 * and record what changed, not the final state: new members by email, and removed existing members
 * by user id. After the dialog closes with Save (DialogResult.OK), the caller reads GroupName,
 * GroupDescription, EmailsToAdd and UserIdsToRemove and applies them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    public class MemberAssignmentDialog : CaptainForm
    {
        private List<UserDto> _allUsers;
        private List<GroupMemberDto> _currentMembers;
        
        private ListView lstAvailable;
        private ListView lstAssigned;
        private Button btnAdd, btnRemove, btnSave, btnCancel;
        private TextBox txtSearch;
        
        // Track changes
        public string GroupName => txtName.Text;
        public string GroupDescription => txtDescription.Text;
        /// <summary>
        /// These are pending changes only. A user who is added and then removed in the same session
        /// is taken back out of EmailsToAdd.
        /// </summary>
        public List<string> EmailsToAdd { get; private set; } = new List<string>();
        public List<int> UserIdsToRemove { get; private set; } = new List<int>();

        public MemberAssignmentDialog(List<UserDto> allUsers, List<GroupMemberDto> currentMembers, string groupName, string groupDesc)
        {
            _allUsers = allUsers;
            _currentMembers = currentMembers;
            // Controls must exist before LoadData, because it fills lstAvailable and lstAssigned
            // and reads txtSearch.
            InitializeComponent(groupName, groupDesc);
            LoadData();
        }

        private TextBox txtName;
        private TextBox txtDescription;

        private void InitializeComponent(string groupName, string groupDesc)
        {
            this.Text = "Edit Group: " + groupName;
            this.Size = new System.Drawing.Size(800, 600);
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;

            // Name & Desc Inputs
            var lblName = new Label { Text = "Group Name:", Location = new Point(20, 20), AutoSize = true };
            this.Controls.Add(lblName);
            
            txtName = new TextBox { Text = groupName, Location = new Point(120, 18), Size = new Size(250, 20) };
            this.Controls.Add(txtName);

            var lblDesc = new Label { Text = "Description:", Location = new Point(20, 50), AutoSize = true };
            this.Controls.Add(lblDesc);

            txtDescription = new TextBox { Text = groupDesc, Location = new Point(120, 48), Size = new Size(400, 20) };
            this.Controls.Add(txtDescription);

            // Labels
            var lblAvail = new Label { Text = "Available Users", Location = new Point(20, 100), AutoSize = true, Font = new Font(this.Font, FontStyle.Bold) };
            this.Controls.Add(lblAvail);
            
            // Search
            txtSearch = new TextBox { Location = new Point(120, 98), Size = new Size(150, 20) };
            txtSearch.TextChanged += (s, e) => FilterAvailable();
            this.Controls.Add(txtSearch);

            var lblMem = new Label { Text = "Assigned Users", Location = new Point(450, 100), AutoSize = true, Font = new Font(this.Font, FontStyle.Bold) };
            this.Controls.Add(lblMem);

            // ListViews
            lstAvailable = CreateListView();
            lstAvailable.Location = new Point(20, 130);
            this.Controls.Add(lstAvailable);

            lstAssigned = CreateListView();
            lstAssigned.Location = new Point(450, 130);
            this.Controls.Add(lstAssigned);

            // Buttons
            btnAdd = new Button { Text = ">", Location = new Point(385, 230), Size = new Size(40, 40) };
            btnAdd.Click += BtnAdd_Click;
            this.Controls.Add(btnAdd);

            btnRemove = new Button { Text = "<", Location = new Point(385, 280), Size = new Size(40, 40) };
            btnRemove.Click += BtnRemove_Click;
            this.Controls.Add(btnRemove);

            // Save / Close
            btnSave = new Button { Text = "Save", DialogResult = DialogResult.OK, Location = new Point(600, 500), Size = new Size(80, 30) };
            btnSave.BackColor = Color.FromArgb(10, 24, 61);
            btnSave.ForeColor = Color.White;
            btnSave.FlatStyle = FlatStyle.Flat;
            this.Controls.Add(btnSave);
            AcceptButton = btnSave;

            btnCancel = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Location = new Point(700, 500), Size = new Size(80, 30) };
            this.Controls.Add(btnCancel);
            CancelButton = btnCancel;
        }

        /// <summary>
        /// Details view is needed for the Email and Role columns to show. Both lists share this
        /// factory so their columns match.
        /// </summary>
        private ListView CreateListView()
        {
            var lv = new ListView
            {
                Size = new Size(340, 350),
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                Columns =
                {
                    new ColumnHeader { Text = "Email", Width = 200 },
                    new ColumnHeader { Text = "Role", Width = 100 }
                }
            };
            return lv;
        }

        private void LoadData()
        {
            // At this point lstAssigned is still empty, so current members are kept off the left
            // list only by the user-id check inside FilterAvailable.
            FilterAvailable(); // Populates lstAvailable fully at first
            
            // Populate Assigned
            lstAssigned.Items.Clear();
            foreach (var m in _currentMembers)
            {
                var item = new ListViewItem(m.Email);
                item.SubItems.Add(m.Role);
                // The GroupMemberDto tag marks a row as an existing member, and BtnRemove_Click
                // branches on that type.
                item.Tag = m; // Store full object
                lstAssigned.Items.Add(item);
            }
        }

        private void FilterAvailable()
        {
            lstAvailable.Items.Clear();
            // Both the filter and each email are lowercased, so the match is a case-insensitive
            // substring: "DEV" matches any email that contains "dev".
            string filter = txtSearch.Text.ToLower();
            
            // Get Current Member IDs properly
            var assignedIds = new HashSet<int>(_currentMembers.Select(m => m.UserId));
            
            foreach (var u in _allUsers)
            {
                if (assignedIds.Contains(u.Id)) continue;

                // Users moved across with Add are matched by email against the right list's row
                // text, because their ids are not among the original members.
                bool isAssigned = false; // Is this user "Assigned" (shhow them in Right List)?
                
                // Check if this user is currently in the Assigned ListView (by Email)
                foreach(ListViewItem item in lstAssigned.Items)
                {
                    if (item.Text == u.Email) isAssigned = true;
                }

                if (!isAssigned)
                {
                    // Apply Search
                    if (string.IsNullOrEmpty(filter) || u.Email.ToLower().Contains(filter))
                    {
                        // An empty search box lets every user who is not already assigned through.
                        var item = new ListViewItem(u.Email);
                        item.SubItems.Add(u.Role);
                        item.Tag = u;
                        lstAvailable.Items.Add(item);
                    }
                }
            }
        }

        private void BtnAdd_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem item in lstAvailable.SelectedItems)
            {
                // Rows in lstAvailable always carry a UserDto tag set by FilterAvailable, so the
                // row created on the right is tagged UserDto, not GroupMemberDto.
                var u = item.Tag as UserDto;
                
                // Add to Assigned UI
                 var newItem = new ListViewItem(u.Email);
                 newItem.SubItems.Add(u.Role);
                 newItem.Tag = u;
                 lstAssigned.Items.Add(newItem);
                 
                 // Mark for addition
                 EmailsToAdd.Add(u.Email);

                // Remove from Available
                lstAvailable.Items.Remove(item);
            }
        }

        private void BtnRemove_Click(object sender, EventArgs e)
        {
            // After each row is removed, the left list is rebuilt. This brings a just-added user
            // back into view if the user matches the current search.
            foreach (ListViewItem item in lstAssigned.SelectedItems)
            {
                // If it was an existing member, mark for removal
                var m = item.Tag as GroupMemberDto;
                if (m != null)
                {
                    UserIdsToRemove.Add(m.UserId);
                }
                else 
                {
                     // If it was added just now (and tag is UserDto), remove from EmailsToAdd
                     var u = item.Tag as UserDto;
                     // For a user added in this session, only the pending addition is cancelled,
                     // so no removal is recorded for someone who was never a member.
                     if (u != null) EmailsToAdd.Remove(u.Email);
                }

                // Remove from Assigned UI
                lstAssigned.Items.Remove(item);
                
                // Refresh Available list
                FilterAvailable();
            }
        }
    }
}

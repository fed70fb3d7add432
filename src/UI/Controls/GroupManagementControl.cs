/*
 * A user control that shows the licence holder's users in one tab and groups with their members in
 * another, and sends every create, delete and membership change through one shared
 * LicensingClient. ConnectAsync runs on load and from Reconnect, creating the client and then
 * filling both lists. Each list item's Tag holds the DTO it shows, and the button handlers read
 * the selected item's Tag for the Id or Email they send. After every change, the affected list is
 * reloaded from the server, so the lists never patch their rows locally.
 */
using Captain_EPM_Addin.Core;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Captain_EPM_Addin.UI.Controls
{
    /// <summary>
    /// Exposes the class to COM interop.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class GroupManagementControl : UserControl
    {
        /// <summary>
        /// The enabled-button colour, used both by the initial button colours and by
        /// UpdateButtonStyle.
        /// </summary>
        private static readonly Color Theme_Primary = Color.FromArgb(10, 24, 61);

        /// <summary>
        /// Stays null until ConnectAsync gets past the licence check, and every handler after that
        /// reuses the same instance.
        /// </summary>
        private LicensingClient _client;

        // Caches
        private List<UserDto> _cachedUsers;
        /// <summary>
        /// Replaced as a whole on each LoadGroups call.
        /// </summary>
        private List<TenantGroupDto> _cachedGroups;

        /// <summary>
        /// InitializeComponent must run first, because SetupButtons subscribes to button fields
        /// that it creates.
        /// </summary>
        public GroupManagementControl()
        {
            InitializeComponent();
            ThemeManager.ApplyTheme(this);
            // Runs after ApplyTheme, so the colours UpdateButtonStyle gives the buttons override
            // any colour set earlier on them.
            SetupButtons();
        }

        private void SetupButtons()
        {
            // User Actions
            SetupButton(btnAddUser);
            // The edit, remove and refresh buttons get the same handler as the add buttons, so
            // each one turns grey whenever it is disabled.
            SetupButton(btnEditUser);
            SetupButton(btnRemoveUser);

            // Group Actions
            SetupButton(btnAddGroup);
            SetupButton(btnEditGroup);
            SetupButton(btnDeleteGroup);
            SetupButton(btnRefresh);
            // The two member buttons get no colours at layout time, so this call is what gives
            // them the theme colours.
            SetupButton(btnAddMember);
            SetupButton(btnRemoveMember);
        }

        /// <summary>
        /// Subscribes before applying the first style, so a button follows every later Enabled
        /// change as well as its current state.
        /// </summary>
        private void SetupButton(Button btn)
        {
            // The lambda captures btn, so each subscription restyles only its own button.
            btn.EnabledChanged += (s, e) => UpdateButtonStyle(btn);
            UpdateButtonStyle(btn); // Initial style
        }

        /// <summary>
        /// Enabled buttons use Theme_Primary with white text, and disabled ones use light grey with
        /// dark grey text.
        /// </summary>
        private void UpdateButtonStyle(Button btn)
        {
            if (btn.Enabled)
            {
                btn.BackColor = Theme_Primary;
                btn.ForeColor = Color.White;
            }
            else
            {
                btn.BackColor = Color.LightGray;
                btn.ForeColor = Color.DarkGray;
            }
        }

        /// <summary>
        /// Skips the network load when the control is opened in the Visual Studio designer, where
        /// there is no licence or server.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!DesignMode)
            {
                await ConnectAsync();
            }
        }

        /// <summary>
        /// btnConnect becomes visible only through ShowError, so this retry path exists only after
        /// a failure.
        /// </summary>
        private async void btnConnect_Click(object sender, EventArgs e)
        {
            await ConnectAsync();
        }

        private async System.Threading.Tasks.Task ConnectAsync()
        {
            // Resets the status label and hides Reconnect before trying, so a retry starts from
            // the same state as the first load.
            lblStatus.Text = "Connecting...";
            lblStatus.ForeColor = Color.Black;
            btnConnect.Visible = false;
            // The tabs stay disabled if the licence check or the user load fails, because only the
            // success path re-enables them.
            tabControl.Enabled = false; // Disable tabs while loading

            try
            {
                // A null or empty key ends the connect at the ShowError call, leaving _client
                // unset and the tabs disabled.
                var licenseKey = Captain_EPM_Addin.Ribbon.LicenseService.CurrentLicenseKey;
                if (string.IsNullOrEmpty(licenseKey))
                {
                    ShowError("No active license found. Please activate Captain EPM first.");
                    return;
                }

                // Create Client
                _client = new LicensingClient("");

                // 1. Load Users
                await LoadUsers(licenseKey);

                // Marks the control connected once users are loaded, before groups load.
                // LoadGroups catches its own errors, so a failed group load still leaves the
                // status as Connected.
                lblStatus.Text = "Connected";
                lblStatus.ForeColor = Color.Green;
                tabControl.Enabled = true;

                // 2. Load Groups
                await LoadGroups(licenseKey);
            }
            catch (Exception ex)
            {
                // An exception from the client or LoadUsers lands here, shows the message and
                // makes Reconnect visible again.
                ShowError("Connection failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared by the licence check and the connect failure, so both leave the status red and
        /// show Reconnect.
        /// </summary>
        private void ShowError(string msg)
        {
            lblStatus.Text = "Error";
            lblStatus.ForeColor = Color.Red;
            btnConnect.Visible = true;
            MessageBox.Show(msg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // ---------------- USERS ----------------

        private async System.Threading.Tasks.Task LoadUsers(string key)
        {
            // The cache is replaced before the list is cleared, so if the call throws, both the
            // old cache and the old rows stay in place.
            _cachedUsers = await _client.GetUsersAsync();
            lstUsers.Items.Clear();
            foreach (var u in _cachedUsers)
            {
                var item = new ListViewItem(u.Email);
                item.SubItems.Add(u.Role);
                // The Tag holds the DTO, so the edit and remove handlers can cast the selected
                // item back to UserDto.
                item.Tag = u;
                lstUsers.Items.Add(item);
            }
        }

        private async void btnAddUser_Click(object sender, EventArgs e)
        {
            // User Creation Logic
            string email = Microsoft.VisualBasic.Interaction.InputBox("Enter User Email:", "New User");
            // InputBox returns an empty string when cancelled, so cancel and blank input both stop
            // here.
            if (string.IsNullOrWhiteSpace(email)) return;

            // This default applies only if the dialog returns OK without setting SelectedRole to
            // something else.
            string role = "Viewer";
            using (var frm = new Captain_EPM_Addin.UI.Forms.RoleSelectionDialog("Select Role for new User:"))
            {
                if (frm.ShowDialog() != DialogResult.OK) return;
                role = frm.SelectedRole;
            }

            try
            {
                var key = Captain_EPM_Addin.Ribbon.LicenseService.CurrentLicenseKey;
                await _client.CreateUserAsync(email, role);
                // Reloads the whole user list rather than adding one row, so the new row shows
                // whatever the server returns.
                await LoadUsers(key); // Refresh
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to create user: " + ex.Message);
            }
        }

        private async void btnEditUser_Click(object sender, EventArgs e)
        {
            // Needs a selected row, and only the first selected row is used.
            if (lstUsers.SelectedItems.Count == 0) return;
            var user = (UserDto)lstUsers.SelectedItems[0].Tag;

            // Simple Role Change
            string currentRole = user.Role;
            using (var frm = new Captain_EPM_Addin.UI.Forms.RoleSelectionDialog("Edit User Role:"))
            {
                // Cancelling the role dialog returns before any message is shown.
                if (frm.ShowDialog() != DialogResult.OK) return;
                string newRole = frm.SelectedRole;
            }

            try
            {
                MessageBox.Show("Edit User not fully implemented in backend yet.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to update user: " + ex.Message);
            }
        }

        private async void btnRemoveUser_Click(object sender, EventArgs e)
        {
            if (lstUsers.SelectedItems.Count == 0) return;
            var user = (UserDto)lstUsers.SelectedItems[0].Tag;

            // Confirms using the email, but the delete call is sent with the user's Id.
            if (MessageBox.Show($"Remove user '{user.Email}'?", "Confirm", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                try
                {
                    var key = Captain_EPM_Addin.Ribbon.LicenseService.CurrentLicenseKey;
                    await _client.DeleteUserAsync(user.Id);
                    await LoadUsers(key);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to delete user: " + ex.Message);
                }
            }
        }

        private async void btnRefresh_Click(object sender, EventArgs e)
        {
            // Reloads groups first and then users, reading the current licence key each time.
            var key = Captain_EPM_Addin.Ribbon.LicenseService.CurrentLicenseKey;
            await LoadGroups(key);
            await LoadUsers(key);
        }

        // ---------------- GROUPS ----------------

        private async System.Threading.Tasks.Task LoadGroups(string key)
        {
            try
            {
                // The cache and the list are refreshed only if the call succeeds. Otherwise the
                // catch below leaves both as they were.
                _cachedGroups = await _client.GetGroupsByLicenseAsync();
                lstGroups.Items.Clear();
                foreach (var g in _cachedGroups)
                {
                    var item = new ListViewItem(g.Name);
                    // MemberCount comes from the server's group DTO, so the count updates only on
                    // a reload.
                    item.SubItems.Add(g.MemberCount.ToString());
                    item.Tag = g;
                    lstGroups.Items.Add(item);
                }
                // Cleared because a reload leaves no group selected, and the old member rows would
                // belong to a group that is no longer shown as selected.
                lstMembers.Items.Clear();
            }
            catch (Exception ex)
            {
                // The error is only written to the console and not rethrown. Callers therefore
                // carry on as if the reload worked.
                Console.WriteLine(ex.Message);
            }
        }

        private async void lstGroups_SelectedIndexChanged(object sender, EventArgs e)
        {
            // An empty selection also clears the member list, so it never shows members of a group
            // that is not selected.
            if (lstGroups.SelectedItems.Count > 0)
            {
                var group = (TenantGroupDto)lstGroups.SelectedItems[0].Tag;
                await LoadMembers(group.Id);
            }
            else
            {
                lstMembers.Items.Clear();
            }
        }

        private async System.Threading.Tasks.Task LoadMembers(int groupId)
        {
            try
            {
                var key = Captain_EPM_Addin.Ribbon.LicenseService.CurrentLicenseKey;
                lstMembers.Items.Clear();
                // A placeholder row with no Tag, shown while the request runs. It is replaced by
                // the real rows on success or removed in the catch.
                lstMembers.Items.Add(new ListViewItem("Loading..."));

                var members = await _client.GetGroupMembersAsync(groupId);

                lstMembers.Items.Clear();
                foreach (var m in members)
                {
                    // Member rows keep their GroupMemberDto in Tag, which btnRemoveMember reads
                    // for UserId.
                    var item = new ListViewItem(m.Email);
                    item.SubItems.Add(m.Role);
                    item.Tag = m;
                    lstMembers.Items.Add(item);
                }
            }
            catch (Exception ex)
            {
                lstMembers.Items.Clear(); // Clear loading placeholder
                MessageBox.Show("Failed to load members: " + ex.Message);
            }
        }

        private async void btnAddGroup_Click(object sender, EventArgs e)
        {
            var name = Microsoft.VisualBasic.Interaction.InputBox("Group Name:", "New Group");
            if (string.IsNullOrWhiteSpace(name)) return;

            // The description prompt can be left blank or cancelled, and the group is still
            // created with an empty description.
            var desc = Microsoft.VisualBasic.Interaction.InputBox("Description:", "New Group");

            // Create Group in Backend
            try
            {
                var licenseKey = Captain_EPM_Addin.Ribbon.LicenseService.CurrentLicenseKey;
                await _client.CreateGroupByKeyAsync(name, desc);
                await LoadGroups(licenseKey);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to create group: " + ex.Message);
            }
        }

        private async void btnDeleteGroup_Click(object sender, EventArgs e)
        {
            if (lstGroups.SelectedItems.Count == 0) return;
            // The name is used only in the confirmation text, and the group's Id goes to the
            // delete call.
            var group = (TenantGroupDto)lstGroups.SelectedItems[0].Tag;

            if (MessageBox.Show($"Delete group '{group.Name}'?", "Confirm", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                await _client.DeleteGroupAsync(group.Id);
                await LoadGroups(Captain_EPM_Addin.Ribbon.LicenseService.CurrentLicenseKey);
            }
        }

        // Edit Group and its Members
        private async void btnEditGroup_Click(object sender, EventArgs e)
        {
            if (lstGroups.SelectedItems.Count == 0) return;
            var group = (TenantGroupDto)lstGroups.SelectedItems[0].Tag;
            var key = Captain_EPM_Addin.Ribbon.LicenseService.CurrentLicenseKey;

            // Loads users only if no load has succeeded yet, so the dialog gets the cached list
            // otherwise.
            if (_cachedUsers == null) await LoadUsers(key);

            var currentMembers = new List<GroupMemberDto>();
            try
            {
                // If this call fails, the empty list created above is kept and the dialog opens
                // showing no current members.
                currentMembers = await _client.GetGroupMembersAsync(group.Id);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Warning: Could not load existing members: " + ex.Message);
            }

            // The dialog gets the cached users, the current members and the group's text, and
            // reports back what to add, what to remove and the edited name and description.
            using (var dlg = new Captain_EPM_Addin.UI.Forms.MemberAssignmentDialog(_cachedUsers, currentMembers, group.Name, group.Description))
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // 1. Check Name/Desc change
                        if (dlg.GroupName != group.Name || dlg.GroupDescription != group.Description)
                        {
                            MessageBox.Show("Group renamed locally (Backend update pending implementation).");
                            group.Name = dlg.GroupName;
                        }

                        // 2. Add Members
                        foreach (var email in dlg.EmailsToAdd)
                        {
                            // Adds go one at a time with the fixed role "Viewer". A failure stops
                            // the loop, and any adds already sent stay applied.
                            await _client.AddMemberAsync(group.Id, email, "Viewer");
                        }

                        // 3. Remove Members
                        foreach (var userId in dlg.UserIdsToRemove)
                        {
                            // Removals start only after all adds succeed, and they are sent by
                            // user Id rather than by email.
                            await _client.RemoveMemberAsync(group.Id, userId);
                        }

                        // Members reload before groups, so the member list shows the changes
                        // before the counts refresh.
                        await LoadMembers(group.Id);
                        await LoadGroups(key); // Refresh counts
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error updating group/members: " + ex.Message);
                    }
                }
            }
        }

        private async void btnAddMember_Click(object sender, EventArgs e)
        {
            if (lstGroups.SelectedItems.Count == 0) return;
            var group = (TenantGroupDto)lstGroups.SelectedItems[0].Tag;

            using (var dlg = new Captain_EPM_Addin.UI.Forms.UserSelectionDialog(_cachedUsers, "Add to group '" + group.Name + "':"))
            {
                // Needs both an OK result and a picked email, so closing the dialog or picking
                // nothing sends nothing.
                if (dlg.ShowDialog() != DialogResult.OK || dlg.SelectedEmail == null) return;
                try
                {
                    // A member added here always gets the "Viewer" role, the same as members added
                    // through the edit dialog.
                    await _client.AddMemberAsync(group.Id, dlg.SelectedEmail, "Viewer");
                    await LoadMembers(group.Id);
                    // Reloads the groups to update the member count, which clears the member list
                    // that was just reloaded.
                    await LoadGroups(Captain_EPM_Addin.Ribbon.LicenseService.CurrentLicenseKey);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to add member: " + ex.Message);
                }
            }
        }

        private async void btnRemoveMember_Click(object sender, EventArgs e)
        {
            // Needs both a selected group and a selected member, and the member is removed from
            // that group by UserId.
            if (lstGroups.SelectedItems.Count == 0 || lstMembers.SelectedItems.Count == 0) return;
            var group = (TenantGroupDto)lstGroups.SelectedItems[0].Tag;
            var member = (GroupMemberDto)lstMembers.SelectedItems[0].Tag;

            try
            {
                await _client.RemoveMemberAsync(group.Id, member.UserId);
                await LoadMembers(group.Id);
                await LoadGroups(Captain_EPM_Addin.Ribbon.LicenseService.CurrentLicenseKey);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to remove member: " + ex.Message);
            }
        }
        #region Windows Form Designer generated code

        /// <summary>
        /// Dispose only acts on this container when it is not null, and nothing here assigns it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.GroupBox grpGroups;
        private System.Windows.Forms.ListView lstGroups;
        private System.Windows.Forms.Panel panelGroupsActions;
        private System.Windows.Forms.GroupBox grpMembers;
        private System.Windows.Forms.ListView lstMembers;
        private System.Windows.Forms.Panel panelMembersActions;
        private System.Windows.Forms.Button btnAddGroup;
        private System.Windows.Forms.Button btnEditGroup;
        private System.Windows.Forms.Button btnDeleteGroup;
        private System.Windows.Forms.Button btnRefresh;
        private System.Windows.Forms.Button btnAddMember;
        private System.Windows.Forms.Button btnRemoveMember;
        private System.Windows.Forms.ColumnHeader colName;
        private System.Windows.Forms.ColumnHeader colCount;
        private System.Windows.Forms.ColumnHeader colMemUser;
        private System.Windows.Forms.ColumnHeader colMemRole;
        private System.Windows.Forms.Panel pnlTop;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Button btnConnect;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage tabUsers;
        private System.Windows.Forms.TabPage tabGroups;
        private System.Windows.Forms.ListView lstUsers;
        private System.Windows.Forms.ColumnHeader colUserEmail;
        private System.Windows.Forms.ColumnHeader colUserRole;
        private System.Windows.Forms.Panel pnlUserActions;
        private System.Windows.Forms.Button btnAddUser;
        private System.Windows.Forms.Button btnEditUser;
        private System.Windows.Forms.Button btnRemoveUser;

        /// <summary>
        /// Disposes the container only during explicit disposal, and then always defers to the base
        /// control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlTop = new System.Windows.Forms.Panel();
            this.lblStatus = new System.Windows.Forms.Label();
            this.btnConnect = new System.Windows.Forms.Button();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabUsers = new System.Windows.Forms.TabPage();
            this.tabGroups = new System.Windows.Forms.TabPage();
            this.lstUsers = new System.Windows.Forms.ListView();
            this.colUserEmail = new System.Windows.Forms.ColumnHeader();
            this.colUserRole = new System.Windows.Forms.ColumnHeader();
            this.pnlUserActions = new System.Windows.Forms.Panel();
            this.btnAddUser = new System.Windows.Forms.Button();
            this.btnEditUser = new System.Windows.Forms.Button();
            this.btnRemoveUser = new System.Windows.Forms.Button();
            this.grpGroups = new System.Windows.Forms.GroupBox();
            this.lstGroups = new System.Windows.Forms.ListView();
            this.colName = new System.Windows.Forms.ColumnHeader();
            this.colCount = new System.Windows.Forms.ColumnHeader();
            this.panelGroupsActions = new System.Windows.Forms.Panel();
            this.btnAddGroup = new System.Windows.Forms.Button();
            this.btnEditGroup = new System.Windows.Forms.Button();
            this.btnDeleteGroup = new System.Windows.Forms.Button();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.grpMembers = new System.Windows.Forms.GroupBox();
            this.lstMembers = new System.Windows.Forms.ListView();
            this.colMemUser = new System.Windows.Forms.ColumnHeader();
            this.colMemRole = new System.Windows.Forms.ColumnHeader();
            this.panelMembersActions = new System.Windows.Forms.Panel();
            this.btnAddMember = new System.Windows.Forms.Button();
            this.btnRemoveMember = new System.Windows.Forms.Button();
            this.pnlTop.SuspendLayout();
            this.tabControl.SuspendLayout();
            this.tabUsers.SuspendLayout();
            this.tabGroups.SuspendLayout();
            this.pnlUserActions.SuspendLayout();
            this.grpGroups.SuspendLayout();
            this.panelGroupsActions.SuspendLayout();
            this.grpMembers.SuspendLayout();
            this.panelMembersActions.SuspendLayout();
            this.SuspendLayout();

            // pnlTop
            this.pnlTop.Controls.Add(this.lblStatus);
            this.pnlTop.Controls.Add(this.btnConnect);
            this.pnlTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTop.Size = new System.Drawing.Size(500, 40);
            this.pnlTop.BackColor = System.Drawing.Color.White;

            // btnConnect
            this.btnConnect.Text = "Reconnect";
            this.btnConnect.Location = new System.Drawing.Point(400, 8);
            this.btnConnect.Visible = false;
            this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);

            // lblStatus
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(10, 12);
            this.lblStatus.Text = "Connecting...";

            this.lblStatus.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Italic);

            // tabControl
            this.tabControl.Controls.Add(this.tabUsers);
            this.tabControl.Controls.Add(this.tabGroups);
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Location = new System.Drawing.Point(0, 40);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(500, 560);
            this.tabControl.TabIndex = 1;

            // tabUsers setup
            this.tabUsers.Controls.Add(this.lstUsers);
            this.tabUsers.Controls.Add(this.pnlUserActions);
            this.tabUsers.Location = new System.Drawing.Point(4, 22);
            this.tabUsers.Name = "tabUsers";
            this.tabUsers.Padding = new System.Windows.Forms.Padding(3);
            this.tabUsers.Size = new System.Drawing.Size(492, 534);
            this.tabUsers.Text = "Users";
            this.tabUsers.UseVisualStyleBackColor = true;

            // lstUsers
            this.lstUsers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                this.colUserEmail, this.colUserRole});
            this.lstUsers.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstUsers.View = System.Windows.Forms.View.Details;
            this.lstUsers.FullRowSelect = true;
            this.colUserEmail.Text = "Email"; this.colUserEmail.Width = 250;
            this.colUserRole.Text = "Role"; this.colUserRole.Width = 100;

            // pnlUserActions
            this.pnlUserActions.Controls.Add(this.btnAddUser);
            this.pnlUserActions.Controls.Add(this.btnEditUser);
            this.pnlUserActions.Controls.Add(this.btnRemoveUser);
            this.pnlUserActions.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlUserActions.Height = 40;

            this.btnAddUser.Text = "Create User"; this.btnAddUser.Location = new System.Drawing.Point(5, 8); this.btnAddUser.Size = new System.Drawing.Size(100, 25);
            this.btnAddUser.BackColor = Theme_Primary; this.btnAddUser.ForeColor = System.Drawing.Color.White;
            this.btnAddUser.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnAddUser.Click += new System.EventHandler(this.btnAddUser_Click);

            this.btnEditUser.Text = "Edit User"; this.btnEditUser.Location = new System.Drawing.Point(115, 8); this.btnEditUser.Size = new System.Drawing.Size(80, 25);
            this.btnEditUser.BackColor = Theme_Primary; this.btnEditUser.ForeColor = System.Drawing.Color.White;
            this.btnEditUser.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnEditUser.Click += new System.EventHandler(this.btnEditUser_Click);

            this.btnRemoveUser.Text = "Remove"; this.btnRemoveUser.Location = new System.Drawing.Point(205, 8);
            this.btnRemoveUser.BackColor = Theme_Primary; this.btnRemoveUser.ForeColor = System.Drawing.Color.White;
            this.btnRemoveUser.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRemoveUser.Click += new System.EventHandler(this.btnRemoveUser_Click);

            // tabGroups setup
            this.tabGroups.Controls.Add(this.grpMembers); // Bottom
            this.tabGroups.Controls.Add(this.grpGroups); // Top
            this.tabGroups.Location = new System.Drawing.Point(4, 22);
            this.tabGroups.Name = "tabGroups";
            this.tabGroups.Text = "Groups";
            this.tabGroups.Padding = new System.Windows.Forms.Padding(5);
            this.tabGroups.UseVisualStyleBackColor = true;

            // grpGroups
            this.grpGroups.Dock = System.Windows.Forms.DockStyle.Top;
            this.grpGroups.Height = 250;
            this.grpGroups.Text = "Groups";
            this.grpGroups.Controls.Add(this.lstGroups);
            this.grpGroups.Controls.Add(this.panelGroupsActions);

            this.lstGroups.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstGroups.View = System.Windows.Forms.View.Details;
            this.lstGroups.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.colName, this.colCount });
            this.lstGroups.FullRowSelect = true;
            this.lstGroups.SelectedIndexChanged += new System.EventHandler(this.lstGroups_SelectedIndexChanged);

            this.colName.Text = "Name"; this.colName.Width = 200;
            this.colCount.Text = "Members";

            this.panelGroupsActions.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelGroupsActions.Height = 40;
            this.panelGroupsActions.Controls.Add(this.btnAddGroup);
            this.panelGroupsActions.Controls.Add(this.btnEditGroup);
            this.panelGroupsActions.Controls.Add(this.btnRefresh);
            this.panelGroupsActions.Controls.Add(this.btnDeleteGroup);

            this.btnAddGroup.Text = "New Group"; this.btnAddGroup.Location = new System.Drawing.Point(5, 8);
            this.btnAddGroup.BackColor = Theme_Primary; this.btnAddGroup.ForeColor = System.Drawing.Color.White;
            this.btnAddGroup.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnAddGroup.Click += new System.EventHandler(this.btnAddGroup_Click);

            this.btnEditGroup.Text = "Edit"; this.btnEditGroup.Location = new System.Drawing.Point(115, 8); this.btnEditGroup.Size = new System.Drawing.Size(60, 25);
            this.btnEditGroup.BackColor = Theme_Primary; this.btnEditGroup.ForeColor = System.Drawing.Color.White;
            this.btnEditGroup.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnEditGroup.Click += new System.EventHandler(this.btnEditGroup_Click);

            this.btnRefresh.Text = "Refresh"; this.btnRefresh.Location = new System.Drawing.Point(180, 8);
            this.btnRefresh.BackColor = Theme_Primary; this.btnRefresh.ForeColor = System.Drawing.Color.White;
            this.btnRefresh.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);

            this.btnDeleteGroup.Text = "Delete"; this.btnDeleteGroup.Location = new System.Drawing.Point(280, 8);
            this.btnDeleteGroup.BackColor = Theme_Primary; this.btnDeleteGroup.ForeColor = System.Drawing.Color.White;
            this.btnDeleteGroup.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnDeleteGroup.Click += new System.EventHandler(this.btnDeleteGroup_Click);

            // grpMembers
            this.grpMembers.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grpMembers.Text = "Group Members";
            this.grpMembers.Controls.Add(this.lstMembers);
            this.grpMembers.Controls.Add(this.panelMembersActions);

            this.lstMembers.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstMembers.View = System.Windows.Forms.View.Details;
            this.lstMembers.FullRowSelect = true;
            this.lstMembers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.colMemUser, this.colMemRole });

            this.colMemUser.Text = "User"; this.colMemUser.Width = 200;
            this.colMemRole.Text = "Role";

            this.panelMembersActions.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelMembersActions.Height = 40;
            this.panelMembersActions.Controls.Add(this.btnAddMember);
            this.panelMembersActions.Controls.Add(this.btnRemoveMember);

            this.btnAddMember.Text = "Add Member"; this.btnAddMember.Location = new System.Drawing.Point(5, 8); this.btnAddMember.Size = new System.Drawing.Size(100, 25);
            this.btnAddMember.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnAddMember.Click += new System.EventHandler(this.btnAddMember_Click);

            this.btnRemoveMember.Text = "Remove Member"; this.btnRemoveMember.Location = new System.Drawing.Point(115, 8); this.btnRemoveMember.Size = new System.Drawing.Size(100, 25);
            this.btnRemoveMember.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRemoveMember.Click += new System.EventHandler(this.btnRemoveMember_Click);

            // GroupManagementControl
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.pnlTop); // Stack from top
            this.Name = "GroupManagementControl";
            this.Size = new System.Drawing.Size(500, 600);

            this.pnlTop.ResumeLayout(false);
            this.pnlTop.PerformLayout();
            this.tabControl.ResumeLayout(false);
            this.tabUsers.ResumeLayout(false);
            this.tabGroups.ResumeLayout(false);
            this.pnlUserActions.ResumeLayout(false);
            this.grpGroups.ResumeLayout(false);
            this.panelGroupsActions.ResumeLayout(false);
            this.grpMembers.ResumeLayout(false);
            this.panelMembersActions.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}

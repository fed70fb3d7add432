/*
 * Runs a four-tab dialog for bulk security work. The tabs create groups from a pasted grid, edit,
 * delete or export existing groups, add or remove many users for one group, and set one user's
 * groups by check state. Every tab reads two in-memory caches, a group-to-members map and a sorted
 * user list, which LoadMasterDataAsync rebuilds from two SecurityService calls. Each action
 * gathers input from its grid or checklist, shows the progress overlay and calls SecurityService.
 * When the call succeeds it calls LoadMasterDataAsync again, so the caches, combo boxes and
 * checklists match the server. The caches load the first time a tab other than the first is
 * opened, or when a reload button is pressed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    /// <summary>
    /// Dialog form that owns both membership caches and every control that shows them; all work
    /// runs on the UI thread except the Excel write in ExportReportAsync.
    /// </summary>
    public class ManageGroupsForm : Controls.CaptainForm
    {
        private SecurityService _securityService;
        private EpmClient _epmClient;
        /// <summary>
        /// Maps a group name to the logins that belong to it. The map ignores case, so "Admins" and
        /// "admins" share one entry. An empty map means data has not been loaded, and both the
        /// tab-switch handler and ExportReportAsync test for that.
        /// </summary>
        private Dictionary<string, List<string>> _groupMembersCache = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every known login, sorted, taken from the keys of the user-to-groups map; it is the
        /// source for the add-users list and the target-user combo box.
        /// </summary>
        private List<string> _allUsersCache = new List<string>();

        public ManageGroupsForm(SecurityService securityService, EpmClient client)
        {
            _securityService = securityService;
            _epmClient = client;
            // Window properties must be set before SetupModernUI, which builds and docks all child
            // controls.
            InitializeComponent();
            SetupModernUI();
        }

        private void InitializeComponent()
        {
            this.Text = "Bulk Security Manager";
            this.Size = new Size(950, 750);
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
        }

        /// <summary>
        /// Full-size overlay shown during every server call; each async method sets it visible
        /// first and hides it in a finally block, so it also clears after a failure.
        /// </summary>
        private Controls.WaveProgressOverlay _progressOverlay;
        private TabControl _tabControl;
        private Label _lblStatus;

        // Create Tab
        private DataGridView _dgvNewGroups;
        private Controls.ModernButton _btnCreateBulk;

        // Manage Tab
        private DataGridView _dgvManageGroups;
        private Controls.ModernButton _btnReloadGroups, _btnUpdateDescriptions, _btnDeleteGroup, _btnExportReport;

        // Group Users Tab
        private ComboBox _cmbTargetGroup;
        private RadioButton _rbAddUsers, _rbRemoveUsers;
        private TextBox _txtSearchGroupUsers;
        private CheckedListBox _clbGroupUsers;
        private Controls.ModernButton _btnExecuteGroupUsers;

        // User Groups Tab
        private ComboBox _cmbTargetUser;
        private TextBox _txtSearchUserGroups;
        private CheckedListBox _clbUserGroups;
        private Controls.ModernButton _btnExecuteUserGroups;

        /// <summary>
        /// Builds the whole control tree in a fixed order: overlay, tab pages, status bar, then the
        /// lazy-load hook.
        /// </summary>
        private void SetupModernUI()
        {
            this.BackColor = ThemeManager.Dark.Background;
            this.ForeColor = ThemeManager.Dark.TextPrimary;

            _progressOverlay = new Controls.WaveProgressOverlay { Visible = false, Dock = DockStyle.Fill };
            this.Controls.Add(_progressOverlay);

            _tabControl = new TabControl
            {
                Dock = DockStyle.Fill,
                ItemSize = new Size(200, 40),
                Padding = new Point(15, 5),
                DrawMode = TabDrawMode.OwnerDrawFixed,
                SizeMode = TabSizeMode.Fixed
            };
            // Owner-draw mode means the tab headers are painted only by TabControl_DrawItem.
            _tabControl.DrawItem += TabControl_DrawItem;

            // The four Build methods must run in this order, because the tab-switch handler treats
            // TabPages[0] (Create Groups) as the one tab that needs no data.
            BuildTabCreate();
            BuildTabManage();
            BuildTabGroupUsers();
            BuildTabUserGroups();

            Panel pnlStatus = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = ThemeManager.Dark.Surface };
            _lblStatus = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0), ForeColor = ThemeManager.Dark.TextMuted, Text = "Ready" };
            pnlStatus.Controls.Add(_lblStatus);

            // WinForms docks the last-added control first, so the bottom status panel claims its
            // strip before the tab control fills the rest.
            this.Controls.Add(_tabControl);
            this.Controls.Add(pnlStatus);

            // Moves the overlay to the top of the z-order so that, when visible, it draws over the
            // tabs and status bar.
            _progressOverlay.BringToFront();

            // Auto-load data only for the viewing tabs
            _tabControl.SelectedIndexChanged += async (s, e) =>
            {
                // Do not auto load for Tab 0 until they choose an action.
                if (_tabControl.SelectedTab != _tabControl.TabPages[0] && _groupMembersCache.Count == 0)
                {
                    // Loads only while the group cache is empty. If the server returns no groups
                    // and no memberships, the cache stays empty and the next tab switch loads
                    // again.
                    await LoadMasterDataAsync();
                }
            };
        }

        private void BuildTabCreate()
        {
            var tabCreate = new TabPage("Create Groups") { BackColor = ThemeManager.Dark.Background };
            Label lblNote = new Label { Text = "Enter Group Names to create. (Select cell and press Ctrl+V to paste from Excel):", Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.BottomLeft, Padding = new Padding(10, 0, 0, 5), ForeColor = ThemeManager.Dark.TextSecondary };

            _dgvNewGroups = CreateStyledGrid();
            _dgvNewGroups.Columns.Add("GroupName", "Group Name");
            _dgvNewGroups.Columns[0].Width = 300;
            _dgvNewGroups.Columns.Add("Description", "Description");
            _dgvNewGroups.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Ctrl+V pastes tab-separated rows from the clipboard into this grid through
            // Dgv_KeyDown.
            _dgvNewGroups.KeyDown += Dgv_KeyDown;

            Panel pnlCreateGrid = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            pnlCreateGrid.Controls.Add(_dgvNewGroups);

            _btnCreateBulk = new Controls.ModernButton { Text = "Create Groups", Width = 200, Height = 36, Style = UI.Controls.ModernButton.ButtonStyle.Primary, Dock = DockStyle.Bottom };
            _btnCreateBulk.Click += async (s, e) => await CreateGroupsAsync();

            Panel pnlCreateBtn = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(10) };
            pnlCreateBtn.Controls.Add(_btnCreateBulk);

            // Docking follows reverse add order: the button panel takes the bottom, the note takes
            // the top, and the grid fills what is left.
            tabCreate.Controls.Add(pnlCreateGrid);
            tabCreate.Controls.Add(lblNote);
            tabCreate.Controls.Add(pnlCreateBtn);
            this._tabControl.TabPages.Add(tabCreate);
        }

        private void BuildTabManage()
        {
            var tabManage = new TabPage("Manage Groups") { BackColor = ThemeManager.Dark.Background };
            Label lblNote2 = new Label { Text = "Modify descriptions below (Group Names are read-only).", Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.BottomLeft, Padding = new Padding(10, 0, 0, 5), ForeColor = ThemeManager.Dark.TextSecondary };

            _dgvManageGroups = CreateStyledGrid();
            _dgvManageGroups.Columns.Add("GroupName", "Group Name");
            _dgvManageGroups.Columns[0].Width = 300;
            // Read-only keeps group names fixed while descriptions are edited; Dgv_KeyDown also
            // skips read-only columns when pasting, so a paste starting in column 0 writes only
            // the description.
            _dgvManageGroups.Columns[0].ReadOnly = true;
            _dgvManageGroups.Columns[0].DefaultCellStyle.BackColor = ThemeManager.Dark.SurfaceLight;

            _dgvManageGroups.Columns.Add("Description", "Description");
            _dgvManageGroups.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _dgvManageGroups.KeyDown += Dgv_KeyDown;

            Panel pnlManageGrid = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            pnlManageGrid.Controls.Add(_dgvManageGroups);

            Panel pnlManageBtns = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(10) };
            _btnReloadGroups = new Controls.ModernButton { Text = "Reload Data", Width = 150, Height = 36, Style = UI.Controls.ModernButton.ButtonStyle.Secondary, Left = 10, Top = 10 };
            // Reloading also rebuilds each row's Tag, the baseline that UpdateDescriptionsAsync
            // compares against.
            _btnReloadGroups.Click += async (s, e) => await LoadMasterDataAsync();

            _btnUpdateDescriptions = new Controls.ModernButton { Text = "Save Associated Descriptions", Width = 280, Height = 36, Style = UI.Controls.ModernButton.ButtonStyle.Primary, Left = 170, Top = 10 };
            _btnUpdateDescriptions.Click += async (s, e) => await UpdateDescriptionsAsync();

            _btnDeleteGroup = new Controls.ModernButton { Text = "Delete Selected Groups", Width = 210, Height = 36, Style = UI.Controls.ModernButton.ButtonStyle.Danger, Left = 460, Top = 10 };
            _btnDeleteGroup.Click += async (s, e) => await DeleteSelectedGroupsAsync();

            _btnExportReport = new Controls.ModernButton { Text = "Export Matrix", Width = 150, Height = 36, Style = UI.Controls.ModernButton.ButtonStyle.Primary, Left = 680, Top = 10 };
            _btnExportReport.Click += async (s, e) => await ExportReportAsync();

            pnlManageBtns.Controls.Add(_btnReloadGroups);
            pnlManageBtns.Controls.Add(_btnUpdateDescriptions);
            pnlManageBtns.Controls.Add(_btnDeleteGroup);
            pnlManageBtns.Controls.Add(_btnExportReport);

            tabManage.Controls.Add(pnlManageGrid);
            tabManage.Controls.Add(lblNote2);
            tabManage.Controls.Add(pnlManageBtns);
            this._tabControl.TabPages.Add(tabManage);
        }

        private void BuildTabGroupUsers()
        {
            var tabGroupUsers = new TabPage("Manage Group Users") { BackColor = ThemeManager.Dark.Background };
            Panel pnlUserTop = new Panel { Dock = DockStyle.Top, Height = 100, Padding = new Padding(10) };

            Label lblTargetG = new Label { Text = "Target Group:", Top = 10, Left = 10, AutoSize = true, ForeColor = ThemeManager.Dark.TextSecondary };
            _cmbTargetGroup = new ComboBox { Top = 35, Left = 10, Width = 350, BackColor = ThemeManager.Dark.Surface, ForeColor = ThemeManager.Dark.TextPrimary, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10F, FontStyle.Regular), DropDownStyle = ComboBoxStyle.DropDownList };
            // A DropDownList combo box allows only loaded names, so the selected text always
            // matches a cache key or a user login.
            _cmbTargetGroup.SelectedIndexChanged += (s, e) => RenderGroupUsersClb();

            var btnRefreshG = new Controls.ModernButton { Text = "Refresh List", Width = 110, Height = 30, Style = UI.Controls.ModernButton.ButtonStyle.Secondary, Left = 370, Top = 32 };
            btnRefreshG.Click += async (s, e) => await LoadMasterDataAsync();

            _rbAddUsers = new RadioButton { Text = "Show Available Users (To Add)", Top = 68, Left = 10, Checked = true, AutoSize = true, ForeColor = ThemeManager.Dark.TextPrimary };
            _rbRemoveUsers = new RadioButton { Text = "Show Current Members (To Remove)", Top = 68, Left = 260, AutoSize = true, ForeColor = ThemeManager.Dark.TextPrimary };
            // Only the add button is wired. Checking the remove button unchecks this one, which
            // raises this same event, so one handler covers both choices.
            _rbAddUsers.CheckedChanged += (s, e) => RenderGroupUsersClb();

            pnlUserTop.Controls.AddRange(new Control[] { lblTargetG, _cmbTargetGroup, _rbAddUsers, _rbRemoveUsers, btnRefreshG });

            Panel pnlUserSearch = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(10) };
            Label lblSearchG = new Label { Text = "Search Filter:", Top = 13, Left = 10, AutoSize = true, ForeColor = ThemeManager.Dark.TextSecondary };
            _txtSearchGroupUsers = new TextBox { Top = 10, Left = 100, Width = 300, BackColor = ThemeManager.Dark.Surface, ForeColor = ThemeManager.Dark.TextPrimary, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10F) };
            // Re-filters on every keystroke; the list is rebuilt from the cache and makes no
            // server call.
            _txtSearchGroupUsers.TextChanged += (s, e) => RenderGroupUsersClb();
            pnlUserSearch.Controls.AddRange(new Control[] { lblSearchG, _txtSearchGroupUsers });

            // CheckOnClick makes one click toggle the check, and only checked items are sent when
            // the action runs.
            _clbGroupUsers = new CheckedListBox { Dock = DockStyle.Fill, BackColor = ThemeManager.Dark.Surface, ForeColor = ThemeManager.Dark.TextPrimary, Font = new Font("Segoe UI", 10F), BorderStyle = BorderStyle.FixedSingle, CheckOnClick = true };
            Panel pnlUserClb = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            pnlUserClb.Controls.Add(_clbGroupUsers);

            _btnExecuteGroupUsers = new Controls.ModernButton { Text = "Update Groups", Width = 200, Height = 36, Style = UI.Controls.ModernButton.ButtonStyle.Primary, Dock = DockStyle.Bottom };
            _btnExecuteGroupUsers.Click += async (s, e) => await ExecuteGroupUsersActionAsync();

            Panel pnlUserBot = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(10) };
            pnlUserBot.Controls.Add(_btnExecuteGroupUsers);

            // Added in reverse docking order: the bottom button panel docks first, then the top
            // panel, the search panel under it, and the checklist fills the middle.
            tabGroupUsers.Controls.Add(pnlUserClb);
            tabGroupUsers.Controls.Add(pnlUserSearch);
            tabGroupUsers.Controls.Add(pnlUserTop);
            tabGroupUsers.Controls.Add(pnlUserBot);
            this._tabControl.TabPages.Add(tabGroupUsers);
        }

        private void BuildTabUserGroups()
        {
            var tabUserGroups = new TabPage("Manage User Groups") { BackColor = ThemeManager.Dark.Background };
            Panel pnlUserGTop = new Panel { Dock = DockStyle.Top, Height = 115, Padding = new Padding(10) };

            Label lblTargetUg = new Label { Text = "Target User:", Top = 10, Left = 10, AutoSize = true, ForeColor = ThemeManager.Dark.TextSecondary };
            _cmbTargetUser = new ComboBox { Top = 35, Left = 10, Width = 350, BackColor = ThemeManager.Dark.Surface, ForeColor = ThemeManager.Dark.TextPrimary, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10F, FontStyle.Regular), DropDownStyle = ComboBoxStyle.DropDownList };
            // Changing the user re-renders the checklist with that user's current memberships
            // pre-checked.
            _cmbTargetUser.SelectedIndexChanged += (s, e) => RenderUserGroupsClb();

            var btnRefreshU = new Controls.ModernButton { Text = "Refresh List", Width = 110, Height = 30, Style = UI.Controls.ModernButton.ButtonStyle.Secondary, Left = 370, Top = 32 };
            btnRefreshU.Click += async (s, e) => await LoadMasterDataAsync();

            Label lblInfo = new Label { Text = "Check groups to Add user. Uncheck groups to Remove user.\nDelta calculations are run on execution.", Top = 68, Left = 10, AutoSize = false, Width = 600, Height = 40, ForeColor = ThemeManager.Dark.TextSecondary };

            pnlUserGTop.Controls.AddRange(new Control[] { lblTargetUg, _cmbTargetUser, lblInfo, btnRefreshU });

            Panel pnlUserGSearch = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(10) };
            Label lblSearchUg = new Label { Text = "Search Groups:", Top = 13, Left = 10, AutoSize = true, ForeColor = ThemeManager.Dark.TextSecondary };
            _txtSearchUserGroups = new TextBox { Top = 10, Left = 110, Width = 300, BackColor = ThemeManager.Dark.Surface, ForeColor = ThemeManager.Dark.TextPrimary, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10F) };
            _txtSearchUserGroups.TextChanged += (s, e) => RenderUserGroupsClb();
            pnlUserGSearch.Controls.AddRange(new Control[] { lblSearchUg, _txtSearchUserGroups });

            _clbUserGroups = new CheckedListBox { Dock = DockStyle.Fill, BackColor = ThemeManager.Dark.Surface, ForeColor = ThemeManager.Dark.TextPrimary, Font = new Font("Segoe UI", 10F), BorderStyle = BorderStyle.FixedSingle, CheckOnClick = true };
            Panel pnlUserGClb = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            pnlUserGClb.Controls.Add(_clbUserGroups);

            _btnExecuteUserGroups = new Controls.ModernButton { Text = "Update Groups", Width = 250, Height = 36, Style = UI.Controls.ModernButton.ButtonStyle.Primary, Dock = DockStyle.Bottom };
            // The action compares the check states with the cache and sends only the differences.
            _btnExecuteUserGroups.Click += async (s, e) => await ExecuteUserGroupsActionAsync();

            Panel pnlUserGBot = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(10) };
            pnlUserGBot.Controls.Add(_btnExecuteUserGroups);

            tabUserGroups.Controls.Add(pnlUserGClb);
            tabUserGroups.Controls.Add(pnlUserGSearch);
            tabUserGroups.Controls.Add(pnlUserGTop);
            tabUserGroups.Controls.Add(pnlUserGBot);
            this._tabControl.TabPages.Add(tabUserGroups);
        }

        /// <summary>
        /// Paints one tab header. The selected tab gets a lighter background and accent text, the
        /// others the form background and secondary text.
        /// </summary>
        private void TabControl_DrawItem(object sender, DrawItemEventArgs e)
        {
            Graphics g = e.Graphics;
            Brush _textBrush;
            // e.Index is the header being painted, so the page text and bounds come from that tab
            // and not from the selected one.
            TabPage _tabPage = _tabControl.TabPages[e.Index];
            Rectangle _tabBounds = _tabControl.GetTabRect(e.Index);

            if (e.State.HasFlag(DrawItemState.Selected))
            {
                g.FillRectangle(new SolidBrush(ThemeManager.Dark.SurfaceLight), e.Bounds);
                _textBrush = new SolidBrush(ThemeManager.Dark.Accent);
            }
            else
            {
                g.FillRectangle(new SolidBrush(ThemeManager.Dark.Background), e.Bounds);
                _textBrush = new SolidBrush(ThemeManager.Dark.TextSecondary);
            }

            // Pad top text by 10 to push it down from top edge
            RectangleF tabTextArea = new RectangleF(_tabBounds.X, _tabBounds.Y + 10, _tabBounds.Width, _tabBounds.Height - 10);
            StringFormat sf = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Near
            };

            g.DrawString(_tabPage.Text, new Font(_tabControl.Font.FontFamily, 10, FontStyle.Regular), _textBrush, tabTextArea, sf);
        }

        /// <summary>
        /// Returns a themed grid that allows row add and delete, used by both the create and the
        /// manage tabs.
        /// </summary>
        private DataGridView CreateStyledGrid()
        {
            // AllowUserToAddRows keeps a blank new row at the end of the grid; Dgv_KeyDown and the
            // row loops in the create, update and delete methods all account for it through
            // IsNewRow or Rows.Count - 1.
            DataGridView dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = ThemeManager.Dark.Surface,
                ForeColor = ThemeManager.Dark.TextPrimary,
                GridColor = ThemeManager.Dark.Border,
                BorderStyle = BorderStyle.FixedSingle,
                RowHeadersVisible = false,
                AllowUserToAddRows = true,
                AllowUserToDeleteRows = true,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 40 // Makes headers thicker
            };
            dgv.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = ThemeManager.Dark.Surface,
                ForeColor = ThemeManager.Dark.TextPrimary,
                SelectionBackColor = ThemeManager.PrimaryColor,
                SelectionForeColor = Color.White,
                Font = new Font("Segoe UI", 10F),
                Padding = new Padding(5)
            };
            // Example: a 10-point Segoe UI font about 17 pixels high plus 10 pixels of vertical
            // padding plus 6 gives a template row about 33 pixels high.
            dgv.RowTemplate.Height = dgv.DefaultCellStyle.Font.Height + dgv.DefaultCellStyle.Padding.Vertical + 6; // room for the padded text, as AllCells gives it

            dgv.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = ThemeManager.Dark.Background,
                ForeColor = ThemeManager.PrimaryColor,
                SelectionBackColor = ThemeManager.Dark.Background,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Padding = new Padding(6), // Adds a gap around header text
                Alignment = DataGridViewContentAlignment.MiddleLeft
            };

            // With header visual styles left on, WinForms ignores the header colors set above, so
            // this line is needed for the themed headers to show.
            dgv.EnableHeadersVisualStyles = false;

            return dgv;
        }

        #region Async Logic

        /// <summary>
        /// Rebuilds both caches, the manage grid and both combo boxes from the server. Errors are
        /// shown in the status bar and a message box, and they leave the old caches only partly
        /// cleared if the failure happens mid-rebuild.
        /// </summary>
        private async Task LoadMasterDataAsync()
        {
            _progressOverlay.Visible = true;
            _lblStatus.Text = "Synchronizing entire Domain Matrix...";

            try
            {
                // Both requests start before either is awaited, so they run concurrently.
                var groupsTask = _securityService.GetGroupListAsync();
                var usersTask = _securityService.GetUsersWithGroupsMapAsync();

                await Task.WhenAll(groupsTask, usersTask);

                // Reading Result cannot block here because Task.WhenAll has already finished both
                // tasks; a failure in either was thrown by the await into the catch block.
                var groups = groupsTask.Result;
                var userMap = usersTask.Result;

                _allUsersCache = userMap.Keys.OrderBy(x => x).ToList();

                _groupMembersCache.Clear();
                _dgvManageGroups.Rows.Clear();
                foreach (var g in groups)
                {
                    int idx = _dgvManageGroups.Rows.Add();
                    _dgvManageGroups.Rows[idx].Cells[0].Value = g.groupname;
                    _dgvManageGroups.Rows[idx].Cells[1].Value = g.description;
                    // The Tag keeps the description as loaded, and UpdateDescriptionsAsync
                    // compares the edited cell against it to decide which rows changed.
                    _dgvManageGroups.Rows[idx].Tag = g.description;
                    // Seeds every listed group with an empty member list so that groups without
                    // members still appear in the combo box and the export.
                    _groupMembersCache[g.groupname] = new List<string>();
                }

                // Inverts the user-to-groups map into group-to-users. Example: groups [A, B] and
                // users {u1: [A], u2: [A, C]} give A: [u1, u2], B: [], C: [u2]. C is added even
                // though it was not in the group list, so the status line reports 3 groups.
                foreach (var kvp in userMap)
                {
                    string username = kvp.Key;
                    foreach (var gName in kvp.Value)
                    {
                        if (!_groupMembersCache.ContainsKey(gName))
                            _groupMembersCache[gName] = new List<string>();

                        // The membership test ignores case, so one login listed twice under
                        // different casing is stored once.
                        if (!_groupMembersCache[gName].Contains(username, StringComparer.OrdinalIgnoreCase))
                            _groupMembersCache[gName].Add(username);
                    }
                }

                // Clearing the items also drops the current selection, so after a reload both
                // checklists stay empty until a group or user is picked again.
                _cmbTargetGroup.Items.Clear();
                foreach (var g in _groupMembersCache.Keys.OrderBy(x => x))
                    _cmbTargetGroup.Items.Add(g);

                _cmbTargetUser.Items.Clear();
                foreach (var u in _allUsersCache)
                    _cmbTargetUser.Items.Add(u);

                _lblStatus.Text = $"Matrix Synchronized. | {_allUsersCache.Count} Users | {_groupMembersCache.Count} Groups.";

                // Refresh both checklists against the new caches; with the selections just
                // cleared, this empties them.
                RenderGroupUsersClb();
                RenderUserGroupsClb();
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "Error: " + ex.Message;
                MessageBox.Show("Matrix Sync Failed: " + ex.Message, "API Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _progressOverlay.Visible = false;
            }
        }

        /// <summary>
        /// Fills the group checklist from the cache. In add mode it lists all users who are not
        /// members of the target group; in remove mode it lists the members. It then applies the
        /// search filter and relabels the action button.
        /// </summary>
        private void RenderGroupUsersClb()
        {
            // Event handlers can run during construction, before this list box exists.
            if (_clbGroupUsers == null) return;
            string targetGroup = _cmbTargetGroup.SelectedItem?.ToString();
            // Lower-casing the filter and each name below makes the search a case-insensitive
            // substring match.
            string filter = _txtSearchGroupUsers.Text.Trim().ToLower();

            _clbGroupUsers.Items.Clear();
            if (string.IsNullOrEmpty(targetGroup)) return;

            var existingMembers = _groupMembersCache.ContainsKey(targetGroup) ? _groupMembersCache[targetGroup] : new List<string>();
            // Example: all users [ann, bob, cy] and members [bob]. Add mode lists ann and cy,
            // remove mode lists bob, and filter "a" then narrows add mode to ann.
            IEnumerable<string> displayList = _rbAddUsers.Checked
                ? _allUsersCache.Where(u => !existingMembers.Contains(u, StringComparer.OrdinalIgnoreCase))
                : existingMembers;

            if (!string.IsNullOrEmpty(filter))
            {
                displayList = displayList.Where(u => u.ToLower().Contains(filter));
            }

            foreach (var user in displayList.OrderBy(x => x))
            {
                _clbGroupUsers.Items.Add(user);
            }

            // The button text follows the mode so the label matches what
            // ExecuteGroupUsersActionAsync will do.
            if (_rbAddUsers.Checked)
                _btnExecuteGroupUsers.Text = "Add Selected Users to Group";
            else
                _btnExecuteGroupUsers.Text = "Remove Selected Users from Group";
        }

        /// <summary>
        /// Lists every cached group that matches the filter, each checked when the target user is
        /// already a member. These check states are the baseline that ExecuteUserGroupsActionAsync
        /// compares against.
        /// </summary>
        private void RenderUserGroupsClb()
        {
            if (_clbUserGroups == null) return;
            string targetUser = _cmbTargetUser.SelectedItem?.ToString();
            string filter = _txtSearchUserGroups.Text.Trim().ToLower();

            _clbUserGroups.Items.Clear();
            if (string.IsNullOrEmpty(targetUser)) return;

            var allGroups = _groupMembersCache.Keys.OrderBy(x => x).ToList();

            if (!string.IsNullOrEmpty(filter))
            {
                allGroups = allGroups.Where(g => g.ToLower().Contains(filter)).ToList();
            }

            foreach (var g in allGroups)
            {
                // The key comes from the cache's own key list, so the indexer cannot miss.
                bool isChecked = _groupMembersCache[g].Contains(targetUser, StringComparer.OrdinalIgnoreCase);
                _clbUserGroups.Items.Add(g, isChecked);
            }
        }

        /// <summary>
        /// Sends every checked user to one bulk add or remove call for the selected group,
        /// depending on the radio mode, then reloads the caches if the call returns true.
        /// </summary>
        private async Task ExecuteGroupUsersActionAsync()
        {
            string targetGroup = _cmbTargetGroup.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(targetGroup)) return;

            List<string> users = new List<string>();
            // CheckedItems holds only items currently in the list, so users hidden by the search
            // filter are never sent.
            foreach (var item in _clbGroupUsers.CheckedItems)
            {
                users.Add(item.ToString());
            }

            if (users.Count == 0)
            {
                MessageBox.Show("Please check at least one user to execute against.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string actionName = _rbAddUsers.Checked ? "Adding" : "Removing";
            _progressOverlay.Visible = true;
            _lblStatus.Text = $"{actionName} {users.Count} users {(actionName == "Adding" ? "to" : "from")} {targetGroup}...";

            try
            {
                bool res;
                // The mode is read again here, not taken from actionName, but both come from the
                // same radio state.
                if (_rbAddUsers.Checked)
                    res = await _securityService.AddUsersToGroupInBulkAsync(targetGroup, users);
                else
                    res = await _securityService.RemoveUsersFromGroupInBulkAsync(targetGroup, users);

                // A false result skips the success message and the reload, and the status text
                // keeps the in-progress message.
                if (res)
                {
                    _lblStatus.Text = "Users API injected successfully.";
                    // The verb comes from the action name: "Adding" becomes "added" and "Removing"
                    // becomes "removed", giving for example "3 user(s) added to Sales".
                    MessageBox.Show($"{users.Count} user(s) {actionName.ToLower().Replace("ing", "ed")} {(actionName == "Adding" ? "to" : "from")} {targetGroup}.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // LoadMasterDataAsync shows and hides the overlay itself; the finally block
                    // below then hides it again.
                    await LoadMasterDataAsync(); // refresh cache
                }
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "Error: " + ex.Message;
                MessageBox.Show("Failed during " + actionName.ToLower() + ": " + ex.Message, "API Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _progressOverlay.Visible = false;
            }
        }

        /// <summary>
        /// Compares each visible checkbox with the cached membership of the selected user and
        /// applies only the differences, one group and one call at a time. Failures are collected
        /// rather than stopping the run.
        /// </summary>
        private async Task ExecuteUserGroupsActionAsync()
        {
            string targetUser = _cmbTargetUser.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(targetUser)) return;

            List<string> groupsToAddTo = new List<string>();
            List<string> groupsToRemoveFrom = new List<string>();

            // Delta calculation from the check states against the cached memberships
            for (int i = 0; i < _clbUserGroups.Items.Count; i++)
            {
                string gName = _clbUserGroups.Items[i].ToString();
                bool isCheckedInUI = _clbUserGroups.GetItemChecked(i);

                bool existsInDb = _groupMembersCache.ContainsKey(gName) && _groupMembersCache[gName].Contains(targetUser, StringComparer.OrdinalIgnoreCase);

                if (isCheckedInUI && !existsInDb)
                    groupsToAddTo.Add(gName);

                if (!isCheckedInUI && existsInDb)
                    groupsToRemoveFrom.Add(gName);
            }

            if (groupsToAddTo.Count == 0 && groupsToRemoveFrom.Count == 0)
            {
                MessageBox.Show("No delta changes detected. Modification array is empty.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _progressOverlay.Visible = true;
            _lblStatus.Text = $"Injecting Deltas: Adding ({groupsToAddTo.Count}) | Removing ({groupsToRemoveFrom.Count})";

            try
            {
                int successCount = 0;
                List<string> errors = new List<string>();

                foreach (var g in groupsToAddTo)
                {
                    try
                    {
                        // The return value is not checked; a call counts as a success whenever it
                        // does not throw.
                        await _securityService.AddUsersToGroupInBulkAsync(g, new List<string> { targetUser });
                        successCount++;
                    }
                    catch (Exception ex) { errors.Add("Add to '" + g + "' failed: " + ex.Message); }
                }

                foreach (var g in groupsToRemoveFrom)
                {
                    try
                    {
                        await _securityService.RemoveUsersFromGroupInBulkAsync(g, new List<string> { targetUser });
                        successCount++;
                    }
                    catch (Exception ex) { errors.Add("Remove from '" + g + "' failed: " + ex.Message); }
                }

                _lblStatus.Text = $"Resolved {successCount} deltas.";

                if (errors.Count > 0)
                {
                    // Shows at most the first five errors, with "..." added when there are more.
                    MessageBox.Show(
                        $"Successfully applied {successCount} delta(s).\n\nHowever, {errors.Count} error(s) occurred:\n" + string.Join("\n", errors.Take(5)) + (errors.Count > 5 ? "\n..." : ""),
                        "Partial Success", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    MessageBox.Show($"Successfully applied delta. Added to {groupsToAddTo.Count} and Removed from {groupsToRemoveFrom.Count} groups.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                // Reloads even after a partial failure, so the checklist shows the server's real
                // state rather than the user's unsent checks.
                await LoadMasterDataAsync(); // refresh cache
            }
            catch (Exception ex)
            {
                MessageBox.Show("Delta Injection halted due to critical Error: " + ex.Message, "API Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _progressOverlay.Visible = false;
            }
        }

        /// <summary>
        /// Handles Ctrl+V paste and blocks the Delete key on the manage grid; both grids share this
        /// handler.
        /// </summary>
        private void Dgv_KeyDown(object sender, KeyEventArgs e)
        {
            // Handle Excel Paste: Ctrl + V
            if (e.Control && e.KeyCode == Keys.V)
            {
                DataGridView dgv = sender as DataGridView;
                if (dgv == null) return;

                try
                {
                    // Clipboard access can throw, for example when another program holds the
                    // clipboard; the empty catch below drops the paste silently in that case.
                    string clipboardText = Clipboard.GetText();
                    if (string.IsNullOrEmpty(clipboardText)) return;

                    // Split on any line ending
                    string[] lines = clipboardText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                    // With no current cell, pasting starts at the last row, which is the blank new
                    // row when AllowUserToAddRows is on.
                    int currentRowIndex = dgv.CurrentCell?.RowIndex ?? (dgv.Rows.Count - 1);
                    int currentColIndex = dgv.CurrentCell?.ColumnIndex ?? 0;

                    foreach (string line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        string[] cells = line.Split('\t');

                        // Add row if we run out of space
                        if (currentRowIndex >= dgv.Rows.Count - 1 && dgv.AllowUserToAddRows)
                        {
                            dgv.Rows.Add();
                        }

                        for (int i = 0; i < cells.Length; i++)
                        {
                            int targetCol = currentColIndex + i;
                            // Cells past the last column are dropped, and read-only cells are
                            // skipped.
                            if (targetCol < dgv.Columns.Count && !dgv.Columns[targetCol].ReadOnly)
                            {
                                dgv.Rows[currentRowIndex].Cells[targetCol].Value = cells[i].Trim();
                            }
                        }
                        currentRowIndex++;
                    }
                }
                catch { /* Ignore clipboard paste errors */ }

                // Marked handled even when the paste failed or was skipped, so the grid's own
                // Ctrl+V handling does not run as well.
                e.Handled = true;
            }

            // Block deletion
            if (e.KeyCode == Keys.Delete && sender == _dgvManageGroups)
            {
                e.Handled = true;
                MessageBox.Show("Please use the 'Delete Selected Groups' button.", "Restricted", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Collects the non-blank rows of the create grid into one bulk create request. When the
        /// call returns true, the grid is cleared and the caches reloaded.
        /// </summary>
        private async Task CreateGroupsAsync()
        {
            List<SecurityService.GroupCreationRequest> req = new List<SecurityService.GroupCreationRequest>();
            foreach (DataGridViewRow r in _dgvNewGroups.Rows)
            {
                if (r.IsNewRow) continue;
                string g = r.Cells[0].Value?.ToString()?.Trim();
                string d = r.Cells[1].Value?.ToString()?.Trim();
                // Rows with a blank name are skipped, and a blank description is replaced with
                // "API Create". Names are sent as typed, so duplicates in the grid go to the
                // server unchanged.
                if (!string.IsNullOrEmpty(g)) req.Add(new SecurityService.GroupCreationRequest { groupname = g, description = string.IsNullOrEmpty(d) ? "API Create" : d });
            }
            // With nothing to create it returns without any message or server call.
            if (req.Count == 0) return;
            _progressOverlay.Visible = true;
            try
            {
                if (await _securityService.CreateGroupsInBulkAsync(req))
                {
                    _dgvNewGroups.Rows.Clear();
                    await LoadMasterDataAsync();
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
            finally { _progressOverlay.Visible = false; }
        }

        /// <summary>
        /// Sends one description update for each manage-grid row whose trimmed description differs
        /// from the value stored in its Tag at load time.
        /// </summary>
        private async Task UpdateDescriptionsAsync()
        {
            var updates = new List<Tuple<string, string>>();
            foreach (DataGridViewRow r in _dgvManageGroups.Rows)
            {
                if (r.IsNewRow) continue;
                string g = r.Cells[0].Value?.ToString()?.Trim();
                string desc = r.Cells[1].Value?.ToString()?.Trim() ?? "";
                if (!string.IsNullOrEmpty(g))
                {
                    // A null Tag or cell both count as "", so a row loaded without a description
                    // and left empty is not sent. Example: Tag "Ops" and cell " Ops " trim to
                    // equal values and are skipped.
                    string oldDesc = r.Tag?.ToString() ?? "";
                    if (desc != oldDesc) updates.Add(Tuple.Create(g, desc));
                }
            }
            if (updates.Count == 0) return;

            _progressOverlay.Visible = true;
            try
            {
                // Updates run one after another; an exception stops the rest, skips the reload,
                // and leaves earlier updates applied.
                foreach (var u in updates)
                {
                    await _securityService.UpdateGroupDescriptionInBulkAsync(u.Item1, u.Item2);
                }
                await LoadMasterDataAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
            finally { _progressOverlay.Visible = false; }
        }

        /// <summary>
        /// Deletes the groups in the fully selected manage-grid rows in one bulk call, after a
        /// Yes/No confirmation.
        /// </summary>
        private async Task DeleteSelectedGroupsAsync()
        {
            List<string> selected = new List<string>();
            foreach (DataGridViewRow r in _dgvManageGroups.SelectedRows)
            {
                // Full-row selection mode means SelectedRows holds each highlighted row; the new
                // row and rows with an empty name cell are skipped.
                if (!r.IsNewRow && r.Cells[0].Value != null) selected.Add(r.Cells[0].Value.ToString());
            }
            if (selected.Count == 0) return;
            if (MessageBox.Show("Delete selected groups?", "Confirm", MessageBoxButtons.YesNo) != DialogResult.Yes) return;

            _progressOverlay.Visible = true;
            try
            {
                if (await _securityService.DeleteGroupsInBulkAsync(selected)) await LoadMasterDataAsync();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
            finally { _progressOverlay.Visible = false; }
        }

        /// <summary>
        /// Flattens the group cache into a two-column table with a header row, one row per
        /// membership, and writes it to a new worksheet named "Group User Matrix".
        /// </summary>
        private async Task ExportReportAsync()
        {
            if (_groupMembersCache.Count == 0) {
                MessageBox.Show("Please load and synchronize data first.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            
            _progressOverlay.Visible = true;
            _lblStatus.Text = "Generating Report...";
            
            try
            {
                int totalRows = 0;
                // A group with no members still takes one row. Example: A: [u1, u2] and B: [] give
                // 3 data rows, so the array is 4 by 2 with the header.
                foreach (var grp in _groupMembersCache)
                {
                    if (grp.Value.Count == 0) 
                        totalRows += 1;
                    else 
                        totalRows += grp.Value.Count;
                }
                
                object[,] data = new object[totalRows + 1, 2];
                data[0, 0] = "Group Name";
                data[0, 1] = "User Login";
                int rowIdx = 1;
                
                // Nothing between the two loops changes the dictionary, so this pass visits groups
                // in the same order as the counting pass and fills exactly totalRows rows. Groups
                // come in dictionary order, not sorted.
                foreach (var grp in _groupMembersCache)
                {
                    string g = grp.Key;
                    var members = grp.Value;
                    if (members.Count == 0)
                    {
                        data[rowIdx, 0] = g;
                        data[rowIdx, 1] = "(No Members)";
                        rowIdx++;
                    }
                    else
                    {
                        foreach (var m in members)
                        {
                            data[rowIdx, 0] = g;
                            data[rowIdx, 1] = m;
                            rowIdx++;
                        }
                    }
                }
                
                // The Excel write runs on a thread-pool thread so the form keeps painting the
                // overlay while the sheet is filled.
                await Task.Run(() => ExcelHelper.WriteDataToNewSheet(data, "Group User Matrix"));
                _lblStatus.Text = "Report Exported Successfully.";
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "Export Error: " + ex.Message;
                System.Windows.Forms.MessageBox.Show("Failed to export report: " + ex.Message, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally { _progressOverlay.Visible = false; }
        }

        #endregion
    }
}

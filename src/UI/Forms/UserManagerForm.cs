/*
 * Shows the users returned by the EPM client in a filterable, colour-coded grid and exports the
 * visible rows to an Excel worksheet. When the form loads, LoadUsers fetches users, last-login
 * times and role assignments in parallel and merges them into UserViewItem rows.
 * UpdateStatsAndGrid then fills the clickable counters and the grid. Each counter click re-filters
 * the cached _allUsers list through FilterUsers, which also records the filter name used to title
 * the exported sheet. The export reads the grid's current rows, so it follows whatever filter and
 * column sort are on screen.
 */
using Captain_EPM_Addin;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace Captain_EPM_Addin.UI.Forms
{
    /// <summary>
    /// One display row for the grid, built in LoadUsers; the string properties are already
    /// formatted for display and the last three fields drive filtering, counting and row colours.
    /// </summary>
    public class UserViewItem
    {
        public string UserName { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string LastLogin { get; set; }
        public string Roles { get; set; }
        public string Groups { get; set; }
        public string Status { get; set; }
        
        // Hidden helper calculation fields
        public double DaysSinceLogin { get; set; }
        /// <summary>
        /// True when the login report has no timestamp for the user; DaysSinceLogin then stays at
        /// 99999, so it also passes every "more than N days" test.
        /// </summary>
        public bool IsNeverLoggedIn { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Every loaded user is kept in _allUsers so that counter clicks can filter locally without
    /// another server call.
    /// </summary>
    public class UserManagerForm : CaptainForm
    {
        private DataGridView dgvUsers;
        private ModernButton btnRefresh;
        private ModernButton btnExportToSheet;
        private FlowLayoutPanel statsPanel;
        private WaveProgressOverlay _progressOverlay;
        
        private EpmClient _client;
        private Excel.Workbook _originalWorkbook;
        private List<UserViewItem> _allUsers = new List<UserViewItem>();
        /// <summary>
        /// Holds whatever list was last bound to the grid; BindGrid is the only place that assigns
        /// it.
        /// </summary>
        private List<UserViewItem> _currentFilteredUsers = new List<UserViewItem>();
        /// <summary>
        /// Becomes the base of the exported sheet name, so it must track the last filter applied.
        /// </summary>
        private string _currentFilterName = "All Users";

        private Label lblTotal, lblActive, lblInactive60, lblInactive90, lblSavings;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// InitializeComponent has to run first because it creates the components container that
        /// Dispose releases. The workbook is captured before the form takes focus, so that Excel's
        /// active workbook at that moment becomes the export target.
        /// </summary>
        public UserManagerForm(EpmClient client)
        {
            InitializeComponent();
            _client = client;
            CaptureOriginalWorkbook();
            SetupModernUI();

            this.Load += async (s, e) => await LoadUsers();
        }

        /// <summary>
        /// Any COM error is swallowed and _originalWorkbook stays null; ExportToNewSheet then falls
        /// back to the active workbook or a new one.
        /// </summary>
        private void CaptureOriginalWorkbook()
        {
            try
            {
                Excel.Application excelApp = Globals.ThisAddIn.Application;
                if (excelApp.Workbooks.Count > 0)
                {
                    _originalWorkbook = excelApp.ActiveWorkbook;
                }
            }
            catch { }
        }

        private void SetupModernUI()
        {
            this.Text = "User Management & Deprovisioning";
            this.Size = new System.Drawing.Size(1300, 800);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimizeBox = true;
            this.MaximizeBox = false;

            // 1. Top Toolbar
            Panel toolbar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 66,
                BackColor = ThemeManager.Dark.Surface,
                Padding = new Padding(10)
            };
            
            // Draws a one-pixel bottom border at Height - 1, the last visible pixel row of the
            // toolbar.
            toolbar.Paint += (s, e) => {
                using (Pen borderPen = new Pen(ThemeManager.Dark.Border, 1))
                {
                    e.Graphics.DrawLine(borderPen, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1);
                }
            };

            // Left Actions
            FlowLayoutPanel leftActions = new FlowLayoutPanel
            {
                Dock = DockStyle.Left,
                Width = 600,
                AutoSize = false,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(5, 8, 0, 0),
                BackColor = Color.Transparent
            };

            // Refresh reloads everything from the server. LoadUsers disables this button until it
            // finishes, which prevents overlapping loads.
            btnRefresh = CreateButton("Refresh", ModernButton.ButtonStyle.DarkGhost);
            btnRefresh.Click += async (s, e) => await LoadUsers();

            btnExportToSheet = CreateButton("Export to Excel", ModernButton.ButtonStyle.DarkPrimary);
            btnExportToSheet.Width = 160;
            btnExportToSheet.Click += (s, e) => ExportToNewSheet();

            // Loader overlay, parented directly to the form
            _progressOverlay = new WaveProgressOverlay
            {
                Visible = false,
                Dock = DockStyle.Fill
            };

            leftActions.Controls.Add(btnRefresh);
            leftActions.Controls.Add(btnExportToSheet);

            // Right Stats
            statsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 18, 10, 0),
                BackColor = Color.Transparent
            };

            lblSavings = CreateStatLabel("Potential Savings", "0", ThemeManager.SuccessColor, true);
            lblInactive90 = CreateStatLabel("Inactive 90d", "0", ThemeManager.WarningColor, true);
            // Inactive 60d has no theme colour, so it uses an explicit amber.
            lblInactive60 = CreateStatLabel("Inactive 60d", "0", Color.FromArgb(234, 179, 8), true);
            lblActive = CreateStatLabel("Active", "0", ThemeManager.Dark.Accent, true);
            lblTotal = CreateStatLabel("Total Users", "0", ThemeManager.Dark.TextMuted, true);

            // Potential Savings counts only users whose status is still active and who have either
            // never logged in or last logged in more than 90 days ago. The two Inactive filters
            // ignore the status, so they also include users already marked inactive.
            lblSavings.Click += (s, e) => FilterUsers(u => (u.IsNeverLoggedIn || u.DaysSinceLogin > 90) && u.IsActive, "Potential Savings");
            lblInactive90.Click += (s, e) => FilterUsers(u => u.DaysSinceLogin > 90 || u.IsNeverLoggedIn, "Inactive 90d");
            lblInactive60.Click += (s, e) => FilterUsers(u => u.DaysSinceLogin > 60 || u.IsNeverLoggedIn, "Inactive 60d");
            lblActive.Click += (s, e) => FilterUsers(u => u.IsActive, "Active Users");
            lblTotal.Click += (s, e) => FilterUsers(u => true, "All Users");

            // Note: statsPanel is RightToLeft, so controls added are placed from right to left
            statsPanel.Controls.Add(lblSavings);
            // With RightToLeft flow, Savings, added first, ends up rightmost, and Total, added
            // last, ends up leftmost.
            statsPanel.Controls.Add(lblInactive90);
            statsPanel.Controls.Add(lblInactive60);
            statsPanel.Controls.Add(lblActive);
            statsPanel.Controls.Add(lblTotal);

            // statsPanel is added first so it docks to the right before leftActions docks to the
            // left.
            toolbar.Controls.Add(statsPanel);
            toolbar.Controls.Add(leftActions);

            // 2. DataGridView
            Panel gridContainer = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 15, 10, 10),
                BackColor = ThemeManager.Dark.Background
            };

            // The grid is read-only, and its rows are added by BindGrid rather than through data
            // binding.
            dgvUsers = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                ReadOnly = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                ColumnHeadersVisible = true,
                BorderStyle = BorderStyle.None
            };
            
            // DoubleBuffered is a protected property, so reflection is used to turn it on and
            // reduce flicker while the coloured rows repaint.
            typeof(DataGridView).InvokeMember("DoubleBuffered", 
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.SetProperty, 
                null, dgvUsers, new object[] { true });

            ThemeManager.StyleDarkDataGridView(dgvUsers);

            // The column order here must match the value order in BindGrid's Rows.Add and the 8
            // columns read by ExportDataToWorksheet. LoadUsers also sorts on column 0 and assumes
            // it holds the username.
            AddGridColumn("UserName", "Username", 150);
            AddGridColumn("Email", "Email", 200);
            AddGridColumn("FirstName", "First Name", 100);
            AddGridColumn("LastName", "Last Name", 100);
            AddGridColumn("LastLogin", "Last Login", 140);
            AddGridColumn("Roles", "Assigned Roles", 150);
            AddGridColumn("Groups", "Groups", 120);
            AddGridColumn("Status", "Status", 80);

            gridContainer.Controls.Add(dgvUsers);

            // Docking is resolved in reverse z-order. Sending the toolbar to the back docks it at
            // the top first, and the grid container then fills the space left below it. The
            // overlay is brought to the very front, so when it is visible it covers the whole
            // form.
            this.Controls.Add(toolbar);
            this.Controls.Add(gridContainer);
            this.Controls.Add(_progressOverlay);

            toolbar.SendToBack();
            gridContainer.BringToFront();
            _progressOverlay.BringToFront();
        }

        private ModernButton CreateButton(string text, ModernButton.ButtonStyle style)
        {
            return new ModernButton
            {
                Text = text,
                Style = style,
                Width = 140,
                Height = 34,
                Margin = new Padding(0, 0, 10, 0),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
        }

        /// <summary>
        /// Automatic sort mode sorts by the displayed string, so Last Login sorts correctly only
        /// because it uses the yyyy-MM-dd HH:mm format.
        /// </summary>
        private void AddGridColumn(string name, string header, int width)
        {
            var col = new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                Width = width,
                SortMode = DataGridViewColumnSortMode.Automatic
            };
            dgvUsers.Columns.Add(col);
        }

        /// <summary>
        /// Non-clickable labels get the default cursor and no hover underline. Each hover builds a
        /// new Font from the current one, adding or removing only the underline.
        /// </summary>
        private Label CreateStatLabel(string title, string value, Color color, bool clickable = false)
        {
            Label lbl = new Label
            {
                AutoSize = true,
                Text = $"{title}: {value}",
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = color,
                BackColor = Color.Transparent,
                Margin = new Padding(15, 8, 0, 0),
                Cursor = clickable ? Cursors.Hand : Cursors.Default
            };
            
            if (clickable)
            {
                lbl.MouseEnter += (s, e) => {
                    lbl.Font = new Font(lbl.Font, FontStyle.Bold | FontStyle.Underline);
                };
                lbl.MouseLeave += (s, e) => {
                    lbl.Font = new Font(lbl.Font, FontStyle.Bold);
                };
            }
            
            return lbl;
        }

        /// <summary>
        /// Only the Savings counter gets a unit suffix, and only when it is above zero. For
        /// example, 3 gives "Potential Savings: 3 licenses", while 0 stays "Potential Savings: 0".
        /// </summary>
        private void UpdateStat(Label label, string title, int value)
        {
            label.Text = $"{title}: {value}";
            if (title.Contains("Savings") && value > 0) 
            {
                label.Text += " licenses";
            }
        }

        /// <summary>
        /// Clears the cached users and the grid before fetching, so a failed load leaves an empty
        /// grid rather than stale rows.
        /// </summary>
        private async Task LoadUsers()
        {
            try
            {
                btnRefresh.Enabled = false;
                _progressOverlay.Visible = true;
                
                _allUsers.Clear();
                dgvUsers.Rows.Clear();
                lblTotal.Text = "Loading...";

                // The three requests start without awaiting one another, so they run concurrently.
                // Reading .Result afterwards does not block, because Task.WhenAll has already
                // completed; if any request fails, WhenAll throws into the catch below.
                var usersTask = _client.GetUsersAsync();
                // 90 is passed to the login-report call; the same number is the threshold of the
                // Inactive 90d and Savings rules.
                var loginReportTask = _client.GetUserLoginReportAsync(90);
                var rolesMapTask = _client.GetUserRolesMapAsync();

                await Task.WhenAll(usersTask, loginReportTask, rolesMapTask);

                var usersJArray = usersTask.Result;
                var loginReport = loginReportTask.Result;
                var rolesMap = rolesMapTask.Result;

                // Build temporary list of user items
                List<UserViewItem> tempAllUsers = new List<UserViewItem>();
                if (usersJArray != null && usersJArray.Count > 0)
                {
                    foreach (var u in usersJArray)
                    {
                        UserViewItem item = new UserViewItem();
                        item.UserName = u["userName"]?.ToString() ?? "N/A";
                        item.Email = u["email"]?.ToString() ?? "N/A";
                        item.FirstName = u["firstName"]?.ToString() ?? "N/A";
                        item.LastName = u["lastName"]?.ToString() ?? "N/A";
                        // The active flag is compared as a string; a JSON boolean true renders as
                        // "True". A missing, false or non-boolean value therefore becomes
                        // "Inactive".
                        item.Status = u["active"]?.ToString() == "True" ? "Active" : "Inactive";
                        item.IsActive = (item.Status == "Active");
                        
                        // Last Login logic
                        item.LastLogin = "Never";
                        // 99999 days is the never-logged-in marker and keeps such users above
                        // every day threshold. A user missing from the report, or present with a
                        // null time, is treated the same way.
                        item.DaysSinceLogin = 99999;
                        bool found = loginReport.TryGetValue(item.UserName, out DateTime? lastLogin);
                        if (found && lastLogin.HasValue)
                        {
                            item.LastLogin = lastLogin.Value.ToString("yyyy-MM-dd HH:mm");
                            // Fractional days since the login, measured from UtcNow. For example,
                            // a login 100.4 days ago gives 100.4, which is above both 60 and 90,
                            // so the row is orange and counts toward both Inactive counters.
                            item.DaysSinceLogin = (DateTime.UtcNow - lastLogin.Value).TotalDays;
                            item.IsNeverLoggedIn = false;
                        }
                        else
                        {
                            item.IsNeverLoggedIn = true;
                        }

                        // Roles & Groups logic
                        HashSet<string> rolesSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var jArrRoles = u["roles"] as JArray;
                        if (jArrRoles != null)
                        {
                            foreach (var r in jArrRoles) rolesSet.Add(r.ToString());
                        }

                        // The roles map is keyed by the user's display name, which is "N/A" when
                        // userName was missing.
                        if (rolesMap.ContainsKey(item.UserName))
                        {
                            foreach (var r in rolesMap[item.UserName]) rolesSet.Add(r);
                        }

                        List<string> mappedRoles = new List<string>();
                        foreach (var r in rolesSet)
                        {
                            // Three known role names are shortened or normalised; every other role
                            // name passes through unchanged.
                            if (r.Equals("Service Administrator", StringComparison.OrdinalIgnoreCase)) mappedRoles.Add("Admin");
                            else if (r.Equals("Power User", StringComparison.OrdinalIgnoreCase)) mappedRoles.Add("Poweruser");
                            else if (r.Equals("Planner", StringComparison.OrdinalIgnoreCase)) mappedRoles.Add("Planner");
                            else mappedRoles.Add(r);
                        }
                        // Sorting gives a stable display order for the comma-joined list; an empty
                        // set shows as "None".
                        mappedRoles.Sort();
                        item.Roles = mappedRoles.Count > 0 ? string.Join(", ", mappedRoles) : "None";

                        var jArrGroups = u["groups"] as JArray;
                        if (jArrGroups != null && jArrGroups.Count > 0)
                        {
                            // Unlike roles, groups are neither deduplicated nor sorted; they keep
                            // the server's order.
                            IEnumerable<string> groupStrings = jArrGroups.Select(g => g.ToString());
                            item.Groups = string.Join(", ", groupStrings);
                        }
                        else
                        {
                            item.Groups = "None";
                        }

                        tempAllUsers.Add(item);
                    }
                }

                // Marshal results back to UI Thread
                if (this.IsDisposed) return;
                // Invoke runs the grid and label updates on the thread that owns the form's
                // controls.
                this.Invoke(new Action(() => {
                    _allUsers.AddRange(tempAllUsers);
                    if (_allUsers.Count > 0)
                    {
                        UpdateStatsAndGrid(_allUsers);
                        
                        // Sort default by Username
                        dgvUsers.Sort(dgvUsers.Columns[0], System.ComponentModel.ListSortDirection.Ascending);
                    }
                    else
                    {
                        // The counters keep their old values here; only the Total label shows the
                        // empty result.
                        lblTotal.Text = "No users found.";
                    }
                }));
            }
            catch (Exception ex)
            {
                if (!this.IsDisposed) this.Invoke(new Action(() => {
                    MessageBox.Show("Error loading users:\n" + ex.Message, "Error");
                }));
            }
            finally
            {
                // Runs on success and on failure, so the overlay never stays up and Refresh is
                // always re-enabled while the form exists.
                if (!this.IsDisposed) this.Invoke(new Action(() => {
                    btnRefresh.Enabled = true;
                    _progressOverlay.Visible = false;
                }));
            }
        }

        /// <summary>
        /// Only the grid changes; the counters keep showing totals for all loaded users.
        /// </summary>
        private void FilterUsers(Func<UserViewItem, bool> predicate, string filterName)
        {
            _currentFilterName = filterName;
            var filtered = _allUsers.Where(predicate).ToList();
            BindGrid(filtered);
        }

        /// <summary>
        /// Each count uses the same condition as the matching counter-click filter, so clicking a
        /// counter shows exactly that many rows.
        /// </summary>
        private void UpdateStatsAndGrid(List<UserViewItem> items)
        {
            int total = items.Count;
            int active = items.Count(u => u.IsActive);
            int inactive90 = items.Count(u => u.DaysSinceLogin > 90 || u.IsNeverLoggedIn);
            int inactive60 = items.Count(u => u.DaysSinceLogin > 60 || u.IsNeverLoggedIn);
            int savings = items.Count(u => u.IsActive && (u.DaysSinceLogin > 90 || u.IsNeverLoggedIn));
            
            UpdateStat(lblTotal, "Total Users", total);
            UpdateStat(lblActive, "Active", active);
            UpdateStat(lblInactive90, "Inactive 90d", inactive90);
            UpdateStat(lblInactive60, "Inactive 60d", inactive60);
            UpdateStat(lblSavings, "Potential Savings", savings);

            BindGrid(items);
        }

        /// <summary>
        /// Rows are rebuilt from scratch on every call, and each row is coloured by how long ago
        /// the user last logged in.
        /// </summary>
        private void BindGrid(List<UserViewItem> users)
        {
            _currentFilteredUsers = users;
            dgvUsers.Rows.Clear();
            foreach (var item in users)
            {
                int rowIndex = dgvUsers.Rows.Add(
                    item.UserName, item.Email, item.FirstName, item.LastName,
                    item.LastLogin, item.Roles, item.Groups, item.Status);

                var row = dgvUsers.Rows[rowIndex];
                
                // Color coding per user requirement based on Dark theme
                Color rowBack = ThemeManager.Dark.Surface;
                Color rowFore = ThemeManager.Dark.TextPrimary;

                // The checks are ordered from most severe to least. Never-logged-in users are red,
                // even though their 99999 days would also pass the day checks. Anything at 60 days
                // or fewer, such as 45.2, falls through to green whatever the account status.
                if (item.IsNeverLoggedIn)
                {
                    rowBack = Color.FromArgb(127, 29, 29); // Dark Red background
                    rowFore = Color.FromArgb(254, 202, 202); // Light Pink text
                }
                else if (item.DaysSinceLogin > 90)
                {
                    rowBack = Color.FromArgb(124, 45, 18); // Dark Orange background
                    rowFore = Color.FromArgb(254, 215, 170); // Light Orange text
                }
                else if (item.DaysSinceLogin > 60)
                {
                    rowBack = Color.FromArgb(113, 63, 18); // Dark Yellow background
                    rowFore = Color.FromArgb(254, 240, 138); // Light Yellow text
                }
                else
                {
                    rowBack = Color.FromArgb(6, 78, 59); // Dark Green background
                    rowFore = Color.FromArgb(167, 243, 208); // Light Green text
                }

                row.DefaultCellStyle.BackColor = rowBack;
                row.DefaultCellStyle.ForeColor = rowFore;
                // The selected row is drawn 20% lighter than its own colour, so it keeps its
                // severity hue.
                row.DefaultCellStyle.SelectionBackColor = ControlPaint.Light(rowBack, 0.2f);
                row.DefaultCellStyle.SelectionForeColor = Color.White;
            }
            // Clear any default selection state (ClearSelection removes the highlight, while CurrentCell = null hides focus dotted rects)
            dgvUsers.ClearSelection();
            dgvUsers.CurrentCell = null;
        }

        /// <summary>
        /// Exports only the rows currently in the grid, in their on-screen order, including any
        /// column sort the user applied.
        /// </summary>
        private void ExportDataToWorksheet(Excel.Worksheet ws)
        {
            ws.Cells[1, 1] = "Username";
            ws.Cells[1, 2] = "Email";
            ws.Cells[1, 3] = "First Name";
            ws.Cells[1, 4] = "Last Name";
            ws.Cells[1, 5] = "Last Login";
            ws.Cells[1, 6] = "Assigned Roles";
            ws.Cells[1, 7] = "Groups";
            ws.Cells[1, 8] = "Status";

            var headerRow = ws.Range["A1", "H1"];
            headerRow.Font.Bold = true;
            // Excel's Interior.Color expects an OLE colour value, so the .NET colours are
            // converted with ColorTranslator.ToOle.
            headerRow.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(10, 24, 61));
            headerRow.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);

            if (dgvUsers.Rows.Count > 0)
            {
                // All cells are collected in one 2D array so that a single Value2 assignment
                // writes every row in one COM call instead of one call per cell. Null cells are
                // written as empty strings.
                object[,] data = new object[dgvUsers.Rows.Count, 8];
                for (int i = 0; i < dgvUsers.Rows.Count; i++)
                {
                    for (int j = 0; j < 8; j++)
                    {
                        data[i, j] = dgvUsers.Rows[i].Cells[j].Value?.ToString() ?? "";
                    }
                }

                // Resizing from A2 gives a block exactly rows × 8, directly below the header row.
                Excel.Range outputRange = ws.Range["A2"].get_Resize(dgvUsers.Rows.Count, 8);
                outputRange.Value2 = data;
            }
            ws.Columns.AutoFit();
        }

        private void ExportToNewSheet()
        {
            try
            {
                Excel.Application excelApp = Globals.ThisAddIn.Application;
                Excel.Workbook wb = null;

                // Reading Name is a probe: it throws if the captured workbook has been closed
                // since the form opened, and the reference is then dropped.
                if (_originalWorkbook != null)
                {
                    try
                    {
                        string name = _originalWorkbook.Name;
                        wb = _originalWorkbook;
                    }
                    catch
                    {
                        _originalWorkbook = null;
                    }
                }

                // Falls back to whichever workbook is active, or creates a new one when none is
                // open.
                if (wb == null)
                {
                    if (excelApp.ActiveWorkbook != null)
                        wb = excelApp.ActiveWorkbook;
                    else
                        wb = excelApp.Workbooks.Add();
                }

                Excel.Worksheet ws = (Excel.Worksheet)wb.Worksheets.Add();
                
                // Characters Excel rejects in sheet names (: \ / ? * [ ]) become spaces, and the
                // name is cut to Excel's 31-character limit.
                string baseSheetName = Regex.Replace(_currentFilterName, @"[:\\/?*\[\]]", " ");
                if (baseSheetName.Length > 31) 
                    baseSheetName = baseSheetName.Substring(0, 31);
                    
                int suffix = 1;
                string targetSheetName = baseSheetName;
                bool saved = false;
                // Renaming throws when the name is already taken. Each retry keeps at most 28
                // characters of the base and adds a space and a counter: if "Inactive 90d" exists,
                // the next try is "Inactive 90d 1", then "Inactive 90d 2".
                while (!saved)
                {
                    try
                    {
                        ws.Name = targetSheetName;
                        saved = true;
                    }
                    catch
                    {
                        targetSheetName = $"{baseSheetName.Substring(0, Math.Min(baseSheetName.Length, 28))} {suffix++}";
                    }
                }

                ExportDataToWorksheet(ws);
                
                // The message uses the final name after any suffixing, and the workbook that
                // actually received the sheet.
                MessageBox.Show($"Exported '{_currentFilterName}' to Sheet '{targetSheetName}' in '{wb.Name}'!");
            }
            catch (Exception ex)
            {
                // Any COM failure during the export is reported here; a sheet already added stays
                // in the workbook.
                MessageBox.Show("Error exporting: " + ex.Message);
            }
        }

        /// <summary>
        /// components holds only the container created in InitializeComponent; the base Dispose
        /// handles the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The size and title set here are replaced by SetupModernUI, which runs right after this
        /// in the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Text = "UserManagerForm";
        }
    }
}

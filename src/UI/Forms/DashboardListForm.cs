/*
 * Shows dashboards or data sets in a grid and runs actions on the selected row; the mode passed to
 * the constructor decides which. The constructor builds the controls, then ConfigureUI sets the
 * title, buttons, type filter and columns for that mode. OnLoad starts LoadData, which fetches
 * items from DashboardService, narrows data set modes by creator and schedule flag, fills
 * _creationDates with each title's earliest CreatedAt and calls ApplyFilter to bind the grid.
 * ApplyFilter and the type combo box both work from _allItems, so changing the filter rebinds
 * without a new fetch. Action handlers read the selected DashboardDto, call the service, and many
 * end with LoadData to rebind. Selection changes run UpdateWorkflowVisibility, which shows Submit,
 * Approve or Reject from the row's Status and the user's role.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.Core.Models;
using System.Collections.Generic;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    // ---------------------------
    // Dashboard / Data Set List
    // ---------------------------
    public class DashboardListForm : CaptainForm
    {
        /// <summary>
        /// Bound either to the full item list or to a filtered, de-duplicated copy; each row's
        /// DataBoundItem is a DashboardDto, which every action casts back to find its target.
        /// </summary>
        private DataGridView grid;
        /// <summary>
        /// Created in BuildUI and shown or hidden per mode in ConfigureUI, which reads these fields
        /// without null checks, so BuildUI must run first.
        /// </summary>
        private ModernButton btnImport, btnRefresh, btnDelete, btnDuplicate, btnOpen, btnAnalyze, btnSchedule;
        /// <summary>
        /// Docked to fill the body; it is shown while a service call runs and hidden in finally
        /// blocks, so a failed call does not leave it covering the form.
        /// </summary>
        private WaveProgressOverlay _progressOverlay;
        /// <summary>
        /// Kept as fields only so UpdateWorkflowVisibility can toggle them after each selection
        /// change.
        /// </summary>
        private ModernButton _btnSubmit, _btnApprove, _btnReject;
        /// <summary>
        /// Shown only outside library mode; its text items are matched against
        /// DashboardDto.DataType, ignoring case.
        /// </summary>
        private ComboBox cmbFilterType;
        private Label lblFilterType;
        
        private DashboardService _service;
        /// <summary>
        /// Fixed at construction; it chooses the window title, which buttons and columns show,
        /// which service call LoadData makes, and whether ApplyFilter filters and de-duplicates.
        /// </summary>
        private DashboardListMode _mode;
        /// <summary>
        /// Holds the fetched items after the mode's user filter, empty-title removal and
        /// newest-first sorting; ApplyFilter reads it without changing it, so switching the type
        /// filter needs no new fetch.
        /// </summary>
        private List<DashboardDto> _allItems;
        /// <summary>
        /// Maps each title to the earliest CreatedAt among its items; LoadData rebuilds it on each
        /// successful load and Grid_CellFormatting reads it to fill the Last Modified column.
        /// </summary>
        private Dictionary<string, DateTime> _creationDates = new Dictionary<string, DateTime>();

        /// <summary>
        /// _mode is set before BuildUI because BuildUI reads it for the window title; ConfigureUI
        /// runs after BuildUI because it sets Visible and header text on the controls BuildUI
        /// creates, and it then sets the title again per mode.
        /// </summary>
        public DashboardListForm(DashboardListMode mode = DashboardListMode.ManageDashboards)
        {
            _mode = mode;
            BuildUI();
            _service = new DashboardService();
            _allItems = new List<DashboardDto>();
            ConfigureUI();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // LoadData is async void, so OnLoad returns once the first await starts and the grid
            // fills when the fetch completes.
            LoadData();
        }

        private void BuildUI()
        {
            // This title is provisional: every data set mode gets "My Data Sets" here, and
            // ConfigureUI replaces it with the mode's own title.
            this.Text = _mode == DashboardListMode.ManageDashboards ? "Dashboard Library" : "My Data Sets";
            this.Size = new Size(1250, 650);
            // The header and content fields come from CaptainForm and are checked for null before
            // theming.
            if (_pnlHeader != null) _pnlHeader.BackColor = ThemeManager.Dark.Background;
            if (_lblTitle != null) _lblTitle.ForeColor = ThemeManager.Dark.TextPrimary;
            if (_btnClose != null) _btnClose.ForeColor = ThemeManager.Dark.TextMuted;
            if (_pnlContent != null) _pnlContent.BackColor = ThemeManager.Dark.Background;

            // 0. Filter Controls (Row 0)
            lblFilterType = new Label 
            { 
                Text = "Data Type:", 
                Top = 12, 
                Left = 10, 
                Width = 80, 
                Font = ThemeManager.BodyRegular,
                ForeColor = ThemeManager.Dark.TextMuted,
                BackColor = Color.Transparent
            };

            cmbFilterType = new ComboBox 
            { 
                Top = 10, 
                Left = 90, 
                Width = 150, 
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = ThemeManager.Light.InputBg,
                ForeColor = ThemeManager.Light.TextPrimary,
                Font = ThemeManager.BodyRegular,
                FlatStyle = FlatStyle.Flat
            };
            // Item order matters: ApplyFilter treats index 0 as no filter and uses the selected
            // text itself as the DataType to match.
            cmbFilterType.Items.AddRange(new object[] { "All Types", "Excel", "EPM", "Input", "Planning", "Consolidation", "Audit" });
            cmbFilterType.SelectedIndex = 0;
            // Attached after the initial selection, so setting index 0 above does not run
            // ApplyFilter before any data exists.
            cmbFilterType.SelectedIndexChanged += (s, e) => ApplyFilter();

            // 1. Grid (Row 1)
            grid = new DataGridView
            {
                Top = 45, // Shifted down for toolbar
                Left = 10,
                Width = 1210,
                Height = 475, 
                AutoGenerateColumns = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AllowUserToAddRows = false,
                ReadOnly = true,
                MultiSelect = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };

            // --- BOTTOM: Workflow Buttons (Left Half) ---
            FlowLayoutPanel workflowPanel = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left, // Stick to bottom-left
                Top = 535, // Aligned with standard buttons
                Left = 10,
                Height = 45, // Match other buttons height
                BackColor = ThemeManager.Dark.Background,
                Padding = new Padding(0, 5, 0, 0) // Vertical align
            };

            // Built once, so the email and tenant shown are the ones current when the form is
            // constructed.
            Label userLabel = new Label
            {
                Text = $"Connected as: {CaptainSession.Email} | Tenant: {Ribbon.CurrentTenantId}",
                AutoSize = true,
                ForeColor = ThemeManager.Dark.TextMuted,
                Font = ThemeManager.BodySmall,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                Top = 585, // Shifted down for Toolbar row 1
                Left = 10
            };

            // Columns
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Data Set", DataPropertyName = "Title", FillWeight = 200, MinimumWidth = 150 });
            // With AutoGenerateColumns off, each column binds to the DashboardDto property named
            // in DataPropertyName; ConfigureUI addresses the first three columns by index, so
            // their order here is relied on.
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Source", DataPropertyName = "DatasetName", FillWeight = 100, MinimumWidth = 80 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Type", DataPropertyName = "DataType", FillWeight = 80, MinimumWidth = 60 });
            // Has no DataPropertyName, so the cell has no bound value; Grid_CellFormatting finds
            // this column by its Name and writes the date for the row's title.
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Last Modified", Name = "CreationDate", FillWeight = 140, MinimumWidth = 110 }); // Name for CellFormatting
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Status", DataPropertyName = "Status", FillWeight = 80, MinimumWidth = 60 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "User", DataPropertyName = "CreatorEmail", FillWeight = 150, MinimumWidth = 100 });
            // A check box column, so IsScheduled shows as ticked or not, and the read-only grid
            // keeps it from being toggled.
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Scheduled", DataPropertyName = "IsScheduled", FillWeight = 80, MinimumWidth = 60 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "ID", DataPropertyName = "Id", Visible = false });

            // These handlers drive double-click opening, workflow button visibility and the date
            // column text.
            grid.CellDoubleClick += Grid_CellDoubleClick;
            grid.SelectionChanged += Grid_SelectionChanged;
            grid.CellFormatting += Grid_CellFormatting;
            
            ThemeManager.StyleDarkDataGridView(grid);

            // Overlay
            _progressOverlay = new WaveProgressOverlay { Visible = false, Dock = DockStyle.Fill };

            // 3. Action Buttons (Ordered by shortcut)
            btnRefresh = new ModernButton { Text = "Refresh", Width = 85, Height = 36, Style = ModernButton.ButtonStyle.DarkGhost, Margin = new Padding(0, 0, 5, 0) };
            // Refresh just reruns LoadData, which fetches from the service again and rebinds the
            // grid.
            btnRefresh.Click += (s, e) => LoadData();

            btnOpen = new ModernButton { Text = "Open", Width = 85, Height = 36, Style = ModernButton.ButtonStyle.DarkPrimary, Margin = new Padding(0, 0, 5, 0) };
            btnOpen.Click += BtnOpen_Click;

            btnImport = new ModernButton { Text = "Import Data", Width = 120, Height = 36, Style = ModernButton.ButtonStyle.DarkPrimary, Margin = new Padding(0, 0, 5, 0) };
            btnImport.Click += BtnImport_Click;

            btnDuplicate = new ModernButton { Text = "Duplicate", Width = 90, Height = 36, Style = ModernButton.ButtonStyle.DarkGhost, Margin = new Padding(0, 0, 5, 0) };
            btnDuplicate.Click += BtnDuplicate_Click;
            
            btnAnalyze = new ModernButton { Text = "✨ Analyze With AI", Width = 160, Height = 36, Style = ModernButton.ButtonStyle.DarkPrimary, Margin = new Padding(0, 0, 5, 0) };
            btnAnalyze.Click += BtnAnalyze_Click;

            btnSchedule = new ModernButton { Text = "⏰ Schedule", Width = 120, Height = 36, Style = ModernButton.ButtonStyle.DarkGhost, Margin = new Padding(0, 0, 5, 0) };
            btnSchedule.Click += BtnSchedule_Click;

            ModernButton btnProps = new ModernButton { Text = "Properties", Width = 90, Height = 36, Style = ModernButton.ButtonStyle.DarkGhost, Margin = new Padding(0, 0, 5, 0) };
            btnProps.Click += BtnProperties_Click;



            var btnSubmit = new ModernButton { Text = "Submit", Width = 90, Height = 36, Style = ModernButton.ButtonStyle.Primary, Margin = new Padding(0, 0, 5, 0), Tag = "Submit" };
            // The async lambdas await HandleWorkflowAction, which catches errors from the service
            // call itself and shows them in a message box.
            btnSubmit.Click += async (s, e) => await HandleWorkflowAction("Submit");

            var btnApprove = new ModernButton { Text = "Approve", Width = 90, Height = 36, Style = ModernButton.ButtonStyle.Success, Margin = new Padding(0, 0, 5, 0), Tag = "Approve" };
            btnApprove.Click += async (s, e) => await HandleWorkflowAction("Approve");

            var btnReject = new ModernButton { Text = "Reject", Width = 90, Height = 36, Style = ModernButton.ButtonStyle.Danger, Margin = new Padding(0, 0, 5, 0), Tag = "Reject" };
            btnReject.Click += async (s, e) => await HandleWorkflowAction("Reject");

            // Placed directly on the body rather than in the flow panel, and anchored bottom-right
            // so it stays apart from the other actions when the form resizes.
            btnDelete = new ModernButton { Text = "Delete", Width = 80, Height = 36, Style = ModernButton.ButtonStyle.Danger, Top = 535, Left = 1130, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            btnDelete.Click += BtnDelete_Click;

            // Assemble Panel
            workflowPanel.Controls.Add(btnRefresh); // Reload
            workflowPanel.Controls.Add(btnOpen);
            workflowPanel.Controls.Add(btnImport); // Fetch
            workflowPanel.Controls.Add(btnDuplicate);
            workflowPanel.Controls.Add(btnAnalyze); // Analyze
            workflowPanel.Controls.Add(btnSchedule);
            workflowPanel.Controls.Add(btnProps);
            workflowPanel.Controls.Add(btnSubmit);
            workflowPanel.Controls.Add(btnApprove);
            workflowPanel.Controls.Add(btnReject);


            // The locals above go out of scope when BuildUI returns, so these fields are the only
            // way the workflow logic can reach the buttons.
            _btnSubmit = btnSubmit;
            _btnApprove = btnApprove;
            _btnReject = btnReject;

            AddBodyControl(lblFilterType);
            AddBodyControl(cmbFilterType);
            AddBodyControl(grid);
            AddBodyControl(userLabel);
            AddBodyControl(workflowPanel); 
            AddBodyControl(btnDelete);
            // Added last and then brought to the front, so when visible the docked overlay covers
            // every control added before it.
            AddBodyControl(_progressOverlay);
            _progressOverlay.BringToFront();
        }



        private void Grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Runs for every cell the grid formats; only the CreationDate column is rewritten, and
            // all other cells keep their bound values.
            if (grid.Columns[e.ColumnIndex].Name == "CreationDate")
            {
                var item = grid.Rows[e.RowIndex].DataBoundItem as DashboardDto;
                // Example: items titled Sales created at 09:00 and 10:00 give Sales a map entry of
                // 09:00, so the Sales row shows 09:00 in short date and time format. A title
                // missing from the map leaves the cell empty.
                if (item != null && _creationDates.TryGetValue(item.Title, out DateTime date))
                {
                    e.Value = $"{date.ToShortDateString()} {date.ToShortTimeString()}";
                    // Setting FormattingApplied tells the grid this value is final and needs no
                    // further conversion.
                    e.FormattingApplied = true;
                }
            }
        }

        private void ApplyFilter()
        {
            // Guards against calls before any list exists.
            if (_allItems == null) return;
            
            // If Dashboard Mode (Library), Show All.
            if (_mode == DashboardListMode.ManageDashboards)
            {
                // Library mode binds the list as fetched: no type filter and no de-duplication, so
                // every dashboard appears in the order the service returned.
                grid.DataSource = _allItems;
                return;
            }

            // Filter by Type
            IEnumerable<DashboardDto> filtered = _allItems.AsEnumerable();
            
            if (cmbFilterType != null && cmbFilterType.SelectedIndex > 0) // > 0 means not "All Types"
            {
                string selectedType = cmbFilterType.SelectedItem.ToString();
                filtered = filtered.Where(d => string.Equals(d.DataType, selectedType, StringComparison.OrdinalIgnoreCase));
            }

            // Remove Duplicates by Title: keep one entry per data set
            var distinctList = filtered
                               .GroupBy(x => x.Title)
                               .Select(g => g.First())
                               .OrderByDescending(x => x.CreatedAt)
                               .ToList();

            // GroupBy keeps each title's items in _allItems order, which LoadData sorted newest
            // first, so First takes the latest item per title; the result is then sorted again by
            // CreatedAt. Example: Sales 10:00, Sales 09:00 and Costs 11:00 bind as Costs 11:00,
            // then Sales 10:00.
            grid.DataSource = distinctList;
        }

        /// <summary>
        /// async void so handlers and other methods can call it without awaiting; exceptions inside
        /// the try are caught and shown, and the overlay is hidden in finally whatever happens.
        /// </summary>
        private async void LoadData()
        {
            try
            {
                _progressOverlay.Visible = true;
                // The three data set modes share one fetch and differ only in the client-side
                // filter that follows.
                if (_mode == DashboardListMode.ManageDatasets || 
                    _mode == DashboardListMode.ManageSharedDatasets || 
                    _mode == DashboardListMode.ScheduledDatasets)
                {
                    // Fetch ALL datasets (System + User)
                    _allItems = await _service.GetMyDashboardsAsync();

                    // Empty titles are removed after the mode filter and before the grouping, so
                    // no empty title becomes a key in _creationDates or a grid row.
                    if (_allItems != null)
                    {
                        // The Captain email is preferred when logged in; otherwise the ribbon
                        // session's Username is used, or an empty string when neither exists,
                        // which matches only items with an empty CreatorEmail.
                        string currentUser = CaptainSession.IsLoggedIn && !string.IsNullOrEmpty(CaptainSession.Email) 
                            ? CaptainSession.Email 
                            : (Ribbon.CurrentSession?.Username ?? "");

                        // Client-Side Filtering for Specific Modes
                        if (_mode == DashboardListMode.ManageDatasets)
                        {
                            // Only show datasets where User is the Creator
                            _allItems = _allItems.Where(d => string.Equals(d.CreatorEmail, currentUser, StringComparison.OrdinalIgnoreCase)).ToList();
                        }
                        else if (_mode == DashboardListMode.ManageSharedDatasets)
                        {
                            // Show datasets where User is NOT the creator (Shared with them)
                            _allItems = _allItems.Where(d => !string.Equals(d.CreatorEmail, currentUser, StringComparison.OrdinalIgnoreCase)).ToList();
                        }
                        else if (_mode == DashboardListMode.ScheduledDatasets)
                        {
                            // Show only scheduled datasets created by user
                            _allItems = _allItems.Where(d => d.IsScheduled && string.Equals(d.CreatorEmail, currentUser, StringComparison.OrdinalIgnoreCase)).ToList();
                        }

                        // Cleanup Logic (Applies to all filtered lists)
                        _allItems = _allItems.Where(d => !string.IsNullOrEmpty(d.Title)).ToList();

                        // Group by Title to find earliest date (Parent Dataset Creation Date)
                        _creationDates = _allItems
                            .GroupBy(x => x.Title)
                            .ToDictionary(g => g.Key, g => g.Min(x => x.CreatedAt));

                        // Order by Modified Date (CreatedAt is Modified Date)
                        _allItems = _allItems.OrderByDescending(x => x.CreatedAt).ToList();
                        
                        // Runs after the date map and the newest-first sort are ready, because
                        // ApplyFilter's de-duplication depends on that order and the date column
                        // reads the map.
                        ApplyFilter(); // Use Filter
                    }
                    else
                    {
                         // A null fetch result shows an empty grid rather than the rows from the
                         // previous load.
                         grid.DataSource = new List<DashboardDto>();
                    }
                    
                }
                else // ManageDashboards
                {
                    // Fetch available dashboards
                    var shared = await _service.GetAvailableDashboardsAsync();
                    _allItems = shared;
                    // Library mode builds the same earliest-date map, but it keeps the service's
                    // order and does not drop items with empty titles.
                    _creationDates = _allItems.GroupBy(x => x.Title).ToDictionary(g => g.Key, g => g.Min(x => x.CreatedAt));
                    ApplyFilter(); // Use Filter
                }
            }
            catch (Exception ex)
            {
                // Failures from the fetch or the filtering end here; the grid keeps whatever it
                // was last bound to.
                MessageBox.Show("Error loading list: " + ex.Message);
            }
            finally
            {
                _progressOverlay.Visible = false;
            }
        }

        private void ConfigureUI()
        {
            // Visibility of toolbars based on mode
             bool isDatasetMode = _mode != DashboardListMode.ManageDashboards;
            // The type filter is shown only outside library mode, which matches ApplyFilter
            // ignoring it there.
            if (lblFilterType != null) lblFilterType.Visible = isDatasetMode;
            if (cmbFilterType != null) cmbFilterType.Visible = isDatasetMode;
            
            // Library mode
            if (_mode == DashboardListMode.ManageDashboards)
            {
                // Library mode offers Open and Duplicate on dashboards and hides Import, Analyze
                // and Schedule; Refresh, Properties, Delete and the workflow buttons are not
                // changed here.
                Text = "Dashboard Library";
                btnOpen.Visible = true;
                btnDuplicate.Visible = true;
                btnImport.Visible = false;
                btnAnalyze.Visible = false;
                btnSchedule.Visible = false;
                
                // Columns are addressed by their index from BuildUI: 0 is Title, 1 is DatasetName
                // shown as Source, and 2 is DataType shown as Type.
                if (grid.Columns.Count > 1)
                {
                    grid.Columns[0].HeaderText = "Title";
                    grid.Columns[1].Visible = true; // Source
                    grid.Columns[2].Visible = false; // Type
                }
                return;
            }

            // My Data Set / Shared Data Set / Scheduled Data Set
            if (_mode == DashboardListMode.ManageDatasets)
            {
                // All three data set modes set the same buttons and columns and differ only in
                // title: Source is hidden and Type is shown, the opposite of library mode.
                Text = "My Data Sets";
                btnOpen.Visible = false;
                btnDuplicate.Visible = false;
                btnImport.Visible = true;
                btnAnalyze.Visible = true;
                btnSchedule.Visible = true;
                
                if (grid.Columns.Count > 1)
                {
                    grid.Columns[0].HeaderText = "Data Set";
                    grid.Columns[1].Visible = false; // Source
                    grid.Columns[2].Visible = true; // Type
                }
            }
            else if (_mode == DashboardListMode.ManageSharedDatasets)
            {
                Text = "Shared Data Sets";
                btnOpen.Visible = false;
                btnDuplicate.Visible = false;
                btnImport.Visible = true;
                btnAnalyze.Visible = true;
                btnSchedule.Visible = true;
                
                if (grid.Columns.Count > 1)
                {
                    grid.Columns[0].HeaderText = "Data Set";
                    grid.Columns[1].Visible = false; // Source
                    grid.Columns[2].Visible = true; // Type
                }
            }
            else // ScheduledDatasets
            {
                Text = "Scheduled Data Sets";
                btnOpen.Visible = false;
                btnDuplicate.Visible = false;
                btnImport.Visible = true;
                btnAnalyze.Visible = true;
                btnSchedule.Visible = true;
                
                if (grid.Columns.Count > 1)
                {
                    grid.Columns[0].HeaderText = "Data Set";
                    grid.Columns[1].Visible = false; // Source
                    grid.Columns[2].Visible = true; // Type
                }
            }
        }

        // Actions

        private DashboardDto GetSelectedDashboard()
        {
            // MultiSelect is off, so at most one row is selected; null means no selection or a row
            // that is not a DashboardDto, and each caller returns early on null.
            if (grid.SelectedRows.Count > 0) return grid.SelectedRows[0].DataBoundItem as DashboardDto;
            return null;
        }

        private async void BtnDelete_Click(object sender, EventArgs e)
        {
            var item = GetSelectedDashboard();
            if (item == null) return;

            string versionLabel = "";
            // Version numbers are computed only for My Data Sets, where items that share a title
            // count as versions of one data set.
            if (_mode == DashboardListMode.ManageDatasets)
            {
                var sortedVersions = _allItems.Where(x => x.Title == item.Title).OrderByDescending(x => x.CreatedAt).ToList();
                int idx = sortedVersions.IndexOf(item);
                // Versions are numbered from the oldest: with three items under a title, the
                // newest is at index 0 and becomes Version 3, and the oldest, at index 2, becomes
                // Version 1. ApplyFilter shows only the newest item per title, so the selected row
                // normally gets the highest number.
                int num = sortedVersions.Count - idx;
                versionLabel = $"Version {num}";
            }

            var msg = $"Are you sure you want to delete {versionLabel} of '{item.Title}'?\n(ID: {item.Id})";
            
            // CHECK: Dependent Dashboards (Chain Validation)
            List<DashboardDto> dependentDashboards = new List<DashboardDto>();
            
            // Dependents are dashboards whose DatasetId equals the selected item's Id; the list is
            // kept so the same dashboards can be deleted after confirmation.
            if (_mode == DashboardListMode.ManageDatasets) // Only need to check if deleting a Dataset
            {
                try 
                {
                    // Fetch ALL dashboards to check dependency
                    var allDashboards = await _service.GetAvailableDashboardsAsync();
                    dependentDashboards = allDashboards.Where(d => d.DatasetId == item.Id).ToList();
                    
                    // Only a non-empty result replaces the plain confirmation with the warning
                    // list. If the fetch above throws, the catch leaves the list empty, so the
                    // plain text shows and no dependents are deleted later.
                    if (dependentDashboards.Count > 0)
                    {
                        msg = $"WARNING: This Version is used by {dependentDashboards.Count} dashboard(s):\n";
                        foreach(var da in dependentDashboards) msg += $"- {da.Title}\n";
                        msg += "\nDeleting this Version will PERMANENTLY DELETE these dashboards.\n\nProceed?";
                    }
                }
                catch { /* Ignore dependency check errors */ }
            }

            // Nothing is deleted and the list is not reloaded unless the user answers Yes.
            if (MessageBox.Show(msg, "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                try
                {
                    // failures collects messages from every step, while itemDeleted and itemError
                    // track the selected item on its own, because either of two calls can remove
                    // it.
                    var failures = new List<string>();
                    bool itemDeleted = false;
                    string itemError = null;
                    // 1. Delete Dashboards (Dependents first!)
                    if (_mode == DashboardListMode.ManageDatasets)
                    {
                        // Dependent dashboards are deleted before the data set. A failure on any
                        // one of them is recorded, and the loop continues.
                        foreach(var da in dependentDashboards)
                        {
                            try { await _service.DeleteDashboardAsync(da.Id); } catch (Exception depEx) { failures.Add($"{da.Title}: {depEx.Message}"); }
                        }
                    }

                    // 2. Delete Dataset (or Dashboard if in Library mode)
                    if (_mode == DashboardListMode.ManageDatasets)
                    {
                        try
                        {
                            // The data set is deleted by the item's DatasetId rather than its Id,
                            // and its CreatorEmail is passed along.
                            await _service.DeleteDatasetAsync(item.DatasetId, item.CreatorEmail);
                            itemDeleted = true;
                        }
                        catch (Exception dsEx) { itemError = dsEx.Message; /* Record delete dataset error, proceed to try delete dashboard just in case */ }
                    }
                    // Always try to delete the Dashboard entity itself
                    try { await _service.DeleteDashboardAsync(item.Id); itemDeleted = true; } catch (Exception dbEx) { itemError = itemError ?? dbEx.Message; }
                    // itemDeleted is true if either call succeeded, and itemError keeps the first
                    // error. Example: if the data set call throws "Not found" and the dashboard
                    // call succeeds, nothing is added; if both throw, "Not found" is added.
                    if (!itemDeleted) failures.Add(itemError);

                    // Failures from the steps above are collected, so the success message
                    // appears only when nothing failed.
                    if (failures.Count == 0)
                        MessageBox.Show("Deleted successfully.");
                    else
                        MessageBox.Show("Delete failed:\n" + string.Join("\n", failures));
                }
                catch (Exception ex)
                {
                    // Reached only by exceptions outside the per-step catches; failures from each
                    // step are reported by the messages above instead.
                    MessageBox.Show($"Delete completed with warnings: {ex.Message}");
                }
                finally
                {
                     // Reloads after every confirmed delete, whatever the outcome, so the grid
                     // shows what is left on the server.
                     LoadData();
                }
            }
        }

        private async void BtnProperties_Click(object sender, EventArgs e)
        {
            var item = GetSelectedDashboard();
            if (item == null) return;

            // The dialog gets the selected item; the update then sends the item's Description and
            // DataType with the dialog's OwnerEmail and Reviewer.
            using (var dlg = new DatasetPropertiesDialog(item))
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        string finalDesc = item.Description;
                        // EPM items and items without a DataType send the description unchanged.
                        // Example: DataType Excel with Description "Q1 totals" is sent as
                        // "[Type:Excel] Q1 totals".
                        if (!string.IsNullOrEmpty(item.DataType) && item.DataType != "EPM")
                        {
                            // Prefix the data type for non-EPM data sets
                            finalDesc = $"[Type:{item.DataType}] {finalDesc}";
                        }

                        // The list reloads only when the update succeeds; on failure the grid
                        // stays as it was.
                        await _service.UpdateMetadataAsync(item.Id, finalDesc, dlg.OwnerEmail, dlg.Reviewer);
                        LoadData();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to update: " + ex.Message);
                    }
                }
            }
        }

        private async void BtnOpen_Click(object sender, EventArgs e)
        {
            var item = GetSelectedDashboard();
            if (item == null) return;

            try
            {
                // The definition is fetched by the row's Id and handed to the viewer.
                _progressOverlay.Visible = true;
                // Fetch full definition
                var def = await _service.GetDashboardDefinitionAsync(item.Id);
                // A null definition is reported, and no viewer is opened.
                if (def != null)
                {
                    using (var viewer = new DashboardViewerForm(def))
                    {
                        this.Close(); // Close the list first
                        viewer.ShowDialog(); // Show viewer
                        LoadData(); // Refresh list in case something changed
                    }
                }
                else
                {
                    MessageBox.Show("Could not load dashboard definition.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open: " + ex.Message);
            }
            finally
            {
                _progressOverlay.Visible = false;
            }
        }

        // Attach double-click
        private void Grid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header double-clicks have a row index of -1 and are ignored; only library rows are
            // dashboards to open.
            if (e.RowIndex >= 0 && _mode == DashboardListMode.ManageDashboards) BtnOpen_Click(sender, EventArgs.Empty);
        }

        private async void BtnImport_Click(object sender, EventArgs e)
        {
            var item = GetSelectedDashboard();
            if (item == null) return;

            try
            {
                // Loading state
                btnImport.Enabled = false;
                // The button stays disabled during the import, so the same import cannot be
                // started twice from this form.
                _progressOverlay.Visible = true;
                
                await _service.ImportDatasetToExcelAsync(item);
                
                _progressOverlay.Visible = false;
                // The message includes the item's CreatedAt time, so the user can tell which of
                // the same-titled items was imported.
                MessageBox.Show($"Data ({item.Title} - {item.CreatedAt.ToShortTimeString()}) Imported Successfully!", "Success");
                // The form closes only after a successful import; on failure it stays open so
                // another item can be chosen.
                this.Close();
            }
            catch (Exception ex)
            {
                _progressOverlay.Visible = false;
                MessageBox.Show("Import Failed: " + ex.Message);
            }
            finally
            {
                // Close can dispose the form, so finally touches the controls only while the form
                // is still alive.
                if (!this.IsDisposed)
                {
                    btnImport.Enabled = true;
                    _progressOverlay.Visible = false;
                }
            }
        }

        private async void BtnDuplicate_Click(object sender, EventArgs e)
        {
            var item = GetSelectedDashboard();
            if (item == null) return;

            try
            {
                // 1. Fetch Full Definition (Clones layout, charts, etc.)
                _progressOverlay.Visible = true;
                var def = await _service.GetDashboardDefinitionAsync(item.Id);
                
                if (def == null)
                {
                    MessageBox.Show("Could not load definition.");
                    return;
                }

                // 2. Ask for New Title
                string newTitle = Microsoft.VisualBasic.Interaction.InputBox("Enter name for the copy:", "Duplicate Dashboard", $"Copy of {item.Title}");
                // InputBox returns an empty string on Cancel, so cancelling or clearing the name
                // stops here; the finally block still hides the overlay, as it does for the early
                // return above.
                if (string.IsNullOrEmpty(newTitle)) return;

                // 3. Modify Definition for Copy
                def.Title = newTitle;
                def.Id = null; // SERVER will assign NEW ID
                // Description: Append copy info, keep [v:N]
                string newDescription = $"Copy of '{item.Title}' created on {DateTime.Now}";
                var vMatch = System.Text.RegularExpressions.Regex.Match(item.Description ?? "", @"\[v:(\d+)\]");
                // Only the first [v:N] tag in the old description is carried over. Example: "Sales
                // pack [v:4]" becomes "Copy of 'Sales pack' created on <local time> [v:4]"; a
                // description without a tag gives none.
                if (vMatch.Success) newDescription += $" [v:{vMatch.Groups[1].Value}]";
                def.Description = newDescription;
                
                // 4. Publish
                await _service.PublishDashboardAsync(def, false); // Server treats Id=null (or empty) as INSERT

                MessageBox.Show("Dashboard duplicated successfully!");
                LoadData(); // Refresh list
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error duplicating: " + ex.Message);
            }
            finally
            {
                _progressOverlay.Visible = false;
            }
        }

        // --- Workflow Logic ---

        private void UpdateWorkflowVisibility()
        {
            // With no row selected, all three workflow buttons are hidden.
            if (grid.SelectedRows.Count == 0)
            {
                if (_btnSubmit != null) _btnSubmit.Visible = false;
                if (_btnApprove != null) _btnApprove.Visible = false;
                if (_btnReject != null) _btnReject.Visible = false;
                return;
            }

            var item = grid.SelectedRows[0].DataBoundItem as DashboardDto;
            // A row that is not a DashboardDto leaves the buttons as they were.
            if (item == null) return;

            // The same identity as LoadData: the Captain email first, then the EPM username, as
            // Owner, Creator and Reviewer hold Captain emails.
            string currentUser = Ribbon.GetCurrentUserIdentity();
            // A missing status counts as Draft; the status names below are compared
            // case-sensitively.
            string status = item.Status ?? "Draft";
            string owner = item.Owner; // Maintainer
            string reviewer = item.Reviewer; // Checker

            // Permissions
            // Owner (or Creator) can Submit
            bool isSubmitParams = string.Equals(currentUser, owner, StringComparison.OrdinalIgnoreCase) || 
                                  string.Equals(currentUser, item.CreatorEmail, StringComparison.OrdinalIgnoreCase);
            
            // Reviewer can Approve/Reject
            bool isReviewer = !string.IsNullOrEmpty(reviewer) && string.Equals(currentUser, reviewer, StringComparison.OrdinalIgnoreCase);

            // Draft -> Submit
            if (status == "Draft" || status == "Rejected")
            {
                // Draft and Rejected items can be submitted by the owner or the creator. Example:
                // status Rejected and a current user equal to Owner, ignoring case, shows Submit
                // only.
                if (_btnSubmit != null) _btnSubmit.Visible = isSubmitParams; 
                if (_btnApprove != null) _btnApprove.Visible = false;
                if (_btnReject != null) _btnReject.Visible = false;
            }
            // Submitted -> Approve/Reject
            else if (status == "Submitted")
            {
                if (_btnSubmit != null) _btnSubmit.Visible = false;
                // Approve and Reject need a non-empty Reviewer equal to the current user, so a
                // submitted item with no reviewer shows these buttons to no one.
                if (_btnApprove != null) _btnApprove.Visible = isReviewer;
                if (_btnReject != null) _btnReject.Visible = isReviewer;
            }
            // Approved -> None
            else
            {
                // Approved, and any other status text, including a differently cased name such as
                // "submitted", hides all three.
                if (_btnSubmit != null) _btnSubmit.Visible = false;
                if (_btnApprove != null) _btnApprove.Visible = false;
                if (_btnReject != null) _btnReject.Visible = false;
            }
        }

        private async Task HandleWorkflowAction(string action)
        {
            // The selection is read again here, so the action applies to whichever row is selected
            // when the button is clicked.
            if (grid.SelectedRows.Count == 0) return;
            var item = grid.SelectedRows[0].DataBoundItem as DashboardDto;
            if (item == null) return;

            bool requireReviewer = action == "Submit"; // Submit requires picking a reviewer. For Approve/Reject, we just need comment.
            
            using (var dlg = new ApprovalDialog(action, requireReviewer))
            {
                // Cancelling the dialog makes no service call and does not reload.
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        var svc = new DashboardService();
                        // Only Submit sends a reviewer; Approve and Reject pass null, with the
                        // dialog's comments in every case.
                        string reviewer = (action == "Submit") ? dlg.Reviewer : null; // Reviewer is only updated on Submit
                        
                        // The item's current Description is passed unchanged along with the action
                        // name.
                        await svc.ChangeStatusAsync(item.Id, action, item.Description, reviewer, dlg.Comments);
                        
                        MessageBox.Show($"{action} successful!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        
                        // Refresh
                        LoadData();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Workflow Action Failed: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        private void Grid_SelectionChanged(object sender, EventArgs e)
        {
            // Runs on every selection change, so the workflow buttons follow the current row's
            // status and the user's role.
            UpdateWorkflowVisibility();
        }

        private async void BtnAnalyze_Click(object sender, EventArgs e)
        {
            var item = GetSelectedDashboard();
            if (item == null) return;

            try
            {
                // The button is disabled while fetching; the early return for empty data still
                // reaches finally, which enables it again and hides the overlay.
                btnAnalyze.Enabled = false;
                _progressOverlay.Visible = true;

                // 1. Fetch Data (One-time fetch)
                var data = await _service.FetchDashboardGridAsync(item, null);
                // A null table or one with no rows stops here with a message, and no analysis form
                // opens.
                if (data == null || data.Rows.Count == 0)
                {
                    MessageBox.Show("Dataset is empty, nothing to analyze.");
                    return;
                }

                // 2. Open AI Analysis Form (Internal)
                var analysisForm = new AiAnalysisForm(item.Title, data);
                // Shown with this form as owner and without waiting for it to close, so the list
                // stays usable while the analysis is open.
                analysisForm.Show(this); // Show modelessly so user can interact
            }
            catch (Exception ex)
            {
                MessageBox.Show("Analysis Failed: " + ex.Message);
            }
            finally
            {
                btnAnalyze.Enabled = true;
                _progressOverlay.Visible = false;
            }
        }

        private void BtnSchedule_Click(object sender, EventArgs e)
        {
            var item = GetSelectedDashboard();
            if (item == null) return;

            // The schedule form gets this list's own service instance.
            var form = new ScheduleDatasetForm(item, _service);
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                // Only an OK result reloads, so a cancelled schedule leaves the grid untouched.
                LoadData();
            }
        }
    }
}

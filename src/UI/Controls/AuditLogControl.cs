/*
 * A WinForms user control that lets a user choose an audit report type and a lookback period or
 * date range, fetches matching audit entries through AuditService, and shows them in a read-only
 * grid that can be exported to a new Excel sheet or cleared. SetupModernUI builds the whole layout
 * in code through four factory methods, and those methods assign the control fields the handlers
 * use. LoadLogsAsync reads the filter controls, picks an AuditService call by the report type
 * text, stores the result in _currentLogs and fills the grid, tagging each row with its entry for
 * the double-click detail view. A loading flag stops a second load from starting while one is in
 * progress, and UpdateUI runs UI changes on the control's thread. Backend categories found in
 * results are appended to the report type list and later filtered locally by keyword.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.Core.Models;

namespace Captain_EPM_Addin.UI.Controls
{
    public class AuditLogControl : UserControl
    {
        /// <summary>
        /// Created in the constructor from the supplied client; every report fetch in LoadLogsAsync
        /// goes through it.
        /// </summary>
        private AuditService _auditService;
        private DataGridView gridLogs;
        private ModernButton btnRefresh;
        private ModernButton btnExport;
        private ModernButton btnClear;
        private Label lblStatus;
        private Label lblRecordCount;
        private Panel panelHeader;
        private Label lblTitle;
        private Label lblSubtitle;
        private Panel panelFilters;
        private NumericUpDown numDays;
        private ComboBox cboReportType;
        private Label lblDays;
        private Label lblType;
        private DateTimePicker dtpStartDate;
        private DateTimePicker dtpEndDate;
        private Label lblStartDate;
        private Label lblEndDate;
        private CheckBox chkUseCustomDates;
        private Panel panelStatus;
        /// <summary>
        /// Docked over the whole control and shown only while LoadLogsAsync is running.
        /// </summary>
        private WaveProgressOverlay _progressOverlay;
        /// <summary>
        /// Set at the start of LoadLogsAsync and reset in its finally block, so a failed fetch
        /// still allows the next request.
        /// </summary>
        private bool _isLoading;
        private System.ComponentModel.IContainer components;
        
        /// <summary>
        /// Entries behind the current grid rows, replaced on each load and emptied by ClearResults;
        /// export reads the grid cells, not this list.
        /// </summary>
        private List<AuditLogEntry> _currentLogs = new List<AuditLogEntry>();

        public AuditLogControl(EpmClient client)
        {
            // Runs before SetupModernUI, which clears the Controls collection, so nothing added
            // here would survive.
            InitializeComponent();
            
            _auditService = new AuditService(client);
            
            SetupModernUI();
            
            // Apply dark theme
            ThemeManager.ApplyDarkTheme(this);
        }

        /// <summary>
        /// Replaces all child controls with a one-column, four-row table (header, filters, grid,
        /// status bar) and then adds the loading overlay on top.
        /// </summary>
        private void SetupModernUI()
        {
            // Panel Setup
            this.Controls.Clear();
            this.BackColor = ThemeManager.Dark.Background;
            this.ForeColor = ThemeManager.Dark.TextPrimary;
            this.Padding = new Padding(0);
            this.DoubleBuffered = true;

            // Main container
            var mainPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 4,
                ColumnCount = 1,
                BackColor = ThemeManager.Dark.Background,
                Padding = new Padding(0),
                Margin = new Padding(0),
                CellBorderStyle = TableLayoutPanelCellBorderStyle.None
            };

            mainPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
            // The filter rows below end at SpacingSM plus 140 pixels (two 52-pixel row steps plus
            // 36-pixel buttons), and this 160-pixel row has to hold them.
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 160));
            // The grid row takes whatever height is left after the three fixed rows.
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            mainPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));

            // Header panel
            panelHeader = CreateHeaderPanel();
            mainPanel.Controls.Add(panelHeader, 0, 0);

            // Filter panel
            panelFilters = CreateFilterPanel();
            mainPanel.Controls.Add(panelFilters, 0, 1);

            // Data grid
            gridLogs = CreateModernDataGrid();
            mainPanel.Controls.Add(gridLogs, 0, 2);

            // Status Bar
            panelStatus = CreateStatusBar();
            mainPanel.Controls.Add(panelStatus, 0, 3);

            this.Controls.Add(mainPanel);

            // Wave Progress Overlay
            _progressOverlay = new WaveProgressOverlay
            {
                Dock = DockStyle.Fill,
                Visible = false,
                TitleText = "Fetching Audit Logs..."
            };
            this.Controls.Add(_progressOverlay);
            // The overlay and the table are both docked Fill; bringing the overlay to the front
            // puts it above the table in z-order, so when visible it covers the whole control.
            _progressOverlay.BringToFront();
        }

        private Panel CreateHeaderPanel()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeManager.Dark.Surface,
                Padding = new Padding(ThemeManager.SpacingMD)
            };

            // Draws a one-pixel divider on the bottom edge; Height - 1 keeps the line inside the
            // panel's client area.
            panel.Paint += (s, e) => {
                using (var pen = new Pen(ThemeManager.Dark.Border, 1)) {
                    e.Graphics.DrawLine(pen, 0, panel.Height - 1, panel.Width, panel.Height - 1);
                }
            };

            var titleIcon = new Label
            {
                Text = "📋",
                Font = new Font("Segoe UI Emoji", 24F),
                ForeColor = ThemeManager.Dark.Accent,
                AutoSize = true,
                Location = new Point(ThemeManager.SpacingMD, ThemeManager.SpacingMD),
                BackColor = Color.Transparent
            };

            // The x position of 80 leaves room for the 24-point icon label placed at SpacingMD on
            // the left.
            lblTitle = new Label
            {
                Text = "Audit Log Viewer",
                Font = ThemeManager.HeadingLarge,
                ForeColor = ThemeManager.Dark.TextPrimary,
                AutoSize = true,
                Location = new Point(80, ThemeManager.SpacingSM),
                BackColor = Color.Transparent
            };

            lblSubtitle = new Label
            {
                Text = "Monitor user activity, security events, and system operations",
                Font = ThemeManager.BodySmall,
                ForeColor = ThemeManager.Dark.TextSecondary,
                AutoSize = true,
                Location = new Point(82, 45),
                BackColor = Color.Transparent
            };

            panel.Controls.AddRange(new Control[] { titleIcon, lblTitle, lblSubtitle });
            return panel;
        }

        private Panel CreateFilterPanel()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeManager.Dark.Surface,
                Padding = new Padding(ThemeManager.SpacingMD)
            };

            // Vertical origin of the first filter row; row 2 sits 52 pixels below it and row 3
            // another 52 pixels below that.
            int top = ThemeManager.SpacingSM;

            // === ROW 1: Report Type, Lookback, Checkbox ===
            // Report Type
            lblType = new Label 
            { 
                Text = "Report Type", 
                AutoSize = true, 
                Location = new Point(ThemeManager.SpacingSM, top + 4),
                ForeColor = ThemeManager.Dark.TextSecondary,
                Font = ThemeManager.BodySmall,
                BackColor = Color.Transparent
            };

            cboReportType = new ComboBox
            {
                Width = 220,
                Location = new Point(ThemeManager.SpacingSM, top + 22),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = ThemeManager.Dark.SurfaceLight,
                ForeColor = ThemeManager.Dark.TextPrimary,
                FlatStyle = FlatStyle.Flat,
                Font = ThemeManager.BodyRegular
            };
            // These texts are compared literally in CboReportType_SelectedIndexChanged and in
            // LoadLogsAsync's switch, so renaming one means changing those comparisons too.
            cboReportType.Items.AddRange(new object[] { 
                "All Audit Logs",
                "Active Users / Sessions",
                "User Login Report",
                "Invalid Login Report",
                "Role Assignment Report"
            });
            // The index is set before the handler is attached, so the handler does not run for the
            // initial selection; the checkbox's initial disabled state covers that case.
            cboReportType.SelectedIndex = 0;
            cboReportType.SelectedIndexChanged += CboReportType_SelectedIndexChanged;

            // Lookback
            lblDays = new Label 
            { 
                Text = "Lookback (Days)", 
                AutoSize = true, 
                Location = new Point(260, top + 4),
                ForeColor = ThemeManager.Dark.TextSecondary,
                Font = ThemeManager.BodySmall,
                BackColor = Color.Transparent
            };

            // The value is read as an int in LoadLogsAsync and passed to every report except
            // active sessions.
            numDays = new NumericUpDown
            {
                Value = 1,
                Minimum = 1,
                Maximum = 365,
                Width = 80,
                Location = new Point(260, top + 22),
                BackColor = ThemeManager.Dark.SurfaceLight,
                ForeColor = ThemeManager.Dark.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle,
                Font = ThemeManager.BodyRegular
            };

            // Custom date checkbox
            chkUseCustomDates = new CheckBox
            {
                Text = "Custom Date Range",
                Enabled = false, // "All Audit Logs", selected first, takes no date range
                AutoSize = true,
                Location = new Point(360, top + 25),
                ForeColor = ThemeManager.Dark.TextSecondary,
                Font = ThemeManager.BodySmall,
                BackColor = Color.Transparent
            };
            // The handler reads the date pickers created further down in this method; it can only
            // fire after construction, by which time they exist.
            chkUseCustomDates.CheckedChanged += (s, e) => {
                dtpStartDate.Enabled = chkUseCustomDates.Checked;
                dtpEndDate.Enabled = chkUseCustomDates.Checked;
                numDays.Enabled = !chkUseCustomDates.Checked;
            };

            // === ROW 2: Date Pickers ===
            int row2Y = top + 52;
            lblStartDate = new Label 
            { 
                Text = "Start Date", 
                AutoSize = true, 
                Location = new Point(ThemeManager.SpacingSM, row2Y + 4),
                ForeColor = ThemeManager.Dark.TextMuted,
                Font = ThemeManager.BodySmall,
                BackColor = Color.Transparent
            };

            // The pickers default to a range from one day ago to now and stay disabled until the
            // custom range box is ticked.
            dtpStartDate = new DateTimePicker
            {
                Width = 130,
                Location = new Point(ThemeManager.SpacingSM, row2Y + 20),
                Format = DateTimePickerFormat.Short,
                Value = DateTime.Now.AddDays(-1),
                Enabled = false,
                CalendarMonthBackground = ThemeManager.Dark.SurfaceLight,
                CalendarForeColor = ThemeManager.Dark.TextPrimary
            };

            lblEndDate = new Label 
            { 
                Text = "End Date", 
                AutoSize = true, 
                Location = new Point(155, row2Y + 4),
                ForeColor = ThemeManager.Dark.TextMuted,
                Font = ThemeManager.BodySmall,
                BackColor = Color.Transparent
            };

            dtpEndDate = new DateTimePicker
            {
                Width = 130,
                Location = new Point(155, row2Y + 20),
                Format = DateTimePickerFormat.Short,
                Value = DateTime.Now,
                Enabled = false,
                CalendarMonthBackground = ThemeManager.Dark.SurfaceLight,
                CalendarForeColor = ThemeManager.Dark.TextPrimary
            };

            // === ROW 3: Buttons ===
            int row3Y = row2Y + 52;
            
            btnRefresh = new ModernButton
            {
                Text = "Generate Report",
                Width = 150,
                Height = 36,
                Location = new Point(ThemeManager.SpacingSM, row3Y),
                Style = ModernButton.ButtonStyle.DarkPrimary,
                IconText = null
            };
            // LoadLogsAsync catches its own exceptions, so this async void handler does not let
            // fetch errors escape.
            btnRefresh.Click += async (s, e) => await LoadLogsAsync();

            btnExport = new ModernButton
            {
                Text = "Export to Excel",
                Width = 140,
                Height = 36,
                Location = new Point(170, row3Y),
                Style = ModernButton.ButtonStyle.DarkGhost,
                IconText = null,
                BackColor = ThemeManager.Dark.Surface
            };
            // The export runs synchronously on the UI thread.
            btnExport.Click += (s, e) => ExportToExcel();

            btnClear = new ModernButton
            {
                Text = "Clear",
                Width = 80,
                Height = 36,
                Location = new Point(320, row3Y),
                Style = ModernButton.ButtonStyle.DarkGhost,
                IconText = null,
                BackColor = ThemeManager.Dark.Surface
            };
            btnClear.Click += (s, e) => ClearResults();

            // Add controls
            panel.Controls.AddRange(new Control[] { 
                lblType, cboReportType, 
                lblDays, numDays, chkUseCustomDates,
                lblStartDate, dtpStartDate, lblEndDate, dtpEndDate,
                btnRefresh, btnExport, btnClear
            });
            
            return panel;
        }

        private DataGridView CreateModernDataGrid()
        {
            // With adding rows disabled, the grid has no blank new-row, so Rows.Count equals the
            // number of loaded entries, which ExportToExcel relies on to size its array.
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                EnableHeadersVisualStyles = false,
                RowHeadersVisible = false,
                AllowUserToResizeRows = false,
                MultiSelect = true,
                BackgroundColor = ThemeManager.Dark.Surface
            };

            // Add columns
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "Date", Width = 150, FillWeight = 15 });
            // The ten columns, Date included, must stay in this order: LoadLogsAsync adds cell
            // values by position and ExportToExcel copies them by column index.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Audit", HeaderText = "Audit", Width = 100, FillWeight = 10 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Source", HeaderText = "Source", Width = 150, FillWeight = 15 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Action", HeaderText = "Action", Width = 100, FillWeight = 10 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "User", HeaderText = "User", Width = 180, FillWeight = 15 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Name", Width = 150, FillWeight = 15 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Details", HeaderText = "Details", Width = 250, FillWeight = 25 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Property", HeaderText = "Property", Width = 120, FillWeight = 12 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "OldValue", HeaderText = "Old Value", Width = 100, FillWeight = 10 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "NewValue", HeaderText = "New Value", Width = 100, FillWeight = 10 });

            // Styling is applied after the columns exist so it can reach their headers and cells.
            ThemeManager.StyleDarkDataGridView(grid);

            // Double-click to see full details
            grid.CellDoubleClick += (s, e) =>
            {
                // A double-click on the column header reports RowIndex -1; this check ignores it.
                if (e.RowIndex >= 0 && e.RowIndex < grid.Rows.Count)
                {
                    // The Tag is set when LoadLogsAsync adds the row; rows without an entry are
                    // ignored.
                    var entry = grid.Rows[e.RowIndex].Tag as AuditLogEntry;
                    if (entry != null) ShowLogDetails(entry);
                }
            };

            return grid;
        }

        private Panel CreateStatusBar()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeManager.Dark.Surface,
                Padding = new Padding(ThemeManager.SpacingMD, ThemeManager.SpacingSM, ThemeManager.SpacingMD, ThemeManager.SpacingSM)
            };

            // Draws a one-pixel divider along the top edge, separating the status bar from the
            // grid.
            panel.Paint += (s, e) => {
                using (var pen = new Pen(ThemeManager.Dark.Border, 1)) {
                    e.Graphics.DrawLine(pen, 0, 0, panel.Width, 0);
                }
            };

            lblStatus = new Label
            {
                Text = "Ready to generate audit report",
                AutoSize = true,
                Location = new Point(40, 15),
                ForeColor = ThemeManager.Dark.TextSecondary,
                Font = ThemeManager.BodyRegular,
                BackColor = Color.Transparent
            };

            // The panel's width is not final at this point, so the Resize handler below sets the
            // real position.
            lblRecordCount = new Label
            {
                Text = "0 records",
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(panel.Width - 100, 15),
                ForeColor = ThemeManager.Dark.Accent,
                Font = ThemeManager.BodyRegular,
                BackColor = Color.Transparent
            };

            panel.Resize += (s, e) =>
            {
                // Right-aligns the count with a SpacingMD margin, e.g. a panel width of 800 and
                // label width of 70 give an x of 730 minus SpacingMD.
                lblRecordCount.Location = new Point(panel.Width - lblRecordCount.Width - ThemeManager.SpacingMD, 15);
            };

            panel.Controls.AddRange(new Control[] { lblStatus, lblRecordCount });

            return panel;
        }

        /// <summary>
        /// Only the invalid login and role assignment reports take a date range; for the others
        /// the checkbox is disabled and unticked, which also re-enables the lookback box through
        /// the CheckedChanged handler.
        /// </summary>
        private void CboReportType_SelectedIndexChanged(object sender, EventArgs e)
        {
             // Categories added to the list at runtime never equal these two texts, so choosing
             // one disables and unticks the custom range box.
             bool isUserSecurityLog = cboReportType.Text == "Invalid Login Report" || cboReportType.Text == "Role Assignment Report";
             chkUseCustomDates.Enabled = isUserSecurityLog;
             if (!isUserSecurityLog) chkUseCustomDates.Checked = false;
        }

        public async Task LoadLogsAsync()
        {
            // When called on a thread without a synchronization context, installs a WinForms one
            // so later continuations have a context to resume through.
            if (System.Threading.SynchronizationContext.Current == null)
            {
                System.Threading.SynchronizationContext.SetSynchronizationContext(
                    new System.Windows.Forms.WindowsFormsSynchronizationContext());
            }

            // A second call while a load is running returns at once without fetching.
            if (_isLoading)
                return;
                
            _isLoading = true;

            // The grid and list are cleared before the fetch, so rows from a previous report never
            // appear next to the new report's status or error.
            UpdateUI(() =>
            {
                btnRefresh.Enabled = false;
                _progressOverlay.Visible = true;
                _progressOverlay.UpdateStatus("Analyzing audit records...");
                
                lblStatus.Text = "Generating report... This may take a moment.";
                lblStatus.ForeColor = ThemeManager.SecondaryColor;
                gridLogs.Rows.Clear();
                _currentLogs.Clear();
            });

            try
            {
                // Days is always read and passed along; the two dates are null unless the custom
                // range box is ticked, which is only possible for the two security reports.
                var days = (int)numDays.Value;
                DateTime? fromDate = chkUseCustomDates.Checked ? dtpStartDate.Value : (DateTime?)null;
                DateTime? toDate = chkUseCustomDates.Checked ? dtpEndDate.Value : (DateTime?)null;

                List<AuditLogEntry> logs = null;

                string reportType = cboReportType.Text;
                
                UpdateUI(() => lblStatus.Text = $"Fetching {reportType}...");

                // Dispatch is by display text; any category name added to the list from backend
                // results falls through to the default branch.
                switch (reportType)
                {
                    case "Active Users / Sessions":
                        // This report uses neither the lookback days nor the dates.
                        logs = await _auditService.GetActiveSessionsAsync();
                        break;

                    case "User Login Report":
                        logs = await _auditService.GetUserLoginAuditAsync(days);
                        break;

                    case "Invalid Login Report":
                        // The first argument selects the kind of security report; the same call
                        // serves the role assignment case below.
                        logs = await _auditService.GenerateSecurityReportAsync("Invalid Login", days, fromDate, toDate);
                        break;

                    case "Role Assignment Report":
                        logs = await _auditService.GenerateSecurityReportAsync("Role Assignment", days, fromDate, toDate);
                        break;
                    
                    case "All Audit Logs":
                        logs = await _auditService.GenerateAndFetchAuditReportAsync(days);
                        break;

                    // Filter existing categories
                    default:
                        // Fetches the full audit report for the lookback period and filters it
                        // locally, e.g. choosing "Security" keeps entries whose category is
                        // "Security" or whose text contains Security, Access, Role, Group, User or
                        // Grave.
                        var allLogs = await _auditService.GenerateAndFetchAuditReportAsync(days);
                        if (allLogs != null)
                        {
                            logs = allLogs.Where(l => MatchesReportType(l, reportType)).ToList();
                        }
                        break;
                }

                // A null result becomes an empty list, so filling the grid and the record count
                // still work.
                _currentLogs = logs ?? new List<AuditLogEntry>();

                UpdateUI(() =>
                {
                    // Populate grid
                    foreach (var entry in _currentLogs)
                    {
                        // Rows.Add returns the new row's index, which is used to attach the entry
                        // as the row's Tag; times are shown on a 24-hour clock.
                        int rowIndex = gridLogs.Rows.Add(
                            entry.Time.ToString("yyyy-MM-dd HH:mm:ss"),
                            entry.Category ?? "", // Display the backend category (e.g. Login, FormPublish)
                            entry.ArtifactName ?? "",
                            entry.Activity ?? "",
                            entry.UserName ?? "",
                            entry.UserFullName ?? "",
                            entry.Details ?? "",
                            entry.PropertyName ?? "",
                            entry.OldValue ?? "",
                            entry.NewValue ?? ""
                        );
                        gridLogs.Rows[rowIndex].Tag = entry;
                    }

                    lblStatus.Text = $"Report generated successfully at {DateTime.Now:HH:mm:ss}";
                    lblStatus.ForeColor = ThemeManager.SuccessColor;
                    // N0 adds group separators from the current culture, e.g. 1234 entries show as
                    // "1,234 records" in an English culture.
                    lblRecordCount.Text = $"{_currentLogs.Count:N0} records";

                    // Dynamically update Report Type dropdown with backend categories
                    var backendCategories = _currentLogs
                        .Where(l => !string.IsNullOrEmpty(l.Category))
                        .Select(l => l.Category)
                        .Distinct()
                        .ToList();

                    // Every item is a string, so Cast cannot fail; Contains is case-sensitive, so
                    // a category differing only in case from an existing item is added again.
                    // Added items are never removed, not even by Clear.
                    var existingItems = cboReportType.Items.Cast<string>().ToList();
                    foreach (var cat in backendCategories)
                    {
                        if (!existingItems.Contains(cat))
                        {
                            cboReportType.Items.Add(cat);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // The grid is already empty here because it was cleared before the fetch.
                UpdateUI(() =>
                {
                    lblStatus.Text = $"Error: {ex.Message}";
                    lblStatus.ForeColor = ThemeManager.DangerColor;
                    lblRecordCount.Text = "0 records";
                });
                MessageBox.Show(
                    $"Failed to generate audit report.\n\n" +
                    $"Error: {ex.Message}\n\n" +
                    $"Please verify:\n• Your EPM Cloud connection is active\n• You have sufficient permissions for audit reports\n• The date range is valid",
                    "Audit Report Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on success and on failure, so the button is always re-enabled and the
                // overlay hidden.
                _isLoading = false;
                UpdateUI(() => {
                    btnRefresh.Enabled = true;
                    _progressOverlay.Visible = false;
                });
            }
        }

        /// <summary>
        /// Matches everything for an empty report type, then matches a category equal to the report
        /// type ignoring case, and otherwise falls back to keyword sets searched in the entry's
        /// text fields.
        /// </summary>
        private bool MatchesReportType(AuditLogEntry entry, string reportType)
        {
            if (string.IsNullOrEmpty(reportType)) return true;
            
            // Direct Category Match (Preferred)
            if (string.Equals(entry.Category, reportType, StringComparison.OrdinalIgnoreCase))
                return true;

            // Fallback: match mapped keywords
            switch (reportType)
            {
                // Object-Specific Matches (Explicit mapping for better control)
                case "Data":
                    // For example an entry with Activity "Save Form Data" matches here on "Data".
                    return ContainsAny(entry, "Data", "Form", "Grid", "Ad Hoc", "Smart View", "Cell", "Spread", "Save");
                
                case "Launch Business Rules":
                    return ContainsAny(entry, "Rule", "Business Rule", "Calculate");

                case "Security":
                     return ContainsAny(entry, "Security", "Access", "Role", "Group", "User", "Grave");

                case "Dimension Administration":
                     return ContainsAny(entry, "Dimension", "Member");

                case "Alias Table Administration":
                     return ContainsAny(entry, "Alias");

                case "Form Definition":
                     // An entry mentioning "Form" is rejected when it also mentions "Save" or
                     // "Data", e.g. artifact "Forecast Form" with activity "Save" does not match.
                     return ContainsAny(entry, "Form") && !ContainsAny(entry, "Save", "Data"); // Avoid mixing with Data

                case "Users Administration":
                     return ContainsAny(entry, "User");

                case "Groups Administration":
                     return ContainsAny(entry, "Group");

                default:
                    // Keyword matching for 'Action' and other complex types
                    string keyword = GetFilterKeyword(reportType);
                    // Any other name is searched as a substring after mapping, e.g. "Approvals"
                    // becomes "Approval", so an activity of "Approval submitted" matches.
                    return ContainsAny(entry, keyword);
            }
        }

        /// <summary>
        /// Searches Activity, ArtifactName, Details and UserIp for each keyword as a
        /// case-insensitive substring, returning true on the first hit; Category and UserName are
        /// not searched. Null or empty keywords are skipped, so a call with none left returns
        /// false.
        /// </summary>
        private bool ContainsAny(AuditLogEntry entry, params string[] keywords)
        {
            foreach (var k in keywords)
            {
                if (string.IsNullOrEmpty(k)) continue;
                
                if ((entry.Activity != null && entry.Activity.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (entry.ArtifactName != null && entry.ArtifactName.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (entry.Details != null && entry.Details.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (entry.UserIp != null && entry.UserIp.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Maps some report names to a shorter or differently spaced substring; any other name is
        /// returned unchanged and used as the keyword.
        /// </summary>
        private string GetFilterKeyword(string reportType)
        {
            switch (reportType)
            {
                case "Form Folder Administration": return "Folder";
                case "Approvals": return "Approval";
                case "Tasklist": return "Task List";
                default: return reportType;
            }
        }

        /// <summary>
        /// Copies the grid into a two-dimensional array, with the header texts as the first row,
        /// and passes it to ExcelHelper to write on a new sheet named after the report type.
        /// </summary>
        private void ExportToExcel()
        {
            if (gridLogs.Rows.Count == 0)
            {
                MessageBox.Show("No data to export. Please generate a report first.", "Export Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                UpdateUI(() => {
                     lblStatus.Text = "Exporting to Excel...";
                     lblStatus.ForeColor = ThemeManager.SecondaryColor;
                });

                // One extra row holds the headers, e.g. 25 entries and 10 columns give a 26 by 10
                // array, with entry r in row r + 1.
                int rows = gridLogs.Rows.Count + 1;
                int cols = gridLogs.Columns.Count;
                object[,] data = new object[rows, cols];

                // Headers
                for (int c = 0; c < cols; c++)
                {
                    data[0, c] = gridLogs.Columns[c].HeaderText;
                }

                // Data
                for (int r = 0; r < gridLogs.Rows.Count; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        // Cells hold the strings written by LoadLogsAsync, so dates are exported
                        // as formatted text.
                        data[r + 1, c] = gridLogs.Rows[r].Cells[c].Value;
                    }
                }

                // Uses the report type selected at export time, which can differ from the one that
                // filled the grid.
                string sheetName = cboReportType.Text;
                // Remove special chars for sheet name
                sheetName = System.Text.RegularExpressions.Regex.Replace(sheetName, @"[\[\]\*\/\\\?\:]", "");
                // The regex above strips [ ] * / \ ? : because Excel does not allow them in sheet
                // names, and the cut to 30 characters stays within Excel's 31-character limit;
                // "Active Users / Sessions" becomes "Active Users  Sessions" with two spaces.
                if (sheetName.Length > 30) sheetName = sheetName.Substring(0, 30);

                Captain_EPM_Addin.Core.ExcelHelper.WriteDataToNewSheet(data, sheetName);

                 UpdateUI(() => {
                     lblStatus.Text = "Export completed successfully";
                     lblStatus.ForeColor = ThemeManager.SuccessColor;
                });

                MessageBox.Show($"Audit log exported to sheet '{sheetName}'", "Export Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                UpdateUI(() => {
                     lblStatus.Text = "Export failed";
                     lblStatus.ForeColor = ThemeManager.DangerColor;
                });
                MessageBox.Show($"Export failed: {ex.Message}", "Export Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Empties the grid and the entry list and resets the labels; filters and categories added
        /// to the report type list are kept.
        /// </summary>
        private void ClearResults()
        {
            gridLogs.Rows.Clear();
            _currentLogs.Clear();
            lblStatus.Text = "Results cleared";
            lblStatus.ForeColor = ThemeManager.Dark.TextSecondary;
            lblRecordCount.Text = "0 records";
        }

        /// <summary>
        /// Shows a subset of the entry's fields in a message box; a null IP or artifact shows
        /// "N/A", while a null user, activity or details show as blank.
        /// </summary>
        private void ShowLogDetails(AuditLogEntry entry)
        {
            var details = $"Audit Log Entry Details\n" +
                        $"═══════════════════════════════════════\n\n" +
                        $"Timestamp:    {entry.Time:yyyy-MM-dd HH:mm:ss}\n" +
                        $"User:         {entry.UserName}\n" +
                        $"IP Address:   {entry.UserIp ?? "N/A"}\n" +
                        $"Activity:     {entry.Activity}\n" +
                        $"Artifact:     {entry.ArtifactName ?? "N/A"}\n\n" +
                        $"Details:\n{entry.Details}";

            MessageBox.Show(details, "Audit Entry Details", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns an empty string for null or empty input and otherwise cuts longer values so the
        /// result is exactly maxLength characters, e.g. "Administrator" with 8 gives "Admin...".
        /// </summary>
        private string TruncateString(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return value.Length <= maxLength ? value : value.Substring(0, maxLength - 3) + "...";
        }

        /// <summary>
        /// Invoke blocks until the action has run on the thread that owns the control; on that
        /// thread itself the action runs inline.
        /// </summary>
        private void UpdateUI(Action action)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(action);
            }
            else
            {
                action();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here; child controls are disposed by the
            // base class.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Only creates the component container and sets font-based scaling; SetupModernUI builds
        /// all visible controls.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
        }

        #endregion
    }
}

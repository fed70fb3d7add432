/*
 * Lets the user pick a user or group, work out what that identity can reach, and show the result
 * in a grid and in the agent panel's context. The identity list comes from EpmClient's user list.
 * The security snapshot must be downloaded first into _cachedSecurityAcls, because both the single
 * analysis and the bulk export match identities against that cached list. Each analysis joins two
 * sources from SecurityService: object access matched from the ACLs, and risk items drawn from a
 * permission snapshot. The current grid, or a fresh analysis of every listed identity, can be
 * exported to a new sheet through ExcelHelper.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Captain_EPM_Addin.Core;
using static Captain_EPM_Addin.Core.SecurityService;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.UI.Controls
{
    /// <summary>
    /// The identity list is loaded after Load, and work that can be slow runs through Task.Run;
    /// every change to a control goes back to the UI thread through SafeUpdateUI.
    /// </summary>
    public class SecurityDriftControl : UserControl
    {
        /// <summary>
        /// Used here only to fetch the user list; SecurityService gets the same client for its own
        /// calls.
        /// </summary>
        private EpmClient _epmClient;
        private Captain_EPM_Addin.Core.SecurityService _securityService;
        private ComboBox cmbIdentity;
        private DataGridView gridPermissions;
        private ModernButton btnAnalyze;
        private Label lblStatus;
        private AgentHostControl _agentHost;
        private RadioButton rbUsers;
        private RadioButton rbGroups;
        /// <summary>
        /// Holds the snapshot of the latest analysis. It is written from a background thread. In
        /// group mode it is a made-up snapshot with empty Groups and Roles.
        /// </summary>
        private Captain_EPM_Addin.Core.SecurityService.PermissionSnapshot _currentSnapshot;
        /// <summary>
        /// A counter bumped once per AnalyzeAccess call so that only the newest run fills the grid.
        /// Example: run 1 captures 1, then run 2 captures 2; when run 1 finishes, the counter is 2,
        /// so run 1's rows are dropped.
        /// </summary>
        private int _analysisVersion;

        /// <summary>
        /// Controls are built here, but identities are not fetched until Load, once the control is
        /// in place.
        /// </summary>
        public SecurityDriftControl(EpmClient client)
        {
            _epmClient = client;
            _securityService = new Captain_EPM_Addin.Core.SecurityService(client);
            SetupUI();
            
            // Lazy load on control visibility
            this.Load += (s, e) =>
            {
                if (!_isLoadingIdentities)
                {
                    // BeginInvoke queues the load on the message loop, so the Load handler returns
                    // first and the fetch starts afterwards.
                    this.BeginInvoke(new Action(() =>
                    {
                        LoadIdentitiesAsync();
                    }));
                }
            };
        }

        /// <summary>
        /// An async void wrapper, so the load can be started from a plain Action; LoadIdentities
        /// catches its own errors.
        /// </summary>
        private async void LoadIdentitiesAsync()
        {
            if (_isLoadingIdentities)
                return;
                
            await LoadIdentities();
        }

        /// <summary>
        /// Positions are absolute pixels inside the top panel, which is 120 high; the button row
        /// sits at btnTop below the identity row.
        /// </summary>
        private void SetupUI()
        {
            this.Dock = DockStyle.Fill;
            this.BackColor = ThemeManager.Dark.Background;
            this.ForeColor = ThemeManager.Dark.TextPrimary;
            this.Font = new System.Drawing.Font("Segoe UI", 9F);

            // --- TOP PANEL ---
            Panel pnlTop = new Panel { Dock = DockStyle.Top, Height = 120, Padding = new Padding(10), BackColor = ThemeManager.Dark.Background };

            Label lblHeader = new Label
            {
                Text = "Security Agent",
                Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold),
                ForeColor = ThemeManager.Dark.Accent,
                Top = 10, Left = 10, AutoSize = true
            };

            Label lblUser = new Label { Text = "Select Identity:", Top = 45, Left = 10, AutoSize = true, ForeColor = ThemeManager.Dark.TextSecondary };
            
            // Radio Buttons for Mode
            rbUsers = new RadioButton { Text = "Users", Top = 43, Left = 110, Width = 70, Checked = true, ForeColor = ThemeManager.Dark.TextPrimary };
            // CheckedChanged fires on both radios when the mode flips. The Checked test keeps it
            // to one reload, run by the radio that became checked.
            rbUsers.CheckedChanged += (s, e) => { if(rbUsers.Checked) this.BeginInvoke(new Action(async () => { await LoadIdentities(); })); };
            rbGroups = new RadioButton { Text = "Groups", Top = 43, Left = 190, Width = 80, ForeColor = ThemeManager.Dark.TextPrimary };
            rbGroups.CheckedChanged += (s, e) => { if(rbGroups.Checked) this.BeginInvoke(new Action(async () => { await LoadIdentities(); })); };

            cmbIdentity = new ComboBox
            {
                Top = 42, Left = 280, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = ThemeManager.Dark.Surface, ForeColor = ThemeManager.Dark.TextPrimary, FlatStyle = FlatStyle.Flat
            };

            // Shared top offset for the three buttons.
            int btnTop = 85;
            btnAnalyze = new ModernButton
            {
                Text = "Analyze Access",
                Top = btnTop, Left = 10, Width = 130, Height = 32,
                Style = ModernButton.ButtonStyle.Primary,
                IconText = "🔍"
            };
            // Analysis needs the snapshot loaded first; without it AnalyzeAccess shows a notice
            // and stops.
            btnAnalyze.Click += async (s, e) => await AnalyzeAccess();

            btnRefreshSecurity = new ModernButton
            {
                Text = "Load Snapshot",
                Top = btnTop, Left = 150, Width = 140, Height = 32,
                Style = ModernButton.ButtonStyle.DarkPrimary,
                IconText = "📥"
            };
            // DownloadSecuritySnapshot is async void, so the click handler returns at once while
            // the download goes on.
            btnRefreshSecurity.Click += (s, e) => DownloadSecuritySnapshot();

            btnExportExcel = new ModernButton
            {
                Text = "Export XLS",
                Top = btnTop, Left = 300, Width = 120, Height = 32,
                Style = ModernButton.ButtonStyle.Secondary,
                IconText = "📊"
            };
            btnExportExcel.Click += async (s, e) => await ExportToExcel();

            lblStatus = new Label { Text = "Ready", Top = 45, Left = 600, AutoSize = true, ForeColor = ThemeManager.Dark.TextMuted };

            pnlTop.Controls.AddRange(new Control[] { lblHeader, lblUser, rbUsers, rbGroups, cmbIdentity, btnAnalyze, btnRefreshSecurity, btnExportExcel, lblStatus });

            // --- COMPACT AGENT PANEL (Bottom) ---
            Panel pnlAgent = new Panel { Dock = DockStyle.Bottom, Height = 350, Padding = new Padding(2), BackColor = ThemeManager.Dark.Surface };
            _agentHost = new AgentHostControl();
            _agentHost.Dock = DockStyle.Fill;
            pnlAgent.Controls.Add(_agentHost);

            // --- GRID ---
            gridPermissions = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = ThemeManager.Dark.Background,
                BorderStyle = BorderStyle.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };
            // The column order matters. AnalyzeAccess adds rows by position, and its context
            // builder reads Cells[0] to Cells[5]. The export uses the header texts, so the column
            // keyed "Parent" is exported as "Path".
            gridPermissions.Columns.Add("Type", "Type");
            gridPermissions.Columns.Add("Name", "Name");
            gridPermissions.Columns.Add("Access", "Access");
            gridPermissions.Columns.Add("Parent", "Path");
            gridPermissions.Columns.Add("Relationship", "Relationship");
            gridPermissions.Columns.Add("Risk", "PII Risk");
            
            // Apply thermal theme (Dark Mode)
            ThemeManager.StyleDarkDataGridView(gridPermissions);

            // WinForms docks controls from the last added to the first. So pnlTop takes the top,
            // pnlAgent takes the bottom, and the grid, added first, fills whatever is left.
            this.Controls.Add(gridPermissions);
            this.Controls.Add(pnlAgent);
            this.Controls.Add(pnlTop);
        }

        /// <summary>
        /// Both modes read the same user list. User mode keeps each non-empty userName. Group mode
        /// merges every user's "groups" array into a set, so duplicates go away, and then sorts it.
        /// Example: users with groups [A, B] and [B] give A, B.
        /// </summary>
        private async Task LoadIdentities()
        {
            // If a load is already running, this call returns without doing anything.
            if (_isLoadingIdentities) return;
            _isLoadingIdentities = true;
            
            try
            {
                if (rbUsers.Checked)
                {
                    SafeUpdateUI(() => lblStatus.Text = "Loading users...");
                    var users = await _epmClient.GetUsersAsync();
                    var items = new List<string>();
                    
                    foreach (var user in users)
                    {
                        // Users with no userName, or an empty one, are left out of the list.
                        var userName = user["userName"]?.ToString();
                        if (!string.IsNullOrEmpty(userName))
                            items.Add(userName);
                    }
                    
                    SafeUpdateUI(() =>
                    {
                        cmbIdentity.Items.Clear();
                        foreach (var item in items) cmbIdentity.Items.Add(item);
                        // The selection goes back to the first entry after each reload.
                        if (cmbIdentity.Items.Count > 0) cmbIdentity.SelectedIndex = 0;
                        lblStatus.Text = $"{cmbIdentity.Items.Count} users loaded.";
                    });
                }
                else
                {
                    SafeUpdateUI(() => lblStatus.Text = "Loading groups...");
                    var users = await _epmClient.GetUsersAsync();
                    var allGroups = new System.Collections.Generic.HashSet<string>();
                    
                    foreach (var user in users)
                    {
                        // A user whose "groups" value is missing or is not a JArray adds no
                        // groups.
                        if (user["groups"] is JArray groups)
                        {
                            foreach (var g in groups)
                            {
                                var name = g.ToString();
                                if (!string.IsNullOrEmpty(name)) allGroups.Add(name);
                            }
                        }
                    }

                    // OrderBy uses the default string comparer, so the order follows the current
                    // culture.
                    var groupsList = allGroups.OrderBy(x => x).ToList();
                    
                    SafeUpdateUI(() =>
                    {
                        cmbIdentity.Items.Clear();
                        foreach (var item in groupsList) cmbIdentity.Items.Add(item);
                        if (cmbIdentity.Items.Count > 0) cmbIdentity.SelectedIndex = 0;
                        lblStatus.Text = $"{cmbIdentity.Items.Count} groups loaded.";
                    });
                }
            }
            catch (Exception ex)
            {
                SafeUpdateUI(() => lblStatus.Text = "Error: " + ex.Message);
            }
            finally
            {
                // Cleared in finally, so a failed fetch does not block later loads.
                _isLoadingIdentities = false;
            }
        }

        /// <summary>
        /// Invoke is synchronous, so a background caller waits until the UI thread has run the
        /// action before it goes on.
        /// </summary>
        private void SafeUpdateUI(Action action)
        {
            if (InvokeRequired)
                Invoke(action);
            else
                action();
        }

        /// <summary>
        /// The selection, the mode and the version number are read on the UI thread before the
        /// first await. Changes the user makes while the run is going do not affect it.
        /// </summary>
        private async Task AnalyzeAccess()
        {
            // With no identity selected, there is nothing to analyze.
            if (cmbIdentity.SelectedItem == null) return;
            string user = cmbIdentity.SelectedItem.ToString();
            bool isUserMode = rbUsers.Checked;
            int analysisVersion = ++_analysisVersion;
            
            // STEP 1: Check if we have cached security data
            if (_cachedSecurityAcls == null || !_cachedSecurityAcls.Any())
            {
                SafeUpdateUI(() =>
                {
                    MessageBox.Show(
                        "Please download access snapshot first using the 'Download Snapshot' button.",
                        "No Security Data", 
                        MessageBoxButtons.OK, 
                        MessageBoxIcon.Information);
                });
                return;
            }
            
            // The grid is cleared before the background work starts, so old rows are gone even if
            // this run is later dropped as stale.
            SafeUpdateUI(() => 
            {
                lblStatus.Text = $"Analyzing access for {user}...";
                gridPermissions.Rows.Clear();
            });

            try
            {
                // The service calls run off the UI thread. The inner catch reports errors from the
                // analysis itself; the outer one catches what escapes Task.Run.
                await Task.Run(async () => {
                    try
                    {
                        // STEP 1: Get effective permissions of the user (or an empty snapshot for a group)
                        PermissionSnapshot snapshot;
                        
                        if (isUserMode)
                        {
                            snapshot = await _securityService.GetEffectivePermissionsAsync(user);
                            _currentSnapshot = snapshot;
                        }
                        else
                        {
                            // Groups get no effective-permission lookup; a made-up snapshot with
                            // empty lists still gives AnalyzeRisk something to work on.
                            _currentSnapshot = new PermissionSnapshot 
                            { 
                                EntityName = user, 
                                Type = "Group", 
                                Timestamp = DateTime.UtcNow, 
                                Groups = new List<string>(),
                                Roles = new List<string>() 
                            };
                        }

                        // STEP 2: Match user/groups against security ACLs
                        List<AccessItem> objectAccess = new List<AccessItem>();
                        if (isUserMode)
                        {
                            // The snapshot's Groups are passed in so that ACL entries granted
                            // through group membership also match the user.
                            objectAccess = _securityService.GetObjectAccessForUser(
                                user, 
                                _cachedSecurityAcls, 
                                _currentSnapshot.Groups);
                        }
                        else 
                        {
                            // Group mode matches only on the group's own name against the cached
                            // ACLs.
                            objectAccess = _securityService.GetObjectAccessForGroup(user, _cachedSecurityAcls);
                        }

                        // STEP 3: Run PII Risk Analysis
                        var riskItems = _securityService.AnalyzeRisk(_currentSnapshot);

                        SafeUpdateUI(() => 
                        { 
                            // A newer run has started since this one began, so these results are
                            // thrown away.
                            if (analysisVersion != _analysisVersion) return;
                            // Add object-level access results
                            foreach (var item in objectAccess)
                            {
                                // The values line up with the six columns: Type, Name, Access,
                                // Path, Relationship, Risk.
                                gridPermissions.Rows.Add(item.Type, item.Name, item.AccessType, 
                                    item.ParentFolder, item.Relationship, item.RiskLevel); 
                            }

                            // Add PII risk warnings
                            foreach (var item in riskItems)
                            {
                                // Risk rows put Details in the Access column and "-" in Path and
                                // Relationship. Rows.Add returns the new row's index, which is
                                // used for styling.
                                int rowIdx = gridPermissions.Rows.Add(
                                    item.Type, item.Name, item.Details, "-", "-", item.RiskLevel);
                                    
                                var row = gridPermissions.Rows[rowIdx];
                                // Only the exact strings "High" and "Medium" change the row
                                // colors; any other level keeps the theme style.
                                if (item.RiskLevel == "High") 
                                {
                                    row.DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(69, 10, 10); // Thermal Red BG
                                    row.DefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(254, 202, 202); // Thermal Red FG
                                }
                                else if (item.RiskLevel == "Medium") 
                                {
                                    row.DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(66, 32, 6); // Thermal Orange BG
                                    row.DefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(254, 215, 170); // Thermal Orange FG
                                }
                            }

                            // Build analysis context for AI agent
                            var context = $"User: {user} | Access Data:\n";
                            // The context holds every grid row, both object access and risk rows,
                            // as one pipe-separated line under a header naming the identity.
                            foreach(DataGridViewRow r in gridPermissions.Rows) 
                            {
                                context += $"- {r.Cells[0].Value} | {r.Cells[1].Value} | {r.Cells[2].Value} | {r.Cells[3].Value} | {r.Cells[4].Value} | Risk: {r.Cells[5].Value}\n";
                            }

                            lblStatus.Text = "Analysis complete.";
                            // Replaces the agent's context with the text of this analysis.
                            _agentHost.SetSystemContext(context);
                        });
                    }
                    catch (Exception innerEx)
                    {
                        SafeUpdateUI(() => 
                        {
                            lblStatus.Text = "Error: " + innerEx.Message;
                            MessageBox.Show(innerEx.Message, "Analysis Error", 
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                SafeUpdateUI(() =>
                {
                    lblStatus.Text = "Error: " + ex.Message;
                });
            }
        }

        /// <summary>
        /// Needs a loaded identity list. Yes exports every identity in the list, No exports only
        /// the grid as it is now, and Cancel stops.
        /// </summary>
        private async Task ExportToExcel()
        {
            if (cmbIdentity.Items.Count == 0) return;

            var dialog = MessageBox.Show(
                $"Do you want to export security data for ALL available identities?\n\nYes = Export ALL (Users/Groups based on selection)\nNo = Export ONLY the CURRENTLY selected item\nCancel = Abort",
                "Export Options", 
                MessageBoxButtons.YesNoCancel, 
                MessageBoxIcon.Question);

            if (dialog == DialogResult.Cancel) return;

            if (dialog == DialogResult.No)
            {
                // Export ONLY Current Grid
                await ExportCurrentView();
                return;
            }

            // Export ALL
            await ExportAllIdentities();
        }

        /// <summary>
        /// Copies what the grid shows now; it does not analyze again.
        /// </summary>
        private async Task ExportCurrentView()
        {
            try
            {
                if (gridPermissions.Rows.Count == 0)
                {
                    MessageBox.Show("No data to export. Please 'Analyze Access' first.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                SafeUpdateUI(() => lblStatus.Text = "Exporting current view to Excel...");
                
                int rowCount = gridPermissions.Rows.Count;
                int columnCount = gridPermissions.Columns.Count;
                // Row 0 holds the headers, so grid row r goes to row r+1. Example: 3 grid rows and
                // 6 columns give a 4×6 array.
                object[,] data = new object[rowCount + 1, columnCount];

                for (int c = 0; c < columnCount; c++)
                {
                    data[0, c] = gridPermissions.Columns[c].HeaderText;
                }
                for (int r = 0; r < rowCount; r++)
                {
                    for (int c = 0; c < columnCount; c++)
                    {
                        data[r + 1, c] = gridPermissions.Rows[r].Cells[c].Value;
                    }
                }

                // The sheet name uses local hours and minutes; a run at 14:05 gives "Security
                // Export - 1405".
                await Task.Run(() => ExcelHelper.WriteDataToNewSheet(data, $"Security Export - {DateTime.Now:HHmm}"));
                
                SafeUpdateUI(() => lblStatus.Text = "Export Complete.");
            }
            catch (Exception ex)
            {
                SafeUpdateUI(() => {
                    MessageBox.Show("Export failed: " + ex.Message);
                });
            }
        }

        /// <summary>
        /// Analyzes every listed identity in turn, using the cached ACLs and the current mode, and
        /// writes all rows to one sheet.
        /// </summary>
        private async Task ExportAllIdentities()
        {
            // The list is copied on the UI thread, so the loop below does not touch the ComboBox.
            var items = cmbIdentity.Items.Cast<string>().ToList();
            bool isUserMode = rbUsers.Checked;

            // A confirmation is asked for only when more than 100 identities are listed.
            if (items.Count > 100)
            {
                 if(MessageBox.Show($"You are about to export {items.Count} identities. This may take a while. Continue?", "Confirm Bulk Export", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                    return;
            }

            SafeUpdateUI(() => lblStatus.Text = "Starting bulk export...");

            await Task.Run(async () => 
            {
                try
                {
                    var exportData = new List<string[]>();
                    // Header
                    exportData.Add(new string[] { "Identity", "Type", "Object Name", "Access", "Path", "Relationship", "Risk Level" });

                    int count = 0;
                    foreach (var identity in items)
                    {
                        count++;
                        // The status is updated on every fifth identity. With 12 identities it
                        // shows 5/12 and 10/12.
                        if (count % 5 == 0)
                            SafeUpdateUI(() => lblStatus.Text = $"Exporting {count}/{items.Count}: {identity}...");

                        // Identities are analyzed one at a time. An identity that fails gives an
                        // empty list and so adds no rows.
                        var accessItems = await PerformAnalysis(identity, isUserMode);
                        
                        foreach(var item in accessItems)
                        {
                            exportData.Add(new string[] { 
                                identity, 
                                item.Type, 
                                item.Name, 
                                item.AccessType, 
                                item.ParentFolder, 
                                item.Relationship, 
                                item.RiskLevel 
                            });
                        }
                    }

                    SafeUpdateUI(() => lblStatus.Text = "Writing to Excel...");
                    
                    int rowCount = exportData.Count;
                    // Matches the seven-column header added above.
                    int colCount = 7; // Fixed for this export
                    object[,] matrix = new object[rowCount, colCount];

                    for(int r = 0; r < rowCount; r++)
                    {
                        for(int c = 0; c < colCount; c++)
                            matrix[r, c] = exportData[r][c];
                    }

                    ExcelHelper.WriteDataToNewSheet(matrix, "Bulk Security Export");
                    
                    SafeUpdateUI(() => 
                    {
                        lblStatus.Text = "Bulk Export Complete.";
                        // rowCount - 1 leaves out the header row.
                        MessageBox.Show($"Successfully exported {rowCount - 1} rows for {items.Count} identities.", "Export Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    });
                }
                catch (Exception ex)
                {
                    SafeUpdateUI(() => MessageBox.Show("Bulk export failed: " + ex.Message));
                }
            });
        }

        // Returns list of access items for a specific user (Used by Bulk Export)
        private async Task<List<AccessItem>> PerformAnalysis(string user, bool isUserMode)
        {
            // Runs the same steps as AnalyzeAccess but returns the items instead of filling the
            // grid, and it leaves _currentSnapshot alone. Risk items are turned into AccessItem
            // with Details as AccessType and "-" as ParentFolder, and Relationship left unset.
            var results = new List<AccessItem>();
            try
            {
                PermissionSnapshot snapshot;
                if (isUserMode)
                {
                    snapshot = await _securityService.GetEffectivePermissionsAsync(user);
                }
                else 
                {
                    snapshot = new PermissionSnapshot { EntityName = user, Type = "Group", Timestamp = DateTime.UtcNow, Groups = new List<string>(), Roles = new List<string>() };
                }

                List<AccessItem> objectAccess;
                if (isUserMode)
                {
                    objectAccess = _securityService.GetObjectAccessForUser(user, _cachedSecurityAcls, snapshot.Groups);
                }
                else 
                {
                    objectAccess = _securityService.GetObjectAccessForGroup(user, _cachedSecurityAcls);
                }

                results.AddRange(objectAccess);

                var riskItems = _securityService.AnalyzeRisk(snapshot);
                foreach (var item in riskItems)
                {
                    results.Add(new AccessItem 
                    {
                        Type = item.Type,
                        Name = item.Name,
                        AccessType = item.Details,
                        ParentFolder = "-",
                        RiskLevel = item.RiskLevel
                    });
                }
            }
            catch (Exception) 
            {
                // Ignore errors for individual users in bulk export to prevent full stop
            }
            // If a step throws, this returns whatever was added before the failure; a failed
            // permission lookup gives an empty list.
            return results;
        }

        /// <summary>
        /// Null until the first successful download. Only DownloadSecuritySnapshot sets it, and a
        /// failed download keeps the earlier value.
        /// </summary>
        private List<SecurityAcl> _cachedSecurityAcls;
        /// <summary>
        /// Local time of the last successful download, used only in the agent message.
        /// </summary>
        private DateTime _lastSecurityRefresh = DateTime.MinValue;
        private ModernButton btnRefreshSecurity;
        private ModernButton btnExportExcel;
        /// <summary>
        /// Set and cleared only inside LoadIdentities.
        /// </summary>
        private bool _isLoadingIdentities = false; // Prevent concurrent loading

        /// <summary>
        /// An async void method started from the button click. The download and analysis run
        /// through Task.Run, and the result replaces the cached ACL list.
        /// </summary>
        private async void DownloadSecuritySnapshot()
        {
            try
            {
                SafeUpdateUI(() => lblStatus.Text = "Downloading Security.zip...");
                // The agent's context is set to a progress message before the download starts, and
                // is replaced again on success or failure.
                _agentHost.SetSystemContext("Downloading snapshot 'Security.zip' from Cloud connection...");

                await Task.Run(async () => 
                {
                    try
                    {
                        // If this call throws, no assignment happens, so the earlier cache stays
                        // in place.
                        _cachedSecurityAcls = await _securityService.DownloadAndAnalyzeSecuritySnapshotAsync();
                        _lastSecurityRefresh = DateTime.Now;
                        
                        SafeUpdateUI(() => 
                        {
                            lblStatus.Text = $"Snapshot loaded ({_cachedSecurityAcls.Count} ACLs)";
                            _agentHost.SetSystemContext($"Successfully analyzed {_cachedSecurityAcls.Count} permission entries at {_lastSecurityRefresh:HH:mm:ss}. The security snapshot is now available in context.");
                        });
                    }
                    catch (Exception ex)
                    {
                        SafeUpdateUI(() => 
                        {
                            lblStatus.Text = "Error: " + ex.Message;
                            _agentHost.SetSystemContext($"[ERROR in Snapshot download] {ex.Message}");
                            // The error is shown in the status label, in the agent context and in
                            // a dialog.
                            MessageBox.Show($"Failed to process Security.zip:\n\n{ex.Message}", "Snapshot Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches what escapes Task.Run; errors in the download itself are handled by the
                // inner catch.
                SafeUpdateUI(() =>
                {
                    lblStatus.Text = "Error: " + ex.Message;
                });
            }
        }
    }
}

/*
 * Lets the user pick a user or group, works out which objects that identity can reach, and shows
 * the result as an HTML dashboard in an embedded WebView2 and as text context for an agent
 * control. On load it sets up the WebView2 environment, then fills the identity dropdown from the
 * client's user list, as user names or as the union of the users' group names. AnalyzeAccess needs
 * the ACL list in _cachedSecurityAcls, which comes from a disk cache read during identity loading
 * or from a snapshot download on first analysis. It leaves its results in _lastObjectAccess and
 * _lastRiskAnalysis, which ExportToExcel later turns into a grid. Background work sends every
 * control change through SafeInvoke, and the progress overlay plus the _isLoadingIdentities flag
 * stop identity loads from overlapping.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Captain_EPM_Addin.UI.Controls;
using Captain_EPM_Addin.Core;
using System.Text;

namespace Captain_EPM_Addin.UI.Forms
{
    public class SecurityAgentForm : CaptainForm
    {
        private EpmClient _epmClient;
        /// <summary>
        /// Built from the same client as _epmClient, so both talk to the same host.
        /// </summary>
        private SecurityService _securityService;
        
        private ComboBox cmbIdentity;
        private Microsoft.Web.WebView2.WinForms.WebView2 _webViewDashboard;
        private ModernButton btnAnalyze;
        private ModernButton btnExportExcel;
        private RadioButton rbUsers;
        private RadioButton rbGroups;
        private Label lblStatus;
        private Label lblSyncTime;
        private AgentHostControl _agentHost;
        private WaveProgressOverlay _progressOverlay;

        /// <summary>
        /// Assigned from a thread-pool task in AnalyzeAccess; in group mode it is built locally
        /// rather than fetched.
        /// </summary>
        private SecurityService.PermissionSnapshot _currentSnapshot;

        // Cache
        private bool _isLoadingIdentities = false;
        /// <summary>
        /// Null means nothing is loaded yet; AnalyzeAccess treats an empty list the same as null
        /// and fetches the snapshot again.
        /// </summary>
        private System.Collections.Generic.List<SecurityService.SecurityAcl> _cachedSecurityAcls = null;
        /// <summary>
        /// Typed as object and only null-checked by ExportToExcel; the dashboard gets the live
        /// analysis value, not this field.
        /// </summary>
        private object _lastRiskAnalysis = null; // To store for export
        private DateTime _lastSecurityRefresh = DateTime.MinValue;
        /// <summary>
        /// Starts as an empty list so ExportToExcel can read Count before any analysis has run.
        /// </summary>
        private System.Collections.Generic.List<SecurityService.AccessItem> _lastObjectAccess = new System.Collections.Generic.List<SecurityService.AccessItem>();

        public SecurityAgentForm(EpmClient client)
        {
            _epmClient = client;
            _securityService = new SecurityService(client);
            InitializeComponent();
            SetupModernUI();
            // Runs once the handle exists, which SafeInvoke and the radio-button handlers need;
            // LoadIdentitiesAsync is async void, so it is started here and not awaited.
            Load += async (s, e) => { 
                await InitializeWebViewAsync();
                if(!this._isLoadingIdentities) LoadIdentitiesAsync();
            };
        }

        /// <summary>
        /// Gives this dashboard its own WebView2 user-data folder under LocalApplicationData; any
        /// exception leaves the control without a CoreWebView2 and is not reported.
        /// </summary>
        private async Task InitializeWebViewAsync()
        {
            try {
                var userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaptainEPM", "WebView2_SecurityAgent");
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await _webViewDashboard.EnsureCoreWebView2Async(env);
            } catch (Exception) { }
        }

        private void InitializeComponent()
        {
            this.Text = "Security Agent";
            this.Size = new System.Drawing.Size(1400, 900);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimizeBox = true;
            this.MaximizeBox = true;
        }

        /// <summary>
        /// Builds the layout in code: a 120-pixel toolbar holding a selection row and a button row,
        /// a horizontal split with the dashboard on top and the agent host below, and an overlay
        /// that starts hidden.
        /// </summary>
        private void SetupModernUI()
        {
            this.BackColor = ThemeManager.Dark.Background;
            this.ForeColor = ThemeManager.Dark.TextPrimary;

            // ── 1. Toolbar
            var toolbar = new Panel { Dock = DockStyle.Top, Height = 120, BackColor = ThemeManager.Dark.Background, Padding = new Padding(10) };
            // Draws a one-pixel line in the theme border colour along the toolbar's bottom edge,
            // separating it from the split view.
            toolbar.Paint += (s, e) => { 
                using (Pen p = new Pen(ThemeManager.Dark.Border))
                    e.Graphics.DrawLine(p, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1); 
            };

            var selectionPanel = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.Transparent };
            var lblIdentityTypeCaption = new Label { Text = "Identity Type:", Top = 15, Left = 10, AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = ThemeManager.Dark.TextSecondary };
            rbUsers = new RadioButton { Text = "Users", Top = 13, Left = 130, Width = 80, Font = new Font("Segoe UI", 9.5F), ForeColor = ThemeManager.Dark.TextPrimary, Checked = true };
            rbGroups = new RadioButton { Text = "Groups", Top = 13, Left = 220, Width = 90, Font = new Font("Segoe UI", 9.5F), ForeColor = ThemeManager.Dark.TextPrimary };
            
            // Switching radio buttons raises CheckedChanged on both; only the one becoming checked
            // reloads, so each switch starts a single load. The handle check blocks loads before
            // the form is shown.
            rbUsers.CheckedChanged += (s, e) => { if (rbUsers.Checked && this.IsHandleCreated) LoadIdentitiesAsync(); };
            rbGroups.CheckedChanged += (s, e) => { if (rbGroups.Checked && this.IsHandleCreated) LoadIdentitiesAsync(); };

            // DropDownList stops free typing, so SelectedItem is always a loaded name or null.
            cmbIdentity = new ComboBox { Top = 12, Left = 330, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = ThemeManager.Dark.Surface, ForeColor = ThemeManager.Dark.TextPrimary, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9.5F) };
            
            // The top-right anchor keeps the label's distance from the right edge fixed as the
            // window is resized.
            lblSyncTime = new Label { 
                Text = "Sync: --", 
                AutoSize = true, 
                ForeColor = ThemeManager.Dark.TextSecondary, 
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Location = new System.Drawing.Point(850, 18),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };

            selectionPanel.Controls.AddRange(new Control[] { lblIdentityTypeCaption, rbUsers, rbGroups, cmbIdentity, lblSyncTime });
            lblSyncTime.BringToFront();
            
            var flowPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(10, 10, 0, 0) };

            btnAnalyze = CreateButton("Analyze Access");
            btnAnalyze.Style = ModernButton.ButtonStyle.DarkPrimary;
            btnAnalyze.Click += async (s, e) => { await AnalyzeAccess(); };
            
            btnExportExcel = CreateButton("Export XLS");
            btnExportExcel.Style = ModernButton.ButtonStyle.DarkGhost;
            btnExportExcel.Click += async (s, e) => { await ExportToExcel(); };

            var btnManageGroups = CreateButton("Manage Groups");
            btnManageGroups.Style = ModernButton.ButtonStyle.Secondary;
            // Opens the group manager modally with this form's service and client, and disposes it
            // when it closes.
            btnManageGroups.Click += (s,e) => { using (var form = new ManageGroupsForm(_securityService, _epmClient)) form.ShowDialog(this); };

            lblStatus = new Label { Text = "Ready", AutoSize = true, ForeColor = ThemeManager.Dark.TextMuted, Font = new Font("Segoe UI", 9), Margin = new Padding(10, 15, 0, 0) };

            flowPanel.Controls.AddRange(new Control[] { btnAnalyze, btnExportExcel, btnManageGroups, lblStatus });
            
            toolbar.Controls.Add(flowPanel);
            toolbar.Controls.Add(selectionPanel);

            // ── 2. Main Content (Split View)
            var mainSplit = new SplitContainer 
            { 
                Dock = DockStyle.Fill, 
                Orientation = Orientation.Horizontal, 
                SplitterDistance = 400,
                SplitterWidth = 6,
                BackColor = ThemeManager.Dark.Border
            };

            // Top Panel: Dashboard
            var dashboardPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10), BackColor = ThemeManager.Dark.Background };
            _webViewDashboard = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
            dashboardPanel.Controls.Add(_webViewDashboard);
            mainSplit.Panel1.Controls.Add(dashboardPanel);
            mainSplit.Panel1.BackColor = ThemeManager.Dark.Background;

            // Bottom Panel: Agent Host
            var aiPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(5), BackColor = ThemeManager.Dark.Surface };
            _agentHost = new AgentHostControl { Dock = DockStyle.Fill };
            aiPanel.Controls.Add(_agentHost);
            mainSplit.Panel2.Controls.Add(aiPanel);
            mainSplit.Panel2.BackColor = ThemeManager.Dark.Surface;

            // WaveProgressOverlay overlays the entire form
            _progressOverlay = new WaveProgressOverlay { Visible = false, Dock = DockStyle.Fill };

            // The split is added before the toolbar; WinForms docks the last-added control first,
            // so the toolbar takes the top strip and the split fills the rest.
            this.Controls.Add(mainSplit);
            this.Controls.Add(toolbar);
            this.Controls.Add(_progressOverlay);
            // Raises the overlay above the split and toolbar in z-order so it covers them when
            // shown.
            _progressOverlay.BringToFront();
        }

        /// <summary>
        /// Gives every toolbar button the same size, margin and bold font; callers set Style
        /// afterwards.
        /// </summary>
        private ModernButton CreateButton(string text)
        {
            var btn = new ModernButton
            {
                Text = text,
                Style = ModernButton.ButtonStyle.Primary,
                Width = 140,
                Height = 36,
                Margin = new Padding(0, 0, 10, 0),
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                IconText = null
            };
            return btn;
        }

        /// <summary>
        /// Runs an action on the UI thread. From another thread it posts with BeginInvoke and does
        /// not wait; on the UI thread it runs inline. It does nothing if the form is disposing,
        /// disposed or has no handle, and checks disposal again when the posted action runs,
        /// because the form can close in between. Any exception the action throws is discarded, so
        /// a failed status update leaves the earlier text in place.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            Action safeAction = () => {
                try { if (!this.Disposing && !this.IsDisposed) action(); } catch (Exception) { }
            };
            try {
                if (this.Disposing || this.IsDisposed || !this.IsHandleCreated) return;
                if (this.InvokeRequired) this.BeginInvoke(safeAction); else safeAction();
            } catch (Exception) { }
        }

        /// <summary>
        /// async void, so callers cannot await it or observe its completion; the flag below is the
        /// only guard against overlap.
        /// </summary>
        private async void LoadIdentitiesAsync()
        {
            // Re-posts itself to the UI thread when called from elsewhere, so the flag and overlay
            // checks always run there; if posting throws, the load is dropped.
            try { if (this.InvokeRequired) { this.BeginInvoke(new Action(LoadIdentitiesAsync)); return; } } catch { return; }
            // The overlay is also shown during AnalyzeAccess, so a radio switch made while an
            // analysis runs does not reload the list.
            if (_isLoadingIdentities || _progressOverlay.Visible) return;
            _isLoadingIdentities = true;
            
            SafeInvoke(() => { _progressOverlay.Visible = true; lblStatus.Text = "Initializing..."; });

            try 
            {
                // The radio state is read here on the UI thread before Task.Run, so the worker
                // never reads the control.
                bool isUsers = rbUsers.Checked;
                
                // The 45-second race only stops the wait. The work task keeps running and can
                // still fill the combo box after the timeout message, once the flag and overlay
                // have been reset.
                var timeoutTask = Task.Delay(TimeSpan.FromSeconds(45));
                var workTask = Task.Run(async () => 
                {
                    try {
                        // Reads the disk cache only when nothing is in memory; a null result
                        // leaves the field null, so AnalyzeAccess will download the snapshot
                        // later.
                        if (_cachedSecurityAcls == null) {
                            var diskAcls = _securityService.LoadSecurityCache();
                            if (diskAcls != null) _cachedSecurityAcls = diskAcls;
                        }

                        // Shows the last sync for this host as month/day and hour:minute, or "Not
                        // synced" when there is no value.
                        var snapshotSync = SnapshotManager.GetLastSyncTime(_epmClient.HostName);
                        SafeInvoke(() => {
                           lblSyncTime.Text = snapshotSync.HasValue 
                             ? $"Snapshot Sync: {snapshotSync.Value:MM/dd HH:mm}" 
                             : "Not synced";
                        });

                        if (isUsers)
                        {
                            SafeInvoke(() => lblStatus.Text = "Loading users...");
                            var users = await _epmClient.GetUsersAsync();
                            // Drops entries whose userName is missing or empty, then sorts the
                            // rest with the default string comparer.
                            var userNames = users.Select(u => u["userName"]?.ToString()).Where(n => !string.IsNullOrEmpty(n)).OrderBy(n => n).ToList();
                            
                            SafeInvoke(() => {
                                cmbIdentity.Items.Clear();
                                userNames.ForEach(n => cmbIdentity.Items.Add(n));
                                // Selecting the first entry gives Analyze something to work on; an
                                // empty list leaves SelectedItem null, and AnalyzeAccess then
                                // returns at once.
                                if (cmbIdentity.Items.Count > 0) cmbIdentity.SelectedIndex = 0;
                                lblStatus.Text = $"{cmbIdentity.Items.Count} users loaded. Cache: {_cachedSecurityAcls?.Count ?? 0} ACLs.";
                            });
                        }
                        else
                        {
                            SafeInvoke(() => lblStatus.Text = "Loading groups...");
                            // Groups are built from each user's "groups" array, so a group with no
                            // members never appears, and a group shared by two users is listed
                            // once because the HashSet drops duplicates.
                            var users = await _epmClient.GetUsersAsync();
                            var userGroups = new System.Collections.Generic.HashSet<string>();
                            foreach (var u in users)
                            {
                                // The as-cast gives null when "groups" is missing or is not an
                                // array, and that user is skipped.
                                var gArr = u["groups"] as JArray;
                                if (gArr != null) foreach (var g in gArr) userGroups.Add(g.ToString());
                            }
                            var groupsList = userGroups.OrderBy(x => x).ToList();
                            SafeInvoke(() => {
                                cmbIdentity.Items.Clear();
                                groupsList.ForEach(g => cmbIdentity.Items.Add(g));
                                if (cmbIdentity.Items.Count > 0) cmbIdentity.SelectedIndex = 0;
                                lblStatus.Text = $"{cmbIdentity.Items.Count} groups loaded. Cache: {_cachedSecurityAcls?.Count ?? 0} ACLs.";
                            });
                        }
                    } catch (Exception ex) {
                        SafeInvoke(() => lblStatus.Text = "Error loading: " + ex.Message);
                    }
                });

                var completed = await Task.WhenAny(workTask, timeoutTask);
                if (completed == timeoutTask)
                {
                    SafeInvoke(() => lblStatus.Text = "Error: Loading timed out (Network slow?)");
                }
                else
                {
                    // Awaiting the finished task passes on any exception that escaped the inner
                    // handler to the outer catch.
                    await workTask;
                }
            }
            catch (Exception ex) { SafeInvoke(() => lblStatus.Text = "Error: " + ex.Message); }
            finally { _isLoadingIdentities = false; SafeInvoke(() => _progressOverlay.Visible = false); }
        }

        /// <summary>
        /// Makes sure ACLs are cached, then computes object access and risk on the thread pool, and
        /// applies every result in one UI-thread callback: storing it for export, setting the agent
        /// context and rendering the dashboard.
        /// </summary>
        private async Task AnalyzeAccess()
        {
            // With an empty identity list nothing is selected, so the click does nothing.
            if (cmbIdentity.SelectedItem == null) return;
            string user = cmbIdentity.SelectedItem.ToString();
            bool isUserMode = rbUsers.Checked;
            
            // 1. Check if Snapshot exists — Always use snapshot for consistency
            if ((_cachedSecurityAcls == null || !_cachedSecurityAcls.Any()))
            {
                if (!SnapshotManager.IsSynced(_epmClient.HostName))
                {
                    MessageBox.Show("No snapshot available.\nPlease click 'Sync Metadata' from the Ribbon (Operations menu) first.", 
                        "Sync Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                try 
                {
                   SafeInvoke(() => {
                       lblStatus.Text = "Loading security data from snapshot...";
                       _progressOverlay.Visible = true;
                   });

                   // The snapshot is downloaded on the UI thread's async path and written to disk,
                   // so a later identity load can reuse it without downloading again.
                   _cachedSecurityAcls = await _securityService.DownloadAndAnalyzeSecuritySnapshotAsync();
                   _securityService.SaveSecurityCache(_cachedSecurityAcls);
                   
                   SafeInvoke(() => {
                       _progressOverlay.Visible = false;
                   });
                }
                catch (Exception ex)
                {
                    SafeInvoke(() => {
                        _progressOverlay.Visible = false;
                        lblStatus.Text = "Error loading security: " + ex.Message;
                    });
                    // On failure the status line and a modal error box both report it, and no
                    // analysis is attempted.
                    MessageBox.Show($"Failed to load security data: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            SafeInvoke(() => {
                lblStatus.Text = $"Analyzing access for {user}...";
                _progressOverlay.Visible = true;
            });
            
            try
            {
                // Runs on the thread pool; _currentSnapshot is written from that thread before the
                // UI callback reads the results.
                await Task.Run(async () => 
                {
                    try
                    {
                        if (isUserMode)
                        {
                            var snapshot = await _securityService.GetEffectivePermissionsAsync(user);
                            _currentSnapshot = snapshot;
                        }
                        else
                        {
                            // Group mode: build a snapshot-like object for the group
                            _currentSnapshot = new SecurityService.PermissionSnapshot
                            {
                                EntityName = user,
                                Type = "Group",
                                Timestamp = DateTime.UtcNow,
                                Groups = new System.Collections.Generic.List<string>(),
                                Roles = new System.Collections.Generic.List<string>()
                            };
                        }

                        System.Collections.Generic.List<SecurityService.AccessItem> objectAccess;
                        if (isUserMode)
                        {
                            // Passing the user's groups from the effective-permission snapshot
                            // lets ACL entries granted to those groups count toward the user's
                            // access, not only entries naming the user.
                            objectAccess = _securityService.GetObjectAccessForUser(user, _cachedSecurityAcls, _currentSnapshot.Groups);
                        }
                        else
                        {
                            objectAccess = _securityService.GetObjectAccessForGroup(user, _cachedSecurityAcls);
                        }

                        // Risk is computed from the snapshot alone, not from the object-access
                        // list built above.
                        var riskAnalysis = _securityService.AnalyzeRisk(_currentSnapshot);

                        SafeInvoke(() => {
                            // Set the assistant's context from the access analysis
                            string ctx = $"User: {user} | Access Data:\n";
                            _lastObjectAccess = objectAccess;
                            _lastRiskAnalysis = riskAnalysis;
                            
                            foreach(var access in objectAccess) 
                                ctx += $"- {access.Type} | {access.Name} | {access.AccessType} | {access.ParentFolder} | {access.Relationship} | Risk: {access.RiskLevel}\n";
                            
                            foreach(var risk in riskAnalysis) 
                                ctx += $"- RISK | {risk.Type} | {risk.Name} | {risk.Details} | Risk: {risk.RiskLevel}\n";
                            
                            lblStatus.Text = $"Analysis complete. Rendering dashboard...";
                            _agentHost.SetSystemContext(ctx);
                            
                            // Build HTML dashboard
                            string html = BuildSecurityDashboardHtml(user, objectAccess, riskAnalysis);
                            // Replaces the whole dashboard page with the generated HTML on every
                            // analysis; nothing from the previous page is kept.
                            _webViewDashboard.NavigateToString(html);
                            
                            ToolActivityTracker.LogActivity("Security Agent", $"Analyzed identity permissions for {user}. Found {objectAccess.Count} access objects.");
                        });
                    }
                    catch (Exception ex)
                    {
                        SafeInvoke(() => lblStatus.Text = "Error: " + ex.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                SafeInvoke(() => lblStatus.Text = "Error: " + ex.Message);
            }
            finally
            {
                SafeInvoke(() => _progressOverlay.Visible = false);
            }
        }

        /// <summary>
        /// riskAnalysis is dynamic, so RiskLevel, Type, Name and Details on its items are resolved
        /// at runtime; any enumerable whose items expose those members works.
        /// </summary>
        private string BuildSecurityDashboardHtml(string identity, System.Collections.Generic.List<SecurityService.AccessItem> objectAccess, dynamic riskAnalysis)
        {
            var sb = new StringBuilder();
            sb.Append(@"<!DOCTYPE html>
<html>
<head>
    <style>
        * { margin: 0; padding: 0; box-sizing: border-box; }
        body { font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif; background: #020C15; color: #E2E8F0; padding: 20px; height: 100vh; overflow-y: auto; }
        body::-webkit-scrollbar { width: 5px; }
        body::-webkit-scrollbar-track { background: transparent; }
        body::-webkit-scrollbar-thumb { background: rgba(94,234,212,0.2); border-radius: 3px; }
        .header { display: flex; align-items: center; justify-content: space-between; margin-bottom: 20px; padding-bottom: 10px; border-bottom: 1px solid rgba(94,234,212,0.1); }
        .header h2 { font-size: 18px; color: #5EEAD4; display: flex; align-items: center; gap: 10px; }
        .summary-cards { display: flex; gap: 15px; margin-bottom: 25px; }
        .card { background: linear-gradient(135deg, rgba(16,36,62,0.6), rgba(10,25,45,0.4)); border: 1px solid rgba(94,234,212,0.08); border-radius: 10px; padding: 15px; flex: 1; display: flex; flex-direction: column; }
        .card-title { font-size: 11px; color: #94A3B8; text-transform: uppercase; letter-spacing: 0.5px; margin-bottom: 8px; }
        .card-value { font-size: 24px; color: #F1F5F9; font-weight: 600; }
        .card.danger { border-color: rgba(239,68,68,0.3); }
        .card.danger .card-value { color: #F87171; }
        .table-container { background: #0A192D; border: 1px solid rgba(94,234,212,0.08); border-radius: 10px; overflow: hidden; margin-bottom: 20px;}
        table { width: 100%; border-collapse: collapse; text-align: left; font-size: 12px; }
        th { background: rgba(16,36,62,0.8); color: #94A3B8; font-weight: 600; padding: 12px 15px; border-bottom: 1px solid rgba(94,234,212,0.1); }
        td { padding: 10px 15px; border-bottom: 1px solid rgba(94,234,212,0.05); }
        tr:hover td { background: rgba(25,197,163,0.05); }
        .badge { display: inline-block; padding: 3px 8px; border-radius: 6px; font-size: 10px; font-weight: 600; text-transform: uppercase; }
        .bg-dim { background: rgba(124,58,237,0.2); color: #A78BFA; }
        .bg-form { background: rgba(59,130,246,0.2); color: #60A5FA; }
        .bg-rule { background: rgba(251,146,60,0.2); color: #FB923C; }
        .bg-group { background: rgba(34,197,94,0.2); color: #4ADE80; }
        .bg-default { background: rgba(148,163,184,0.2); color: #94A3B8; }
        .risk-high { background: rgba(239,68,68,0.2); color: #F87171; }
        .risk-low { background: rgba(16,185,129,0.2); color: #34D399; }
        .risk-none { background: rgba(148,163,184,0.1); color: #64748B; }
    </style>
</head>
<body>
");
            int highRiskCount = 0;
            // Counts items whose RiskLevel equals "High" exactly, case included; the count sets
            // both the danger style on the summary card and whether the alerts table is written.
            foreach(var r in riskAnalysis) { if(r.RiskLevel == "High") highRiskCount++; }
            
            // Direct and inherited counts depend on the Details prefix, "Direct" or "Via ". Items
            // matching neither appear only in the total, so with 10 items, 4 Direct and 5 Via, one
            // item falls in neither card.
            sb.Append($@"
    <div class='header'>
        <h2>🛡️ Security Profile: <span>{HtmlText(identity)}</span></h2>
    </div>
    
    <div class='summary-cards'>
        <div class='card'>
            <div class='card-title'>Total Permissions</div>
            <div class='card-value'>{objectAccess.Count}</div>
        </div>
        <div class='card'>
            <div class='card-title'>Direct Access</div>
            <div class='card-value'>{objectAccess.Count(a => a.Details.StartsWith("Direct"))}</div>
        </div>
        <div class='card'>
            <div class='card-title'>Inherited (Group)</div>
            <div class='card-value'>{objectAccess.Count(a => a.Details.StartsWith("Via "))}</div>
        </div>
        <div class='card {(highRiskCount>0?"danger":"")}'>
            <div class='card-title'>High Risk Escalations</div>
            <div class='card-value'>{highRiskCount}</div>
        </div>
    </div>
");

            if (highRiskCount > 0)
            {
                sb.Append(@"
    <h3 style='font-size: 13px; color: #F87171; margin-bottom: 10px;'>⚠️ High Risk Alerts</h3>
    <div class='table-container' style='border-color: rgba(239,68,68,0.2);'>
        <table>
            <tr><th>Type</th><th>Object Name</th><th>Details</th><th>Risk Level</th></tr>");
                foreach(var r in riskAnalysis) 
                {
                    if (r.RiskLevel == "High")
                        sb.Append($"<tr><td><span class='badge bg-default'>{HtmlText(r.Type)}</span></td><td>{HtmlText(r.Name)}</td><td>{HtmlText(r.Details)}</td><td><span class='badge risk-high'>High</span></td></tr>");
                }
                sb.Append("</table></div>");
            }

            sb.Append(@"
    <h3 style='font-size: 13px; color: #5EEAD4; margin-bottom: 10px; margin-top: 20px;'>Permission Matrix</h3>
    <div class='table-container'>
        <table>
            <tr><th>Type</th><th>Name</th><th>Access</th><th>Source</th><th>Path</th><th>Relationship</th><th>Risk</th></tr>");
                
            foreach(var r in objectAccess) 
            {
                string bgBadge = "bg-default";
                // Checked in order and the first match wins: "DimensionForm" becomes
                // "dimensionform", matches "dim" and gets bg-dim, not bg-form. A null Type becomes
                // empty and gets bg-default.
                string type = r.Type?.ToLower() ?? "";
                if (type.Contains("dim")) bgBadge = "bg-dim";
                else if (type.Contains("form")) bgBadge = "bg-form";
                else if (type.Contains("rule") || type.Contains("calc")) bgBadge = "bg-rule";
                else if (type.Contains("group")) bgBadge = "bg-group";

                // Medium shares the green low-risk badge; any other value, including null, gets
                // the muted risk-none style.
                string riskClass = r.RiskLevel == "High" ? "risk-high" : (r.RiskLevel == "Low" || r.RiskLevel == "Medium" ? "risk-low" : "risk-none");

                // Every field goes through HtmlText, so names containing angle brackets or
                // ampersands show as text instead of markup.
                sb.Append($@"<tr>
                    <td><span class='badge {bgBadge}'>{HtmlText(r.Type)}</span></td>
                    <td style='font-weight: 500; color: #F1F5F9;'>{HtmlText(r.Name)}</td>
                    <td>{HtmlText(r.AccessType)}</td>
                    <td style='color: #A78BFA; font-size: 11px;'>{HtmlText(r.Details)}</td>
                    <td style='color: #64748B;'>{HtmlText(r.ParentFolder)}</td>
                    <td>{HtmlText(r.Relationship)}</td>
                    <td><span class='badge {riskClass}'>{HtmlText(r.RiskLevel)}</span></td>
                </tr>");
            }

            sb.Append(@"
        </table>
    </div>
</body>
</html>");
            return sb.ToString();
        }

        /// <summary>
        /// Convert.ToString turns null into an empty string, and HtmlEncode then escapes characters
        /// such as &lt;, &gt;, &amp; and quotes, so the output is always a non-null encoded string.
        /// </summary>
        private static string HtmlText(object value)
        {
            return System.Net.WebUtility.HtmlEncode(Convert.ToString(value));
        }

        private async Task ExportToExcel()
        {
            // Because && binds tighter than ||, this returns when the list is null, or when it is
            // empty and no risk analysis is stored.
            if (_lastObjectAccess == null || _lastObjectAccess.Count == 0 && _lastRiskAnalysis == null) return;
            
            SafeInvoke(() => lblStatus.Text = "Exporting...");

            // Row 0 holds headers, so the grid has Count + 1 rows: 3 access items give a 4-by-7
            // array. The column order matches the dashboard's permission matrix.
            int totalRows = _lastObjectAccess.Count;
            int cols = 7;
            object[,] data = new object[totalRows + 1, cols];
            data[0, 0] = "Type"; data[0, 1] = "Name"; data[0, 2] = "Access"; data[0, 3] = "Source"; data[0, 4] = "Path"; data[0, 5] = "Relationship"; data[0, 6] = "Risk";

            for (int i = 0; i < totalRows; i++)
            {
                var item = _lastObjectAccess[i];
                data[i + 1, 0] = item.Type;
                data[i + 1, 1] = item.Name;
                data[i + 1, 2] = item.AccessType;
                data[i + 1, 3] = item.Details;
                data[i + 1, 4] = item.ParentFolder;
                data[i + 1, 5] = item.Relationship;
                data[i + 1, 6] = item.RiskLevel;
            }

            // The sheet write runs on the thread pool; an exception from it reaches the button's
            // awaiting handler, and "Export Complete." is set only after the write returns.
            await Task.Run(() => 
            {
                // Write to a new sheet using ExcelHelper
                ExcelHelper.WriteDataToNewSheet(data, "Security Export");
            });
            
            SafeInvoke(() => lblStatus.Text = "Export Complete.");
        }
    }
}

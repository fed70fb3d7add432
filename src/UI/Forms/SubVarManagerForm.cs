/*
 * Shows one application's substitution variables in an editable grid of name, value, scope and a
 * tag checkbox, and sends value edits back through EpmClient. LoadSubVars fills the grid and the
 * `_originalValues` baseline, keyed by plan type and name. CellValueChanged, ApplyRowStyle and
 * SaveSubVars compare cells against that baseline to highlight and collect changed values. Tag
 * toggles are written to SubVarMetadataService at once, while values go to the server only on
 * Save, which then reloads. Trace Usage and Clean Unused need a synced snapshot for the client's
 * host and query SnapshotAnalyzer. Each long operation disables all five buttons and shows the
 * overlay until its finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.UI.Forms
{
    /// <summary>
    /// Dialog built on CaptainForm, which hosts the toolbar, overlay and grid panel through
    /// AddBodyControl.
    /// </summary>
    public class SubVarManagerForm : CaptainForm
    {
        private DataGridView dgvSubVars;
        private ModernButton btnRefresh;
        private ModernButton btnSave;
        private ModernButton btnTraceUsage;
        private ModernButton btnCleanUnused;
        private ModernButton btnClearFilter;
        private WaveProgressOverlay _progressOverlay;
        private TextBox txtSearch;
        private EpmClient _client;
        /// <summary>
        /// Stores the per-variable maintenance tag and last-modified time, looked up by
        /// application, plan type and name.
        /// </summary>
        private SubVarMetadataService _metadataService;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// The constructor always replaces this initial value with its appName argument. The name
        /// is used in the header label, the API calls, overlay text and metadata lookups.
        /// </summary>
        private string _appName = "GALMEREXPlan";
        /// <summary>
        /// Baseline of server values, keyed as plan type + "|" + name, for example
        /// "Plan1|CurMonth". Each LoadSubVars clears and refills it. Rows whose key is absent are
        /// never treated as changed.
        /// </summary>
        private Dictionary<string, string> _originalValues = new Dictionary<string, string>();

        /// <summary>
        /// InitializeComponent runs first, so SetupUI's title and 1000x700 size replace its
        /// defaults. Data loads in the Load handler, once the form is shown, not in the
        /// constructor.
        /// </summary>
        public SubVarManagerForm(EpmClient client, string appName)
        {
            InitializeComponent();
            _client = client;
            _appName = appName;
            _metadataService = new SubVarMetadataService();

            SetupUI();

            // Load data when the form loads
            this.Load += async (s, e) => await LoadSubVars();
        }

        /// <summary>
        /// Runs an action on the UI thread through a synchronous Invoke when called from another
        /// thread. Once the form is disposed or has no handle, the action is silently dropped, so
        /// messages and button resets after closing do nothing.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            if (this.IsDisposed || !this.IsHandleCreated) return;
            if (this.InvokeRequired)
            {
                this.Invoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Builds the toolbar, the progress overlay and the grid. The z-order calls at the end
        /// decide how the docked controls share the body.
        /// </summary>
        private void SetupUI()
        {
            this.Text = "Substitution Variables";
            this.Size = new Size(1000, 700);
            this.StartPosition = FormStartPosition.CenterParent;

            // --- Toolbar (Search Only) ---
            Panel toolbar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 56,
                BackColor = ThemeManager.Dark.Surface
            };
            // Draws a one-pixel border line along the bottom edge of the toolbar.
            toolbar.Paint += (s, e) =>
            {
                using (var p = new Pen(ThemeManager.Dark.Border, 1))
                {
                    e.Graphics.DrawLine(p, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1);
                }
            };

            Label lblSearch = new Label
            {
                Text = "Search:",
                AutoSize = true,
                ForeColor = ThemeManager.Dark.TextPrimary,
                Location = new Point(16, 18),
                Font = new Font("Segoe UI", 9.5F),
                BackColor = Color.Transparent
            };

            txtSearch = new TextBox
            {
                Width = 200,
                Location = new Point(70, 14),
                Font = new Font("Segoe UI", 9.5F),
                BackColor = ThemeManager.Dark.Surface,
                ForeColor = ThemeManager.Dark.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle
            };
            txtSearch.TextChanged += TxtSearch_TextChanged;

            Label lblContext = new Label
            {
                Text = "Application: " + _appName,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Italic),
                Location = new Point(290, 18),
                AutoSize = true,
                ForeColor = ThemeManager.Dark.TextMuted,
                BackColor = Color.Transparent
            };

            toolbar.Controls.Add(lblSearch);
            toolbar.Controls.Add(txtSearch);
            toolbar.Controls.Add(lblContext);

            // --- Progress Overlay ---
            _progressOverlay = new WaveProgressOverlay { Visible = false, Dock = DockStyle.Fill, TitleText = "Substitution Variables" };
            _progressOverlay.UpdateStatus("Initializing...");

            // --- Buttons (moved to header, right-aligned) ---
            btnTraceUsage = new ModernButton { Text = "Trace Usage", Width = 120, Height = 34, Anchor = AnchorStyles.Top | AnchorStyles.Right, Style = ModernButton.ButtonStyle.DarkPrimary };
            btnCleanUnused = new ModernButton { Text = "Clean Unused", Width = 120, Height = 34, Anchor = AnchorStyles.Top | AnchorStyles.Right, Style = ModernButton.ButtonStyle.Danger };
            btnSave = new ModernButton { Text = "Save Changes", Width = 130, Height = 34, Anchor = AnchorStyles.Top | AnchorStyles.Right, Style = ModernButton.ButtonStyle.DarkPrimary };
            btnRefresh = new ModernButton { Text = "Refresh", Width = 100, Height = 34, Anchor = AnchorStyles.Top | AnchorStyles.Right, Style = ModernButton.ButtonStyle.DarkGhost };
            btnClearFilter = new ModernButton { Text = "Clear Filter", Width = 100, Height = 34, Anchor = AnchorStyles.Top | AnchorStyles.Right, Style = ModernButton.ButtonStyle.DarkGhost };

            btnSave.Click += async (s, e) => await SaveSubVars();
            btnRefresh.Click += async (s, e) => await LoadSubVars();
            btnTraceUsage.Click += async (s, e) => await TraceUsage();
            btnCleanUnused.Click += async (s, e) => await CleanUnusedSubVars();
            // Setting the text to "" raises TextChanged only if the text was not already empty.
            // The explicit call reapplies the filter in both cases, which matters after Clean
            // Unused has hidden rows while the box was empty.
            btnClearFilter.Click += (s, e) => { txtSearch.Text = ""; ApplySearchFilter(); };

            // Layout buttons from right to left (16px margin from header edge)
            int headerTopOffset = 11;
            int rightMargin = 16;
            btnCleanUnused.Location = new Point(toolbar.Width - btnCleanUnused.Width - rightMargin, headerTopOffset);
            btnClearFilter.Location = new Point(btnCleanUnused.Left - btnClearFilter.Width - 8, headerTopOffset);
            btnTraceUsage.Location = new Point(btnClearFilter.Left - btnTraceUsage.Width - 8, headerTopOffset);
            btnSave.Location = new Point(btnTraceUsage.Left - btnSave.Width - 8, headerTopOffset);
            btnRefresh.Location = new Point(btnSave.Left - btnRefresh.Width - 8, headerTopOffset);

            toolbar.Controls.Add(btnRefresh);
            toolbar.Controls.Add(btnSave);
            toolbar.Controls.Add(btnTraceUsage);
            toolbar.Controls.Add(btnClearFilter);
            toolbar.Controls.Add(btnCleanUnused);

            this.AddBodyControl(toolbar);

            // --- Grid ---
            dgvSubVars = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                BackgroundColor = ThemeManager.Dark.Background,
                GridColor = ThemeManager.Dark.Border
            };
            // Shared dark styling is applied before the columns are added, so the columns are
            // created on an already-styled grid.
            ThemeManager.StyleDarkDataGridView(dgvSubVars);

            dgvSubVars.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Name", ReadOnly = true, FillWeight = 30 });
            dgvSubVars.Columns.Add(new DataGridViewTextBoxColumn { Name = "Value", HeaderText = "Value", FillWeight = 40 });
            dgvSubVars.Columns.Add(new DataGridViewTextBoxColumn { Name = "PlanType", HeaderText = "Scope", ReadOnly = true, FillWeight = 15 });
            // New Column: Monthly Maintenance Tag
            dgvSubVars.Columns.Add(new DataGridViewCheckBoxColumn { Name="IsMonthly",HeaderText="Tagged",FillWeight = 15 });
            dgvSubVars.ColumnHeadersVisible = true;

            dgvSubVars.CellValueChanged += DgvSubVars_CellValueChanged;
            
            // Commits the edit as soon as the cell turns dirty. For a checkbox cell, a click then
            // raises CellValueChanged right away rather than when the cell loses focus.
            dgvSubVars.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (dgvSubVars.IsCurrentCellDirty)
                    dgvSubVars.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };

            // --- Layout ---
            Panel gridPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20),
                BackColor = ThemeManager.Dark.Background
            };
            gridPanel.Controls.Add(dgvSubVars);

            this.AddBodyControl(_progressOverlay);
            this.AddBodyControl(gridPanel);
            // Docked controls lay out from back to front. Sending the toolbar back gives it the
            // top strip before the grid panel fills the rest. The overlay, also filling, sits in
            // front so it covers the grid while visible.
            toolbar.SendToBack();
            gridPanel.BringToFront();
            _progressOverlay.BringToFront();
        }

        private void TxtSearch_TextChanged(object sender, EventArgs e)
        {
            ApplySearchFilter();
        }

        /// <summary>
        /// Shows the rows whose name or value matches the search term and hides the others. An
        /// empty or whitespace-only term shows every row.
        /// </summary>
        private void ApplySearchFilter()
        {
            string term = txtSearch.Text.Trim();
            
            // Optimization: Prevent grid from trying to scroll/layout while hiding rows
            dgvSubVars.CurrentCell = null; 
            dgvSubVars.SuspendLayout();

            if (string.IsNullOrEmpty(term))
            {
                foreach (DataGridViewRow row in dgvSubVars.Rows)
                {
                    row.Visible = true;
                }
            }
            else
            {
                // Convert wildcard * ? to Regex . .*
                string pattern = "^.*" + Regex.Escape(term).Replace("\\*", ".*").Replace("\\?", ".") + ".*$";
                Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);

                foreach (DataGridViewRow row in dgvSubVars.Rows)
                {
                    string name = row.Cells["Name"].Value?.ToString() ?? "";
                    string value = row.Cells["Value"].Value?.ToString() ?? "";
                    
                    // A row is kept if either column matches. A null cell is compared as "", which
                    // matches only when the pattern can match empty text.
                    row.Visible = regex.IsMatch(name) || regex.IsMatch(value);
                }
            }

            dgvSubVars.ResumeLayout();
        }

        /// <summary>
        /// Handles committed edits in two columns. A Value edit restyles the cell against the
        /// baseline, and an IsMonthly edit saves the tag right away. A negative index means a
        /// header cell, so it is ignored.
        /// </summary>
        private void DgvSubVars_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

            var row = dgvSubVars.Rows[e.RowIndex];
            string colName = dgvSubVars.Columns[e.ColumnIndex].Name;

            if (colName == "Value")
            {
                string name = row.Cells["Name"].Value?.ToString();
                string val = row.Cells["Value"].Value?.ToString();

                // Built the same way as the baseline key. A null plan type concatenates as "",
                // giving "|name".
                string key = row.Cells["PlanType"].Value?.ToString() + "|" + name;
                if (!string.IsNullOrEmpty(name) && _originalValues.ContainsKey(key))
                {
                    // A value that differs from the baseline gets accent bold text. Editing it
                    // back to the original value restores the regular look. ApplyRowStyle then
                    // recomputes the row background.
                    if (val != _originalValues[key])
                    {
                        row.Cells["Value"].Style.ForeColor = ThemeManager.Dark.Accent;
                        row.Cells["Value"].Style.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
                        ApplyRowStyle(row); // Re-verify style
                    }
                    else
                    {
                        row.Cells["Value"].Style.ForeColor = ThemeManager.Dark.TextPrimary;
                        row.Cells["Value"].Style.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
                        ApplyRowStyle(row);
                    }
                }
            }
            else if (colName == "IsMonthly")
            {
                // Toggle Logic
                bool isMonthly = (bool)(row.Cells["IsMonthly"].Value ?? false);
                string name = row.Cells["Name"].Value?.ToString();
                string typ = row.Cells["PlanType"].Value?.ToString();
                
                if (!string.IsNullOrEmpty(name))
                {
                    // The tag is stored immediately, independent of Save Changes. Unticking writes
                    // an empty tag, which LoadSubVars reads as not tagged.
                    _metadataService.UpdateTag(_appName, typ, name, isMonthly ? "Monthly" : "");
                    ApplyRowStyle(row); // Re-verify style
                }
            }
        }

        /// <summary>
        /// Fetches the variables, rebuilds the grid and baseline, then reapplies the search filter.
        /// The buttons stay disabled and the overlay shown until the finally block.
        /// </summary>
        private async System.Threading.Tasks.Task LoadSubVars()
        {
            try
            {
                btnRefresh.Enabled = btnSave.Enabled = btnTraceUsage.Enabled = btnCleanUnused.Enabled = btnClearFilter.Enabled = false;
                _progressOverlay.TitleText = "Substitution Variables";
                _progressOverlay.UpdateStatus("Fetching variables from EPM Cloud...");
                _progressOverlay.Visible = true;

                // The baseline is cleared before the fetch. If the fetch or parse throws, the grid
                // keeps its earlier rows with an empty baseline, so no row counts as changed until
                // a later load succeeds.
                _originalValues.Clear();

                // Note: SubVars are typically global to the application, not per plan type in EPM (usually).
                // Accessing via substitutionvariables endpoint.
                string json = await _client.GetSubstitutionVariablesAsync(_appName);
                var obj = JObject.Parse(json);
                // The response is read as a JSON object whose "items" array holds objects with
                // name, value and planType. Without "items", the grid is simply emptied.
                var items = obj["items"];

                dgvSubVars.Rows.Clear();
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        string name = item["name"].ToString();
                        string val = item["value"].ToString();
                        string typ = item["planType"].ToString();

                        // Lookup Metadata via Service
                        var meta = _metadataService.GetMetadata(_appName, typ, name);
                        bool isMonthly = meta.MaintenanceTag == "Monthly";
                        
                        // Values go in column order: Name, Value, PlanType (Scope), IsMonthly.
                        int rowIdx = dgvSubVars.Rows.Add(name, val, typ, isMonthly);
                        
                        // Sentinel Logic: Check if valid (simple: if modified in current month/year?)
                        if (isMonthly)
                        {
                             // If LastModified exists and is OLD (not current month), flag as overdue.
                             // Or if LastModified is NULL (never touched by us), flag as overdue.
                             bool isOverdue = false;
                             // A tagged variable is overdue when no modification was ever
                             // recorded, or when the last one falls in a different calendar month
                             // or year than the local clock. A change late last month therefore
                             // counts as overdue on the first day of this month.
                             if (!meta.LastModified.HasValue) 
                             {
                                 isOverdue = true; 
                             }
                             else
                             {
                                 var last = meta.LastModified.Value;
                                 var now = DateTime.Now;
                                 if (last.Month != now.Month || last.Year != now.Year) isOverdue = true;
                             }

                             if (isOverdue)
                             {
                                 // ApplyRowStyle, called below, resets the Name foreground to the
                                 // same color and leaves the tooltip as it is. The tooltip is
                                 // therefore what marks the row.
                                 dgvSubVars.Rows[rowIdx].Cells["Name"].Style.ForeColor = ThemeManager.Dark.TextPrimary;
                                 dgvSubVars.Rows[rowIdx].Cells["Name"].ToolTipText = "Maintenance Overdue";
                             }
                        }

                        // Keyed by plan type and name, so each row keeps its own baseline.
                        _originalValues[typ + "|" + name] = val; 
                        ApplyRowStyle(dgvSubVars.Rows[rowIdx]);
                    }
                }
                // Reapplies the current search text to the freshly added rows.
                ApplySearchFilter();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading variables: " + ex.Message);
            }
            finally
            {
                // Runs on success and on error, so the form never stays locked after a failed
                // load.
                btnRefresh.Enabled = btnSave.Enabled = btnTraceUsage.Enabled = btnCleanUnused.Enabled = btnClearFilter.Enabled = true;
                _progressOverlay.Visible = false;
            }
        }

        /// <summary>
        /// Finds changed rows against the baseline and confirms with the user. It then sends every
        /// row to the server, records modification times for the changed ones and reloads.
        /// </summary>
        private async System.Threading.Tasks.Task SaveSubVars()
        {
            List<DataGridViewRow> updates = new List<DataGridViewRow>();
            foreach (DataGridViewRow row in dgvSubVars.Rows)
            {
                string name = row.Cells["Name"].Value?.ToString();
                string val = row.Cells["Value"].Value?.ToString();
                string key = row.Cells["PlanType"].Value?.ToString() + "|" + name;
                // Change detection uses the baseline keyed by plan type and name; rows whose name
                // is null or missing from the baseline are never counted as changed.
                if (name != null && _originalValues.ContainsKey(key) && _originalValues[key] != val)
                {
                    updates.Add(row);
                }
            }

            if (updates.Count == 0)
            {
                MessageBox.Show("No value changes to save.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Declining returns before any button is disabled, so nothing needs restoring.
            if (MessageBox.Show($"Save {updates.Count} modified variables?", "Confirm", MessageBoxButtons.YesNo) == DialogResult.No) return;

            try
            {
                btnRefresh.Enabled = btnSave.Enabled = btnTraceUsage.Enabled = btnCleanUnused.Enabled = btnClearFilter.Enabled = false;
                _progressOverlay.TitleText = "Saving Changes";
                _progressOverlay.UpdateStatus("Applying updates to " + _appName + "...");
                _progressOverlay.Visible = true;

                // The payload includes every grid row, changed or not, as {name, value, planType}
                // objects. JArray.ToString serializes it as indented JSON text.
                JArray payload = new JArray();
                // Spec: Send ALL variables
                foreach (DataGridViewRow row in dgvSubVars.Rows)
                {
                    var obj = new JObject();
                    obj["name"] = row.Cells["Name"].Value.ToString();
                    obj["value"] = row.Cells["Value"].Value.ToString();
                    obj["planType"] = row.Cells["PlanType"].Value.ToString(); 
                    
                    payload.Add(obj); 
                }
                bool success = await _client.UpdateSubstitutionVariablesAsync(_appName, payload.ToString());
                if (success)
                {
                    // Timestamps are written before LoadSubVars runs. The reload then computes the
                    // overdue state from the new times. The rows in `updates` are read before the
                    // reload clears the grid.
                    SafeInvoke(() => 
                    {
                        // Update Metadata timestamps for changed rows
                        foreach (var row in updates)
                        {
                            string name = row.Cells["Name"].Value?.ToString();
                            string typ = row.Cells["PlanType"].Value?.ToString();
                            _metadataService.UpdateLastModified(_appName, typ, name);
                        }
                        MessageBox.Show(this, "Variables updated successfully!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    });
                    // The reload rebuilds the grid and baseline, so edited values lose their
                    // highlight. LoadSubVars re-enables the buttons itself, and this method's
                    // finally does it again.
                    await LoadSubVars();
                }
                else
                {
                    SafeInvoke(() => MessageBox.Show(this, "Failed to update variables.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error));
                }
            }
            catch (Exception ex)
            {
                SafeInvoke(() => MessageBox.Show(this, "Error: " + ex.Message));
            }
            finally
            {
                // Restores the buttons and hides the overlay after success, failure or an
                // exception.
                SafeInvoke(() => 
                {
                    btnRefresh.Enabled = btnSave.Enabled = btnTraceUsage.Enabled = btnCleanUnused.Enabled = btnClearFilter.Enabled = true;
                    _progressOverlay.Visible = false;
                });
            }
        }

        /// <summary>
        /// Reports where the selected variable is referenced in the snapshot artifacts. It needs a
        /// current row and a synced snapshot for the client's host, and it checks both before any
        /// button is disabled.
        /// </summary>
        private async System.Threading.Tasks.Task TraceUsage()
        {
            if (dgvSubVars.CurrentRow == null)
            {
                MessageBox.Show("Please select a variable first.", "Select Variable");
                return;
            }

            if (!SnapshotManager.IsSynced(_client.HostName))
            {
                MessageBox.Show("No snapshot available.\nPlease click 'Sync Metadata' from the Ribbon (Operations menu) first.",
                               "Sync Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The name comes from the grid's current row, which can be set even when that row is
            // not the visibly highlighted one.
            string varName = dgvSubVars.CurrentRow.Cells["Name"].Value.ToString();
            try
            {
                SafeInvoke(() =>
                {
                    btnTraceUsage.Enabled = btnSave.Enabled = btnRefresh.Enabled = btnCleanUnused.Enabled = btnClearFilter.Enabled = false;
                    _progressOverlay.TitleText = $"Tracing [{varName}]";
                    _progressOverlay.UpdateStatus("Scanning artifacts for references...");
                    _progressOverlay.Visible = true;
                });

                var analyzer = new SnapshotAnalyzer(_client);
                // The analyzer receives the fixed string "CaptainEPM" and the variable name. The
                // work is awaited, so UI updates below go through SafeInvoke.
                var results = await analyzer.AnalyzeUsageAsync("CaptainEPM", varName);

                SafeInvoke(() =>
                {
                    if (results.Count == 0)
                    {
                        // The message shows the name with a leading '&', the form used to
                        // reference a substitution variable.
                        MessageBox.Show(this, "No usage found for '&" + varName + "' in snapshot artifacts.", "No Results", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // The report opens modally over this form and is disposed when closed.
                    using (UsageReportForm rf = new UsageReportForm(varName, results))
                    {
                        rf.ShowDialog(this);
                    }
                });
            }
            catch (Exception ex)
            {
                SafeInvoke(() => MessageBox.Show(this, "Trace failed: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error));
            }
            finally
            {
                SafeInvoke(() => 
                {
                    btnTraceUsage.Enabled = btnSave.Enabled = btnRefresh.Enabled = btnCleanUnused.Enabled = btnClearFilter.Enabled = true;
                    _progressOverlay.Visible = false;
                });
            }
        }

        /// <summary>
        /// Checks every name in the grid for references in one analyzer pass. If some are unused,
        /// the user may narrow the grid to just those rows. A synced snapshot is required first.
        /// </summary>
        private async System.Threading.Tasks.Task CleanUnusedSubVars()
        {
            if (!SnapshotManager.IsSynced(_client.HostName))
            {
                MessageBox.Show("No snapshot available.\nPlease click 'Sync Metadata' from the Ribbon (Operations menu) first.",
                               "Sync Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                SafeInvoke(() =>
                {
                    btnCleanUnused.Enabled = btnTraceUsage.Enabled = btnSave.Enabled = btnRefresh.Enabled = btnClearFilter.Enabled = false;
                    _progressOverlay.TitleText = "Housekeeping Audit";
                    _progressOverlay.UpdateStatus("Scanning forms, rules, and dimensions...");
                    _progressOverlay.Visible = true;
                });

                // Duplicates are dropped with List.Contains, which is case-sensitive, so names
                // differing only in case are each sent to the analyzer.
                List<string> variables = new List<string>();
                SafeInvoke(() =>
                {
                    foreach (DataGridViewRow row in dgvSubVars.Rows)
                    {
                        string name = row.Cells["Name"].Value?.ToString();
                        if (!string.IsNullOrEmpty(name) && !variables.Contains(name)) variables.Add(name);
                    }
                });

                // With an empty grid there is nothing to analyze. The finally block still
                // re-enables the buttons.
                if (variables.Count == 0) return;

                // One-Pass Batch Scan using SnapshotAnalyzer
                var analyzer = new SnapshotAnalyzer(_client);
                var usageResults = await analyzer.AnalyzeAllVariablesUsageAsync("CaptainEPM", variables);

                SafeInvoke(() =>
                {
                    // Case-insensitive, so a grid name matches a result key in any casing. Only
                    // keys present in the results with a null or empty reference list count as
                    // unused.
                    HashSet<string> unused = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    
                    // AnalyzeAllVariablesUsageAsync returns Dictionary<string, List<UsageReference>>
                    // We check if the reference list is empty or null to identify unused variables.
                    foreach (var kvp in usageResults)
                    {
                        if (kvp.Value == null || kvp.Value.Count == 0)
                        {
                            unused.Add(kvp.Key);
                        }
                    }

                    if (unused.Count == 0)
                    {
                        // Every row is made visible, but the search box text is left as it was.
                        MessageBox.Show(this, "All variables are currently in use.", "Housekeeping", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // Ensure grid is visible just in case a previous filter was active
                        foreach (DataGridViewRow row in dgvSubVars.Rows) row.Visible = true;
                    }
                    else
                    {
                        var dr = MessageBox.Show(this, $"Found {unused.Count} unused variables out of {variables.Count}.\nDo you want to filter the grid to show only these unused variables?", "Housekeeping Complete", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        
                        if (dr == DialogResult.Yes)
                        {
                            // Clearing the text fires TextChanged, which shows every row, so it is
                            // done before the unused-only filter is applied.
                            txtSearch.Text = ""; // Clear simple search to avoid confusion
                            // Filter Grid to show ONLY unused
                            // Optimization: Prevent grid from trying to scroll/layout while hiding rows
                            dgvSubVars.CurrentCell = null; 
                            dgvSubVars.SuspendLayout();

                            foreach (DataGridViewRow row in dgvSubVars.Rows)
                            {
                                string name = row.Cells["Name"].Value?.ToString();
                                // Rows with an empty name are hidden along with every used
                                // variable.
                                row.Visible = !string.IsNullOrEmpty(name) && unused.Contains(name);
                            }

                            dgvSubVars.ResumeLayout();
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                SafeInvoke(() => MessageBox.Show(this, "Analysis failed: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error));
            }
            finally
            {
                SafeInvoke(() => 
                {
                    btnCleanUnused.Enabled = btnTraceUsage.Enabled = btnSave.Enabled = btnRefresh.Enabled = btnClearFilter.Enabled = true;
                    _progressOverlay.Visible = false;
                });
            }
        }

        /// <summary>
        /// Sets a row's background with this priority: tagged first (teal), then changed against
        /// the baseline (hover color), else the plain surface. A tagged row with an edited value
        /// therefore stays teal. Tagged rows also get a bold name and a brighter selection color.
        /// </summary>
        private void ApplyRowStyle(DataGridViewRow row)
        {
            string name = row.Cells["Name"].Value?.ToString();
            string val = row.Cells["Value"].Value?.ToString();
            string key = row.Cells["PlanType"].Value?.ToString() + "|" + name;
            bool isMonthly = (bool)(row.Cells["IsMonthly"].Value ?? false);

            if (isMonthly)
            {
                // Teal tinted background for Monthly Variables
                row.DefaultCellStyle.BackColor = Color.FromArgb(6, 78, 59); // Using a dark teal since Emerald is not in ThemeManager
            }
            else if (!string.IsNullOrEmpty(name) && _originalValues.ContainsKey(key) && val != _originalValues[key])
            {
                row.DefaultCellStyle.BackColor = ThemeManager.PrimaryHover;
            }
            else
            {
                row.DefaultCellStyle.BackColor = ThemeManager.Dark.Surface;
            }

            row.Cells["Name"].Style.ForeColor = ThemeManager.Dark.TextPrimary;
            row.Cells["Name"].Style.Font = new Font("Segoe UI", 9.5F, isMonthly ? FontStyle.Bold : FontStyle.Regular);

            row.DefaultCellStyle.SelectionBackColor = isMonthly ? Color.FromArgb(16, 185, 129) : ThemeManager.Dark.AccentHover;
            row.DefaultCellStyle.SelectionForeColor = ThemeManager.Dark.Background;
        }

        /// <summary>
        /// Disposes the designer container, then lets the base form dispose its controls.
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
        /// Minimal designer setup. SetupUI, called right after, replaces the title and size set
        /// here.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(800, 450);
            this.Text = "SubVarManagerForm";
        }
    }
}

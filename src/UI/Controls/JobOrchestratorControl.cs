/*
 * Builds a two-pane screen for queuing Planning jobs and running them one after another. A Scan
 * loads job definitions into a local cache, and the search box filters that cache into the upper
 * grid. Selected jobs are copied into the lower sequence grid, where each row keeps its step
 * number, name, type, status and hidden API type, parameter JSON and job id. RULES jobs may first
 * get runtime prompt values through the nested RtpForm, which is reopened by double-clicking a
 * sequence row. The run launches each row in grid order, waits for it to finish and stops at the
 * first failure. Every UI change goes through SafeUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.UI.Controls
{
    public class JobOrchestratorControl : UserControl
    {
        /// <summary>
        /// Shared by the application lookup in LoadAvailableJobs and by the JobService built from
        /// it in the constructor.
        /// </summary>
        private EpmClient _client;
        private JobService _jobService;
        /// <summary>
        /// Stays null until the first Scan resolves it, and is then reused for detail lookups and
        /// launches. A run before any Scan passes null to the job service.
        /// </summary>
        private string _appName;

        // UI
        private DataGridView gridAvailable;
        /// <summary>
        /// Cell layout relied on elsewhere by index: 0 Step, 1 Job Name, 2 Type, 3 Status, 4
        /// ApiType, 5 Params (JSON), 6 JobId.
        /// </summary>
        private DataGridView gridSequence;
        private Button btnAdd, btnRemove, btnUp, btnDown, btnRunSequence, btnRefreshAvailable;
        private TextBox txtSearch;
        private Label lblStatus;
        private ProgressBar progressBar;

        // Local cache of jobs to filter instantly
        private List<JobDefinition> _cachedJobs = new List<JobDefinition>();

        private System.ComponentModel.IContainer components;

        public JobOrchestratorControl(EpmClient client)
        {
            // Must run before SetupUI because it sets AutoScaleMode. SetupUI in turn creates every
            // control that the handlers below reference.
            InitializeComponent();
            _client = client;
            _jobService = new JobService(client);
            SetupUI();
            // Reading Handle creates the window handle if it does not exist yet, so the theme is
            // applied to the controls SetupUI has just added.
            if (this.Handle != IntPtr.Zero)
            {
                ThemeManager.ApplyTheme(this);
            }
        }

        private void SetupUI()
        {
            this.Controls.Clear();
            this.Padding = new Padding(10);

            // Horizontal orientation stacks the panels: available jobs on top, the sequence and
            // its Add/Remove bar below, with the top pane starting at 250 pixels high.
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 250, SplitterWidth = 5 };

            // --- TOP: AVAILABLE JOBS ---
            GroupBox grpSource = new GroupBox { Text = "Available Jobs", Dock = DockStyle.Fill };

            // Search & Refresh Header
            Panel pnlSourceHeader = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(0, 5, 0, 5) };

            btnRefreshAvailable = new Button { Text = "Scan", Width = 60, Dock = DockStyle.Left };
            btnRefreshAvailable.Click += async (s, e) => await LoadAvailableJobs();

            // The grey "Search..." text acts as a placeholder. FilterJobs treats that exact string
            // as an empty filter.
            txtSearch = new TextBox { Dock = DockStyle.Fill, Text = "Search...", ForeColor = System.Drawing.Color.Gray };

            // Placeholder logic for search
            txtSearch.Enter += (s, e) => { if (txtSearch.Text == "Search...") { txtSearch.Text = ""; txtSearch.ForeColor = System.Drawing.Color.Black; } };
            // Restores the placeholder only when the box is left blank or whitespace, so a real
            // filter survives losing focus.
            txtSearch.Leave += (s, e) => { if (string.IsNullOrWhiteSpace(txtSearch.Text)) { txtSearch.Text = "Search..."; txtSearch.ForeColor = System.Drawing.Color.Gray; } };
            // Filters on every keystroke against _cachedJobs only, with no network call. Before
            // the first Scan the cache is empty and the grid stays empty.
            txtSearch.TextChanged += (s, e) => FilterJobs();

            // Wrap in panel for padding
            Panel pnlSearchWrapper = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 2, 0, 0) };
            // The search box is docked Fill inside its own padded panel. The panel is added before
            // the Left-docked Scan button so that the Fill control takes only the space the button
            // leaves.
            pnlSearchWrapper.Controls.Add(txtSearch);

            pnlSourceHeader.Controls.Add(pnlSearchWrapper);
            pnlSourceHeader.Controls.Add(btnRefreshAvailable);

            // Source Grid
            gridAvailable = CreateGrid("JobName", "Type");
            gridAvailable.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            gridAvailable.MultiSelect = true;

            // Grid (Fill) is added before the Top header for the same docking reason: the control
            // added first takes the space that remains.
            grpSource.Controls.Add(gridAvailable);
            grpSource.Controls.Add(pnlSourceHeader);

            // --- MIDDLE: CONTROLS ---
            Panel pnlControls = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(5) };

            // Add copies the selected upper rows down into the sequence, and Remove deletes the
            // selected sequence rows.
            btnAdd = new Button { Text = "Add ↓", Width = 80, Dock = DockStyle.Left, Margin = new Padding(0, 0, 10, 0) };
            btnRemove = new Button { Text = "Remove ↑", Width = 80, Dock = DockStyle.Left };
            // Spacer
            Label spacer = new Label { Text = "", Width = 10, Dock = DockStyle.Left };

            btnAdd.Click += (s, e) => AddToSequence();
            btnRemove.Click += (s, e) => RemoveFromSequence();

            pnlControls.Controls.Add(btnRemove);
            pnlControls.Controls.Clear(); // Clear just in case
            pnlControls.Controls.Add(btnRemove);
            pnlControls.Controls.Add(spacer);
            pnlControls.Controls.Add(btnAdd);

            // --- BOTTOM: EXECUTION SEQUENCE ---
            GroupBox grpSequence = new GroupBox { Text = "Execution Sequence", Dock = DockStyle.Fill };

            Panel pnlSeqControls = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(0, 5, 0, 5) };
            btnUp = new Button { Text = "▲ Up", Width = 60, Dock = DockStyle.Right, Margin = new Padding(5, 0, 0, 0) };
            btnDown = new Button { Text = "▼ Down", Width = 60, Dock = DockStyle.Right };

            // -1 moves the single selected step one row earlier and +1 one row later. See
            // MoveItem.
            btnUp.Click += (s, e) => MoveItem(-1);
            btnDown.Click += (s, e) => MoveItem(1);

            pnlSeqControls.Controls.Add(btnDown);
            pnlSeqControls.Controls.Add(new Label { Width = 5, Dock = DockStyle.Right });
            pnlSeqControls.Controls.Add(btnUp);

            // "Job Name" becomes column name "JobName" in CreateGrid. The code below addresses
            // cells by index rather than by name.
            gridSequence = CreateGrid("Step", "Job Name", "Type", "Status");
            gridSequence.Columns.Add("ApiType", "ApiType"); gridSequence.Columns["ApiType"].Visible = false;
            gridSequence.Columns.Add("Params", "Params"); gridSequence.Columns["Params"].Visible = false;

            // Hidden JobID column
            gridSequence.Columns.Add("JobId", "JobId"); gridSequence.Columns["JobId"].Visible = false;

            grpSequence.Controls.Add(gridSequence);
            grpSequence.Controls.Add(pnlSeqControls);

            // Double click handler
            gridSequence.CellDoubleClick += (s, e) => {
                if (e.RowIndex < 0) return;
                var row = gridSequence.Rows[e.RowIndex];

                // Reads the job name (cell 1) and the stored parameter JSON (cell 5) of the
                // double-clicked row. Header clicks give RowIndex -1 and are ignored above.
                string jobName = row.Cells[1].Value.ToString();
                string paramsJson = row.Cells[5].Value?.ToString();

                Dictionary<string, string> current = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(paramsJson) && paramsJson != "{}")
                {
                    // JSON that cannot be parsed is ignored, and the editor opens with an empty
                    // dictionary rather than failing.
                    try { current = JsonConvert.DeserializeObject<Dictionary<string, string>>(paramsJson); } catch { }
                }

                // Prompts are passed as null, so the form starts from the row's saved values. If
                // none are saved, the grid opens empty.
                using (var form = new RtpForm(jobName, null, current))
                {
                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        // Only OK overwrites the row's parameters. Cancel leaves cell 5 as it was.
                        row.Cells[5].Value = JsonConvert.SerializeObject(form.Parameters);
                        MessageBox.Show("Parameters updated.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            };

            split.Panel1.Controls.Add(grpSource);

            // We add controls panel next to Sequence vertically
            split.Panel2.Controls.Add(grpSequence);
            // Docking order: the Fill sequence group is added before the Top-docked Add/Remove
            // bar, which makes the bar sit above the sequence grid.
            split.Panel2.Controls.Add(pnlControls);

            // Bottom Panel (Run)
            Panel pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(5) };

            btnRunSequence = new Button
            {
                Text = "RUN SEQUENCE",
                Dock = DockStyle.Left,
                Width = 150,
                BackColor = System.Drawing.Color.LightGreen,
                Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold)
            };
            // The run is started from the UI thread. Its awaits resume there, so SafeUpdate
            // normally runs its actions directly.
            btnRunSequence.Click += async (s, e) => await RunSequenceAsync();

            lblStatus = new Label { Text = "Ready", AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Dock = DockStyle.Fill, Padding = new Padding(10, 0, 0, 0) };

            progressBar = new ProgressBar { Height = 5, Dock = DockStyle.Bottom, Visible = false };

            Panel pnlBtnWrap = new Panel { Dock = DockStyle.Fill };
            pnlBtnWrap.Controls.Add(lblStatus);
            // The Fill status label is added before the Left-docked run button so that it takes
            // the width to the right of the button.
            pnlBtnWrap.Controls.Add(btnRunSequence);

            pnlBottom.Controls.Add(progressBar);
            pnlBottom.Controls.Add(pnlBtnWrap);

            this.Controls.Add(split);
            this.Controls.Add(pnlBottom);
        }

        /// <summary>
        /// Builds a read-only, full-row-select grid. Each header text becomes a column name with
        /// its spaces removed, for example "Job Name" → "JobName".
        /// </summary>
        private DataGridView CreateGrid(params string[] columns)
        {
            var g = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = System.Drawing.Color.White,
                BorderStyle = BorderStyle.None
            };
            // Duplicate header texts would give duplicate column names. Every call here passes
            // distinct names.
            foreach (var c in columns) g.Columns.Add(c.Replace(" ", ""), c);
            return g;
        }

        // --- LOGIC ---

        private async Task LoadAvailableJobs()
        {
            // The Scan button is disabled while loading so repeated clicks cannot start
            // overlapping loads. The finally block re-enables it.
            SafeUpdate(() => { btnRefreshAvailable.Enabled = false; btnRefreshAvailable.Text = "Loading..."; });

            try
            {
                if (string.IsNullOrEmpty(_appName))
                {
                    var apps = await _client.GetAsync("/HyperionPlanning/rest/v3/applications");
                    // Takes the name of the first entry in "items" and caches it. An empty or
                    // missing list throws, and the catch below reports it as a load error.
                    _appName = Newtonsoft.Json.Linq.JObject.Parse(apps)["items"][0]["name"].ToString();
                }

                // 1. Fetch from API
                _cachedJobs = await _jobService.GetJobDefinitionsAsync(_appName);

                // 2. Apply Filter immediately to show in grid
                SafeUpdate(() => FilterJobs());
            }
            catch (Exception ex)
            {
                // On failure the previous cache stays in place and the grid is not refreshed.
                SafeUpdate(() => MessageBox.Show("Error loading jobs: " + ex.Message));
            }
            finally
            {
                SafeUpdate(() => { btnRefreshAvailable.Enabled = true; btnRefreshAvailable.Text = "Scan"; });
            }
        }

        // Filter logic
        private void FilterJobs()
        {
            if (_cachedJobs == null) return;

            // The placeholder counts as no filter. Lowercasing is redundant because the match
            // below is case-insensitive; "load" matches "Daily_LOAD_Actuals".
            string filter = txtSearch.Text == "Search..." ? "" : txtSearch.Text.ToLower();

            // The grid is rebuilt from the cache on each call. Any selection made in it is lost
            // when the text changes.
            gridAvailable.Rows.Clear();

            // If filter is empty, show ALL
            var query = string.IsNullOrWhiteSpace(filter)
                ? _cachedJobs
                : _cachedJobs.Where(j => (j.JobName ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            foreach (var job in query)
            {
                int idx = gridAvailable.Rows.Add(job.JobName, job.JobType);
                // The row tag carries the job id so AddToSequence can read it without a cache
                // lookup.
                gridAvailable.Rows[idx].Tag = job.JobId;
            }
        }

        /// <summary>
        /// async void because it is wired directly to a button click. Exceptions escape only
        /// through the catch below. Each selected row is handled in turn, and a prompt dialog can
        /// appear per row.
        /// </summary>
        private async void AddToSequence()
        {
            try
            {
                foreach (DataGridViewRow r in gridAvailable.SelectedRows)
                {
                    string name = r.Cells[0].Value.ToString();
                    string type = r.Cells[1].Value.ToString();
                    // The id may be null when the row has no tag. Non-RULES rows are added either
                    // way, with "{}" parameters.
                    string jobId = r.Tag?.ToString();
                    string paramsJson = "{}";

                    // Only jobs whose type is exactly "RULES" are checked for runtime prompts.
                    // Every other type goes straight into the sequence.
                    if (type == "RULES")
                    {
                        if (string.IsNullOrEmpty(jobId))
                        {
                            // A RULES job without an id is still added, with empty parameters,
                            // after the warning.
                            MessageBox.Show($"Warning: Job '{name}' does not have a valid ID. Runtime prompts cannot be detected.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        else
                        {
                            bool showPrompt = false;
                            JArray prompts = null;

                            try
                            {
                                // 1. TRY to fetch details
                                var details = await _jobService.GetJobDefinitionDetailsAsync(_appName, jobId);
                                // A missing "parameters" key, or one that is not an array, leaves
                                // prompts null and is handled like an empty list.
                                prompts = details?["parameters"] as JArray;

                                if (prompts != null && prompts.Count > 0)
                                {
                                    // API Found them: Auto-open
                                    showPrompt = true;
                                }
                                else
                                {
                                    // 2. Found but empty: ASK user
                                    var result = MessageBox.Show(
                                        $"No Runtime Prompts were detected for rule '{name}'.\n\nDo you want to add parameters manually?",
                                        "Manual Parameters",
                                        MessageBoxButtons.YesNo,
                                        MessageBoxIcon.Question
                                    );
                                    if (result == DialogResult.Yes) showPrompt = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                // 3. API FAILED: ASK user instead of auto-opening
                                var result = MessageBox.Show(
                                    $"Could not check parameters for '{name}' ({ex.Message}).\n\nDo you want to add parameters manually?",
                                    "Error",
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Warning
                                );
                                // On an API error prompts stays null, so a Yes opens the editor
                                // with an empty grid for manual entry.
                                if (result == DialogResult.Yes) showPrompt = true;
                            }

                            // OPEN FORM ONLY IF AUTHORIZED
                            if (showPrompt)
                            {
                                // The form is pre-filled from prompts, each entry's "name" and
                                // "value".
                                using (var rtpForm = new RtpForm(name, prompts))
                                {
                                    if (rtpForm.ShowDialog() == DialogResult.OK)
                                    {
                                        paramsJson = JsonConvert.SerializeObject(rtpForm.Parameters);
                                    }
                                    else
                                    {
                                        // Cancelling the prompt editor drops only this job from
                                        // the add. Other selected rows still continue.
                                        continue; // Skip if cancelled
                                    }
                                }
                            }
                        }
                    }

                    // Step numbers are 1-based and appended at the end. With three rows already
                    // queued, the new row gets step 4.
                    int idx = gridSequence.Rows.Count + 1;
                    // ApiType (cell 4) is set to the same type as the visible Type column.
                    // RunSequenceAsync reads cell 4 when launching.
                    gridSequence.Rows.Add(idx, name, type, "Pending", type, paramsJson, jobId);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error adding to sequence: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void RemoveFromSequence()
        {
            // Iterates the selected-rows collection while removing from the grid. RenumberSteps
            // then closes any gaps, so steps 1,2,4 become 1,2,3.
            foreach (DataGridViewRow r in gridSequence.SelectedRows) gridSequence.Rows.Remove(r);
            RenumberSteps();
        }

        private void MoveItem(int direction)
        {
            // Moves require exactly one selected row, because multi-select moves are not handled.
            if (gridSequence.SelectedRows.Count != 1) return;
            var row = gridSequence.SelectedRows[0];
            int oldIndex = row.Index;
            int newIndex = oldIndex + direction;

            // Rejects moves past either end. Pressing Up on row 0 gives -1 and Down on the last
            // row gives Count, so both return here.
            if (newIndex < 0 || newIndex >= gridSequence.Rows.Count) return;

            gridSequence.Rows.RemoveAt(oldIndex);
            // The same row object is re-inserted, so its hidden columns (ApiType, Params, JobId)
            // move with it.
            gridSequence.Rows.Insert(newIndex, row);
            // Re-selecting keeps the moved row as the target of repeated Up/Down presses.
            row.Selected = true;
            RenumberSteps();
        }

        private void RenumberSteps()
        {
            // Rewrites cell 0 from grid order so the displayed step always matches execution
            // order, which follows row position and not the stored number.
            for (int i = 0; i < gridSequence.Rows.Count; i++) gridSequence.Rows[i].Cells[0].Value = i + 1;
        }

        private async Task RunSequenceAsync()
        {
            // An empty sequence returns before any controls are disabled.
            if (gridSequence.Rows.Count == 0) return;

            SafeUpdate(() => {
                btnRunSequence.Enabled = false;
                btnRemove.Enabled = false;
                btnUp.Enabled = false;
                btnDown.Enabled = false;
                progressBar.Visible = true;
                progressBar.Value = 0;
                // Maximum is one tick per row. progressBar.Value is advanced to i + 1 after each
                // successful step.
                progressBar.Maximum = gridSequence.Rows.Count;
                lblStatus.Text = "Starting Sequence...";
                lblStatus.ForeColor = System.Drawing.Color.Black;

                // Reset All
                foreach (DataGridViewRow r in gridSequence.Rows)
                {
                    // Every status is reset to Pending first, so colours from a previous run do
                    // not carry over.
                    r.Cells[3].Value = "Pending";
                    r.Cells[3].Style.ForeColor = System.Drawing.Color.Black;
                    r.Cells[3].Style.BackColor = System.Drawing.Color.White;
                }
            });

            try
            {
                // Steps run strictly one after another. The next launch starts only after the
                // previous job has been polled to completion.
                for (int i = 0; i < gridSequence.Rows.Count; i++)
                {
                    var row = gridSequence.Rows[i];
                    string jobName = row.Cells[1].Value.ToString();
                    string apiType = row.Cells[4].Value.ToString();
                    string paramsJson = row.Cells[5].Value?.ToString();
                    string jobId = row.Cells[6].Value?.ToString();

                    Dictionary<string, string> prms = null;
                    // "{}" and empty JSON are both sent as null parameters. Anything else must
                    // parse as a string-to-string map, or the run stops with that error.
                    if (!string.IsNullOrEmpty(paramsJson) && paramsJson != "{}")
                    {
                        prms = JsonConvert.DeserializeObject<Dictionary<string, string>>(paramsJson);
                    }

                    SafeUpdate(() => {
                        row.Selected = true;
                        row.Cells[3].Value = "Running...";
                        row.Cells[3].Style.ForeColor = System.Drawing.Color.Orange;
                        lblStatus.Text = $"Running step {i + 1}: {jobName}...";
                    });

                    // The row's job id is passed along with type, name and parameters. The
                    // returned execution id is what the wait call polls.
                    string jobExecutionId = await _jobService.LaunchJobAndReturnIdAsync(_appName, apiType, jobName, prms, jobId);

                    SafeUpdate(() => row.Cells[3].Value = "Polling...");
                    // A result of 0 is treated as success. Any other value marks the row Failed.
                    int result = await _jobService.WaitForJobCompletionAsync(_appName, jobExecutionId);

                    SafeUpdate(() => {
                        if (result == 0)
                        {
                            row.Cells[3].Value = "Success";
                            row.Cells[3].Style.ForeColor = System.Drawing.Color.Green;
                            row.Cells[3].Style.BackColor = System.Drawing.Color.LightGreen;
                        }
                        else
                        {
                            row.Cells[3].Value = "Failed";
                            row.Cells[3].Style.ForeColor = System.Drawing.Color.White;
                            row.Cells[3].Style.BackColor = System.Drawing.Color.Red;
                            // The exception thrown inside the action propagates out of SafeUpdate
                            // to the catch below, so the remaining rows keep their Pending status
                            // and are never launched.
                            throw new Exception($"Job '{jobName}' failed with code {result}");
                        }

                        progressBar.Value = i + 1;
                    });

                    // Pauses one second between consecutive steps.
                    await Task.Delay(1000);
                }

                SafeUpdate(() => {
                    lblStatus.Text = "Sequence Completed Successfully!";
                    lblStatus.ForeColor = System.Drawing.Color.Green;
                    MessageBox.Show("Sequence Completed!", "Success");
                });
            }
            catch (Exception ex)
            {
                SafeUpdate(() => {
                    // The status label shows the failure message, including the failing job name
                    // and code when the stop came from the failure branch above.
                    lblStatus.Text = "Sequence Stopped: " + ex.Message;
                    lblStatus.ForeColor = System.Drawing.Color.Red;
                    MessageBox.Show(ex.Message, "Sequence Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                });
            }
            finally
            {
                // Runs on success and on failure, and re-enables the controls that were disabled
                // at the start.
                SafeUpdate(() => {
                    btnRunSequence.Enabled = true;
                    btnRemove.Enabled = true;
                    btnUp.Enabled = true;
                    btnDown.Enabled = true;
                    progressBar.Visible = false;
                });
            }
        }

        // SAFE UPDATE HELPER
        private void SafeUpdate(Action action)
        {
            // Invoke runs the action synchronously on the UI thread, so exceptions thrown by the
            // action reach the caller just as they do in the direct branch.
            if (this.InvokeRequired) this.Invoke(action);
            else action();
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
        }

        // --- RUNTIME PROMPT FORM ---
        public class RtpForm : Form
        {
            private DataGridView grid;
            /// <summary>
            /// Read by callers after ShowDialog returns OK. It is filled only when the OK button is
            /// clicked.
            /// </summary>
            public Dictionary<string, string> Parameters { get; private set; } = new Dictionary<string, string>();

            public RtpForm(string jobName, JArray prompts, Dictionary<string, string> existing = null)
            {
                this.Text = "Enter Parameters for " + jobName;
                this.Size = new System.Drawing.Size(500, 350);
                this.StartPosition = FormStartPosition.CenterParent;

                Label lbl = new Label { Text = "Add/Edit Runtime Prompts (Name and Value):", Dock = DockStyle.Top, Height = 30, Padding = new Padding(5) };
                Button btnOk = new Button { Text = "Save & Continue", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom, Height = 40, BackColor = System.Drawing.Color.LightBlue };
                Button btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom, Height = 40 };

                grid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    AllowUserToAddRows = true,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
                };
                grid.Columns.Add("Name", "Prompt Name");
                grid.Columns.Add("Value", "Value");
                // The name column is editable, so users can rename prompts or add new ones in the
                // blank last row.
                grid.Columns[0].ReadOnly = false;

                // Saved values take precedence. API prompts are used only when there is no
                // non-empty existing dictionary.
                if (existing != null && existing.Count > 0)
                {
                    foreach (var kvp in existing) grid.Rows.Add(kvp.Key, kvp.Value);
                }
                else if (prompts != null)
                {
                    foreach (var p in prompts)
                    {
                        string n = p["name"]?.ToString();
                        string v = p["value"]?.ToString();
                        // Entries without "name" or "value" produce empty cells. Rows with a blank
                        // name are later dropped on save.
                        grid.Rows.Add(n, v);
                    }
                }

                // The Fill grid is added first so that the Top label and Bottom buttons dock
                // around it.
                this.Controls.Add(grid);
                this.Controls.Add(lbl);
                this.Controls.Add(btnOk);
                this.Controls.Add(btnCancel);

                // The dialog closes with OK through the button's DialogResult. This handler
                // rebuilds Parameters from the grid first.
                btnOk.Click += (s, e) => {
                    Parameters.Clear();
                    foreach (DataGridViewRow r in grid.Rows)
                    {
                        // The uncommitted new-row placeholder is skipped.
                        if (r.IsNewRow) continue;
                        string n = r.Cells[0].Value?.ToString();
                        string v = r.Cells[1].Value?.ToString();
                        // Rows with empty names are skipped. A repeated name keeps the value of
                        // the last such row, and a null value is stored as "".
                        if (!string.IsNullOrEmpty(n)) Parameters[n] = v ?? "";
                    }
                };
            }
        }
    }
}

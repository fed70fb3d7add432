/*
 * Hosts a chat pane that sends typed questions to a planning agent and sends staged Excel or EPM
 * grid data to a language model for analysis, writing every exchange into a read-only transcript.
 * Data staged through StageStructuredData or StageExternalData is turned into pipe-separated text
 * in _stagedData, and an optional column/value filter bar can regenerate that text before the
 * Analyze button sends it. Staged analyses go straight to LlmClient with the running _chatHistory,
 * while free-text messages go through a lazily created PlanningAgentService. The model list is
 * loaded from the provider in the background and bound to the dropdown. Every UI change from
 * background work is routed through SafeUpdate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Threading.Tasks;
using Captain_EPM_Addin.Core;
using AddInExcel = Microsoft.Office.Interop.Excel; 

namespace Captain_EPM_Addin.UI.Controls
{
    /// <summary>
    /// Builds its whole layout in code at construction: a header with model picker and action
    /// buttons, a transcript that fills the middle, and an input row at the bottom.
    /// </summary>
    public class ChatControl : UserControl
    {
        // UI Components
        private RichTextBox txtHistory;
        /// <summary>
        /// Multiline input; Enter sends the message and Shift+Enter keeps the newline.
        /// </summary>
        private TextBox txtInput;
        private Button btnSend;
        private Button btnSync; 
        /// <summary>
        /// Starts by staging the current Excel selection; once data is staged its click handler is
        /// swapped so it runs the staged analysis instead.
        /// </summary>
        private Button btnAnalyzeSel; 
        /// <summary>
        /// Created lazily by ShowCreateDashboardOption; stays null until that method runs.
        /// </summary>
        private Button btnMakeChart; 
        private Button btnClear; 
        /// <summary>
        /// Holds plain model-id strings at first and, after RefreshModelsAsync, a bound list whose
        /// SelectedValue is the model id.
        /// </summary>
        private ComboBox cmbModel;
        private Label lblProvider;
        
        // Data & State
        private List<ChatMessage> _chatHistory = new List<ChatMessage>();
        /// <summary>
        /// One client shared by staged analysis, model listing and the planning agent.
        /// </summary>
        private LlmClient _aiClient; 
        /// <summary>
        /// Created on the first sent message and then reused, so its thinking-event subscription is
        /// attached once.
        /// </summary>
        private PlanningAgentService _agent; 
        
        // Staging Area
        private string _stagedTitle;
        /// <summary>
        /// The exact text that RunStagedAnalysis embeds in the prompt; rebuilt whenever the filter
        /// changes.
        /// </summary>
        private string _stagedData;
        /// <summary>
        /// Expected to expose Headers and Rows, each enumerable as objects; set to null for
        /// plain-text staging, which makes the filter methods return early.
        /// </summary>
        private dynamic _stagedGridRaw; // Store raw EPM grid data for filtering
        
        // Filter UI
        private Panel _pnlFilter;
        /// <summary>
        /// Choosing a column refills _cmbFilterVal with that column's distinct values.
        /// </summary>
        private ComboBox _cmbFilterCol;
        /// <summary>
        /// Choosing a value rebuilds _stagedData; the first entry, "-- All --", means no filter.
        /// </summary>
        private ComboBox _cmbFilterVal;

        /// <summary>
        /// Container created in InitializeComponent and disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// InitializeComponent runs before SetupUI so the container and scaling mode exist before
        /// the controls are built.
        /// </summary>
        public ChatControl()
        {
            InitializeComponent();
            _aiClient = new LlmClient();
            SetupUI();
            
            // Auto-populate models when visible (handles cached models instantly)
            this.VisibleChanged += (s, e) => {
                if (this.Visible && !this.DesignMode) {
                   // The refresh runs on the thread pool, so its dropdown and label writes depend
                   // on SafeUpdate marshalling; any exception is swallowed so a failed load cannot
                   // crash the host. It runs each time the control becomes visible, not only the
                   // first time.
                   _ = System.Threading.Tasks.Task.Run(async () => { 
                       try { await RefreshModelsAsync(); } catch {} 
                   });
                }
            };
        }

        private void SetupUI()
        {
            // In the designer no runtime layout is built, leaving the fields null.
            if (this.DesignMode) return;

            // Clearing first keeps a second call from stacking a duplicate layout on top of the
            // first.
            this.Controls.Clear();
            this.Dock = DockStyle.Fill;
            this.BackColor = Color.FromArgb(2, 6, 23); // Deep Navy (#020617)

            // --- Header Panel ---
            Panel pnlHeader = new Panel { 
                Dock = DockStyle.Top, 
                Height = 85, 
                BackColor = Color.FromArgb(10, 25, 47), // Deep Navy matches Logo
                Padding = new Padding(10)
            };
            
            // 0. Logo
            PictureBox picLogo = new PictureBox {
                Top = 15,
                Left = 15,
                Width = 48,
                Height = 48,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            
            // --- Logo Loading ---
            try {
                // If the logo cannot be rendered, the box shows the theme accent color instead of
                // an image.
                picLogo.Image = LogoRenderer.GetLogo(48, 48);
            } catch { picLogo.BackColor = ThemeManager.Dark.Accent; }
            pnlHeader.Controls.Add(picLogo);

            // 1. Provider Label
            lblProvider = new Label { 
                Text = "Active Brain:", 
                Top = 15, 
                Left = 75, 
                Width = 80, 
                Height = 15,
                Font = new Font("Segoe UI", 8.0f), 
                ForeColor = ThemeManager.Dark.TextSecondary 
            };

            // Model Dropdown
            // Default to Claude if not set
            string provider = Captain_EPM_Addin.Properties.Settings.Default.AiProvider;
            // An empty setting is treated as Claude; the same defaulting is repeated in
            // RunStagedAnalysis, RefreshModelsAsync and SendMessage.
            if (string.IsNullOrEmpty(provider)) provider = "Claude";

            cmbModel = new ComboBox { 
                Top = 32, 
                Left = 75, 
                Width = 180, 
                Height = 24, 
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9F),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.White
            };
            cmbModel.Items.Clear();
            
            // These static lists hold raw model ids, so before RefreshModelsAsync binds a list,
            // SelectedItem already yields a usable id.
            if (provider == "Gemini") {
                cmbModel.Items.AddRange(new object[] { "gemini-1.5-flash", "gemini-1.5-flash-001", "gemini-1.5-pro", "gemini-1.5-pro-001", "gemini-pro" });
            } else if (provider == "OpenAI") {
                cmbModel.Items.AddRange(new object[] { "gpt-4o", "gpt-4o-mini", "gpt-4-turbo", "gpt-4", "gpt-3.5-turbo" });
            } else { // Claude
                 cmbModel.Items.AddRange(new object[] { "claude-3-5-sonnet-20241022", "claude-3-5-haiku-20241022", "claude-3-opus-20240229", "claude-3-sonnet-20240229", "claude-3-haiku-20240307" });
            }
            // Selecting the first entry makes sure a model is chosen before any refresh finishes.
            if(cmbModel.Items.Count > 0) cmbModel.SelectedIndex = 0;

            // Title
            Label lblTitle = new Label { 
                Text = "CAPTAIN EPM", 
                Top = 22, // Adjusted for new layout
                Left = 280, 
                AutoSize = true, 
                Font = new Font("Segoe UI", 12F, FontStyle.Bold), 
                ForeColor = Color.White
            };
            pnlHeader.Controls.Add(lblTitle);

            // Refresh Button (New)
            Button btnRefresh = new Button {
                Text = "↻",
                Top = 12,
                Left = 300,
                Width = 32,
                Height = 24,
                FlatStyle = FlatStyle.Flat,
                BackColor = ThemeManager.PrimaryColor,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12.0f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnRefresh.FlatAppearance.BorderSize = 0;
            btnRefresh.FlatAppearance.MouseOverBackColor = ThemeManager.PrimaryHover;
            // Manual reload of the model list, the same path the VisibleChanged handler runs.
            btnRefresh.Click += async (s, e) => {
                await RefreshModelsAsync();
            };

            // Sync Button
            btnSync = new Button { 
                Text = "Sync Brain", 
                Top = 20, 
                Left = 420, 
                Width = 100, 
                Height = 28, 
                FlatStyle = FlatStyle.Flat, 
                BackColor = Color.FromArgb(16, 32, 58), 
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.0f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnSync.FlatAppearance.BorderSize = 0;
            // Sync Brain pulls EPM metadata into the cache that GetMetadataContext later reads.
            btnSync.Click += async (s, e) => { await SyncMetadata(); };

            // Analyze Selection Button
            btnAnalyzeSel = new Button {
                Text = "Analyze",
                Top = 20,
                Left = 530, // Moved over
                Width = 80,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(16, 32, 58),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.0f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnAnalyzeSel.FlatAppearance.BorderSize = 0;
            btnAnalyzeSel.Click += BtnAnalyzeSel_Click;

            // Clear Button
            btnClear = new Button {
                Text = "Reset",
                Top = 20,
                Left = 620, // Moved over
                Width = 80,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(16, 32, 58),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.0f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnClear.FlatAppearance.BorderSize = 0;
            // Reset empties only the conversation sent with staged analyses and the transcript;
            // staged data, filters and the agent stay as they are.
            btnClear.Click += (s, e) => {
                _chatHistory.Clear();
                SafeUpdate(() => {
                    txtHistory.Clear();
                    AppendSystemMessage("Memory cleared.");
                });
            };

            // The title label is added separately above; this adds the remaining header controls
            // in one call.
            pnlHeader.Controls.AddRange(new Control[] { btnClear, btnAnalyzeSel, btnSync, btnRefresh, cmbModel, lblProvider });

            // --- Chat History ---
            txtHistory = new RichTextBox { 
                Dock = DockStyle.Fill, 
                ReadOnly = true, 
                BackColor = Color.FromArgb(2, 6, 23), // Deepest Navy
                ForeColor = Color.FromArgb(248, 250, 252), 
                Font = new Font("Segoe UI", 10F), 
                BorderStyle = BorderStyle.None, 
                Padding = new Padding(10)
            };

            // --- Input Area ---
            Panel pnlInput = new Panel { 
                Dock = DockStyle.Bottom, 
                Height = 60, 
                BackColor = Color.FromArgb(15, 23, 42), 
                Padding = new Padding(10)
            };
            

            // (Filter Bar moved to InitFilterUI and Injected dynamically)
            
            txtInput = new TextBox { 
                Top = 10, 
                Left = 10, 
                Width = 280, 
                Height = 40, 
                Multiline = true,
                Font = new Font("Segoe UI", 10F), 
                BackColor = Color.FromArgb(2, 6, 23), 
                ForeColor = Color.FromArgb(248, 250, 252), 
                BorderStyle = BorderStyle.FixedSingle 
            };
            // SuppressKeyPress stops the multiline box from inserting the newline that Enter would
            // otherwise add.
            txtInput.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return && !e.Shift) { e.SuppressKeyPress = true; SendMessage(); } };
            
            btnSend = new Button { 
                Text = "SEND", 
                Top = 10, 
                Left = 300, 
                Width = 80, 
                Height = 40, 
                FlatStyle = FlatStyle.Flat, 
                BackColor = Color.FromArgb(10, 25, 47), // Deep Navy (#0A192F)
                ForeColor = Color.White, 
                Font = new Font("Segoe UI", 9F, FontStyle.Bold), 
                Cursor = Cursors.Hand 
            };
            btnSend.FlatAppearance.BorderSize = 0;
            // Awaited so the handler stays attached to the send until the reply or error is shown.
            btnSend.Click += async (s, e) => { await SendMessage(); };

            pnlInput.Controls.Add(txtInput);
            // _pnlFilter moved to dynamic injection
            pnlInput.Controls.Add(btnSend);

            // The Fill-docked transcript is added first, so it sits at the front of the z-order
            // and is laid out last, taking only the space left between the header and the input
            // panel.
            this.Controls.Add(txtHistory);
            this.Controls.Add(pnlHeader); 
            this.Controls.Add(pnlInput);
        }

        // --- STAGING / DATA HANDLING ---

        private void SafeUpdate(Action action)
        {
            // If the window handle does not exist yet, the action is silently dropped. Invoke is
            // synchronous, so a caller that assigns a local inside the action can read it right
            // after this returns.
            if (this.IsHandleCreated)
            {
                if (this.InvokeRequired) this.Invoke(new MethodInvoker(action));
                else action();
            }
        }

        /// <summary>
        /// Stages plain text with no grid behind it; clearing _stagedGridRaw makes the filter
        /// methods do nothing for this data. The button changes in StageExternalDataInternal run on
        /// the calling thread here, so this is expected to be called on the UI thread.
        /// </summary>
        public void StageExternalData(string title, string data)
        {
            _stagedGridRaw = null; // Clear raw grid
            _stagedData = data;
             StageExternalDataInternal(title, data);
        }
        
        /// <summary>
        /// The unfiltered text is built first, then the filter bar is created and filled on the UI
        /// thread; filling the columns selects one, which refills the values and sets the filter to
        /// "-- All --".
        /// </summary>
        public void StageStructuredData(string title, dynamic gridData)
        {
            // Store raw grid for dynamic filtering
            _stagedGridRaw = gridData;
            _stagedTitle = title;
            
            // Generate initial string (All) and stage it
            _stagedData = GridToString(gridData, null, null);
            
            SafeUpdate(() => {
                StageExternalDataInternal(title, _stagedData);
                
                // Init Dynamic Filters
                InitFilterUI();
                PopulateFilterColumns();
            });
        }

        /// <summary>
        /// Builds one header line and one line per row, cells joined by " | "; a row whose cell in
        /// the filter column differs from filterVal is skipped. A null grid yields an empty string.
        /// </summary>
        private string GridToString(dynamic grid, string filterCol, string filterVal)
        {
            if (grid == null) return "";
            
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            
            // Headers
            List<string> headers = null;
            try {
                 // If Headers cannot be read as a sequence, headers stays null and the result is
                 // an empty string, rows included.
                 headers = ((IEnumerable<object>)grid.Headers).Select(o => o.ToString()).ToList();
            } catch {} 

            if (headers != null) {
                sb.AppendLine(string.Join(" | ", headers));
                
                // Find filter index
                int filterIdx = -1;
                if (!string.IsNullOrEmpty(filterCol)) {
                    // A column name that is not among the headers gives -1, which turns filtering
                    // off rather than dropping every row.
                    filterIdx = headers.IndexOf(filterCol);
                }

                foreach(var row in grid.Rows)
                {
                    var cells = ((IEnumerable<object>)row).Select(c => c?.ToString() ?? "").ToList();
                    
                    // Check Filter Condition (keep only matching rows)
                    if (filterIdx >= 0 && !string.IsNullOrEmpty(filterVal)) {
                         // Rows too short to reach the filter column are kept, not filtered out.
                         if (cells.Count > filterIdx) {
                             if (cells[filterIdx] != filterVal) continue; 
                         }
                    }

                    // For example, cells "Sales", null and "100" become "Sales |  | 100", since
                    // null cells turn into empty strings.
                    sb.AppendLine(string.Join(" | ", cells));
                }
            }
            return sb.ToString();
        }
        
        private void InitFilterUI()
        {
             // The panel is built only once; later staging calls just show it again.
             if (_pnlFilter == null)
             {
                 _pnlFilter = new Panel { 
                    Height = 35, 
                    Dock = DockStyle.Bottom, 
                    BackColor = Color.WhiteSmoke
                };
                
                Label lblFilter = new Label { Text = "Filter Data:", Left = 10, Top = 8, AutoSize = true, Font = new Font("Segoe UI", 9, FontStyle.Bold) };
                
                _cmbFilterCol = new ComboBox { Left = 90, Top = 5, Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
                _cmbFilterCol.SelectedIndexChanged += (s, e) => PopulateFilterValues();
                
                _cmbFilterVal = new ComboBox { Left = 200, Top = 5, Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
                _cmbFilterVal.SelectedIndexChanged += (s, e) => UpdateStagedDataWithFilter();
                
                _pnlFilter.Controls.Add(lblFilter);
                _pnlFilter.Controls.Add(_cmbFilterCol);
                _pnlFilter.Controls.Add(_cmbFilterVal);

                // Inject INTO pnlHeader to push content down
                foreach(Control c in this.Controls) {
                    // The panel goes into the first top-docked panel, the header, and the header
                    // grows by 38 pixels so the filter bar fits below the existing buttons; break
                    // stops after that one panel.
                    if (c is Panel p && p.Dock == DockStyle.Top) {
                        if (!p.Controls.Contains(_pnlFilter)) {
                             // Adjust header height
                             p.Height += (35 + 3); // Filter height + margin
                             p.Controls.Add(_pnlFilter);
                        }
                        break;
                    }
                }
             }
             if (_pnlFilter != null) _pnlFilter.Visible = true;
        }
        private void PopulateFilterValues()
        {
             // Without a structured grid or a chosen column there is nothing to list.
             if (_stagedGridRaw == null || _cmbFilterCol.SelectedItem == null) return;
             
             string colName = _cmbFilterCol.SelectedItem.ToString();
             // find index
             var colList = ((IEnumerable<object>)_stagedGridRaw.Headers).Select(o => o.ToString()).ToList();
             int idx = colList.IndexOf(colName);
             if (idx < 0) return;

             HashSet<string> uniqueVals = new HashSet<string>();

             foreach(var row in _stagedGridRaw.Rows)
             {
                 var cells = ((IEnumerable<object>)row).ToList();
                 if (cells.Count > idx) {
                     // Null cells count as the empty string, and the set keeps one copy of each
                     // value.
                     uniqueVals.Add(cells[idx]?.ToString() ?? "");
                 }
             }

            _cmbFilterVal.Items.Clear();
            _cmbFilterVal.Items.Add("-- All --");
            // Values are sorted by the default string comparer, with "-- All --" kept at the top.
            _cmbFilterVal.Items.AddRange(uniqueVals.OrderBy(x => x).ToArray());
            // Selecting index 0 raises SelectedIndexChanged, which runs UpdateStagedDataWithFilter
            // and resets the staged text to the unfiltered grid.
            _cmbFilterVal.SelectedIndex = 0;
        }
        
        private void PopulateFilterColumns()
        {
             // Plain-text staging leaves no headers to offer.
             if (_stagedGridRaw == null) return;
             
             var cols = ((IEnumerable<object>)_stagedGridRaw.Headers).Select(o => o.ToString()).ToList();
             _cmbFilterCol.Items.Clear();
             _cmbFilterCol.Items.AddRange(cols.ToArray());
             
             // Pre-select "Account" if exists
             if (cols.Contains("Account")) {
                 // "Account" is preferred when present; otherwise the first header is chosen.
                 // Either selection fills the value list through the column combo's event.
                 _cmbFilterCol.SelectedItem = "Account";
             } else if (cols.Count > 0) {
                 _cmbFilterCol.SelectedIndex = 0;
             }
        }
        private void UpdateStagedDataWithFilter()
        {
             string colName = _cmbFilterCol.SelectedItem?.ToString();
             string valName = _cmbFilterVal.SelectedItem?.ToString();
             // The "-- All --" sentinel becomes null, which GridToString treats as no filter.
             if (valName == "-- All --") valName = null;
             
             _stagedData = GridToString(_stagedGridRaw, colName, valName);
            
            int len = _stagedData.Length;
            // Uses a rough rule of four characters per token: a filtered text of 10,000 chars is
            // reported as about 2,500 tokens.
            int tokens = len / 4;
            AppendSystemMessage($"ℹ️ Filtered Data Size: {len:N0} chars (~{tokens:N0} tokens)");
        }

        private void StageExternalDataInternal(string title, string data)
        {
            // Only stores the title and re-arms the button; no request is sent until the user
            // clicks Analyze.
            _stagedTitle = title;
            // Don't auto-trigger analysis anymore. User must select model.
            
            AppendSystemMessage($"📊 <b>Context Loaded:</b> {title}");
            AppendSystemMessage($"ℹ️ <b>Ready to Analyze.</b>\nTotal Size: {data.Length / 4} tokens.\n\n1. Select a Model above.\n2. (Optional) Filter data using the bar above.\n3. Click <b>'Analyze Data'</b>.");

            // Change button to "Analyze"
            btnAnalyzeSel.Text = "✨ Analyze Data";
            btnAnalyzeSel.BackColor = Color.BlueViolet;
            
            // The selection handler is detached so this button now runs the staged analysis
            // instead of restaging the current selection; removing before adding keeps one
            // analysis per click however often data is staged.
            btnAnalyzeSel.Click -= BtnAnalyzeSel_Click;
            btnAnalyzeSel.Click -= BtnRunStaged_Click;
            btnAnalyzeSel.Click += BtnRunStaged_Click;
            
            // Ensure careful enabling
            btnAnalyzeSel.Enabled = true;
        }

        /// <summary>
        /// These async void handlers are what can be added to and removed from the Click event;
        /// their names identify which of them is attached.
        /// </summary>
        private async void BtnAnalyzeSel_Click(object sender, EventArgs e) { await AnalyzeCurrentSelection(); }
        private async void BtnRunStaged_Click(object sender, EventArgs e) { await RunStagedAnalysis(); }
        

        /// <summary>
        /// Puts the text into the input box on the UI thread and then sends it the same way a typed
        /// message is sent; blank text is ignored.
        /// </summary>
        public async Task ForcePrompt(string text)
        {
             if (string.IsNullOrWhiteSpace(text)) return;
             SafeUpdate(() => {
                 txtInput.Text = text;
             });
             await SendMessage();
        }

        public async Task RunStagedAnalysis()
        {
            // Staging that produced an empty string, for example a grid whose headers could not be
            // read, also ends here.
            if (string.IsNullOrEmpty(_stagedData)) { MessageBox.Show("No data loaded."); return; }

            SafeUpdate(() => {
                btnAnalyzeSel.Enabled = false;
                btnAnalyzeSel.Text = "Analyzing...";
            });

            try
            {
                
                // Get Selected Model ID
                string provider = Captain_EPM_Addin.Properties.Settings.Default.AiProvider;
                if (string.IsNullOrEmpty(provider)) provider = "Claude";

                string model = "";
                // SelectedValue holds the model id once a list is bound; before binding it is null
                // and the item text is used. If the handle does not exist yet, SafeUpdate skips
                // this and model stays empty.
                SafeUpdate(() => { model = cmbModel.SelectedValue?.ToString() ?? cmbModel.SelectedItem?.ToString(); });
                
                // The StartsWith("Load") check also catches the "Loading..." placeholder shown
                // while RefreshModelsAsync is still running.
                if (string.IsNullOrEmpty(model) || model == "Loading..." || model.StartsWith("Load")) {
                     if (provider == "Gemini") model = "gemini-1.5-flash";
                     else if (provider == "OpenAI") model = "gpt-4o";
                     else model = "claude-3-5-sonnet-20241022";
                     
                     AppendSystemMessage($"⚠️ Model not selected. Defaulting to '{model}'.");
                }

                string filterContext = "";
                // Combo reads are marshalled through SafeUpdate because this method can continue
                // after an await.
                SafeUpdate(() => {
                    // The filter is stated in the prompt only when a real value is chosen for a
                    // staged grid, so the model knows the rows are a subset.
                    if (_stagedGridRaw != null && _cmbFilterCol.SelectedItem != null && _cmbFilterVal.SelectedItem != null && _cmbFilterVal.SelectedItem.ToString() != "-- All --")
                    {
                         filterContext = $"ACTIVE FILTER: {_cmbFilterCol.SelectedItem} = '{_cmbFilterVal.SelectedItem}'\n";
                    }
                });

                string prompt = 
                    $"You are a Senior Financial Analyst. I am providing a dataset named '{_stagedTitle}'.\n" +
                    $"{filterContext}DATA:\n" +
                    $"{_stagedData}\n\n" +
                    "Task:\n" +
                    "1. Analyze this data and provide 3 key insights or trends. Pay attention to the Active Filter if present.\n" +
                    "2. Highlight any significant anomalies or outliers.\n" +
                    "3. Be ready to answer questions about this data.";

                // The prompt is added to the shared history, and the full list is sent with each
                // call, so earlier staged analyses and their replies go along with later ones
                // until Reset clears them.
                _chatHistory.Add(new ChatMessage { Role = "user", Content = prompt });
                AppendUserMessage($"[Analyzing '{_stagedTitle}' with {model}...] (Size: {_stagedData.Length} chars)");

                // If the metadata cache cannot be read, GetMetadataContext returns an empty string
                // and only the persona is sent.
                string sysInstruction = Captain_EPM_Addin.Core.Prompts.SystemPersona + "\n\n" + GetMetadataContext();
                
                // AWAIT HERE because SendMessage is now Async
                string reply = await _aiClient.SendMessageAsync(provider, model, _chatHistory, sysInstruction); 

                // The reply is stored so the next staged analysis carries this exchange as
                // context.
                _chatHistory.Add(new ChatMessage { Role = "assistant", Content = reply });
                AppendAiMessage(provider, reply);
            }
            catch (Exception ex)
            {
                // Errors are shown in the transcript instead of being thrown, so the button is
                // still restored in finally.
                AppendSystemMessage("❌ AI Error: " + ex.Message);
            }
            finally
            {
                 // Runs on success and on failure, so the button never stays disabled.
                 SafeUpdate(() => {
                    btnAnalyzeSel.Enabled = true;
                    btnAnalyzeSel.Text = "✨ Analyze Data";
                });
            }
        }

        public async Task AnalyzeCurrentSelection()
        {
            // The helper's "No cells selected." text is treated the same as an empty selection.
            string data = ExcelHelper.GetSelectionAsText();
            if (data == "No cells selected." || string.IsNullOrWhiteSpace(data))
            {
                MessageBox.Show("Please select a range of cells with data first.");
                return;
            }
            // The selection only becomes staged text here; nothing is sent until the Analyze
            // button is clicked.
            StageExternalData("Excel Selection", data);
        }

        /// <summary>
        /// Adds a chart button to the header once and shows it on every call; clicking it only
        /// shows a message box.
        /// </summary>
        private void ShowCreateDashboardOption()
        {
            AppendSystemMessage("💡 Tip: Want to visualize this data?");
            
            if (btnMakeChart == null)
            {
                btnMakeChart = new Button { 
                    Text = "📈 Chart", Top = 40, Left = 290, Width = 60, Height = 28, 
                    BackColor = Color.Orange, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8, FontStyle.Bold)
                };
                btnMakeChart.Click += (s, e) => { MessageBox.Show("Please use the 'Publish to Dashboard' button in the ribbon for advanced visualization.", "Feature Moved"); };

                // Search Header Panel (Dock=Top)
                foreach (Control c in this.Controls) {
                    // The header is found as the first top-docked panel in the control's
                    // collection.
                    if (c is Panel && c.Dock == DockStyle.Top) {
                        c.Controls.Add(btnMakeChart);
                        btnMakeChart.BringToFront();
                        break;
                    }
                }
            }
            btnMakeChart.Visible = true;
        }

        private async Task SyncMetadata()
        {
            // The button is disabled for the whole sync so a second click cannot start an
            // overlapping sync.
            SafeUpdate(() => { btnSync.Enabled = false; btnSync.Text = "⏳ Syncing..."; });
            try 
            {
                var epm = Globals.ThisAddIn.GetEpmClient();
                // The return still goes through finally, so the button is re-enabled.
                if (epm == null) { AppendSystemMessage("❌ Error: Not connected. Please Connect in the Ribbon first."); return; }

                var metadataService = new MetadataService(epm);
                
                // 1. Get Applications
                string appsResponse = "";
                string appName = "Unknown";
                try {
                    appsResponse = await epm.GetAsync("/HyperionPlanning/rest/v3/applications");
                    var o = Newtonsoft.Json.Linq.JObject.Parse(appsResponse);
                    // Only the first application in the response is used; a missing items array or
                    // an empty one throws and is rewrapped with the message below.
                    appName = o["items"][0]["name"].ToString();
                    AppendSystemMessage($"ℹ️ Found App: {appName}. Fetching metadata...");
                }
                catch(Exception ex) { throw new Exception("Failed to get Application Name from EPM. " + ex.Message); }

                // 2. Refresh Metadata
                string stats = await metadataService.RefreshMetadataAsync(appName);
                // The stats string comes from the metadata service and is shown unchanged.
                AppendSystemMessage($"✅ Metadata Synced for app '{appName}'! \n" + stats);
            }
            catch (Exception ex)
            {
                AppendSystemMessage($"❌ Sync Failed: {ex.Message}");
            }
            finally
            {
                // The button is restored on every path, with a label that differs from its
                // starting text.
                SafeUpdate(() => { btnSync.Enabled = true; btnSync.Text = "📥 Sync Meta"; });
            }
        }

        private string GetMetadataContext()
        {
             try {
                 // Reads the cached metadata only; the client gives the host the sync wrote under
                 var service = new MetadataService(Globals.ThisAddIn.GetEpmClient());
                 // Any failure, including the client being unavailable, gives an empty context
                 // instead of blocking the analysis.
                 return service.GetCachedContext();
             } catch { return ""; }
        }

        private async Task RefreshModelsAsync()
        {
            try {
                // Force Reload Settings to ensure we get the latest from disk
                Captain_EPM_Addin.Properties.Settings.Default.Reload();

                string provider = Captain_EPM_Addin.Properties.Settings.Default.AiProvider;
                if (string.IsNullOrEmpty(provider)) provider = "Claude";
                
                SafeUpdate(() => {
                     lblProvider.Text = $"Provider: {provider}";
                     lblProvider.ForeColor = Color.Gray;
                     // The DataSource has to be detached first, because WinForms does not allow
                     // Items to be changed while the combo is data-bound.
                     cmbModel.DataSource = null;
                     cmbModel.Items.Clear();
                     cmbModel.Items.Add("Loading...");
                     if(cmbModel.Items.Count > 0) cmbModel.SelectedIndex = 0;
                     cmbModel.Enabled = false;
                });

                // Timeout Logic: Race the API call against a 10s delay
                var timeoutTask = System.Threading.Tasks.Task.Delay(10000);
                // The fetch starts right away and is raced against a 10,000 ms delay.
                var fetchTask = _aiClient.GetAvailableModelsAsync(provider);
                
                // If the delay wins, the fetch keeps running but its result is ignored and the
                // fallback list is used.
                var completed = await System.Threading.Tasks.Task.WhenAny(fetchTask, timeoutTask);

                List<string> models = null;
                if (completed == fetchTask) {
                    models = await fetchTask;
                } else {
                    // Fallback will happen below if models is null
                    models = null;
                }
                
                SafeUpdate(() => {
                    cmbModel.Enabled = true;
                    
                    List<string> modelsToUse = new List<string>();
                    
                    // A null or empty result, including a timeout, takes the hard-coded fallback
                    // list for the provider.
                    if (models != null && models.Count > 0)
                    {
                         // For Gemini, strictly filter to known GOOD models to avoid cluttering with deprecated ones
                         if (provider == "Gemini") 
                         {
                            // Gemini results are kept only if they appear in this set, either as
                            // given or with the "models/" prefix removed. For example,
                            // "models/gemini-1.5-pro" is kept with its prefix intact as the id. If
                            // none match, the whole set is shown instead.
                            var validModels = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { 
                                "gemini-2.0-flash-exp", 
                                "gemini-1.5-flash", "gemini-1.5-flash-001", "gemini-1.5-flash-002", "gemini-1.5-flash-8b",
                                "gemini-1.5-pro", "gemini-1.5-pro-001", "gemini-1.5-pro-002",
                                "gemini-pro"
                            };
                            // Filter models that are in our "Safe List" (also accepting the "models/" prefix)
                            var filtered = models.Where(m => validModels.Contains(m) || validModels.Contains(m.Replace("models/", ""))).ToList();
                            
                            // If filtered list is empty (maybe API returned variants we don't know), use defaults
                            if (filtered.Count > 0) modelsToUse.AddRange(filtered.OrderBy(m => m));
                            else modelsToUse.AddRange(validModels.OrderBy(m => m));
                         }
                         else
                         {
                             // Other providers' lists are used exactly as returned, in their
                             // original order.
                             modelsToUse.AddRange(models);
                         }
                    }
                    else 
                    {
                         // Fallbacks (Should match the defaults in LlmClient roughly)
                         if (provider == "Gemini") modelsToUse.AddRange(new[] { "gemini-1.5-flash", "gemini-1.5-pro-001", "gemini-pro" });
                         else if (provider == "OpenAI") modelsToUse.AddRange(new[] { "gpt-4o", "gpt-4o-mini", "gpt-4-turbo" });
                         else modelsToUse.AddRange(new[] { "claude-3-5-sonnet-20241022", "claude-3-5-haiku-20241022", "claude-3-opus-20240229" });
                    }

                    // --- SORT AND SELECT PREVIOUS ---
                    string savedModel = Captain_EPM_Addin.Properties.Settings.Default.AiModel;
                    
                    var items = new List<object>();
                    // If the saved model is not in the list, the first entry stays selected; if an
                    // id appears more than once, its last position wins.
                    int savedIndex = 0;
                    
                    for (int i = 0; i < modelsToUse.Count; i++)
                    {
                        var modelId = modelsToUse[i];
                        // The display text is only for the user; the raw id stays in Value.
                        var displayName = Captain_EPM_Addin.Core.Models.AiModelFormatter.FormatModelDisplayName(modelId, provider);
                        
                        items.Add(new { Display = displayName, Value = modelId });
                        
                        if (modelId == savedModel) savedIndex = i;
                    }
                    
                    cmbModel.DisplayMember = "Display";
                    cmbModel.ValueMember = "Value";
                    // After binding, SelectedValue returns Value, which is why the send paths read
                    // SelectedValue first.
                    cmbModel.DataSource = items;
                    
                     // Binding usually selects the first entry on its own, so this moves the
                     // selection to the saved model.
                     if(cmbModel.Items.Count > 0) cmbModel.SelectedIndex = savedIndex;
                    
                    lblProvider.Text = $"Provider: {provider}";
                    lblProvider.ForeColor = Color.Black;
                });
            } catch {
                 // The combo is re-enabled and shows a single error entry in place of any bound
                 // list.
                 SafeUpdate(() => {
                     lblProvider.ForeColor = Color.Red;
                     lblProvider.Text = $"Provider: {Captain_EPM_Addin.Properties.Settings.Default.AiProvider} (Error)";
                     cmbModel.Enabled = true; // ALWAYS ENABLE ON ERROR
                     cmbModel.DataSource = null;
                     cmbModel.Items.Clear(); 
                     cmbModel.Items.Add("Error loading models");
                 });
             }
        }

        /// <summary>
        /// Echoes the message, picks provider and model, creates the agent if it does not exist
        /// yet, and shows its reply; the Send button is disabled while the agent works.
        /// </summary>
        private async Task SendMessage()
        {
            // The input is read directly, so this expects to start on the UI thread, as it does
            // from the key, click and ForcePrompt paths.
            string userMsg = txtInput.Text.Trim();
            if (string.IsNullOrEmpty(userMsg)) return;

            SafeUpdate(() => {
                txtInput.Clear();
                AppendUserMessage(userMsg);
            });

            string provider = Captain_EPM_Addin.Properties.Settings.Default.AiProvider;
            if (string.IsNullOrEmpty(provider)) provider = "Claude"; 
            
            // Get Model from ComboBox
            string model = "";
            // SelectedValue is set only after the bound list is in place. Until then the item
            // text is used (the first static list); with none, the provider's fallback below.
            SafeUpdate(() => { model = cmbModel.SelectedValue?.ToString() ?? cmbModel.SelectedItem?.ToString(); });
            
            // Only the "Loading" placeholder and an empty value fall back to the provider's
            // default model; any other text is sent as the model name.
            if (string.IsNullOrEmpty(model) || model.StartsWith("Loading")) {
                model = provider == "OpenAI" ? "gpt-4o" : provider == "Gemini" ? "gemini-1.5-flash" : "claude-3-5-sonnet-20241022"; // Fallback
            }

            // --- INITIALIZE AGENTIC CORTEX ---
            if (_agent == null)
            {
                // The agent is built even without an EPM connection; in that case it gets a null
                // client and the user is warned.
                try
                {
                    var epm = Globals.ThisAddIn.GetEpmClient();
                    if (epm == null) AppendSystemMessage("⚠️ Warning: Not logged in directly via Ribbon. Agent capabilities may be limited.");
                    
                    // Local context is keyed by the EPM host name, or by "default" when there is
                    // no connection.
                    var ctx = new LocalContextManager(epm?.HostName ?? "default");
                    _agent = new PlanningAgentService(epm, _aiClient, ctx);
                    
                    // Subscribe to brain's thought process
                    _agent.OnThinking += (status) => {
                        // Agent status updates can come from any thread, so they are appended
                        // through SafeUpdate.
                        SafeUpdate(() => AppendSystemMessage("⚙️ " + status));
                    };
                } catch (Exception initEx) {
                    AppendSystemMessage($"❌ Agent Init Error: {initEx.Message}");
                    // On init failure the message has already been echoed and the input cleared,
                    // but nothing is sent; _agent stays null so the next send tries again.
                    return;
                }
            }

            // Disabling Send stops a second message from starting while this one is still being
            // processed.
            SafeUpdate(() => { 
                btnSend.Enabled = false; 
                btnSend.Text = "Thinking..."; 
            });

            try 
            {
                // Pass Provider and Model explicitly from UI
                string finalReply = await _agent.ProcessMessageAsync(userMsg, provider, model);
                // Agent replies always appear under the CaptainEPM label, whatever the provider.
                AppendAiMessage("CaptainEPM", finalReply);
            }
            catch (Exception ex) 
            { 
                AppendSystemMessage($"❌ Error: {ex.Message}"); 
            } 
            finally 
            { 
                // Restored in finally, so an agent error never leaves Send disabled.
                SafeUpdate(() => { 
                    btnSend.Enabled = true; 
                    btnSend.Text = "Send";
                }); 
            }
        }



        /// <summary>
        /// User turns start with a blank line and a "You:" prefix; each append scrolls the
        /// transcript to the end.
        /// </summary>
        private void AppendUserMessage(string text)
        {
            SafeUpdate(() => {
                txtHistory.AppendText($"\n\nYou: {text}");
                txtHistory.ScrollToCaret();
            });
        }

        /// <summary>
        /// AI replies are labelled with the name passed in: the provider for staged analyses.
        /// </summary>
        private void AppendAiMessage(string provider, string text)
        {
            SafeUpdate(() => {
                txtHistory.AppendText($"\n\n{provider}: {text}");
                txtHistory.ScrollToCaret();
            });
        }

        /// <summary>
        /// System notes take a single line break, so a run of them stays grouped under the last
        /// exchange.
        /// </summary>
        private void AppendSystemMessage(string text)
        {
            SafeUpdate(() => {
                txtHistory.AppendText($"\n{text}");
                txtHistory.ScrollToCaret();
            });
        }

        /// <summary>
        /// Releases the designer container only on an explicit dispose; the base class then
        /// disposes the child controls.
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
        /// Creates the component container that Dispose releases and sets font-based auto scaling.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
        }
    }
}

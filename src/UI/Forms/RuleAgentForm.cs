/*
 * Builds a dark-themed window that lists business rules grouped by application and plan type,
 * shows a selected rule's script, streams an AI analysis of it with follow-up questions, and
 * generates new rule code from a prompt, which can be saved as an import XML file. The constructor
 * wires the EpmClient into a metadata service and a rule service and builds the controls; once the
 * form is shown it reads cached metadata and fills the model list. Long calls run through
 * Task.Run, and most control updates go through SafeInvoke, which drops work when the form has no
 * handle or is being disposed. _selectedRule, _lastAnalysis and _conversationHistory tie an
 * analysis to its follow-ups, and selecting a new rule resets them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.Properties;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    /// <summary>
    /// Holds the two services, the controls that later methods reach, and the state of the current
    /// analysis conversation. The colours are shared static values, so the themed controls all draw
    /// from one palette.
    /// </summary>
    public class RuleAgentForm : CaptainForm
    {
        /// <summary>
        /// Passed in by the caller and handed to both services. Its HostName decides whether a
        /// local snapshot counts as synced.
        /// </summary>
        private EpmClient _epmClient;
        private RuleService _ruleService;
        private MetadataService _metadataService;
        /// <summary>
        /// Null until LoadRules finishes. PopulateTree walks it, and GenerateCode passes it to the
        /// rule service as context.
        /// </summary>
        private List<RuleService.BusinessRule> _loadedRules;
        /// <summary>
        /// Set only by TvRules_AfterSelect. Analysis and follow-up code compare against it to know
        /// which rule a result belongs to.
        /// </summary>
        private RuleService.BusinessRule _selectedRule;
        private Button btnLoadRules, btnRefreshMeta, btnAnalyze, btnGenerate, btnSaveXml, btnSendQuestion;
        private TreeView tvRules;
        private TabControl tabMain;
        private RichTextBox txtRuleContent, txtAnalysisOutput;
        private TextBox txtFollowUpQuestion, txtPrompt;
        private ComboBox cmbPlanType, cmbRuleType, cmbModel;
        private RichTextBox txtGeneratedCode;
        private Label lblStatus, lblMetaSync, lblProvider;
        private LoadingSpinner spinner;
        private ProgressBar progressBar;
        /// <summary>
        /// Kept so ToggleFocusMode can collapse and restore both splitters.
        /// </summary>
        private SplitContainer _splitMain, _splitAnalysis;
        private bool _focusMode = false;
        /// <summary>
        /// Splitter positions saved on entering focus mode. A value of 0 means nothing was saved,
        /// so restoring falls back to 360.
        /// </summary>
        private int _savedMainDist = 0, _savedAnalysisDist = 0;

        private static readonly Color BgDeep = Color.FromArgb(2, 12, 21);
        private static readonly Color BgPanel = Color.FromArgb(10, 20, 35);
        private static readonly Color BgHeader = Color.FromArgb(16, 36, 62);
        private static readonly Color BgSplitter = Color.FromArgb(10, 25, 45);
        private static readonly Color AccentCyan = Color.FromArgb(94, 234, 212);
        private static readonly Color AccentTeal = Color.FromArgb(25, 197, 163);
        private static readonly Color FgPrimary = Color.FromArgb(226, 232, 240);
        private static readonly Color FgSecondary = Color.FromArgb(148, 163, 184);
        private static readonly Color BgInput = Color.FromArgb(15, 30, 50);
        private static readonly Color BgCode = Color.FromArgb(12, 22, 38);
        private static readonly Color BtnSecondary = Color.FromArgb(30, 41, 59);

        /// <summary>
        /// Text of the last finished analysis for the selected rule. While it is empty, follow-up
        /// questions are refused.
        /// </summary>
        private string _lastAnalysis = "";
        /// <summary>
        /// Alternating "Q: ..." and "A: ..." entries sent with each follow-up. Cleared when a rule
        /// is selected or analysed again.
        /// </summary>
        private List<string> _conversationHistory = new List<string>();

        public RuleAgentForm(EpmClient client)
        {
            _epmClient = client;
            _metadataService = new MetadataService(client);
            // The metadata service is created first because RuleService takes it as a dependency.
            _ruleService = new RuleService(client, _metadataService);
            // Window properties are set before SetupModernUI builds the controls. No data loads
            // here; that waits for OnShown.
            InitializeComponent();
            SetupModernUI();
        }

        /// <summary>
        /// Sets only the window frame: the title, a 1300x850 starting size centred on screen, and a
        /// 1000x650 minimum when resizing.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "Captain EPM — Rule Advisor";
            this.Size = new System.Drawing.Size(1300, 850);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimizeBox = true;
            this.MaximizeBox = true;
            this.MinimumSize = new System.Drawing.Size(1000, 650);
        }

        /// <summary>
        /// Builds the whole control tree in code: a header, a status bar, and a split between the
        /// rule tree and two tabs. Within each parent, fill-docked controls are added before
        /// edge-docked ones. WinForms docks the last-added controls first, so the headers and bars
        /// claim their edges and the fill control takes what remains.
        /// </summary>
        private void SetupModernUI()
        {
            this.BackColor = BgDeep;

            Panel headerPanel = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = BgHeader, Padding = new Padding(15, 0, 15, 0) };
            Label lblTitle = new Label { Text = "  Rule Advisor", ForeColor = AccentCyan, Font = new Font("Segoe UI Semibold", 14F), AutoSize = true, Location = new System.Drawing.Point(12, 16) };
            spinner = new LoadingSpinner { Size = new System.Drawing.Size(24, 24), Location = new System.Drawing.Point(295, 18), Visible = false };
            lblMetaSync = new Label { Text = "Meta Sync: --", AutoSize = true, ForeColor = FgSecondary, Font = new Font("Segoe UI", 8.5f), Location = new System.Drawing.Point(330, 22) };
            // The position comes from headerPanel.Width at creation time. With a right/top anchor,
            // the label and the combo box keep their distance from the right edge as the header
            // widens.
            lblProvider = new Label { Text = "Provider: --", AutoSize = true, ForeColor = FgSecondary, Font = new Font("Segoe UI", 9F), Location = new System.Drawing.Point(headerPanel.Width - 420, 22), Anchor = AnchorStyles.Right | AnchorStyles.Top };
            // DropDownList stops free typing. LoadModelsAsync supplies the items later.
            cmbModel = new ComboBox
            {
                Width = 200,
                Location = new System.Drawing.Point(headerPanel.Width - 230, 20),
                Anchor = AnchorStyles.Right | AnchorStyles.Top,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = BgInput,
                ForeColor = FgPrimary,
                Font = new Font("Segoe UI", 9F)
            };
            headerPanel.Controls.Add(lblTitle);
            headerPanel.Controls.Add(spinner);
            headerPanel.Controls.Add(lblMetaSync);
            headerPanel.Controls.Add(lblProvider);
            headerPanel.Controls.Add(cmbModel);

            Panel statusPanel = new Panel { Dock = DockStyle.Bottom, Height = 26, BackColor = BgPanel, Padding = new Padding(10, 3, 10, 3) };
            lblStatus = new Label { Text = "Ready", Dock = DockStyle.Left, AutoSize = true, Font = new Font("Segoe UI", 8.5f), ForeColor = AccentCyan };
            // Marquee style shows ongoing work without a percentage. It is shown only while rules
            // load.
            progressBar = new ProgressBar { Dock = DockStyle.Right, Width = 200, Height = 16, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Visible = false };
            statusPanel.Controls.Add(lblStatus);
            statusPanel.Controls.Add(progressBar);

            // TOP-LEVEL: tree (left) | main tabs (right)
            SplitContainer mainSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, FixedPanel = FixedPanel.Panel1, SplitterDistance = 360, SplitterWidth = 3, BackColor = BgSplitter };
            _splitMain = mainSplit;

            // LEFT: tree sidebar
            Panel treePanel = new Panel { Dock = DockStyle.Fill, BackColor = BgPanel, Padding = new Padding(0) };
            Label lblTitleRules = new Label { Text = "  Rule Explorer", Dock = DockStyle.Top, Font = new Font("Segoe UI Semibold", 10.5F), Height = 34, ForeColor = AccentCyan, BackColor = BgHeader, TextAlign = ContentAlignment.MiddleLeft };

            TableLayoutPanel actionLeft = new TableLayoutPanel { Dock = DockStyle.Top, Height = 44, ColumnCount = 2, RowCount = 1, BackColor = BgPanel, Padding = new Padding(6, 5, 6, 3) };
            actionLeft.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            actionLeft.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            btnLoadRules = CreateThemedButton("▶ Load Rules", AccentTeal, BgDeep);
            // Async lambdas let each click handler await its work while the UI thread stays free.
            btnLoadRules.Click += async (s, e) => await LoadRules();
            btnLoadRules.Dock = DockStyle.Fill;
            btnLoadRules.Margin = new Padding(0, 0, 3, 0);
            btnRefreshMeta = CreateThemedButton("↻ Refresh Meta", BtnSecondary, AccentCyan);
            btnRefreshMeta.Click += async (s, e) => await RefreshMetadata();
            btnRefreshMeta.Dock = DockStyle.Fill;
            btnRefreshMeta.Margin = new Padding(3, 0, 0, 0);
            actionLeft.Controls.Add(btnLoadRules, 0, 0);
            actionLeft.Controls.Add(btnRefreshMeta, 1, 0);

            tvRules = new TreeView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 9.5f), ShowLines = false, FullRowSelect = true, ItemHeight = 26, Indent = 18, BackColor = BgPanel, ForeColor = FgPrimary };
            tvRules.AfterSelect += TvRules_AfterSelect;

            treePanel.Controls.Add(tvRules);
            treePanel.Controls.Add(actionLeft);
            treePanel.Controls.Add(lblTitleRules);

            // RIGHT: tabbed area (Analyze Rule | Generate Rule)
            Panel rightPanel = new Panel { Dock = DockStyle.Fill, BackColor = BgDeep, Padding = new Padding(0) };
            tabMain = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 9.5f), Padding = new Point(12, 4) };
            // Owner drawing is needed to paint the tabs in the dark palette. The DrawItem handler
            // gives the selected tab the header colour and cyan text, and the other tabs the panel
            // colour and grey text.
            tabMain.DrawMode = TabDrawMode.OwnerDrawFixed;
            tabMain.DrawItem += (s, e) =>
            {
                TabPage tp = tabMain.TabPages[e.Index];
                bool isSelected = e.Index == tabMain.SelectedIndex;
                using (SolidBrush bg = new SolidBrush(isSelected ? BgHeader : BgPanel)) e.Graphics.FillRectangle(bg, e.Bounds);
                TextRenderer.DrawText(e.Graphics, tp.Text, tabMain.Font, e.Bounds, isSelected ? AccentCyan : FgSecondary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };

            // TAB 1: Analyze
            TabPage tabAnalyze = new TabPage("Analyze Rule");
            tabAnalyze.BackColor = BgDeep;
            tabAnalyze.Padding = new Padding(6);

            // Horizontal split: the read-only rule script sits above, and the AI analysis with its
            // follow-up box sits below.
            SplitContainer splitAnalysis = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 360, SplitterWidth = 3, BackColor = BgSplitter };
            _splitAnalysis = splitAnalysis;
            txtRuleContent = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, Font = new Font("Cascadia Code", 9.5f), BackColor = BgCode, ForeColor = FgPrimary, BorderStyle = BorderStyle.None };
            Panel ruleHeader = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = BgHeader, Padding = new Padding(6, 0, 6, 0) };
            btnAnalyze = CreateThemedButton("Analyze with AI", AccentTeal, BgDeep);
            btnAnalyze.Width = 170;
            btnAnalyze.Dock = DockStyle.Right;
            btnAnalyze.Click += async (s, e) => await AnalyzeSelectedRule();
            Label lblRule = new Label { Text = "  Rule Script", Dock = DockStyle.Left, Font = new Font("Segoe UI Semibold", 10F), ForeColor = FgPrimary, AutoSize = true, Padding = new Padding(0, 8, 0, 0) };
            ruleHeader.Controls.Add(lblRule); ruleHeader.Controls.Add(btnAnalyze);
            splitAnalysis.Panel1.Controls.Add(txtRuleContent); splitAnalysis.Panel1.Controls.Add(ruleHeader);

            txtAnalysisOutput = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = BgPanel, ForeColor = FgPrimary, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 9.5f) };

            Panel aiHeader = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = BgHeader };
            var lblAi = new Label { Text = "  AI Analysis", Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 9.5f), ForeColor = AccentCyan, TextAlign = ContentAlignment.MiddleLeft };
            var btnFocus = new Button { Text = "[ ] Focus", Dock = DockStyle.Right, Width = 90, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 8.5f), ForeColor = FgSecondary, BackColor = BgHeader, Cursor = Cursors.Hand };
            btnFocus.FlatAppearance.BorderSize = 0;
            btnFocus.Click += (s, e) => ToggleFocusMode(btnFocus);
            aiHeader.Controls.Add(lblAi);
            aiHeader.Controls.Add(btnFocus);

            Panel followUpPanel = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = BgHeader, Padding = new Padding(6, 5, 6, 5) };
            txtFollowUpQuestion = new TextBox { Dock = DockStyle.Fill, Multiline = true, Font = new Font("Segoe UI", 9.5f), BackColor = BgInput, ForeColor = FgPrimary, BorderStyle = BorderStyle.FixedSingle };
            // Ctrl+Enter sends the question. Handled and SuppressKeyPress stop that key from also
            // inserting a newline into the multiline box. Plain Enter still adds a line.
            txtFollowUpQuestion.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return && e.Control) { e.Handled = true; e.SuppressKeyPress = true; SendFollowUpQuestion(); } };
            btnSendQuestion = CreateThemedButton("Send ➤", AccentTeal, BgDeep);
            btnSendQuestion.Dock = DockStyle.Right; btnSendQuestion.Width = 80;
            btnSendQuestion.Click += async (s, e) => await SendFollowUpQuestion();

            followUpPanel.Controls.Add(txtFollowUpQuestion);
            followUpPanel.Controls.Add(btnSendQuestion);

            splitAnalysis.Panel2.Controls.Add(txtAnalysisOutput);
            splitAnalysis.Panel2.Controls.Add(followUpPanel);
            splitAnalysis.Panel2.Controls.Add(aiHeader);

            tabAnalyze.Controls.Add(splitAnalysis);

            // TAB 2: Generate
            TabPage tabGenerate = new TabPage("+ Generate Rule");
            tabGenerate.BackColor = BgDeep;
            tabGenerate.Padding = new Padding(6);

            Panel genInput = new Panel { Dock = DockStyle.Top, Height = 240, BackColor = BgPanel, Padding = new Padding(15) };
            Label lblP = new Label { Text = "Describe Logic:", AutoSize = true, Location = new System.Drawing.Point(15, 15), Font = new Font("Segoe UI Semibold", 9F), ForeColor = FgPrimary };
            txtPrompt = new TextBox { Location = new System.Drawing.Point(15, 40), Width = 700, Height = 80, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 9.5f), BackColor = BgInput, ForeColor = FgPrimary };
            Label lblPT = new Label { Text = "Plan Type:", AutoSize = true, Location = new System.Drawing.Point(15, 140), ForeColor = FgSecondary, Font = new Font("Segoe UI", 9F) };
            // Stays empty until PopulateTree fills it with the plan types of the loaded rules.
            cmbPlanType = new ComboBox { Location = new System.Drawing.Point(90, 137), Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = BgInput, ForeColor = FgPrimary };
            Label lblLang = new Label { Text = "Language:", AutoSize = true, Location = new System.Drawing.Point(260, 140), ForeColor = FgSecondary, Font = new Font("Segoe UI", 9F) };
            cmbRuleType = new ComboBox { Location = new System.Drawing.Point(330, 137), Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = BgInput, ForeColor = FgPrimary };
            cmbRuleType.Items.AddRange(new object[] { "Essbase Calc Script", "Groovy" });
            // The first language entry is preselected, so SelectedItem is never null here unless
            // the items change.
            cmbRuleType.SelectedIndex = 0;
            btnGenerate = CreateThemedButton("Generate Code", AccentTeal, BgDeep);
            btnGenerate.Location = new System.Drawing.Point(15, 180);
            btnGenerate.Width = 170;
            btnGenerate.Click += async (s, e) => await GenerateCode();
            genInput.Controls.AddRange(new Control[] { lblP, txtPrompt, lblPT, cmbPlanType, lblLang, cmbRuleType, btnGenerate });

            // Left editable, so the user can adjust the generated code before saving it.
            txtGeneratedCode = new RichTextBox { Dock = DockStyle.Fill, Font = new Font("Cascadia Code", 9.5f), BackColor = BgCode, ForeColor = FgPrimary, BorderStyle = BorderStyle.None };
            Panel bottomPanel = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = BgHeader, Padding = new Padding(8, 5, 8, 5) };
            btnSaveXml = CreateThemedButton("Save as XML", BtnSecondary, AccentCyan);
            btnSaveXml.Dock = DockStyle.Right;
            btnSaveXml.Width = 150;
            // Task.Run moves the call to a pool thread, where InvokeRequired is true, so
            // SafeInvoke posts SaveXml back to the UI thread with BeginInvoke. The dialog and
            // controls are therefore still used on the UI thread. The awaited task completes once
            // the post is queued, not when saving ends.
            btnSaveXml.Click += async (s, e) => { await Task.Run(() => SafeInvoke(SaveXml)); };
            bottomPanel.Controls.Add(btnSaveXml);

            tabGenerate.Controls.Add(txtGeneratedCode);
            tabGenerate.Controls.Add(bottomPanel);
            tabGenerate.Controls.Add(genInput);

            tabMain.TabPages.Add(tabAnalyze);
            tabMain.TabPages.Add(tabGenerate);
            rightPanel.Controls.Add(tabMain);

            mainSplit.Panel1.Controls.Add(treePanel);
            mainSplit.Panel2.Controls.Add(rightPanel);
            this.Controls.Add(mainSplit);
            this.Controls.Add(statusPanel);
            this.Controls.Add(headerPanel);
            // Set initial splitter distance explicitly after panels are added
            mainSplit.SplitterDistance = 360;
        }

        /// <summary>
        /// Switches between the normal layout and one that shrinks the tree sidebar and the rule
        /// script pane, leaving most of the window to the AI analysis. Entering focus mode saves
        /// both splitter positions. Leaving puts them back, or uses 360 where a saved value is 0.
        /// The button text and colour show the current mode.
        /// </summary>
        private void ToggleFocusMode(Button btnFocus)
        {
            _focusMode = !_focusMode;
            if (_focusMode)
            {
                // Enter focus mode: collapse tree sidebar and rule script panel
                _savedMainDist = _splitMain.SplitterDistance;
                _savedAnalysisDist = _splitAnalysis.SplitterDistance;
                // Panel1MinSize is the WinForms lower bound for the first pane. If it is 0, 1 is
                // used instead so the distance stays positive.
                _splitMain.SplitterDistance = _splitMain.Panel1MinSize > 0 ? _splitMain.Panel1MinSize : 1;
                _splitAnalysis.SplitterDistance = _splitAnalysis.Panel1MinSize > 0 ? _splitAnalysis.Panel1MinSize : 1;
                btnFocus.Text = "[x] Restore";
                btnFocus.ForeColor = AccentCyan;
            }
            else
            {
                // Restore
                _splitMain.SplitterDistance = _savedMainDist > 0 ? _savedMainDist : 360;
                _splitAnalysis.SplitterDistance = _savedAnalysisDist > 0 ? _savedAnalysisDist : 360;
                btnFocus.Text = "[ ] Focus";
                btnFocus.ForeColor = FgSecondary;
            }
        }

        /// <summary>
        /// Runs after the window handle exists, which SafeInvoke needs; if these calls ran earlier,
        /// their UI updates would be dropped. The model list loads without being awaited, so the
        /// form stays responsive while it fills.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            LoadMetadataCache();
            _ = LoadModelsAsync();
        }

        /// <summary>
        /// Fills the model combo with the provider's models. While fetching, it shows a disabled
        /// "Loading..." item. On success it binds display/value pairs and preselects the saved
        /// model. With no models, or on any exception, it shows a single placeholder item instead.
        /// </summary>
        private async Task LoadModelsAsync()
        {
            try
            {
                string provider = Settings.Default.AiProvider;
                // The same fallback provider name is used wherever the provider setting is empty,
                // here and in the three AI calls below.
                if (string.IsNullOrEmpty(provider)) provider = "Claude";

                SafeInvoke(() =>
                {
                    lblProvider.Text = "Provider: " + provider;
                    this.cmbModel.Items.Clear();
                    this.cmbModel.Items.Add("Loading...");
                    this.cmbModel.SelectedIndex = 0;
                    this.cmbModel.Enabled = false;
                });

                var client = new LlmClient();
                var models = await client.GetAvailableModelsAsync(provider);

                if (models != null && models.Count > 0)
                {
                    string currentModel = Settings.Default.AiModel;
                    // Each item is an anonymous object whose Display and Value properties are
                    // bound below. SelectedValue therefore later yields the raw model id, not the
                    // formatted name.
                    var bindingList = new List<object>();
                    // Stays 0 when the saved model is not in the list, so the first model is
                    // picked. For example, models [a, b, c] with saved model b give index 1.
                    int selectedIndex = 0;
                    for (int i = 0; i < models.Count; i++)
                    {
                        string fileId = models[i];
                        string displayName = Core.Models.AiModelFormatter.FormatModelDisplayName(fileId, provider);
                        bindingList.Add(new { Display = displayName, Value = fileId });
                         if (fileId == currentModel) selectedIndex = i;
                    }
                    
                    SafeInvoke(() =>
                    {
                        this.cmbModel.DisplayMember = "Display";
                        this.cmbModel.ValueMember = "Value";
                        // DisplayMember and ValueMember are set before DataSource, so the bound
                        // list shows the formatted names from the start.
                        this.cmbModel.DataSource = bindingList;
                        if (this.cmbModel.Items.Count > 0) this.cmbModel.SelectedIndex = selectedIndex;
                        this.cmbModel.Enabled = true;
                    });
                }
                else 
                {
                    SafeInvoke(() => 
                    {
                        // The data source is cleared first because WinForms does not allow Items
                        // to be edited directly while a DataSource is bound.
                        this.cmbModel.DataSource = null;
                        this.cmbModel.Items.Clear();
                        this.cmbModel.Items.Add("No models loaded.");
                        this.cmbModel.SelectedIndex = 0;
                    });
                }
            }
            catch 
            { 
                SafeInvoke(() =>
                {
                     this.cmbModel.DataSource = null;
                     this.cmbModel.Items.Clear();
                     this.cmbModel.Items.Add("Failed to load models");
                     if(this.cmbModel.Items.Count > 0) this.cmbModel.SelectedIndex = 0;
                }); 
            }
        }

        /// <summary>
        /// FlatAppearance = { BorderSize = 0 } is a nested initializer. It sets a property on the
        /// button's existing FlatAppearance object instead of assigning a new one.
        /// </summary>
        private Button CreateThemedButton(string text, Color bgColor, Color fgColor)
        {
            return new Button
            {
                Text = text, BackColor = bgColor, ForeColor = fgColor, Height = 32,
                Font = new Font("Segoe UI Semibold", 9F), FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand, FlatAppearance = { BorderSize = 0 }
            };
        }

        /// <summary>
        /// Runs a UI action from any thread. Off the UI thread it queues the action with
        /// BeginInvoke and returns at once, so its effects are not visible to the caller yet. On
        /// the UI thread it runs inline. Before the handle exists, or once the form is disposing,
        /// the action is dropped without notice.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            if (this.Disposing || this.IsDisposed) return;
            if (!this.IsHandleCreated) return;
            if (this.InvokeRequired) this.BeginInvoke(action);
            else action();
        }

        /// <summary>
        /// Loads the rules from the local snapshot into _loadedRules and rebuilds the tree. If no
        /// snapshot is synced, it tells the user and stops; errors appear in a message box. The
        /// finally block hides the spinner and progress bar in all cases, including the early
        /// return.
        /// </summary>
        private async Task LoadRules()
        {
            SafeInvoke(() =>
            {
                spinner.IsSpinning = true;
                spinner.Visible = true;
                progressBar.Visible = true;
                lblStatus.Text = "Loading rules from snapshot...";
                tvRules.Nodes.Clear();
            });
            try
            {
                // The check is made by host name, so only a snapshot for this client's host
                // counts.
                bool synced = SnapshotManager.IsSynced(_epmClient.HostName);
                if (!synced)
                {
                    SafeInvoke(() =>
                    {
                        progressBar.Visible = false;
                        lblStatus.Text = "No snapshot available.";
                        MessageBox.Show(
                            "No snapshot found on this machine.\n\nPlease click 'Sync Metadata' in the Captain EPM ribbon first to download the snapshot from your EPM environment.",
                            "Snapshot Required", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    });
                    return;
                }

                // The service call runs on a pool thread. The await resumes on the UI thread, so
                // _loadedRules is assigned there before the tree is built.
                _loadedRules = await Task.Run(async () => await _ruleService.DownloadAndExtractRulesAsync());
                SafeInvoke(() =>
                {
                    PopulateTree();
                    lblStatus.Text = $"Loaded {_loadedRules.Count} rules.";
                });
            }
            catch (Exception ex)
            {
                SafeInvoke(() =>
                {
                    lblStatus.Text = "Error loading rules.";
                    MessageBox.Show(ex.Message, "Load Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                });
            }
            finally
            {
                SafeInvoke(() => { spinner.IsSpinning = false; spinner.Visible = false; progressBar.Visible = false; });
            }
        }

        /// <summary>
        /// Rebuilds the tree as application &gt; plan type &gt; rule and tags each rule leaf with
        /// its BusinessRule, so selection can recover it. It also refills the plan type combo with
        /// the distinct plan types. For rules (A,P1,r1), (A,P1,r2) and (A,P2,r3), this gives one A
        /// node: P1 holds r1 and r2, and P2 holds r3.
        /// </summary>
        private void PopulateTree()
        {
            tvRules.Nodes.Clear(); cmbPlanType.Items.Clear();
            var appNodes = new Dictionary<string, TreeNode>();
            var planTypes = new HashSet<string>();
            foreach (var rule in _loadedRules)
            {
                // The HashSet removes duplicate plan types. The combo follows the set's
                // enumeration order, which is not sorted.
                planTypes.Add(rule.PlanType);
                // The dictionary caches application nodes by name; Nodes.Add(string) returns the
                // node it creates.
                if (!appNodes.ContainsKey(rule.Application)) appNodes[rule.Application] = tvRules.Nodes.Add(rule.Application);
                var app = appNodes[rule.Application];
                TreeNode planType = null;
                // Plan type nodes are found by a linear exact-text search over one application's
                // children. The same plan type under two applications therefore gets two separate
                // nodes.
                foreach (TreeNode n in app.Nodes) if (n.Text == rule.PlanType) { planType = n; break; }
                if (planType == null) planType = app.Nodes.Add(rule.PlanType);
                planType.Nodes.Add(rule.Name).Tag = rule;
            }
            foreach (var pt in planTypes) cmbPlanType.Items.Add(pt);
            // The first plan type is preselected so GenerateCode and SaveXml have a value once
            // rules are loaded.
            if (cmbPlanType.Items.Count > 0) cmbPlanType.SelectedIndex = 0;
            tvRules.ExpandAll();
        }

        /// <summary>
        /// Only rule leaves carry a BusinessRule tag. Selecting one shows its script and wipes the
        /// previous analysis and conversation, so follow-ups never mix rules. Selecting an
        /// application or plan type node clears the selection and the script view. The analysis
        /// text stays, but follow-ups are refused because no rule is selected.
        /// </summary>
        private void TvRules_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (e.Node.Tag is RuleService.BusinessRule rule)
            {
                _selectedRule = rule;
                txtRuleContent.Text = rule.Content;
                txtAnalysisOutput.Clear();
                _lastAnalysis = "";
                _conversationHistory.Clear();
            }
            else
            {
                _selectedRule = null;
                txtRuleContent.Clear();
            }
        }

        /// <summary>
        /// Reads the cached metadata and shows how recently it was updated. When nothing is cached,
        /// the label keeps its current text. Any exception is swallowed, so a bad cache does not
        /// stop the form from opening.
        /// </summary>
        private void LoadMetadataCache()
        {
            try
            {
                var meta = _metadataService.GetCachedMetadata();
                if (meta != null)
                    SafeInvoke(() =>
                    {
                        // An update 40 minutes ago shows "Just now". One 5 hours ago shows only
                        // the hour and minute. Anything 24 hours or older shows month/day plus
                        // time. A timestamp in the future gives a negative difference and also
                        // shows "Just now".
                        var diff = DateTime.Now - meta.LastUpdated;
                        string syncText = meta.LastUpdated.ToString("MM/dd HH:mm");
                        if (diff.TotalHours < 1) syncText = "Just now";
                        else if (diff.TotalHours < 24) syncText = meta.LastUpdated.ToString("HH:mm");
                        lblMetaSync.Text = $"Meta Sync: {syncText}";
                    });
            }
            catch { }
        }

        /// <summary>
        /// Refreshes metadata for the application named by Ribbon.CurrentAppName, using "Unknown"
        /// when none is set. It then reloads the sync label and shows the report the service
        /// returns. The spinner is hidden in finally, whether the refresh succeeded or failed.
        /// </summary>
        private async Task RefreshMetadata()
        {
            SafeInvoke(() => { spinner.Visible = true; spinner.IsSpinning = true; });
            try
            {
                string activeApp = Ribbon.CurrentAppName;
                if (string.IsNullOrEmpty(activeApp)) activeApp = "Unknown";
                SafeInvoke(() => { lblStatus.Text = $"Refreshing Metadata for '{activeApp}'..."; });
                string report = await Task.Run(async () => await _metadataService.RefreshMetadataAsync(activeApp));
                // Runs after the await, on the UI thread, so the sync label reflects what
                // GetCachedMetadata returns now, before the success box appears.
                LoadMetadataCache();
                SafeInvoke(() => { lblStatus.Text = "Metadata Refreshed."; MessageBox.Show($"Metadata Updated for '{activeApp}'!\n\n{report}", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information); });
            }
            catch (Exception ex) { SafeInvoke(() => { MessageBox.Show($"Failed: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }); }
            finally { SafeInvoke(() => { spinner.Visible = false; spinner.IsSpinning = false; }); }
        }

        /// <summary>
        /// Shows a small modal dialog with one text box and returns the typed text on OK. Cancel,
        /// or closing the dialog, returns defaultValue unchanged. AcceptButton and CancelButton map
        /// Enter and Escape to OK and Cancel. The text is read before the using block disposes the
        /// form.
        /// </summary>
        private string PromptSelection(string title, string promptText, string defaultValue)
        {
            using (Form form = new Form() { Width = 400, Height = 180, Text = title, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = BgPanel })
            {
                Label lbl = new Label { Left = 20, Top = 20, Text = promptText, Width = 340, Font = new Font("Segoe UI", 9F), ForeColor = FgPrimary };
                TextBox txt = new TextBox { Left = 20, Top = 50, Width = 340, Text = defaultValue, Font = new Font("Segoe UI", 9F), BackColor = BgInput, ForeColor = FgPrimary };
                Button ok = new Button { Text = "OK", Left = 260, Width = 100, Top = 90, DialogResult = DialogResult.OK, Height = 30 };
                Button cancel = new Button { Text = "Cancel", Left = 150, Width = 100, Top = 90, DialogResult = DialogResult.Cancel, Height = 30 };
                foreach (var b in new[] { ok, cancel }) { b.FlatStyle = FlatStyle.Flat; b.BackColor = AccentTeal; b.ForeColor = BgDeep; b.FlatAppearance.BorderSize = 0; }
                form.Controls.Add(lbl); form.Controls.Add(txt); form.Controls.Add(ok); form.Controls.Add(cancel);
                form.AcceptButton = ok; form.CancelButton = cancel;
                return form.ShowDialog(this) == DialogResult.OK ? txt.Text : defaultValue;
            }
        }

        /// <summary>
        /// Streams an AI analysis of the selected rule into the output box. It then replaces the
        /// streamed text with the full returned analysis and stores that in _lastAnalysis for
        /// follow-ups. The Analyze button stays disabled until the call ends, so this button can
        /// start only one analysis at a time.
        /// </summary>
        private async Task AnalyzeSelectedRule()
        {
            if (_selectedRule == null) { MessageBox.Show("Select a rule first."); return; }
            SafeInvoke(() =>
            {
                spinner.Visible = true;
                spinner.IsSpinning = true;
                lblStatus.Text = "Analyzing with AI...";
                txtAnalysisOutput.Text = "Thinking...";
                btnAnalyze.Enabled = false;
                _lastAnalysis = "";
                _conversationHistory.Clear();
            });
            try
            {
                string provider = string.IsNullOrEmpty(Settings.Default.AiProvider) ? "Claude" : Settings.Default.AiProvider;
                string selectedModel = "";
                // This method starts on the UI thread, so SafeInvoke runs the lambda inline and
                // selectedModel is set before the call below. SelectedValue is the bound model id.
                // It is null when no data source is bound, as with the placeholder items.
                SafeInvoke(() => { selectedModel = this.cmbModel.SelectedValue?.ToString(); });

                // The analysis belongs to the rule selected now; if another rule is selected
                // while it streams, it is neither shown nor kept for follow-ups.
                var rule = _selectedRule;
                string analysis = await Task.Run(async () =>
                    await _ruleService.AnalyzeRuleAsync(rule, provider, selectedModel, chunk =>
                    {
                        SafeInvoke(() =>
                        {
                            if (_selectedRule != rule) return;
                            // The first chunk replaces the "Thinking..." placeholder, and later
                            // chunks are appended.
                            if (txtAnalysisOutput.Text == "Thinking...") txtAnalysisOutput.Clear();
                            txtAnalysisOutput.AppendText(chunk);
                            // Moving the caret to the end and scrolling to it keeps the newest
                            // streamed text in view.
                            txtAnalysisOutput.Focus();
                            txtAnalysisOutput.Select(txtAnalysisOutput.Text.Length, 0);
                            txtAnalysisOutput.ScrollToCaret();
                        });
                    }));
                if (_selectedRule == rule) _lastAnalysis = analysis;
                // The full returned text replaces the streamed chunks only if the same rule is
                // still selected. The status line is updated either way.
                SafeInvoke(() => { if (_selectedRule == rule) txtAnalysisOutput.Text = analysis; lblStatus.Text = "Analysis complete."; });
            }
            catch (Exception ex) { SafeInvoke(() => { txtAnalysisOutput.Text = $"Error: {ex.Message}"; }); }
            finally { SafeInvoke(() => { spinner.Visible = false; spinner.IsSpinning = false; btnAnalyze.Enabled = true; }); }
        }

        /// <summary>
        /// Sends the prompt, the chosen plan type and language, and the loaded rules to the rule
        /// service. It then strips a code fence from the reply before showing it. The plan type
        /// falls back to "Unknown" when the combo is empty, as it is before any rules load.
        /// </summary>
        private async Task GenerateCode()
        {
            string prompt = txtPrompt.Text.Trim();
            if (string.IsNullOrEmpty(prompt)) { MessageBox.Show("Enter prompt first."); return; }
            SafeInvoke(() => { spinner.Visible = true; spinner.IsSpinning = true; lblStatus.Text = "Generating code..."; btnGenerate.Enabled = false; });
            try
            {
                string selectedPlan = cmbPlanType.SelectedItem?.ToString() ?? "Unknown";
                string selectedType = cmbRuleType.SelectedItem?.ToString() ?? "Essbase Calc Script";
                string provider = string.IsNullOrEmpty(Settings.Default.AiProvider) ? "Claude" : Settings.Default.AiProvider;
                string selectedModel = "";
                SafeInvoke(() => { selectedModel = this.cmbModel.SelectedValue?.ToString(); });

                string code = await Task.Run(async () => await _ruleService.GenerateRuleAsync(prompt, selectedPlan, selectedType, _loadedRules, provider, selectedModel));
                string cleanCode = code;
                // For "```\nX\n```", start is 3 and end is 6. The newline at 3 comes before end,
                // so start moves to 4, and Substring(4, 2) trimmed gives "X".
                if (code.Contains("```"))
                {
                    int start = code.IndexOf("```") + 3; int end = code.LastIndexOf("```");
                    int nl = code.IndexOf('\n', start);
                    // Skips the rest of the opening fence line, such as a language tag, when a
                    // newline comes before the closing fence.
                    if (nl > -1 && nl < end) start = nl + 1;
                    // With only one fence, end is the same fence, so end is start minus 3 and the
                    // raw reply is kept.
                    if (end > start) cleanCode = code.Substring(start, end - start).Trim();
                }
                SafeInvoke(() => { txtGeneratedCode.Text = cleanCode; lblStatus.Text = "Generation complete."; });
            }
            catch (Exception ex) { SafeInvoke(() => { txtGeneratedCode.Text = $"Error: {ex.Message}"; }); }
            finally { SafeInvoke(() => { spinner.Visible = false; spinner.IsSpinning = false; btnGenerate.Enabled = true; }); }
        }

        /// <summary>
        /// Writes the generated code to an import XML file the user picks, named New_Rule by
        /// default. Empty code does nothing. The plan type defaults to "Plan1" and the language to
        /// the first entry when nothing is selected. It must run on the UI thread, which the button
        /// handler arranges through SafeInvoke.
        /// </summary>
        private void SaveXml()
        {
            string code = txtGeneratedCode.Text.Trim();
            if (string.IsNullOrEmpty(code)) return;
            using (SaveFileDialog sfd = new SaveFileDialog { Filter = "XML Files (*.xml)|*.xml", FileName = "New_Rule.xml" })
            {
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    string plan = cmbPlanType.SelectedItem?.ToString() ?? "Plan1";
                    string type = cmbRuleType.SelectedItem?.ToString() ?? "Essbase Calc Script";
                    // The application name comes from the ribbon's current application, not from
                    // the rule tree.
                    string xml = _ruleService.CreateImportXml("New_Rule", Ribbon.CurrentAppName, plan, code, type);
                    // WriteAllText creates the file or replaces an existing one with the same
                    // name.
                    System.IO.File.WriteAllText(sfd.FileName, xml);
                    MessageBox.Show("Saved: " + sfd.FileName);
                }
            }
        }

        /// <summary>
        /// Asks a follow-up about the selected rule, sending the rule, the last analysis, the prior
        /// Q/A history and the new question. The answer streams in under a header appended to the
        /// output. It needs both a selected rule and a finished analysis. The question and answer
        /// join the history only after a successful reply, so a failed call leaves the history
        /// unchanged.
        /// </summary>
        private async Task SendFollowUpQuestion()
        {
            string question = txtFollowUpQuestion.Text.Trim();
            if (string.IsNullOrEmpty(question)) { MessageBox.Show("Please enter a question."); return; }
            if (_selectedRule == null || string.IsNullOrEmpty(_lastAnalysis)) { MessageBox.Show("Please analyze a rule first."); return; }

            SafeInvoke(() =>
            {
                spinner.Visible = true; spinner.IsSpinning = true;
                lblStatus.Text = "Thinking...";
                btnSendQuestion.Enabled = false;
            });

            try
            {
                string provider = string.IsNullOrEmpty(Settings.Default.AiProvider) ? "Claude" : Settings.Default.AiProvider;
                string selectedModel = "";
                SafeInvoke(() => { selectedModel = this.cmbModel.SelectedValue?.ToString(); });

                SafeInvoke(() =>
                {
                    // The question box is cleared right away. The question itself is already held
                    // in the local variable sent to the service.
                    txtAnalysisOutput.AppendText($"\n\n---\n\n**Follow-up Q:** {question}\n\n**A:** ");
                    txtFollowUpQuestion.Clear();
                });

                string answer = await Task.Run(async () =>
                    await _ruleService.AskFollowUpAsync(
                        _selectedRule, _lastAnalysis, _conversationHistory, question,
                        provider, selectedModel,
                        chunk =>
                        {
                            SafeInvoke(() =>
                            {
                                txtAnalysisOutput.AppendText(chunk);
                                txtAnalysisOutput.Focus();
                                txtAnalysisOutput.Select(txtAnalysisOutput.Text.Length, 0);
                                txtAnalysisOutput.ScrollToCaret();
                            });
                        }));

                // Stored with "Q: " and "A: " prefixes, so later follow-ups send the whole
                // exchange in order.
                _conversationHistory.Add("Q: " + question);
                _conversationHistory.Add("A: " + answer);
                SafeInvoke(() => { lblStatus.Text = "Response ready."; });
            }
            catch (Exception ex)
            {
                SafeInvoke(() => { MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); lblStatus.Text = "Error occurred."; });
            }
            finally
            {
                SafeInvoke(() => { spinner.Visible = false; spinner.IsSpinning = false; btnSendQuestion.Enabled = true; });
            }
        }
    }
}

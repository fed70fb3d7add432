/*
 * Shows one dashboard definition as a chart in an embedded WebView2 page, with a toolbar to change
 * the chart type, step back from drill-downs, put a snapshot in the active Excel sheet, export a
 * PDF, or start an Outlook email with the PDF attached. The constructor keeps a deep copy of the
 * definition as the reset target, builds the controls, and then starts loading Viewer.html. After
 * each successful navigation, RefreshData asks DashboardService for JSON built from the current
 * definition and the page filter choices, then passes it to the page's renderDashboard. The page
 * posts messages back: a "click" drills into a member's children, saving the previous definition
 * on a history stack, and a "filterChange" records a page filter; both re-render.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.Core.Models;
using Newtonsoft.Json;
using System.Linq;
using Captain_EPM_Addin.UI.Controls;
using Excel = Microsoft.Office.Interop.Excel;

namespace Captain_EPM_Addin.UI.Forms
{
    public class DashboardViewerForm : CaptainForm
    {
        private WebView2 webView;
        private ComboBox comboType;
        private Button btnZoomOut;
        private Button btnEmbedExcel;
        private Button btnExportPdf;
        private Button btnEmail;

        /// <summary>
        /// The definition being rendered. It is the caller's own instance, changed in place by the
        /// chart type combo and by drill-down, and replaced by Zoom Out.
        /// </summary>
        private DashboardDefinition _def;
        /// <summary>
        /// Deep copy taken at construction and never changed here. Zoom Out with an empty history
        /// deserializes a fresh copy, so _def never shares this object.
        /// </summary>
        private DashboardDefinition _originalDef;
        private DashboardService _service;
        private MetadataService _metadataService;

/// <summary>
/// Each drill-down pushes a deep copy of _def before changing it. Each Zoom Out click pops one
/// level and disables the button once the stack is empty.
/// </summary>
private Stack<DashboardDefinition> _history = new Stack<DashboardDefinition>();
/// <summary>
/// Page filter choices keyed by dimension name, where the latest value wins. They are sent with
/// every data request and are not stored in the history, so Zoom Out keeps them.
/// </summary>
private Dictionary<string, string> _pageSelections = new Dictionary<string, string>();

        public DashboardViewerForm(DashboardDefinition def)
        {
            _def = def;
            // The JSON round trip gives an independent copy, so later edits to _def do not reach
            // _originalDef.
            string defJson = JsonConvert.SerializeObject(def);
            _originalDef = JsonConvert.DeserializeObject<DashboardDefinition>(defJson);
            _service = new DashboardService();
            
            if (Ribbon.CurrentSession != null)
            {
                _metadataService = new MetadataService(Ribbon.CurrentSession);
            }
            else
            {
                _metadataService = new MetadataService(null);
            }
            
            // InitializeComponent must run first because InitializeWebView uses the webView
            // control it creates.
            InitializeComponent();
            // This call is async void, so the constructor returns before WebView2 is ready;
            // rendering starts later from NavigationCompleted.
            InitializeWebView();
        }

        private void InitializeComponent()
        {
            this.Text = "Captain Dashboard - " + _def.Title;
            this.Size = new Size(1200, 800);
            this.StartPosition = FormStartPosition.CenterScreen;

            // System windows / taskbar icon
            this.Icon = SystemIcons.Application;

            // Toolbar panel
            Panel panel = new Panel() { Dock = DockStyle.Top, Height = 40, Padding = new Padding(5) };
            
            Label lblChartType = new Label() { Text = "Chart Type:", Top = 12, Left = 10, AutoSize = true };
            comboType = new ComboBox() { Left = 90, Top = 8, Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
            comboType.Items.AddRange(new object[] { "bar", "line", "pie", "doughnut", "radar", "polarArea" });
            comboType.SelectedItem = !string.IsNullOrEmpty(_def.ChartType) ? _def.ChartType : "bar";
            comboType.SelectedIndexChanged += async (s, e) => {
                _def.ChartType = comboType.SelectedItem.ToString();
                await RefreshData();
            };

            btnZoomOut = new Button() { Text = "Zoom Out / Reset", Left = 250, Top = 7, Width = 130, Enabled = false };
            btnZoomOut.Click += async (s, e) => {
                if (_history.Count > 0) {
                    _def = _history.Pop();
                    if (_history.Count == 0) btnZoomOut.Enabled = false;
                    await RefreshData();
                } else {
                    _def = JsonConvert.DeserializeObject<DashboardDefinition>(JsonConvert.SerializeObject(_originalDef));
                    await RefreshData();
                }
            };

            btnEmbedExcel = new Button() { Text = "Embed in Excel", Left = 390, Top = 7, Width = 120 };
            btnEmbedExcel.Click += async (s, e) => await EmbedInExcel();

            btnExportPdf = new Button() { Text = "Export PDF", Left = 520, Top = 7, Width = 110 };
            btnExportPdf.Click += async (s, e) => await ExportPdf();

            btnEmail = new Button() { Text = "Email", Left = 640, Top = 7, Width = 80 };
            btnEmail.Click += async (s, e) => await SendEmail();

            panel.Controls.Add(lblChartType);
            panel.Controls.Add(comboType);
            panel.Controls.Add(btnZoomOut);
            panel.Controls.Add(btnEmbedExcel);
            panel.Controls.Add(btnExportPdf);
            panel.Controls.Add(btnEmail);
            this.Controls.Add(panel);

            // WebView
            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            this.Controls.Add(webView);
            webView.BringToFront();
        }

        /// <summary>
        /// Creates the WebView2 runtime with its user data folder under the add-in's global cache
        /// directory, then loads Viewer.html from the first of two locations that exists. Only a
        /// successful load attaches the navigation and message handlers.
        /// </summary>
        private async void InitializeWebView()
        {
            try
            {
                string envPath = AppPathManager.GetGlobalCacheDir("WebView2");
                // The folder is created before CreateAsync, which is given it as the user data
                // folder.
                Directory.CreateDirectory(envPath);
                var environment = await CoreWebView2Environment.CreateAsync(null, envPath);
                await webView.EnsureCoreWebView2Async(environment);
                
                // Load the viewer page from the source folder
                string uiPath = @"c:\Claude Projects\Captain-EPM-Addin\Captain-EPM-Addin\UI\Html\Viewer.html";
                if (File.Exists(uiPath))
                {
                    string html = File.ReadAllText(uiPath);
                    webView.NavigateToString(html);
                    webView.NavigationCompleted += WebView_NavigationCompleted;
                    webView.WebMessageReceived += WebView_WebMessageReceived;
                }
                else
                {
                    // Try to find it in the executable bin folder
                    string binTest = System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                        "UI", "Html", "Viewer.html"
                    );
                    if (File.Exists(binTest))
                    {
                        webView.Source = new Uri(binTest);
                        webView.NavigationCompleted += WebView_NavigationCompleted;
                        webView.WebMessageReceived += WebView_WebMessageReceived;
                    }
                    else
                    {
                        // When neither file exists, no handlers are attached, so the form stays
                        // blank apart from this message showing the bin path it tried.
                        MessageBox.Show("Viewer.html not found in Source or Bin.\n" + binTest);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to initialize WebView2.\n" + ex.Message);
            }
        }

        private async void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // A failed navigation renders nothing and shows no error.
            if (!e.IsSuccess) return;
            await RefreshData();
        }

        /// <summary>
        /// Called after navigation, chart type changes, zoom, drill-down and filter changes. Every
        /// call sends the whole dataset again rather than a diff.
        /// </summary>
        private async Task RefreshData()
        {
            try
            {
                string json = await _service.GetDataForDashboard(_def, _pageSelections);
                string base64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));
                // The JSON travels as Base64 so quotes, backslashes and newlines in it cannot
                // break the script string literal; the page decodes it with atob and turns the
                // bytes back into UTF-8 text with escape/decodeURIComponent before rendering.
                await webView.ExecuteScriptAsync($"renderDashboard(decodeURIComponent(escape(atob('{base64}'))))");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error rendering data: " + ex.Message);
            }
        }

        /// <summary>
        /// Messages are JSON strings with an "action" field: "click" carries "label", and
        /// "filterChange" carries "dimension" and "value". Any exception while parsing or handling
        /// ends the handler without a message.
        /// </summary>
        private async void WebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                dynamic msg = JsonConvert.DeserializeObject(e.TryGetWebMessageAsString());
                string action = msg.action;
                if (action == "click")
                {
                    string label = msg.label;
                    if (!String.IsNullOrEmpty(label))
                    {
                        await HandleDrillDown(label);
                    }
                }
                else if (action == "filterChange")
                {
                    string pageDimName = msg.dimension;
                    string pageMemberName = msg.value;
                    if (!string.IsNullOrEmpty(pageDimName))
                    {
                        // An empty dimension name is ignored, but an empty or null value is still
                        // stored for that dimension.
                        _pageSelections[pageDimName] = pageMemberName;
                        await RefreshData();
                    }
                }
            }
            catch { }
        }

/// <summary>
/// Turns a clicked label into a member and replaces that member's dimension selection with its
/// children. For example, with Columns[0] = "Entity" and label "Europe" whose children are "France"
/// and "Germany", MemberSelections["Entity"] becomes ["France","Germany"] and the previous
/// definition is pushed onto the history.
/// </summary>
private async Task HandleDrillDown(string member)
        {
            var meta = _metadataService.GetCachedMetadata(null);
            // Without cached metadata, clicks do nothing.
            if (meta == null) return;

            string foundDim = null;
            Member foundMember = null;

            // The page's labels are aliases where the metadata has one (GetDataForDashboard), so a
            // label matches a member's name or its alias.
            // 1. Prioritize the dimension that matches the first column of the grid (the "active" dimension)
            if (_def.Columns.Count > 0)
            {
                var activeDim = meta.Dimensions.FirstOrDefault(d => d.Name.Equals(_def.Columns[0], StringComparison.OrdinalIgnoreCase));
                if (activeDim != null)
                {
                    foundMember = activeDim.Members.FirstOrDefault(m => m.Name.Equals(member, StringComparison.OrdinalIgnoreCase) || string.Equals(m.Alias, member, StringComparison.OrdinalIgnoreCase));
                    if (foundMember != null)
                    {
                        foundDim = activeDim.Name;
                    }
                }
            }

            // 2. Fallback to searching all dimensions in the cache
            if (foundMember == null)
            {
                foreach (var dim in meta.Dimensions)
                {
                    // The fallback takes the first dimension in cache order that has a name or
                    // alias match, so a label shared by two dimensions resolves to the earlier
                    // one.
                    var m = dim.Members.FirstOrDefault(x => x.Name.Equals(member, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Alias, member, StringComparison.OrdinalIgnoreCase));
                    if (m != null)
                    {
                        foundDim = dim.Name;
                        foundMember = m;
                        break;
                    }
                }
            }

            // A label matching no member is ignored silently.
            if (foundMember == null) return;

            // Children are matched on Parent equal to the member's Name, never its Alias, and the
            // new selection holds names, so clicking an alias still drills correctly.
            var children = meta.Dimensions.First(d => d.Name == foundDim).Members
                .Where(m => m.Parent == foundMember.Name)
                .Select(m => m.Name)
                .ToList();

            if (children.Count > 0)
            {
                // Save history
                string oldDefJson = JsonConvert.SerializeObject(_def);
                // The copy is pushed before _def is changed below, so a pop restores the exact
                // pre-click state.
                _history.Push(JsonConvert.DeserializeObject<DashboardDefinition>(oldDefJson));
                btnZoomOut.Enabled = true;

                // Update selection - DO NOT clear other dimensions as they might be page filters
                if (_def.MemberSelections.ContainsKey(foundDim))
                {
                    // Only this dimension's list is replaced; selections for other dimensions stay
                    // as they are.
                    _def.MemberSelections[foundDim] = children;
                }
                else
                {
                    _def.MemberSelections.Add(foundDim, children);
                }

                await RefreshData();
            }
            else
            {
                // A leaf member, one with no children, leaves the definition and history
                // unchanged.
                MessageBox.Show("No drill-down details available for '" + member + "'.");
            }
        }

        /// <summary>
        /// Captures the visible web view as a PNG in the temp folder, using a ticks-based name so
        /// files do not collide. It then inserts the image at the top-left of the active cell,
        /// sized 600 by 400 points, embedded rather than linked.
        /// </summary>
        private async Task EmbedInExcel()
        {
            try
            {
                string tempPath = Path.Combine(Path.GetTempPath(), "CaptainDashboard_" + DateTime.Now.Ticks + ".png");
                
                using (var stream = new MemoryStream())
                {
                    await webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
                    // The capture leaves the stream at its end, so it must be rewound or CopyTo
                    // would write an empty file.
                    stream.Position = 0;
                    using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                    {
                        stream.CopyTo(fs);
                    }
                }

                var excelApp = Globals.ThisAddIn.Application;
                Excel.Worksheet sheet = excelApp.ActiveSheet as Excel.Worksheet;
                // When the active sheet is not a worksheet, nothing is inserted and no message
                // appears.
                if (sheet != null)
                {
                    var cell = excelApp.ActiveCell;
                    float left = Convert.ToSingle(cell.Left);
                    float top = Convert.ToSingle(cell.Top);
                    sheet.Shapes.AddPicture(tempPath, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoTrue, left, top, 600, 400);
                    MessageBox.Show("Dashboard embedded successfully!");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Embed failed: " + ex.Message);
            }
        }

        private async Task ExportPdf()
        {
            try
            {
                using (SaveFileDialog sfd = new SaveFileDialog { Filter = "PDF Files|*.pdf", FileName = _def.Title + ".pdf" })
                {
                    if (sfd.ShowDialog() == DialogResult.OK)
                    {
                        var settings = webView.CoreWebView2.Environment.CreatePrintSettings();
                        // Only the PDF export sets landscape; the email attachment uses the
                        // environment's default print settings.
                        settings.Orientation = CoreWebView2PrintOrientation.Landscape;
                        await webView.CoreWebView2.PrintToPdfAsync(sfd.FileName, settings);
                        MessageBox.Show("PDF saved successfully!");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("PDF export failed: " + ex.Message);
            }
        }

        private async Task SendEmail()
        {
            try
            {
                // The title is used raw in the file name, with ticks appended to keep repeated
                // sends distinct.
                string tempPdf = Path.Combine(Path.GetTempPath(), _def.Title + "_" + DateTime.Now.Ticks + ".pdf");
                await webView.CoreWebView2.PrintToPdfAsync(tempPdf);

                // Outlook is late-bound through its ProgID, so no Outlook reference is needed at
                // build time. A null type means the ProgID is not registered.
                Type outlookType = Type.GetTypeFromProgID("Outlook.Application");
                if (outlookType == null)
                {
                    MessageBox.Show("Outlook is not installed.");
                    return;
                }

                dynamic outlookApp = Activator.CreateInstance(outlookType);
                dynamic mailItem = outlookApp.CreateItem(0); // olMailItem
                mailItem.Subject = "Dashboard: " + _def.Title;
                mailItem.Body = "Please find attached the dashboard '" + _def.Title + "'.\n\nGenerated by Captain EPM.";
                mailItem.Attachments.Add(tempPdf);
                // Display(false) opens the mail window without blocking, leaving the user to
                // review and send.
                mailItem.Display(false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Email failed: " + ex.Message);
            }
        }
    }
}

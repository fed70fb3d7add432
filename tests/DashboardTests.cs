/*
 * Signs into the backend stub's seeded account, uploads a grid data set over HTTP, publishes one
 * dashboard on it, and only then installs a UI synchronization context. Tests open the library,
 * viewer and picker forms from ribbon handlers or constructors and drive them through private
 * fields and methods by reflection, pumping messages with Stand.PumpUntil. Dialogs the code opens
 * are answered by timers from Answer, which Dispose stops. Renders decodes the renderDashboard
 * scripts the viewer ran, so tests can check the chart data sent to the page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.Core.Models;
using Captain_EPM_Addin.UI.Controls;
using Captain_EPM_Addin.UI.Forms;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Captain_EPM_Addin.Tests
{
    /// <summary>
    /// Dashboards against the backend stand-in, signed in as its demo account, over a grid data set
    /// of sales by entity, scenario and year and a dashboard on it (entities across, scenarios as
    /// series, years as the page filter). Dialogs the code opens are answered by Answer.
    /// </summary>
    public class DashboardTests : IDisposable
    {
        private readonly Servers.StubServer _backend = Stand.Start("backend");
        /// <summary>
        /// Every timer Answer creates is kept here so Dispose can stop it. Otherwise it would keep
        /// closing forms in later tests.
        /// </summary>
        private readonly List<System.Windows.Forms.Timer> _timers = new List<System.Windows.Forms.Timer>();
        /// <summary>
        /// The id the backend returns for the upload. The dashboard, the duplicate check and the
        /// member picker all refer to it.
        /// </summary>
        private readonly string _datasetId;
        private readonly TestEnvironment _env;

        public DashboardTests()
        {
            _env = new TestEnvironment(backend: _backend);
            // The whole setup runs before the UI context is installed, so blocking on Result here
            // does not wait on posted continuations.
            var login = new LicensingClient(null).LoginAsync(Servers.BackendServer.SeedEmail, Servers.BackendServer.SeedPassword).Result;
            // The session is global, which makes CaptainSession.Email the creator of the upload
            // and of later copies.
            CaptainSession.Login(login.User);

            // NorthAmerica's 300 equals E01 100 + E02 200, which the drill-down relies on. Only
            // NorthAmerica has a Budget row (330, FY25), and FY24 has 280 and 140.
            var grid = new
            {
                headers = new[] { new[] { "Entity", "Scenario", "Years", "Sales" } },
                rows = new[]
                {
                    new object[] { "NorthAmerica", "Actual", "FY25", 300 }, new object[] { "E01", "Actual", "FY25", 100 }, new object[] { "E02", "Actual", "FY25", 200 },
                    new object[] { "Europe", "Actual", "FY25", 150 }, new object[] { "NorthAmerica", "Budget", "FY25", 330 }, new object[] { "NorthAmerica", "Actual", "FY24", 280 }, new object[] { "Europe", "Actual", "FY24", 140 },
                }
            };
            // The grid is serialized on its own and sent as a string field inside the upload JSON.
            var upload = JsonConvert.SerializeObject(new { datasetName = "Sales by Entity", creatorEmail = CaptainSession.Email, isPublic = true, storageType = "grid", gridJson = JsonConvert.SerializeObject(grid) });
            using (var http = new HttpClient())
            {
                var reply = http.PostAsync(_backend.BaseUrl + "/api/analytics/upload", new StringContent(upload, Encoding.UTF8, "application/json")).Result;
                _datasetId = (string)JObject.Parse(reply.Content.ReadAsStringAsync().Result)["datasetId"];
            }
            // Years is the page filter, Scenario gives the series and Entity the labels. Member
            // selections limit entities to NorthAmerica and Europe and years to FY24 and FY25.
            new DashboardService().PublishDashboardAsync(new DashboardDefinition
            {
                Title = "Entity Sales", DatasetId = _datasetId, DatasetName = "Sales by Entity",
                Page = { "Years" }, Rows = { "Scenario" }, Columns = { "Entity" },
                MemberSelections = { ["Entity"] = new List<string> { "NorthAmerica", "Europe" }, ["Years"] = new List<string> { "FY24", "FY25" } },
            }, true).Wait();
            // Installed last, so the blocking calls above run without it.
            SynchronizationContext.SetSynchronizationContext(Stand.UiContext());
        }

        public void Dispose()
        {
            // Timers go first so none fires while the environment is torn down.
            _timers.ForEach(t => t.Dispose());
            _env.Dispose();
            _backend.Stop();
        }

        /// <summary>Answers the dialogs the code opens: a message box is closed and its text kept, others go to handle.</summary>
        private List<string> Answer(Func<Form, bool> handle = null)
        {
            var messages = new List<string>();
            // Every 200 ms the timer scans the open forms.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // The list is copied because closing a form changes Application.OpenForms during
                // the loop.
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                {
                    var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    // A form with a private msgbox_text field is treated as a message box: its
                    // text is recorded and it is closed. Any other form goes to handle, and a true
                    // result ends this tick's scan.
                    if (text != null) { messages.Add((string)text.GetValue(form)); form.Close(); }
                    else if (handle != null && handle(form)) return;
                }
            };
            timer.Start();
            _timers.Add(timer);
            // The list is filled by later ticks, so callers pump until it reaches the count they
            // expect.
            return messages;
        }

        /// <summary>
        /// Reads a private instance field by name. A wrong name throws a NullReferenceException.
        /// </summary>
        private static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        private static void Call(object owner, string name, params object[] args) =>
            owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);

        /// <summary>
        /// Ampersands are removed because button captions may contain mnemonic markers.
        /// </summary>
        private static Button ButtonOf(Control form, string text) => All(form).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == text);

        /// <summary>
        /// Walks the control tree depth first, each parent before its children.
        /// </summary>
        private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        private static DashboardListForm OpenList(Action<Ribbon> button)
        {
            button(new Ribbon());
            // Single fails if the ribbon handler opened no list or more than one.
            var list = Application.OpenForms.OfType<DashboardListForm>().Single();
            var grid = Field<DataGridView>(list, "grid");
            // Rows arrive asynchronously, so this waits for them before selecting the first, which
            // the list buttons act on.
            Assert.True(Stand.PumpUntil(() => grid.Rows.Count > 0));
            grid.Rows[0].Selected = true;
            return list;
        }

        /// <summary>The page's renderDashboard calls so far, their JSON decoded.</summary>
        private static List<JObject> Renders(WebView2 view) => view.CoreWebView2 == null ? new List<JObject>() : view.CoreWebView2.ScriptsRun
            .Select(s => JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(s.Split('\'')[1])))).ToList();

        /// <summary>The library's dashboard, as Open fetches it (off the UI context, which this thread would block).</summary>
        private static DashboardDefinition Definition() => System.Threading.Tasks.Task.Run(async () =>
            await new DashboardService().GetDashboardDefinitionAsync((await new DashboardService().GetAvailableDashboardsAsync()).Single().Id)).Result;

        /// <summary>
        /// Chart labels joined with commas.
        /// </summary>
        private static string Labels(JObject render) => string.Join(",", render["chartData"]["labels"]);

        /// <summary>
        /// The library lists the dashboards with their dates; a data set row double-clicked in My
        /// Data Sets asks nothing of the dashboard routes.
        /// </summary>
        [Fact]
        public void LibraryListsDashboardsWithDates()
        {
            var list = OpenList(r => r.OnDashboards(null));
            var row = Field<DataGridView>(list, "grid").Rows[0];
            Assert.Equal("Entity Sales", row.Cells[0].Value);
            // The dashboard was published in the constructor, so its creation date includes the
            // current year.
            Assert.Contains(DateTime.Now.Year.ToString(), row.Cells["CreationDate"].FormattedValue.ToString());
            list.Close();

            var datasets = OpenList(r => r.OnMyDatasets(null));
            // Installed before the double-click so any message box it raises is caught. An empty
            // list after two seconds means none appeared.
            var messages = Answer();
            Call(datasets, "Grid_CellDoubleClick", null, new DataGridViewCellEventArgs(0, 0));
            Stand.PumpUntil(() => messages.Count > 0, 2);
            Assert.Empty(messages);
        }

        /// <summary>
        /// The viewer fetches the definition, loads Viewer.html from the output and hands the page
        /// the chart; a filterChange message re-queries the page filter, a click drills into the
        /// member's children (labels are aliases from the cached metadata), Zoom Out goes back.
        /// </summary>
        [Fact]
        public void ViewerRendersFiltersAndDrills()
        {
            // Set before the cache path is requested and cleared in finally. The cache gives
            // NorthAmerica the alias "North America" and E01 and E02 as its children.
            Ribbon.CurrentAppName = "DashboardTests";
            string cache = new MetadataService(null).GetCachePath(null);
            File.WriteAllText(cache, JsonConvert.SerializeObject(new ApplicationMetadata
            {
                Dimensions = { new Dimension { Name = "Entity", Members = { new Member { Name = "NorthAmerica", Alias = "North America" }, new Member { Name = "E01", Parent = "NorthAmerica" }, new Member { Name = "E02", Parent = "NorthAmerica" }, new Member { Name = "Europe" } } } }
            }));
            try
            {
                var messages = Answer();
                var viewer = new DashboardViewerForm(Definition());
                viewer.Show();
                var view = Field<WebView2>(viewer, "webView");
                // The collected message box texts become the failure message if the first render
                // never arrives.
                Assert.True(Stand.PumpUntil(() => Renders(view).Count == 1), string.Join("; ", messages));
                Assert.Contains("renderDashboard", view.CoreWebView2.PageHtml);
                var first = Renders(view)[0];
                Assert.Equal("North America,Europe", Labels(first));
                // The first page member, FY24, is active at the start, so Actual shows
                // NorthAmerica 280 and Europe 140.
                Assert.Equal("FY24", (string)first["activePages"]["Years"]);
                Assert.Equal("280,140", string.Join(",", first["chartData"]["datasets"][0]["data"]));

                view.CoreWebView2.PostMessageFromPage("{\"action\":\"filterChange\",\"dimension\":\"Years\",\"value\":\"FY25\"}");
                Assert.True(Stand.PumpUntil(() => Renders(view).Count == 2));
                // FY25: Actual is 300 and 150. Budget is 330 for NorthAmerica and 0 for Europe,
                // which has no Budget row.
                Assert.Equal("300,150|330,0", string.Join("|", Renders(view)[1]["chartData"]["datasets"].Select(d => string.Join(",", d["data"]))));

                // The page sends the alias. The drill resolves it to NorthAmerica and shows its
                // children, still for FY25.
                view.CoreWebView2.PostMessageFromPage("{\"action\":\"click\",\"label\":\"North America\"}");
                Assert.True(Stand.PumpUntil(() => Renders(view).Count == 3));
                Assert.Equal("E01,E02", Labels(Renders(view)[2]));
                Assert.Equal("100,200", string.Join(",", Renders(view)[2]["chartData"]["datasets"][0]["data"]));

                // Zoom Out goes back up one level to the original members.
                Field<Button>(viewer, "btnZoomOut").PerformClick();
                Assert.True(Stand.PumpUntil(() => Renders(view).Count == 4));
                Assert.Equal("North America,Europe", Labels(Renders(view)[3]));
                Assert.Empty(messages);
            }
            finally
            {
                // Removes the planted cache and clears the app name even when an assertion fails.
                File.Delete(cache);
                Ribbon.CurrentAppName = null;
            }
        }

        /// <summary>
        /// Embed puts the renderer's (blank) picture at the active cell; Export PDF writes the
        /// page as a text PDF where the save dialog says; Email stops at Outlook, which Mono cannot
        /// activate, and says so.
        /// </summary>
        [Fact]
        public void ViewerEmbedsExportsAndStopsAtOutlook()
        {
            var previousAddIn = Globals.ThisAddIn;
            Globals.ThisAddIn = new ThisAddIn { Application = new ExcelStandIn.ExcelApplication() };
            // A unique temp path, deleted in finally.
            string pdf = Path.Combine(Path.GetTempPath(), "DashboardTests_" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                var def = Definition();
                var viewer = new DashboardViewerForm(def);
                viewer.Show();
                Assert.True(Stand.PumpUntil(() => Renders(Field<WebView2>(viewer, "webView")).Count == 1));

                // The save dialog is recognised by its Save button. The path is typed into the
                // combo box whose text ends in ".pdf".
                var messages = Answer(form =>
                {
                    var save = ButtonOf(form, "Save");
                    if (save == null) return false;
                    All(form).OfType<ComboBox>().First(c => c.Text.EndsWith(".pdf")).Text = pdf;
                    save.PerformClick();
                    return true;
                });
                Field<Button>(viewer, "btnEmbedExcel").PerformClick();
                Assert.True(Stand.PumpUntil(() => messages.Count == 1));
                Assert.Single(Field<System.Collections.IList>(((Excel.Worksheet)Globals.ThisAddIn.Application.ActiveSheet).Shapes, "List"));

                Field<Button>(viewer, "btnExportPdf").PerformClick();
                Assert.True(Stand.PumpUntil(() => messages.Count == 2));
                Assert.StartsWith("%PDF", File.ReadAllText(pdf));

                Field<Button>(viewer, "btnEmail").PerformClick();
                Assert.True(Stand.PumpUntil(() => messages.Count == 3));
                // The first two confirmations are fixed. The third message may be either of the
                // two outcomes allowed below.
                Assert.Equal(new[] { "Dashboard embedded successfully!", "PDF saved successfully!" }, messages.Take(2));
                Assert.True(messages[2] == "Outlook is not installed." || messages[2].StartsWith("Email failed:"), messages[2]);
            }
            finally
            {
                File.Delete(pdf);
                Globals.ThisAddIn = previousAddIn;
            }
        }

        /// <summary>Duplicate asks for a name and publishes a copy under the signed-in user.</summary>
        [Fact]
        public void DuplicatePublishesACopy()
        {
            var list = OpenList(r => r.OnDashboards(null));
            // The name prompt is the form with both an OK button and a text box. CaptainForm
            // instances are skipped.
            var messages = Answer(form =>
            {
                var ok = ButtonOf(form, "OK");
                var name = All(form).OfType<TextBox>().FirstOrDefault();
                if (ok == null || name == null || form is UI.Controls.CaptainForm) return false;
                name.Text = "Entity Sales EU";
                ok.PerformClick();
                return true;
            });
            Call(list, "BtnDuplicate_Click", null, EventArgs.Empty);
            Assert.True(Stand.PumpUntil(() => messages.Count == 1));

            // Fetched on the thread pool for the same reason as in Definition.
            var copy = System.Threading.Tasks.Task.Run(() => new DashboardService().GetAvailableDashboardsAsync()).Result.Single(d => d.Title == "Entity Sales EU");
            Assert.Equal(CaptainSession.Email, copy.CreatorEmail);
            Assert.Equal(_datasetId, copy.DatasetId);
        }

        /// <summary>The member picker lists a data set's members; OK returns the picks.</summary>
        [Fact]
        public void MemberPickerFromADataSetReturnsTheSelection()
        {
            // With a data set id, members come from that data set's grid instead of from metadata.
            using (var form = new MemberSelectorForm("Scenario", new MetadataService(null), null, _datasetId))
            {
                Answer(f =>
                {
                    var tree = f == form ? Field<TreeView>(form, "treeMembers") : null;
                    // Nodes load after the dialog opens, so the handler waits until the tree is
                    // filled. Member names are kept in each node's Tag.
                    if (tree == null || tree.Nodes.Count == 0) return false;
                    Assert.Equal(new[] { "Actual", "Budget" }, tree.Nodes.Cast<TreeNode>().Select(n => (string)n.Tag).OrderBy(n => n));
                    // Actual and Budget are the only Scenario values in the uploaded grid.
                    // AddMember is private, so it is called by reflection.
                    Call(form, "AddMember", "Budget");
                    Field<Button>(form, "btnOK").PerformClick();
                    return true;
                });
                // ShowDialog runs its own message loop, in which the timer picks the member and
                // clicks OK.
                Assert.Equal(DialogResult.OK, form.ShowDialog());
                Assert.Equal(new[] { "Budget" }, form.SelectedValues);
            }
        }

        /// <summary>
        /// Analyze With AI stages the data set's grid in the assistant's chat; filtered to Europe, Analyze
        /// Data sends only Europe's rows and shows the LLM stand-in's summary of them.
        /// </summary>
        [Fact]
        public void AnalyzeWithAiStagesTheDataSetAndAnalysesTheFilteredRows()
        {
            // This test starts its own LLM stub. The environment variable points the client at it,
            // and a key is saved. All three are undone in finally.
            var llm = Stand.Start("llm");
            string previousUrl = Environment.GetEnvironmentVariable("CAPTAIN_LLM_URL");
            Environment.SetEnvironmentVariable("CAPTAIN_LLM_URL", llm.BaseUrl);
            SecurityHelper.SaveApiKey("Claude", "test-key");
            try
            {
                var list = OpenList(r => r.OnMyDatasets(null));
                Call(list, "BtnAnalyze_Click", null, EventArgs.Empty);
                Assert.True(Stand.PumpUntil(() => Application.OpenForms.OfType<AiAnalysisForm>().Any()));
                var chat = All(Application.OpenForms.OfType<AiAnalysisForm>().Single()).OfType<ChatControl>().Single();
                var history = Field<RichTextBox>(chat, "txtHistory");
                Assert.True(Stand.PumpUntil(() => history.Text.Contains("Context Loaded:</b> Sales by Entity")), history.Text);

                // Europe's rows are 150 for FY25 and 140 for FY24, so the stub's summary reports
                // the range 140 to 150.
                Field<ComboBox>(chat, "_cmbFilterVal").SelectedItem = "Europe";
                ButtonOf(chat, "✨ Analyze Data").PerformClick();
                Assert.True(Stand.PumpUntil(() => history.Text.Contains("Claude:")), history.Text);
                Assert.Contains("ranging from 140 to 150", history.Text);
            }
            finally
            {
                SecurityHelper.SaveApiKey("Claude", "");
                Environment.SetEnvironmentVariable("CAPTAIN_LLM_URL", previousUrl);
                llm.Stop();
            }
        }
    }
}

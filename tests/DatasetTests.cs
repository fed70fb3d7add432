/*
 * Exercises the data set workflow: publishing worksheet ranges as fact or grid data sets, listing
 * them in the My Data Sets form, importing them back, changing workflow status, metadata and
 * schedules, and recording cell edits. Each instance starts its own backend server, Excel
 * application object and DashboardService. The constructor logs in and seeds the active sheet with
 * a fact block at A1:D4 and a grid at F1:H3, which the tests publish by address. Async bodies go
 * through Sync, so awaits run on pool threads while the test thread waits. The UI checks swap in a
 * pumped SynchronizationContext and then restore the previous one.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Forms;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Captain_EPM_Addin.Tests
{
    /// <summary>
    /// The data set jobs of the Data Sets ribbon group, against the backend stand-in, signed in as
    /// its demo account, on a workbook of the Excel stand-in holding a small fact block and a grid.
    /// </summary>
    public class DatasetTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every fact, so each test gets a fresh server and empty
        /// data set list.
        /// </summary>
        private readonly Servers.StubServer _backend = Stand.Start("backend");
        private readonly Excel.Application _app = new ExcelStandIn.ExcelApplication();
        private readonly DashboardService _service = new DashboardService();
        private readonly TestEnvironment _env;

        public DatasetTests()
        {
            _env = new TestEnvironment(backend: _backend, excel: _app);
            // Blocks until the session holds the logged-in user, because the tenant id read on the
            // next line comes from that session.
            Sync(async () => CaptainSession.Login((await new LicensingClient(null).LoginAsync("demo@captain.local", "Welcome1")).User));
            // Ribbon handlers used later, such as OnMyDatasets and OnCellHistory, read the tenant
            // from here, so it must match the session.
            Ribbon.CurrentTenantId = CaptainSession.TenantId;
            var ws = (Excel.Worksheet)_app.ActiveSheet;
            // Three text columns then Value; publishing this as EPM yields dimensions Account,
            // Entity and Period, and Sales/East carries Jan 100 and Feb 150.
            object[,] facts = { { "Account", "Entity", "Period", "Value" }, { "Sales", "East", "Jan", 100.0 }, { "Sales", "West", "Jan", 200.0 }, { "Sales", "East", "Feb", 150.0 } };
            // Header row plus two product rows; once imported at A1, B2 is Bikes/Q1 = 10 and B3 is
            // Cars/Q1 = 30.
            object[,] grid = { { "Product", "Q1", "Q2" }, { "Bikes", 10.0, 20.0 }, { "Cars", 30.0, 40.0 } };
            ws.Range["A1:D4"].Value2 = facts;
            ws.Range["F1:H3"].Value2 = grid;
        }

        public void Dispose()
        {
            _env.Dispose();
            _backend.Stop();
        }

        // The awaiting bodies run off the test thread and are waited for, so every test keeps the
        // one thread the WinForms tests share.
        private static void Sync(Func<Task> body) => Task.Run(body).GetAwaiter().GetResult();

        /// <summary>
        /// The active sheet is read on each call, so after an import switches sheets, addresses
        /// resolve against the imported sheet.
        /// </summary>
        private Excel.Range Block(string address) => ((Excel.Worksheet)_app.ActiveSheet).Range[address];

        /// <summary>
        /// Re-reads the listing and picks the returned id; Single throws if the id is missing or
        /// repeated, so publishing and listing are checked together.
        /// </summary>
        private async Task<DashboardDto> PublishAsync(string name, string address, string type)
        {
            string id = await _service.PublishDatasetFromExcelAsync(Block(address), name, "test", CaptainSession.Email, type);
            return (await _service.GetMyDashboardsAsync()).Single(d => d.Id == id);
        }

        [Fact]
        public void PublishSelectionStoresFactsAndGrid() => Sync(async () =>
        {
            var facts = await PublishAsync("Sales Facts", "A1:D4", "EPM");
            var grid = await PublishAsync("Product Grid", "F1:H3", "Excel");

            // The data set type decides storage: EPM becomes fact and Excel becomes grid.
            Assert.Equal(new[] { "fact", "grid" }, new[] { facts.StorageType, grid.StorageType });
            Assert.Equal(new[] { "Account", "Entity", "Period" }, facts.DimensionList);
            // B1:C4 holds only text, with no numeric column. ThrowsAsync<Exception> passes only
            // for exactly Exception, not a derived type.
            await Assert.ThrowsAsync<Exception>(() => _service.PublishDatasetFromExcelAsync(Block("B1:C4"), "Names", "", CaptainSession.Email, "EPM"));
        });

        [Fact]
        public void MyDataSetsListShowsStatusOwnerAndSubmitForTheCreator()
        {
            // Synchronous, so the form is made on the test's own thread, as in the other UI tests.
            Sync(() => PublishAsync("Sales Facts", "A1:D4", "EPM"));
            Sync(() => PublishAsync("Product Grid", "F1:H3", "Excel"));
            // Lets the form's awaits continue through the pumped UI context on this thread; the
            // finally block puts the old context back.
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(Stand.UiContext());
            try
            {
                new Ribbon().OnMyDatasets(null);
                var form = Application.OpenForms.OfType<DashboardListForm>().Single();
                var grid = FindGrid(form);
                // The list loads asynchronously, so the rows are polled until both published sets
                // appear.
                Assert.True(Stand.PumpUntil(() => grid.Rows.Count == 2));
                var row = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == "Sales Facts");
                row.Selected = true;
                // The values are captured before Close, because closing a non-modal form disposes
                // its controls.
                var shown = new[] { row.Cells[4].Value, row.Cells[5].Value, FindButton(form, "Submit").Visible };
                form.Close();

                Assert.Equal(new object[] { "Draft", "demo@captain.local", true }, shown);
            }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        /// <summary>
        /// A depth-first search that returns the first DataGridView in control order, or null.
        /// </summary>
        private static DataGridView FindGrid(Control c) => c as DataGridView ?? c.Controls.Cast<Control>().Select(FindGrid).FirstOrDefault(g => g != null);
        /// <summary>
        /// Only a ModernButton with exactly this text matches, so labels or plain buttons with the
        /// same text are skipped.
        /// </summary>
        private static Control FindButton(Control c, string text) => c.Text == text && c is UI.Controls.ModernButton ? c : c.Controls.Cast<Control>().Select(x => FindButton(x, text)).FirstOrDefault(b => b != null);

        [Fact]
        public void ImportWritesFactsPivotedThenReimportsTheGridIntoTheProtectedSheet() => Sync(async () =>
        {
            var facts = await PublishAsync("Sales Facts", "A1:D4", "EPM");
            var grid = await PublishAsync("Product Grid", "F1:H3", "Excel");

            // Import makes the new sheet active and stores the data set id in its drill state,
            // which ReadState reads back below.
            await _service.ImportDatasetToExcelAsync(facts);
            var sheet = (Excel.Worksheet)_app.ActiveSheet;
            Assert.StartsWith("Imported_", sheet.Name);
            Assert.Equal(150.0, sheet.Range["D2"].Value2); // Sales, East: Jan 100, Feb 150
            Assert.Equal(facts.Id, DrillStateManager.ReadState(sheet).DatasetId);

            // Imported while that sheet is still active, so the same sheet now shows the grid and
            // carries the grid's id.
            await _service.ImportDatasetToExcelAsync(grid);
            Assert.Equal("Bikes", sheet.Range["A2"].Value2);
            Assert.Equal(grid.Id, DrillStateManager.ReadState(sheet).DatasetId);
        });

        [Fact]
        public void PropertiesKeepTheWorkflowTagsAndDeleteRemovesTheDataSet() => Sync(async () =>
        {
            var facts = await PublishAsync("Sales Facts", "A1:D4", "EPM");
            // Status lives on the server, so the entry is re-read to get the description the next
            // calls build on.
            await _service.ChangeStatusAsync(facts.Id, "Submit", facts.Description, "demo@captain.local", "please check");
            facts = (await _service.GetMyDashboardsAsync()).Single();

            await _service.UpdateMetadataAsync(facts.Id, facts.Description, "[Group] Finance", "[Group] Finance");
            var saved = (await _service.GetMyDashboardsAsync()).Single();
            Assert.Equal(new[] { "Submitted", "EPM", "[Group] Finance" }, new[] { saved.Status, saved.DataType, saved.Owner });

            // Saved again as the Properties dialog reopens it: the group tags read back whole.
            await _service.UpdateMetadataAsync(facts.Id, saved.Description, saved.Owner, "[Group] Finance");
            saved = (await _service.GetMyDashboardsAsync()).Single();
            // Splits the description into its tags and clean text; the first out value isn't
            // needed here.
            _service.ParseWorkflowTags(saved.Description, out _, out string reviewer, out string owner, out string clean);
            Assert.Equal(new[] { "[Group] Finance", "[Group] Finance" }, new[] { reviewer, owner });
            Assert.DoesNotContain("Finance", clean);

            // Uses DatasetId when the listing entry carries one, and Id otherwise.
            await _service.DeleteDatasetAsync(saved.DatasetId ?? saved.Id, saved.CreatorEmail);
            Assert.Empty(await _service.GetMyDashboardsAsync());
        });

        [Fact]
        public void SubmitRejectApproveAreRecordedForTheSignedInUser() => Sync(async () =>
        {
            var item = await PublishAsync("Sales Facts", "A1:D4", "EPM");
            foreach (var action in new[] { "Submit", "Reject", "Submit", "Approve" })
            {
                // The reviewer is passed only on Submit. The item is refreshed after each step so
                // the next call sends the current description.
                await _service.ChangeStatusAsync(item.Id, action, item.Description, action == "Submit" ? "demo@captain.local" : null, action + " note");
                item = (await _service.GetMyDashboardsAsync()).Single();
            }

            // Read straight from the backend: Reject was sent with no email, yet the trail must
            // name the signed-in user as actor.
            var approval = await new HttpClient().GetStringAsync($"{_backend.BaseUrl}/api/approval/{item.Id}");
            Assert.Equal("Approved", item.Status);
            Assert.Contains("\"actorEmail\":\"demo@captain.local\",\"action\":\"Rejected\"", approval);
        });

        [Fact]
        public void ScheduleIsSetAndCancelledAndAFailedCallSaysSo() => Sync(async () =>
        {
            var item = await PublishAsync("Sales Facts", "A1:D4", "EPM");
            var n8n = new N8nIntegrationService();

            // The five-field cron expression is registered with the integration service and stored
            // on the data set separately, and each call reports success.
            Assert.True(await n8n.ScheduleDatasetAsync(item, "30 14 * * 3", "demo@captain.local"));
            Assert.True(await _service.SetDatasetScheduleAsync(item.Id, true, "30 14 * * 3", "demo@captain.local"));
            Assert.Equal("30 14 * * 3", (await _service.GetMyDashboardsAsync()).Single(d => d.IsScheduled).ScheduleCron);
            Assert.True(await n8n.DisableScheduleAsync(item));
            Assert.False((await _service.GetMyDashboardsAsync()).Single().IsScheduled);

            await _service.DeleteDatasetAsync(item.Id, item.CreatorEmail);
            // After deletion, both calls report false instead of throwing.
            Assert.False(await n8n.DisableScheduleAsync(item));
            Assert.False(await _service.SetDatasetScheduleAsync(item.Id, false, "", ""));
        });

        [Fact]
        public void ExportJobBecomesADataSet() => Sync(async () =>
        {
            // Uses its own EPM server, stopped in finally even when an assertion fails.
            var epm = Stand.Start("epm");
            try
            {
                var client = new EpmClient(epm.BaseUrl, "admin", "Welcome1");
                var jobs = new JobService(client);
                var export = (await jobs.GetJobDefinitionsAsync("Vision")).First(j => j.JobType == "EXPORT_DATA");

                // Runs the first EXPORT_DATA job of Vision and loads its result, so the listing
                // then holds this single data set.
                await new AnalyticsService(jobs, client, new MetadataService(client)).RunExportAndLoadAsync("Vision", export.JobName, "Plan Export", "", false);

                var item = (await _service.GetMyDashboardsAsync()).Single();
                Assert.Equal("Plan Export", item.Title);
                Assert.NotEmpty(item.DimensionList);
            }
            finally { epm.Stop(); }
        });

        /// <summary>Edits on an imported sheet are sent, and Cell History shows them for the active cell, newest first.</summary>
        [Fact]
        public void EditsOnAnImportedSheetAreSentAndShownByCellHistory()
        {
            var sheet = (Excel.Worksheet)_app.ActiveSheet;
            // Read before anything is imported, while the sheet still has no drill state.
            string plain = CellHistoryMessage(); // a sheet without a data set
            Sync(async () =>
            {
                var grid = await PublishAsync("Product Grid", "F1:H3", "Excel");
                await _service.ImportDatasetToExcelAsync(grid);
                sheet = (Excel.Worksheet)_app.ActiveSheet;
                // ThisAddIn.Startup's two subscriptions (its start also cleans caches, which is left out here).
                _app.SheetSelectionChange += CellChangeTracker.CapturePreEditValue;
                // Sheets without drill state pass a null data set id.
                _app.SheetChange += (sh, target) => CellChangeTracker.RecordChange((Excel.Worksheet)sh, target, DrillStateManager.ReadState((Excel.Worksheet)sh)?.DatasetId);
                // The first edit is flushed while the backend is unreachable: it stays queued and goes with the second.
                string server = AppConfig.ServerUrl;
                // B2 starts at 10. Setting 12 records 10→12, but that flush meets an unreachable
                // address and stays queued. Setting 15 records 12→15, and the restored URL sends
                // both.
                foreach (var value in new[] { 12.0, 15.0 })
                {
                    sheet.Range["B2"].Select();
                    sheet.Range["B2"].Value2 = value;
                    // Switched after the edit is recorded but before the flush, so only sending is
                    // affected.
                    AppConfig.ServerUrl = value == 12.0 ? "http://localhost:9" : server;
                    await CellChangeTracker.FlushAsync();
                }
            });

            // History lists the newest edit first: 12→15 comes before 10→12.
            sheet.Range["B2"].Select();
            string history = CellHistoryMessage();
            sheet.Range["C3"].Select();
            // C3 is Cars/Q2, which was never edited.
            string none = CellHistoryMessage();

            Assert.Equal("This sheet holds no data set. Import one from My Data Sets first.", plain);
            Assert.Matches(@"^History of Bikes / Q1:\n.* demo@captain\.local  12 → 15\n.* demo@captain\.local  10 → 12$", history);
            Assert.Equal("No history for Cars / Q2.", none);

            // A paste over a selected range records each cell's old value.
            sheet.Range["B3:C3"].Select();
            // The selection change before the paste captures 30 and 40 as the old values, and B3's
            // history shows 30→31.
            sheet.Range["B3:C3"].Value2 = new object[,] { { 31.0, 41.0 } };
            sheet.Range["B3"].Select();
            Assert.Matches(@"^History of Cars / Q1:\n.* demo@captain\.local  30 → 31$", CellHistoryMessage());
        }

        /// <summary>Clicks Cell History on a pumped UI context and returns the message it shows.</summary>
        private static string CellHistoryMessage()
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(Stand.UiContext());
            string shown = null;
            // Ticks every 100 ms, reads the private text of any open message box form by
            // reflection, then closes the box.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList().ForEach(f =>
                {
                    shown = (string)f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f);
                    f.Close();
                });
                timer.Start();
                // Timer ticks run on whatever message loop is pumping, so the box is read and
                // closed even if this call waits on it.
                new Ribbon().OnCellHistory(null);
                // If no box appears within the limit, shown stays null and the caller's assertion
                // fails.
                Stand.PumpUntil(() => shown != null, 10);
            }
            SynchronizationContext.SetSynchronizationContext(previous);
            return shown;
        }
    }
}

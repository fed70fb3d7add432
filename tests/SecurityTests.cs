/*
 * Exercises the security agent, group management and audit log features against a locally started
 * EPM server, with an Excel object whose SheetChange handler records the managed thread id of each
 * write. The constructor builds the TestEnvironment, calls GlobalsHelper's private
 * CaptureUIContext after the UI context is installed, hooks SheetChange and starts a timer that
 * answers message boxes and records their captions. Tests check what reached the server through
 * SecurityService, what reached the sheets through Column, and that every write came from the test
 * thread. Dispose calls CaptureUIContext again with no context set before the environment restores
 * the earlier one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;
using Captain_EPM_Addin.UI.Controls.Wpf;
using Captain_EPM_Addin.UI.Forms;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Captain_EPM_Addin.Tests
{
    /// <summary>
    /// Security agent, bulk group management and audit log against the EPM stand-in, with the
    /// Excel stand-in as the add-in's host; the test thread plays Excel's UI thread.
    /// </summary>
    public class SecurityTests : IDisposable
    {
        private readonly Servers.StubServer _epm = Stand.Start("epm");
        private readonly ExcelStandIn.ExcelApplication _excel = new ExcelStandIn.ExcelApplication();
        /// <summary>
        /// Thread ids of all sheet changes; tests compare their distinct values with the test
        /// thread's id.
        /// </summary>
        private readonly List<int> _writers = new List<int>();
        private readonly System.Windows.Forms.Timer _answer = new System.Windows.Forms.Timer { Interval = 100 };
        private readonly List<string> _messages = new List<string>();
        private readonly EpmClient _client;
        private readonly TestEnvironment _env;

        public SecurityTests()
        {
            _env = new TestEnvironment("security", ui: true, excel: _excel, epm: _epm);
            // Runs after TestEnvironment has installed the UI context on this thread, and is
            // reached by reflection because it is private and static.
            CaptureUIContext();
            _excel.SheetChange += (sh, target) => _writers.Add(Thread.CurrentThread.ManagedThreadId);
            // The EPM session that TestEnvironment created; each SecurityService here is built
            // over it.
            _client = Ribbon.CurrentSession;
            // Message boxes are answered as a user would: Yes to a question, else OK.
            _answer.Tick += (s, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    var buttons = box.Controls.OfType<Button>().ToList();
                    // Only captions are recorded, so assertions compare whole captions such as
                    // "Export Complete".
                    _messages.Add(box.Text);
                    (buttons.FirstOrDefault(b => b.Text.Replace("&", "") == "Yes") ?? buttons.FirstOrDefault())?.PerformClick();
                }
            };
            _answer.Start();
        }

        public void Dispose()
        {
            _answer.Dispose();
            // CaptureUIContext runs again while no context is set, before the environment puts the
            // earlier context back.
            SynchronizationContext.SetSynchronizationContext(null);
            CaptureUIContext();
            _env.Dispose();
            _epm.Stop();
        }

        private static void CaptureUIContext() =>
            typeof(GlobalsHelper).GetMethod("CaptureUIContext", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

        private static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>
        /// Only non-public methods are searched; after pumping, Wait rethrows a faulted task's
        /// exception wrapped in AggregateException, so a failure inside the method fails the test.
        /// </summary>
        private static void Run(object owner, string method)
        {
            var task = (Task)owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, null);
            Assert.True(Stand.PumpUntil(() => task.IsCompleted, 60), method);
            task.Wait();
        }

        /// <summary>
        /// Searches the whole control tree, since buttons can sit in nested panels; First throws if
        /// no button has exactly this text.
        /// </summary>
        private static void Click(Control form, string text) =>
            All(form).OfType<Button>().First(b => b.Text == text).PerformClick();

        /// <summary>
        /// Depth-first: each control comes before its children.
        /// </summary>
        private static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>
        /// Reads from row 2 below the header and stops at the first row with an empty column A, so
        /// an empty key cell ends the list; Single requires exactly one sheet with that name.
        /// </summary>
        private List<string> Column(string sheet, int column)
        {
            var ws = _excel.ActiveWorkbook.Worksheets.Cast<Excel.Worksheet>().Single(w => w.Name == sheet);
            var values = new List<string>();
            for (int row = 2; ws.Cells[row, 1].Value2 != null; row++) values.Add(Convert.ToString(ws.Cells[row, column].Value2));
            return values;
        }

        /// <summary>The stand-in's groups with their members, read as SecurityService reads them.</summary>
        private Dictionary<string, SecurityService.GroupCreationRequest> Groups() =>
            Task.Run(() => new SecurityService(_client).GetGroupListAsync()).Result.ToDictionary(g => g.groupname);

        /// <summary>
        /// Sync Metadata brings the snapshot; the Security Agent lists the users, analyses jdoe from
        /// the snapshot's ACLs (grants through both of jdoe's groups), hands the result to the
        /// embedded agent's view model and exports it to a sheet written on the UI thread.
        /// </summary>
        [Fact]
        public void SecurityAgentAnalysesAUserAndExportsOnTheUiThread()
        {
            new Ribbon().OnSyncMetadata(null);
            // Waits for the snapshot and for a message box too, so the sync has finished reporting
            // before the agent opens.
            Assert.True(Stand.PumpUntil(() => SnapshotManager.IsSynced(_client.HostName) && _messages.Count > 0));

            new Ribbon().OnSecurityAgent(null);
            var form = Application.OpenForms.OfType<SecurityAgentForm>().Single();
            var identities = Field<ComboBox>(form, "cmbIdentity");
            var status = Field<Label>(form, "lblStatus");
            var agent = new AgentChatViewModel();
            // A fresh view model goes into the host control's private field, so the test can read
            // the chat history and chat service the agent uses.
            typeof(AgentHostControl).GetField("_viewModel", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Field<AgentHostControl>(form, "_agentHost"), agent);
            Assert.True(Stand.PumpUntil(() => identities.Items.Count == 5));

            identities.SelectedItem = "jdoe";
            Click(form, "Analyze Access");
            // The status text is the failure message, so a timeout shows where the analysis
            // stopped.
            Assert.True(Stand.PumpUntil(() => status.Text.StartsWith("Analysis complete")), status.Text);
            Click(form, "Export XLS");
            Assert.True(Stand.PumpUntil(() => status.Text == "Export Complete."), status.Text);
            form.Close();

            // Column B of the export lists the grants found for jdoe, in this order.
            Assert.Equal(new[] { "NorthAmerica", "IncreaseBudget", "Workforce" }, Column("Security Export", 2));
            // The distinct ids must be exactly this thread's, meaning every sheet write ran here.
            Assert.Equal(new[] { Thread.CurrentThread.ManagedThreadId }, _writers.Distinct());
            Assert.Contains(agent.ChatHistory, m => m.Message.StartsWith("Grid context injected"));
            // The last user turn sent to the chat service must carry the grants, shown here by
            // Workforce.
            Assert.Contains("Workforce", Field<ChatService>(agent, "_chatService").GetHistory().Last(m => m.Role == "user").Content);
        }

        /// <summary>
        /// The Manage Groups form the Security Agent opens, driven without being shown (Mono
        /// cannot paint its grids): creates two groups, renames one's description, adds and
        /// removes members, deletes a group and exports the matrix; the stand-in's groups follow.
        /// </summary>
        [Fact]
        public void ManageGroupsChangesTheGroupsAndExportsTheMatrix()
        {
            // Built directly and never shown; its async operations are invoked by reflection.
            var form = new ManageGroupsForm(new SecurityService(_client), _client);
            var create = Field<DataGridView>(form, "_dgvNewGroups");
            create.Rows.Add("Forecasters", "Forecast team");
            // The empty description is replaced on the server: the assertion below expects "API
            // Create".
            create.Rows.Add("Auditors", "");
            Run(form, "CreateGroupsAsync");
            Assert.Equal("API Create", Groups()["Auditors"].description);

            var manage = Field<DataGridView>(form, "_dgvManageGroups");
            // The edited cell is what UpdateDescriptionsAsync sends as the new description.
            manage.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == "Auditors").Cells[1].Value = "Internal audit";
            Run(form, "UpdateDescriptionsAsync");
            Assert.Equal("Internal audit", Groups()["Auditors"].description);

            Field<ComboBox>(form, "_cmbTargetGroup").SelectedItem = "Forecasters";
            var users = Field<CheckedListBox>(form, "_clbGroupUsers");
            users.SetItemChecked(users.Items.IndexOf("asmith"), true);
            users.SetItemChecked(users.Items.IndexOf("kpatel"), true);
            // asmith and kpatel are added; the second run removes only kpatel, so Forecasters ends
            // with asmith alone.
            Run(form, "ExecuteGroupUsersActionAsync");
            Field<ComboBox>(form, "_cmbTargetGroup").SelectedItem = "Forecasters";
            Field<RadioButton>(form, "_rbRemoveUsers").Checked = true;
            users.SetItemChecked(users.Items.IndexOf("kpatel"), true);
            Run(form, "ExecuteGroupUsersActionAsync");

            // Only the Auditors row is selected, and every other row is deselected.
            foreach (DataGridViewRow row in manage.Rows) row.Selected = (string)row.Cells[0].Value == "Auditors";
            Run(form, "DeleteSelectedGroupsAsync");
            Run(form, "ExportReportAsync");
            form.Dispose();

            var groups = Groups();
            Assert.False(groups.ContainsKey("Auditors"));
            // Added asmith and kpatel, removed kpatel: one member remains.
            Assert.Equal(new[] { "asmith" }, groups["Forecasters"].userlogin);
            Assert.Contains("Forecasters", Column("Group User Matrix", 1));
            Assert.Equal(new[] { Thread.CurrentThread.ManagedThreadId }, _writers.Distinct());
        }

        /// <summary>
        /// The Audit Log button opens the viewer, which runs the Export Audit job, downloads and
        /// parses it; then the role assignment report and its export to a sheet.
        /// </summary>
        [Fact]
        public void AuditLogRunsTheAuditJobAndExportsARoleReport()
        {
            // kpatel joins Planners first, so the audit trail contains an Add Member entry and the
            // role report can list kpatel.
            Task.Run(() => new SecurityService(_client).AddUsersToGroupInBulkAsync("Planners", new List<string> { "kpatel" })).Wait();
            new Ribbon().OnAuditLog(null);
            var form = Application.OpenForms.OfType<AuditLogForm>().Single();
            var control = Field<AuditLogControl>(form, "_auditControl");
            var grid = Field<DataGridView>(control, "gridLogs");
            // The viewer starts the audit job when it opens, and rows appear only after its output
            // is downloaded and parsed.
            Assert.True(Stand.PumpUntil(() => grid.Rows.Count > 0, 60));
            Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), r => (string)r.Cells[3].Value == "Add Member");

            Field<ComboBox>(control, "cboReportType").Text = "User Login Report";
            Assert.False(Field<CheckBox>(control, "chkUseCustomDates").Enabled); // it takes the lookback only
            Field<ComboBox>(control, "cboReportType").Text = "Role Assignment Report";
            Assert.True(Field<CheckBox>(control, "chkUseCustomDates").Enabled);
            Click(form, "Generate Report");
            // The report replaces the audit rows, and cell 4 of its first row holds kpatel.
            Assert.True(Stand.PumpUntil(() => grid.Rows.Count > 0 && (string)grid.Rows[0].Cells[4].Value == "kpatel", 60));
            Click(form, "Export to Excel");
            form.Close();

            Assert.Contains("kpatel", Column("Role Assignment Report", 5));
            // This caption is recorded by the timer when the export's message box is answered.
            Assert.Contains("Export Complete", _messages);
        }
    }
}

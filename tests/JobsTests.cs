/*
 * Drives the add-in's job and analysis features through their ribbon handlers on the test thread,
 * with EPM and LLM HTTP servers started for each test instance. The constructor clears the AI
 * provider setting and builds a TestEnvironment that points the EPM session, Excel host and LLM
 * URL at those servers. It also starts a 100 ms WinForms timer that answers message boxes and
 * runtime-prompt dialogs whenever the test pumps messages, and records each box's caption and text
 * in _messages. Private members of forms and panes are reached by reflection, and Stand.PumpUntil
 * keeps messages flowing while their tasks run. Dispose undoes all of this in reverse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.Properties;
using Captain_EPM_Addin.UI.Controls;
using Captain_EPM_Addin.UI.Forms;
using Xunit;

namespace Captain_EPM_Addin.Tests
{
    /// <summary>
    /// The EPM job and analysis jobs from their ribbon buttons, against the EPM and LLM stand-ins.
    /// Message boxes are answered as a user would (Yes to a question, else OK) and their captions
    /// and texts kept; runtime prompt dialogs get Entity = E02.
    /// </summary>
    public class JobsTests : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so both servers already listen on
        /// free loopback ports when the constructor builds the TestEnvironment from their base
        /// URLs.
        /// </summary>
        private readonly Servers.StubServer _epm = Stand.Start("epm");
        private readonly Servers.StubServer _llm = Stand.Start("llm");
        /// <summary>
        /// Captured before the constructor blanks the provider, so Dispose can put the previous
        /// value of this shared settings object back.
        /// </summary>
        private readonly string _providerBefore = Settings.Default.AiProvider;
        /// <summary>
        /// A WinForms timer ticks only while this thread processes messages, so dialogs are
        /// answered during PumpUntil or inside a modal dialog's own message loop.
        /// </summary>
        private readonly System.Windows.Forms.Timer _answer = new System.Windows.Forms.Timer { Interval = 100 };
        /// <summary>
        /// Each entry is the caption, a colon and a space, then the box's private text; assertions
        /// search the entries by substring.
        /// </summary>
        private readonly List<string> _messages = new List<string>();
        private readonly ExcelStandIn.ExcelApplication _excel = new ExcelStandIn.ExcelApplication();
        private readonly TestEnvironment _env;

        public JobsTests()
        {
            Settings.Default.AiProvider = "";
            // keys saves a test API key for Claude only, and ui: true installs a synchronization
            // context that posts to this thread, so awaited continuations resume here while the
            // test pumps.
            _env = new TestEnvironment("jobs", _llm, ui: true, excel: _excel, epm: _epm, keys: "Claude");
            _answer.Tick += (s, e) =>
            {
                // The message box form is matched by type name because its type is not reachable
                // here; ToList snapshots OpenForms, because a click closes a form and would change
                // the collection during enumeration.
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    var buttons = box.Controls.OfType<Button>().ToList();
                    // The text sits in a private field; if the field is missing, the
                    // null-conditional leaves only the caption and separator in the entry.
                    _messages.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box));
                    (buttons.FirstOrDefault(b => b.Text.Replace("&", "") == "Yes") ?? buttons.FirstOrDefault())?.PerformClick();
                }
                // For each runtime prompt dialog, the row whose first cell reads Entity gets E02
                // in its second cell and the OK-result button confirms it; Single requires exactly
                // one grid and one such button.
                foreach (var rtp in Application.OpenForms.OfType<JobOrchestratorControl.RtpForm>().ToList())
                {
                    var grid = rtp.Controls.OfType<DataGridView>().Single();
                    grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "Entity").Cells[1].Value = "E02";
                    rtp.Controls.OfType<Button>().Single(b => b.DialogResult == DialogResult.OK).PerformClick();
                }
            };
            _answer.Start();
        }

        public void Dispose()
        {
            // The timer goes first so no tick answers or records anything while the environment
            // closes the open forms.
            _answer.Dispose();
            _env.Dispose();
            Settings.Default.AiProvider = _providerBefore;
            _llm.Stop();
            _epm.Stop();
        }

        /// <summary>
        /// If no private field has that name, GetField returns null and the call throws
        /// NullReferenceException, which fails the test.
        /// </summary>
        private static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>
        /// Searches public and non-public instance methods; null is passed as the argument array,
        /// so only parameterless methods can be called.
        /// </summary>
        private static object Call(object owner, string method) =>
            owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(owner, null);

        /// <summary>Runs a task-returning method of the form or pane while pumping the UI, and returns its result.</summary>
        private static object Await(object owner, string method)
        {
            // Pumps instead of blocking: continuations are posted to this thread's context, so
            // Wait or Result here would never let them run.
            var task = (Task)Call(owner, method);
            Assert.True(Stand.PumpUntil(() => task.IsCompleted, 120), method + " did not finish");
            // Task itself has no Result, so it is read by reflection from Task<T>; a plain Task
            // gives null.
            return task.GetType().GetProperty("Result")?.GetValue(task);
        }

        /// <summary>
        /// Single requires exactly one open CaptainForm whose content panel holds a control of this
        /// type, so a form left open by another test would fail it.
        /// </summary>
        private static T Pane<T>() where T : Control =>
            Application.OpenForms.OfType<CaptainForm>().Select(f => f.ContentPanel.Controls.OfType<T>().FirstOrDefault()).Single(c => c != null);

        private static void Select(DataGridView grid, string jobName)
        {
            // Clearing first leaves only the named row selected; First throws if no row's first
            // cell equals the name.
            grid.ClearSelection();
            grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == jobName).Selected = true;
        }

        /// <summary>
        /// Job console: the scan lists the definitions of each type; a rule run without its runtime
        /// prompt is refused as missing parameters, and an export runs and completes.
        /// </summary>
        [Fact]
        public void JobConsoleScansAndRunsTheSelectedJob()
        {
            new Ribbon().OnJobConsole(null);
            var console = Pane<JobConsoleControl>();
            var grid = Field<DataGridView>(console, "gridJobs");

            // Awaited directly, so the grid holds every scanned definition before any row is
            // selected.
            Await(console, "LoadAllDefinitions");
            Select(grid, "IncreaseBudget");
            // This run has no Entity value and is refused; the timer answers and records the
            // refusal's message box.
            Await(console, "RunSelectedJob");
            Select(grid, "ExportPlan1");
            Await(console, "RunSelectedJob");

            Assert.Equal(9, grid.Rows.Count);
            Assert.Contains(_messages, m => m.Contains("Missing parameters (RTPs)") && m.Contains("runtime prompt 'Entity'"));
            // The label shows the export's id as "Job ID: n", and removing the prefix leaves the
            // number that int.Parse needs.
            string jobId = Field<Label>(console, "lblInfo").Text.Replace("Job ID: ", "");
            // Task.Run runs the wait on a pool thread without this thread's context, so its
            // continuations do not need the pumping that the blocking Result would stop.
            var status = Task.Run(() => Ribbon.CurrentSession.WaitForJobCompletionAsync(int.Parse(jobId), "Vision")).Result;
            Assert.Equal("Exported 810 cells of Plan1 to ExportPlan1.zip", (string)status["details"]);
        }

        /// <summary>
        /// Job orchestrator: a rule with its runtime prompt filled, a data load of rows that all
        /// kick out (EPM ends it with status 1) and a cube refresh; the rule succeeds, the load fails
        /// and the refresh is never launched.
        /// </summary>
        [Fact]
        public void OrchestratorRunsStepsInTurnAndStopsAtAFailedStep()
        {
            // The quoted Point-of-View values contain commas, so each data row has four fields;
            // Task.Run with Result avoids continuations posted to this blocked thread.
            Assert.True(Task.Run(() => Ribbon.CurrentSession.UploadFileAsync("inbox/ActualsLoad.csv", Encoding.UTF8.GetBytes(
                "Account,Oct,Point-of-View,Data Load Cube Name\nSales,500,\"E77,Actual,Working,FY25,P_200\",Plan1\nSales,700,\"E88,Actual,Working,FY25,P_200\",Plan1\n"))).Result);
            new Ribbon().OnJobOrchestrator(null);
            var orchestrator = Pane<JobOrchestratorControl>();
            var available = Field<DataGridView>(orchestrator, "gridAvailable");
            var sequence = Field<DataGridView>(orchestrator, "gridSequence");

            Field<Button>(orchestrator, "btnRefreshAvailable").PerformClick();
            // The refresh fills the available grid asynchronously, so rows are awaited before any
            // is selected.
            Assert.True(Stand.PumpUntil(() => available.Rows.Count > 0));
            foreach (var job in new[] { "IncreaseBudget", "LoadActuals", "RefreshCube" })
            {
                // The row count is taken per job so each Add is confirmed before the next
                // selection, keeping the sequence in rule, load, refresh order.
                int before = sequence.Rows.Count;
                Select(available, job);
                Field<Button>(orchestrator, "btnAdd").PerformClick();
                Assert.True(Stand.PumpUntil(() => sequence.Rows.Count > before));
            }
            Field<Button>(orchestrator, "btnRunSequence").PerformClick();
            // The run exposes no task, so the test waits up to 120 seconds for the run button to
            // be enabled again as the sign the sequence has stopped.
            Assert.True(Stand.PumpUntil(() => Field<Button>(orchestrator, "btnRunSequence").Enabled, 120));

            // Column 5 holds the step's prompt values as JSON; Entity comes from the timer's
            // answer to the dialog, and the test itself supplies no Pct.
            Assert.Equal("{\"Entity\":\"E02\",\"Pct\":\"5\"}", sequence.Rows[0].Cells[5].Value);
            // Column 3 holds each step's status in sequence order.
            Assert.Equal(new[] { "Success", "Failed", "Pending" }, sequence.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[3].Value));
            Assert.Contains(_messages, m => m.Contains("Job 'LoadActuals' failed with code 1"));
        }

        /// <summary>
        /// Data loads: the page receives the parsed logs in chunks; its messages ask for the rejected
        /// rows, the log intelligence (kickouts summarised by the LLM stand-in) and the kickouts'
        /// export to a new sheet.
        /// </summary>
        [Fact]
        public void DataLoadDashboardShowsLogsRejectedRowsIntelligenceAndExportsKickouts()
        {
            new Ribbon().OnDataLoads(null);
            var form = Application.OpenForms.OfType<IntegrationDashboardForm>().Single();
            var page = Field<Microsoft.Web.WebView2.WinForms.WebView2>(form, "webView");
            // The done action is the last message expected on the page; the null-conditional
            // covers a web view whose CoreWebView2 does not exist yet.
            Assert.True(Stand.PumpUntil(() => page.CoreWebView2?.MessagesPosted.Contains("{\"action\":\"done\"}") == true, 60));
            Assert.Contains("renderLogIntelligence", page.CoreWebView2.PageHtml);
            Assert.Contains(page.CoreWebView2.MessagesPosted, m => m.Contains("\"ProcessId\":\"102\"") && m.Contains("\"RowsRejected\":3"));

            // Builds a page-to-host message for process 102; extra is inserted as raw JSON members
            // before the closing brace, so it must begin with a comma.
            string Message(string action, string extra = "") =>
                "{\"action\":\"" + action + "\",\"processId\":\"102\",\"targetApp\":\"Vision\",\"ruleName\":\"DLR_GL_Actuals\",\"logFileName\":\"Vision_102.log\"" + extra + "}";
            page.CoreWebView2.PostMessageFromPage(Message("show_rejected"));
            // The rejected rows come in a message box whose caption names the error file, and its
            // recorded text must include E09.
            Assert.True(Stand.PumpUntil(() => _messages.Any(m => m.StartsWith("Rejected Rows (outbox/logs/102.err)") && m.Contains("E09"))));
            page.CoreWebView2.PostMessageFromPage(Message("show_log_intelligence"));
            Assert.True(Stand.PumpUntil(() => page.CoreWebView2.ScriptsRun.Any(s => s.Contains("renderLogIntelligence(\"102\"")), 60));
            string script = page.CoreWebView2.ScriptsRun.Last(s => s.Contains("renderLogIntelligence"));
            // Kickouts are grouped by member: E09 has two rows totalling 1950 and Travel has one
            // of 320.
            Assert.Contains("[{\"Dimension\":\"Unknown\",\"MemberName\":\"E09\",\"RecordCount\":2,\"TotalAmount\":1950.0},{\"Dimension\":\"Unknown\",\"MemberName\":\"Travel\",\"RecordCount\":1,\"TotalAmount\":320.0}]", script);
            // The script's first single-quoted argument is Base64 of UTF-8 text, and element 1 of
            // the split is the text between the first two quotes.
            string summary = Encoding.UTF8.GetString(Convert.FromBase64String(script.Split('\'')[1]));
            Assert.Contains("(E09, Travel)", summary);
            // 2,270 is 1950 plus 320, written with a thousands separator.
            Assert.Contains("TotalAmount: total 2,270", summary);

            // kickouts is a JSON string inside the JSON message, hence the escaped quotes; only
            // the E09 group is sent.
            page.CoreWebView2.PostMessageFromPage(Message("export_kickouts", ",\"kickouts\":\"[{\\\"Dimension\\\":\\\"Unknown\\\",\\\"MemberName\\\":\\\"E09\\\",\\\"RecordCount\\\":2,\\\"TotalAmount\\\":1950.0}]\""));
            Assert.True(Stand.PumpUntil(() => _excel.ActiveSheet.Name == "Job 102 - Kickouts"));
            // The new sheet is active and its first data row holds the member name in column B.
            Assert.Equal("E09", (string)_excel.ActiveSheet.Range["B2"].Value2);
        }

        /// <summary>
        /// Rule agent with no provider set (Claude, as the model list): rules from the synced
        /// CaptainEPM snapshot, an analysis, a follow-up question and a generated rule.
        /// </summary>
        [Fact]
        public void RuleAgentAnalysesAsksAndGeneratesFromTheSyncedSnapshot()
        {
            new Ribbon().OnSyncMetadata(null);
            // The timer records the box that reports the sync, and the rule agent then reads the
            // snapshot it wrote.
            Assert.True(Stand.PumpUntil(() => _messages.Any(m => m.Contains("Snapshot synced"))));
            new Ribbon().OnRuleAgent(null);
            var form = Application.OpenForms.OfType<RuleAgentForm>().Single();
            // The model list fills asynchronously; a selected value shows a model is available
            // before any analysis starts.
            Assert.True(Stand.PumpUntil(() => Field<ComboBox>(form, "cmbModel").SelectedValue != null));

            Await(form, "LoadRules");
            var tree = Field<TreeView>(form, "tvRules");
            // Another rule selected while an analysis runs keeps none of it.
            tree.SelectedNode = tree.Nodes[0].Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text != "IncreaseBudget");
            // The task is kept, not awaited, so the selection can change while it runs.
            var first = (Task)Call(form, "AnalyzeSelectedRule");
            tree.SelectedNode = tree.Nodes[0].Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == "IncreaseBudget");
            Assert.True(Stand.PumpUntil(() => first.IsCompleted, 120));
            Assert.Equal("", Field<string>(form, "_lastAnalysis"));
            // This second analysis runs on IncreaseBudget undisturbed, and the follow-up question
            // builds on it.
            Await(form, "AnalyzeSelectedRule");
            Field<TextBox>(form, "txtFollowUpQuestion").Text = "Which entities can {Entity} take?";
            Await(form, "SendFollowUpQuestion");
            Field<TextBox>(form, "txtPrompt").Text = "Copy Budget Sales of E01 into Forecast for FY26";
            Await(form, "GenerateCode");

            Assert.Equal(4, Field<List<RuleService.BusinessRule>>(form, "_loadedRules").Count);
            Assert.Contains("Follow-up Q:** Which entities can {Entity} take?", Field<Control>(form, "txtAnalysisOutput").Text);
            Assert.Equal(2, Field<List<string>>(form, "_conversationHistory").Count);
            // Only the presence of FIX, the block keyword of Essbase calc scripts, is checked in
            // the generated code.
            Assert.Contains("FIX", Field<Control>(form, "txtGeneratedCode").Text);
        }

        /// <summary>
        /// Block analysis: an export of a cube that does not exist fails and leaves step 2 off;
        /// Plan1 is exported, analysed, its report shown and discussed in the chat.
        /// </summary>
        [Fact]
        public void BlockAnalysisExportsAnalysesShowsTheReportAndChats()
        {
            new Ribbon().OnBlockAnalysis(null);
            var form = Application.OpenForms.OfType<BlockAnalysisForm>().Single();
            var cubes = Field<ComboBox>(form, "_cmbCubeName");
            // The cube list fills asynchronously, and VisASO must not be offered in it.
            Assert.True(Stand.PumpUntil(() => cubes.Items.Contains("Plan1")));
            Assert.DoesNotContain("VisASO", cubes.Items.Cast<string>());

            // Items.Add returns the new item's index, so assigning it selects Plan9 although the
            // list never offered it.
            cubes.SelectedIndex = cubes.Items.Add("Plan9");
            // Each step returns whether it succeeded; the failed export must leave the analyse
            // button disabled.
            Assert.False((bool)Await(form, "RunStep1ExportAsync"));
            Assert.False(Field<Control>(form, "_btnAnalyze").Enabled);

            cubes.SelectedItem = "Plan1";
            Assert.True((bool)Await(form, "RunStep1ExportAsync"));
            Assert.True((bool)Await(form, "RunStep2AnalyzeAsync"));
            Assert.True((bool)Await(form, "RunStep3DownloadAsync"));
            Assert.Contains("Essbase Block Analysis Report", Field<Microsoft.Web.WebView2.WinForms.WebView2>(form, "_webView").CoreWebView2.PageHtml);

            var chat = Field<BlockAnalysisChatControl>(form, "_chatControl");
            var chatPage = Field<Microsoft.Web.WebView2.WinForms.WebView2>(chat, "_webView").CoreWebView2;
            // AI replies are counted by the page scripts that begin with addAiMessage; one arrives
            // after the report is shown, before any question is sent.
            Func<int> answers = () => chatPage.ScriptsRun.Count(s => s.StartsWith("addAiMessage"));
            Assert.True(Stand.PumpUntil(() => answers() == 1, 60));
            chatPage.PostMessageFromPage("{\"text\":\"Which sparse dimension has the most #Mi cells?\"}");
            Assert.True(Stand.PumpUntil(() => answers() == 2, 60));
            // An error would reach the chat as a script containing "Error: ".
            Assert.DoesNotContain(chatPage.ScriptsRun, s => s.Contains("Error: "));
        }
    }
}
